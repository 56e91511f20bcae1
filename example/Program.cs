/*
 * The project elements are created and committed in one transaction before anything is inserted.
 * The new system's UniqueId is copied into the selected variant and passed on as the target
 * system. CreateTempDatabase gets the device by ref before QpdTempFileName is read from it. On
 * failure the program prints AddProduct's status and exits with 1; otherwise it prints every
 * family instance in the document and exits with 0.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using BelviLix.Plugins;
using BelviLix.Plugins.QPD;
using BelviLix.Plugins.Revit;
using BelviLix.Plugins.Revit.Ventilation;
using BelviLix.Plugins.UI.Dalvivia.Importing;
using Welvidor.RevitCommonUtils;

namespace Example
{
    /// <summary>
    /// Does Revit's part for one product insertion on the Revit stand-in (stubs/Revit).
    /// It builds a project (a level, a supply-air duct system), reads a product file, creates the
    /// product database and places the product at one point through ProductToRevit.AddProduct.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first argument names the product file; without one, SupplyDiffuser.xml next to
            // the executable is read.
            var productFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SupplyDiffuser.xml");
            var document = new Document();
            MechanicalSystem system;
            using (var transaction = new Transaction(document, "Project"))
            {
                transaction.Start();
                Level.Create(document, 0).Name = "Level 1";
                system = MechanicalSystem.Create(document, DuctSystemType.SupplyAir, "Supply Air 1");
                transaction.Commit();
            }

            var application = new Application();
            var uiDocument = new UIDocument(new UIApplication(application), document);
            uiDocument.PlacementPoints.Enqueue(new XYZ(10, 5, 0));

            var device = ProductImport.ReadProduct(productFile);
            var variant = device.Variants[device.GetSelectedVariantIndex()];
            variant.SystemId = system.UniqueId;

            var service = new VentilationRevitService(new UIControlledApplication());
            service.Initialize(application, uiDocument);
            service.CreateTempDatabase(ref device);

            // AddProduct fills status through ref, and it is printed only when insertion fails.
            var status = string.Empty;
            var inserted = new ProductToRevit(CustomerSpecificData.ApplicationName, application, uiDocument,
                device.GetAirDeviceProductCodeAll(), device.GetSelectedVariantId(), device.SizingMode, device.Class,
                new QPDManager().GetDatabaseStream(device.QpdTempFileName), variant.Offset, variant.AirFlow, variant.SystemId).AddProduct(ref status);
            if (!inserted)
            {
                Console.WriteLine("Insertion failed: " + status);
                return 1;
            }

            // Lists every family instance in the document, not only the one just inserted.
            foreach (var instance in new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                // The elevation parameter is held in internal units and converted to millimetres
                // for printing.
                var elevation = UnitUtils.ConvertFromInternalUnits(instance.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM).AsDouble(), DisplayUnitType.DUT_MILLIMETERS);
                // One connector: the duct flow; a damper or silencer (two connectors): the shared flow rate.
                var flow = 0.0;
                var values = new CElementParameters(instance);
                // When neither parameter can be read, flow keeps its 0 and the line prints 0.
                if (!values.tryGetValue(BuiltInParameter.RBS_DUCT_FLOW_PARAM, ref flow, DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND))
                {
                    values.tryGetValue(new CSharedParamId(CSharedParams.FGParam.FGP_CGS_FLOW_RATE), ref flow, DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND);
                }
                // Takes the first connector only: First throws if the instance has none, and an
                // unconnected one prints an empty system name.
                var connector = instance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().First();
                Console.WriteLine($"Family:    {instance.Symbol.Family.Name}");
                Console.WriteLine($"Type:      {instance.Symbol.Name}");
                // The cast assumes a point-based instance.
                Console.WriteLine($"Instance:  {instance.Id} at {((LocationPoint)instance.Location).Point}");
                Console.WriteLine($"Elevation: {elevation:0} mm");
                Console.WriteLine($"Flow:      {flow:0.###} m³/s");
                Console.WriteLine($"System:    {connector.MEPSystem?.Name}");
            }

            return 0;
        }
    }
}
