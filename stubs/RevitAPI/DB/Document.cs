// Stand-in for Autodesk Revit's API (RevitAPI.dll), written from the add-in's calls; not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    /// <summary>An open model: its elements live in memory; see DocumentModel.cs for loading and saving.</summary>
    public partial class Document : IModelState
    {
        private readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();
        private ElementId _activeViewId = ElementId.InvalidElementId;
        private Units _units = new Units();

        [NotRolledBack] private Application _application;
        [NotRolledBack] private string _title = "";
        [NotRolledBack] private string _pathName = "";
        [NotRolledBack] private bool _isReadOnly;
        [NotRolledBack] private long _nextId = 1;
        [NotRolledBack] private readonly Dictionary<BuiltInCategory, Category> _categories = new Dictionary<BuiltInCategory, Category>();
        /// <summary>Open transactions, sub-transactions and groups, innermost last.</summary>
        [NotRolledBack] internal readonly List<TransactionScope> OpenScopes = new List<TransactionScope>();
        /// <summary>Stand-in only: set while a command whose TransactionMode is ReadOnly runs.</summary>
        [NotRolledBack] internal bool InReadOnlyCommand;
        /// <summary>Stand-in only: model-file fields no code has read yet (kept for saving).</summary>
        [NotRolledBack] internal JObject ModelExtra = new JObject();

        internal Document(Application application) { _application = application ?? new Application(); }

        public Application Application => _application;
        public string Title => _title;
        public string PathName => _pathName;
        public bool IsReadOnly => _isReadOnly;
        internal bool IsModifiable => OpenScopes.Any(s => s.Owner is Transaction);
        /// <summary>False once the document is closed.</summary>
        public bool IsValidObject => !IsClosed;
        public View ActiveView => GetElement(_activeViewId) as View;

        public Element GetElement(ElementId id) => id == null ? null : Find(id);

        public Element GetElement(Reference reference) => reference == null ? null : Find(reference.ElementId);

        public Units GetUnits() => _units;

        /// <summary>Brings derived data up to date; the stand-in derives nothing, but like Revit it needs an open transaction.</summary>
        public void Regenerate() => EnsureModifiable();

        public ICollection<ElementId> Delete(ElementId id) => Delete(new[] { id });

        /// <summary>Deletes the elements and what depends on them (instances of a deleted type, elements on a deleted level).</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            EnsureModifiable();
            var doomed = new List<ElementId>();
            var queue = new Queue<ElementId>();
            foreach (var id in ids)
            {
                if (Find(id) == null) throw new ArgumentException("The element " + id + " does not exist in the document.", nameof(ids));
                queue.Enqueue(id);
            }
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                if (doomed.Contains(id)) continue;
                doomed.Add(id);
                foreach (var e in _elements.Values)
                    if (e._typeId == id || e._levelId == id || (e is FamilySymbol fs && fs._familyId == id))
                        queue.Enqueue(e._id);
            }
            foreach (var id in doomed) _elements.Remove(id.Value);
            return doomed;
        }

        // ---- stand-in internals -------------------------------------------------------------

        internal Element Find(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

        /// <summary>All elements in id order.</summary>
        internal IEnumerable<Element> AllElements => _elements.Values;

        internal Category GetCategory(BuiltInCategory category)
        {
            if (!_categories.TryGetValue(category, out var c)) _categories[category] = c = new Category(category);
            return c;
        }

        /// <summary>Throws as Revit does when the model is changed outside a transaction.</summary>
        internal void EnsureModifiable()
        {
            if (!IsModifiable)
                throw new InvalidOperationException("Modification of the document is forbidden: no transaction is open (document '" + _title + "').");
        }

        /// <summary>Adds a new element made by a creation call (needs an open transaction) and gives it an id.</summary>
        internal T AddNew<T>(T element) where T : Element
        {
            EnsureModifiable();
            element._id = new ElementId(_nextId++);
            Register(element);
            element.AddStandardParameters(); AddBoundParameters(element);
            return element;
        }

        /// <summary>Puts an element with its id into the document (loading).</summary>
        internal void Register(Element element)
        {
            if (_elements.ContainsKey(element._id.Value)) throw new InvalidOperationException("Duplicate element id " + element._id + ".");
            element._document = this;
            if (element._uniqueId == null) element._uniqueId = MadeUpUniqueId(element._id);
            if (element._location != null) element._location.Owner = element;
            _elements[element._id.Value] = element;
            if (element._id.Value >= _nextId) _nextId = element._id.Value + 1;
        }

        /// <summary>The unique id of an element the model file gave none (Revit's form: a GUID, a dash, the id in hex).</summary>
        internal static string MadeUpUniqueId(ElementId id) => "5f0e0c1a-57a1-4d1e-9a3b-0000000000ff-" + id.Value.ToString("x8");

        internal void RaiseChanged() => _application.RaiseDocumentChanged(this);

        /// <summary>Rolls back what a command or event handler left open, innermost first.</summary>
        internal void RollBackOpenScopes()
        {
            while (OpenScopes.Count > 0) OpenScopes[OpenScopes.Count - 1].End(false);
        }
    }

    /// <summary>The document's display units (their formats: RunInspector/Units.cs).</summary>
    public partial class Units
    {
        internal Units() { }
    }
}
