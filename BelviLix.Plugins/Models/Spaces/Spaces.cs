using System.Collections.Generic;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Models.Ventilation;

namespace BelviLix.Plugins.Models.Spaces
{
    public enum RoomSelectionType
    {
        Both
    }

    public class Space
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public double SupplyAirFlow { get; set; }

        public double ExtractAirflow { get; set; }

        public double CoolingDemand { get; set; }

        public double HeatingDemand { get; set; }

        public double Height { get; set; }

        public List<SpaceCurve> Curves { get; set; } = new List<SpaceCurve>();

        // The host's level element.
        [XmlIgnore]
        public object Level { get; set; }

        public List<ProductInstance> ProductInstances { get; set; } = new List<ProductInstance>();
    }

    public class Spaces : List<Space>
    {
    }

    public class SpaceCurve
    {
        public Point3D StartPoint { get; set; }

        public Point3D EndPoint { get; set; }

        public string Type { get; set; }
    }

    public class SpaceProject
    {
        public Spaces SpaceList { get; set; } = new Spaces();

        public List<AirDevice> AirDevices { get; set; } = new List<AirDevice>();
    }

    [XmlInclude(typeof(AirDeviceInstance))]
    public class ProductInstance
    {
        public enum OperationType
        {
            None
        }

        public string Id { get; set; }

        public string FamilyId { get; set; }

        public string VariantId { get; set; }

        public string SystemId { get; set; }

        public OperationType Operation { get; set; }

        public bool Deleted { get; set; }

        public Point3D Position { get; set; }

        public Point3D Direction { get; set; }

        public Point3D Normal { get; set; }

        public List<KeyValueItem> AdditionalProperties { get; set; } = new List<KeyValueItem>();
    }

    public class AirDeviceInstance : ProductInstance
    {
        public double AirFlow { get; set; }

        public double PressureDrop { get; set; }
    }

    public abstract class SpaceService
    {
        public abstract SpaceProject SpaceSelection(string prompt, bool singleOnly = false, RoomSelectionType selType = RoomSelectionType.Both);

        public abstract string PlaceAirDevice(Space space, AirDevice airDevice, ProductInstance productInstance, VentilationService ventilationService);

        public abstract string UpdateDevice(AirDeviceInstance origInst, AirDeviceInstance newInst, AirDevice newDevice, VentilationService ventilationService);

        public abstract string ReplaceDevice(Space space, ProductInstance origInstance, ProductInstance newInstance, AirDevice newDevice, VentilationService ventilationService);

        public abstract bool DeleteDevice(Space space, ProductInstance productInstance);

        public abstract bool ShowInsertProductsView(SpaceProject customerSpaceProject);
    }
}
