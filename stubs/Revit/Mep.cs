// Stand-in for the Revit API (MEP: connectors, systems, spaces, pipes): an in-memory host, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined, DomainHvac, DomainPiping }
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Logical = 64 }
    public enum FlowDirectionType { Bidirectional, In, Out }

    public enum MEPSystemClassification
    {
        UndefinedSystemClassification = 0,
        SupplyAir = 1,
        ReturnAir = 2,
        ExhaustAir = 3,
        SupplyHydronic = 7,
        ReturnHydronic = 8,
        DomesticHotWater = 9,
        DomesticColdWater = 10,
        Sanitary = 11,
        Vent = 12,
        Storm = 13,
        OtherPipe = 20,
    }

    public class MEPModel
    {
        internal MEPModel(Element owner, IEnumerable<ConnectorDefinition> definitions)
        {
            if (definitions.Any())
            {
                ConnectorManager = new ConnectorManager(owner, definitions);
            }
        }
        public ConnectorManager ConnectorManager { get; }
    }

    public class ConnectorManager
    {
        internal ConnectorManager(Element owner, IEnumerable<ConnectorDefinition> definitions)
        {
            foreach (var d in definitions)
            {
                Connectors.Insert(new Connector(owner, d));
            }
        }
        public ConnectorSet Connectors { get; } = new ConnectorSet();
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> list = new List<Connector>();
        public bool Insert(Connector connector)
        {
            if (list.Contains(connector)) return false;
            list.Add(connector);
            return true;
        }
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    public class Connector
    {
        private readonly ConnectorDefinition definition;
        private double flow;
        private MEPSystem system;

        internal Connector(Element owner, ConnectorDefinition definition)
        {
            Owner = owner;
            this.definition = definition;
        }

        public Element Owner { get; }
        public int Id => definition.Id;
        public Domain Domain => definition.Domain;
        public ConnectorType ConnectorType => definition.ConnectorType;
        public FlowDirectionType Direction => definition.Direction;
        public string Description => definition.Description;
        public DuctSystemType DuctSystemType => definition.DuctSystemType;
        public PipeSystemType PipeSystemType => definition.PipeSystemType;
        public DuctFlowConfigurationType AssignedDuctFlowConfiguration =>
            Domain == Domain.DomainHvac ? DuctFlowConfigurationType.Preset : DuctFlowConfigurationType.Calculated;
        public bool IsConnected => false; // the stand-in routes no ducts or pipes between connectors
        public MEPSystem MEPSystem => system;

        public double AssignedFlow
        {
            get => flow;
            set => SetFlow(value);
        }

        internal void SetFlow(double value) => Owner.Document.Set(flow, v => flow = v, value);
        internal void SetSystem(MEPSystem value) => Owner.Document.Set(system, v => system = v, value);
    }

    public class ConnectorElement : Element
    {
        internal ConnectorElement(ConnectorDefinition definition) { Definition = definition; }
        internal ConnectorDefinition Definition { get; }
        public MEPSystemClassification SystemClassification => Definition.SystemClassification;
    }

    public class MEPSystem : Element
    {
        public void Add(ConnectorSet connectors)
        {
            foreach (Connector c in connectors)
            {
                c.SetSystem(this);
            }
        }

        public void Remove(ConnectorSet connectors)
        {
            foreach (Connector c in connectors)
            {
                if (c.MEPSystem == this) c.SetSystem(null);
            }
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType, SupplyAir, ReturnAir, ExhaustAir, OtherAir }
    public enum DuctFlowConfigurationType { Calculated, Preset, System }

    public class MechanicalSystem : MEPSystem
    {
        public DuctSystemType SystemType { get; private set; }

        public static MechanicalSystem Create(Document document, DuctSystemType systemType, string name)
        {
            var system = document.Add(new MechanicalSystem { SystemType = systemType, Category = Category.Of(BuiltInCategory.OST_DuctSystem) });
            system.Name = name;
            return system;
        }
    }

    public interface IDuctFittingAndAccessoryPressureDropServer : IExternalServer
    {
    }

    public class Space : SpatialElement
    {
        private readonly List<XYZ> corners = new List<XYZ>();
        private double supply, exhaust, cooling, heating, height, limitOffset;

        public double DesignSupplyAirflow { get => supply; set => Document.Set(supply, v => supply = v, value); }
        public double DesignExhaustAirflow { get => exhaust; set => Document.Set(exhaust, v => exhaust = v, value); }
        public double DesignCoolingLoad { get => cooling; set => Document.Set(cooling, v => cooling = v, value); }
        public double DesignHeatingLoad { get => heating; set => Document.Set(heating, v => heating = v, value); }
        public double UnboundedHeight { get => height; set => Document.Set(height, v => height = v, value); }
        public double LimitOffset { get => limitOffset; set => Document.Set(limitOffset, v => limitOffset = v, value); }
        public Level Level => Document.GetElement(LevelId) as Level;

        public static Space Create(Document document, Level level, IList<XYZ> boundaryCorners, double limitOffset)
        {
            var space = document.Add(new Space { LevelId = level.Id, Category = Category.Of(BuiltInCategory.OST_MEPSpaces) });
            space.corners.AddRange(boundaryCorners);
            space.limitOffset = limitOffset;
            space.height = limitOffset;
            space.Name = "Space " + document.elements.OfType<Space>().Count();
            return space;
        }

        /// <summary>
        /// The options argument is ignored here, and one loop is built straight from the stored
        /// corners, closing from the last corner back to the first. Revit computes the loops from
        /// the bounding elements and uses the options to choose where the boundary lies.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            new List<IList<BoundarySegment>>
            {
                corners.Select((c, i) => new BoundarySegment(Line.CreateBound(c, corners[(i + 1) % corners.Count]))).ToList(),
            };

        /// <summary>
        /// Here the test is an even-odd ray crossing against the stored corners. The height range
        /// runs from the level's elevation (0 without a level) up by LimitOffset, so setting
        /// UnboundedHeight does not change the result. Revit instead tests the point against the
        /// space's computed volume.
        /// </summary>
        public bool IsPointInSpace(XYZ point)
        {
            var bottom = Level?.Elevation ?? 0;
            if (point.Z < bottom || point.Z > bottom + limitOffset) return false;
            var inside = false;
            for (int i = 0, j = corners.Count - 1; i < corners.Count; j = i++)
            {
                XYZ a = corners[i], b = corners[j];
                if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType { UndefinedSystemType, SupplyHydronic, ReturnHydronic, DomesticHotWater, DomesticColdWater, Sanitary, Vent, Storm, OtherPipe }

    public class PipingSystemType : Element
    {
        private double temperature = 273.15 + 20;

        public MEPSystemClassification SystemClassification { get; private set; }

        public double FluidTemperature { get => temperature; set => Document.Set(temperature, v => temperature = v, value); }

        public static PipingSystemType Create(Document document, MEPSystemClassification classification, string name)
        {
            var type = document.Add(new PipingSystemType { SystemClassification = classification });
            type.Name = name;
            return type;
        }
    }

    public class PipingSystem : MEPSystem
    {
        private ElementId typeId;

        public override ElementId GetTypeId() => typeId;
        public PipeSystemType SystemType => ToPipeSystemType(((PipingSystemType)Document.GetElement(typeId)).SystemClassification);
        internal override bool DependsOn(Element element) => element.Id == typeId;

        internal static PipeSystemType ToPipeSystemType(MEPSystemClassification classification) =>
            Enum.TryParse(classification.ToString(), out PipeSystemType t) ? t : PipeSystemType.OtherPipe;

        public static PipingSystem Create(Document document, ElementId pipingSystemTypeId, string name)
        {
            if (!(document.GetElement(pipingSystemTypeId) is PipingSystemType))
            {
                throw new ArgumentException("The id is not a piping system type.");
            }
            var system = document.Add(new PipingSystem { typeId = pipingSystemTypeId, Category = Category.Of(BuiltInCategory.OST_PipingSystem) });
            system.Name = name;
            return system;
        }
    }

    public class Pipe : Element
    {
        public ConnectorManager ConnectorManager { get; private set; }

        public static Pipe Create(Document document, ElementId pipingSystemId, ElementId levelId, XYZ start, XYZ end)
        {
            var system = (PipingSystem)document.GetElement(pipingSystemId);
            var definitions = new[] { start, end }.Select((p, i) => new ConnectorDefinition
            {
                Id = i,
                Domain = Domain.DomainPiping,
                PipeSystemType = system.SystemType,
                SystemClassification = ((PipingSystemType)document.GetElement(system.GetTypeId())).SystemClassification,
                Direction = FlowDirectionType.Bidirectional,
                Origin = p,
            });
            var pipe = new Pipe { LevelId = levelId, Category = Category.Of(BuiltInCategory.OST_PipeCurves) };
            pipe.ConnectorManager = new ConnectorManager(pipe, definitions.ToList());
            document.Add(pipe);
            pipe.Name = "Pipe";
            system.Add(pipe.ConnectorManager.Connectors);
            return pipe;
        }
    }
}
