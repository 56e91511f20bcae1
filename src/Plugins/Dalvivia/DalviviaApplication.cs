/*
 * Revit constructs the application, which stores itself in the static Instance, and then calls
 * OnStartup. Only a successful base startup adds a panel with Insert and Design buttons that point
 * to the command classes by full name. A click runs a command that first passes its command data
 * to the application with InitCommand. It then calls CommandInsert or CommandDesign with this
 * assembly's version, so both commands rely on Instance having been set during the same load.
 */
namespace BelviLix.Plugins.Revit.Plugins.Dalvivia
{
    using System.IO;
    using System.Reflection;
    using Autodesk.Revit.Attributes;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using BelviLix.Plugins.Revit.ClimateBeam;

    /// <summary>
    /// The application Revit loads (Dalvivia.addin names it); Ribbon adds its two commands.
    /// </summary>
    public class DalviviaApplication : ClimateBeamRevitApplication, IExternalApplication
    {
        /// <summary>
        /// Logging is configured from log4net.config beside this assembly.
        /// </summary>
        public DalviviaApplication()
            : base("Dalvivia", Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "log4net.config"))
        {
            Instance = this;
        }

        /// <summary>The application Revit started; the commands run on it.</summary>
        public static DalviviaApplication Instance { get; private set; }

        public override Result OnStartup(UIControlledApplication application)
        {
            var result = base.OnStartup(application);
            if (result == Result.Succeeded)
            {
                Ribbon.Create(this, application);
            }

            return result;
        }
    }

    public static class Ribbon
    {
        public static void Create(ClimateBeamRevitApplication app, UIControlledApplication application)
        {
            var panel = app.CreateRibbonPanel(application);
            var assembly = Assembly.GetExecutingAssembly();
            app.AddPluginButtonToPanel(assembly, panel, "Insert", typeof(Insert).FullName, toolTip: "Insert a Dalvivia product");
            app.AddPluginButtonToPanel(assembly, panel, "Design", typeof(Design).FullName, toolTip: "Design the placement of a Dalvivia product");
        }
    }

    /// <summary>
    /// In manual mode Revit opens no transaction for the command, so any model change must open its
    /// own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Insert : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            DalviviaApplication.Instance.InitCommand(commandData);
            DalviviaApplication.Instance.CommandInsert(Assembly.GetExecutingAssembly().GetName().Version);
            // Returns Succeeded whatever the command did, leaving message unset.
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class Design : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            DalviviaApplication.Instance.InitCommand(commandData);
            DalviviaApplication.Instance.CommandDesign(Assembly.GetExecutingAssembly().GetName().Version);
            return Result.Succeeded;
        }
    }
}
