// Stand-in for Revit's API (model elements: levels, grids, walls, floors, families, materials, MEP, rooms...), written from the add-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates Revit model elements (levels, grids, wall and floor types, walls, floors, families,
    /// MEP parts, materials, annotations, images, direct shapes and rooms) as plain in-memory
    /// objects. Each static Create checks its ids against the document, then registers the new
    /// element through doc.AddElement. Setters that change state call Touch before writing.
    /// Parameters are served through Slot overrides, and geometry is rebuilt on request as boxes or
    /// prisms. Connectors join each other by storing the other element's id and connector index, so
    /// they are found again through the document.
    /// </summary>
    public class DatumPlane : Element { }
    public class Level : DatumPlane
    {
        internal double Elev;
        public double Elevation { get => Elev; set { Touch(); Elev = value; } }
        public double ProjectElevation => Elev;
        internal override bool SameNameScope(Element o) => o is Level;
        public static Level Create(Document doc, double elevation)
        {
            var l = new Level { Elev = elevation, CatIdV = (long)BuiltInCategory.OST_Levels };
            l.NameV = doc.UniqueName(doc.Spanish ? "Nivel " : "Level ", n => doc.Elements.Any(e => e is Level && e.NameV == n));
            return doc.AddElement(l);
        }
        internal override Slot Slot(BuiltInParameter b) => b == BuiltInParameter.LEVEL_ELEV ? new Slot(() => Elev, v => Elev = Convert.ToDouble(v)) : base.Slot(b);
        public override BoundingBoxXYZ get_BoundingBox(View v) => new BoundingBoxXYZ { Min = new XYZ(-50, -50, Elev), Max = new XYZ(50, 50, Elev) };
    }
    public class Grid : DatumPlane
    {
        internal Curve CurveV;
        public Curve Curve => CurveV;
        public bool IsCurved => !(CurveV is Line);
        internal override bool SameNameScope(Element o) => o is Grid;
        public static Grid Create(Document doc, Line line) => Make(doc, line);
        public static Grid Create(Document doc, Arc arc) => Make(doc, arc);
        static Grid Make(Document doc, Curve c)
        {
            var g = new Grid { CurveV = c, CatIdV = (long)BuiltInCategory.OST_Grids };
            g.NameV = doc.UniqueName("", n => doc.Elements.Any(e => e is Grid && e.NameV == n));
            return doc.AddElement(g);
        }
        public override BoundingBoxXYZ get_BoundingBox(View v) => Geom.Box(CurveV.Tessellate());
    }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer() { }
        public CompoundStructureLayer(double width, MaterialFunctionAssignment f, ElementId mat) { Width = width; Function = f; MaterialId = mat; }
        public double Width { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public MaterialFunctionAssignment Function { get; set; } = MaterialFunctionAssignment.Structure;
        public int LayerId { get; internal set; }
    }
    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 100, StructuralDeck = 200 }
    public class CompoundStructure : IStateCopy
    {
        internal List<CompoundStructureLayer> Layers = new List<CompoundStructureLayer>();
        public IList<CompoundStructureLayer> GetLayers() => Layers.Select((l, i) => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId) { LayerId = i }).ToList();
        public void SetLayers(IList<CompoundStructureLayer> layers) => Layers = layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList();
        public int LayerCount => Layers.Count;
        public double GetWidth() => Layers.Sum(l => l.Width);
        public double GetLayerWidth(int i) => Layers[i].Width;
        public ElementId GetMaterialId(int i) => Layers[i].MaterialId;
        public void SetMaterialId(int i, ElementId m) => Layers[i].MaterialId = m;
        public void SetLayerWidth(int i, double w) => Layers[i].Width = w;
        /// <summary>
        /// This stub always returns 0 here and the last layer index below, so every layer counts as
        /// core; Revit reports the real core boundaries of the structure.
        /// </summary>
        public int GetFirstCoreLayerIndex() => 0;
        public int GetLastCoreLayerIndex() => Math.Max(0, Layers.Count - 1);
        public int StructuralMaterialIndex { get; set; }
        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment f, double width, ElementId materialId) => new CompoundStructure { Layers = { new CompoundStructureLayer(width, f, materialId) } };
        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) { var c = new CompoundStructure(); c.SetLayers(layers); return c; }
        object IStateCopy.CopyState() { var c = new CompoundStructure(); c.SetLayers(Layers); return c; }
    }

    public class HostObjAttributes : ElementType
    {
        internal CompoundStructure CS;
        public CompoundStructure GetCompoundStructure() { if (CS == null) return null; var c = new CompoundStructure(); c.SetLayers(CS.Layers); return c; }
        public void SetCompoundStructure(CompoundStructure cs) { Touch(); CS = cs == null ? null : CompoundStructure.CreateSimpleCompoundStructure(cs.Layers); }
        public double Width => CS?.GetWidth() ?? 0;
    }
    public class WallType : HostObjAttributes
    {
        internal WallKind KindV = WallKind.Basic;
        public WallKind Kind => KindV;
        public override string FamilyName => FamilyNameV ?? (KindV == WallKind.Curtain ? "Muro cortina" : KindV == WallKind.Stacked ? "Muro apilado" : "Muro básico");
        public new double Width => KindV == WallKind.Basic ? base.Width : 0;
    }
    public class FloorType : HostObjAttributes
    {
        public override string FamilyName => FamilyNameV ?? "Suelo";
    }
    public class HostObject : Element
    {
        internal override IEnumerable<BuiltInParameter> DataBips() => base.DataBips();
    }
    public class Wall : HostObject
    {
        internal double HeightV = 10, BaseOffsetV; internal bool FlipV, StructuralV;
        public WallType WallType => Doc.GetElement(TypeIdV) as WallType;
        public double Width => WallType?.Width ?? 0;
        public bool Flipped => FlipV;
        public void Flip() { Touch(); FlipV = !FlipV; }
        public bool StructuralUsage => StructuralV;
        public Curve CurveV => (Loc as LocationCurve)?.Curve;
        public XYZ Orientation
        {
            get
            {
                var c = CurveV; if (c == null) return XYZ.BasisY;
                var d = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize(); var n = new XYZ(d.Y, -d.X, 0);
                return FlipV ? -n : n;
            }
        }
        public static Wall Create(Document doc, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (!(doc.GetElement(wallTypeId) is WallType)) throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not a wall type.");
            if (!(doc.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (height <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The height must be positive.");
            var w = new Wall { CatIdV = (long)BuiltInCategory.OST_Walls, TypeIdV = wallTypeId, LevelIdV = levelId, HeightV = height, BaseOffsetV = offset, FlipV = flip, StructuralV = structural };
            w.SetLoc(new LocationCurve()); ((LocationCurve)w.Loc).Curve = curve;
            return doc.AddElement(w);
        }
        public static Wall Create(Document doc, Curve curve, ElementId levelId, bool structural) => Create(doc, curve, doc.GetDefaultElementTypeId(ElementTypeGroup.WallType), levelId, 10, 0, false, structural);
        public override string Name { get => WallType?.Name ?? ""; set => throw new Autodesk.Revit.Exceptions.InvalidOperationException("This element does not support assignment of a user-specified name."); }
        internal double BaseZ => ((Doc.GetElement(LevelIdV) as Level)?.Elev ?? 0) + BaseOffsetV;
        internal double Area => (CurveV?.Length ?? 0) * HeightV;
        internal override Slot Slot(BuiltInParameter b)
        {
            switch (b)
            {
                case BuiltInParameter.WALL_BASE_CONSTRAINT: return LevelSlot();
                case BuiltInParameter.WALL_USER_HEIGHT_PARAM: return new Slot(() => HeightV, v => HeightV = Convert.ToDouble(v));
                case BuiltInParameter.WALL_BASE_OFFSET: return new Slot(() => BaseOffsetV, v => BaseOffsetV = Convert.ToDouble(v));
                case BuiltInParameter.CURVE_ELEM_LENGTH: return new Slot(() => CurveV?.Length ?? 0);
                case BuiltInParameter.HOST_AREA_COMPUTED: return new Slot(() => Area);
                case BuiltInParameter.HOST_VOLUME_COMPUTED: return new Slot(() => Area * Width);
            }
            return base.Slot(b);
        }
        internal override List<GeometryObject> BuildGeometry()
        {
            var c = CurveV; if (c == null) return null;
            var wt = WallType; double th = Math.Max(wt?.Width ?? 0, 1.0 / 12); var mat = wt?.CS?.Layers.FirstOrDefault()?.MaterialId ?? ElementId.InvalidElementId;
            var pts = c.Tessellate(); var res = new List<GeometryObject>();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i]; var d = pts[i + 1] - a; var n = new XYZ(d.Y, -d.X, 0).Normalize() * th;
                var o = new XYZ(a.X, a.Y, BaseZ) - n / 2;
                res.Add(Geom.Box(o, new XYZ(d.X, d.Y, 0), n, HeightV, mat));
            }
            return res;
        }
        internal override IEnumerable<(ElementId mat, double area, double volume)> MaterialQuantities()
        {
            var cs = WallType?.CS; if (cs == null) yield break;
            foreach (var l in cs.Layers) yield return (l.MaterialId, Area, Area * l.Width);
        }
    }
    public class Floor : HostObject
    {
        internal List<XYZ> Outline = new List<XYZ>(); internal double OffsetV;
        public FloorType FloorType => Doc.GetElement(TypeIdV) as FloorType;
        public static Floor Create(Document doc, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (!(doc.GetElement(floorTypeId) is FloorType)) throw new Autodesk.Revit.Exceptions.ArgumentException("floorTypeId is not a floor type.");
            // Only the first loop of the profile is kept, so inner loops never make openings here.
            // Revit cuts them out of the floor.
            var f = new Floor { CatIdV = (long)BuiltInCategory.OST_Floors, TypeIdV = floorTypeId, LevelIdV = levelId, Outline = profile[0].Points() };
            return doc.AddElement(f);
        }
        internal double Thick => Math.Max(FloorType?.Width ?? 0, 1.0 / 12);
        internal double Top => ((Doc.GetElement(LevelIdV) as Level)?.Elev ?? 0) + OffsetV;
        internal double Area { get { double a = 0; for (int i = 0; i < Outline.Count; i++) { var p = Outline[i]; var q = Outline[(i + 1) % Outline.Count]; a += p.X * q.Y - q.X * p.Y; } return Math.Abs(a / 2); } }
        public override string Name { get => FloorType?.Name ?? ""; set => throw new Autodesk.Revit.Exceptions.InvalidOperationException("This element does not support assignment of a user-specified name."); }
        internal override Slot Slot(BuiltInParameter b)
        {
            switch (b)
            {
                case BuiltInParameter.LEVEL_PARAM: return LevelSlot();
                case BuiltInParameter.HOST_AREA_COMPUTED: return new Slot(() => Area);
                case BuiltInParameter.HOST_VOLUME_COMPUTED: return new Slot(() => Area * Thick);
            }
            return base.Slot(b);
        }
        internal override List<GeometryObject> BuildGeometry()
        {
            if (Outline.Count < 3) return null;
            var mat = FloorType?.CS?.Layers.FirstOrDefault()?.MaterialId ?? ElementId.InvalidElementId;
            return new List<GeometryObject> { Geom.Prism(Outline.Select(p => new XYZ(p.X, p.Y, Top - Thick)).ToList(), new XYZ(0, 0, Thick), mat) };
        }
        internal override IEnumerable<(ElementId mat, double area, double volume)> MaterialQuantities()
        {
            var cs = FloorType?.CS; if (cs == null) yield break;
            foreach (var l in cs.Layers) yield return (l.MaterialId, Area, Area * l.Width);
        }
    }

    public class InsertableObject : ElementType { }
    public class FamilySymbol : InsertableObject
    {
        internal bool Active = true;
        internal double W = 1, D = 1, H = 3;
        public Family Family => Doc.GetElement(HostV) as Family;
        public override string FamilyName => Family?.Name ?? FamilyNameV ?? "";
        public bool IsActive => Active;
        public void Activate() { Touch(); Active = true; }
        internal override IEnumerable<ElementId> Dependencies() { yield return HostV; }
        internal bool Structural => CatIdV == (long)BuiltInCategory.OST_StructuralFraming || CatIdV == (long)BuiltInCategory.OST_StructuralColumns || CatIdV == (long)BuiltInCategory.OST_StructuralFoundation;
        internal override Slot Slot(BuiltInParameter b)
        {
            if (b == BuiltInParameter.STRUCTURAL_MATERIAL_PARAM && Structural) return DataSlot(b.ToString(), Bips.Info(b));
            if (b == BuiltInParameter.MATERIAL_ID_PARAM && !Structural) return DataSlot(b.ToString(), Bips.Info(b));
            return base.Slot(b);
        }
    }
    public class Family : Element
    {
        internal FamilyPlacementType PlacementV = FamilyPlacementType.OneLevelBased;
        public Category FamilyCategory { get => Doc?.Settings.Categories.Find(new ElementId(CatIdV)); set { Touch(); CatIdV = value.Id.Value; } }
        public override Category Category => null;
        public ElementId FamilyCategoryId => new ElementId(CatIdV);
        public FamilyPlacementType FamilyPlacementType => PlacementV;
        /// <summary>
        /// Both values are fixed in this stub. Revit reports true for IsInPlace on in-place
        /// families, and IsEditable varies by family.
        /// </summary>
        public bool IsEditable => true;
        public bool IsInPlace => false;
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Doc.Elements.OfType<FamilySymbol>().Where(s => s.HostV.Value == IdV).Select(s => s.Id));
        internal override bool SameNameScope(Element o) => o is Family;
        internal override IEnumerable<BuiltInParameter> DataBips() { yield return BuiltInParameter.KEYNOTE_PARAM; yield return BuiltInParameter.ALL_MODEL_DESCRIPTION; }
    }

    public class Instance : Element
    {
        public virtual Transform GetTransform() => Transform.Identity;
        public Transform GetTotalTransform() => GetTransform();
    }
    public class FamilyInstance : Instance
    {
        internal StructuralType StructV = StructuralType.NonStructural;
        internal ElementId TopLevelV = ElementId.InvalidElementId, SuperV = ElementId.InvalidElementId;
        public FamilySymbol Symbol { get => Doc.GetElement(TypeIdV) as FamilySymbol; set => ChangeTypeId(value.Id); }
        public Element Host => Doc.GetElement(HostV);
        public Element SuperComponent => Doc.GetElement(SuperV);
        public StructuralType StructuralType => StructV;
        /// <summary>
        /// Always false in this stub; Revit reports true for mirrored instances.
        /// </summary>
        public bool Mirrored => false;
        public XYZ FacingOrientation => GetTransform().BasisY;
        public XYZ HandOrientation => GetTransform().BasisX;
        public override string Name { get => Symbol?.Name ?? NameV ?? ""; set => throw new Autodesk.Revit.Exceptions.InvalidOperationException("This element does not support assignment of a user-specified name."); }
        public MEPModel MEPModel => Conns.Count > 0 || IsMep ? new MEPModel { Owner = this } : null;
        internal bool IsMep => new[] { BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingDevices, BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_ConduitFitting }.Any(c => (long)c == CatIdV);
        public ICollection<ElementId> GetSubcomponentIds() => Doc.Elements.OfType<FamilyInstance>().Where(f => f.SuperV.Value == IdV).Select(f => f.Id).ToList();
        internal override IEnumerable<ElementId> Dependencies() { foreach (var d in base.Dependencies()) yield return d; yield return SuperV; }
        public override Transform GetTransform()
        {
            if (Loc is LocationPoint lp) { var t = Transform.CreateRotation(XYZ.BasisZ, lp.Rotation); t.Origin = lp.Point; return t; }
            if (Loc is LocationCurve lc && lc.Curve != null) { var a = lc.Curve.GetEndPoint(0); var d = (lc.Curve.GetEndPoint(1) - a).Normalize(); return new Transform { Origin = a, BasisX = d, BasisY = XYZ.BasisZ.CrossProduct(d).Normalize(), BasisZ = d.CrossProduct(XYZ.BasisZ.CrossProduct(d).Normalize()) }; }
            return Transform.Identity;
        }
        internal bool StructuralCat => CatIdV == (long)BuiltInCategory.OST_StructuralFraming || CatIdV == (long)BuiltInCategory.OST_StructuralColumns || CatIdV == (long)BuiltInCategory.OST_StructuralFoundation;
        internal double LevelElev(ElementId id) => (Doc.GetElement(id) as Level)?.Elev ?? 0;
        internal ElementId MaterialId()
        {
            var bip = StructuralCat ? BuiltInParameter.STRUCTURAL_MATERIAL_PARAM : BuiltInParameter.MATERIAL_ID_PARAM;
            if (Data.TryGetValue(bip.ToString(), out var v) && v.V is ElementId id) return id;
            return Symbol?.Data.TryGetValue(bip.ToString(), out var sv) == true && sv.V is ElementId sid ? sid : ElementId.InvalidElementId;
        }
        internal override IEnumerable<BuiltInParameter> DataBips() => base.DataBips().Concat(StructuralCat ? new[] { BuiltInParameter.UNIFORMAT_CODE } : new BuiltInParameter[0]);
        internal override Slot Slot(BuiltInParameter b)
        {
            switch (b)
            {
                case BuiltInParameter.FAMILY_LEVEL_PARAM: return StructV == StructuralType.Beam || StructV == StructuralType.Column ? null : LevelSlot();
                case BuiltInParameter.FAMILY_BASE_LEVEL_PARAM: return StructV == StructuralType.Column ? LevelSlot() : null;
                case BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM: return StructV == StructuralType.Beam ? LevelSlot() : null;
                case BuiltInParameter.FAMILY_TOP_LEVEL_PARAM: return StructV == StructuralType.Column ? new Slot(() => TopLevelV, v => TopLevelV = (ElementId)v) : null;
                case BuiltInParameter.STRUCTURAL_MATERIAL_PARAM: if (!StructuralCat) return null; { var k = b.ToString(); return new Slot(() => MaterialId(), v => Data[k] = new PVal(v, StorageType.ElementId, new ForgeTypeId())); }
                case BuiltInParameter.CURVE_ELEM_LENGTH: return Loc is LocationCurve lc ? new Slot(() => lc.Curve.Length) : null;
                case BuiltInParameter.HOST_VOLUME_COMPUTED: return StructuralCat ? new Slot(() => Solids().Sum(s => s.Volume)) : null;
                case BuiltInParameter.RBS_CALCULATED_SIZE: return Conns.Count == 0 ? null : new Slot(() => string.Join("-", Conns.Select(c => Math.Round(c.RadiusV * 2 * 304.8) + " mm").Distinct()));
                case BuiltInParameter.RBS_ELEC_PANEL_NAME: return CatIdV == (long)BuiltInCategory.OST_ElectricalEquipment ? DataSlot(b.ToString(), Bips.Info(b)) : null;
            }
            return base.Slot(b);
        }
        internal IEnumerable<Solid> Solids() => (BuildGeometry() ?? new List<GeometryObject>()).OfType<GeometryInstance>().SelectMany(g => g.GetInstanceGeometry()).OfType<Solid>();
        internal override List<GeometryObject> BuildGeometry()
        {
            var s = Symbol; if (s == null) return null;
            var mat = MaterialId(); Solid local; var xf = GetTransform();
            if (Loc is LocationCurve lc && lc.Curve != null)
            {
                double L = lc.Curve.Length, w = s.W, h = StructV == StructuralType.Beam ? s.D : s.H;
                local = Geom.Box(new XYZ(0, -w / 2, StructV == StructuralType.Beam ? -h : 0), new XYZ(L, 0, 0), new XYZ(0, w, 0), h, mat);
            }
            else if (Loc is LocationPoint)
            {
                double h = s.H;
                if (StructV == StructuralType.Column)
                {
                    double baseZ = xf.Origin.Z; double top = TopLevelV != ElementId.InvalidElementId ? LevelElev(TopLevelV) : baseZ + s.H;
                    h = Math.Max(0.1, top - baseZ);
                }
                local = Geom.Box(new XYZ(-s.W / 2, -s.D / 2, 0), new XYZ(s.W, 0, 0), new XYZ(0, s.D, 0), h, mat);
            }
            else return null;
            return new List<GeometryObject> { new GeometryInstance { Symbol = new GeometryElement { Items = { local } }, Xf = xf } };
        }
        internal override IEnumerable<(ElementId mat, double area, double volume)> MaterialQuantities()
        {
            var m = MaterialId(); if (m == ElementId.InvalidElementId) yield break;
            var ss = Solids().ToList(); yield return (m, ss.Sum(x => x.SurfaceArea), ss.Sum(x => x.Volume));
        }
    }
    public class AnnotationSymbol : FamilyInstance { }

    public class MEPModel : APIObject
    {
        internal Element Owner;
        public ConnectorManager ConnectorManager => Owner.Conns.Count == 0 ? null : new ConnectorManager { Owner = Owner };
    }
    public class ConnectorManager
    {
        public Element Owner { get; internal set; }
        public ConnectorSet Connectors => new ConnectorSet { Items = Owner.Conns.Select(c => { c.OwnerE = Owner; return c; }).ToList() };
        public ConnectorSet UnusedConnectors => new ConnectorSet { Items = Owner.Conns.Where(c => !c.IsConnected).ToList() };
        public Connector Lookup(int index) => Owner.Conns.FirstOrDefault(c => c.Id == index);
    }
    public class ConnectorSet : IEnumerable
    {
        internal List<Connector> Items = new List<Connector>();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public bool Contains(Connector c) => Items.Contains(c);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(Items);
    }
    public class ConnectorSetIterator
    {
        readonly List<Connector> _l; int _i = -1;
        internal ConnectorSetIterator(List<Connector> l) { _l = l; }
        public bool MoveNext() => ++_i < _l.Count;
        public object Current => _l[_i];
    }
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Logical = 4, Reference = 8 }
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
    public class Connector : IStateCopy
    {
        internal Element OwnerE; internal int Index; internal XYZ OriginV = XYZ.Zero; internal double RadiusV, WidthV, HeightV;
        internal Domain DomainV = Domain.DomainPiping; internal List<(long el, int idx)> Links = new List<(long, int)>();
        public int Id => Index;
        public Element Owner => OwnerE;
        public XYZ Origin => OriginV;
        public double Radius => Shape == ConnectorProfileType.Round ? RadiusV : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector's shape is not round.");
        public double Width => WidthV;
        public double Height => HeightV;
        public Domain Domain => DomainV;
        /// <summary>
        /// Every connector reports End in this stub, while Revit also reports other kinds such as
        /// Curve or Physical.
        /// </summary>
        public ConnectorType ConnectorType => ConnectorType.End;
        public ConnectorProfileType Shape => RadiusV > 0 ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular;
        public bool IsConnected => Live().Any();
        IEnumerable<Connector> Live()
        {
            foreach (var (el, idx) in Links)
            {
                var e = OwnerE?.Doc?.GetElement(new ElementId(el)); var c = e?.Conns.FirstOrDefault(x => x.Index == idx);
                if (c != null) { c.OwnerE = e; yield return c; }
            }
        }
        public ConnectorSet AllRefs => new ConnectorSet { Items = Live().ToList() };
        public bool IsConnectedTo(Connector o) => Live().Contains(o);
        public void ConnectTo(Connector o)
        {
            OwnerE.Touch(); o.OwnerE.Touch();
            Links.Add((o.OwnerE.IdV, o.Index)); o.Links.Add((OwnerE.IdV, Index));
        }
        public void DisconnectFrom(Connector o)
        {
            OwnerE.Touch(); o.OwnerE.Touch();
            Links.RemoveAll(l => l.el == o.OwnerE.IdV && l.idx == o.Index); o.Links.RemoveAll(l => l.el == OwnerE.IdV && l.idx == Index);
        }
        object IStateCopy.CopyState() { var c = (Connector)MemberwiseClone(); c.Links = new List<(long, int)>(Links); return c; }
    }

    public class MEPCurve : HostObject
    {
        internal double DiameterV, WidthV, HeightV;
        public ConnectorManager ConnectorManager => new ConnectorManager { Owner = this };
        public double Diameter => DiameterV;
        public double Width => WidthV;
        public double Height => HeightV;
        public override string Name { get => Doc.GetElement(TypeIdV)?.Name ?? NameV ?? ""; set => base.Name = value; }
        internal bool Cat(BuiltInCategory c) => CatIdV == (long)c;
        internal override Slot Slot(BuiltInParameter b)
        {
            switch (b)
            {
                case BuiltInParameter.RBS_PIPE_DIAMETER_PARAM: return Cat(BuiltInCategory.OST_PipeCurves) || Cat(BuiltInCategory.OST_FlexPipeCurves) ? new Slot(() => DiameterV, v => DiameterV = Convert.ToDouble(v)) : null;
                case BuiltInParameter.RBS_CURVE_DIAMETER_PARAM: return (Cat(BuiltInCategory.OST_DuctCurves) || Cat(BuiltInCategory.OST_FlexDuctCurves)) && DiameterV > 0 ? new Slot(() => DiameterV, v => DiameterV = Convert.ToDouble(v)) : null;
                case BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM: return Cat(BuiltInCategory.OST_Conduit) ? new Slot(() => DiameterV, v => DiameterV = Convert.ToDouble(v)) : null;
                case BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM: return Cat(BuiltInCategory.OST_CableTray) ? new Slot(() => WidthV, v => WidthV = Convert.ToDouble(v)) : null;
                case BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM: return Cat(BuiltInCategory.OST_CableTray) ? new Slot(() => HeightV, v => HeightV = Convert.ToDouble(v)) : null;
                case BuiltInParameter.CURVE_ELEM_LENGTH: return new Slot(() => (Loc as LocationCurve)?.Curve?.Length ?? 0);
                case BuiltInParameter.LEVEL_PARAM: return LevelSlot();
                case BuiltInParameter.RBS_CALCULATED_SIZE: return new Slot(() => DiameterV > 0 ? Math.Round(DiameterV * 304.8) + " mm" : Math.Round(WidthV * 304.8) + " mmx" + Math.Round(HeightV * 304.8) + " mm");
            }
            return base.Slot(b);
        }
        internal override List<GeometryObject> BuildGeometry()
        {
            var c = (Loc as LocationCurve)?.Curve; if (c == null) return null;
            double w = DiameterV > 0 ? DiameterV : Math.Max(WidthV, 0.05), h = DiameterV > 0 ? DiameterV : Math.Max(HeightV, 0.05);
            var a = c.GetEndPoint(0); var d = c.GetEndPoint(1) - a; var dir = d.Normalize();
            var side = Math.Abs(dir.Z) > 0.99 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(dir).Normalize();
            var up = dir.CrossProduct(side).Normalize();
            if (up.Z < 0) up = -up;
            var o = a - side * (w / 2) - up * (h / 2);
            var s = Geom.Prism(new List<XYZ> { o, o + d, o + d + side * w, o + side * w }, up * h, ElementId.InvalidElementId);
            return new List<GeometryObject> { s };
        }
    }

    public class Material : Element
    {
        internal Color ColorV = new Color(127, 127, 127), CutBgColor = new Color(0, 0, 0), CutFgColor = new Color(0, 0, 0), SurfBgColor = new Color(0, 0, 0), SurfFgColor = new Color(0, 0, 0);
        internal ElementId CutBgPat = ElementId.InvalidElementId, CutFgPat = ElementId.InvalidElementId, SurfBgPat = ElementId.InvalidElementId, SurfFgPat = ElementId.InvalidElementId, Asset = ElementId.InvalidElementId;
        internal int TranspV, SmoothV = 50, ShininessV;
        internal string ClassV = "", CategoryV = "";
        internal override bool SameNameScope(Element o) => o is Material;
        public static ElementId Create(Document doc, string name)
        {
            if (doc.Elements.Any(e => e is Material && e.NameV == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            return doc.AddElement(new Material { NameV = name, CatIdV = (long)BuiltInCategory.OST_Materials }).Id;
        }
        public Material Duplicate(string name)
        {
            Doc.RequireTransaction();
            if (Doc.Elements.Any(e => e is Material && e.NameV == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            var m = (Material)MemberwiseClone(); StateCopy.CopyFields(this, m, true); m.NameV = name; m.IdV = -1; m.Uid = null;
            return Doc.AddElement(m);
        }
        T Set<T>(ref T f, T v) { Touch(); f = v; return v; }
        public Color Color { get => ColorV; set => Set(ref ColorV, value); }
        public int Transparency { get => TranspV; set => Set(ref TranspV, value); }
        public int Smoothness { get => SmoothV; set => Set(ref SmoothV, value); }
        public int Shininess { get => ShininessV; set => Set(ref ShininessV, value); }
        public string MaterialClass { get => ClassV; set => Set(ref ClassV, value); }
        public string MaterialCategory { get => CategoryV; set => Set(ref CategoryV, value); }
        public string Description { get => Data.TryGetValue("ALL_MODEL_DESCRIPTION", out var v) ? v.V as string : null; set { Touch(); Data["ALL_MODEL_DESCRIPTION"] = new PVal(value, StorageType.String, SpecTypeId.String.Text); } }
        public ElementId AppearanceAssetId { get => Asset; set => Set(ref Asset, value); }
        public Color CutBackgroundPatternColor { get => CutBgColor; set => Set(ref CutBgColor, value); }
        public Color CutForegroundPatternColor { get => CutFgColor; set => Set(ref CutFgColor, value); }
        public Color SurfaceBackgroundPatternColor { get => SurfBgColor; set => Set(ref SurfBgColor, value); }
        public Color SurfaceForegroundPatternColor { get => SurfFgColor; set => Set(ref SurfFgColor, value); }
        public ElementId CutBackgroundPatternId { get => CutBgPat; set => Set(ref CutBgPat, value); }
        public ElementId CutForegroundPatternId { get => CutFgPat; set => Set(ref CutFgPat, value); }
        public ElementId SurfaceBackgroundPatternId { get => SurfBgPat; set => Set(ref SurfBgPat, value); }
        public ElementId SurfaceForegroundPatternId { get => SurfFgPat; set => Set(ref SurfFgPat, value); }
        internal override IEnumerable<BuiltInParameter> DataBips() => new[] { BuiltInParameter.ALL_MODEL_DESCRIPTION, BuiltInParameter.ALL_MODEL_COST, BuiltInParameter.MATERIAL_COST, BuiltInParameter.PROPERTY_SET_COST, BuiltInParameter.ALL_MODEL_MANUFACTURER, BuiltInParameter.ALL_MODEL_MARK, BuiltInParameter.KEYNOTE_PARAM, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS };
        internal override Slot Slot(BuiltInParameter b) => b == BuiltInParameter.MATERIAL_NAME ? new Slot(() => Name) : base.Slot(b);
    }

    public class GraphicsStyle : Element
    {
        internal Category StyleCat; internal GraphicsStyleType StyleType;
        public Category GraphicsStyleCategory => StyleCat;
        public GraphicsStyleType GraphicsStyleType => StyleType;
        public override Category Category => StyleCat;
    }
    public class FillPattern { public string Name { get; internal set; } public bool IsSolidFill { get; internal set; } }
    public enum FillPatternTarget { Drafting = 0, Model = 1 }
    public class FillPatternElement : Element
    {
        internal bool Solid; internal FillPatternTarget Target = FillPatternTarget.Drafting;
        public FillPattern GetFillPattern() => new FillPattern { Name = Name, IsSolidFill = Solid };
        internal override bool SameNameScope(Element o) => o is FillPatternElement f && f.Target == Target;
        public static FillPatternElement GetFillPatternElementByName(Document doc, FillPatternTarget t, string name) => doc.Elements.OfType<FillPatternElement>().FirstOrDefault(f => f.Target == t && f.NameV == name);
        internal override IEnumerable<BuiltInParameter> DataBips() { yield break; }
    }

    public class SketchPlane : Element
    {
        internal Plane PlaneV;
        public Plane GetPlane() => PlaneV;
        public static SketchPlane Create(Document doc, Plane plane) => doc.AddElement(new SketchPlane { PlaneV = plane, NameV = "" });
        public static SketchPlane Create(Document doc, ElementId levelId) { var l = doc.GetElement(levelId) as Level; return doc.AddElement(new SketchPlane { PlaneV = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, l?.Elev ?? 0)), NameV = l?.Name ?? "", LevelIdV = levelId }); }
        internal override IEnumerable<BuiltInParameter> DataBips() { yield break; }
    }
    public class CurveElement : Element
    {
        internal ElementId StyleV = ElementId.InvalidElementId, SketchV = ElementId.InvalidElementId;
        public Curve GeometryCurve { get => (Loc as LocationCurve)?.Curve; set => ((LocationCurve)Loc).Curve = value; }
        public SketchPlane SketchPlane => Doc.GetElement(SketchV) as SketchPlane;
        public Element LineStyle
        {
            get => Doc.GetElement(StyleV);
            set { if (!(value is GraphicsStyle gs) || gs.StyleCat?.Parent?.Id.Value != (long)BuiltInCategory.OST_Lines && gs.StyleCat?.Id.Value != (long)BuiltInCategory.OST_Lines) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a line style."); Touch(); StyleV = value.Id; }
        }
        public ICollection<ElementId> GetLineStyleIds() => Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).Subs.Select(c => c.ProjectionStyle?.Id).Where(i => i != null).ToList();
        internal override Slot Slot(BuiltInParameter b) => b == BuiltInParameter.CURVE_ELEM_LENGTH ? new Slot(() => GeometryCurve?.Length ?? 0) : base.Slot(b);
        internal override List<GeometryObject> BuildGeometry() => GeometryCurve == null ? null : new List<GeometryObject> { GeometryCurve };
        internal static T Make<T>(Document doc, Curve c, ElementId ownerView, ElementId sketch) where T : CurveElement, new()
        {
            var lines = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            var e = new T { CatIdV = (long)BuiltInCategory.OST_Lines, OwnerViewV = ownerView ?? ElementId.InvalidElementId, SketchV = sketch ?? ElementId.InvalidElementId, StyleV = lines.ProjectionStyle?.Id ?? ElementId.InvalidElementId };
            e.SetLoc(new LocationCurve()); ((LocationCurve)e.Loc).Curve = c;
            return doc.AddElement(e);
        }
    }
    public class ModelCurve : CurveElement { }
    public class DetailCurve : CurveElement { }
    public class ModelLine : ModelCurve { }
    public class DetailLine : DetailCurve { }

    public class TextNoteType : ElementType { public override string FamilyName => "Texto"; }
    public class TextNoteOptions
    {
        public TextNoteOptions() { }
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public double Rotation { get; set; }
    }
    public enum HorizontalTextAlignment { Left = 0, Center = 1, Right = 2 }
    public class Leader { internal XYZ E = XYZ.Zero, End_ = XYZ.Zero; public XYZ Elbow { get => E; set => E = value; } public XYZ End { get => End_; set => End_ = value; } public XYZ Anchor => E; }
    public class TextNote : Element
    {
        internal string TextV = ""; internal List<Leader> Leaders = new List<Leader>(); internal double WidthV = 0.1;
        public string Text { get => TextV; set { Touch(); TextV = value; } }
        public XYZ Coord => (Loc as LocationPoint)?.Point;
        public double Width { get => WidthV; set { Touch(); WidthV = value; } }
        public TextNoteType TextNoteType => Doc.GetElement(TypeIdV) as TextNoteType;
        public IList<Leader> GetLeaders() => Leaders.ToList();
        /// <summary>
        /// The leader type argument is ignored, and both the elbow and the end start at the note's
        /// position. Revit uses the type to shape the leader.
        /// </summary>
        public Leader AddLeader(TextNoteLeaderTypes t) { Touch(); var l = new Leader { E = Coord, End_ = Coord }; Leaders.Add(l); return l; }
        public static TextNote Create(Document doc, ElementId viewId, XYZ position, string text, ElementId typeId) => Create(doc, viewId, position, text, new TextNoteOptions(typeId));
        public static TextNote Create(Document doc, ElementId viewId, XYZ position, string text, TextNoteOptions o)
        {
            if (!(doc.GetElement(viewId) is View)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            if (!(doc.GetElement(o?.TypeId) is TextNoteType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The text note type is not valid.");
            var t = new TextNote { CatIdV = (long)BuiltInCategory.OST_TextNotes, OwnerViewV = viewId, TypeIdV = o.TypeId, TextV = text ?? "" };
            t.SetLoc(new LocationPoint()); ((LocationPoint)t.Loc).Point = position;
            return doc.AddElement(t);
        }
        internal override IEnumerable<BuiltInParameter> DataBips() { yield break; }
    }

    public class FilledRegionType : ElementType
    {
        internal ElementId FgPat = ElementId.InvalidElementId, BgPat = ElementId.InvalidElementId; internal Color FgColor = new Color(0, 0, 0);
        public override string FamilyName => "Región rellenada";
        public ElementId ForegroundPatternId { get => FgPat; set { Touch(); FgPat = value; } }
        public ElementId BackgroundPatternId { get => BgPat; set { Touch(); BgPat = value; } }
        public Color ForegroundPatternColor { get => FgColor; set { Touch(); FgColor = value; } }
    }
    public class FilledRegion : Element
    {
        internal List<List<XYZ>> Loops = new List<List<XYZ>>();
        /// <summary>
        /// The boundaries are rebuilt as straight lines between the stored points, so arcs passed
        /// to Create come back as chords. Revit returns the original curves.
        /// </summary>
        public IList<CurveLoop> GetBoundaries() => Loops.Select(l => { var c = new CurveLoop(); for (int i = 0; i < l.Count; i++) c.Append(Line.CreateBound(l[i], l[(i + 1) % l.Count])); return c; }).ToList();
        public static FilledRegion Create(Document doc, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!(doc.GetElement(typeId) is FilledRegionType)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a filled region type.");
            if (!(doc.GetElement(viewId) is View)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(b => b.IsOpen())) throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be closed curve loops.");
            return doc.AddElement(new FilledRegion { CatIdV = (long)BuiltInCategory.OST_FilledRegion, TypeIdV = typeId, OwnerViewV = viewId, Loops = boundaries.Select(b => b.Points()).ToList() });
        }
        internal override IEnumerable<BuiltInParameter> DataBips() { yield return BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS; }
        public override BoundingBoxXYZ get_BoundingBox(View v) => Geom.Box(Loops.SelectMany(l => l));
    }

    public class ParameterElement : Element
    {
        internal ForgeTypeId SpecV = SpecTypeId.String.Text;
        public InternalDefinition GetDefinition() => new InternalDefinition { Name = Name, Id = Id, Spec = SpecV };
        internal override IEnumerable<BuiltInParameter> DataBips() { yield break; }
    }
    public class SharedParameterElement : ParameterElement
    {
        internal Guid G;
        public Guid GuidValue => G;
        public static SharedParameterElement Lookup(Document doc, Guid g) => doc.Elements.OfType<SharedParameterElement>().FirstOrDefault(s => s.G == g);
    }

    public class ImportInstance : Instance
    {
        internal string PathV; internal bool Linked;
        public bool IsLinked => Linked;
        internal override IEnumerable<BuiltInParameter> DataBips() { yield return BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS; }
        /// <summary>
        /// A fixed 10 by 10 box from the location point stands in for the extent here; Revit
        /// computes the box from the import's geometry.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View v) { var p = (Loc as LocationPoint)?.Point ?? XYZ.Zero; return new BoundingBoxXYZ { Min = p, Max = p + new XYZ(10, 10, 0) }; }
    }
    public class RevitLinkInstance : Instance
    {
        /// <summary>
        /// Always null in this stub; Revit returns the linked document while the link is loaded.
        /// </summary>
        public Document GetLinkDocument() => null;
        internal override IEnumerable<BuiltInParameter> DataBips() { yield return BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS; }
    }
    public class RevitLinkType : ElementType { }
    public class CADLinkType : ElementType { }

    public class ImageTypeOptions
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource source) { Path = path; UseRelativePath = useRelativePath; SourceType = source; }
        public string Path { get; set; } public bool UseRelativePath { get; set; } public ImageTypeSource SourceType { get; set; }
        public int PageNumber { get; set; } = 1;
    }
    public class ImageType : ElementType
    {
        internal string PathV; internal int Px = 100, Py = 100; internal double Dpi = 72;
        public string Path => PathV;
        public int WidthInPixels => Px;
        public int HeightInPixels => Py;
        public double Width => Px / Dpi / 12;
        public double Height => Py / Dpi / 12;
        public override string FamilyName => "Imagen ráster";
        public static ImageType Create(Document doc, ImageTypeOptions o)
        {
            doc.RequireTransaction();
            if (o == null || !System.IO.File.Exists(o.Path)) throw new Autodesk.Revit.Exceptions.ArgumentException("The image file does not exist: " + o?.Path);
            var t = new ImageType { PathV = o.Path, NameV = System.IO.Path.GetFileName(o.Path), CatIdV = (long)BuiltInCategory.OST_RasterImages };
            ReadSize(o.Path, t);
            return doc.AddElement(t);
        }
        static void ReadSize(string path, ImageType t)
        {
            try
            {
                var b = System.IO.File.ReadAllBytes(path);
                int U(int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
                if (b.Length > 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
                {
                    t.Px = U(16); t.Py = U(20);
                    for (int i = 8; i + 8 < b.Length;)
                    {
                        int len = U(i); string type = System.Text.Encoding.ASCII.GetString(b, i + 4, 4);
                        if (type == "pHYs" && b[i + 16] == 1) { t.Dpi = U(i + 8) * 0.0254; break; }
                        if (type == "IDAT" || type == "IEND") break;
                        i += 12 + len;
                    }
                }
                else if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
                {
                    for (int i = 2; i + 9 < b.Length;)
                    {
                        if (b[i] != 0xFF) { i++; continue; }
                        int m = b[i + 1]; int len = (b[i + 2] << 8) | b[i + 3];
                        if (m >= 0xC0 && m <= 0xC3) { t.Py = (b[i + 5] << 8) | b[i + 6]; t.Px = (b[i + 7] << 8) | b[i + 8]; break; }
                        i += 2 + len;
                    }
                }
                else if (b.Length > 26 && b[0] == 'B' && b[1] == 'M') { t.Px = BitConverter.ToInt32(b, 18); t.Py = Math.Abs(BitConverter.ToInt32(b, 22)); }
            }
            catch { }
            if (t.Dpi <= 0) t.Dpi = 72;
        }
    }
    public class ImagePlacementOptions
    {
        public ImagePlacementOptions() { }
        public ImagePlacementOptions(XYZ location, BoxPlacement placement) { Location = location; PlacementPoint = placement; }
        public XYZ Location { get; set; } = XYZ.Zero;
        public BoxPlacement PlacementPoint { get; set; } = BoxPlacement.Center;
    }
    public class ImageInstance : Element
    {
        internal double W, H; internal XYZ Corner = XYZ.Zero;
        public double Width { get => W; set { if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("Width must be positive."); Touch(); H = H * value / W; W = value; } }
        public double Height { get => H; set { if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("Height must be positive."); Touch(); W = W * value / H; H = value; } }
        /// <summary>
        /// Always true and read-only here, whereas Revit lets this property be set.
        /// </summary>
        public bool LockProportions => true;
        public XYZ GetLocation(BoxPlacement p) => p == BoxPlacement.BottomLeft ? Corner : p == BoxPlacement.TopLeft ? Corner + new XYZ(0, H, 0) : p == BoxPlacement.TopRight ? Corner + new XYZ(W, H, 0) : p == BoxPlacement.BottomRight ? Corner + new XYZ(W, 0, 0) : Corner + new XYZ(W / 2, H / 2, 0);
        public static ImageInstance Create(Document doc, View view, ElementId typeId, ImagePlacementOptions o)
        {
            var t = doc.GetElement(typeId) as ImageType ?? throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not an image type.");
            if (view == null || view is ViewSchedule || view is View3D) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot hold images.");
            o = o ?? new ImagePlacementOptions();
            var i = new ImageInstance { CatIdV = (long)BuiltInCategory.OST_RasterImages, TypeIdV = typeId, OwnerViewV = view.Id, W = t.Width, H = t.Height };
            var p = o.Location ?? XYZ.Zero;
            i.Corner = o.PlacementPoint == BoxPlacement.BottomLeft ? p : o.PlacementPoint == BoxPlacement.TopLeft ? p - new XYZ(0, i.H, 0) : o.PlacementPoint == BoxPlacement.TopRight ? p - new XYZ(i.W, i.H, 0) : o.PlacementPoint == BoxPlacement.BottomRight ? p - new XYZ(i.W, 0, 0) : p - new XYZ(i.W / 2, i.H / 2, 0);
            return doc.AddElement(i);
        }
        public override BoundingBoxXYZ get_BoundingBox(View v) => new BoundingBoxXYZ { Min = Corner, Max = Corner + new XYZ(W, H, 0) };
        internal override IEnumerable<BuiltInParameter> DataBips() { yield break; }
    }

    public class DirectShapeType : ElementType
    {
        internal List<GeometryObject> Shape = new List<GeometryObject>();
        public override string FamilyName => FamilyNameV ?? "DirectShape";
        public static DirectShapeType Create(Document doc, string name, ElementId categoryId)
        {
            if (!DirectShape.IsValidCategoryId(categoryId, doc)) throw new Autodesk.Revit.Exceptions.ArgumentException("The category is not valid for a DirectShape.");
            return doc.AddElement(new DirectShapeType { NameV = name, CatIdV = categoryId.Value });
        }
        public void SetShape(IList<GeometryObject> shape) { Touch(); Shape = shape.ToList(); }
        public void AppendShape(IList<GeometryObject> shape) { Touch(); Shape.AddRange(shape); }
        public void SetFamilyName(string n) { Touch(); FamilyNameV = n; }
    }
    public class DirectShape : Element
    {
        internal List<GeometryObject> Shape = new List<GeometryObject>(); internal Transform Xf;
        public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";
        public static bool IsValidCategoryId(ElementId id, Document doc) { var c = doc.Settings.Categories.Find(id); return c != null && c.Parent == null && c.Id.Value != (long)BuiltInCategory.OST_Levels && c.Id.Value != (long)BuiltInCategory.OST_Grids && c.Id.Value != (long)BuiltInCategory.OST_Sheets && c.Id.Value != (long)BuiltInCategory.OST_Views && c.Id.Value != (long)BuiltInCategory.OST_Materials; }
        public static DirectShape CreateElement(Document doc, ElementId categoryId)
        {
            if (!IsValidCategoryId(categoryId, doc)) throw new Autodesk.Revit.Exceptions.ArgumentException("The category is not valid for a DirectShape.");
            return doc.AddElement(new DirectShape { CatIdV = categoryId.Value });
        }
        public static DirectShape CreateElementInstance(Document doc, ElementId typeId, ElementId categoryId, string definitionId, Transform trf)
        {
            var t = doc.GetElement(typeId) as DirectShapeType ?? throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a DirectShapeType.");
            if (!IsValidCategoryId(categoryId, doc)) throw new Autodesk.Revit.Exceptions.ArgumentException("The category is not valid for a DirectShape.");
            return doc.AddElement(new DirectShape { CatIdV = categoryId.Value, TypeIdV = typeId, Xf = trf ?? Transform.Identity, ApplicationDataId = definitionId ?? "" });
        }
        public void SetShape(IList<GeometryObject> shape) { Touch(); Shape = shape.ToList(); }
        public void AppendShape(IList<GeometryObject> shape) { Touch(); Shape.AddRange(shape); }
        public void SetTypeId(ElementId id) { if (!(Doc.GetElement(id) is DirectShapeType)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a DirectShapeType."); Touch(); TypeIdV = id; }
        public void SetName(string n) => Name = n;
        internal override IEnumerable<BuiltInParameter> DataBips() => base.DataBips().Concat(new[] { BuiltInParameter.ALL_MODEL_COST, BuiltInParameter.ALL_MODEL_DESCRIPTION });
        internal override List<GeometryObject> BuildGeometry()
        {
            var items = new List<GeometryObject>(Shape);
            if (Xf != null && Doc.GetElement(TypeIdV) is DirectShapeType t && t.Shape.Count > 0) items.Add(new GeometryInstance { Symbol = new GeometryElement { Items = t.Shape }, Xf = Xf });
            return items;
        }
        internal override IEnumerable<(ElementId mat, double area, double volume)> MaterialQuantities()
        {
            foreach (var s in (BuildGeometry() ?? new List<GeometryObject>()).SelectMany(g => g is GeometryInstance gi ? gi.GetInstanceGeometry().Items : new List<GeometryObject> { g }).OfType<Solid>())
            {
                var m = s.FaceList.FirstOrDefault()?.MaterialElementId ?? ElementId.InvalidElementId;
                yield return (m, s.SurfaceArea, s.Volume);
            }
        }
    }
    public class DirectShapeLibrary
    {
        internal Dictionary<string, ElementId> Defs = new Dictionary<string, ElementId>();
        public static DirectShapeLibrary GetDirectShapeLibrary(Document doc) => doc.ShapeLibrary;
        public void AddDefinitionType(string id, ElementId typeId) => Defs[id] = typeId;
        /// <summary>
        /// Both arguments are ignored, and nothing is stored. Revit keeps the geometry as a
        /// definition under that id.
        /// </summary>
        public void AddDefinition(string id, GeometryObject g) { }
        public bool Contains(string id) => Defs.ContainsKey(id);
        public ElementId FindDefinitionType(string id) => Defs.TryGetValue(id, out var t) ? t : ElementId.InvalidElementId;
        public void Reset() => Defs.Clear();
    }

    public class BoundarySegment
    {
        internal Curve C; internal ElementId E = ElementId.InvalidElementId;
        public Curve GetCurve() => C;
        public ElementId ElementId => E;
        /// <summary>
        /// Always invalid in this stub; Revit gives the linked element's id when a boundary comes
        /// from a linked model.
        /// </summary>
        public ElementId LinkElementId => ElementId.InvalidElementId;
    }
    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
        public bool StoreFreeBoundaryFaces { get; set; }
    }
    public class SpatialElement : Element
    {
        internal List<List<XYZ>> Loops = new List<List<XYZ>>(); internal string NumberV = ""; internal double HeightV = 10;
        public string Number { get => NumberV; set { Touch(); NumberV = value; } }
        public Level Level => Doc.GetElement(LevelIdV) as Level;
        public double Area { get { double a = 0; for (int k = 0; k < Loops.Count; k++) { var l = Loops[k]; double s = 0; for (int i = 0; i < l.Count; i++) { var p = l[i]; var q = l[(i + 1) % l.Count]; s += p.X * q.Y - q.X * p.Y; } a += k == 0 ? Math.Abs(s / 2) : -Math.Abs(s / 2); } return a; } }
        public double Perimeter => Loops.Sum(l => Enumerable.Range(0, l.Count).Sum(i => l[i].DistanceTo(l[(i + 1) % l.Count])));
        /// <summary>
        /// The options are ignored. Each edge takes the first wall whose curve lies within max(0.5,
        /// wall width) of the edge midpoint. Revit computes segments from the real bounding
        /// elements.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions o)
        {
            var walls = Doc.Elements.OfType<Wall>().ToList();
            return Loops.Select(l => (IList<BoundarySegment>)Enumerable.Range(0, l.Count).Select(i =>
            {
                var c = Line.CreateBound(l[i], l[(i + 1) % l.Count]); var mid = c.Evaluate(0.5, true);
                var w = walls.FirstOrDefault(x => x.CurveV != null && x.CurveV.Distance(new XYZ(mid.X, mid.Y, x.CurveV.GetEndPoint(0).Z)) < Math.Max(0.5, x.Width));
                return new BoundarySegment { C = c, E = w?.Id ?? ElementId.InvalidElementId };
            }).ToList()).ToList();
        }
        public override BoundingBoxXYZ get_BoundingBox(View v) { var z = Level?.Elev ?? 0; var pts = Loops.SelectMany(l => l).ToList(); return pts.Count == 0 ? null : Geom.Box(pts.Select(p => new XYZ(p.X, p.Y, z)).Concat(pts.Select(p => new XYZ(p.X, p.Y, z + HeightV)))); }
        internal override Slot Slot(BuiltInParameter b)
        {
            switch (b)
            {
                case BuiltInParameter.ROOM_AREA: return new Slot(() => Area);
                case BuiltInParameter.ROOM_NUMBER: return new Slot(() => NumberV, v => NumberV = (string)v);
                case BuiltInParameter.ROOM_NAME: return new Slot(() => NameV, v => NameV = (string)v);
                case BuiltInParameter.LEVEL_PARAM: return new Slot(() => LevelIdV);
            }
            return base.Slot(b);
        }
    }
}
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement { }
}
namespace Autodesk.Revit.DB.Structure
{
    public class StructuralConnectionHandler : Element
    {
        public ICollection<ElementId> GetConnectedElementIds() => Connected.Select(x => new ElementId(x)).ToList();
        internal List<long> Connected = new List<long>();
        /// <summary>
        /// A fixed 1 ft cube around the location point stands in here; Revit sizes the box from the
        /// connection's geometry.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View v) { var p = (Loc as LocationPoint)?.Point ?? XYZ.Zero; return new BoundingBoxXYZ { Min = p - new XYZ(0.5, 0.5, 0.5), Max = p + new XYZ(0.5, 0.5, 0.5) }; }
    }
    public class StructuralConnectionHandlerType : ElementType { }
}
