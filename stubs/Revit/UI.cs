// Stand-in for the Revit API (Autodesk.Revit.UI, ApplicationServices, Exceptions): an in-memory host, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public Application(string versionNumber = "2024") { VersionNumber = versionNumber; }
        public string VersionNumber { get; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : Exception
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException() : base("The user aborted the pick operation.") { }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Cancelled = -1, Succeeded = 0, Failed = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> list = new List<Element>();
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public AddInId ActiveAddInId { get; set; } = new AddInId(new Guid("6c4a1e2b-3f7d-4b8e-9a10-000000000001"));
    }

    public class UIDocument
    {
        public UIDocument(UIApplication application, Document document)
        {
            Application = application;
            Document = document;
            Selection = new Selection.Selection(document);
            application.ActiveUIDocument = this;
        }

        public Document Document { get; }
        public UIApplication Application { get; }
        public View ActiveView { get; set; } = new View(ViewType.FloorPlan);
        public Selection.Selection Selection { get; }
        public Queue<XYZ> PlacementPoints { get; } = new Queue<XYZ>();

        /// <summary>
        /// No user is asked here. Each point queued in PlacementPoints becomes an instance on the
        /// lowest level, all in one transaction. An empty queue throws the same exception a
        /// cancelled pick gives. In Revit, the user places the instances interactively.
        /// </summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol symbol)
        {
            if (Document.IsModifiable)
            {
                throw new InvalidOperationException("Placement cannot start while a transaction is open.");
            }
            if (PlacementPoints.Count == 0)
            {
                throw new Exceptions.OperationCanceledException();
            }
            using (var t = new Transaction(Document, "Place " + symbol.Name))
            {
                t.Start();
                symbol.Activate();
                var level = Document.elements.OfType<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
                while (PlacementPoints.Count > 0)
                {
                    Document.Create.NewFamilyInstance(PlacementPoints.Dequeue(), symbol, level, DB.Structure.StructuralType.NonStructural);
                }
                t.Commit();
            }
        }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.ContainsKey(tabName))
            {
                throw new Exceptions.ArgumentException("The tab " + tabName + " exists already.");
            }
            tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (GetRibbonPanels(tabName).Any(p => p.Name == panelName))
            {
                throw new Exceptions.ArgumentException("The panel " + panelName + " exists already.");
            }
            var panel = new RibbonPanel { Name = panelName };
            tabs[tabName].Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            tabs.TryGetValue(tabName, out var panels) ? panels.ToList() : throw new Exceptions.ArgumentException("There is no tab " + tabName + ".");
    }

    public abstract class RibbonItemData
    {
        public string Name { get; protected set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public object ToolTipImage { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public object LargeImage { get; set; }
        public object Image { get; set; }
    }

    public abstract class RibbonItem
    {
        public RibbonItemData Data { get; internal set; }
        public string Name => Data.Name;
    }

    public class PushButton : RibbonItem
    {
    }

    public class SplitButton : RibbonItem
    {
        /// <summary>
        /// The new button is only returned and is not kept in the split button, unlike Revit, which
        /// adds it to the split button's items.
        /// </summary>
        public PushButton AddPushButton(PushButtonData data) => new PushButton { Data = data };
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();
        public string Name { get; internal set; }

        public PushButton AddItem(PushButtonData data)
        {
            if (items.Any(i => i.Name == data.Name))
            {
                throw new Exceptions.ArgumentException("The panel has an item named " + data.Name + " already.");
            }
            var item = new PushButton { Data = data };
            items.Add(item);
            return item;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        private readonly Document document;

        internal Selection(Document document) { this.document = document; }

        public Queue<IList<ElementId>> Answers { get; } = new Queue<IList<ElementId>>();

        public Reference PickObject(ObjectType objectType, ISelectionFilter filter, string statusPrompt) =>
            PickObjects(objectType, filter, statusPrompt).FirstOrDefault() ?? throw new Exceptions.OperationCanceledException();

        /// <summary>
        /// Picks come from the Answers queue, not from a user. Each call takes one queued list and
        /// drops ids with no element or ones refused by AllowElement. The object type, the prompt
        /// and AllowReference are ignored. An empty queue throws OperationCanceledException, as a
        /// cancelled pick does in Revit.
        /// </summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter filter, string statusPrompt)
        {
            if (Answers.Count == 0)
            {
                throw new Exceptions.OperationCanceledException();
            }
            return Answers.Dequeue().Select(document.GetElement).Where(e => e != null && filter.AllowElement(e))
                .Select(e => new Reference(e)).ToList();
        }
    }
}
