// Plain stand-in for the maker's family builders (Welvidor.RevitCommonUtils): makes a family type with the connectors of its part class from the product database, no geometry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Welvidor.RevitCommonUtils
{
    public class CProductDataSettings
    {
        public MemoryStream SourceQb { get; set; }
        public string ProductID { get; set; }
        public string VariantID { get; set; }
        public short SizingMode { get; set; }
        public string RfaName { get; set; }
    }

    public class COperationMessage
    {
        public string objectId;
        public string description;
    }

    public class COperationResult : IEnumerable<COperationMessage>
    {
        public enum ResultType { Success, Error, Fatal }

        public ResultType result = ResultType.Success;
        private readonly List<COperationMessage> messages = new List<COperationMessage>();

        internal COperationResult Fatal(string objectId, string description)
        {
            messages.Add(new COperationMessage { objectId = objectId, description = description });
            result = ResultType.Fatal;
            return this;
        }

        public IEnumerator<COperationMessage> GetEnumerator() => messages.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CFamilyCreator
    {
        private readonly Document doc;

        public CFamilyCreator(Application app, Document doc, string templateDir)
        {
            this.doc = doc;
        }

        public COperationResult CreateFamily(CProductDataSettings settings, Transaction callerTransaction, ref FamilySymbol symbol)
        {
            var result = new COperationResult();
            XElement product;
            try
            {
                settings.SourceQb.Position = 0;
                product = XDocument.Load(new MemoryStream(settings.SourceQb.ToArray())).Root?.Element("Product");
            }
            catch (Exception)
            {
                product = null;
            }
            if (product == null)
            {
                return result.Fatal(settings.ProductID, "product not found");
            }
            var variant = product.Elements("Variant").FirstOrDefault(v => (string)v.Attribute("ID") == settings.VariantID);
            if (variant == null)
            {
                return result.Fatal(settings.VariantID, "variant not found");
            }
            try
            {
                symbol = MakeType(doc, settings.RfaName, (string)product.Attribute("PartClass"), (string)variant.Attribute("ProductCode"));
            }
            catch (Exception e)
            {
                return result.Fatal(settings.VariantID, e.Message);
            }
            return result;
        }

        private static FamilySymbol MakeType(Document doc, string familyName, string partClass, string typeName)
        {
            QpdUtils.PartClasses.TryGetValue(partClass ?? "", out var cls);
            var family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase))
                ?? Family.Create(doc, familyName, cls.Id == 0 ? BuiltInCategory.OST_MechanicalEquipment : cls.Category);
            if (family.ConnectorDefinitions.Count == 0)
            {
                family.ConnectorDefinitions.AddRange(Connectors(partClass));
            }
            var symbol = family.GetFamilySymbolIds().Select(id => doc.GetElement(id)).OfType<FamilySymbol>().FirstOrDefault(s => s.Name == typeName)
                ?? FamilySymbol.Create(family, typeName);
            CParamId.EC_UNIV_COMP_TYPE.Ensure(symbol).Set(cls.Id);
            if (!symbol.IsActive)
            {
                symbol.Activate();
            }
            return symbol;
        }

        private static List<ConnectorDefinition> Connectors(string partClass)
        {
            var list = new List<ConnectorDefinition>();
            void Air(DuctSystemType type, MEPSystemClassification classification, FlowDirectionType direction) =>
                list.Add(new ConnectorDefinition { Id = list.Count + 1, Domain = Domain.DomainHvac, DuctSystemType = type, SystemClassification = classification, Direction = direction });
            void Pipe(bool supply, string description) =>
                list.Add(new ConnectorDefinition
                {
                    Id = list.Count + 1, Domain = Domain.DomainPiping, Description = description,
                    PipeSystemType = supply ? PipeSystemType.SupplyHydronic : PipeSystemType.ReturnHydronic,
                    SystemClassification = supply ? MEPSystemClassification.SupplyHydronic : MEPSystemClassification.ReturnHydronic,
                    Direction = supply ? FlowDirectionType.In : FlowDirectionType.Out
                });
            switch (partClass)
            {
                case "dSupplyType":
                case "dOutdoorType":
                    Air(DuctSystemType.SupplyAir, MEPSystemClassification.SupplyAir, FlowDirectionType.In);
                    break;
                case "dExtractType":
                case "dExhaustType":
                    Air(DuctSystemType.ReturnAir, MEPSystemClassification.ReturnAir, FlowDirectionType.Out);
                    break;
                case "dFlowDamperType":
                case "dFireDamperType":
                case "dSilencerType":
                    // Accessory connectors pass the air through; 29 is the host's pass-through ("fitting") classification.
                    Air(DuctSystemType.UndefinedSystemType, (MEPSystemClassification)29, FlowDirectionType.In);
                    Air(DuctSystemType.UndefinedSystemType, (MEPSystemClassification)29, FlowDirectionType.Out);
                    break;
                case "CoolingBeamType":
                    Air(DuctSystemType.SupplyAir, MEPSystemClassification.SupplyAir, FlowDirectionType.In);
                    Pipe(true, "331");
                    Pipe(true, "341");
                    Pipe(false, "361");
                    Pipe(false, "371");
                    break;
                case "hShuntStationType":
                    Pipe(true, "Primary supply");
                    Pipe(false, "Primary return");
                    Pipe(true, "Secondary supply");
                    Pipe(false, "Secondary return");
                    break;
            }
            return list;
        }
    }

    public class CPluginFamilyCreator
    {
        private readonly Application app;
        private readonly Document doc;
        private readonly MemoryStream xml;

        public CPluginFamilyCreator(Application app, Document doc, MemoryStream xml)
        {
            this.app = app;
            this.doc = doc;
            this.xml = xml;
        }

        public FamilySymbol CreateFamily()
        {
            FamilySymbol symbol = null;
            try
            {
                xml.Position = 0;
                var request = XDocument.Parse(new StreamReader(xml).ReadToEnd()).Root;
                var settings = new CProductDataSettings
                {
                    SourceQb = new MemoryStream(File.ReadAllBytes((string)request.Element("QPD").Element("Filename"))),
                    ProductID = (string)request.Element("ProductID"),
                    VariantID = (string)request.Element("ProductID"),
                    RfaName = (string)request.Element("RfaName")
                };
                // HoodToRevit calls this inside a transaction group with no transaction open.
                using (var own = doc.IsModifiable ? null : new Transaction(doc, "Create family " + settings.RfaName))
                {
                    own?.Start();
                    if (new CFamilyCreator(app, doc, (string)request.Element("TemplateFolder")).CreateFamily(settings, own, ref symbol).result == COperationResult.ResultType.Fatal)
                    {
                        own?.RollBack();
                        return null;
                    }
                    own?.Commit();
                }
            }
            catch (Exception)
            {
                return null;
            }
            return symbol;
        }
    }
}
