// Stand-in for Revit's API (ids, vectors, categories, transactions, worksets), written from the add-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public class ElementId : IComparable<ElementId>, IEquatable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory c) { Value = (long)c; }
        public ElementId(BuiltInParameter p) { Value = (long)p; }
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);
        public bool Equals(ElementId o) => !(o is null) && o.Value == Value;
        public override bool Equals(object o) => Equals(o as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId o) => o is null ? 1 : Value.CompareTo(o.Value);
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; } public double Y { get; } public double Z { get; }
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
        public static XYZ operator *(double d, XYZ a) => a * d;
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);
        public XYZ Add(XYZ o) => this + o;
        public XYZ Subtract(XYZ o) => this - o;
        public XYZ Multiply(double d) => this * d;
        public XYZ Divide(double d) => this / d;
        public XYZ Negate() => -this;
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? new XYZ(0, 0, 0) : this / l; }
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
        public bool IsAlmostEqualTo(XYZ o, double tol) => DistanceTo(o) < tol;
        public bool IsZeroLength() => GetLength() < 1e-9;
        public double AngleTo(XYZ o) { var d = GetLength() * o.GetLength(); return d < 1e-12 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(o) / d))); }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    public class Transform
    {
        public Transform() { }
        public Transform(Transform t) { Origin = t.Origin; BasisX = t.BasisX; BasisY = t.BasisY; BasisZ = t.BasisZ; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public static Transform Identity => new Transform();
        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ p)
        {
            var t = new Transform { BasisX = Rot(XYZ.BasisX, axis, angle), BasisY = Rot(XYZ.BasisY, axis, angle), BasisZ = Rot(XYZ.BasisZ, axis, angle) };
            t.Origin = p - t.OfVector(p);
            return t;
        }
        static XYZ Rot(XYZ v, XYZ axis, double a)
        {
            var k = axis.Normalize(); double c = Math.Cos(a), s = Math.Sin(a);
            return v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
        }
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public Transform Multiply(Transform r) => new Transform { Origin = OfPoint(r.Origin), BasisX = OfVector(r.BasisX), BasisY = OfVector(r.BasisY), BasisZ = OfVector(r.BasisZ) };
        public static Transform operator *(Transform a, Transform b) => a.Multiply(b);
        /// <summary>
        /// This stub inverts by transposing the basis, which gives the true inverse only when the
        /// basis vectors are orthonormal; Revit's Inverse also inverts scaled transforms.
        /// </summary>
        public Transform Inverse
        {
            get
            {
                var t = new Transform { BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X), BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y), BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z) };
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        internal Color() { }
        public byte Red { get; set; } public byte Green { get; set; } public byte Blue { get; set; }
        public bool IsValid { get; }
        public static Color InvalidColorValue => new Color();
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() { TypeId = ""; }
        public ForgeTypeId(string id) { TypeId = id ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId o) => !(o is null) && o.TypeId == TypeId;
        public override bool Equals(object o) => Equals(o as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }
    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec.aec:number-2.0.0");
        public static ForgeTypeId Currency { get; } = new ForgeTypeId("autodesk.spec.aec:currency-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Int { get; } = new ForgeTypeId("autodesk.spec:int64-2.0.0");
        public static class String { public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0"); }
        public static class Boolean { public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0"); }
    }
    public static class GroupTypeId
    {
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("autodesk.parameter.group:geometry-1.0.0");
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.parameter.group:text-1.0.0");
        public static ForgeTypeId Constraints { get; } = new ForgeTypeId("autodesk.parameter.group:constraints-1.0.0");
    }
    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
    }
    public static class UnitUtils
    {
        /// <summary>
        /// Only meters, millimeters, square meters and cubic meters are converted here; every other
        /// unit gets factor 1 and passes through unchanged, unlike Revit, which converts units such
        /// as inches properly.
        /// </summary>
        static double Factor(ForgeTypeId u) => u == UnitTypeId.Meters ? 0.3048 : u == UnitTypeId.Millimeters ? 304.8 : u == UnitTypeId.SquareMeters ? 0.09290304 : u == UnitTypeId.CubicMeters ? 0.028316846592 : 1.0;
        public static double ConvertFromInternalUnits(double v, ForgeTypeId u) => v * Factor(u);
        public static double ConvertToInternalUnits(double v, ForgeTypeId u) => v / Factor(u);
    }

    public class APIObject : IDisposable
    {
        public virtual bool IsReadOnly => false;
        public void Dispose() { }
    }

    public class Category
    {
        internal Category(Document doc, long id, string name, Category parent = null) { Document = doc; Id = new ElementId(id); Name = name; Parent = parent; }
        internal Document Document;
        internal readonly List<Category> Subs = new List<Category>();
        internal GraphicsStyle ProjectionStyle, CutStyle;
        public ElementId Id { get; }
        public string Name { get; internal set; }
        public Category Parent { get; }
        public BuiltInCategory BuiltInCategory => Id.Value < -1 && Enum.IsDefined(typeof(BuiltInCategory), (int)Id.Value) ? (BuiltInCategory)(int)Id.Value : BuiltInCategory.INVALID;
        public CategoryNameMap SubCategories => new CategoryNameMap(Subs);
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        /// <summary>
        /// Always true in this stub, whereas in Revit whether a category accepts bound parameters
        /// depends on the category.
        /// </summary>
        public bool AllowsBoundParameters => true;
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType t) => t == GraphicsStyleType.Cut ? CutStyle : ProjectionStyle;
        public static Category GetCategory(Document doc, BuiltInCategory c) => doc.Settings.Categories.get_Item(c);
        public static Category GetCategory(Document doc, ElementId id) => doc.Settings.Categories.Find(id);
    }
    public class CategoryNameMap : IEnumerable
    {
        readonly List<Category> _items;
        internal CategoryNameMap(List<Category> items) { _items = items; }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(string name) => _items.Any(c => c.Name == name);
        public Category get_Item(string name) => _items.FirstOrDefault(c => c.Name == name);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
    public class Categories : IEnumerable
    {
        internal readonly Document Doc;
        internal readonly Dictionary<long, Category> All = new Dictionary<long, Category>();
        internal Categories(Document doc) { Doc = doc; }
        [IndexerName("ItemIdx")]
        public Category this[BuiltInCategory c] => get_Item(c);
        public Category get_Item(BuiltInCategory c) => All.TryGetValue((long)c, out var cat) ? cat : null;
        public Category get_Item(string name) => All.Values.FirstOrDefault(c => c.Name == name && c.Parent == null);
        public int Size => All.Values.Count(c => c.Parent == null);
        internal Category Find(ElementId id) => id != null && All.TryGetValue(id.Value, out var c) ? c : null;
        public Category NewSubcategory(Category parent, string name)
        {
            var sub = new Category(Doc, Doc.NextCategoryId(), name, parent);
            parent.Subs.Add(sub); All[sub.Id.Value] = sub; Doc.MakeStyles(sub);
            return sub;
        }
        public IEnumerator GetEnumerator() => All.Values.Where(c => c.Parent == null).ToList().GetEnumerator();
    }
    public class Settings
    {
        internal Settings(Document doc) { Categories = new Categories(doc); }
        public Categories Categories { get; }
    }

    public class ModelPath { internal ModelPath(string p) { Path = p; } internal string Path; public bool Empty => string.IsNullOrEmpty(Path); }
    public class FilePath : ModelPath { public FilePath(string p) : base(p) { } }
    public static class ModelPathUtils
    {
        /// <summary>
        /// A null path gives an empty string in this stub, where Revit's method rejects a null
        /// argument with an exception.
        /// </summary>
        public static string ConvertModelPathToUserVisiblePath(ModelPath p) => p?.Path ?? "";
        public static ModelPath ConvertUserVisiblePathToModelPath(string p) => new ModelPath(p);
    }

    public class Transaction : IDisposable
    {
        readonly Document _doc;
        TransactionStatus _status = TransactionStatus.Uninitialized;
        public Transaction(Document doc) : this(doc, "") { }
        public Transaction(Document doc, string name) { _doc = doc; Name = name; }
        public string Name { get; private set; }
        public void SetName(string n) => Name = n;
        public string GetName() => Name;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public TransactionStatus Start() => Start(Name);
        public TransactionStatus Start(string name)
        {
            if (_status == TransactionStatus.Started) throw new InvalidOperationException("The transaction has already been started.");
            Name = name;
            _doc.BeginTransaction(this);
            return _status = TransactionStatus.Started;
        }
        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            _doc.EndTransaction(this, true);
            return _status = TransactionStatus.Committed;
        }
        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            _doc.EndTransaction(this, false);
            return _status = TransactionStatus.RolledBack;
        }
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }
    /// <summary>
    /// Every call in this stub is a no-op that reports a fixed status, so RollBack reverts nothing
    /// and no open transaction is required, unlike Revit, where a sub-transaction needs an active
    /// transaction and rolling back undoes its changes.
    /// </summary>
    public class SubTransaction : IDisposable
    {
        public SubTransaction(Document doc) { }
        public TransactionStatus Start() => TransactionStatus.Started;
        public TransactionStatus Commit() => TransactionStatus.Committed;
        public TransactionStatus RollBack() => TransactionStatus.RolledBack;
        public void Dispose() { }
    }

    public class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static WorksetId InvalidWorksetId { get; } = new WorksetId(-1);
        public bool Equals(WorksetId o) => !(o is null) && o.IntegerValue == IntegerValue;
        public override bool Equals(object o) => Equals(o as WorksetId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }
    public class WorksetPreview
    {
        public WorksetId Id { get; internal set; }
        public string Name { get; internal set; }
        public Guid UniqueId { get; internal set; } = Guid.NewGuid();
        public bool IsDefaultWorkset { get; internal set; }
        public string Owner { get; internal set; } = "";
    }
    public class Workset : WorksetPreview
    {
        internal WorksetKind KindValue = WorksetKind.UserWorkset;
        public WorksetKind Kind => KindValue;
        /// <summary>
        /// IsOpen and IsEditable are always true in this stub, while in Revit they reflect whether
        /// the workset is open and who owns it.
        /// </summary>
        public bool IsOpen => true;
        public bool IsEditable => true;
        public bool IsVisibleByDefault { get; internal set; } = true;
        public static Workset Create(Document doc, string name)
        {
            doc.RequireTransaction();
            if (!doc.IsWorkshared) throw new InvalidOperationException("The document is not workshared.");
            if (!WorksetTable.IsWorksetNameUnique(doc, name)) throw new ArgumentException("The workset name is not unique.");
            var w = new Workset { Id = new WorksetId(doc.Worksets.Count == 0 ? 1 : doc.Worksets.Max(x => x.Id.IntegerValue) + 1), Name = name };
            doc.Worksets.Add(w);
            return w;
        }
    }
    public class WorksetTable
    {
        readonly Document _doc;
        internal WorksetTable(Document doc) { _doc = doc; }
        public Workset GetWorkset(WorksetId id) => _doc.Worksets.FirstOrDefault(w => w.Id == id);
        public Workset GetWorkset(Guid id) => _doc.Worksets.FirstOrDefault(w => w.UniqueId == id);
        public WorksetId GetActiveWorksetId() => _doc.ActiveWorksetId ?? WorksetId.InvalidWorksetId;
        public void SetActiveWorksetId(WorksetId id) => _doc.ActiveWorksetId = id;
        public static bool IsWorksetNameUnique(Document doc, string name) => !doc.Worksets.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
        public static void RenameWorkset(Document doc, WorksetId id, string name) { doc.RequireTransaction(); var w = doc.Worksets.First(x => x.Id == id); w.Name = name; }
    }
    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        readonly Document _doc; WorksetKind? _kind;
        public FilteredWorksetCollector(Document doc) { _doc = doc; }
        public FilteredWorksetCollector OfKind(WorksetKind k) { _kind = k; return this; }
        public IList<Workset> ToWorksets() => this.ToList();
        public IList<WorksetId> ToWorksetIds() => this.Select(w => w.Id).ToList();
        public WorksetId FirstWorksetId() => this.FirstOrDefault()?.Id ?? WorksetId.InvalidWorksetId;
        public IEnumerator<Workset> GetEnumerator() => _doc.Worksets.Where(w => _kind == null || w.Kind == _kind).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class WorksetDefaultVisibilitySettings : Element
    {
        internal Dictionary<int, bool> Visible = new Dictionary<int, bool>();
        public static WorksetDefaultVisibilitySettings GetWorksetDefaultVisibilitySettings(Document doc) => doc.WorksetVisibility;
        public void SetWorksetVisibility(WorksetId id, bool visible)
        {
            Touch();
            Visible[id.IntegerValue] = visible;
            var w = Document.Worksets.FirstOrDefault(x => x.Id == id); if (w != null) w.IsVisibleByDefault = visible;
        }
        public bool IsWorksetVisible(WorksetId id) => !Visible.TryGetValue(id.IntegerValue, out var v) || v;
    }
}
