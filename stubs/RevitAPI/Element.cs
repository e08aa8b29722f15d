// Stand-in for Revit's API (the Element base: identity, parameters, geometry, materials), written from the add-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Element : IDisposable
    {
        internal Document Doc;
        internal long IdV = -1;
        internal string Uid;
        internal bool Alive = true;
        internal string NameV;
        internal long CatIdV = -1;
        internal ElementId TypeIdV = ElementId.InvalidElementId;
        internal ElementId LevelIdV = ElementId.InvalidElementId;
        internal ElementId OwnerViewV = ElementId.InvalidElementId;
        internal ElementId HostV = ElementId.InvalidElementId;
        internal int WorksetV;
        internal bool PinnedV;
        internal Location Loc;
        internal Dictionary<string, PVal> Data = new Dictionary<string, PVal>();
        internal List<Subelement> Subs = new List<Subelement>();
        internal List<Connector> Conns = new List<Connector>();
        internal HashSet<long> Joined = new HashSet<long>();

        public Document Document => Doc;
        public ElementId Id => new ElementId(IdV);
        public string UniqueId => Uid;
        public bool IsValidObject => Alive && Doc != null && Doc.Holds(this);
        public virtual string Name { get => NameV ?? ""; set => Rename(value); }
        public virtual Category Category => Doc?.Settings.Categories.Find(new ElementId(CatIdV));
        public virtual ElementId LevelId => LevelIdV;
        public ElementId OwnerViewId => OwnerViewV;
        public bool ViewSpecific => OwnerViewV != ElementId.InvalidElementId;
        public WorksetId WorksetId => new WorksetId(WorksetV);
        /// <summary>
        /// Always gives InvalidElementId in this stub, unlike Revit, which gives the id of the
        /// group, assembly or creation phase the element belongs to.
        /// </summary>
        public ElementId GroupId => ElementId.InvalidElementId;
        public ElementId AssemblyInstanceId => ElementId.InvalidElementId;
        public ElementId CreatedPhaseId => ElementId.InvalidElementId;
        public bool Pinned { get => PinnedV; set { Touch(); PinnedV = value; } }
        public virtual Location Location => Loc;
        /// <summary>
        /// Always true in this stub, unlike Revit, which reports false when the element cannot be
        /// changed, for example outside a transaction.
        /// </summary>
        public bool IsModifiable => true;
        public ElementId GetTypeId() => TypeIdV;
        public bool CanHaveTypeAssigned() => TypeIdV != ElementId.InvalidElementId;
        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            var t = Doc.GetElement(typeId) as ElementType;
            var cur = Doc.GetElement(TypeIdV);
            if (t == null || (cur != null && cur.GetType() != t.GetType())) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not valid for this element.");
            Touch(); TypeIdV = typeId; return typeId;
        }
        /// <summary>
        /// Does nothing in this stub, unlike Revit, where Dispose frees the native object behind
        /// the element.
        /// </summary>
        public void Dispose() { }

        internal void Touch() => Doc?.Changing(this);
        internal void SetLoc(Location l) { l.Owner = this; Loc = l; }
        internal virtual void Rename(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name cannot be empty.");
            if (v.IndexOfAny("{}[]|;<>?`~\\:".ToCharArray()) >= 0 && (this is View || this is Level || this is Grid)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name contains prohibited characters.");
            if (NameV == v) return;
            Touch();
            if (Doc != null && Doc.Elements.Any(o => o != this && o.NameV == v && SameNameScope(o))) throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + v + "\" is already in use.");
            NameV = v;
        }
        internal virtual bool SameNameScope(Element other) => false;
        internal virtual IEnumerable<ElementId> Dependencies() { yield return TypeIdV; yield return OwnerViewV; yield return HostV; yield return LevelIdV; }
        internal virtual void OnCreated() { }

        // ---- parameters ----
        internal virtual IEnumerable<BuiltInParameter> DataBips()
        {
            if (this is ElementType) { foreach (var b in new[] { BuiltInParameter.ALL_MODEL_DESCRIPTION, BuiltInParameter.ALL_MODEL_COST, BuiltInParameter.ALL_MODEL_MANUFACTURER, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, BuiltInParameter.WINDOW_TYPE_ID, BuiltInParameter.UNIFORMAT_CODE, BuiltInParameter.KEYNOTE_PARAM }) yield return b; }
            else { yield return BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS; yield return BuiltInParameter.ALL_MODEL_MARK; yield return BuiltInParameter.DOOR_NUMBER; }
        }
        internal Slot LevelSlot() => new Slot(() => LevelIdV, v => { var id = (ElementId)v; if (!(Doc.GetElement(id) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a level."); SetLevel(id); });
        internal virtual void SetLevel(ElementId id) { Touch(); LevelIdV = id; }
        internal virtual Slot Slot(BuiltInParameter b)
        {
            switch (b)
            {
                case BuiltInParameter.ELEM_PARTITION_PARAM:
                    if (Doc == null || !Doc.IsWorkshared) return null;
                    if (this is ElementType || this is View) return new Slot(() => WorksetV);
                    return new Slot(() => WorksetV, v => { int w = Convert.ToInt32(v); if (!Doc.Worksets.Any(x => x.Id.IntegerValue == w)) throw new Autodesk.Revit.Exceptions.ArgumentException("The workset does not exist."); WorksetV = w; });
                case BuiltInParameter.ELEM_TYPE_PARAM:
                case BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM:
                    return TypeIdV == ElementId.InvalidElementId ? null : new Slot(() => TypeIdV, v => ChangeTypeId((ElementId)v));
                case BuiltInParameter.ELEM_FAMILY_PARAM:
                    return TypeIdV == ElementId.InvalidElementId ? null : new Slot(() => (Doc.GetElement(TypeIdV) as FamilySymbol)?.Family?.Id ?? TypeIdV);
                case BuiltInParameter.SCHEDULE_LEVEL_PARAM:
                    return LevelIdV == ElementId.InvalidElementId || this is View || this is ElementType ? null : LevelSlot();
            }
            var info = Bips.Info(b);
            if (info == null || !DataBips().Contains(b)) return null;
            return DataSlot(info.Key.ToString(), info);
        }
        internal Slot DataSlot(string key, BipInfo info) => new Slot(() => Data.TryGetValue(key, out var pv) ? pv.V : null, v => Data[key] = new PVal(v, info.St, info.Spec));
        Parameter Make(BuiltInParameter b, Slot s)
        {
            var info = Bips.Info(b);
            return new Parameter { Elem = this, S = s, St = info.St, Spec = info.Spec, Def = new InternalDefinition { Name = info.Names.Length > 1 ? info.Names[Doc?.Spanish == false ? 0 : 1] : b.ToString(), BuiltInParameter = b, Id = new ElementId(b), Spec = info.Spec } };
        }
        public Parameter get_Parameter(BuiltInParameter b)
        {
            if (!Bips.T.ContainsKey(b)) return null;
            var s = Slot(b);
            return s == null ? null : Make(b, s);
        }
        public Parameter get_Parameter(Definition d)
        {
            if (d is InternalDefinition idf && idf.BuiltInParameter != BuiltInParameter.INVALID) return get_Parameter(idf.BuiltInParameter);
            return d == null ? null : LookupParameter(d.Name);
        }
        public Parameter get_Parameter(Guid g) => AllParameters().FirstOrDefault(p => p.Guid_ == g);
        internal Parameter Custom(string name, Definition def, Guid? guid, ElementId paramElemId)
        {
            Data.TryGetValue(name, out var pv);
            var st = def?.Storage ?? pv?.St ?? StorageType.String;
            var spec = def?.Spec ?? pv?.Spec ?? SpecTypeId.String.Text;
            if (pv != null && def == null) st = pv.St;
            var d = new InternalDefinition { Name = name, Spec = spec, Id = paramElemId ?? ElementId.InvalidElementId };
            return new Parameter { Elem = this, Def = d, St = st, Spec = spec, Guid_ = guid, S = new Slot(() => Data.TryGetValue(name, out var x) ? x.V : null, v => Data[name] = new PVal(v, st, spec)) };
        }
        internal IEnumerable<Parameter> CustomParameters()
        {
            var seen = new HashSet<string>();
            foreach (var key in Data.Keys.ToList())
                if (!Bips.TryParse(key, out _) && seen.Add(key)) { var sp = Doc?.ProjectParameter(this, key); yield return Custom(key, sp?.Def, sp?.Guid, sp?.ElemId); }
            if (Doc != null)
                foreach (var sp in Doc.ProjectParameters(this))
                    if (seen.Add(sp.Def.Name)) yield return Custom(sp.Def.Name, sp.Def, sp.Guid, sp.ElemId);
        }
        internal IEnumerable<Parameter> AllParameters()
        {
            foreach (var kv in Bips.T)
            {
                if (kv.Value.Names.Length == 0 || kv.Value.Key != kv.Key) continue;
                var s = Slot(kv.Key); if (s != null) yield return Make(kv.Key, s);
            }
            foreach (var p in CustomParameters()) yield return p;
        }
        public Parameter LookupParameter(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var c = CustomParameters().FirstOrDefault(p => p.Def.Name == name);
            if (c != null) return c;
            foreach (var kv in Bips.T)
                if (kv.Value.Names.Contains(name)) { var p = get_Parameter(kv.Key); if (p != null) return p; }
            return null;
        }
        public IList<Parameter> GetParameters(string name) => AllParameters().Where(p => p.Def.Name == name).ToList();
        public IList<Parameter> GetOrderedParameters() => AllParameters().ToList();
        public ParameterSet Parameters => new ParameterSet { Items = AllParameters().ToList() };

        // ---- geometry ----
        internal virtual List<GeometryObject> BuildGeometry() => null;
        /// <summary>
        /// The Options argument is ignored here, unlike Revit, where detail level, view and other
        /// options change the geometry returned.
        /// </summary>
        public GeometryElement get_Geometry(Options o) { var g = BuildGeometry(); return g == null || g.Count == 0 ? null : new GeometryElement { Items = g }; }
        /// <summary>
        /// The view argument is ignored in this stub, and an element with only a LocationPoint gets
        /// a fixed box one foot wide and one foot tall around the point, unlike Revit, which
        /// measures the element's real extent.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View v)
        {
            var g = BuildGeometry();
            if (g != null && g.Count > 0) return Geom.Box(Geom.Points(g));
            if (Loc is LocationCurve lc && lc.Curve != null) return Geom.Box(lc.Curve.Tessellate());
            if (Loc is LocationPoint lp) return Geom.Box(new[] { lp.Point - new XYZ(0.5, 0.5, 0), lp.Point + new XYZ(0.5, 0.5, 1) });
            return null;
        }

        // ---- materials ----
        internal virtual IEnumerable<(ElementId mat, double area, double volume)> MaterialQuantities() { yield break; }
        /// <summary>
        /// With returnPaintMaterials true this stub always gives an empty list, unlike Revit, which
        /// returns the painted materials.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => returnPaintMaterials ? new List<ElementId>() : MaterialQuantities().Select(q => q.mat).Where(m => m != ElementId.InvalidElementId).Distinct().ToList();
        /// <summary>
        /// A paint-material query always gives 0 here, unlike Revit, which reports the painted
        /// area.
        /// </summary>
        public double GetMaterialArea(ElementId matId, bool usePaintMaterial) => usePaintMaterial ? 0 : MaterialQuantities().Where(q => q.mat == matId).Sum(q => q.area);
        public double GetMaterialVolume(ElementId matId) => MaterialQuantities().Where(q => q.mat == matId).Sum(q => q.volume);

        public IList<Subelement> GetSubelements() => Subs.Select(s => { s.Owner = this; return s; }).ToList();
        public IList<ElementId> GetDependentElements(ElementFilter filter) => Doc.DependentsOf(new[] { IdV }).Select(x => new ElementId(x)).Where(id => filter == null || filter.Passes(Doc.GetElement(id))).ToList();
        public override string ToString() => GetType().FullName;
    }

    public class ElementType : Element
    {
        internal string FamilyNameV;
        public virtual string FamilyName => FamilyNameV ?? "";
        /// <summary>
        /// Both flags are fixed at true in this stub, unlike Revit, where some types cannot be
        /// deleted or renamed.
        /// </summary>
        public bool CanBeDeleted => true;
        public bool CanBeRenamed => true;
        internal override bool SameNameScope(Element o) => o.GetType() == GetType() && ((ElementType)o).FamilyName == FamilyName;
        public virtual ElementType Duplicate(string name)
        {
            Doc.RequireTransaction();
            if (Doc.Elements.Any(o => o.NameV == name && SameNameScope(o))) throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            var copy = (ElementType)MemberwiseClone();
            StateCopy.CopyFields(this, copy, true);
            copy.NameV = name; copy.IdV = -1; copy.Uid = null;
            Doc.AddElement(copy);
            return copy;
        }
        public ElementTypeGroup? Group { get; internal set; }
    }
}
