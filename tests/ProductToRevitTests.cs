/*
 * Tests ProductToRevit, which turns an AirDevice and its QPD database stream into a family, its
 * types and placed instances with elevation, flow, pressure drop and system connections.
 * InsertWithoutDialog builds the stream through VentilationRevitService.CreateTempDatabase and
 * passes on the selected variant's offset, airflow and system id. The variant id is passed
 * separately, so a test can ask for one the database lacks. Each test queues placement points on
 * the Host before AddProduct or AddProductWithAllVariants. It then reads families, types,
 * instances, parameters and connectors back from the document. The climate beam test also checks
 * the water flows derived from each piping system's temperature and fluid density.
 */
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.QPD;
using BelviLix.Plugins.Revit.ClimateBeam;
using BelviLix.Plugins.Revit.Ventilation;
using Welvidor.BelviLix.API.V1;
using Welvidor.RevitCommonUtils;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class ProductToRevitTests
    {
        [Fact]
        public void AirDeviceWithoutDialogPlacesOneInstancePerPointWithOffsetFlowAndSystem()
        {
            var host = new Host();
            var supply = host.DuctSystem(DuctSystemType.SupplyAir, "SA 1");
            // 0.12 m3/s airflow, no pressure drop, and the supply system's UniqueId as the system
            // id.
            var device = Host.Device("dSupplyType", "ABC-100", 0.12f, 0, supply.UniqueId);
            host.Place(new XYZ(10, 5, 0), new XYZ(20, 5, 0));

            var status = string.Empty;
            // Passing status as the assertion message shows the insert's own error text when it
            // fails.
            Assert.True(InsertWithoutDialog(host, device, device.GetSelectedVariantId()).AddProduct(ref status), status);

            var family = Assert.Single(host.All<Family>());
            var type = Assert.Single(host.All<FamilySymbol>());
            // Family and type are both named after the product code, and the type belongs to that
            // family.
            Assert.Equal(("ABC-100", "ABC-100", family.Id), (family.Name, type.Name, type.Family.Id));
            // With a zero pressure drop, the type gets no pressure drop parameter.
            Assert.Null(type.LookupParameter(ProductToRevit.DpParamName));
            var instances = host.All<FamilyInstance>();
            // One instance per queued point, in queue order, with the point's X and Y.
            Assert.Equal(new[] { (10.0, 5.0), (20.0, 5.0) }, instances.Select(i => ((LocationPoint)i.Location).Point).Select(p => (p.X, p.Y)));
            foreach (var instance in instances)
            {
                Assert.Equal(type.Id, instance.Symbol.Id);
                // 2500 mm is the variant's Offset set in Host.Variant.
                Assert.Equal(2500, UnitUtils.ConvertFromInternalUnits(instance.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM).AsDouble(), DisplayUnitType.DUT_MILLIMETERS), 6);
                Assert.Equal(0.12, UnitUtils.ConvertFromInternalUnits(instance.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM).AsDouble(), DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND), 6);
                // The system id given was the supply system's UniqueId; the connector ends up in
                // that system.
                Assert.Equal(supply.Id, Assert.Single(Connectors(instance)).MEPSystem?.Id);
            }
        }

        [Fact]
        public void AirDeviceWithPressureDropGivesTheFamilyFlowPressureDropAndWarningParameters()
        {
            var host = new Host();
            var ret = host.DuctSystem(DuctSystemType.ReturnAir, "RA 1");
            // A nonzero pressure drop of 25 Pa, which adds the airflow, pressure drop and flow
            // warning parameters.
            var device = Host.Device("dExtractType", "EXH-200", 0.08f, 25, ret.UniqueId);
            host.Place(new XYZ(3, 4, 0));

            var status = string.Empty;
            Assert.True(InsertWithoutDialog(host, device, device.GetSelectedVariantId()).AddProduct(ref status), status);

            var type = Assert.Single(host.All<FamilySymbol>());
            var instance = Assert.Single(host.All<FamilyInstance>());
            // The expected warning is read from the plugin's resources, so the test holds for
            // whatever text that resource has.
            var warning = new ResourceManager("BelviLix.Plugins.Revit.Properties.Resources", typeof(ProductToRevit).Assembly).GetString("FlowWarning");
            // The same three values are written to both the type and the instance.
            foreach (var element in new Element[] { type, instance })
            {
                Assert.Equal(0.08, UnitUtils.ConvertFromInternalUnits(element.LookupParameter(ProductToRevit.AirflowParamName).AsDouble(), DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND), 6);
                Assert.Equal(25, UnitUtils.ConvertFromInternalUnits(element.LookupParameter(ProductToRevit.DpParamName).AsDouble(), DisplayUnitType.DUT_PASCALS), 6);
                Assert.Equal(warning, element.LookupParameter(ProductToRevit.FlowWarningName).AsString());
            }
            var connector = Assert.Single(Connectors(instance));
            Assert.Equal(ret.Id, connector.MEPSystem?.Id);
            Assert.Equal(0.08, UnitUtils.ConvertFromInternalUnits(connector.AssignedFlow, DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND), 6);
            // The family carries the whole device as XML metadata; deserializing it gives back the
            // device id.
            Assert.Equal(device.ID, XmlSerializeUtils.DeserializeObject<AirDevice>(RevitUtils.GetElementMetaData(type.Family, CustomerSpecificData.XRecordVariableName), null).ID);
        }

        [Fact]
        public void AirDeviceWhoseVariantTheDatabaseLacksGivesFalseWithTheCreatorsMessageAndLeavesNothing()
        {
            var host = new Host();
            var device = Host.Device("dSupplyType", "ABC-100");
            host.Place(new XYZ(1, 1, 0));

            var status = string.Empty;
            // The database holds only V-ABC-100, so V-MISSING cannot be found.
            Assert.False(InsertWithoutDialog(host, device, "V-MISSING").AddProduct(ref status));

            // The failure message comes from the family creator and names the missing variant.
            Assert.Contains("V-MISSING: variant not found", status);
            Assert.Empty(host.All<Family>());
            Assert.Empty(host.All<FamilySymbol>());
            Assert.Empty(host.All<FamilyInstance>());
            // The queued point is never consumed, because no instance was placed.
            Assert.Single(host.UIDocument.PlacementPoints);
        }

        [Fact]
        public void ClimateBeamWithAllVariantsPlacesTheSelectedTypeJoinsItsPipesAndComputesTheWaterFlows()
        {
            var host = new Host();
            var heating = host.PipingSystem(MEPSystemClassification.SupplyHydronic, "HS 1", 45);
            var heatingReturn = host.PipingSystem(MEPSystemClassification.ReturnHydronic, "HR 1", 35);
            var cooling = host.PipingSystem(MEPSystemClassification.SupplyHydronic, "CS 1", 14);
            var coolingReturn = host.PipingSystem(MEPSystemClassification.ReturnHydronic, "CR 1", 17);
            var beam = Host.Device("CoolingBeamType", "CB-1200");
            // A second, unselected variant ("0") with its own product code, which must become a
            // second type of the same family.
            beam.Variants.Add(Host.Variant(true, "V-CB-600", "CB-600", "0", 0.05f, 0, null));
            var selected = (ClimateBeamVariant)beam.Variants[0];
            // Densities are equal within each circuit: 990 kg/m3 for heating and 999 kg/m3 for
            // cooling.
            selected.HeatingSystem = System(heating, 45, 990);
            selected.HeatingRetSystem = System(heatingReturn, 35, 990);
            selected.CoolingSystem = System(cooling, 14, 999);
            selected.CoolingRetSystem = System(coolingReturn, 17, 999);
            selected.CoolingPower = 600;
            selected.HeatingPower = 400;
            host.Place(new XYZ(2, 2, 0));

            // As ClimateBeamRevitService.InsertAirDevice joins it without the dialog.
            BelviLixAddOn.Unload();
            new ClimateBeamRevitService(new UIControlledApplication());
            QPDManager.CreateTempDatabase(ref beam);
            var status = string.Empty;
            // Reads the temp database into a stream through the static QPDManager instance.
            var productToRevit = new ProductToRevit(CustomerSpecificData.ApplicationName, host.Application, host.UIDocument, QPDManager.qpdManager.GetDatabaseStream(beam.QpdTempFileName), beam);
            // Creates a type for every variant but places an instance of only the selected one.
            Assert.True(productToRevit.AddProductWithAllVariants(beam, ref status), status);

            var family = Assert.Single(host.All<Family>());
            Assert.Equal("CB-1200", family.Name);
            // Both variants' product codes become type names; sorting makes their order
            // irrelevant.
            Assert.Equal(new[] { "CB-1200", "CB-600" }, host.All<FamilySymbol>().Where(s => s.Family.Id == family.Id).Select(s => s.Name).OrderBy(n => n));
            var instance = Assert.Single(host.All<FamilyInstance>());
            Assert.Equal("CB-1200", instance.Symbol.Name);
            var pipes = Connectors(instance).Where(c => c.Domain == Domain.DomainPiping).ToDictionary(c => c.Description, c => c.MEPSystem?.Id);
            // Only piping-domain connectors are compared, keyed by description; each must sit in
            // the system the selected variant assigns to it.
            Assert.Equal(new Dictionary<string, ElementId> { ["331"] = heating.Id, ["341"] = cooling.Id, ["361"] = heatingReturn.Id, ["371"] = coolingReturn.Id }, pipes);

            // Water flow q = P / (rho * c * dT), P in W, rho in kg/m3, c = 4200 J/(kg K), q in m3/s; loads in W.
            var parameters = new CElementParameters(instance);
            Assert.Equal(600, Read(parameters, CSharedParams.FGParam.FGP_COOLING_LOAD, DisplayUnitType.DUT_WATTS), 6);
            Assert.Equal(400, Read(parameters, CSharedParams.FGParam.FGP_HEATING_LOAD, DisplayUnitType.DUT_WATTS), 6);
            // Cooling dT is 17 - 14 = 3 K, so q = 600 / (999 * 4200 * 3) ≈ 4.77e-5 m3/s.
            Assert.Equal(600 / (999 * 4200.0 * 3), Read(parameters, CSharedParams.FGParam.FGP_COOLING_FLOW_RATE, DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND), 9);
            // Heating dT is 45 - 35 = 10 K, so q = 400 / (990 * 4200 * 10) ≈ 9.62e-6 m3/s.
            Assert.Equal(400 / (990 * 4200.0 * 10), Read(parameters, CSharedParams.FGParam.FGP_HEATING_FLOW_RATE, DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND), 9);
        }

        [Fact]
        public void SameNamedFamilyOfAnotherPartClassMakesTheNewFamilyNameWithSuffix0001()
        {
            var host = new Host();
            // The same product code in two part classes, so the family names clash while the
            // classes differ.
            var extract = Host.Device("dExtractType", "ABC-100");
            var supply = Host.Device("dSupplyType", "ABC-100");
            var status = string.Empty;
            host.Place(new XYZ(1, 1, 0));
            // The extract device is inserted first and gets the plain name.
            Assert.True(InsertWithoutDialog(host, extract, extract.GetSelectedVariantId()).AddProduct(ref status), status);
            host.Place(new XYZ(5, 1, 0));

            // The status string carries over from the first insert; each insert has its own queued
            // point.
            Assert.True(InsertWithoutDialog(host, supply, supply.GetSelectedVariantId()).AddProduct(ref status), status);

            // The second family takes the first suffixed name, ABC-100_0001, instead of reusing
            // ABC-100.
            Assert.Equal(new[] { "ABC-100", "ABC-100_0001" }, host.All<Family>().Select(f => f.Name).OrderBy(n => n));
            // The instance placed at X = 5 belongs to the supply device.
            var placed = host.All<FamilyInstance>().Single(i => ((LocationPoint)i.Location).Point.X == 5);
            Assert.Equal("ABC-100_0001", placed.Symbol.Family.Name);
            Assert.Equal("ABC-100", host.All<FamilyInstance>().Single(i => i.Id != placed.Id).Symbol.Family.Name);
        }

        // VentilationRevitService.InsertAirDevice without the dialog and without the add-on.
        private static ProductToRevit InsertWithoutDialog(Host host, AirDevice device, string variantId)
        {
            var stream = CreateTempDatabase(host, ref device);
            // GetSelectedVariantIndex picks the variant whose offset, airflow and system id are
            // passed on.
            var variant = device.Variants[device.GetSelectedVariantIndex()];
            return new ProductToRevit(CustomerSpecificData.ApplicationName, host.Application, host.UIDocument, device.GetAirDeviceProductCodeAll(),
                variantId, device.SizingMode, device.Class, stream, variant.Offset, variant.AirFlow, variant.SystemId, device);
        }

        private static System.IO.MemoryStream CreateTempDatabase(Host host, ref AirDevice device)
        {
            // Unload clears any add-on an earlier test loaded, so the service starts without it.
            BelviLixAddOn.Unload();
            var service = new VentilationRevitService(new UIControlledApplication());
            service.Initialize(host.Application, host.UIDocument);
            service.CreateTempDatabase(ref device);
            // Reads the file that CreateTempDatabase wrote into a memory stream for
            // ProductToRevit.
            return new QPDManager().GetDatabaseStream(device.QpdTempFileName);
        }

        private static BelviLixProjectSystem System(PipingSystem system, double celsius, double density) =>
            new BelviLixProjectSystem { ID = system.Id.ToString(), Name = system.Name, Temp1 = celsius, FluidDensity = density };

        private static List<Connector> Connectors(FamilyInstance instance) => instance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();

        private static double Read(CElementParameters parameters, CSharedParams.FGParam parameter, DisplayUnitType unit)
        {
            // NaN until tryGetValue writes it, so a value that was never read cannot match by
            // chance; the assertion on the result fails first in any case.
            var value = double.NaN;
            Assert.True(parameters.tryGetValue(new CSharedParamId(parameter), ref value, unit), parameter.ToString());
            return value;
        }
    }
}
