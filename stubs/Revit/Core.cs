// Stand-in for the Revit API (Autodesk.Revit.DB): an in-memory host, not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public override string ToString() => IntegerValue.ToString();
        public override bool Equals(object obj) => obj is ElementId other && other.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> all = new Dictionary<BuiltInCategory, Category>();
        private Category(BuiltInCategory category)
        {
            Id = new ElementId((int)category);
            // The name is the enum name without "OST_", so OST_Levels gives "Levels", whereas
            // Revit gives the category's display name.
            Name = category.ToString().Replace("OST_", "");
        }
        public ElementId Id { get; }
        public string Name { get; }
        internal static Category Of(BuiltInCategory category) => all.TryGetValue(category, out var c) ? c : all[category] = new Category(category);
    }

    public class ChangeType
    {
        internal static readonly ChangeType Addition = new ChangeType();
    }

    public class Element
    {
        internal readonly List<Parameter> parameters = new List<Parameter>();
        internal readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        private string name = "";

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; }
        public string UniqueId { get; internal set; }
        public string Name { get => name; set => Document.Set(name, v => name = v, value); }
        public Category Category { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public Location Location { get; internal set; }
        public bool IsValidObject => Document != null && Document.elements.Contains(this);
        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;
        public static ChangeType GetChangeTypeElementAddition() => ChangeType.Addition;

        public Parameter get_Parameter(BuiltInParameter parameter) => parameters.FirstOrDefault(p => p.bip == parameter);
        public Parameter get_Parameter(Guid guid) => parameters.FirstOrDefault(p => p.GUID == guid);
        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);
        public IList<Parameter> GetParameters(string name) => parameters.Where(p => p.Definition.Name == name).ToList();
        public Parameter EnsureParameter(BuiltInParameter parameter) => get_Parameter(parameter) ?? AddParameter(new Parameter(this, parameter.ToString()) { bip = parameter }, true);
        public Parameter EnsureParameter(Guid guid) => get_Parameter(guid) ?? AddParameter(new Parameter(this, guid.ToString()) { GUID = guid }, true);
        public Parameter EnsureParameter(string name) => LookupParameter(name) ?? AddParameter(new Parameter(this, name), true);

        // record false: set up by the host itself (no transaction, no undo).
        internal Parameter AddParameter(Parameter p, bool record, object value = null)
        {
            if (record)
            {
                Document.Change(() => parameters.Remove(p));
            }
            parameters.Add(p);
            p.value = value;
            return p;
        }

        internal virtual void OnParameterChanged(Parameter parameter) { }
        internal virtual bool DependsOn(Element element) => false;

        public Entity GetEntity(Schema schema) => entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();

        public void SetEntity(Entity entity)
        {
            var guid = entity.Schema.GUID;
            entities.TryGetValue(guid, out var old);
            Document.Change(() =>
            {
                if (old == null) entities.Remove(guid);
                else entities[guid] = old;
            });
            entities[guid] = entity.Copy();
        }
    }

    public class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public class Parameter
    {
        internal BuiltInParameter? bip;
        internal object value;

        internal Parameter(Element owner, string name)
        {
            Element = owner;
            Definition = new Definition(name);
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public Guid GUID { get; internal set; }

        public bool Set(double v) => SetValue(v);
        public bool Set(int v) => SetValue(v);
        public bool Set(string v) => SetValue(v);
        public bool Set(ElementId v) => SetValue(v);

        internal bool SetValue(object v)
        {
            Element.Document.Set(value, x => value = x, v);
            Element.OnParameterChanged(this);
            // Always returns true and stores a value of any type, whereas Revit's Parameter.Set
            // checks the storage type and read-only state.
            return true;
        }

        public double AsDouble() => value is double d ? d : value is int i ? i : 0.0;
        public int AsInteger() => value is int i ? i : 0;
        public string AsString() => value as string;
    }

    public class Location
    {
        internal Element owner;
    }

    public class LocationPoint : Location
    {
        internal XYZ point;
        public XYZ Point { get => point; set => owner.Document.Set(point, v => point = v, value); }

        public double Rotation
        {
            get
            {
                var hand = (owner as FamilyInstance)?.HandOrientation ?? XYZ.BasisX;
                var a = Math.Atan2(hand.Y, hand.X);
                return a < -1e-12 ? a + 2 * Math.PI : Math.Max(a, 0);
            }
        }

        public bool Rotate(Line axis, double angle)
        {
            Point = XYZ.Rotate(Point - axis.Origin, axis.Direction, angle) + axis.Origin;
            if (owner is FamilyInstance fi)
            {
                fi.SetOrientation(XYZ.Rotate(fi.FacingOrientation, axis.Direction, angle), XYZ.Rotate(fi.HandOrientation, axis.Direction, angle));
            }
            return true;
        }
    }

    public class Level : Element
    {
        public double Elevation { get; private set; }

        public static Level Create(Document document, double elevation)
        {
            var level = document.Add(new Level { Elevation = elevation, Category = Category.Of(BuiltInCategory.OST_Levels) });
            level.Name = "Level " + document.elements.OfType<Level>().Count();
            return level;
        }
    }

    public class SpatialElement : Element
    {
    }

    /// <summary>
    /// Empty here, whereas Revit's class carries settings such as the boundary location.
    /// </summary>
    public class SpatialElementBoundaryOptions
    {
    }

    public class BoundarySegment
    {
        private readonly Curve curve;
        internal BoundarySegment(Curve curve) { this.curve = curve; }
        public Curve GetCurve() => curve;
    }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
    }

    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, ProjectBrowser, Section }

    public class View : Element
    {
        /// <summary>
        /// Has a public constructor here, whereas Revit's View has none and views come from static
        /// Create methods.
        /// </summary>
        public View(ViewType viewType) { ViewType = viewType; }
        public ViewType ViewType { get; }
    }

    public class AssemblyInstance : Element
    {
        private readonly List<ElementId> members = new List<ElementId>();
        private string typeName;

        public string AssemblyTypeName { get => typeName; set => Document.Set(typeName, v => typeName = v, value); }
        public ICollection<ElementId> GetMemberIds() => members.ToList();

        public static AssemblyInstance Create(Document document, ICollection<ElementId> elementIds, ElementId namingCategoryId)
        {
            if (elementIds == null || elementIds.Count == 0 || elementIds.Any(id => document.GetElement(id) == null))
            {
                throw new ArgumentException("The elements cannot be assembled.");
            }
            var assembly = document.Add(new AssemblyInstance { Category = Category.Of((BuiltInCategory)namingCategoryId.IntegerValue) });
            assembly.members.AddRange(elementIds);
            assembly.typeName = "Assembly " + document.elements.OfType<AssemblyInstance>().Count();
            assembly.Name = assembly.typeName;
            return assembly;
        }
    }

    public static class ElementTransformUtils
    {
        /// <summary>
        /// Only point-located elements are rotated here and others are left unchanged, whereas
        /// Revit also rotates curve-based elements.
        /// </summary>
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            (document.GetElement(elementId).Location as LocationPoint)?.Rotate(axis, angle);
        }
    }

    public class XYZ
    {
        public XYZ() : this(0, 0, 0) { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero { get; } = new XYZ();
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
        public static XYZ operator *(double d, XYZ a) => a * d;
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() => GetLength() == 0 ? Zero : this / GetLength();
        public double DotProduct(XYZ b) => X * b.X + Y * b.Y + Z * b.Z;
        public XYZ CrossProduct(XYZ b) => new XYZ(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double DistanceTo(XYZ b) => (this - b).GetLength();
        public double AngleTo(XYZ b) => Math.Atan2(CrossProduct(b).GetLength(), DotProduct(b));
        public bool IsAlmostEqualTo(XYZ b) => IsAlmostEqualTo(b, 1e-9);
        public bool IsAlmostEqualTo(XYZ b, double tolerance) => DistanceTo(b) <= tolerance;
        public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");

        internal static XYZ Rotate(XYZ v, XYZ axis, double angle)
        {
            var k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
        }
    }

    public class Curve
    {
        protected XYZ start, end;
        /// <summary>
        /// Any index but 0 gives the end point, and an unbound line gives null, whereas Revit
        /// throws in both cases.
        /// </summary>
        public XYZ GetEndPoint(int index) => index == 0 ? start : end;
    }

    public class Line : Curve
    {
        public XYZ Origin { get; private set; }
        public XYZ Direction { get; private set; }
        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line { Origin = origin, Direction = direction.Normalize() };
        /// <summary>
        /// Coincident points give a zero direction here instead of the exception Revit throws for a
        /// too-short line.
        /// </summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) =>
            new Line { Origin = endpoint1, Direction = (endpoint2 - endpoint1).Normalize(), start = endpoint1, end = endpoint2 };
    }
}
