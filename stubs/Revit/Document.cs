// Stand-in for the Revit API (Autodesk.Revit.DB documents, transactions, collectors): an in-memory host, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        internal readonly List<Element> elements = new List<Element>();
        internal readonly List<TransactionGroup> groups = new List<TransactionGroup>();
        internal Transaction transaction;
        private int nextId = 1000;

        public Document() { Create = new Creation.Document(this); }

        public bool IsFamilyDocument { get; internal set; }
        public FamilyManager FamilyManager { get; internal set; }
        public Family OwnerFamily { get; internal set; }
        public Creation.Document Create { get; }
        public bool IsModifiable => transaction != null;

        internal void Change(Action undo)
        {
            if (transaction == null)
            {
                throw new InvalidOperationException("Modification of the document is forbidden: no transaction is open.");
            }
            transaction.undo.Add(undo);
        }

        internal void Set<T>(T old, Action<T> set, T value)
        {
            Change(() => set(old));
            set(value);
        }

        internal T Add<T>(T element) where T : Element
        {
            Change(() => elements.Remove(element));
            Attach(element);
            transaction.added.Add(element.Id);
            return element;
        }

        internal T Attach<T>(T element) where T : Element
        {
            if (element.Id == null)
            {
                element.Id = new ElementId(nextId++);
                element.UniqueId = Guid.NewGuid() + "-" + element.Id.IntegerValue.ToString("x8");
            }
            element.Document = this;
            if (element.Location != null) element.Location.owner = element;
            elements.Add(element);
            return element;
        }

        internal void InTransaction(string name, Action action)
        {
            if (transaction != null)
            {
                action();
                return;
            }
            using (var t = new Transaction(this, name))
            {
                t.Start();
                action();
                t.Commit();
            }
        }

        internal IEnumerable<Connector> AllConnectors() =>
            elements.Select(e => (e as FamilyInstance)?.MEPModel?.ConnectorManager ?? (e as Plumbing.Pipe)?.ConnectorManager)
                .Where(m => m != null).SelectMany(m => m.Connectors.Cast<Connector>());

        public Element GetElement(ElementId id) => id == null ? null : elements.FirstOrDefault(e => e.Id == id);
        public Element GetElement(string uniqueId) => elements.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var element = GetElement(elementId) ?? throw new ArgumentException("The element does not exist in the document.");
            var doomed = new List<Element>();
            Collect(element, doomed);
            foreach (var e in doomed)
            {
                if (e is MEPSystem system)
                {
                    foreach (var c in AllConnectors().Where(c => c.MEPSystem == system).ToList())
                    {
                        c.SetSystem(null);
                    }
                }
                var index = elements.IndexOf(e);
                Change(() => elements.Insert(Math.Min(index, elements.Count), e));
                elements.Remove(e);
            }
            return doomed.Select(e => e.Id).ToList();
        }

        private void Collect(Element element, List<Element> doomed)
        {
            if (doomed.Contains(element)) return;
            doomed.Add(element);
            foreach (var d in elements.Where(d => d.DependsOn(element)).ToList())
            {
                Collect(d, doomed);
            }
        }

        /// <summary>
        /// Regenerate does nothing in this stub, unlike Revit, which recomputes the geometry and
        /// dependent values of modified elements; here every change through Set or Add takes effect
        /// at once.
        /// </summary>
        public void Regenerate() { }

        public Document EditFamily(Family family)
        {
            if (IsModifiable)
            {
                throw new InvalidOperationException("The document is in a transaction: a family cannot be edited now.");
            }
            if (family == null || family.Document != this)
            {
                throw new ArgumentException("The family is not in this document.");
            }
            // The family document built here holds only the family parameter values, one connector
            // element per connector definition with five preset parameters, and the associations
            // that find both ends; Revit opens a copy of the whole family, with its geometry,
            // types and other content.
            var familyDoc = new Document { IsFamilyDocument = true, OwnerFamily = family };
            familyDoc.FamilyManager = new FamilyManager(familyDoc);
            foreach (var p in family.familyParameters)
            {
                familyDoc.FamilyManager.parameters.Add(new FamilyParameter(p.Key) { value = p.Value });
            }
            foreach (var def in family.ConnectorDefinitions)
            {
                var ce = familyDoc.Attach(new ConnectorElement(def) { Category = Category.Of(BuiltInCategory.OST_ConnectorElem) });
                foreach (var bip in new[] { BuiltInParameter.RBS_DUCT_FLOW_PARAM, BuiltInParameter.CONNECTOR_CALCULATED_LOSS_METHOD,
                    BuiltInParameter.RBS_DUCT_LOSS_COEFFICIENT_PARAM, BuiltInParameter.RBS_PIPE_FLOW_PARAM, BuiltInParameter.RBS_CONDUIT_NOMINAL_DIAMETER_PARAM })
                {
                    ce.AddParameter(new Parameter(ce, bip.ToString()) { bip = bip }, false, bip == BuiltInParameter.CONNECTOR_CALCULATED_LOSS_METHOD ? (object)0 : 0.0);
                }
            }
            foreach (var a in family.associations)
            {
                var ce = familyDoc.elements.OfType<ConnectorElement>().FirstOrDefault(c => c.Definition.Id == a.ConnectorId);
                var fp = familyDoc.FamilyManager.get_Parameter(a.FamilyParameter);
                var p = ce?.get_Parameter(a.Parameter);
                if (p != null && fp != null)
                {
                    familyDoc.FamilyManager.associations[p] = fp;
                    p.value = fp.value;
                }
            }
            return familyDoc;
        }

        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions options)
        {
            if (!IsFamilyDocument || OwnerFamily == null)
            {
                throw new InvalidOperationException("Only a family document opened with EditFamily can be loaded.");
            }
            var family = targetDocument.elements.Contains(OwnerFamily) ? OwnerFamily : throw new InvalidOperationException("The family is no longer in the project.");
            // OnFamilyFound is always called here with familyInUse true, and its
            // overwriteParameterValues answer is dropped. Revit calls it only when the family
            // already exists in the target document, passes whether instances of it are placed,
            // and uses the answer to decide whether existing parameter values are overwritten. In
            // this stub, SetFamilyParameters always replaces them.
            if (!options.OnFamilyFound(true, out _))
            {
                return family;
            }
            targetDocument.InTransaction("Load family", () =>
            {
                var values = FamilyManager.parameters.ToDictionary(p => p.Definition.Name, p => p.value);
                var links = FamilyManager.associations
                    .Select(a => (((ConnectorElement)a.Key.Element).Definition.Id, a.Key.bip.Value, a.Value.Definition.Name)).ToList();
                family.SetFamilyParameters(values, links);
            });
            return family;
        }

        public bool LoadFamily(string filename, out Family family) => FamilyFile.Load(this, filename, out family);
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private string name;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        internal readonly List<Action> undo = new List<Action>();
        internal readonly List<ElementId> added = new List<ElementId>();

        public Transaction(Document document) : this(document, null) { }
        public Transaction(Document document, string name)
        {
            this.document = document ?? throw new ArgumentNullException(nameof(document));
            this.name = name;
        }

        public TransactionStatus Start(string name)
        {
            this.name = name;
            return Start();
        }

        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized || document.transaction != null)
            {
                throw new InvalidOperationException("The transaction cannot be started: it has started before or another transaction is open.");
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new InvalidOperationException("The transaction has no name.");
            }
            document.transaction = this;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction has not been started.");
            }
            UpdaterRegistry.Notify(document, added.Where(id => document.GetElement(id) != null).Distinct().ToList());
            document.transaction = null;
            document.groups.LastOrDefault()?.undo.AddRange(undo);
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started)
            {
                return status;
            }
            Undo(undo);
            document.transaction = null;
            return status = TransactionStatus.RolledBack;
        }

        internal static void Undo(List<Action> log)
        {
            for (var i = log.Count - 1; i >= 0; i--) log[i]();
            log.Clear();
        }

        public bool IsValidObject { get; private set; } = true;

        public void Dispose()
        {
            RollBack();
            IsValidObject = false;
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        internal readonly List<Action> undo = new List<Action>();

        public TransactionGroup(Document document, string name)
        {
            this.document = document;
            Name = name;
        }

        public string Name { get; set; }

        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized || document.transaction != null)
            {
                throw new InvalidOperationException("The transaction group cannot be started now.");
            }
            document.groups.Add(this);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction group has not been started.");
            }
            if (document.transaction != null)
            {
                throw new InvalidOperationException("A transaction is still open in the group.");
            }
            document.groups.Remove(this);
            document.groups.LastOrDefault()?.undo.AddRange(undo);
            return status = TransactionStatus.Committed;
        }

        /// <summary>
        /// Assimilate is the same as Commit in this stub, unlike Revit, where Assimilate merges the
        /// group's transactions into one undo step named after the group while Commit keeps them as
        /// separate steps.
        /// </summary>
        public TransactionStatus Assimilate() => Commit();

        public TransactionStatus GetStatus() => status;

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started)
            {
                return status;
            }
            document.transaction?.RollBack();
            Transaction.Undo(undo);
            document.groups.Remove(this);
            return status = TransactionStatus.RolledBack;
        }

        public void Dispose() => RollBack();
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        public ElementClassFilter(Type type) { this.type = type; }
        public override bool PassesFilter(Element element) => type.IsInstanceOfType(element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly int category;
        public ElementCategoryFilter(BuiltInCategory category) { this.category = (int)category; }
        public override bool PassesFilter(Element element) => element.Category != null && element.Category.Id.IntegerValue == category;
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly ElementFilter[] filters;
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { filters = new[] { filter1, filter2 }; }
        public override bool PassesFilter(Element element) => filters.All(f => f.PassesFilter(element));
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document document;
        private readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { this.document = document; }

        private FilteredElementCollector Where(Func<Element, bool> filter)
        {
            filters.Add(filter);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public IList<Element> ToElements() => this.ToList();
        /// <summary>
        /// A collector with no filters yields every element of the document in this stub, unlike
        /// Revit, which throws when a collector without any filter applied is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => document.elements.Where(e => filters.All(f => f(e))).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
