// Stand-in for Revit's API (FilteredElementCollector and element filters), written from the add-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter : IDisposable
    {
        public bool Inverted { get; protected set; }
        internal abstract bool Test(Element e);
        public bool PassesFilter(Element e) => e != null && Test(e) != Inverted;
        public bool PassesFilter(Document doc, ElementId id) => PassesFilter(doc.GetElement(id));
        internal bool Passes(Element e) => PassesFilter(e);
        public void Dispose() { }
    }
    public abstract class ElementQuickFilter : ElementFilter { }
    public abstract class ElementSlowFilter : ElementFilter { }
    public abstract class ElementLogicalFilter : ElementFilter
    {
        internal List<ElementFilter> Filters;
        public IList<ElementFilter> GetFilters() => Filters.ToList();
    }
    internal static class Cat
    {
        internal static long Of(Element e) { var c = e.Category; return c == null ? -1 : c.Id.Value; }
        internal static bool In(Element e, long cat) { var c = e.Category; return c != null && (c.Id.Value == cat || c.Parent?.Id.Value == cat); }
    }
    public class ElementCategoryFilter : ElementQuickFilter
    {
        readonly long _c;
        public ElementCategoryFilter(BuiltInCategory c) : this(c, false) { }
        public ElementCategoryFilter(BuiltInCategory c, bool inverted) { _c = (long)c; Inverted = inverted; }
        public ElementCategoryFilter(ElementId c) : this(c, false) { }
        public ElementCategoryFilter(ElementId c, bool inverted) { _c = c.Value; Inverted = inverted; }
        public ElementId CategoryId => new ElementId(_c);
        internal override bool Test(Element e) => Cat.In(e, _c);
    }
    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        readonly HashSet<long> _c;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> cats) : this(cats, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> cats, bool inverted) { _c = new HashSet<long>(cats.Select(c => (long)c)); Inverted = inverted; }
        public ElementMulticategoryFilter(ICollection<ElementId> cats) : this(cats, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> cats, bool inverted) { _c = new HashSet<long>(cats.Select(c => c.Value)); Inverted = inverted; }
        internal override bool Test(Element e) => _c.Any(c => Cat.In(e, c));
    }
    public class ElementClassFilter : ElementQuickFilter
    {
        readonly Type _t;
        public ElementClassFilter(Type t) : this(t, false) { }
        public ElementClassFilter(Type t, bool inverted) { if (t == null || !typeof(Element).IsAssignableFrom(t)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not an Element class."); _t = t; Inverted = inverted; }
        internal override bool Test(Element e) => _t.IsInstanceOfType(e);
    }
    public class ElementIsElementTypeFilter : ElementQuickFilter
    {
        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) { Inverted = inverted; }
        internal override bool Test(Element e) => e is ElementType;
    }
    public class ElementOwnerViewFilter : ElementQuickFilter
    {
        readonly ElementId _v;
        public ElementOwnerViewFilter(ElementId viewId) : this(viewId, false) { }
        public ElementOwnerViewFilter(ElementId viewId, bool inverted) { _v = viewId; Inverted = inverted; }
        internal override bool Test(Element e) => e.OwnerViewV == _v;
    }
    public class ElementLevelFilter : ElementQuickFilter
    {
        readonly ElementId _l;
        public ElementLevelFilter(ElementId levelId) : this(levelId, false) { }
        public ElementLevelFilter(ElementId levelId, bool inverted) { _l = levelId; Inverted = inverted; }
        internal override bool Test(Element e) => e.LevelIdV == _l;
    }
    public class ElementWorksetFilter : ElementQuickFilter
    {
        readonly WorksetId _w;
        public ElementWorksetFilter(WorksetId w) : this(w, false) { }
        public ElementWorksetFilter(WorksetId w, bool inverted) { _w = w; Inverted = inverted; }
        internal override bool Test(Element e) => e.WorksetV == _w.IntegerValue;
    }
    public class ExclusionFilter : ElementQuickFilter
    {
        readonly HashSet<long> _ids;
        public ExclusionFilter(ICollection<ElementId> ids) { _ids = new HashSet<long>(ids.Select(i => i.Value)); }
        internal override bool Test(Element e) => !_ids.Contains(e.IdV);
    }
    public class FamilySymbolFilter : ElementQuickFilter
    {
        readonly ElementId _f;
        public FamilySymbolFilter(ElementId familyId) { _f = familyId; }
        internal override bool Test(Element e) => e is FamilySymbol s && s.HostV == _f;
    }
    public class FamilyInstanceFilter : ElementQuickFilter
    {
        readonly ElementId _s;
        /// <summary>
        /// The document argument is ignored and symbolId is not checked, whereas Revit checks it
        /// against the document and throws when it is not a family symbol.
        /// </summary>
        public FamilyInstanceFilter(Document doc, ElementId symbolId) { _s = symbolId; }
        internal override bool Test(Element e) => e is FamilyInstance f && f.TypeIdV == _s;
    }
    public class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        readonly Outline _o; readonly double _tol;
        public BoundingBoxIntersectsFilter(Outline o) : this(o, 0, false) { }
        public BoundingBoxIntersectsFilter(Outline o, bool inverted) : this(o, 0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline o, double tolerance) : this(o, tolerance, false) { }
        public BoundingBoxIntersectsFilter(Outline o, double tolerance, bool inverted) { _o = o; _tol = tolerance; Inverted = inverted; }
        internal override bool Test(Element e)
        {
            if (e is ElementType || e is View) return false;
            var bb = e.get_BoundingBox(null);
            return bb != null && _o.Intersects(new Outline(bb.Min, bb.Max), _tol);
        }
    }
    public class BoundingBoxIsInsideFilter : ElementQuickFilter
    {
        readonly Outline _o;
        public BoundingBoxIsInsideFilter(Outline o) { _o = o; }
        internal override bool Test(Element e) { if (e is ElementType || e is View) return false; var bb = e.get_BoundingBox(null); return bb != null && _o.Contains(bb.Min, 0) && _o.Contains(bb.Max, 0); }
    }
    public class BoundingBoxContainsPointFilter : ElementQuickFilter
    {
        readonly XYZ _p; readonly double _tol;
        public BoundingBoxContainsPointFilter(XYZ p) : this(p, 0) { }
        public BoundingBoxContainsPointFilter(XYZ p, double tolerance) { _p = p; _tol = tolerance; }
        internal override bool Test(Element e) { if (e is ElementType || e is View) return false; var bb = e.get_BoundingBox(null); return bb != null && new Outline(bb.Min, bb.Max).Contains(_p, _tol); }
    }
    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { Filters = new List<ElementFilter> { a, b }; }
        public LogicalOrFilter(IList<ElementFilter> filters) { Filters = filters.ToList(); }
        internal override bool Test(Element e) => Filters.Any(f => f.PassesFilter(e));
    }
    public class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(ElementFilter a, ElementFilter b) { Filters = new List<ElementFilter> { a, b }; }
        public LogicalAndFilter(IList<ElementFilter> filters) { Filters = filters.ToList(); }
        internal override bool Test(Element e) => Filters.All(f => f.PassesFilter(e));
    }

    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        readonly Document _doc; readonly ElementId _view; readonly List<Func<Element, bool>> _p = new List<Func<Element, bool>>(); readonly HashSet<long> _only;
        public FilteredElementCollector(Document doc) { _doc = doc ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document"); }
        public FilteredElementCollector(Document doc, ElementId viewId) : this(doc)
        {
            if (!(doc.GetElement(viewId) is View)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _view = viewId;
        }
        public FilteredElementCollector(Document doc, ICollection<ElementId> ids) : this(doc) { _only = new HashSet<long>(ids.Select(i => i.Value)); }
        FilteredElementCollector Add(Func<Element, bool> p) { _p.Add(p); return this; }
        public FilteredElementCollector OfClass(Type t)
        {
            // Any Element subclass is accepted here, whereas Revit rejects some subclasses in
            // OfClass, such as Room, and needs their base class or a category filter instead.
            if (t == null || !typeof(Element).IsAssignableFrom(t)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type " + t + " is not an Element class usable in OfClass.");
            return Add(t.IsInstanceOfType);
        }
        public FilteredElementCollector OfCategory(BuiltInCategory c) => Add(e => Cat.In(e, (long)c));
        public FilteredElementCollector OfCategoryId(ElementId c) => Add(e => Cat.In(e, c.Value));
        public FilteredElementCollector WhereElementIsElementType() => Add(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Add(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsViewIndependent() => Add(e => !e.ViewSpecific);
        public FilteredElementCollector WherePasses(ElementFilter f) => Add(f.PassesFilter);
        public FilteredElementCollector OwnedByView(ElementId viewId) => Add(e => e.OwnerViewV == viewId);
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) { var s = new HashSet<long>(ids.Select(i => i.Value)); return Add(e => !s.Contains(e.IdV)); }
        public FilteredElementCollector IntersectWith(FilteredElementCollector o) { var s = new HashSet<long>(o.Select(e => e.IdV)); return Add(e => s.Contains(e.IdV)); }
        public FilteredElementCollector UnionWith(FilteredElementCollector o) { var mine = this.ToList(); var s = new HashSet<long>(mine.Concat(o).Select(e => e.IdV)); _p.Clear(); return Add(e => s.Contains(e.IdV)); }
        IEnumerable<Element> Source()
        {
            var all = _doc.Elements.Where(e => e.Alive && !(e is WorksetDefaultVisibilitySettings));
            if (_only != null) all = all.Where(e => _only.Contains(e.IdV));
            if (_view != null)
            {
                var v = (View)_doc.GetElement(_view);
                all = all.Where(e => e.OwnerViewV == _view || v.Shows(e));
            }
            return all;
        }
        /// <summary>
        /// With no filter added, this yields every live element of the document; in Revit, reading
        /// a collector before any filter is applied throws InvalidOperationException.
        /// </summary>
        IEnumerable<Element> Run() { IEnumerable<Element> r = Source(); foreach (var p in _p.ToList()) { var q = p; r = r.Where(q); } return r; }
        public IList<Element> ToElements() => Run().ToList();
        public ICollection<ElementId> ToElementIds() => Run().Select(e => e.Id).ToList();
        public Element FirstElement() => Run().FirstOrDefault();
        public ElementId FirstElementId() => Run().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => Run().Count();
        public FilteredElementIdIterator GetElementIdIterator() => new FilteredElementIdIterator(ToElementIds().ToList());
        public IEnumerator<Element> GetEnumerator() => Run().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
    public class FilteredElementIdIterator
    {
        readonly List<ElementId> _l; int _i = -1;
        internal FilteredElementIdIterator(List<ElementId> l) { _l = l; }
        public bool MoveNext() => ++_i < _l.Count;
        public ElementId Current => _l[_i];
        public void Reset() => _i = -1;
    }
}
