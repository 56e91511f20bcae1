/*
 * Builds the Revit document each test works on, plus the helpers tests use to change it. Every
 * change runs through Change, which wraps a delegate in one committed transaction. The constructor
 * creates the document and a level at elevation 0, then the application and UI objects tied to
 * that document. Place queues points that later placements consume in order. Device and Variant
 * build the AirDevice models, and CreateType turns their QPD databases into family types through
 * CFamilyCreator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.QPD;
using Welvidor.RevitCommonUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelviLix.Plugins.Revit.Tests
{
    /// <summary>
    /// The host's part for the tests: a stand-in Revit project (a level, duct and piping systems), the user's answers and sample products.
    /// </summary>
    public class Host
    {
        public Host()
        {
            Document = new Document();
            // The level is made inside a transaction because Level.Create modifies the document;
            // this needs Document to be set first.
            Level = Change(() => Level.Create(Document, 0));
            Application = new Application("2024");
            UIApplication = new UIApplication(Application);
            UIDocument = new UIDocument(UIApplication, Document);
        }

        public Document Document { get; }
        public Level Level { get; }
        public Application Application { get; }
        public UIApplication UIApplication { get; }
        public UIDocument UIDocument { get; }

        /// <summary>
        /// Runs change in its own transaction and commits it; if change throws, Commit is skipped,
        /// the transaction is disposed uncommitted and the exception reaches the test.
        /// </summary>
        public T Change<T>(Func<T> change)
        {
            using (var transaction = new Transaction(Document, "Host"))
            {
                transaction.Start();
                var result = change();
                transaction.Commit();
                return result;
            }
        }

        public MechanicalSystem DuctSystem(DuctSystemType type, string name) => Change(() => MechanicalSystem.Create(Document, type, name));

        public PipingSystem PipingSystem(MEPSystemClassification classification, string name, double celsius) => Change(() =>
        {
            var type = PipingSystemType.Create(Document, classification, name + " type");
            // The fluid temperature is set on the piping system type, converted from Celsius to
            // internal units; the systems service reads it back from there.
            type.FluidTemperature = UnitUtils.ConvertToInternalUnits(celsius, DisplayUnitType.DUT_CELSIUS);
            return Autodesk.Revit.DB.Plumbing.PipingSystem.Create(Document, type.Id, name);
        });

        public void Place(params XYZ[] points)
        {
            foreach (var point in points)
            {
                // Points are consumed first in, first out, one per placed instance; a failed
                // insert leaves its point queued.
                UIDocument.PlacementPoints.Enqueue(point);
            }
        }

        // A family type as the program makes it: CFamilyCreator reading the QPD stream that QPDManager writes.
        public FamilySymbol CreateType(string partClass, string productCode, string rfaName)
        {
            var device = Device(partClass, productCode);
            QPDManager.CreateTempDatabase(ref device);
            try
            {
                FamilySymbol symbol = null;
                // ProductID and VariantID are both the first variant's id; rfaName becomes the
                // family name, which lets the RenameRfa tests create clashing names.
                var settings = new CProductDataSettings { SourceQb = device.QpdMemoryStream, ProductID = device.Variants[0].ID, VariantID = device.Variants[0].ID, SizingMode = 1, RfaName = rfaName };
                // Fails the test at once if family creation does not report Success; the finally
                // still deletes the temp database.
                Assert.Equal(COperationResult.ResultType.Success, Change(() => new CFamilyCreator(Application, Document, "").CreateFamily(settings, null, ref symbol)).result);
                return symbol;
            }
            finally
            {
                QPDManager.DeleteTempDatabase(device.QpdTempFileName);
            }
        }

        public FamilyInstance NewInstance(FamilySymbol symbol) =>
            Change(() => Document.Create.NewFamilyInstance(XYZ.Zero, symbol, Level, StructuralType.NonStructural));

        /// <summary>
        /// Collects a new list on every call, so it reflects every change made since the previous
        /// call.
        /// </summary>
        public List<T> All<T>() where T : Element => new FilteredElementCollector(Document).OfClass(typeof(T)).Cast<T>().ToList();

        public static AirDevice Device(string partClass, string productCode, float airFlow = 0.1f, double pressureDrop = 0, string systemId = null)
        {
            // Only the "CoolingBeamType" class gives a ClimateBeam, and the flag passed to Variant
            // makes its variant a ClimateBeamVariant to match.
            var device = partClass == "CoolingBeamType" ? new Models.Ventilation.ClimateBeam() : new AirDevice();
            device.ID = "P-" + productCode;
            device.Class = partClass;
            device.SizingMode = 1;
            // The variant id is "V-" plus the product code and its Selected is "1"; airFlow,
            // pressureDrop and systemId pass through unchanged.
            device.Variants.Add(Variant(device is Models.Ventilation.ClimateBeam, "V-" + productCode, productCode, "1", airFlow, pressureDrop, systemId));
            return device;
        }

        public static AirDeviceVariant Variant(bool beam, string id, string productCode, string selected, float airFlow, double pressureDrop, string systemId)
        {
            var variant = beam ? new ClimateBeamVariant() : new AirDeviceVariant();
            variant.ID = id;
            variant.Selected = selected;
            // 2500 is the offset that the insert tests read back as the instance elevation in
            // millimetres.
            variant.Offset = 2500;
            variant.AirFlow = airFlow;
            variant.PressureDrop = pressureDrop;
            variant.SystemId = systemId;
            // The product code is stored under the "All" key.
            variant.ProductCodes.Add(new KeyValueItem { Item = "All", Value = productCode, Visible = true });
            return variant;
        }
    }
}
