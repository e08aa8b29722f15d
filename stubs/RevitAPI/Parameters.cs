// Stand-in for Revit's API (shared parameter files, bindings, family documents and their file round trip), written from the add-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId type) { Name = name; Type = type; }
        public string Name { get; set; } public ForgeTypeId Type { get; set; }
        public Guid? GUID { get; set; }
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public string Description { get; set; } = "";
        public bool HideWhenNoValue { get; set; }
    }
    public class ExternalDefinition : Definition
    {
        public Guid GUID { get; internal set; }
        public DefinitionGroup OwnerGroup { get; internal set; }
        public bool Visible { get; internal set; } = true;
        public string Description { get; internal set; } = "";
        public bool UserModifiable { get; internal set; } = true;
    }
    public class DefinitionFile
    {
        internal string Path; internal List<DefinitionGroup> GroupList = new List<DefinitionGroup>();
        public string Filename => Path;
        public DefinitionGroups Groups => new DefinitionGroups(this);
        static string SpecCode(ForgeTypeId s) => s == SpecTypeId.Length ? "LENGTH" : s == SpecTypeId.Area ? "AREA" : s == SpecTypeId.Volume ? "VOLUME" : s == SpecTypeId.Number ? "NUMBER" : s == SpecTypeId.Int ? "INTEGER" : s == SpecTypeId.Boolean.YesNo ? "YESNO" : s == SpecTypeId.Currency ? "CURRENCY" : s == SpecTypeId.Angle ? "ANGLE" : s == SpecTypeId.String.Text ? "TEXT" : s.TypeId;
        static ForgeTypeId Spec(string c) => c switch { "LENGTH" => SpecTypeId.Length, "AREA" => SpecTypeId.Area, "VOLUME" => SpecTypeId.Volume, "NUMBER" => SpecTypeId.Number, "INTEGER" => SpecTypeId.Int, "YESNO" => SpecTypeId.Boolean.YesNo, "CURRENCY" => SpecTypeId.Currency, "ANGLE" => SpecTypeId.Angle, "TEXT" => SpecTypeId.String.Text, _ => new ForgeTypeId(c) };
        internal static DefinitionFile Read(string path)
        {
            var f = new DefinitionFile { Path = path }; var byId = new Dictionary<string, DefinitionGroup>();
            foreach (var raw in File.ReadAllLines(path))
            {
                var p = raw.Split('\t');
                if (p[0] == "GROUP" && p.Length >= 3) { var g = new DefinitionGroup { File = f, Name = p[2], Id = int.Parse(p[1], CultureInfo.InvariantCulture) }; f.GroupList.Add(g); byId[p[1]] = g; }
                else if (p[0] == "PARAM" && p.Length >= 6)
                {
                    if (!Guid.TryParse(p[1], out var guid) || !byId.TryGetValue(p[5], out var g)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The shared parameter file is not valid: " + raw);
                    g.Defs.Add(new ExternalDefinition { GUID = guid, Name = p[2], Spec = Spec(p[3]), OwnerGroup = g, Visible = p.Length <= 6 || p[6] != "0", Description = p.Length > 7 ? p[7] : "", UserModifiable = p.Length <= 8 || p[8] != "0" });
                }
            }
            return f;
        }
        internal void Write()
        {
            var w = new List<string> { "# This is a Revit shared parameter file.", "# Do not edit manually.", "*META\tVERSION\tMINVERSION", "META\t2\t1", "*GROUP\tID\tNAME" };
            w.AddRange(GroupList.Select(g => "GROUP\t" + g.Id + "\t" + g.Name));
            w.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
            foreach (var g in GroupList) foreach (var d in g.Defs.Cast<ExternalDefinition>()) w.Add(string.Join("\t", "PARAM", d.GUID.ToString(), d.Name, SpecCode(d.Spec), "", g.Id.ToString(), d.Visible ? "1" : "0", d.Description, d.UserModifiable ? "1" : "0", "0"));
            File.WriteAllLines(Path, w);
        }
    }
    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        readonly DefinitionFile _f;
        internal DefinitionGroups(DefinitionFile f) { _f = f; }
        public DefinitionGroup this[string name] => _f.GroupList.FirstOrDefault(g => g.Name == name);
        public int Size => _f.GroupList.Count;
        public bool IsEmpty => _f.GroupList.Count == 0;
        public DefinitionGroup Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || this[name] != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The group name is empty or already in use.");
            var g = new DefinitionGroup { File = _f, Name = name, Id = _f.GroupList.Count == 0 ? 1 : _f.GroupList.Max(x => x.Id) + 1 };
            _f.GroupList.Add(g); _f.Write();
            return g;
        }
        public IEnumerator<DefinitionGroup> GetEnumerator() => _f.GroupList.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class DefinitionGroup
    {
        internal DefinitionFile File; internal int Id; internal List<Definition> Defs = new List<Definition>();
        public string Name { get; internal set; }
        public Definitions Definitions => new Definitions(this);
    }
    public class Definitions : IEnumerable<Definition>
    {
        readonly DefinitionGroup _g;
        internal Definitions(DefinitionGroup g) { _g = g; }
        public Definition this[string name] => _g.Defs.FirstOrDefault(d => d.Name == name);
        public int Size => _g.Defs.Count;
        public bool IsEmpty => _g.Defs.Count == 0;
        public bool Contains(Definition d) => _g.Defs.Contains(d);
        public Definition Create(ExternalDefinitionCreationOptions o)
        {
            if (o == null || string.IsNullOrWhiteSpace(o.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The definition name is empty.");
            if (_g.File.GroupList.SelectMany(g => g.Defs).Any(d => d.Name == o.Name && _g.Defs.Contains(d))) throw new Autodesk.Revit.Exceptions.ArgumentException("The definition name is already in use in this group.");
            var d = new ExternalDefinition { Name = o.Name, Spec = o.Type ?? SpecTypeId.String.Text, GUID = o.GUID ?? Guid.NewGuid(), OwnerGroup = _g, Visible = o.Visible, Description = o.Description ?? "", UserModifiable = o.UserModifiable };
            _g.Defs.Add(d); _g.File.Write();
            return d;
        }
        public IEnumerator<Definition> GetEnumerator() => _g.Defs.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : IEnumerable
    {
        internal List<Category> Items = new List<Category>();
        public bool Insert(Category c) { if (c == null || Items.Any(x => x.Id == c.Id)) return false; Items.Add(c); return true; }
        public bool Erase(Category c) => Items.RemoveAll(x => x.Id == c.Id) > 0;
        public bool Contains(Category c) => Items.Any(x => x.Id == c.Id);
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public void Clear() => Items.Clear();
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
    public class Binding : APIObject { }
    public class ElementBinding : Binding
    {
        internal CategorySet Cats = new CategorySet();
        public CategorySet Categories { get => Cats; set => Cats = value; }
    }
    public class InstanceBinding : ElementBinding { public InstanceBinding() { } public InstanceBinding(CategorySet s) { Cats = s; } }
    public class TypeBinding : ElementBinding { public TypeBinding() { } public TypeBinding(CategorySet s) { Cats = s; } }

    public class BindingMap : IEnumerable
    {
        internal sealed class Entry { public Definition Def; public Binding Binding; public ForgeTypeId Group; public ElementId ElemId; }
        readonly Document _doc; internal List<Entry> Entries = new List<Entry>();
        internal BindingMap(Document doc) { _doc = doc; }
        public int Size => Entries.Count;
        public bool IsEmpty => Entries.Count == 0;
        Entry Find(Definition d) => Entries.FirstOrDefault(e => ReferenceEquals(e.Def, d) || (d is ExternalDefinition x && e.Def is ExternalDefinition y && x.GUID == y.GUID) || (!(d is ExternalDefinition) && e.Def.Name == d.Name));
        public bool Contains(Definition d) => d != null && Find(d) != null;
        public Binding get_Item(Definition d) => Find(d)?.Binding;
        [System.Runtime.CompilerServices.IndexerName("ItemIdx")] public Binding this[Definition d] => get_Item(d);
        public bool Insert(Definition d, Binding b) => Insert(d, b, GroupTypeId.Data);
        public bool Insert(Definition d, Binding b, ForgeTypeId group)
        {
            _doc.RequireTransaction();
            if (d == null || !(b is ElementBinding eb) || eb.Categories.IsEmpty) throw new Autodesk.Revit.Exceptions.ArgumentException("The definition or binding is not valid.");
            if (Find(d) != null) return false;
            if (_doc.Elements.OfType<ParameterElement>().Any(p => p.NameV == d.Name && !(p is SharedParameterElement s && d is ExternalDefinition x && s.G == x.GUID))) throw new Autodesk.Revit.Exceptions.ArgumentException("A parameter named \"" + d.Name + "\" already exists.");
            ParameterElement pe = d is ExternalDefinition ed
                ? (ParameterElement)(SharedParameterElement.Lookup(_doc, ed.GUID) ?? _doc.AddElement(new SharedParameterElement { NameV = d.Name, G = ed.GUID, SpecV = d.Spec }))
                : _doc.AddElement(new ParameterElement { NameV = d.Name, SpecV = d.Spec });
            Entries = Entries.Concat(new[] { new Entry { Def = d, Binding = b, Group = group, ElemId = pe.Id } }).ToList();
            return true;
        }
        public bool ReInsert(Definition d, Binding b) => ReInsert(d, b, GroupTypeId.Data);
        public bool ReInsert(Definition d, Binding b, ForgeTypeId group)
        {
            _doc.RequireTransaction();
            var e = Find(d); if (e == null) return Insert(d, b, group);
            Entries = Entries.Select(x => x == e ? new Entry { Def = x.Def, Binding = b, Group = group, ElemId = x.ElemId } : x).ToList();
            return true;
        }
        public bool Remove(Definition d) { _doc.RequireTransaction(); var e = Find(d); if (e == null) return false; Entries = Entries.Where(x => x != e).ToList(); return true; }
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Entries.ToList());
        public IEnumerator GetEnumerator() => Entries.Select(e => e.Binding).ToList().GetEnumerator();
    }
    public class DefinitionBindingMapIterator
    {
        readonly List<BindingMap.Entry> _l; int _i = -1;
        internal DefinitionBindingMapIterator(List<BindingMap.Entry> l) { _l = l; }
        public bool MoveNext() => ++_i < _l.Count;
        public void Reset() => _i = -1;
        public Definition Key => _l[_i].Def;
        public object Current => _l[_i].Binding;
    }

    // ---- family documents ----
    public class FamilyParameter
    {
        internal Definition Def; internal bool Inst;
        public Definition Definition => Def;
        public bool IsInstance => Inst;
        public bool IsShared => false;
        public StorageType StorageType => Def.Storage;
        public ForgeTypeId GetDataType() => Def.Spec;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    }
    public class FamilyType
    {
        internal Dictionary<string, object> Values = new Dictionary<string, object>();
        public string Name { get; internal set; }
        public bool HasValue(FamilyParameter p) => Values.ContainsKey(p.Def.Name);
        public double? AsDouble(FamilyParameter p) => Values.TryGetValue(p.Def.Name, out var v) && v is double d ? d : (double?)null;
        public int? AsInteger(FamilyParameter p) => Values.TryGetValue(p.Def.Name, out var v) && v is int i ? i : (int?)null;
        public string AsString(FamilyParameter p) => Values.TryGetValue(p.Def.Name, out var v) ? v as string : null;
        public ElementId AsElementId(FamilyParameter p) => Values.TryGetValue(p.Def.Name, out var v) ? v as ElementId : null;
        public string AsValueString(FamilyParameter p) => Values.TryGetValue(p.Def.Name, out var v) ? (v is double d ? Bips.Format(d, p.Def.Spec) : Convert.ToString(v, CultureInfo.InvariantCulture)) : null;
    }
    public class FamilyTypeSet : IEnumerable
    {
        internal List<FamilyType> Items;
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
    public class FamilyParameterSet : IEnumerable
    {
        internal List<FamilyParameter> Items;
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
    public class FamilyManager
    {
        readonly Document _doc; internal List<FamilyParameter> Params = new List<FamilyParameter>(); internal List<FamilyType> TypeList = new List<FamilyType>(); internal FamilyType Current;
        internal FamilyManager(Document doc) { _doc = doc; }
        public FamilyParameterSet Parameters => new FamilyParameterSet { Items = Params.ToList() };
        public IList<FamilyParameter> GetParameters() => Params.ToList();
        public FamilyTypeSet Types => new FamilyTypeSet { Items = TypeList.ToList() };
        public FamilyType CurrentType { get => Current; set { _doc.RequireTransaction(); Current = TypeList.Contains(value) ? value : throw new Autodesk.Revit.Exceptions.ArgumentException("The type does not belong to this family."); } }
        public FamilyParameter get_Parameter(string name) => Params.FirstOrDefault(p => p.Def.Name == name);
        public FamilyParameter AddParameter(string name, ForgeTypeId group, ForgeTypeId spec, bool isInstance)
        {
            _doc.RequireTransaction();
            if (string.IsNullOrWhiteSpace(name) || Params.Any(p => p.Def.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter name \"" + name + "\" is empty or already in use.");
            var p = new FamilyParameter { Def = new InternalDefinition { Name = name, Spec = spec ?? SpecTypeId.String.Text, Group = group ?? new ForgeTypeId() }, Inst = isInstance, Id = new ElementId(-2000000L - Params.Count) };
            Params.Add(p); return p;
        }
        public FamilyType NewType(string name)
        {
            _doc.RequireTransaction();
            if (string.IsNullOrWhiteSpace(name) || TypeList.Any(t => t.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type name \"" + name + "\" is empty or already in use.");
            var t = new FamilyType { Name = name, Values = Current == null ? new Dictionary<string, object>() : new Dictionary<string, object>(Current.Values) };
            TypeList.Add(t); Current = t; return t;
        }
        public void RenameCurrentType(string name) { _doc.RequireTransaction(); if (Current == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is no current type."); Current.Name = name; }
        void Put(FamilyParameter p, object v)
        {
            _doc.RequireTransaction();
            if (Current == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is no current type.");
            if (p == null || !Params.Contains(p)) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter does not belong to this family.");
            Current.Values[p.Def.Name] = v;
        }
        public void Set(FamilyParameter p, double v) { if (p.StorageType != StorageType.Double) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter does not hold a double."); Put(p, v); }
        public void Set(FamilyParameter p, int v) { if (p.StorageType == StorageType.Double) Put(p, (double)v); else if (p.StorageType == StorageType.Integer) Put(p, v); else throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter does not hold an integer."); }
        public void Set(FamilyParameter p, string v) { if (p.StorageType != StorageType.String) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter does not hold text."); Put(p, v); }
        public void Set(FamilyParameter p, ElementId v) => Put(p, v);
        public void SetFormula(FamilyParameter p, string formula) => _doc.RequireTransaction();
    }

    // Family files (.rfa) in a plain JSON format of this stand-in: {format, name, category, placement, keynote, parameters[], types[], curves[]}.
    internal static class FamilyFile
    {
        const string Format = "revit-standin-family/1";
        internal static void Write(Document fam, string path)
        {
            var fm = fam.FamilyManagerV; var f = fam.OwnerFamilyV;
            var o = new JObject
            {
                ["format"] = Format,
                ["name"] = Path.GetFileNameWithoutExtension(path),
                ["category"] = f?.CatIdV ?? (long)BuiltInCategory.OST_GenericModel,
                ["placement"] = (f?.PlacementV ?? FamilyPlacementType.OneLevelBased).ToString(),
                ["keynote"] = f?.Data.TryGetValue("KEYNOTE_PARAM", out var k) == true ? k.V as string : null,
                ["parameters"] = new JArray(fm.Params.Select(p => new JObject { ["name"] = p.Def.Name, ["spec"] = p.Def.Spec.TypeId, ["instance"] = p.Inst })),
                ["types"] = new JArray(fm.TypeList.Select(t => new JObject { ["name"] = t.Name, ["values"] = new JObject(t.Values.Where(v => !(v.Value is ElementId)).Select(v => new JProperty(v.Key, JToken.FromObject(v.Value)))) })),
                ["curves"] = new JArray(fam.Elements.OfType<CurveElement>().Select(c => new JArray(new[] { c.GeometryCurve.GetEndPoint(0), c.GeometryCurve.GetEndPoint(1) }.SelectMany(p => new[] { p.X, p.Y, p.Z })))),
            };
            File.WriteAllText(path, o.ToString());
        }
        internal static bool Load(Document doc, string path, IFamilyLoadOptions opts, out Family family)
        {
            family = null;
            JObject o;
            try { o = JObject.Parse(File.ReadAllText(path)); } catch (Exception ex) { throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family file cannot be read: " + ex.Message); }
            var name = Path.GetFileNameWithoutExtension(path);
            long cat = o.Value<long?>("category") ?? (long)BuiltInCategory.OST_GenericModel;
            Enum.TryParse<FamilyPlacementType>(o.Value<string>("placement") ?? "OneLevelBased", out var placement);
            var existing = doc.Elements.OfType<Family>().FirstOrDefault(f => f.NameV == name);
            bool overwrite = false;
            if (existing != null)
            {
                family = existing;
                bool inUse = doc.Elements.OfType<FamilyInstance>().Any(i => i.Symbol?.HostV.Value == existing.IdV);
                if (opts == null || !opts.OnFamilyFound(inUse, out overwrite)) return false;
            }
            var fam = existing ?? doc.AddElement(new Family { NameV = name, CatIdV = cat, PlacementV = placement });
            if (o["keynote"]?.Type == JTokenType.String) fam.Data["KEYNOTE_PARAM"] = new PVal((string)o["keynote"], StorageType.String, SpecTypeId.String.Text);
            var specs = (o["parameters"] as JArray ?? new JArray()).ToDictionary(p => (string)p["name"], p => new ForgeTypeId((string)p["spec"]));
            var types = (o["types"] as JArray ?? new JArray()).Select(t => ((string)t["name"], t["values"] as JObject ?? new JObject())).ToList();
            if (types.Count == 0) types.Add((name, new JObject()));
            foreach (var (tn, vals) in types)
            {
                var sym = doc.Elements.OfType<FamilySymbol>().FirstOrDefault(s => s.HostV.Value == fam.IdV && s.NameV == tn);
                bool fresh = sym == null;
                if (fresh) sym = new FamilySymbol { NameV = tn, CatIdV = cat, HostV = fam.Id, Active = false };
                else if (!overwrite) continue;
                else sym.Touch();
                foreach (var v in vals.Properties())
                {
                    specs.TryGetValue(v.Name, out var spec);
                    sym.Data[v.Name] = v.Value.Type == JTokenType.String ? new PVal((string)v.Value, StorageType.String, SpecTypeId.String.Text)
                        : v.Value.Type == JTokenType.Integer && spec != SpecTypeId.Length && spec != SpecTypeId.Number ? new PVal((int)v.Value, StorageType.Integer, SpecTypeId.Int)
                        : new PVal((double)v.Value, StorageType.Double, spec ?? SpecTypeId.Number);
                }
                if (fresh) doc.AddElement(sym);
            }
            family = fam;
            return true;
        }
        internal static Document Edit(Document doc, Family f)
        {
            var fam = doc.App.NewFamilyDocumentFor(f.CatIdV, f.PlacementV);
            fam.Title = f.Name;
            fam.Loading = true;
            foreach (var s in doc.Elements.OfType<FamilySymbol>().Where(s => s.HostV.Value == f.IdV))
                fam.FamilyManagerV.TypeList.Add(new FamilyType { Name = s.Name, Values = s.Data.Where(k => !Bips.TryParse(k.Key, out _)).ToDictionary(k => k.Key, k => k.Value.V) });
            fam.FamilyManagerV.Current = fam.FamilyManagerV.TypeList.FirstOrDefault();
            fam.Loading = false;
            return fam;
        }
    }
}
