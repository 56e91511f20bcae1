// Stand-in for the maker's Revit library Welvidor.RevitCommonUtils: a small working replacement written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Welvidor.RevitAPI;

namespace Welvidor.RevitCommonUtils
{
    public static class CSharedParams
    {
        public enum FGParam { FGP_CGS_FLOW_RATE, FGP_COOLING_FLOW_RATE, FGP_HEATING_FLOW_RATE, FGP_COOLING_LOAD, FGP_HEATING_LOAD }
    }

    public class CSharedParamId
    {
        public static readonly CSharedParamId ID_PARAM_HVAC_PRESSURE_DROP = new CSharedParamId(1);
        public static readonly CSharedParamId ID_PARAM_HVAC_FLOW_LIQUID = new CSharedParamId(2);
        public static readonly CSharedParamId ID_PARAM_HVAC_AVAILABLE_PRESSURE = new CSharedParamId(3);
        public static readonly CSharedParamId ID_PARAM_HVAC_FLOW_SECONDARY = new CSharedParamId(4);
        public static readonly CSharedParamId ID_PARAM_HVAC_PRESSURE_DROP_TOTAL = new CSharedParamId(5);
        public static readonly CSharedParamId ID_PARAM_HVAC_LIQUID_MAX_TEMP = new CSharedParamId(6);
        public static readonly CSharedParamId ID_PARAM_HVAC_VALVE_TYPE = new CSharedParamId(7);
        public static readonly CSharedParamId ID_PARAM_HIVE_VALVE_POSITION = new CSharedParamId(8);
        public static readonly CSharedParamId ID_PARAM_HVAC_DRIVING_PRESSURE = new CSharedParamId(9);
        public static readonly CSharedParamId ID_PARAM_HVAC_VALVE_KVS = new CSharedParamId(10);
        public static readonly CSharedParamId ID_PARAM_HVAC_PRESSURE_DROP_VALVE = new CSharedParamId(11);
        public static readonly CSharedParamId ID_PARAM_HVAC_VALVE_KVSMIN = new CSharedParamId(12);
        public static readonly CSharedParamId ID_PARAM_HVAC_VALVE_KVSMAX = new CSharedParamId(13);
        public static readonly CSharedParamId ID_PARAM_HVAC_DP_BAL_VALVE_KVSMIN = new CSharedParamId(14);
        public static readonly CSharedParamId ID_PARAM_HVAC_DP_BAL_VALVE_KVSMAX = new CSharedParamId(15);

        internal readonly Guid Guid;

        public CSharedParamId(CSharedParams.FGParam param) : this(100 + (int)param)
        {
        }

        private CSharedParamId(int number)
        {
            Guid = new Guid($"6d5a8c1e-3b2f-4e7a-9c40-{number:x12}");
        }
    }

    public class CParamId
    {
        public static readonly CParamId EC_UNIV_COMP_TYPE = new CParamId(null, new Guid("6d5a8c1e-3b2f-4e7a-9c40-0000000000c1"));

        private readonly BuiltInParameter? builtIn;
        private readonly Guid guid;

        internal CParamId(BuiltInParameter? builtIn, Guid guid)
        {
            this.builtIn = builtIn;
            this.guid = guid;
        }

        internal Parameter Find(Element e) => builtIn.HasValue ? e.get_Parameter(builtIn.Value) : e.get_Parameter(guid);

        internal Parameter Ensure(Element e) => builtIn.HasValue ? e.EnsureParameter(builtIn.Value) : e.EnsureParameter(guid);
    }

    public static class CCommonParameters
    {
        public static readonly CParamId FAMILY_PART_CLASS = CParamId.EC_UNIV_COMP_TYPE;
        public static readonly CParamId PIPE_PARAM__PNEUMATICS = new CParamId(BuiltInParameter.RBS_PIPE_FLUID_DENSITY_PARAM, Guid.Empty);
    }

    public class CElementParameters
    {
        private readonly Element element;

        public CElementParameters(Element element)
        {
            this.element = element;
        }

