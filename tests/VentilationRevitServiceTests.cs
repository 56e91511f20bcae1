/*
 * Tests how VentilationRevitService writes a device's temporary database and how
 * InsertProductsViewModel applies the dialog's OK. The first two tests build a device with
 * Host.Device, run CreateTempDatabase, and check that the file on disk matches the device's stream
 * and that the device's fields are set. The second feeds a stream from an earlier call back in as
 * an existing database. The third checks that piping systems are written back only when a
 * heating/cooling list is given. Each test deletes the files it creates in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.Revit.Ventilation;
using BelviLix.Plugins.UI.ViewModels;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class VentilationRevitServiceTests
    {
        [Fact]
        public void CreateTempDatabaseWritesTheDevicesDatabaseFileAndGivesTheDeviceItsNameAndStream()
        {
            var device = Host.Device("dSupplyType", "ABC-100");

            // CreateTempDatabase takes the device by ref, so the file name and stream are read
            // from the same variable afterwards.
            new VentilationRevitService(new UIControlledApplication()).CreateTempDatabase(ref device);
            try
            {
                Assert.True(File.Exists(device.QpdTempFileName));
                Assert.Equal(File.ReadAllBytes(device.QpdTempFileName), device.QpdMemoryStream.ToArray());
                // The expected ID is the product code with a "P-" prefix, and the sizing mode is
                // 1.
                Assert.Equal(("dSupplyType", "P-ABC-100", (short)1), (device.Class, device.ID, device.SizingMode));
            }
            finally
            {
                // The finally block removes the temp file even when an assertion fails.
                File.Delete(device.QpdTempFileName);
            }
        }

        [Fact]
        public void CreateTempDatabaseWithAnExistingDatabaseCopiesItsRecordsAndUpdatesTheDevice()
        {
            var service = new VentilationRevitService(new UIControlledApplication());
            var source = Host.Device("dExtractType", "XYZ-200");
            source.DeviceType = "Grille";
            service.CreateTempDatabase(ref source);
            // Deleting the source file leaves only its stream, so the second call has to work from
            // QpdMemoryStream rather than from a file.
            File.Delete(source.QpdTempFileName);
            // Class, ID and type are not set here, so the asserts expect them to be read back from
            // the copied stream.
            var device = new AirDevice { DatabaseExistent = true, QpdMemoryStream = source.QpdMemoryStream };

            service.CreateTempDatabase(ref device);
            try
            {
                Assert.True(File.Exists(device.QpdTempFileName));
                // A fresh temp file is expected rather than reuse of the source's name.
                Assert.NotEqual(source.QpdTempFileName, device.QpdTempFileName);
                Assert.Equal(("dExtractType", "P-XYZ-200", (short)1, "Grille"), (device.Class, device.ID, device.SizingMode, device.DeviceType));
                var copied = XDocument.Load(new MemoryStream(device.QpdMemoryStream.ToArray())).Root.Element("Product");
                var original = XDocument.Load(new MemoryStream(source.QpdMemoryStream.ToArray())).Root.Element("Product");
                // Only the Product elements are compared, so other parts of the two documents may
                // differ.
                Assert.True(XNode.DeepEquals(original, copied));
                Assert.Equal(File.ReadAllBytes(device.QpdTempFileName), device.QpdMemoryStream.ToArray());
            }
            finally
            {
                File.Delete(device.QpdTempFileName);
            }
        }

        // The dialog's OK: VentilationRevitService opens it without a heating/cooling list, ClimateBeamRevitService with one.
        [Fact]
        public void InsertDialogWithoutAHeatingCoolingListKeepsTheBeamsPipingSystemsAndWithOneWritesTheChoice()
        {
            var beam = Host.Device("CoolingBeamType", "CB-100");
            var variant = (ClimateBeamVariant)beam.Variants[0];
            var given = new BelviLixProjectSystem { ID = "1" };
            var chosen = new BelviLixProjectSystem { ID = "2" };
            variant.HeatingSystem = variant.HeatingRetSystem = variant.CoolingSystem = variant.CoolingRetSystem = given;
            // The local function reads the four properties on each call, so each assert sees the
            // values as they are after Apply.
            BelviLixProjectSystem[] Piping() => new[] { variant.HeatingSystem, variant.HeatingRetSystem, variant.CoolingSystem, variant.CoolingRetSystem };

            new InsertProductsViewModel(new List<AirDevice> { beam }, null, null, true).Apply();
            // With a null list, Apply leaves all four systems as given.
            Assert.Equal(new[] { given, given, given, given }, Piping());

            var withList = new InsertProductsViewModel(new List<AirDevice> { beam }, null, new List<BelviLixProjectSystem> { given, chosen }, true);
            withList.Products[0].CoolingSystem = chosen;
            withList.Apply();
            // Only the cooling system takes the chosen value, and the other three stay as given.
            Assert.Equal(new[] { given, given, chosen, given }, Piping());
        }
    }
}
