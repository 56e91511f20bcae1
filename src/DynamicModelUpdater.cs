/*
 * Collects every family instance of one category that is added to a document while the updater is
 * registered. Register puts the updater in Revit's registry inside a transaction and then sets a
 * single addition trigger. Revit afterwards calls Execute, which appends each added element to a
 * shared list, and GetCollectedElements returns the ones that are still valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace BelviLix.Plugins.Revit
{
    public class DynamicModelUpdater : IUpdater
    {
        private readonly UpdaterId updaterId;
        private readonly List<Element> elements;

        public DynamicModelUpdater(AddInId addInId)
        {
            // A fresh GUID for each instance means that two updaters built from the same AddInId
            // are separate registrations.
            updaterId = new UpdaterId(addInId, Guid.NewGuid());
            elements = new List<Element>();
        }

        public void Register(Document doc, BuiltInCategory category)
        {
            using (Transaction t = new Transaction(doc, "Dynamic model updater registering"))
            {
                t.Start();

                // Checking first keeps a second Register call on the same instance from
                // registering the same id twice.
                if (!UpdaterRegistry.IsUpdaterRegistered(updaterId))
                {
                    UpdaterRegistry.RegisterUpdater(this, doc);
                }

                t.Commit();
            }

            AddTriggerForUpdater(doc, typeof(FamilyInstance), category);
        }

        public void UnRegister()
        {
            UpdaterRegistry.UnregisterUpdater(updaterId);
        }

        public List<Element> GetCollectedElements()
        {
            // Elements that were deleted or undone after being collected stay in the list, but
            // they fail IsValidObject and are dropped here.
            return elements.Where(element => element.IsValidObject).ToList();
        }

        public void AddTriggerForUpdater(Document doc, Type type, BuiltInCategory category)
        {
            // Triggers are cleared first, so only the most recent type and category filter is
            // active.
            UpdaterRegistry.RemoveAllTriggers(updaterId);

            ElementClassFilter elementfilter = new ElementClassFilter(type);
            ElementCategoryFilter categoryFilter = new ElementCategoryFilter(category);

            LogicalAndFilter filter = new LogicalAndFilter(elementfilter, categoryFilter);

            UpdaterRegistry.AddTrigger(updaterId, doc, filter, Element.GetChangeTypeElementAddition());
        }

        public void Execute(UpdaterData data)
        {
            Document doc = data.GetDocument();

            // Execute only appends to the list, so it grows with every addition the trigger
            // reports.
            foreach (var id in data.GetAddedElementIds())
            {
                elements.Add(doc.GetElement(id));
            }
        }

        public UpdaterId GetUpdaterId()
        {
            return updaterId;
        }

        public ChangePriority GetChangePriority()
        {
            return ChangePriority.FreeStandingComponents;
        }

        public string GetUpdaterName()
        {
            return "BelviLix Connect Dynamic Model Updater";
        }

        public string GetAdditionalInformation()
        {
            return "Collects the installed elements (family instances) according to filter definition";
        }
    }
}
