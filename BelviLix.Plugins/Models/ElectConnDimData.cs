namespace BelviLix.Plugins.Models
{
    public class ElectConnDimData
    {
        public int ConnId { get; set; }

        public float Voltage { get; set; }

        public int Phases { get; set; }

        public float Power { get; set; }

        public float Current { get; set; }

        public float CosPhi { get; set; }
    }
}
