using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BelviLix.Plugins.Models.Ventilation;
using Welvidor.BelviLix.API.V1;
using ShuntModel = BelviLix.Plugins.Models.Shunt.Shunt;

namespace BelviLix.Plugins.QPD
{
    /// <summary>
    /// The temporary product database (QPD): one XML file per product in the application's temp folder.
    /// </summary>
    public class QPDManager
    {
        public static QPDManager qpdManager;

        private string fileName;
        private XDocument database;

        public static string TempFolder => Path.Combine(Path.GetTempPath(), CustomerSpecificData.ApplicationName);

        public static int MagiQpdSrvClassId(string partClass)
        {
            return partClass != null && BelviLixAddOn.ProductClassIds.TryGetValue(partClass, out var id) ? id : -1;
        }

        public static void CreateTempDatabase(ref AirDevice airDevice)
        {
            qpdManager = new QPDManager();
            qpdManager.OpenTempDb(ref airDevice);
            if (airDevice.DatabaseExistent == true)
            {
                qpdManager.CopyAirDeviceRecords(ref airDevice, string.Empty);
            }
            else
            {
                qpdManager.CreateAirDeviceRecords(airDevice);
            }

            qpdManager.GetDatabaseStream(ref airDevice);
            qpdManager.SetQModel(ref airDevice);
            qpdManager.CloseDB();
        }

        public static void DeleteTempDatabase(string fileName)
        {
            new QPDManager().DeleteDB(fileName);
        }

        public void OpenTempDb<T>(ref T product)
        {
            Directory.CreateDirectory(TempFolder);
            fileName = Path.Combine(TempFolder, Guid.NewGuid().ToString("N") + ".qpd");
            database = new XDocument(new XElement("QpdDatabase"));
            Save();
            if (product is AirDevice airDevice)
            {
                airDevice.QpdTempFileName = fileName;
            }
            else if (product is ShuntModel shunt)
            {
                shunt.QpdFileName = fileName;
            }
        }

        public void CreateAirDeviceRecords(AirDevice airDevice)
        {
            var product = Product(airDevice.Class, airDevice.ID, airDevice.SizingMode);
            product.SetAttributeValue("DeviceType", airDevice.DeviceType);
            foreach (var variant in airDevice.Variants)
            {
                product.Add(Variant(variant.ID, variant.GetAirDeviceProductCodeAll(), variant.Selected));
            }

            database.Root.Add(product);
            if (airDevice.QModel != null && airDevice.QModel.Length > 0)
            {
                database.Root.Add(new XElement("QModel", XElement.Load(new MemoryStream(airDevice.QModel))));
            }

            Save();
        }

        // Copies the records of the database the device came with and updates the device from them.
        public void CopyAirDeviceRecords(ref AirDevice airDevice, string sourceFile)
        {
            airDevice.QpdMemoryStream.Position = 0;
            var source = XDocument.Load(airDevice.QpdMemoryStream);
            airDevice.QpdMemoryStream.Position = 0;
            var product = source.Root?.Element("Product") ?? throw new InvalidDataException("The product database holds no product.");
            database.Root.Add(new XElement(product));
            var qmodel = source.Root.Element("QModel");
            if (qmodel != null)
            {
                database.Root.Add(new XElement(qmodel));
            }

            Save();
            airDevice.Class = (string)product.Attribute("PartClass") ?? airDevice.Class;
            airDevice.ID = (string)product.Attribute("ProductID") ?? airDevice.ID;
            airDevice.SizingMode = (short?)(int?)product.Attribute("SizingMode") ?? airDevice.SizingMode;
            airDevice.DeviceType = (string)product.Attribute("DeviceType") ?? airDevice.DeviceType;
        }

        public void CreateShuntRecords(ShuntModel shunt)
        {
            var product = Product("hShuntStationType", shunt.ProductID, shunt.SizingMode);
            product.Add(Variant(shunt.ProductID, shunt.ProductCode, "1"));
            database.Root.Add(product);
            Save();
        }

        public void GetDatabaseStream(ref AirDevice airDevice)
        {
            airDevice.QpdMemoryStream = GetDatabaseStream(fileName);
        }

        public void GetDatabaseStream(ref ShuntModel shunt)
        {
            shunt.QpdMemoryStream = GetDatabaseStream(fileName);
        }

        public MemoryStream GetDatabaseStream(string fileName)
        {
            return new MemoryStream(File.ReadAllBytes(fileName));
        }

        public void SetQModel(ref AirDevice airDevice)
        {
            var model = database.Root.Element("QModel")?.Elements().FirstOrDefault();
            airDevice.QModel = model == null ? new byte[0] : Encoding.UTF8.GetBytes(model.ToString(SaveOptions.DisableFormatting));
        }

        public void CloseDB()
        {
            database = null;
        }

        public void DeleteDB(string fileName)
        {
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        // UTF-8 without a byte order mark or declaration.
        private void Save()
        {
            File.WriteAllText(fileName, database.ToString());
        }

        private static XElement Product(string partClass, string productId, short sizingMode)
        {
            return new XElement("Product", new XAttribute("PartClass", partClass ?? string.Empty), new XAttribute("ProductID", productId ?? string.Empty), new XAttribute("SizingMode", sizingMode));
        }

        private static XElement Variant(string id, string productCode, string selected)
        {
            return new XElement("Variant", new XAttribute("ID", id ?? string.Empty), new XAttribute("ProductCode", productCode ?? string.Empty), new XAttribute("Selected", selected ?? string.Empty));
        }
    }
}