        public bool setValue(BuiltInParameter id, double value, DisplayUnitType unit) => Write(() => element.EnsureParameter(id), p => p.Set(ToInternal(value, unit)));

        public bool setValue(string name, double value, DisplayUnitType unit) => Write(() => element.EnsureParameter(name), p => p.Set(ToInternal(value, unit)));

        public bool setValue(CSharedParamId id, double value, DisplayUnitType unit) => setValue(element, id, value, unit);

        public bool setValue(BuiltInParameter id, string value) => Write(() => element.EnsureParameter(id), p => p.Set(value));

        public static bool setValue(Element element, CSharedParamId id, int value) => Write(() => element.EnsureParameter(id.Guid), p => p.Set(value));

        public static bool setValue(Element element, CSharedParamId id, double value) => Write(() => element.EnsureParameter(id.Guid), p => p.Set(value));

        public static bool setValue(Element element, CSharedParamId id, double value, DisplayUnitType unit) => Write(() => element.EnsureParameter(id.Guid), p => p.Set(ToInternal(value, unit)));

        public bool tryGetValue(CParamId id, ref int value) => Read(id.Find(element), p => p.AsInteger(), ref value);

        public bool tryGetValue(CSharedParamId id, ref int value) => Read(element.get_Parameter(id.Guid), p => p.AsInteger(), ref value);

        public bool tryGetValue(CSharedParamId id, ref double value) => Read(element.get_Parameter(id.Guid), p => p.AsDouble(), ref value);

        public bool tryGetValue(CSharedParamId id, ref double value, DisplayUnitType unit) => Read(element.get_Parameter(id.Guid), p => FromInternal(p.AsDouble(), unit), ref value);

        public bool tryGetValue(BuiltInParameter id, ref double value, DisplayUnitType unit) => Read(element.get_Parameter(id), p => FromInternal(p.AsDouble(), unit), ref value);

        public bool tryGetValue(string name, ref double value, DisplayUnitType unit) => Read(element.LookupParameter(name), p => FromInternal(p.AsDouble(), unit), ref value);

        private static double ToInternal(double v, DisplayUnitType unit) => unit == DisplayUnitType.DUT_UNDEFINED ? v : UnitUtils.ConvertToInternalUnits(v, unit);

        private static double FromInternal(double v, DisplayUnitType unit) => unit == DisplayUnitType.DUT_UNDEFINED ? v : UnitUtils.ConvertFromInternalUnits(v, unit);

