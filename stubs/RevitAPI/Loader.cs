// Stand-in for Revit's API: reads (and writes) the plain JSON model files this stand-in opens in place of .rvt files.
// Format: { title, pathName, language, workshared, worksets[{id,name,default}], activeWorkset, activeView, selection[ids],
//   defaultTypes{group:id}, bindings[{parameter, categories[], type}], elements[{id, class, name, category, type, level, ...}] }.
// Lengths are feet (Revit's internal unit); points are [x,y,z]; ids (100 and up) refer to other elements of the same file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    internal static class ModelFile
    {
        static XYZ P(JToken t) => t == null ? null : new XYZ((double)t[0], (double)t[1], t.Count() > 2 ? (double)t[2] : 0);
        static ElementId Id(JToken t) => t == null || t.Type == JTokenType.Null ? ElementId.InvalidElementId : new ElementId((long)t);
        static long CatOf(JToken t) => t == null ? -1 : t.Type == JTokenType.Integer ? (long)t : (long)(BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), (string)t);
        static T E<T>(JToken t, T def) where T : struct => t == null ? def : (T)Enum.Parse(typeof(T), (string)t);
        static Curve C(JToken t) => t == null ? null : t.Count() == 3 && t[0].Type == JTokenType.Array ? (Curve)Arc.Create(P(t[0]), P(t[1]), P(t[2])) : Line.CreateBound(P(t[0]), P(t[1]));

        internal static Document Read(Autodesk.Revit.ApplicationServices.Application app, string path)
        {
            if (!File.Exists(path)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The model file does not exist: " + path);
            var o = JObject.Parse(File.ReadAllText(path));
            var d = new Document(app, false) { Loading = true };
            // The title and path stored in the file take precedence over the file's own name and
            // location, falling back to those only when absent. Revit takes both from the file it
            // opened.
            d.Title = (string)o["title"] ?? Path.GetFileNameWithoutExtension(path);
            d.PathName = (string)o["pathName"] ?? path;
            d.Spanish = ((string)o["language"] ?? "es") != "en";
            d.IsWorkshared = (bool?)o["workshared"] ?? false;
            d.CentralPath = (string)o["centralPath"];
            foreach (var w in o["worksets"] ?? new JArray())
                d.Worksets.Add(new Workset { Id = new WorksetId((int)w["id"]), Name = (string)w["name"], IsDefaultWorkset = (bool?)w["default"] ?? false, KindValue = E(w["kind"], WorksetKind.UserWorkset), IsVisibleByDefault = (bool?)w["visible"] ?? true });
            if (d.IsWorkshared && d.Worksets.Count == 0) d.Worksets.Add(new Workset { Id = new WorksetId(1), Name = "Workset1", IsDefaultWorkset = true });
            d.ActiveWorksetId = o["activeWorkset"] != null ? new WorksetId((int)o["activeWorkset"]) : d.Worksets.FirstOrDefault(w => w.IsDefaultWorkset)?.Id ?? d.Worksets.FirstOrDefault()?.Id;
            d.ReserveIds((o["elements"] ?? new JArray()).Select(e => (long?)e["id"] ?? 0).DefaultIfEmpty(0).Max());
            foreach (var e in o["elements"] ?? new JArray()) Add(d, (JObject)e);
            foreach (var b in o["bindings"] ?? new JArray())
            {
                var pe = d.GetElement(Id(b["parameter"])) as ParameterElement;
                if (pe == null) continue;
                var set = new CategorySet();
                foreach (var c in b["categories"]) set.Insert(d.Settings.Categories.Find(new ElementId(CatOf(c))));
                Definition def = pe is SharedParameterElement sp ? new ExternalDefinition { Name = pe.Name, GUID = sp.G, Spec = pe.SpecV } : (Definition)new InternalDefinition { Name = pe.Name, Id = pe.Id, Spec = pe.SpecV };
                ElementBinding bind = (string)b["type"] == "type" ? new TypeBinding(set) : (ElementBinding)new InstanceBinding(set);
                // Every binding is entered under GroupTypeId.Data, and Write stores no group,
                // whereas Revit keeps each bound parameter's own group.
                d.ParameterBindings.Entries.Add(new BindingMap.Entry { Def = def, Binding = bind, Group = GroupTypeId.Data, ElemId = pe.Id });
            }
            foreach (var kv in (o["defaultTypes"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                d.DefaultTypes[(ElementTypeGroup)Enum.Parse(typeof(ElementTypeGroup), kv.Name)] = Id(kv.Value);
            d.ActiveViewId = Id(o["activeView"]);
            if (d.ActiveView == null) d.ActiveViewId = d.Elements.OfType<View>().FirstOrDefault(v => v.Graphical)?.Id ?? ElementId.InvalidElementId;
            d.InitialSelection = (o["selection"] ?? new JArray()).Select(Id).ToList();
            Defaults(d);
            d.Loading = false; d.IsModified = false;
            return d;
        }

        // A new project's minimum: the types Revit's default template has.
        internal static void Defaults(Document d)
        {
            // Read also calls this, so an opened model that lacks a text note type or a level
            // gains one, which Revit never adds when opening a file. The new level's name follows
            // the document's language.
            if (!d.Elements.OfType<TextNoteType>().Any()) d.AddElement(new TextNoteType { NameV = "2.5 mm Arial", CatIdV = (long)BuiltInCategory.OST_TextNotes });
            if (!d.Elements.OfType<Level>().Any()) d.AddElement(new Level { NameV = d.Spanish ? "Nivel 1" : "Level 1", CatIdV = (long)BuiltInCategory.OST_Levels });
        }

        static void Add(Document d, JObject j)
        {
            var cls = (string)j["class"] ?? "Element";
            Element e = cls switch
            {
                "Level" => new Level { Elev = (double?)j["elevation"] ?? 0, CatIdV = (long)BuiltInCategory.OST_Levels },
                "Grid" => new Grid { CurveV = C(j["curve"]), CatIdV = (long)BuiltInCategory.OST_Grids },
                "WallType" => new WallType { KindV = E(j["kind"], WallKind.Basic), CS = Layers(j), CatIdV = (long)BuiltInCategory.OST_Walls },
                "FloorType" => new FloorType { CS = Layers(j), CatIdV = (long)BuiltInCategory.OST_Floors },
                "Wall" => new Wall { HeightV = (double?)j["height"] ?? 10, BaseOffsetV = (double?)j["baseOffset"] ?? 0, FlipV = (bool?)j["flipped"] ?? false, StructuralV = (bool?)j["structural"] ?? false, CatIdV = (long)BuiltInCategory.OST_Walls },
                "Floor" => new Floor { Outline = (j["outline"] ?? new JArray()).Select(P).ToList(), OffsetV = (double?)j["offset"] ?? 0, CatIdV = (long)BuiltInCategory.OST_Floors },
                "Family" => new Family { PlacementV = E(j["placement"], FamilyPlacementType.OneLevelBased) },
                "FamilySymbol" => new FamilySymbol { Active = (bool?)j["active"] ?? true, W = (double?)j["size"]?[0] ?? 1, D = (double?)j["size"]?[1] ?? 1, H = (double?)j["size"]?[2] ?? 3 },
                "FamilyInstance" => new FamilyInstance { StructV = E(j["structuralType"], StructuralType.NonStructural), TopLevelV = Id(j["topLevel"]), SuperV = Id(j["superComponent"]) },
                "MEPCurve" => new MEPCurve { DiameterV = (double?)j["diameter"] ?? 0, WidthV = (double?)j["width"] ?? 0, HeightV = (double?)j["height"] ?? 0 },
                "Material" => new Material { CatIdV = (long)BuiltInCategory.OST_Materials, ColorV = j["color"] == null ? new Color(127, 127, 127) : new Color((byte)j["color"][0], (byte)j["color"][1], (byte)j["color"][2]), TranspV = (int?)j["transparency"] ?? 0, SmoothV = (int?)j["smoothness"] ?? 50, ClassV = (string)j["materialClass"] ?? "", CutFgPat = Id(j["cutPattern"]), SurfFgPat = Id(j["surfacePattern"]) },
                "Room" => new Room { CatIdV = (long)BuiltInCategory.OST_Rooms, NumberV = (string)j["number"] ?? "", HeightV = (double?)j["height"] ?? 10, Loops = (j["loops"] ?? new JArray()).Select(l => l.Select(P).ToList()).ToList() },
                "ViewPlan" => new ViewPlan { TypeV = E(j["viewType"], ViewType.FloorPlan) },
                "View3D" => new View3D { TypeV = ViewType.ThreeD },
                "ViewDrafting" => new ViewDrafting { TypeV = ViewType.DraftingView },
                "ViewSection" => new ViewSection { TypeV = ViewType.Section },
                "ViewSheet" => new ViewSheet { TypeV = ViewType.DrawingSheet, CatIdV = (long)BuiltInCategory.OST_Sheets, NumberV = (string)j["number"] ?? "", DirV = XYZ.BasisZ },
                "ViewSchedule" => new ViewSchedule { TypeV = ViewType.Schedule, Def = new ScheduleDefinition { CategoryIdV = new ElementId(CatOf(j["category"] ?? -1)), Takeoff = (bool?)j["takeoff"] ?? false, Itemized = (bool?)j["itemized"] ?? true } },
                "ViewFamilyType" => new ViewFamilyType { FamilyV = E(j["viewFamily"], ViewFamily.FloorPlan) },
                "Viewport" => new Viewport { CatIdV = (long)BuiltInCategory.OST_Viewports, ViewV = Id(j["view"]), CenterV = P(j["center"]) ?? XYZ.Zero, OwnerViewV = Id(j["sheet"]) },
                "TextNoteType" => new TextNoteType { CatIdV = (long)BuiltInCategory.OST_TextNotes },
                "FilledRegionType" => new FilledRegionType { FgPat = Id(j["foregroundPattern"]), CatIdV = (long)BuiltInCategory.OST_FilledRegion },
                "FillPatternElement" => new FillPatternElement { Solid = (bool?)j["solid"] ?? false, Target = E(j["target"], FillPatternTarget.Drafting) },
                "ParameterElement" => new ParameterElement { SpecV = Spec(j["spec"]) },
                "SharedParameterElement" => new SharedParameterElement { SpecV = Spec(j["spec"]), G = Guid.Parse((string)j["guid"]) },
                "ImportInstance" => new ImportInstance { PathV = (string)j["path"], Linked = (bool?)j["linked"] ?? false },
                "RevitLinkInstance" => new RevitLinkInstance { CatIdV = -2001352 },
                "StructuralConnectionHandler" => new StructuralConnectionHandler { CatIdV = (long)BuiltInCategory.OST_StructConnections, Connected = (j["connected"] ?? new JArray()).Select(x => (long)x).ToList() },
                "ProjectInfo" => new ProjectInfo { CatIdV = (long)BuiltInCategory.OST_ProjectInformation },
                "ElementType" => new ElementType(),
                "CADLinkType" => new CADLinkType(),
                "TextNote" => new TextNote { TextV = (string)j["text"] ?? "", CatIdV = (long)BuiltInCategory.OST_TextNotes },
                "ModelCurve" => new ModelCurve { CatIdV = (long)BuiltInCategory.OST_Lines },
                "DetailCurve" => new DetailCurve { CatIdV = (long)BuiltInCategory.OST_Lines },
                _ => throw new Autodesk.Revit.Exceptions.InvalidOperationException("Clase de elemento desconocida en el modelo: " + cls)
            };
            e.IdV = (long)j["id"];
            e.NameV = (string)j["name"];
            e.Uid = (string)j["uniqueId"];
            if (j["category"] != null && !(e is ViewSchedule)) e.CatIdV = CatOf(j["category"]);
            if (e is ImportInstance && (e.CatIdV == (long)BuiltInCategory.OST_ImportObjectStyles || d.Settings.Categories.Find(new ElementId(e.CatIdV)) == null))
            {
                var imports = d.Settings.Categories.get_Item(BuiltInCategory.OST_ImportObjectStyles);
                e.CatIdV = (imports.Subs.FirstOrDefault(c => c.Name == e.NameV) ?? d.Settings.Categories.NewSubcategory(imports, e.NameV ?? "Importación")).Id.Value;
            }
            e.TypeIdV = Id(j["type"]);
            e.LevelIdV = Id(j["level"]);
            if (j["ownerView"] != null) e.OwnerViewV = Id(j["ownerView"]);
            if (j["host"] != null || j["family"] != null) e.HostV = Id(j["host"] ?? j["family"]);
            e.WorksetV = (int?)j["workset"] ?? 0;
            e.PinnedV = (bool?)j["pinned"] ?? false;
            if (e is ElementType et) et.FamilyNameV = (string)j["familyName"];
            if (e is View v)
            {
                v.ScaleV = (int?)j["scale"] ?? 100; v.TemplateV = (bool?)j["template"] ?? false;
                if (e is ViewSection vs && j["sectionBox"] != null) vs.Box = Box(j["sectionBox"]);
                if (e is View3D v3 && j["sectionBox"] != null) { v3.Box = Box(j["sectionBox"]); v3.BoxActive = true; }
                if (e is ViewPlan) v.DirV = new XYZ(0, 0, -1);
            }
            if (j["point"] != null) { var lp = new LocationPoint(); lp.Point = P(j["point"]); lp.Rotation = (double?)j["rotation"] ?? 0; e.SetLoc(lp); }
            if (j["curve"] != null && !(e is Grid)) { var lc = new LocationCurve(); lc.Curve = C(j["curve"]); e.SetLoc(lc); }
            foreach (var c in j["connectors"] ?? new JArray())
                e.Conns.Add(new Connector { OwnerE = e, Index = (int?)c["index"] ?? e.Conns.Count, OriginV = P(c["origin"]) ?? XYZ.Zero, RadiusV = (double?)c["radius"] ?? 0, WidthV = (double?)c["width"] ?? 0, HeightV = (double?)c["height"] ?? 0, DomainV = E(c["domain"], Domain.DomainPiping), Links = (c["links"] ?? new JArray()).Select(l => ((long)l[0], (int)l[1])).ToList() });
            int si = 0;
            foreach (var s in j["subelements"] ?? new JArray())
                e.Subs.Add(new Subelement { CatId = CatOf(s["category"]), TypeIdV = Id(s["type"]), Index = si++, Values = (s["params"] ?? new JArray()).Select(p => (PId(p["param"]), PV(p))).ToList() });
            foreach (var p in (j["params"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                if (Bips.TryParse(p.Name, out var b)) { var info = Bips.Info(b); e.Data[info.Key.ToString()] = new PVal(Val(p.Value, info.St), info.St, info.Spec); }
                else e.Data[p.Name] = p.Value is JObject po && po["spec"] != null ? new PVal((double)po["value"], StorageType.Double, Spec(po["spec"])) : PVal.Of(Val(p.Value, null));
            }
            d.AddElement(e);
            // Links are declared on one side and hold on both.
            foreach (var c in e.Conns) foreach (var (el, idx) in c.Links)
                if (d.GetElement(new ElementId(el)) is Element o2) { var oc = o2.Conns.FirstOrDefault(x => x.Index == idx); if (oc != null && !oc.Links.Contains((e.IdV, c.Index))) oc.Links.Add((e.IdV, c.Index)); }
            foreach (var o2 in d.Elements) foreach (var oc in o2.Conns) foreach (var (el, idx) in oc.Links.Where(l => l.el == e.IdV).ToList())
                { var c = e.Conns.FirstOrDefault(x => x.Index == idx); if (c != null && !c.Links.Contains((o2.IdV, oc.Index))) c.Links.Add((o2.IdV, oc.Index)); }
            if (e is ViewSheet sh && j["titleBlock"] != null)
            {
                var tb = new FamilyInstance { CatIdV = (long)BuiltInCategory.OST_TitleBlocks, TypeIdV = Id(j["titleBlock"]), OwnerViewV = sh.Id };
                tb.SetLoc(new LocationPoint());
                d.AddElement(tb);
                // The title block type's parameters, apart from built-in ones, are also put into
                // the new instance's own Data. In Revit they stay on the type only.
                foreach (var kv in (d.GetElement(tb.TypeIdV)?.Data ?? new Dictionary<string, PVal>()).Where(k => !Bips.TryParse(k.Key, out _))) tb.Data[kv.Key] = kv.Value;
            }
            if (e is ViewSchedule vsch)
                foreach (var f in j["fields"] ?? new JArray())
                {
                    var pid = (string)f == "Count" ? ElementId.InvalidElementId : PId(f);
                    var t = (string)f == "Count" ? ScheduleFieldType.Count : ScheduleFieldType.Instance;
                    vsch.Def.Fields.Add(new ScheduleField { Def = vsch.Def, Src = new SchedulableField(t, pid), FieldId = new ScheduleFieldId(vsch.Def.NextId++) });
                }
        }
        static ElementId PId(JToken t) => t.Type == JTokenType.String ? new ElementId((BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), (string)t)) : new ElementId((long)t);
        static ParameterValue PV(JToken p) => p["double"] != null ? new DoubleParameterValue((double)p["double"]) : p["int"] != null ? new IntegerParameterValue((int)p["int"]) : p["id"] != null ? new ElementIdParameterValue(Id(p["id"])) : (ParameterValue)new StringParameterValue((string)p["string"]);
        static ForgeTypeId Spec(JToken t) => ((string)t ?? "text") switch { "length" => SpecTypeId.Length, "area" => SpecTypeId.Area, "volume" => SpecTypeId.Volume, "number" => SpecTypeId.Number, "integer" => SpecTypeId.Int, "yesno" => SpecTypeId.Boolean.YesNo, "currency" => SpecTypeId.Currency, "angle" => SpecTypeId.Angle, _ => SpecTypeId.String.Text };
        static object Val(JToken v, StorageType? st)
        {
            if (v is JObject o && o["id"] != null) return Id(o["id"]);
            if (st == StorageType.ElementId) return Id(v);
            if (st == StorageType.Double) return (double)v;
            if (st == StorageType.Integer) return (int)v;
            if (st == StorageType.String) return (string)v;
            return v.Type switch { JTokenType.Integer => (object)(int)v, JTokenType.Float => (double)v, JTokenType.Boolean => (bool)v ? 1 : 0, JTokenType.Null => null, _ => (string)v };
        }
        static CompoundStructure Layers(JObject j) => j["layers"] == null ? null : CompoundStructure.CreateSimpleCompoundStructure(j["layers"].Select(l => new CompoundStructureLayer((double)l["width"], E(l["function"], MaterialFunctionAssignment.Structure), Id(l["material"]))).ToList());
        static BoundingBoxXYZ Box(JToken t) => new BoundingBoxXYZ { Min = P(t["min"]), Max = P(t["max"]) };

        // SaveAs of a project writes the same format back, for the classes the reader knows (sketch planes, images,
        // direct shapes and filled regions are left out).
        static JArray J(XYZ p) => new JArray(p.X, p.Y, p.Z);
        static JToken J(Curve c) => c is Arc ? new JArray(J(c.GetEndPoint(0)), J(c.GetEndPoint(1)), J(c.Evaluate(0.5, true))) : new JArray(J(c.GetEndPoint(0)), J(c.GetEndPoint(1)));
        static JToken J(ElementId id) => id == null || id == ElementId.InvalidElementId ? null : new JValue(id.Value);
        static string SpecName(ForgeTypeId t) => t == SpecTypeId.Length ? "length" : t == SpecTypeId.Area ? "area" : t == SpecTypeId.Volume ? "volume" : t == SpecTypeId.Number ? "number" : t == SpecTypeId.Int ? "integer" : t == SpecTypeId.Boolean.YesNo ? "yesno" : t == SpecTypeId.Currency ? "currency" : t == SpecTypeId.Angle ? "angle" : "text";
        static JToken PValJ(string key, PVal v) => v.V is ElementId id ? new JObject { ["id"] = id.Value } : v.V == null ? JValue.CreateNull() : v.St == StorageType.Double && !Bips.TryParse(key, out _) ? new JObject { ["value"] = (double)v.V, ["spec"] = SpecName(v.Spec) } : JToken.FromObject(v.V);
        static readonly HashSet<string> Known = new HashSet<string> { "Level", "Grid", "WallType", "FloorType", "Wall", "Floor", "Family", "FamilySymbol", "FamilyInstance", "MEPCurve", "Material", "Room", "ViewPlan", "View3D", "ViewDrafting", "ViewSection", "ViewSheet", "ViewSchedule", "ViewFamilyType", "Viewport", "TextNoteType", "FilledRegionType", "FillPatternElement", "ParameterElement", "SharedParameterElement", "ImportInstance", "RevitLinkInstance", "StructuralConnectionHandler", "ProjectInfo", "ElementType", "CADLinkType", "TextNote", "ModelCurve", "DetailCurve" };
        internal static void Write(Document d, string path)
        {
            var els = new JArray();
            foreach (var e in d.Elements.Where(x => Known.Contains(x.GetType().Name)))
            {
                var j = new JObject { ["id"] = e.IdV, ["class"] = e.GetType().Name, ["name"] = e.NameV, ["uniqueId"] = e.Uid, ["category"] = e.CatIdV == -1 ? null : e.CatIdV, ["type"] = J(e.TypeIdV), ["level"] = J(e.LevelIdV), ["ownerView"] = J(e.OwnerViewV), ["host"] = J(e.HostV), ["workset"] = e.WorksetV, ["pinned"] = e.PinnedV };
                if (e is ElementType et) j["familyName"] = et.FamilyNameV;
                if (e.Loc is LocationPoint lp) { j["point"] = J(lp.Point); j["rotation"] = lp.Rotation; }
                if (e.Loc is LocationCurve lc && lc.Curve != null) j["curve"] = J(lc.Curve);
                JArray Layers(CompoundStructure cs) => cs == null ? null : new JArray(cs.Layers.Select(l => new JObject { ["material"] = J(l.MaterialId), ["width"] = l.Width, ["function"] = l.Function.ToString() }));
                switch (e)
                {
                    case Level l: j["elevation"] = l.Elev; break;
                    case Grid g: j["curve"] = J(g.CurveV); break;
                    case WallType wt: j["kind"] = wt.KindV.ToString(); j["layers"] = Layers(wt.CS); break;
                    case FloorType ft: j["layers"] = Layers(ft.CS); break;
                    case Wall w: j["height"] = w.HeightV; j["baseOffset"] = w.BaseOffsetV; j["flipped"] = w.FlipV; j["structural"] = w.StructuralV; break;
                    case Floor f: j["outline"] = new JArray(f.Outline.Select(J)); j["offset"] = f.OffsetV; break;
                    case Family fa: j["placement"] = fa.PlacementV.ToString(); break;
                    case FamilySymbol fs: j["size"] = new JArray(fs.W, fs.D, fs.H); j["active"] = fs.Active; break;
                    case FamilyInstance fi: j["structuralType"] = fi.StructV.ToString(); j["topLevel"] = J(fi.TopLevelV); j["superComponent"] = J(fi.SuperV); break;
                    case MEPCurve mc: j["diameter"] = mc.DiameterV; j["width"] = mc.WidthV; j["height"] = mc.HeightV; break;
                    case Material m: j["color"] = new JArray(m.ColorV.Red, m.ColorV.Green, m.ColorV.Blue); j["transparency"] = m.TranspV; j["smoothness"] = m.SmoothV; j["materialClass"] = m.ClassV; j["cutPattern"] = J(m.CutFgPat); j["surfacePattern"] = J(m.SurfFgPat); break;
                    case SpatialElement r: j["number"] = r.NumberV; j["height"] = r.HeightV; j["loops"] = new JArray(r.Loops.Select(lo => new JArray(lo.Select(J)))); break;
                    case ViewFamilyType vft: j["viewFamily"] = vft.FamilyV.ToString(); break;
                    case Viewport vp: j["sheet"] = J(vp.OwnerViewV); j["view"] = J(vp.ViewV); j["center"] = J(vp.CenterV); j.Remove("ownerView"); break;
                    case FilledRegionType frt: j["foregroundPattern"] = J(frt.FgPat); break;
                    case FillPatternElement fp: j["solid"] = fp.Solid; j["target"] = fp.Target.ToString(); break;
                    case SharedParameterElement sp: j["guid"] = sp.G.ToString(); j["spec"] = SpecName(sp.SpecV); break;
                    case ParameterElement pe: j["spec"] = SpecName(pe.SpecV); break;
                    case ImportInstance ii: j["path"] = ii.PathV; j["linked"] = ii.Linked; break;
                    case StructuralConnectionHandler sc: j["connected"] = new JArray(sc.Connected); break;
                    case TextNote tn: j["text"] = tn.TextV; break;
                }
                if (e is View v)
                {
                    j["viewType"] = v.TypeV.ToString(); j["scale"] = v.ScaleV; j["template"] = v.TemplateV;
                    var box = (v as View3D)?.BoxActive == true ? ((View3D)v).Box : (v as ViewSection)?.Box;
                    if (box != null) j["sectionBox"] = new JObject { ["min"] = J(box.Min), ["max"] = J(box.Max) };
                    if (v is ViewSheet sh) j["number"] = sh.NumberV;
                    if (v is ViewSchedule vs) { j["category"] = vs.Def.CategoryIdV.Value; j["takeoff"] = vs.Def.Takeoff; j["itemized"] = vs.Def.Itemized; j["fields"] = new JArray(vs.Def.Fields.Select(f => f.FieldType == ScheduleFieldType.Count ? "Count" : f.ParameterId.Value < 0 ? (JToken)((BuiltInParameter)(int)f.ParameterId.Value).ToString() : f.ParameterId.Value)); }
                }
                if (e.Conns.Count > 0) j["connectors"] = new JArray(e.Conns.Select(c => new JObject { ["index"] = c.Index, ["origin"] = J(c.OriginV), ["radius"] = c.RadiusV, ["width"] = c.WidthV, ["height"] = c.HeightV, ["domain"] = c.DomainV.ToString(), ["links"] = new JArray(c.Links.Select(l => new JArray(l.el, l.idx))) }));
                if (e.Subs.Count > 0) j["subelements"] = new JArray(e.Subs.Select(sb => new JObject { ["category"] = sb.CatId, ["type"] = J(sb.TypeIdV), ["params"] = new JArray(sb.Values.Select(x => { var o = new JObject { ["param"] = x.id.Value < 0 ? (JToken)((BuiltInParameter)(int)x.id.Value).ToString() : x.id.Value }; var raw = x.v?.Raw; o[x.v is DoubleParameterValue ? "double" : x.v is IntegerParameterValue ? "int" : x.v is ElementIdParameterValue ? "id" : "string"] = raw is ElementId rid ? rid.Value : raw == null ? null : JToken.FromObject(raw); return o; })) }));
                if (e.Data.Count > 0) j["params"] = new JObject(e.Data.Select(kv => new JProperty(kv.Key, PValJ(kv.Key, kv.Value))));
                foreach (var p in j.Properties().Where(p => p.Value.Type == JTokenType.Null).ToList()) p.Remove();
                els.Add(j);
            }
            var o2 = new JObject
            {
                ["format"] = "revit-standin-model/1", ["title"] = Path.GetFileNameWithoutExtension(path), ["pathName"] = path, ["centralPath"] = d.CentralPath, ["language"] = d.Spanish ? "es" : "en", ["workshared"] = d.IsWorkshared,
                ["worksets"] = new JArray(d.Worksets.Select(w => new JObject { ["id"] = w.Id.IntegerValue, ["name"] = w.Name, ["default"] = w.IsDefaultWorkset, ["kind"] = w.Kind.ToString(), ["visible"] = w.IsVisibleByDefault })),
                ["activeWorkset"] = d.ActiveWorksetId?.IntegerValue, ["activeView"] = J(d.ActiveViewId), ["selection"] = new JArray(d.InitialSelection.Select(i => i.Value)),
                ["defaultTypes"] = new JObject(d.DefaultTypes.Select(kv => new JProperty(kv.Key.ToString(), kv.Value.Value))),
                ["bindings"] = new JArray(d.ParameterBindings.Entries.Select(en => new JObject { ["parameter"] = en.ElemId.Value, ["type"] = en.Binding is TypeBinding ? "type" : "instance", ["categories"] = new JArray(((ElementBinding)en.Binding).Categories.Items.Select(c => c.Id.Value)) })),
                ["elements"] = els
            };
            File.WriteAllText(path, o2.ToString(Newtonsoft.Json.Formatting.Indented));
        }
    }
}
