/*
 * Interactive element picking. Each selection class holds a UIDocument and hands a filter and
 * prompt to Picker, which turns the picked references into elements and maps a cancelled pick to
 * null. PipeSelectionData only carries a pick's prompt and caption together with a pressure drop,
 * a temperature and a system ID.
 */
namespace BelviLix.Plugins.Revit.Selections
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Mechanical;
    using Autodesk.Revit.DB.Plumbing;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Selection;

    public class SpaceSelection
    {
        private readonly UIDocument uiDoc;

        public SpaceSelection(UIDocument uiDoc)
        {
            this.uiDoc = uiDoc;
        }

        public Element SelectSingle(string appName, string prompt)
        {
            return Picker.PickOne(uiDoc, new ElementFilter(e => e is Space), prompt);
        }

        public List<Element> SelectMultiple(string appName, string prompt)
        {
            return Picker.PickMany(uiDoc, new ElementFilter(e => e is Space), prompt);
        }
    }

    public class PipeSelection
    {
        private readonly UIDocument uiDoc;

        public PipeSelection(UIDocument uiDoc)
        {
            this.uiDoc = uiDoc;
        }

        public Element SelectSingle(string caption, string prompt, PipeSystemType systemType)
        {
            // A pipe qualifies when any of its connectors has the given system type. That type is
            // the Autodesk.Revit.DB.Plumbing enum imported above, not
            // BelviLix.Plugins.Revit.Utils.PipeSystemType.
            return Picker.PickOne(uiDoc, new ElementFilter(e => e is Pipe pipe && pipe.ConnectorManager.Connectors.Cast<Connector>().Any(c => c.PipeSystemType == systemType)), prompt);
        }
    }

    public class DeviceSelection
    {
        private readonly UIDocument uiDoc;

        public DeviceSelection(UIDocument uiDoc)
        {
            this.uiDoc = uiDoc;
        }

        /// <summary>
        /// The caller supplies the filter, such as a ShuntFilter.
        /// </summary>
        public Element SelectDevice(string prompt, ISelectionFilter filter)
        {
            return Picker.PickOne(uiDoc, filter, prompt);
        }

        public List<Element> SelectDevices(string prompt, ISelectionFilter filter)
        {
            return Picker.PickMany(uiDoc, filter, prompt);
        }
    }

    public class PipeSelectionData
    {
        public PipeSelectionData(string prompt)
        {
            Prompt = prompt;
        }

        public PipeSelectionData(string prompt, string caption) : this(prompt)
        {
            Caption = caption;
        }

        public string Prompt { get; set; }

        public string Caption { get; set; }

        /// <summary>Pressure drop, Pa</summary>
        public double Pressure { get; set; }

        /// <summary>Fluid temperature, degrees Celsius</summary>
        public double Temperature { get; set; }

        public string SystemID { get; set; }
    }

    /// <summary>
    /// Adapts a predicate to ISelectionFilter; references are always refused, so only whole
    /// elements can be picked.
    /// </summary>
    internal class ElementFilter : ISelectionFilter
    {
        private readonly Func<Element, bool> allow;

        public ElementFilter(Func<Element, bool> allow)
        {
            this.allow = allow;
        }

        public bool AllowElement(Element elem) => allow(elem);

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    internal static class Picker
    {
        /// <summary>The picked element, null when the user cancels.</summary>
        public static Element PickOne(UIDocument uiDoc, ISelectionFilter filter, string prompt)
        {
            try
            {
                // Revit reports the user pressing Esc as OperationCanceledException, and any other
                // exception passes to the caller.
                return uiDoc.Document.GetElement(uiDoc.Selection.PickObject(ObjectType.Element, filter, prompt).ElementId);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>The picked elements, null when the user cancels.</summary>
        public static List<Element> PickMany(UIDocument uiDoc, ISelectionFilter filter, string prompt)
        {
            try
            {
                return uiDoc.Selection.PickObjects(ObjectType.Element, filter, prompt).Select(r => uiDoc.Document.GetElement(r.ElementId)).ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Callers need to tell this null apart from an empty list.
                return null;
            }
        }
    }
}
