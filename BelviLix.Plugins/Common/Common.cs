using System.Windows.Media.Media3D;

namespace BelviLix.Plugins.Common
{
    public class KeyValueItem
    {
        public string Item { get; set; }

        public string Value { get; set; }

        public bool Visible { get; set; }
    }

    public class BelviLixConnectionStub
    {
        public Point3D Position { get; set; }

        public Vector3D Direction { get; set; }

        public Vector3D Normal { get; set; }
    }
}
