/*
 * Routes every insert command into one private Insert path. That path logs the plugin and host
 * platform, lets the user pick a product file, reads it and hands the device to
 * VentilationService, showing any failure in an error box. CommandDesign reaches it through the
 * virtual CommandInsert with the insert view shown, while CommandInsertClimateBeam goes straight
 * to it. VentilationService has to be set before a command runs.
 */
using System;
using System.Windows;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.UI.Dalvivia.Importing;

namespace BelviLix.Plugins.UI
{
    public abstract class VentilationApplication : BasePluginApplication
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
            // Logged first because MessageBox.Show blocks until the user closes the box.
            WriteLogComment(ex, caption);
            MessageBox.Show(ex.Message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public virtual void CommandInsert(Version pluginVersion, bool showInsertView = false)
        {
            Insert(pluginVersion, showInsertView);
        }

        /// <summary>
        /// Not virtual and calls Insert directly, so an override of CommandInsert does not change
        /// it.
        /// </summary>
        public void CommandInsertClimateBeam(Version pluginVersion, bool showInsertView)
        {
            Insert(pluginVersion, showInsertView);
        }

        public virtual void CommandDesign(Version pluginVersion)
        {
            CommandInsert(pluginVersion, true);
        }

        public abstract string GetPlatformName();

        public abstract string GetPlatformVersion();

        private void Insert(Version pluginVersion, bool showInsertView)
        {
            try
            {
                LogInfo($"{PluginName} {pluginVersion} on {GetPlatformName()} {GetPlatformVersion()}");
                var fileName = ProductImport.SelectProductFile();
                // A null file name ends the command without inserting anything.
                if (fileName != null)
                {
                    VentilationService.InsertAirDevice(ProductImport.ReadProduct(fileName), showInsertView);
                }
            }
            catch (Exception ex)
            {
                ShowException(ex, PluginName);
            }
        }
    }
}
