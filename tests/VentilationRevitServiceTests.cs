using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.Revit.Ventilation;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class VentilationRevitServiceTests
    {
        [Fact]
        public void CreateTempDatabaseWritesTheDevicesRecordsToAFileAndItsStream()
        {
            var device = Host.Device("dSupplyType", "ABC-100");
            device.DeviceType = "Diffuser";
            device.Variants.Add(Host.Variant(false, "V-ABC-125", "ABC-125", "0", 0.2f, 0, null));
            device.QModel = Encoding.UTF8.GetBytes("<Model><Port ID=\"1\" /></Model>");

            new VentilationRevitService(new UIControlledApplication()).CreateTempDatabase(ref device);
            try
            {
                Assert.True(File.Exists(device.QpdTempFileName));
                Assert.Equal(File.ReadAllBytes(device.QpdTempFileName), device.QpdMemoryStream.ToArray());
                var root = XDocument.Load(new MemoryStream(device.QpdMemoryStream.ToArray())).Root;
                var product = root.Element("Product");
                Assert.Equal(("dSupplyType", "P-ABC-100", "1", "Diffuser"),
                    ((string)product.Attribute("PartClass"), (string)product.Attribute("ProductID"), (string)product.Attribute("SizingMode"), (string)product.Attribute("DeviceType")));
                Assert.Equal(new[] { ("V-ABC-100", "ABC-100", "1"), ("V-ABC-125", "ABC-125", "0") },
                    product.Elements("Variant").Select(v => ((string)v.Attribute("ID"), (string)v.Attribute("ProductCode"), (string)v.Attribute("Selected"))));
                Assert.Equal("1", (string)root.Element("QModel").Element("Model").Element("Port").Attribute("ID"));
            }
            finally
            {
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
            File.Delete(source.QpdTempFileName);
            var device = new AirDevice { DatabaseExistent = true, QpdMemoryStream = source.QpdMemoryStream };

            service.CreateTempDatabase(ref device);
            try
            {
                Assert.True(File.Exists(device.QpdTempFileName));
                Assert.NotEqual(source.QpdTempFileName, device.QpdTempFileName);
                Assert.Equal(("dExtractType", "P-XYZ-200", (short)1, "Grille"), (device.Class, device.ID, device.SizingMode, device.DeviceType));
                var copied = XDocument.Load(new MemoryStream(device.QpdMemoryStream.ToArray())).Root.Element("Product");
                var original = XDocument.Load(new MemoryStream(source.QpdMemoryStream.ToArray())).Root.Element("Product");
                Assert.True(XNode.DeepEquals(original, copied));
                Assert.Equal(File.ReadAllBytes(device.QpdTempFileName), device.QpdMemoryStream.ToArray());
            }
            finally
            {
                File.Delete(device.QpdTempFileName);
            }
        }
    }
}
