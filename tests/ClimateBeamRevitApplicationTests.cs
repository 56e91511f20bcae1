/*
 * Drives ClimateBeamRevitApplication through OnStartup, InitCommand and OnShutdown against a host
 * UIApplication of a chosen version, and reads product files back through ProductImport. The
 * platform name depends on whether the BelviLix add-on is loaded. That load state is static, so
 * the first three tests set it before starting the application, and the one that loads it clears
 * it afterwards. The shutdown test writes a temp product database first, so that OnShutdown has
 * something to remove.
 */
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.QPD;
using BelviLix.Plugins.Revit.ClimateBeam;
using BelviLix.Plugins.Revit.Ventilation;
using BelviLix.Plugins.UI.Dalvivia.Importing;
using Welvidor.BelviLix.API.V1;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    // The application Revit loads (Plugins/Dalvivia) adds the ribbon after the base's OnStartup; the ribbon names WPF's
    // ImageSource, so on Mono its OnStartup cannot run: these tests start the base application it derives from.
    public class ClimateBeamRevitApplicationTests
    {
        [Fact]
        public void OnStartupSetsTheClimateBeamServiceAndCommandsSeeRevitWithoutTheAddOn()
        {
            // Unload first, because another test may have left the static add-on state loaded, and
            // that would turn the platform name into MCRevit.
            BelviLixAddOn.Unload();
            var uiApp = UIApplication("2023");
            var app = Application();

            Assert.Equal(Result.Succeeded, app.OnStartup(new UIControlledApplication()));
            Assert.IsType<ClimateBeamRevitService>(app.VentilationService);
            app.InitCommand(new ExternalCommandData(uiApp));
            Assert.Equal("Revit", app.GetPlatformName());
        }

        [Fact]
        public void GetPlatformNameIsMCRevitWhenTheCompanionAddOnIsLoaded()
        {
            var uiApp = UIApplication("2024");
            BelviLixAddOn.Load(uiApp);
            try
            {
                var app = Application();
                Assert.Equal(Result.Succeeded, app.OnStartup(new UIControlledApplication()));
                app.InitCommand(new ExternalCommandData(uiApp));

                Assert.Equal("MCRevit", app.GetPlatformName());
            }
            finally
            {
                // Unloading in finally keeps a failed assert from leaving the add-on loaded for
                // later tests.
                BelviLixAddOn.Unload();
            }
        }

        [Fact]
        public void OnShutdownRemovesTheApplicationsTempFiles()
        {
            BelviLixAddOn.Unload();
            var app = Application();
            var controlled = new UIControlledApplication();
            app.OnStartup(controlled);
            var device = Host.Device("dSupplyType", "SHUT-1");
            // The device is passed by ref, and the file at its QpdTempFileName must exist after
            // the call; that gives OnShutdown a real file in the temp folder to remove.
            new VentilationRevitService(controlled).CreateTempDatabase(ref device);
            Assert.True(File.Exists(device.QpdTempFileName));

            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));

            // Removing the one file is not enough: QPDManager.TempFolder itself must be gone after
            // shutdown.
            Assert.False(Directory.Exists(QPDManager.TempFolder));
        }

        // The Insert and Design commands' read step: the file's class tag picks the model class.
        [Fact]
        public void ProductFilesOfEachClassReadAsTheirModelClass()
        {
            // Each model object is serialized with its Class set, written to a temp file and read
            // back. ReadProduct must return the same runtime type, e.g. a FlowDamper for
            // dFlowDamperType.
            foreach (var device in new[] { new AirDevice { Class = "dSupplyType" }, new FlowDamper { Class = "dFlowDamperType" }, new Models.Ventilation.ClimateBeam { Class = "CoolingBeamType" } })
            {
                var file = Path.GetTempFileName();
                File.WriteAllText(file, device.SerializeObject());
                Assert.IsType(device.GetType(), ProductImport.ReadProduct(file));
                File.Delete(file);
            }
        }

        private static ClimateBeamRevitApplication Application() =>
            new ClimateBeamRevitApplication("Dalvivia", Path.Combine(Path.GetDirectoryName(typeof(ClimateBeamRevitApplication).Assembly.Location), "log4net.config"));

        private static UIApplication UIApplication(string version)
        {
            var uiApp = new UIApplication(new Application(version));
            // The UIDocument is built only for its effect on uiApp; the object itself is not kept.
            new UIDocument(uiApp, new Document());
            return uiApp;
        }
    }
}
