using System;
using System.IO;
using System.Windows.Forms;
using BelviLix.Plugins.Models.Ventilation;

namespace BelviLix.Plugins.UI.Dalvivia.Importing
{
    /// <summary>
    /// Imports the product file that the manufacturer's selection program exports (the product model as XML).
    /// </summary>
    public static class ProductImport
    {
        public static string SelectProductFile()
        {
            using (var dialog = new OpenFileDialog { Title = "Import product", Filter = "Product files (*.xml)|*.xml|All files (*.*)|*.*" })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }

        // The product's class tag chooses the model class (as the Revit layer expects).
        public static AirDevice ReadProduct(string fileName)
        {
            var xml = File.ReadAllText(fileName);
            return (AirDevice)XmlSerializeUtils.DeserializeObject(xml, ProductType(xml));
        }

        private static Type ProductType(string xml)
        {
            if (xml.Contains("CoolingBeamType"))
            {
                return typeof(ClimateBeam);
            }
            if (xml.Contains("dFlowDamperType"))
            {
                return typeof(FlowDamper);
            }
            if (xml.Contains("dFireDamperType"))
            {
                return typeof(FireDamper);
            }
            return xml.Contains("dSilencerType") ? typeof(Silencer) : typeof(AirDevice);
        }
    }
}
