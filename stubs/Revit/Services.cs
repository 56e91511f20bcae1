// Stand-in for the Revit API (updaters, external services, extensible storage): an in-memory host, not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    public class AddInId
    {
        public AddInId(Guid value) { Value = value; }
        public Guid Value { get; }
    }

    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid updaterGuid)
        {
            AddInId = addInId;
            Guid = updaterGuid;
        }
        public AddInId AddInId { get; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is UpdaterId o && o.Guid == Guid && o.AddInId?.Value == AddInId?.Value;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public enum ChangePriority { FreeStandingComponents, MEPSystems }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        ChangePriority GetChangePriority();
        string GetUpdaterName();
        string GetAdditionalInformation();
    }

    public class UpdaterData
    {
        private readonly Document document;
        private readonly List<ElementId> added;
        internal UpdaterData(Document document, List<ElementId> added)
        {
            this.document = document;
            this.added = added;
        }
        public Document GetDocument() => document;
        public ICollection<ElementId> GetAddedElementIds() => added.ToList();
    }

    public static class UpdaterRegistry
    {
        private class Registration
        {
            public IUpdater Updater;
            public Document Document;
            public readonly List<(Document Document, ElementFilter Filter, ChangeType Change)> Triggers = new List<(Document, ElementFilter, ChangeType)>();
        }

        private static readonly List<Registration> registered = new List<Registration>();

        private static Registration Find(UpdaterId id) => registered.FirstOrDefault(r => r.Updater.GetUpdaterId().Equals(id));

        public static bool IsUpdaterRegistered(UpdaterId id) => Find(id) != null;

        public static void RegisterUpdater(IUpdater updater, Document document)
        {
            if (IsUpdaterRegistered(updater.GetUpdaterId()))
            {
                throw new ArgumentException("The updater is registered already.");
            }
            registered.Add(new Registration { Updater = updater, Document = document });
        }

        public static void UnregisterUpdater(UpdaterId id) => registered.Remove(Find(id) ?? throw new ArgumentException("The updater is not registered."));

        public static void RemoveAllTriggers(UpdaterId id) => (Find(id) ?? throw new ArgumentException("The updater is not registered.")).Triggers.Clear();

        public static void AddTrigger(UpdaterId id, Document document, ElementFilter filter, ChangeType change) =>
            (Find(id) ?? throw new ArgumentException("The updater is not registered.")).Triggers.Add((document, filter, change));

        /// <summary>
        /// Only additions are reported here, so triggers with any other change type never fire.
        /// Each matching updater runs once per call with its matching ids. Revit also reports
        /// modified and deleted elements to updaters.
        /// </summary>
        internal static void Notify(Document document, List<ElementId> added)
        {
            if (added.Count == 0) return;
            foreach (var r in registered.Where(r => r.Document == null || r.Document == document).ToList())
            {
                var ids = added.Where(id => r.Triggers.Any(t => t.Document == document && t.Change == ChangeType.Addition
                    && t.Filter.PassesFilter(document.GetElement(id)))).ToList();
                if (ids.Count > 0)
                {
                    r.Updater.Execute(new UpdaterData(document, ids));
                }
            }
        }
    }
}

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        internal ExternalServiceId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public interface IExternalServer
    {
        Guid GetServerId();
        string GetName();
    }

    public class ExternalService
    {
        internal readonly List<IExternalServer> servers = new List<IExternalServer>();
        public IList<Guid> GetRegisteredServerIds() => servers.Select(s => s.GetServerId()).ToList();
    }

    public class MultiServerService : ExternalService
    {
        public IExternalServer GetServer(Guid serverId) => servers.FirstOrDefault(s => s.GetServerId() == serverId);
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static ExternalServiceId DuctFittingAndAccessoryPressureDropService { get; } = new ExternalServiceId(new Guid("1a4a2a6c-0c59-4d36-9a3e-7d2e1b8f0001"));
        }
    }

    public static class ExternalServiceRegistry
    {
        private class PressureDropServer : IDuctFittingAndAccessoryPressureDropServer
        {
            internal Guid id;
            internal string name;
            public Guid GetServerId() => id;
            public string GetName() => name;
        }

        // The built-in duct fitting pressure-drop servers, fixed ids in a fixed order.
        private static readonly MultiServerService ductFitting = new MultiServerService();

        static ExternalServiceRegistry()
        {
            var names = new[] { "Not Defined", "Specific Loss", "ASHRAE Table", "Coefficient" };
            ductFitting.servers.AddRange(names.Select((n, i) => new PressureDropServer { id = new Guid("5f2a0000-0000-4000-8000-00000000000" + (i + 1)), name = n }));
        }

        /// <summary>
        /// Only the duct fitting pressure drop service is known here, and any other id gives null.
        /// Revit returns a service for each of its built-in service ids.
        /// </summary>
        public static ExternalService GetService(ExternalServiceId serviceId) =>
            serviceId.Guid == ExternalServices.BuiltInExternalServices.DuctFittingAndAccessoryPressureDropService.Guid ? ductFitting : null;
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> all = new Dictionary<Guid, Schema>();
        internal Schema(Guid guid, string name)
        {
            GUID = guid;
            SchemaName = name;
        }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public static Schema Lookup(Guid guid)
        {
            lock (all) return all.TryGetValue(guid, out var s) ? s : null;
        }
        internal static Schema Register(Schema schema)
        {
            lock (all) return all.TryGetValue(schema.GUID, out var s) ? s : all[schema.GUID] = schema;
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private string name = "";
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public SchemaBuilder SetSchemaName(string schemaName) { name = schemaName; return this; }
        public Schema Finish() => Schema.Register(new Schema(guid, name));
    }

    public class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        /// <summary>
        /// Any field name is accepted here: an unknown name, or a stored value of another type,
        /// gives default(T), and Set stores under any name. Revit throws for a name that is not a
        /// field of the entity's schema.
        /// </summary>
        public T Get<T>(string fieldName) => values.TryGetValue(fieldName, out var v) && v is T t ? t : default;
        public void Set<T>(string fieldName, T value)
        {
            if (Schema == null) throw new InvalidOperationException("The entity is not valid.");
            values[fieldName] = value;
        }
        internal Entity Copy()
        {
            var e = new Entity(Schema);
            foreach (var v in values) e.values[v.Key] = v.Value;
            return e;
        }
    }
}
