using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using BelviLix.Plugins.Common;

namespace BelviLix.Plugins.Models.Ventilation
{
    public abstract class VentilationService
    {
        public abstract string InsertAirDevice(AirDevice airDevice, bool showInsertView);

        public abstract string InsertAirDevice(AirDevice airDevice);
    }

    [XmlInclude(typeof(FlowDamper))]
    [XmlInclude(typeof(FireDamper))]
    [XmlInclude(typeof(Silencer))]
    [XmlInclude(typeof(ClimateBeam))]
    public class AirDevice
    {
        public string ID { get; set; }

        public string Class { get; set; }

        public short SizingMode { get; set; }

        public string DeviceType { get; set; }

        public bool? DatabaseExistent { get; set; }

        public string QpdTempFileName { get; set; }

        [XmlIgnore]
        public MemoryStream QpdMemoryStream { get; set; }

        // The geometry model XML (empty when the product has none).
        public byte[] QModel { get; set; } = new byte[0];

        public List<AirDeviceVariant> Variants { get; set; } = new List<AirDeviceVariant>();

        public int GetSelectedVariantIndex()
        {
            return Variants.FindIndex(v => v != null && v.Selected == "1");
        }

        public string GetSelectedVariantId()
        {
            var index = GetSelectedVariantIndex();
            return index < 0 ? null : Variants[index].ID;
        }

        public string GetSelectedVariantProductCodeAll()
        {
            var index = GetSelectedVariantIndex();
            return index < 0 ? string.Empty : Variants[index].GetAirDeviceProductCodeAll();
        }

        public string GetAirDeviceProductCodeAll()
        {
            return GetSelectedVariantProductCodeAll();
        }
    }

    public class FlowDamper : AirDevice
    {
    }

    public class FireDamper : AirDevice
    {
    }

    public class Silencer : AirDevice
    {
    }

    public class ClimateBeam : AirDevice
    {
    }

    [XmlInclude(typeof(ClimateBeamVariant))]
    public class AirDeviceVariant
    {
        public string ID { get; set; }

        public string Selected { get; set; }

        public float Offset { get; set; }

        public float AirFlow { get; set; }

        public double PressureDrop { get; set; }

        public string SystemId { get; set; }

        public string DataConnectorDescription { get; set; }

        public string GeometryModelParams { get; set; }

        public List<KeyValueItem> AdditionalProperties { get; set; } = new List<KeyValueItem>();

        public List<KeyValueItem> ProductCodes { get; set; } = new List<KeyValueItem>();

        public AdditionalVentilationDevice AdditionalVentilationDevice { get; set; }

        public ElectConnDimData ElectConnData { get; set; }

        // The complete product code is the entry whose Item is "All", else the first entry.
        public int GetAirDeviceProductCodeAllIndex()
        {
            var index = ProductCodes.FindIndex(c => c.Item == "All");
            return index >= 0 || ProductCodes.Count == 0 ? index : 0;
        }

        public string GetAirDeviceProductCodeAll()
        {
            var index = GetAirDeviceProductCodeAllIndex();
            return index < 0 ? string.Empty : ProductCodes[index].Value;
        }
    }

    public class ClimateBeamVariant : AirDeviceVariant
    {
        public BelviLixProjectSystem CoolingSystem { get; set; }

        public BelviLixProjectSystem CoolingRetSystem { get; set; }

        public BelviLixProjectSystem HeatingSystem { get; set; }

        public BelviLixProjectSystem HeatingRetSystem { get; set; }

        public double CoolingPower { get; set; }

        public double HeatingPower { get; set; }
    }

    public class AdditionalVentilationDevice
    {
        public string Class { get; set; }

        // m3/s
        public double AirFlow { get; set; }

        public AirDeviceDimData AirDeviceDimData { get; set; } = new AirDeviceDimData();
    }

    public class AirDeviceDimData
    {
        public double D2 { get; set; }
    }
}
