/*
 * Checks that RevitSystemsService lists the document's duct systems by UniqueId and name, and its
 * piping systems by element id with their type's fluid temperature. Both lists follow the order in
 * which the systems were created.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class RevitSystemsServiceTests
    {
        [Fact]
        public void GetVentilationSystemsReturnsTheSupplyReturnAndExhaustDuctSystems()
        {
            var host = new Host();
            var supply = host.DuctSystem(DuctSystemType.SupplyAir, "SA 1");
            var ret = host.DuctSystem(DuctSystemType.ReturnAir, "RA 1");
            var exhaust = host.DuctSystem(DuctSystemType.ExhaustAir, "EA 1");

            var systems = RevitSystemsService.GetVentilationSystems(host.Document);

            // Duct systems are identified by UniqueId, not by ElementId as the piping systems are.
            Assert.Equal(new[] { (supply.UniqueId, "SA 1"), (ret.UniqueId, "RA 1"), (exhaust.UniqueId, "EA 1") },
                systems.Select(s => (s.ID, s.Name)));
        }

        [Fact]
        public void GetHeatingCoolingSystemsGivesThePipingSystemsWithTheirTypesTemperature()
        {
            var host = new Host();
            var heating = host.PipingSystem(MEPSystemClassification.SupplyHydronic, "HS 1", 55);
            var cooling = host.PipingSystem(MEPSystemClassification.ReturnHydronic, "CR 1", 18);

            var systems = RevitSystemsService.GetHeatingCoolingSystems(host.Document);

            // The temperature goes through internal units and back to Celsius, so it is rounded to
            // 6 places before comparing.
            Assert.Equal(new[] { (heating.Id.ToString(), 55.0), (cooling.Id.ToString(), 18.0) }, systems.Select(s => (s.ID, System.Math.Round(s.Temp1, 6))));
        }
    }
}
