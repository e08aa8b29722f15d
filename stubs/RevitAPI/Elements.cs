// Stand-in for Revit's API (Element, parameters, locations), written from the add-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Autodesk.Revit.DB
{
    public class Location : APIObject, IStateCopy
    {
        internal Element Owner;
        object IStateCopy.CopyState() => MemberwiseClone();
        public virtual bool Move(XYZ v) => false;
        public virtual bool Rotate(Line axis, double angle) => false;
    }
    public class LocationPoint : Location
    {
        XYZ _p = XYZ.Zero; double _rot;
        public XYZ Point { get => _p; set { Owner?.Touch(); _p = value; } }
        public double Rotation { get => _rot; internal set => _rot = value; }
        public override bool Move(XYZ v) { Point = _p + v; return true; }
        public override bool Rotate(Line axis, double angle)
        {
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            Owner?.Touch(); _p = t.OfPoint(_p); _rot += angle * Math.Sign(axis.Direction.Z == 0 ? 1 : axis.Direction.Z);
            return true;
        }
    }
    public class LocationCurve : Location
    {
        Curve _c;
        public Curve Curve { get => _c; set { Owner?.Touch(); _c = value; } }
        public override bool Move(XYZ v) { Curve = _c.CreateTransformed(Transform.CreateTranslation(v)); return true; }
        public override bool Rotate(Line axis, double angle) { Curve = _c.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin)); return true; }
    }

    // Immutable parameter value held in an element's data store.
    internal sealed class PVal
    {
        public readonly object V; public readonly StorageType St; public readonly ForgeTypeId Spec;
        public PVal(object v, StorageType st, ForgeTypeId spec) { V = v; St = st; Spec = spec; }
        public static PVal Of(object v)
        {
            switch (v)
            {
                case null: return new PVal(null, StorageType.String, SpecTypeId.String.Text);
                case string s: return new PVal(s, StorageType.String, SpecTypeId.String.Text);
                case ElementId id: return new PVal(id, StorageType.ElementId, new ForgeTypeId());
                case int i: return new PVal(i, StorageType.Integer, SpecTypeId.Int);
                case long l: return new PVal((int)l, StorageType.Integer, SpecTypeId.Int);
                case bool b: return new PVal(b ? 1 : 0, StorageType.Integer, SpecTypeId.Boolean.YesNo);
                default: return new PVal(Convert.ToDouble(v, CultureInfo.InvariantCulture), StorageType.Double, SpecTypeId.Number);
            }
        }
    }

    internal sealed class BipInfo { public string[] Names; public StorageType St; public ForgeTypeId Spec; public BuiltInParameter Key; }
    internal static class Bips
    {
        internal static readonly Dictionary<BuiltInParameter, BipInfo> T = new Dictionary<BuiltInParameter, BipInfo>();
        static void A(BuiltInParameter b, StorageType st, ForgeTypeId spec, BuiltInParameter? key, params string[] names) => T[b] = new BipInfo { Names = names, St = st, Spec = spec, Key = key ?? b };
        static Bips()
        {
            var S = StorageType.String; var D = StorageType.Double; var E = StorageType.ElementId; var I = StorageType.Integer;
            var txt = SpecTypeId.String.Text; var len = SpecTypeId.Length; var none = new ForgeTypeId();
            A(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, S, txt, null, "Comments", "Comentarios");
            A(BuiltInParameter.ALL_MODEL_MARK, S, txt, null, "Mark", "Marca");
            A(BuiltInParameter.DOOR_NUMBER, S, txt, BuiltInParameter.ALL_MODEL_MARK);
            A(BuiltInParameter.ALL_MODEL_DESCRIPTION, S, txt, null, "Description", "Descripción");
            A(BuiltInParameter.ALL_MODEL_MANUFACTURER, S, txt, null, "Manufacturer", "Fabricante");
            A(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, S, txt, null, "Type Comments", "Comentarios de tipo");
            A(BuiltInParameter.WINDOW_TYPE_ID, S, txt, null, "Type Mark", "Marca de tipo");
            A(BuiltInParameter.UNIFORMAT_CODE, S, txt, null, "Assembly Code", "Código de montaje");
            A(BuiltInParameter.KEYNOTE_PARAM, S, txt, null, "Keynote", "Nota clave");
            A(BuiltInParameter.ALL_MODEL_COST, D, SpecTypeId.Currency, null, "Cost", "Coste");
            A(BuiltInParameter.MATERIAL_COST, D, SpecTypeId.Currency, BuiltInParameter.ALL_MODEL_COST);
            A(BuiltInParameter.PROPERTY_SET_COST, D, SpecTypeId.Currency, BuiltInParameter.ALL_MODEL_COST);
            A(BuiltInParameter.ELEM_PARTITION_PARAM, I, SpecTypeId.Int, null, "Workset", "Subproyecto");
            A(BuiltInParameter.ELEM_TYPE_PARAM, E, none, null, "Type", "Tipo");
            A(BuiltInParameter.ELEM_FAMILY_PARAM, E, none, null, "Family", "Familia");
            A(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, E, none, null, "Family and Type", "Familia y tipo");
            A(BuiltInParameter.LEVEL_PARAM, E, none, null, "Level", "Nivel");
            A(BuiltInParameter.FAMILY_LEVEL_PARAM, E, none, null, "Level", "Nivel");
            A(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, E, none, null, "Base Level", "Nivel base");
            A(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, E, none, null, "Top Level", "Nivel superior");
            A(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, E, none, null, "Reference Level", "Nivel de referencia");
            A(BuiltInParameter.SCHEDULE_LEVEL_PARAM, E, none, null, "Schedule Level", "Nivel de planificación");
            A(BuiltInParameter.WALL_BASE_CONSTRAINT, E, none, null, "Base Constraint", "Restricción de base");
            A(BuiltInParameter.WALL_USER_HEIGHT_PARAM, D, len, null, "Unconnected Height", "Altura desconectada");
            A(BuiltInParameter.CURVE_ELEM_LENGTH, D, len, null, "Length", "Longitud");
            A(BuiltInParameter.HOST_AREA_COMPUTED, D, SpecTypeId.Area, null, "Area", "Área");
            A(BuiltInParameter.HOST_VOLUME_COMPUTED, D, SpecTypeId.Volume, null, "Volume", "Volumen");
            A(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, E, none, null, "Structural Material", "Material estructural");
            A(BuiltInParameter.MATERIAL_ID_PARAM, E, none, null, "Material", "Material");
            A(BuiltInParameter.LEVEL_ELEV, D, len, null, "Elevation", "Elevación");
            A(BuiltInParameter.SHEET_NUMBER, S, txt, null, "Sheet Number", "Número de plano");
            A(BuiltInParameter.ALL_MODEL_SHEET_NUMBER, S, txt, BuiltInParameter.SHEET_NUMBER);
            A(BuiltInParameter.SHEET_NAME, S, txt, null, "Sheet Name", "Nombre de plano");
            A(BuiltInParameter.SHEET_DESCRIPTION, S, txt, null, "Sheet Description", "Descripción de plano");
            A(BuiltInParameter.SHEET_SUBGROUP, S, txt, null, "Sheet Subgroup", "Subgrupo de plano");
            A(BuiltInParameter.ROOM_NAME, S, txt, null, "Name", "Nombre");
            A(BuiltInParameter.ROOM_NUMBER, S, txt, null, "Number", "Número");
            A(BuiltInParameter.ROOM_AREA, D, SpecTypeId.Area, null, "Area", "Área");
            A(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, D, len, null, "Diameter", "Diámetro");
            A(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, D, len, null, "Diameter", "Diámetro");
            A(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, D, len, null, "Diameter(Trade Size)", "Diámetro (tamaño comercial)");
            A(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, D, len, null, "Width", "Anchura");
            A(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, D, len, null, "Height", "Altura");
            A(BuiltInParameter.RBS_CALCULATED_SIZE, S, txt, null, "Size", "Tamaño");
            A(BuiltInParameter.RBS_ELEC_PANEL_NAME, S, txt, null, "Panel Name", "Nombre de panel");
            A(BuiltInParameter.MATERIAL_NAME, S, txt, null);
            A(BuiltInParameter.MATERIAL_AREA, D, SpecTypeId.Area, null);
            A(BuiltInParameter.MATERIAL_VOLUME, D, SpecTypeId.Volume, null);
            A(BuiltInParameter.LAYER_WIDTH, D, len, null);
        }
        internal static BipInfo Info(BuiltInParameter b) => T.TryGetValue(b, out var i) ? i : null;
        internal static bool TryParse(string key, out BuiltInParameter b) => Enum.TryParse(key, out b) && T.ContainsKey(b);
        internal static string Format(double v, ForgeTypeId spec)
        {
            var ci = CultureInfo.InvariantCulture;
            // Values are always shown as millimetres, square metres, cubic metres or degrees in
            // invariant culture, unlike Revit, which follows the document's unit settings and
            // number format.
            if (spec == SpecTypeId.Length) return Math.Round(v * 304.8).ToString("0", ci) + " mm";
            if (spec == SpecTypeId.Area) return (v * 0.09290304).ToString("0.00", ci) + " m²";
            if (spec == SpecTypeId.Volume) return (v * 0.028316846592).ToString("0.00", ci) + " m³";
            if (spec == SpecTypeId.Currency) return v.ToString("0.00", ci);
            if (spec == SpecTypeId.Angle) return (v * 180 / Math.PI).ToString("0.00", ci) + "°";
            return v.ToString("0.###", ci);
        }
    }

    internal sealed class Slot
    {
        public Func<object> Get; public Action<object> Set;
        public Slot(Func<object> g, Action<object> s = null) { Get = g; Set = s; }
    }

    public class Definition
    {
        public string Name { get; internal set; }
        internal ForgeTypeId Spec = SpecTypeId.String.Text;
        internal ForgeTypeId Group = new ForgeTypeId();
        public ForgeTypeId GetDataType() => Spec;
        public ForgeTypeId GetGroupTypeId() => Group;
        internal StorageType Storage => Spec == SpecTypeId.String.Text ? StorageType.String : Spec == SpecTypeId.Int || Spec == SpecTypeId.Boolean.YesNo ? StorageType.Integer : StorageType.Double;
    }
    public class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; internal set; } = BuiltInParameter.INVALID;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public bool Visible => true;
    }

    public class Parameter : APIObject
    {
        internal Element Elem; internal Definition Def; internal StorageType St; internal ForgeTypeId Spec; internal Slot S; internal Guid? Guid_;
        public Definition Definition => Def;
        public Element Element => Elem;
        public StorageType StorageType => St;
        public override bool IsReadOnly => S.Set == null;
        public bool UserModifiable => S.Set != null;
        public bool IsShared => Guid_.HasValue;
        public Guid GUID => Guid_ ?? throw new InvalidOperationException("The parameter is not a shared parameter.");
        public ElementId Id => (Def as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
        object Raw => S.Get();
        public bool HasValue { get { var v = Raw; return v != null; } }
        public string AsString() => St == StorageType.String ? Raw as string : null;
        public double AsDouble() => St == StorageType.Double && Raw != null ? Convert.ToDouble(Raw, CultureInfo.InvariantCulture) : 0.0;
        public int AsInteger() => St == StorageType.Integer && Raw != null ? Convert.ToInt32(Raw, CultureInfo.InvariantCulture) : 0;
        public ElementId AsElementId() => St == StorageType.ElementId ? (Raw as ElementId ?? ElementId.InvalidElementId) : ElementId.InvalidElementId;
        public string AsValueString()
        {
            var v = Raw;
            switch (St)
            {
                case StorageType.String: return v as string;
                case StorageType.Double: return v == null ? null : Bips.Format(Convert.ToDouble(v, CultureInfo.InvariantCulture), Spec);
                case StorageType.Integer:
                    if (v == null) return null;
                    if ((Def as InternalDefinition)?.BuiltInParameter == BuiltInParameter.ELEM_PARTITION_PARAM) return Elem.Doc.Worksets.FirstOrDefault(w => w.Id.IntegerValue == Convert.ToInt32(v))?.Name ?? v.ToString();
                    // The Yes/No text and the "<ninguno>" placeholder below are fixed Spanish
                    // strings in this stub, unlike Revit, which follows the interface language.
                    if (Spec == SpecTypeId.Boolean.YesNo) return Convert.ToInt32(v) != 0 ? "Sí" : "No";
                    return Convert.ToString(v, CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var id = v as ElementId; if (id == null || id == ElementId.InvalidElementId) return v == null ? null : "<ninguno>";
                    var e = Elem.Doc.GetElement(id);
                    if ((Def as InternalDefinition)?.BuiltInParameter == BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM && e is ElementType et) return et.FamilyName + ": " + et.Name;
                    return e?.Name ?? id.ToString();
            }
            return null;
        }
        /// <summary>
        /// The format options are ignored here, unlike Revit, which applies them to the formatted
        /// text.
        /// </summary>
        public string AsValueString(FormatOptions o) => AsValueString();
        bool Put(object v)
        {
            if (S.Set == null) return false;
            Elem.Touch();
            S.Set(v);
            return true;
        }
        public bool Set(string v) => St == StorageType.String && Put(v);
        public bool Set(double v) => St == StorageType.Double && Put(v);
        public bool Set(int v) => St == StorageType.Integer ? Put(v) : St == StorageType.Double && Put((double)v);
        public bool Set(ElementId v) => St == StorageType.ElementId && Put(v);
        /// <summary>
        /// Only Double parameters accept text here, and only the first space-separated token is
        /// read. A length is always read as millimetres, so "250 mm" is stored as 250 / 304.8 ≈
        /// 0.82 feet. Revit instead parses unit symbols and follows the document's units.
        /// </summary>
        public bool SetValueString(string s) => St == StorageType.Double && double.TryParse(s.Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && Put(Spec == SpecTypeId.Length ? d / 304.8 : d);
        public bool ClearValue() => Put(null);
    }
    /// <summary>
    /// Empty in this stub, unlike Revit, whose FormatOptions carry unit, rounding and symbol
    /// settings.
    /// </summary>
    public class FormatOptions { }

    public class ParameterSet : IEnumerable
    {
        internal List<Parameter> Items = new List<Parameter>();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public bool Contains(Parameter p) => Items.Contains(p);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
        public ParameterSetIterator ForwardIterator() => new ParameterSetIterator(Items);
    }
    public class ParameterSetIterator
    {
        readonly List<Parameter> _l; int _i = -1;
        internal ParameterSetIterator(List<Parameter> l) { _l = l; }
        public bool MoveNext() => ++_i < _l.Count;
        public object Current => _l[_i];
        public void Reset() => _i = -1;
    }

    // Field-by-field copies of an element's state, for Transaction.RollBack.
    internal interface IStateCopy { object CopyState(); }
    internal static class StateCopy
    {
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return f;
        }
        internal static object CopyValue(object v)
        {
            if (v == null) return null;
            if (v is IStateCopy s) return s.CopyState();
            var t = v.GetType();
            if (!t.IsGenericType) return v;
            var g = t.GetGenericTypeDefinition();
            if (g == typeof(List<>)) { var l = (IList)Activator.CreateInstance(t); foreach (var x in (IList)v) l.Add(CopyValue(x)); return l; }
            if (g == typeof(Dictionary<,>)) { var d = (IDictionary)Activator.CreateInstance(t); foreach (DictionaryEntry x in (IDictionary)v) d[x.Key] = CopyValue(x.Value); return d; }
            if (g == typeof(HashSet<>) || g == typeof(SortedSet<>)) { var h = Activator.CreateInstance(t); t.GetMethod("UnionWith").Invoke(h, new[] { v }); return h; }
            return v;
        }
        internal static void CopyFields(object from, object to, bool deep)
        {
            foreach (var f in Fields(from.GetType())) f.SetValue(to, deep ? CopyValue(f.GetValue(from)) : f.GetValue(from));
        }
    }
}
