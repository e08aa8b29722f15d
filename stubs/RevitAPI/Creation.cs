// Stand-in for Revit's API (Autodesk.Revit.Creation factories, subelements), written from the add-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet s) => new InstanceBinding(s);
        public InstanceBinding NewInstanceBinding() => new InstanceBinding();
        public TypeBinding NewTypeBinding(CategorySet s) => new TypeBinding(s);
        public XYZ NewXYZ(double x, double y, double z) => new XYZ(x, y, z);
        public CurveArray NewCurveArray() => new CurveArray();
    }
    public class ItemFactoryBase
    {
        internal readonly DB.Document Doc;
        internal ItemFactoryBase(DB.Document doc) { Doc = doc; }
        public DetailCurve NewDetailCurve(View view, Curve curve)
        {
            if (view == null || view is View3D || view is ViewSchedule || view.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("Detail lines cannot be drawn in this view.");
            if (curve == null || !curve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be bound.");
            return CurveElement.Make<DetailCurve>(Doc, curve, view.Id, null);
        }
        public DetailCurveArray NewDetailCurveArray(View view, CurveArray curves) => new DetailCurveArray { Items = curves.Items.Select(c => NewDetailCurve(view, c)).ToList() };
        public ModelCurve NewModelCurve(Curve curve, SketchPlane plane)
        {
            if (plane == null || !plane.IsValidObject) throw new Autodesk.Revit.Exceptions.ArgumentException("The sketch plane is not valid.");
            var n = plane.PlaneV.Normal; var o = plane.PlaneV.Origin;
            if (curve.Tessellate().Any(p => Math.Abs((p - o).DotProduct(n)) > 1e-6)) throw new Autodesk.Revit.Exceptions.ArgumentException("Curve must be in the plane.");
            return CurveElement.Make<ModelCurve>(Doc, curve, null, plane.Id);
        }
        public ModelCurveArray NewModelCurveArray(CurveArray curves, SketchPlane plane) => new ModelCurveArray { Items = curves.Items.Select(c => NewModelCurve(c, plane)).ToList() };
        /// <summary>
        /// This stub ignores baseVec, upVec, lineWidth and align and always uses the document's
        /// default text note type, whereas Revit's NewTextNote used these arguments to set the
        /// note's direction, width and alignment.
        /// </summary>
        public TextNote NewTextNote(View view, XYZ origin, XYZ baseVec, XYZ upVec, double lineWidth, TextAlignFlags align, string text) => TextNote.Create(Doc, view.Id, origin, text, Doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType));

        static void Check(FamilySymbol s)
        {
            if (s == null || !s.IsValidObject) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not valid.");
            if (!s.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
        }
        FamilyInstance Place(FamilySymbol s, Location loc, ElementId level, StructuralType st, ElementId ownerView, ElementId host)
        {
            Check(s);
            var fi = new FamilyInstance { CatIdV = s.CatIdV, TypeIdV = s.Id, LevelIdV = level ?? DB.ElementId.InvalidElementId, StructV = st, OwnerViewV = ownerView ?? DB.ElementId.InvalidElementId, HostV = host ?? DB.ElementId.InvalidElementId };
            fi.SetLoc(loc);
            if (st == StructuralType.Column && level != null && Doc.GetElement(level) is Level l)
                fi.TopLevelV = Doc.Elements.OfType<Level>().Where(x => x.Elev > l.Elev + 1e-6).OrderBy(x => x.Elev).FirstOrDefault()?.Id ?? DB.ElementId.InvalidElementId;
            return Doc.AddElement(fi);
        }
        static LocationPoint Pt(XYZ p) { var l = new LocationPoint(); l.Point = p; return l; }
        static LocationCurve Cv(Curve c) { var l = new LocationCurve(); l.Curve = c; return l; }
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType st) => Place(symbol, Pt(location), NearestLevel(location), st, null, null);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType st)
        {
            var p = level != null && st == StructuralType.Column ? new XYZ(location.X, location.Y, level.Elev) : location;
            return Place(symbol, Pt(p), level?.Id, st, null, null);
        }
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType st) => Place(symbol, Cv(curve), level?.Id, st, null, null);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, View view)
        {
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("specView");
            return Place(symbol, Pt(location), view.LevelIdV, StructuralType.NonStructural, view.Id, null);
        }
        public FamilyInstance NewFamilyInstance(Line line, FamilySymbol symbol, View view) => Place(symbol, Cv(line), view.LevelIdV, StructuralType.NonStructural, view.Id, null);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType st) => Place(symbol, Pt(location), host?.LevelIdV, st, null, host?.Id);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType st) => Place(symbol, Pt(location), level?.Id, st, null, host?.Id);
        ElementId NearestLevel(XYZ p) => Doc.Elements.OfType<Level>().OrderBy(l => Math.Abs(l.Elev - p.Z)).FirstOrDefault()?.Id;
    }
    public class Document : ItemFactoryBase
    {
        internal Document(DB.Document doc) : base(doc) { }
    }
    public class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(DB.Document doc) : base(doc) { }
    }
}
namespace Autodesk.Revit.DB
{
    public enum TextAlignFlags { TEF_ALIGN_LEFT = 64, TEF_ALIGN_CENTER = 128, TEF_ALIGN_RIGHT = 256, TEF_ALIGN_TOP = 512, TEF_ALIGN_MIDDLE = 1024, TEF_ALIGN_BOTTOM = 2048 }
    public class DetailCurveArray : System.Collections.IEnumerable { internal List<DetailCurve> Items = new List<DetailCurve>(); public int Size => Items.Count; public System.Collections.IEnumerator GetEnumerator() => Items.GetEnumerator(); }
    public class ModelCurveArray : System.Collections.IEnumerable { internal List<ModelCurve> Items = new List<ModelCurve>(); public int Size => Items.Count; public System.Collections.IEnumerator GetEnumerator() => Items.GetEnumerator(); }

