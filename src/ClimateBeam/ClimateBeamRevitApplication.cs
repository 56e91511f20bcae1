/*
 * Connects the ventilation application to Revit. OnStartup creates the climate-beam service and
 * initializes the base application. CreateRibbonPanel must run before either AddPluginButton
 * method, because it creates the ribbon application they use. InitCommand must start each command:
 * it captures the Revit application and active document and hands them to the service. The view
 * checks in CommandInsert and CommandDesign, and both platform queries, read the state that
 * InitCommand stores.
 */
using System;
using System.Drawing;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.UI;
using BelviLix.Plugins.UI.ViewModels;
using BelviLix.Plugins.Models.CustomerData;
using System.Windows.Media.Media3D;
using System.Reflection;

namespace BelviLix.Plugins.Revit.ClimateBeam
{
    public class ClimateBeamRevitApplication : VentilationApplication
    {
        private Autodesk.Revit.ApplicationServices.Application revitApp;
        private UIDocument revitDoc;
        private RibbonApplication ribbonApplication;
        private ClimateBeamRevitService revitService;

        public ClimateBeamRevitApplication(string pluginName, string loggingConfigurationFile)
            : base(pluginName, loggingConfigurationFile)
        {
        }

        /// <summary>
        /// Creates the ribbon application for the current customer and keeps it in a field. Both
        /// AddPluginButton methods dereference that field.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(UIControlledApplication application)
        {
            ribbonApplication = new RibbonApplication(CustomerData.Customer);
            return ribbonApplication.GetPluginRibbonPanel(application);
        }

        /// <summary>
        /// Converts each bitmap through the ribbon application before adding the button to the
        /// panel; the other arguments pass through unchanged.
        /// </summary>
        public void AddPluginButtonToPanel(Assembly assembly, RibbonPanel panel, string commandName, string className, Bitmap largeImage = null, Bitmap image = null, string toolTip = null, string longDescription = null, Bitmap toolTipImage = null)
        {
            ribbonApplication.AddPluginButton(assembly, panel, commandName, className, ribbonApplication.ToImageSource(largeImage), ribbonApplication.ToImageSource(image), toolTip, longDescription, ribbonApplication.ToImageSource(toolTipImage));
        }

        public void AddPluginButtonToSplitButton(Assembly assembly, SplitButton splitButton, string commandName, string className, Bitmap largeImage = null, Bitmap image = null, string toolTip = null, string longDescription = null, Bitmap toolTipImage = null)
        {
            ribbonApplication.AddPluginButton(assembly, splitButton, commandName, className, ribbonApplication.ToImageSource(largeImage), ribbonApplication.ToImageSource(image), toolTip, longDescription, ribbonApplication.ToImageSource(toolTipImage));
        }

        /// <summary>
        /// If VentilationService is not a ClimateBeamRevitService, the cast yields null and the
        /// service is left uninitialized. The method always returns 0.
        /// </summary>
        public int InitCommand(ExternalCommandData commandData)
        {
            revitApp = commandData.Application.Application;
            revitDoc = commandData.Application.ActiveUIDocument;
            revitService = VentilationService as ClimateBeamRevitService;
            if (revitService != null)
            {
                revitService.Initialize(revitApp, revitDoc);
            }

            return 0;
        }

        /// <summary>
        /// The service is assigned before Initialize runs. An exception from either step is shown
        /// under the plugin name and reported to Revit as Failed.
        /// </summary>
        public virtual Result OnStartup(UIControlledApplication application)
        {
            try
            {
                VentilationService = new ClimateBeamRevitService(application);
                Initialize();
            }
            catch (Exception ex)
            {
                ShowException(ex, PluginName);
                return Result.Failed;
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// Clears the application's temporary files and always reports success.
        /// </summary>
        public virtual Result OnShutdown(UIControlledApplication application)
        {
            CustomerData.ApplicationTempFilesClear();
            return Result.Succeeded;
        }

        /// <summary>
        /// Checks the view of the document captured by InitCommand. For an invalid view nothing is
        /// inserted. A valid view goes to the base climate-beam insert rather than the base
        /// CommandInsert.
        /// </summary>
        public override void CommandInsert(Version pluginVersion, bool showInsertView = false)
        {
            if (RevitUtils.CheckValidRevitView(CustomerSpecificData.ApplicationName, revitDoc))
            {
                base.CommandInsertClimateBeam(pluginVersion, showInsertView);
            }
        }

        public override void CommandDesign(Version pluginVersion)
        {
            if (RevitUtils.CheckValidRevitView(CustomerSpecificData.ApplicationName, revitDoc))
            {
                base.CommandDesign(pluginVersion);
            }
        }

        /// <summary>
        /// Uses the service captured in InitCommand. Returns "MCRevit" while the companion add-on
        /// has granted API access, otherwise "Revit".
        /// </summary>
        public override string GetPlatformName()
        {
            if (this.revitService.BelviLixLoaded)
            {
                return "MCRevit";
            }
            return "Revit";
        }

        /// <summary>
        /// Reads the version string of the Revit application captured in InitCommand.
        /// </summary>
        public override string GetPlatformVersion()
        {
            return this.revitApp.VersionNumber;
        }
    }
}
