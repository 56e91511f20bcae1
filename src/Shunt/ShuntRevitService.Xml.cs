using System.Windows;
using Autodesk.Revit.DB;
using Welvidor.RevitAPI.ExtStorage;

namespace BelviLix.Plugins.Revit.Shunt
{
    public partial class ShuntRevitService
    {
        /// <summary>Writes the shunt XML where GetXmlData reads it; runs inside the caller's transaction.</summary>
        private void SetXmlData(Element element, string xml)
        {
            new ElementSettings(element, CSchemaFactory.GetSchema(CSchemaFactory.SchemaId_ElementSettings)).SetValue(ShuntDimensioningXml, xml);
        }

        /// <summary>Warns when the picked secondary circuit has no calculated pressure drop or flow.</summary>
        private void CheckSecCircuitBalancing(double pressureDrop, double flow)
        {
            if (pressureDrop <= 0 || flow <= 0)
            {
                ShowBalancingWarning();
            }
        }

        // Kept apart so that only showing the warning needs WPF.
        private static void ShowBalancingWarning()
        {
            MessageBox.Show("The secondary circuit has no calculated pressure drop or flow.\r\nCalculate the piping system in the model to balance the shunt unit.", "Shunt secondary circuit", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
