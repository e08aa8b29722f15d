// Stand-in for Revit's API (views, sheets, viewports, schedules, graphic overrides), written from the add-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates Revit's views, sheets and viewports in memory. Each view keeps its overrides,
    /// hidden elements and settings as plain fields. Shows decides which model elements a view
    /// displays by a level, section or section-box test. Sheets and viewports are tied to each
    /// other through owner-view ids.
    /// </summary>
    public class OverrideGraphicSettings
    {
        internal Color ProjLine, SurfFg, SurfBg, CutFg, CutBg, CutLine; internal ElementId SurfFgPat = ElementId.InvalidElementId, CutFgPat = ElementId.InvalidElementId; internal int Transp; internal bool Halftone;
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings o) { if (o != null) StateCopy.CopyFields(o, this, false); }
        public Color ProjectionLineColor => ProjLine ?? Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor => SurfFg ?? Color.InvalidColorValue;
        public Color CutForegroundPatternColor => CutFg ?? Color.InvalidColorValue;
        public Color CutLineColor => CutLine ?? Color.InvalidColorValue;
        public int Transparency => Transp;
        public bool Halftone_ => Halftone;
        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjLine = c; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color c) { CutLine = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { SurfFg = c; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color c) { SurfBg = c; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color c) { CutFg = c; return this; }
        public OverrideGraphicSettings SetCutBackgroundPatternColor(Color c) { CutBg = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfFgPat = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutFgPat = id; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int t) { Transp = t; return this; }
        public OverrideGraphicSettings SetHalftone(bool h) { Halftone = h; return this; }
    }

    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum DisplayStyle { Undefined = -1, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6, FlatColors = 7, RealisticWithEdges = 8 }

    public class View : Element
    {
        internal ViewType TypeV = ViewType.FloorPlan; internal bool TemplateV; internal int ScaleV = 100; internal ViewDetailLevel DetailV = ViewDetailLevel.Medium;
        internal XYZ DirV = new XYZ(0, 0, -1); internal ElementId TemplateIdV = ElementId.InvalidElementId;
        internal Dictionary<long, OverrideGraphicSettings> ElemOv = new Dictionary<long, OverrideGraphicSettings>(), CatOv = new Dictionary<long, OverrideGraphicSettings>();
        internal HashSet<long> Hidden = new HashSet<long>(); internal HashSet<long> HiddenCats = new HashSet<long>();
        internal ViewDiscipline DiscV = ViewDiscipline.Coordination; internal DisplayStyle StyleV = DisplayStyle.HLR;
        public ViewType ViewType => TypeV;
        public bool IsTemplate => TemplateV;
        public int Scale { get => ScaleV; set { if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The scale must be positive."); Touch(); ScaleV = value; } }
        public ViewDetailLevel DetailLevel { get => DetailV; set { Touch(); DetailV = value; } }
        public ViewDiscipline Discipline { get => DiscV; set { Touch(); DiscV = value; } }
        public DisplayStyle DisplayStyle { get => StyleV; set { Touch(); StyleV = value; } }
        public XYZ ViewDirection => DirV;
        public XYZ UpDirection => Math.Abs(DirV.Z) > 0.99 ? XYZ.BasisY : XYZ.BasisZ;
        public XYZ RightDirection => UpDirection.CrossProduct(DirV);
        /// <summary>
        /// Origin is always the zero point in this stub, whereas Revit reports the view's own
        /// origin, which differs for sections and elevations.
        /// </summary>
        public XYZ Origin => XYZ.Zero;
        public Level GenLevel => Doc.GetElement(LevelIdV) as Level;
        public ElementId ViewTemplateId { get => TemplateIdV; set { Touch(); TemplateIdV = value; } }
        public bool CanBePrinted => !TemplateV && TypeV != ViewType.Schedule;
        /// <summary>
        /// IsAssemblyView is always false here, whereas in Revit it is true for views created for
        /// an assembly.
        /// </summary>
        public bool IsAssemblyView => false;
        public bool CropBoxActive { get; set; }
        public BoundingBoxXYZ CropBox { get; set; }
        internal override bool SameNameScope(Element o) => o is View v && !(o is ViewSheet) && v.TemplateV == TemplateV && (TemplateV || v.TypeV == TypeV);
        internal override IEnumerable<BuiltInParameter> DataBips() { yield break; }
        public override Category Category => Doc?.Settings.Categories.Find(new ElementId((long)BuiltInCategory.OST_Views));
        internal bool Graphical => !(this is ViewSchedule) && !(this is ViewSheet) && !TemplateV;
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            if (TemplateV || this is ViewSheet || this is ViewSchedule && option != ViewDuplicateOption.Duplicate) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be duplicated.");
            var v = Copy(Doc.UniqueName(Name + (Doc.Spanish ? " Copia " : " Copy "), n => Doc.Elements.Any(e => e.NameV == n && e is View && SameNameScope(e)), 1));
            if (option == ViewDuplicateOption.WithDetailing)
                foreach (var e in Doc.Elements.Where(e => e.OwnerViewV.Value == IdV && !(e is Viewport)).ToList()) Doc.CopyElement(e, v.Id);
            return v.Id;
        }
        internal View Copy(string name)
        {
            Doc.RequireTransaction();
            var v = (View)MemberwiseClone(); StateCopy.CopyFields(this, v, true);
            v.IdV = -1; v.Uid = null; v.NameV = name;
            return Doc.AddElement(v);
        }
        public View CreateViewTemplate()
        {
            if (TemplateV || !Graphical) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be used to create a template.");
            var t = Copy(Doc.UniqueName(Name + (Doc.Spanish ? " Plantilla " : " Template "), n => Doc.Elements.OfType<View>().Any(e => e.NameV == n && e.TemplateV), 1));
            t.TemplateV = true;
            return t;
        }
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings o) { if (Doc.GetElement(id) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist."); Touch(); ElemOv[id.Value] = new OverrideGraphicSettings(o); }
        public OverrideGraphicSettings GetElementOverrides(ElementId id) => new OverrideGraphicSettings(ElemOv.TryGetValue(id.Value, out var o) ? o : null);
        public void SetCategoryOverrides(ElementId catId, OverrideGraphicSettings o) { if (Doc.Settings.Categories.Find(catId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The category does not exist."); Touch(); CatOv[catId.Value] = new OverrideGraphicSettings(o); }
        public OverrideGraphicSettings GetCategoryOverrides(ElementId catId) => new OverrideGraphicSettings(CatOv.TryGetValue(catId.Value, out var o) ? o : null);
        public void HideElements(ICollection<ElementId> ids) { Touch(); foreach (var i in ids) Hidden.Add(i.Value); }
        public void UnhideElements(ICollection<ElementId> ids) { Touch(); foreach (var i in ids) Hidden.Remove(i.Value); }
        public void SetCategoryHidden(ElementId catId, bool hide) { Touch(); if (hide) HiddenCats.Add(catId.Value); else HiddenCats.Remove(catId.Value); }
        public bool GetCategoryHidden(ElementId catId) => HiddenCats.Contains(catId.Value);
        /// <summary>
        /// The mode argument is ignored and only the hidden-element set is checked, whereas Revit's
        /// answer depends on the temporary view mode passed in.
        /// </summary>
        public bool IsElementVisibleInTemporaryViewMode(int mode, ElementId id) => !Hidden.Contains(id.Value);
        // Model elements a graphical view shows (a plan: those near its level or without a level; a 3D view: all, clipped by an active section box).
        internal virtual bool Shows(Element e)
        {
            if (!Graphical || e is ElementType || e.ViewSpecific || e is View || e is Family || e is Material || e is ParameterElement || e is GraphicsStyle || e is FillPatternElement || e is SketchPlane || e is Level && !(this is ViewSection) || e.Category == null) return false;
            if (Hidden.Contains(e.IdV) || HiddenCats.Contains(e.CatIdV)) return false;
            return true;
        }
    }
    public class ViewPlan : View
    {
        public static ViewPlan Create(Document doc, ElementId vftId, ElementId levelId)
        {
            var vft = doc.GetElement(vftId) as ViewFamilyType;
            if (vft == null || (vft.FamilyV != ViewFamily.FloorPlan && vft.FamilyV != ViewFamily.CeilingPlan && vft.FamilyV != ViewFamily.StructuralPlan)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a plan view type.");
            var l = doc.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            var v = new ViewPlan { TypeV = vft.FamilyV == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : vft.FamilyV == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan : ViewType.FloorPlan, TypeIdV = vftId, LevelIdV = levelId };
            v.NameV = doc.UniqueName(l.Name, n => doc.Elements.Any(e => e is ViewPlan p && p.TypeV == v.TypeV && e.NameV == n), 0);
            return doc.AddElement(v);
        }
        internal override bool Shows(Element e)
        {
            if (!base.Shows(e)) return false;
            var lvl = GenLevel; if (lvl == null || e.LevelIdV == ElementId.InvalidElementId) return true;
            if (e.LevelIdV.Value == lvl.IdV) return true;
            var bb = e.get_BoundingBox(null); return bb != null && bb.Min.Z <= lvl.Elev + 4 && bb.Max.Z >= lvl.Elev;
        }
    }
    public class ViewDrafting : View
    {
        public static ViewDrafting Create(Document doc, ElementId vftId)
        {
            var vft = doc.GetElement(vftId) as ViewFamilyType;
            if (vft == null || vft.FamilyV != ViewFamily.Drafting) throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a drafting view type.");
            var v = new ViewDrafting { TypeV = ViewType.DraftingView, TypeIdV = vftId };
            v.NameV = doc.UniqueName(doc.Spanish ? "Vista de dibujo " : "Drafting View ", n => doc.Elements.Any(e => e is ViewDrafting && e.NameV == n));
            return doc.AddElement(v);
        }
        internal override bool Shows(Element e) => false;
    }
    public class ViewSection : View
    {
        internal BoundingBoxXYZ Box;
        public static ViewSection CreateSection(Document doc, ElementId vftId, BoundingBoxXYZ sectionBox)
        {
            var vft = doc.GetElement(vftId) as ViewFamilyType;
            if (vft == null || vft.FamilyV != ViewFamily.Section) throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a section view type.");
            if (sectionBox == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("sectionBox");
            var v = new ViewSection { TypeV = ViewType.Section, TypeIdV = vftId, Box = sectionBox, DirV = -(sectionBox.Transform?.BasisZ ?? XYZ.BasisY) };
            v.NameV = doc.UniqueName(doc.Spanish ? "Sección " : "Section ", n => doc.Elements.Any(e => e is ViewSection && e.NameV == n));
            return doc.AddElement(v);
        }
        /// <summary>
        /// CreateDetail only calls CreateSection, so it demands a Section view family type and
        /// gives a Section view, whereas Revit's CreateDetail expects a Detail view family type.
        /// </summary>
        public static ViewSection CreateDetail(Document doc, ElementId vftId, BoundingBoxXYZ box) => CreateSection(doc, vftId, box);
        internal override bool Shows(Element e)
        {
            if (!base.Shows(e)) return false;
            var bb = e.get_BoundingBox(null); if (bb == null || Box == null) return bb != null;
            var inv = (Box.Transform ?? Transform.Identity).Inverse; var corners = new[] { bb.Min, bb.Max, new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z) }.Select(inv.OfPoint).ToList();
            var lo = Geom.Box(corners); return new Outline(Box.Min, Box.Max).Intersects(new Outline(lo.Min, lo.Max), 0);
        }
    }
    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eye, XYZ up, XYZ forward) { EyePosition = eye; UpDirection = up; ForwardDirection = forward; }
        public XYZ EyePosition { get; } public XYZ UpDirection { get; } public XYZ ForwardDirection { get; }
    }
    public class View3D : View
    {
        internal BoundingBoxXYZ Box; internal bool BoxActive; internal ViewOrientation3D Orient = new ViewOrientation3D(new XYZ(-100, -100, 100), new XYZ(0.408248, 0.408248, 0.816497), new XYZ(0.577350, 0.577350, -0.577350)); internal bool Persp;
        public bool IsPerspective => Persp;
        public bool IsSectionBoxActive { get => BoxActive; set { Touch(); BoxActive = value; } }
        /// <summary>
        /// IsLocked is always false in this stub, whereas Revit reports true for a locked 3D view.
        /// </summary>
        public bool IsLocked => false;
        public void SetSectionBox(BoundingBoxXYZ box) { if (box == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("boundingBox"); Touch(); Box = new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = new Transform(box.Transform ?? Transform.Identity) }; BoxActive = true; }
        public BoundingBoxXYZ GetSectionBox() => Box == null ? null : new BoundingBoxXYZ { Min = Box.Min, Max = Box.Max, Transform = new Transform(Box.Transform) };
        public ViewOrientation3D GetOrientation() => Orient;
        public void SetOrientation(ViewOrientation3D o) { Touch(); Orient = o; DirV = -o.ForwardDirection; }
        public static View3D CreateIsometric(Document doc, ElementId vftId) => Make(doc, vftId, false);
        public static View3D CreatePerspective(Document doc, ElementId vftId) => Make(doc, vftId, true);
        static View3D Make(Document doc, ElementId vftId, bool persp)
        {
            var vft = doc.GetElement(vftId) as ViewFamilyType;
            if (vft == null || vft.FamilyV != ViewFamily.ThreeDimensional) throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view type.");
            var v = new View3D { TypeV = ViewType.ThreeD, TypeIdV = vftId, Persp = persp };
            v.DirV = -v.Orient.ForwardDirection;
            v.NameV = doc.UniqueName(doc.Spanish ? "Vista 3D " : "3D View ", n => doc.Elements.Any(e => e is View3D && e.NameV == n));
            return doc.AddElement(v);
        }
        internal override bool Shows(Element e)
        {
            if (!base.Shows(e) || e is Level || e is Grid) return false;
            if (!BoxActive || Box == null) return true;
            var bb = e.get_BoundingBox(null); if (bb == null) return false;
            var inv = (Box.Transform ?? Transform.Identity).Inverse;
            var pts = new[] { bb.Min, bb.Max, new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z), new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z) }.Select(inv.OfPoint);
            var lb = Geom.Box(pts); return new Outline(Box.Min, Box.Max).Intersects(new Outline(lb.Min, lb.Max), 1e-9);
        }
    }
    public class ViewFamilyType : ElementType
    {
        internal ViewFamily FamilyV;
        public ViewFamily ViewFamily => FamilyV;
        public ElementId DefaultTemplateId { get; set; } = ElementId.InvalidElementId;
        public override string FamilyName => FamilyV.ToString();
    }

    public class ViewSheet : View
    {
        internal string NumberV = "";
        public string SheetNumber
        {
            get => NumberV;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet number cannot be empty.");
                if (value == NumberV) return;
                Touch();
                if (Doc.Elements.OfType<ViewSheet>().Any(s => s != this && s.NumberV == value)) throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number \"" + value + "\" is already in use.");
                NumberV = value;
            }
        }
        /// <summary>
        /// IsPlaceholder is always false, even for sheets made by CreatePlaceholder, whereas Revit
        /// marks placeholder sheets true.
        /// </summary>
        public bool IsPlaceholder => false;
        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(Doc.Elements.OfType<Viewport>().Where(p => p.OwnerViewV.Value == IdV).Select(p => p.ViewV));
        public ICollection<ElementId> GetAllViewports() => Doc.Elements.OfType<Viewport>().Where(p => p.OwnerViewV.Value == IdV).Select(p => p.Id).ToList();
        internal override bool SameNameScope(Element o) => false;
        internal override IEnumerable<BuiltInParameter> DataBips() { yield return BuiltInParameter.SHEET_DESCRIPTION; yield return BuiltInParameter.SHEET_SUBGROUP; }
        internal override Slot Slot(BuiltInParameter b)
        {
            switch (b)
            {
                case BuiltInParameter.SHEET_NUMBER: case BuiltInParameter.ALL_MODEL_SHEET_NUMBER: return new Slot(() => NumberV, v => SheetNumber = (string)v);
                case BuiltInParameter.SHEET_NAME: return new Slot(() => NameV, v => Name = (string)v);
            }
            return base.Slot(b);
        }
        public override Category Category => Doc?.Settings.Categories.Find(new ElementId((long)BuiltInCategory.OST_Sheets));
        public static ViewSheet Create(Document doc, ElementId titleBlockTypeId)
        {
            FamilySymbol tb = null;
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
            {
                tb = doc.GetElement(titleBlockTypeId) as FamilySymbol;
                if (tb == null || tb.CatIdV != (long)BuiltInCategory.OST_TitleBlocks) throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
            }
            var s = new ViewSheet { TypeV = ViewType.DrawingSheet, CatIdV = (long)BuiltInCategory.OST_Sheets, NameV = doc.Spanish ? "Sin nombre" : "Unnamed", DirV = new XYZ(0, 0, 1) };
            int n = 1; while (doc.Elements.OfType<ViewSheet>().Any(x => x.NumberV == "A" + n.ToString("000"))) n++;
            s.NumberV = "A" + n.ToString("000");
            doc.AddElement(s);
            if (tb != null)
            {
                var inst = new FamilyInstance { CatIdV = tb.CatIdV, TypeIdV = tb.Id, OwnerViewV = s.Id };
                inst.SetLoc(new LocationPoint());
                foreach (var kv in tb.Data.Where(k => !Bips.TryParse(k.Key, out _))) inst.Data[kv.Key] = kv.Value;
                doc.AddElement(inst);
            }
            return s;
        }
        /// <summary>
        /// CreatePlaceholder builds an ordinary numbered sheet without a title block here, whereas
        /// Revit creates a placeholder sheet.
        /// </summary>
        public static ViewSheet CreatePlaceholder(Document doc) => Create(doc, ElementId.InvalidElementId);
        internal override bool Shows(Element e) => false;
    }
    public class Viewport : Element
    {
        internal ElementId ViewV = ElementId.InvalidElementId; internal XYZ CenterV = XYZ.Zero;
        public ElementId SheetId => OwnerViewV;
        public ElementId ViewId => ViewV;
        public XYZ GetBoxCenter() => CenterV;
        public void SetBoxCenter(XYZ p) { Touch(); CenterV = p; }
        /// <summary>
        /// The outline is a fixed square half a foot wide around the center, whereas Revit sizes it
        /// from the placed view's extent and scale.
        /// </summary>
        public Outline GetBoxOutline() => new Outline(CenterV - new XYZ(0.25, 0.25, 0), CenterV + new XYZ(0.25, 0.25, 0));
        internal override IEnumerable<ElementId> Dependencies() { yield return OwnerViewV; yield return ViewV; }
        internal override IEnumerable<BuiltInParameter> DataBips() { yield break; }
        public static bool CanAddViewToSheet(Document doc, ElementId sheetId, ElementId viewId)
        {
            var v = doc.GetElement(viewId) as View;
            return doc.GetElement(sheetId) is ViewSheet && v != null && !(v is ViewSheet) && !v.IsTemplate && (v is ViewSchedule || v.TypeV == ViewType.Legend || !doc.Elements.OfType<Viewport>().Any(p => p.ViewV == viewId));
        }
        public static Viewport Create(Document doc, ElementId sheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(doc, sheetId, viewId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            return doc.AddElement(new Viewport { CatIdV = (long)BuiltInCategory.OST_Viewports, OwnerViewV = sheetId, ViewV = viewId, CenterV = point ?? XYZ.Zero });
        }
    }
}
