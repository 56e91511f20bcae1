// The framework's ventilation application: the insert and design commands on top of a VentilationService.
using System;
using System.Windows;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.UI.Dalvivia.Importing;

namespace BelviLix.Plugins.UI
{
    public class VentilationApplication : BasePluginApplication
    {
        public VentilationApplication(string pluginName, string loggingConfigurationFile)
            : base(pluginName, loggingConfigurationFile)
        {
        }

        public VentilationService VentilationService { get; set; }

        public void Initialize()
        {
            LogInfo($"{PluginName} started");
        }

        public void ShowException(Exception ex, string caption)
        {
            WriteLogComment(ex, caption);
            MessageBox.Show(ex.Message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public virtual void CommandInsert(Version pluginVersion, bool showInsertView = false)
        {
            Insert(pluginVersion, showInsertView, null);
        }

        public void CommandInsertClimateBeam(Version pluginVersion, bool showInsertView)
        {
            Insert(pluginVersion, showInsertView, typeof(ClimateBeam));
        }

        public virtual void CommandDesign(Version pluginVersion)
        {
            CommandInsert(pluginVersion, true);
        }

        public virtual string GetPlatformName()
        {
            return "Revit";
        }

        public virtual string GetPlatformVersion()
        {
            return string.Empty;
        }

        private void Insert(Version pluginVersion, bool showInsertView, Type productType)
        {
            try
            {
                LogInfo($"{PluginName} {pluginVersion} on {GetPlatformName()} {GetPlatformVersion()}");
                var fileName = ProductImport.SelectProductFile();
                if (fileName != null)
                {
                    VentilationService.InsertAirDevice(ProductImport.ReadProduct(fileName, productType), showInsertView);
                }
            }
            catch (Exception ex)
            {
                ShowException(ex, PluginName);
            }
        }
    }
}
