// Stand-in for Autodesk Revit's API (RevitAPI.dll), written from the add-in's calls; not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A condition an element passes or not.</summary>
    public abstract partial class ElementFilter
    {
        internal ElementFilter() { }
        internal abstract bool Passes(Element element);
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<BuiltInCategory> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories)
        {
            _categories = new HashSet<BuiltInCategory>(categories ?? throw new ArgumentNullException(nameof(categories)));
        }
        internal override bool Passes(Element element) => _categories.Contains(element._category);
    }

    /// <summary>
    /// Elements of a document that pass every condition added so far. Conditions are applied when
    /// the collector is read; as in Revit, reading one with no condition at all throws.
    /// </summary>
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private readonly List<Func<Element, bool>> _conditions = new List<Func<Element, bool>>();
        private readonly Func<Element, bool> _scope;

        public FilteredElementCollector(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// Elements that the view shows: placed elements (not types, not views) that are not hidden in it
        /// and, while its crop box is active, whose box meets the crop box in plan. Levels are not clipped.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            var view = document.GetElement(viewId) as View ?? throw new ArgumentException("viewId is not a view of the document.", nameof(viewId));
            var crop = view.CropBoxActive ? view.CropBox : null;
            _scope = e => IsPlaced(e) && !e.IsHidden(view) && (crop == null || InPlan(e.get_BoundingBox(view), crop));
        }

        /// <summary>What a view can show: not a type, not a view.</summary>
        internal static bool IsPlaced(Element e) => !(e is ElementType) && !(e is View);

        private static bool InPlan(BoundingBoxXYZ box, BoundingBoxXYZ crop) =>
            box == null || (box.Max.X >= crop.Min.X && box.Min.X <= crop.Max.X && box.Max.Y >= crop.Min.Y && box.Min.Y <= crop.Max.Y);

        public FilteredElementCollector OfClass(Type type)
        {
            if (type == null || !typeof(Element).IsAssignableFrom(type)) throw new ArgumentException("The type is not an element class.", nameof(type));
            _conditions.Add(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            _conditions.Add(e => e._category == category);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _conditions.Add(e => !(e is ElementType));
            return this;
        }

        public FilteredElementCollector WhereElementIsElementType()
        {
            _conditions.Add(e => e is ElementType);
            return this;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            if (filter == null) throw new ArgumentNullException(nameof(filter));
            _conditions.Add(filter.Passes);
            return this;
        }

        public IList<Element> ToElements() => Matches().ToList();
        public ICollection<ElementId> ToElementIds() => Matches().Select(e => e.Id).ToList();
        public int GetElementCount() => Matches().Count();

        public IEnumerator<Element> GetEnumerator() => Matches().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private IEnumerable<Element> Matches()
        {
            if (_conditions.Count == 0 && _scope == null)
                throw new InvalidOperationException("The collector has no filter applied; add one before reading it.");
            // a copy, so the caller may change the document while it walks the result
            var all = _document.AllElements.ToList();
            return all.Where(e => (_scope == null || _scope(e)) && _conditions.All(c => c(e)));
        }
    }
}
