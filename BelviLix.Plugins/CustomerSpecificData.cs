using System;
using System.Xml.Serialization;
using Welvidor.RevitCommonUtils;

namespace BelviLix.Plugins
{
    public static class CustomerSpecificData
    {
        public static string ApplicationName { get; } = "Dalvivia";

        public static string XRecordVariableName { get; } = "DalviviaProductData";

        public static bool StoreProductMetaData { get; } = true;
    }

    public class BelviLixProjectSystem
    {
        public BelviLixProjectSystem()
        {
        }

        public BelviLixProjectSystem(string id, string name, MagiDefines.EWA_SystemType type, string description)
        {
            ID = id;
            Name = name;
            Type = type;
            Description = description;
        }

        // pipeSystemType is BelviLix.Plugins.Revit.Utils.PipeSystemType, declared in the Revit layer.
        public BelviLixProjectSystem(string id, string name, MagiDefines.EWA_SystemType type, string description, Enum pipeSystemType, double temp1, double temp2, double fluidDensity)
            : this(id, name, type, description)
        {
            PipeSystemType = pipeSystemType;
            Temp1 = temp1;
            Temp2 = temp2;
            FluidDensity = fluidDensity;
        }

        public string ID { get; set; }

        public string Name { get; set; }

        public MagiDefines.EWA_SystemType Type { get; set; }

        public string Description { get; set; }

        [XmlIgnore]
        public Enum PipeSystemType { get; set; }

        public double Temp1 { get; set; }

        public double Temp2 { get; set; }

        public double FluidDensity { get; set; }
    }
}