    public class ParameterValue { internal virtual object Raw => null; }
    public class DoubleParameterValue : ParameterValue { public DoubleParameterValue() { } public DoubleParameterValue(double v) { Value = v; } public double Value { get; set; } internal override object Raw => Value; }
    public class IntegerParameterValue : ParameterValue { public IntegerParameterValue() { } public IntegerParameterValue(int v) { Value = v; } public int Value { get; set; } internal override object Raw => Value; }
    public class StringParameterValue : ParameterValue { public StringParameterValue() { } public StringParameterValue(string v) { Value = v; } public string Value { get; set; } internal override object Raw => Value; }
    public class ElementIdParameterValue : ParameterValue { public ElementIdParameterValue() { } public ElementIdParameterValue(ElementId v) { Value = v; } public ElementId Value { get; set; } internal override object Raw => Value; }
    public class NullParameterValue : ParameterValue { }

    public class Subelement : IStateCopy
    {
        object IStateCopy.CopyState() { var c = (Subelement)MemberwiseClone(); c.Values = Values.ToList(); return c; }
        internal Element Owner; internal long CatId; internal ElementId TypeIdV = ElementId.InvalidElementId; internal int Index;
        internal List<(ElementId id, ParameterValue v)> Values = new List<(ElementId, ParameterValue)>();
        public Element Element => Owner;
        public Document Document => Owner?.Doc;
        public Category Category => Owner?.Doc?.Settings.Categories.Find(new ElementId(CatId));
        public ElementId TypeId => TypeIdV;
        public string UniqueId => Owner?.Uid + "-sub" + Index;
        public IList<ElementId> GetAllParameters() => Values.Select(v => v.id).ToList();
        public bool HasParameter(ElementId id) => Values.Any(v => v.id == id);
        public ParameterValue GetParameterValue(ElementId id) => Values.FirstOrDefault(v => v.id == id).v;
        /// <summary>
        /// Always true in this stub, whereas Revit answers per subelement.
        /// </summary>
        public bool CanHaveTypeAssigned() => true;
        public void SetParameterValue(ElementId id, ParameterValue v)
        {
            if (!HasParameter(id)) throw new Autodesk.Revit.Exceptions.ArgumentException("The subelement has no such parameter.");
            Owner.Touch(); Values = Values.Select(x => x.id == id ? (id, v) : x).ToList();
        }
    }
}
