// Stand-in for the Revit API (Autodesk.Revit.DB families and Autodesk.Revit.Creation): an in-memory host, not the real product.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class ConnectorDefinition
    {
        public int Id { get; set; }
        public Domain Domain { get; set; }
        public DuctSystemType DuctSystemType { get; set; }
        public PipeSystemType PipeSystemType { get; set; }
        public MEPSystemClassification SystemClassification { get; set; }
        public FlowDirectionType Direction { get; set; }
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public string Description { get; set; } = "";
        public XYZ Origin { get; set; } = XYZ.Zero;
    }

    public interface IFamilyLoadOptions
    {
        bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues);
    }

    public class Family : Element
    {
        // What EditFamily/LoadFamily keep: family parameter values, and connector parameters associated with them.
        internal Dictionary<string, object> familyParameters = new Dictionary<string, object>();
        internal List<(int ConnectorId, BuiltInParameter Parameter, string FamilyParameter)> associations = new List<(int, BuiltInParameter, string)>();

        public Category FamilyCategory { get; internal set; }
        public List<ConnectorDefinition> ConnectorDefinitions { get; } = new List<ConnectorDefinition>();

        public ICollection<ElementId> GetFamilySymbolIds() =>
            Document.elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id).ToList();

        public static Family Create(Document document, string name, BuiltInCategory category)
        {
            var family = document.Add(new Family { FamilyCategory = Category.Of(category) });
            family.Name = name;
            return family;
        }

        internal void SetFamilyParameters(Dictionary<string, object> values, List<(int, BuiltInParameter, string)> links)
        {
            Document.Set((familyParameters, associations), v => (familyParameters, associations) = v, (values, links));
            foreach (var e in Document.elements.Where(e => (e as FamilySymbol)?.Family == this || (e as FamilyInstance)?.Symbol.Family == this).ToList())
            {
                foreach (var v in values.Where(v => v.Value != null))
                {
                    e.EnsureParameter(v.Key).SetValue(v.Value);
                }
            }
        }
    }

    public class FamilySymbol : Element
    {
        private bool active;

        public Family Family { get; private set; }
        public bool IsActive => active;

        public void Activate()
        {
            Document.Set(active, v => active = v, true);
        }

        internal override bool DependsOn(Element element) => element == Family;

        public static FamilySymbol Create(Family family, string name)
        {
            var symbol = family.Document.Add(new FamilySymbol { Family = family, Category = family.FamilyCategory });
            symbol.Name = name;
            return symbol;
        }
    }

    public class FamilyInstance : Element
    {
        private XYZ facing = XYZ.BasisY, hand = XYZ.BasisX;

        public FamilySymbol Symbol { get; private set; }
        public MEPModel MEPModel { get; private set; }
        public XYZ FacingOrientation => facing;
        public XYZ HandOrientation => hand;
        public override ElementId GetTypeId() => Symbol.Id;
        internal override bool DependsOn(Element element) => element == Symbol;

        internal void SetOrientation(XYZ newFacing, XYZ newHand)
        {
            Document.Set((facing, hand), v => (facing, hand) = v, (newFacing, newHand));
        }

        internal override void OnParameterChanged(Parameter parameter)
        {
            if (parameter.bip == BuiltInParameter.INSTANCE_ELEVATION_PARAM && Document.GetElement(LevelId) is Level level && Location is LocationPoint lp)
            {
                var p = lp.Point;
                lp.Point = new XYZ(p.X, p.Y, level.Elevation + parameter.AsDouble());
            }
            foreach (var a in Symbol.Family.associations.Where(a => a.FamilyParameter == parameter.Definition.Name))
            {
                var connector = MEPModel.ConnectorManager?.Connectors.Cast<Connector>().FirstOrDefault(c => c.Id == a.ConnectorId);
                if (connector != null && (a.Parameter == BuiltInParameter.RBS_DUCT_FLOW_PARAM || a.Parameter == BuiltInParameter.RBS_PIPE_FLOW_PARAM))
                {
                    connector.SetFlow(parameter.AsDouble());
                }
            }
        }

        internal static FamilyInstance Create(Document document, XYZ location, FamilySymbol symbol, Level level)
        {
            if (symbol == null || symbol.Document != document)
            {
                throw new ArgumentException("The symbol is not in this document.");
            }
            var instance = new FamilyInstance
            {
                Symbol = symbol,
                Category = symbol.Category,
                LevelId = level?.Id ?? ElementId.InvalidElementId,
                Location = new LocationPoint { point = location },
            };
            instance.MEPModel = new MEPModel(instance, symbol.Family.ConnectorDefinitions);
            document.Add(instance).Name = symbol.Name;
            if (level != null)
            {
                instance.AddParameter(new Parameter(instance, "INSTANCE_ELEVATION_PARAM") { bip = BuiltInParameter.INSTANCE_ELEVATION_PARAM }, false, location.Z - level.Elevation);
            }
            foreach (var v in symbol.Family.familyParameters.Where(v => v.Value != null))
            {
                instance.OnParameterChanged(instance.AddParameter(new Parameter(instance, v.Key), false, v.Value));
            }
            return instance;
        }
    }

    public class FamilyParameter
    {
        internal object value;
        internal FamilyParameter(string name) { Definition = new Definition(name); }
        public Definition Definition { get; }
    }

    public class FamilyManager
    {
        private readonly Document document;
        internal readonly List<FamilyParameter> parameters = new List<FamilyParameter>();
        internal readonly Dictionary<Parameter, FamilyParameter> associations = new Dictionary<Parameter, FamilyParameter>();

        internal FamilyManager(Document document) { this.document = document; }

        public FamilyParameter get_Parameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);

        /// <summary>
        /// The group, type and isInstance arguments are ignored in this stub, unlike Revit, which
        /// creates the parameter with that group, parameter type and instance or type binding.
        /// </summary>
        public FamilyParameter AddParameter(string name, BuiltInParameterGroup group, ParameterType type, bool isInstance)
        {
            if (get_Parameter(name) != null)
            {
                throw new InvalidOperationException("A family parameter named " + name + " exists already.");
            }
            var p = new FamilyParameter(name);
            document.Change(() => parameters.Remove(p));
            parameters.Add(p);
            return p;
        }

        public void Set(FamilyParameter parameter, double value) => SetValue(parameter, value);
        public void Set(FamilyParameter parameter, int value) => SetValue(parameter, value);
        public void Set(FamilyParameter parameter, string value) => SetValue(parameter, value);

        private void SetValue(FamilyParameter parameter, object value)
        {
            if (parameter == null) throw new ArgumentNullException(nameof(parameter));
            document.Set(parameter.value, v => parameter.value = v, value);
            foreach (var a in associations.Where(a => a.Value == parameter))
            {
                a.Key.SetValue(value);
            }
        }

        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
        {
            if (elementParameter == null) throw new ArgumentNullException(nameof(elementParameter));
            associations.TryGetValue(elementParameter, out var old);
            document.Change(() =>
            {
                if (old == null) associations.Remove(elementParameter);
                else associations[elementParameter] = old;
            });
            if (familyParameter == null)
            {
                associations.Remove(elementParameter);
                return;
            }
            associations[elementParameter] = familyParameter;
            if (familyParameter.value != null)
            {
                elementParameter.SetValue(familyParameter.value);
            }
        }
    }

    // Stand-in family files (.rfa): an XML definition, see src/FamilyTemplates/HoodFrame.rfa.
    internal static class FamilyFile
    {
        internal static bool Load(Document document, string path, out Family family)
        {
            family = null;
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            var name = Path.GetFileNameWithoutExtension(path);
            if (document.elements.OfType<Family>().Any(f => f.Name == name))
            {
                return false;
            }
            if (!document.IsModifiable)
            {
                throw new InvalidOperationException("Loading a family needs an open transaction.");
            }
            if (!File.Exists(path))
            {
                return false;
            }
            var root = XDocument.Load(path).Root;
            var loaded = Family.Create(document, name, (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), (string)root.Attribute("Category")));
            foreach (var c in root.Elements("Connector"))
            {
                var def = new ConnectorDefinition();
                foreach (var a in c.Attributes())
                {
                    var prop = typeof(ConnectorDefinition).GetProperty(a.Name.LocalName);
                    prop.SetValue(def, prop.PropertyType == typeof(int) ? int.Parse(a.Value) : prop.PropertyType == typeof(string) ? a.Value
                        : prop.PropertyType == typeof(XYZ) ? ParsePoint(a.Value) : Enum.Parse(prop.PropertyType, a.Value));
                }
                loaded.ConnectorDefinitions.Add(def);
            }
            foreach (var t in root.Elements("Type"))
            {
                var symbol = FamilySymbol.Create(loaded, (string)t.Attribute("Name"));
                foreach (var p in t.Elements("Parameter"))
                {
                    var value = (string)p.Attribute("Value");
                    symbol.EnsureParameter((string)p.Attribute("Name")).SetValue(
                        double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? (object)d : value);
                }
            }
            family = loaded;
            return true;
        }

        private static XYZ ParsePoint(string s)
        {
            var v = s.Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new XYZ(v[0], v[1], v[2]);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class FamilyInstanceCreationData
    {
        /// <summary>
        /// The structuralType argument is ignored in this stub, as it is in NewFamilyInstance
        /// below, unlike Revit, which uses it to decide whether the new instance gets structural
        /// behaviour.
        /// </summary>
        public FamilyInstanceCreationData(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            Location = location;
            Symbol = symbol;
            Level = level;
        }
        internal XYZ Location { get; }
        internal FamilySymbol Symbol { get; }
        internal Level Level { get; }
    }

    public class Document
    {
        private readonly DB.Document document;
        internal Document(DB.Document document) { this.document = document; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            FamilyInstance.Create(document, location, symbol, level);

        public ICollection<ElementId> NewFamilyInstances2(List<FamilyInstanceCreationData> dataList) =>
            dataList.Select(d => FamilyInstance.Create(document, d.Location, d.Symbol, d.Level).Id).ToList();
    }
}
