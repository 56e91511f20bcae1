/*
 * Tests the hood placement path. HoodFrameToRevit places frames at queued points and reports their
 * locations and level. HoodToRevit places a hood family instance from a QPD temp file, sets its
 * elevation and connector flow, and joins it to a duct system picked by integer id. Each test
 * builds a fresh Host, queues placement points or creates duct systems, and calls one of the two
 * private helpers. It then inspects the document through Host.All. AddHood writes the QPD temp
 * database before constructing HoodToRevit and deletes it in a finally block, so a failing
 * placement still removes the file.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using BelviLix.Plugins.QPD;
using BelviLix.Plugins.Revit.Hood;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class HoodTests
    {
        /// <summary>
        /// Absolute tolerance for comparing the hood's point and orientations.
        /// </summary>
        private const double Tolerance = 1e-9;

        [Fact]
        public void AddFramesReturnsTheTwoPlacedFramesLocationsAndLevelAndRemovesTheFrameFamily()
        {
            var host = new Host();
            // Two queued points give two frames; each frame keeps its point's X and Y, and only Z
            // is replaced.
            host.Place(new XYZ(1, 2, 0), new XYZ(5, 6, 0));
            // 2100 is the bottom offset in millimetres; the next lines convert it to internal
            // units to get the expected Z of every frame.
            var (count, locations, level) = AddFrames(host, 2100);

            Assert.Equal(2, count);
            Assert.Equal(host.Level.Id, level?.Id);
            var z = UnitUtils.ConvertToInternalUnits(2100, DisplayUnitType.DUT_MILLIMETERS);
            // The points are compared as strings, so their X, Y and Z are matched in the order the
            // frames were placed, without an XYZ equality comparer.
            Assert.Equal(new[] { new XYZ(1, 2, z), new XYZ(5, 6, z) }.Select(p => p.ToString()), locations.Select(l => l.Location.ToString()));
            Assert.All(locations, l => Assert.True(l.FacingOrientation.IsAlmostEqualTo(XYZ.BasisY) && l.HandOrientation.IsAlmostEqualTo(XYZ.BasisX)));
            // Even after two frames were placed, no frame family, type or instance is left behind;
            // only the returned locations remain.
            AssertNoFrameFamily(host);
        }

        [Fact]
        public void AddFramesWithNoFramePlacedReturnsZeroAndRemovesTheFrameFamily()
        {
            var host = new Host();
            // With no point queued nothing is placed, and the level the helper starts as null must
            // come back unchanged.
            var (count, locations, level) = AddFrames(host, 2100);

            Assert.Equal(0, count);
            Assert.Empty(locations);
            Assert.Null(level);
            AssertNoFrameFamily(host);
        }

        [Theory]
        [InlineData("HOOD-1")]
        [InlineData("HÖÖD-1")]
        public void AddHoodDevicePlacesTheHoodAtTheLocationWithItsFlowInTheGivenDuctSystem(string productCode)
        {
            var host = new Host();
            // A second return-air system is created first, so joining by id must pick "RA 2" and
            // not the first system in the document.
            var other = host.DuctSystem(DuctSystemType.ReturnAir, "RA 1");
            var system = host.DuctSystem(DuctSystemType.ReturnAir, "RA 2");
            var location = new RevitFamilyInstanceLocation(new XYZ(3, 4, 0), -XYZ.BasisX, XYZ.BasisY);

            // The family id is "V-" plus the product code, which is the variant id Host.Device
            // gives, so the QPD file holds that variant.
            var (success, elementId, categoryId) = AddHood(host, "V-" + productCode, location, system.Id.IntegerValue, productCode);

            Assert.True(success);
            var hood = Assert.IsType<FamilyInstance>(host.Document.GetElement(elementId));
            Assert.Equal(("V-" + productCode, productCode), (hood.Symbol.Family.Name, hood.Symbol.Name));
            Assert.Equal(hood.Category.Id, categoryId);
            // The 2300f passed in AddHood is read back as the instance elevation in millimetres,
            // and the location point takes this elevation as its Z.
            var elevation = UnitUtils.ConvertToInternalUnits(2300, DisplayUnitType.DUT_MILLIMETERS);
            Assert.Equal(elevation, hood.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM).AsDouble(), 9);
            Assert.True(((LocationPoint)hood.Location).Point.IsAlmostEqualTo(new XYZ(3, 4, elevation), Tolerance));
            // The hood keeps the given orientation: it faces along -X, with its hand along Y.
            Assert.True(hood.HandOrientation.IsAlmostEqualTo(XYZ.BasisY, Tolerance) && hood.FacingOrientation.IsAlmostEqualTo(-XYZ.BasisX, Tolerance));
            var connector = Assert.Single(hood.MEPModel.ConnectorManager.Connectors.Cast<Connector>());
            // The 120 passed to HoodToRevit is read back in L/s on the hood's only connector.
            Assert.Equal(UnitUtils.ConvertToInternalUnits(120, DisplayUnitType.DUT_LITERS_PER_SECOND), connector.AssignedFlow, 9);
            Assert.Equal(system.Id, connector.MEPSystem?.Id);
        }

        [Fact]
        public void AddHoodDeviceOfAProductTheQpdFileLacksReturnsFalseAndLeavesNothing()
        {
            var host = new Host();
            var system = host.DuctSystem(DuctSystemType.ReturnAir, "RA 1");
            var location = new RevitFamilyInstanceLocation(new XYZ(3, 4, 0), XYZ.BasisY, XYZ.BasisX);

            // The QPD file holds only the variant "V-HOOD-1", so "V-OTHER" must fail before any
            // family, type or instance is made, and the element id must be null.
            var (success, elementId, _) = AddHood(host, "V-OTHER", location, system.Id.IntegerValue);

            Assert.False(success);
            Assert.Null(elementId);
            Assert.Empty(host.All<Family>());
            Assert.Empty(host.All<FamilySymbol>());
            Assert.Empty(host.All<FamilyInstance>());
        }

        [Fact]
        public void AddHoodDeviceWithASystemIdNoDuctSystemHasReturnsFalseAndLeavesNothing()
        {
            var host = new Host();
            var system = host.DuctSystem(DuctSystemType.ReturnAir, "RA 1");
            var location = new RevitFamilyInstanceLocation(new XYZ(3, 4, 0), XYZ.BasisY, XYZ.BasisX);

            // Adding 1000 to the only duct system's id gives an id that no duct system has; the
            // hood must not be left half-placed.
            var (success, _, _) = AddHood(host, "V-HOOD-1", location, system.Id.IntegerValue + 1000);

            Assert.False(success);
            Assert.Empty(host.All<FamilyInstance>());
            Assert.Empty(host.All<Family>());
            Assert.Empty(host.All<FamilySymbol>());
        }

        /// <summary>
        /// Returns the frame count together with the locations and level that AddFrames hands back
        /// through its ref parameters; status is discarded.
        /// </summary>
        private static (int, List<RevitFamilyInstanceLocation>, Level) AddFrames(Host host, double bottomOffset)
        {
            var status = "";
            var locations = new List<RevitFamilyInstanceLocation>();
            Level level = null;
            // 1200, 1000 and 500 are the same for every test; only the bottom offset varies.
            var count = new HoodFrameToRevit(host.Application, host.UIDocument, bottomOffset, 1200, 1000, 500).AddFrames(ref status, ref locations, ref level);
            return (count, locations, level);
        }

        private static void AssertNoFrameFamily(Host host)
        {
            // Other families may remain; only the one named "HoodFrame" must be gone, and no type
            // or instance of any family may be left.
            Assert.DoesNotContain(host.All<Family>(), f => f.Name == "HoodFrame");
            Assert.Empty(host.All<FamilySymbol>());
            Assert.Empty(host.All<FamilyInstance>());
        }

        // The hood reads the QPD file that QPDManager writes from the extract hood's AirDevice (as ClimateBeamRevitService does).
        private static (bool, ElementId, ElementId) AddHood(Host host, string familyId, RevitFamilyInstanceLocation location, int systemId, string productCode = "HOOD-1")
        {
            // The device class is "dExtractType" and its variant id is "V-" plus productCode;
            // familyId must match that variant for AddHoodDevice to succeed.
            var device = Host.Device("dExtractType", productCode);
            QPDManager.CreateTempDatabase(ref device);
            try
            {
                var status = "";
                // HoodToRevit gets the temp file by name, so the file must exist until
                // AddHoodDevice returns.
                var hood = new HoodToRevit(host.Application, host.UIDocument, familyId, device.Class, device.QpdTempFileName, "", 2300f, 120, systemId);
                var success = hood.AddHoodDevice(ref status, location, host.Level, out var elementId, out var categoryId);
                return (success, elementId, categoryId);
            }
            finally
            {
                // This runs even if HoodToRevit throws, so no temp database outlives the test.
                QPDManager.DeleteTempDatabase(device.QpdTempFileName);
            }
        }
    }
}