        private static bool Write(Func<Parameter> ensure, Func<Parameter, bool> set)
        {
            try
            {
                return set(ensure());
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool Read<T>(Parameter p, Func<Parameter, T> get, ref T value)
        {
            if (p == null)
            {
                return false;
            }
            try
            {
                value = get(p);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class CParameterManager
    {
        public CParameterManager(Document doc)
        {
        }

        public CParameter parameter(CParamId id, Element element) => new CParameter(id.Find(element));
    }

    public class CParameter
    {
        private readonly Parameter p;

        internal CParameter(Parameter p)
        {
            this.p = p;
        }

        public double asDouble() => p?.AsDouble() ?? 0;
    }

    public class CFamilyConnectorData
    {
        public List<CConnectorInfo> connectorInfoSet = new List<CConnectorInfo>();
    }

    public static class StaticUtils
    {
        public static void RemoveIllegalRfaCharacters(ref string name)
        {
            name = new string(name.Where(c => c >= ' ' && "\\/:*?\"<>|".IndexOf(c) < 0).ToArray());
        }

        public static CFamilyConnectorData familyConnectorData(Family family)
        {
            var definitions = family?.ConnectorDefinitions;
            if (definitions == null || definitions.Count == 0)
            {
                return null;
            }
            var data = new CFamilyConnectorData();
            foreach (var d in definitions)
            {
                data.connectorInfoSet.Add(new CConnectorInfo
                {
                    id = d.Id,
                    isPrimaryCircuit = d.Description.StartsWith("Primary"),
                    isSecondaryCircuit = d.Description.StartsWith("Secondary")
                });
            }
            return data;
        }

        public static Family loadFamilyFromDisk(Document doc, BuiltInCategory category, string path)
        {
            try
            {
                return doc.LoadFamily(path, out Family family) ? family : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static class QpdUtils
    {
        internal static readonly Dictionary<string, (int Id, BuiltInCategory Category)> PartClasses = new Dictionary<string, (int, BuiltInCategory)>
        {
            ["dSupplyType"] = (1, BuiltInCategory.OST_DuctTerminal),
            ["dExtractType"] = (2, BuiltInCategory.OST_DuctTerminal),
            ["dExhaustType"] = (3, BuiltInCategory.OST_DuctTerminal),
            ["dOutdoorType"] = (4, BuiltInCategory.OST_DuctTerminal),
            ["dFlowDamperType"] = (5, BuiltInCategory.OST_DuctAccessory),
            ["dFireDamperType"] = (6, BuiltInCategory.OST_DuctAccessory),
            ["dSilencerType"] = (7, BuiltInCategory.OST_DuctAccessory),
            ["CoolingBeamType"] = (8, BuiltInCategory.OST_MechanicalEquipment),
            ["hShuntStationType"] = (9, BuiltInCategory.OST_MechanicalEquipment),
        };

        public static int partClassNameToId(string partClassName)
        {
            return partClassName != null && PartClasses.TryGetValue(partClassName, out var c) ? c.Id : 0;
        }
    }

    public static class MagiDefines
    {
        public enum EWA_SystemType { SupplyAirSystem, ReturnAirSystem, ExhaustAirSystem, HeatingSupplySystem, CoolingSupplySystem }
    }

    public static class SystemTypeConverter
    {
        public static MagiDefines.EWA_SystemType ConvertDuctSystemTypeToEWASystemType(DuctSystemType type, FlowDirectionType direction)
        {
            switch (type)
            {
                case DuctSystemType.ReturnAir:
                    return MagiDefines.EWA_SystemType.ReturnAirSystem;
                case DuctSystemType.ExhaustAir:
                    return MagiDefines.EWA_SystemType.ExhaustAirSystem;
                default:
                    return MagiDefines.EWA_SystemType.SupplyAirSystem;
            }
        }
    }

    public class LossMethod
    {
        public Guid id;
        public string name;
    }

    public class FamilyLoadOptions : IFamilyLoadOptions
    {
        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            overwriteParameterValues = true;
            return true;
        }
    }

    public class CInstanceCreator
    {
        private readonly UIDocument uiDoc;
        private readonly FamilySymbol symbol;

        public CInstanceCreator(Application app, UIDocument uiDoc, FamilySymbol symbol)
        {
            this.uiDoc = uiDoc;
            this.symbol = symbol;
        }

        public List<Element> placeInstances() => placeInstances(false);

        public List<Element> placeInstances(bool multiple)
        {
            var before = new HashSet<int>(Instances().Select(i => i.Id.IntegerValue));
            try
            {
                uiDoc.PromptForFamilyInstancePlacement(symbol);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }
            var added = Instances().Where(i => !before.Contains(i.Id.IntegerValue)).ToList();
            return added.Count > 0 ? added : null;
        }

        private IEnumerable<Element> Instances()
        {
            return new FilteredElementCollector(uiDoc.Document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(i => i.Symbol.Id.IntegerValue == symbol.Id.IntegerValue).Cast<Element>().ToList();
        }

        public static void rotateInstance(FamilyInstance instance, XYZ hand, XYZ normal)
        {
            var current = instance.HandOrientation;
            var z = XYZ.BasisZ;
            var angle = Math.Atan2(current.CrossProduct(hand).DotProduct(z), current.DotProduct(hand) - current.DotProduct(z) * hand.DotProduct(z));
            if (Math.Abs(angle) > 1e-9)
            {
                rotateInstance(instance, z, angle);
            }
        }

        public static void rotateInstance(FamilyInstance instance, XYZ axis, double angle)
        {
            var point = ((LocationPoint)instance.Location).Point;
            ElementTransformUtils.RotateElement(instance.Document, instance.Id, Line.CreateUnbound(point, axis), angle);
        }
    }
}
