// Plain stand-in for the companion BelviLix add-on and its API (Welvidor.BelviLix.API.V1); the host's part switches it on with Load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Welvidor.RevitCommonUtils;

namespace Welvidor.BelviLix.API.V1
{
    public enum ApiStatusCode
    {
        Success,
        Cancel,
        UnsupportedProductClass,
        Failed,
        OperationSuccess = Success,
        OperationCanceledByUser = Cancel,
        FuncNotImplemented = UnsupportedProductClass
    }

    public interface IApiAccess
    {
        IBelviLixApi Api { get; }
    }

    public interface IBelviLixApi
    {
        IProductManagement ProductManagement { get; }
    }

    public interface IProductManagement
    {
        ApiStatusCode AddProductToDataset(Stream qpd, int productClassId, string deviceType, ref string productId);

        ApiStatusCode StartProductInstallation(int productClassId, string productId);
    }

    public static class BelviLixAddOn
    {
        public static readonly IReadOnlyDictionary<string, int> ProductClassIds = new Dictionary<string, int>
        {
            ["dSupplyType"] = 1001,
            ["dExtractType"] = 1002,
            ["dExhaustType"] = 1003,
            ["dOutdoorType"] = 1004,
            ["dFlowDamperType"] = 1005,
            ["dFireDamperType"] = 1006,
            ["dSilencerType"] = 1007,
            ["CoolingBeamType"] = 1008,
        };

        private static readonly List<KeyValuePair<string, byte[]>> dataset = new List<KeyValuePair<string, byte[]>>();
        private static UIApplication uiApp;

        public static bool Loaded => uiApp != null;

        public static void Load(UIApplication app)
        {
            uiApp = app;
            dataset.Clear();
        }

        public static void Unload()
        {
            uiApp = null;
        }

        public static IApiAccess RequestApiAccess(string clientId) => Loaded ? new Access() : null;

        private class Access : IApiAccess, IBelviLixApi, IProductManagement
        {
            public IBelviLixApi Api => this;

            public IProductManagement ProductManagement => this;

            public ApiStatusCode AddProductToDataset(Stream qpd, int productClassId, string deviceType, ref string productId)
            {
                if (!ProductClassIds.Values.Contains(productClassId))
                {
                    return ApiStatusCode.UnsupportedProductClass;
                }
                var copy = new MemoryStream();
                qpd.Position = 0;
                qpd.CopyTo(copy);
                qpd.Position = 0;
                dataset.Add(new KeyValuePair<string, byte[]>(productId, copy.ToArray()));
                return ApiStatusCode.Success;
            }

            public ApiStatusCode StartProductInstallation(int productClassId, string productId)
            {
                if (!ProductClassIds.Values.Contains(productClassId))
                {
                    return ApiStatusCode.UnsupportedProductClass;
                }
                var uiDoc = uiApp?.ActiveUIDocument;
                if (uiDoc == null || uiDoc.PlacementPoints.Count == 0)
                {
                    return ApiStatusCode.Cancel;
                }
                // The product is kept under the id it was added with; a whole device added by its own id is found by its variant's id.
                var qpd = dataset.LastOrDefault(p => p.Key == productId).Value
                    ?? dataset.Select(p => p.Value).LastOrDefault(b => VariantCode(b, productId) != null);
                var code = qpd == null ? null : VariantCode(qpd, productId);
                if (code == null)
                {
                    return ApiStatusCode.Failed;
                }
                StaticUtils.RemoveIllegalRfaCharacters(ref code);
                var doc = uiDoc.Document;
                using (var t = new Transaction(doc, "BelviLix product installation"))
                {
                    t.Start();
                    FamilySymbol symbol = null;
                    var settings = new CProductDataSettings { SourceQb = new MemoryStream(qpd), ProductID = productId, VariantID = productId, RfaName = code };
                    if (new CFamilyCreator(uiApp.Application, doc, "").CreateFamily(settings, t, ref symbol).result == COperationResult.ResultType.Fatal)
                    {
                        t.RollBack();
                        return ApiStatusCode.Failed;
                    }
                    var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
                    doc.Create.NewFamilyInstance(uiDoc.PlacementPoints.Dequeue(), symbol, level, StructuralType.NonStructural);
                    t.Commit();
                }
                return ApiStatusCode.Success;
            }

            private static string VariantCode(byte[] qpd, string variantId)
            {
                try
                {
                    return XDocument.Load(new MemoryStream(qpd)).Root?.Element("Product")?.Elements("Variant")
                        .Where(v => (string)v.Attribute("ID") == variantId).Select(v => (string)v.Attribute("ProductCode")).FirstOrDefault();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
