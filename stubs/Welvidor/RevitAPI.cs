// Stand-in for the maker's Revit library Welvidor.RevitAPI: a small working replacement written from its callers.
namespace Welvidor.RevitAPI
{
    public class CConnectorInfo
    {
        public int id;
        public bool isPrimaryCircuit;
        public bool isSecondaryCircuit;
    }
}

namespace Welvidor.RevitAPI.Element
{
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Mechanical;
    using Autodesk.Revit.DB.Plumbing;
    using Autodesk.Revit.DB.Structure;
    using Element = Autodesk.Revit.DB.Element;

    public static class ElementIter
    {
        public static IList<Element> MechanicalSystems(Document doc, DuctSystemType type)
        {
            return Of<MechanicalSystem>(doc).Where(s => s.SystemType == type).Cast<Element>().ToList();
        }

        public static IList<Element> PipingSystemTypes(Document doc, MEPSystemClassification classification)
        {
            return Of<PipingSystemType>(doc).Where(t => t.SystemClassification == classification).Cast<Element>().ToList();
        }

        public static IList<Element> PipingSystems(Document doc, ElementId systemTypeId)
        {
            return Of<PipingSystem>(doc).Where(s => s.GetTypeId()?.IntegerValue == systemTypeId.IntegerValue).Cast<Element>().ToList();
        }

        public static IList<Element> Elements(Document doc, BuiltInCategory category)
        {
            return new FilteredElementCollector(doc).OfCategory(category).ToElements();
        }

        private static IEnumerable<T> Of<T>(Document doc) where T : Element
        {
            return ElementIterGeneric.ElementsCollector<T>(doc).OfType<T>();
        }
    }

    public static class ElementIterGeneric
    {
        public static FilteredElementCollector ElementsCollector<T>(Document doc) where T : Element
        {
            return new FilteredElementCollector(doc).OfClass(typeof(T));
        }
    }

    public static class ElementExtensions
    {
        public static IList<FamilySymbol> Symbols(this Family family)
        {
            return family.GetFamilySymbolIds().Select(id => family.Document.GetElement(id)).OfType<FamilySymbol>().ToList();
        }

        public static FamilySymbol LookupSymbol(this Family family)
        {
            return family.Symbols().FirstOrDefault();
        }

        public static FamilyInstance NewFamilyInstance(this Document doc, XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (!symbol.IsActive)
            {
                symbol.Activate();
            }
            return doc.Create.NewFamilyInstance(location, symbol, level, structuralType);
        }
    }
}

namespace Welvidor.RevitAPI.ExtStorage
{
    using System;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.ExtensibleStorage;
    using Element = Autodesk.Revit.DB.Element;

    public class ElementSettings
    {
        private readonly Element element;
        private readonly Schema schema;

        public ElementSettings(Element element, Schema schema)
        {
            this.element = element;
            this.schema = schema;
        }

        public string GetValue(string key)
        {
            var entity = element.GetEntity(schema);
            return entity != null && entity.IsValid() ? entity.Get<string>(key) ?? "" : "";
        }

        public void SetValue(string key, string value)
        {
            var entity = element.GetEntity(schema);
            if (entity == null || !entity.IsValid())
            {
                entity = new Entity(schema);
            }
            entity.Set(key, value);
            element.SetEntity(entity);
        }
    }

    public static class CSchemaFactory
    {
        public static readonly Guid SchemaId_ElementSettings = new Guid("3e1f7a52-9b0c-4d6e-8a21-5c4b7d9e0f13");

        public static Schema GetSchema(Guid schemaId)
        {
            return Schema.Lookup(schemaId) ?? new SchemaBuilder(schemaId).SetSchemaName("ElementSettings").Finish();
        }
    }
}
