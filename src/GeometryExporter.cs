/*
 * Turns a Revit document into JSON geometry for an external viewer, converting every length from
 * feet to metres. There are several exports: a whole-model snapshot split by category, a
 * whole-model export grouped per element and material, a slice around one level, an incremental
 * delta keyed on ModelChangeTracker revisions, and an electrical-installation export with
 * reference bodies. Each export triangulates solid faces, recursing into family instances, and
 * flattens the result into a flat coordinate list plus triangle indices shifted by per-face
 * offsets. Several exports also write their JSON into local folders, and those writes swallow
 * every IO error. The incremental export falls back to the category snapshot when no delta is
 * available, and the level export hands "all"/"full"/"completo" to the material-grouped export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace RevitMcpAddin
{
    /// <summary>
    /// Static and stateless apart from the unit constant. Every export builds its own collectors,
    /// caches and buffers, so separate calls share nothing except the files written to disk.
    /// </summary>
    public static class GeometryExporter
    {
        /// <summary>
        /// Revit stores lengths internally in feet, so multiplying by this factor gives metres, for
        /// example 10 ft × 0.3048 = 3.048 m. The area and volume factors used later are this value
        /// squared and cubed.
        /// </summary>
        private const double FtToM = 0.3048;

        // Ruta centralizada del workspace de datos: siempre apunta a copilot/src/data independientemente
        // de desde dónde se ejecute el mapeador (API externa, interna o subproceso).
        public static string GetWorkspaceDataDirectory()
        {
            // The fixed workspace folder wins whenever it exists on this machine, whichever
            // process or entry point called the exporter.
            const string fixedPath = @"d:\Recursos Proyectos\10. Antigravity\MCP - Proyecto Boreal\copilot\src\data";
            if (Directory.Exists(fixedPath)) return fixedPath;
            try
            {
                // Otherwise the folder is located relative to the running add-in assembly, four
                // directories up and then into the data folder.
                var asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    var relPath = Path.GetFullPath(Path.Combine(asmDir, @"..\..\..\..\copilot\src\data"));
                    if (Directory.Exists(relPath)) return relPath;
                }
            }
            catch { }
            // Returns the fixed path even when neither candidate exists, so callers must check or
            // create the directory before writing. Exceptions from resolving the assembly location
            // are swallowed and lead here too.
            return fixedPath;
        }

        /// <summary>
        /// Builds one snapshot with a separate list per category, each element carrying its level
        /// and one merged mesh. The JSON is serialized indented, copied to the local data folders,
        /// and then returned.
        /// </summary>
        public static string ExportFullModelGeometry(Document doc)
        {
            // 1. Niveles
            var levels = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Levels)
                .WhereElementIsNotElementType()
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList()
                .Select(lvl => new {
                    id = lvl.Id.Value,
                    name = lvl.Name,
                    elevationM = Math.Round(lvl.Elevation * FtToM, 3)
                }).ToList();

            // 2. Extraer Mesh de elementos de construcción
            Func<Element, object> extractMesh = delegate(Element elem)
            {
                // Only triangle geometry is read, so no face references are requested. Fine detail
                // gives the densest tessellation Revit offers for the element.
                var opts = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false };
                GeometryElement geo = elem.get_Geometry(opts);
                if (geo == null) return null;

                var vertices = new List<double>();
                var indices = new List<int>();

                Action<GeometryElement> processGeom = null;
                processGeom = (gElem) =>
                {
                    foreach (GeometryObject obj in gElem)
                    {
                        // Skips solids at or below 0.0001 cubic feet, so degenerate or empty
                        // solids in the geometry tree add no faces. Meshes, curves and points at
                        // this level are ignored.
                        if (obj is Solid solid && solid.Volume > 0.0001)
                        {
                            foreach (Face face in solid.Faces)
                            {
                                Mesh mesh = face.Triangulate();
                                if (mesh == null) continue;
                                // The list holds three doubles per vertex, so Count / 3 is the
                                // number of vertices already stored. Each face's triangle indices
                                // are local to that face and are shifted by this offset. Example:
                                // a first face with 4 vertices leaves Count at 12, so the second
                                // face's local index 0 becomes 4.
                                int offset = vertices.Count / 3;

                                for (int i = 0; i < mesh.Vertices.Count; i++)
                                {
                                    XYZ pt = mesh.Vertices[i];
                                    // Coordinates are rounded to four decimals of a metre, which
                                    // is 0.1 mm.
                                    vertices.Add(Math.Round(pt.X * FtToM, 4));
                                    vertices.Add(Math.Round(pt.Y * FtToM, 4));
                                    vertices.Add(Math.Round(pt.Z * FtToM, 4));
                                }
                                for (int i = 0; i < mesh.NumTriangles; i++)
                                {
                                    MeshTriangle tri = mesh.get_Triangle(i);
                                    indices.Add(offset + (int)tri.get_Index(0));
                                    indices.Add(offset + (int)tri.get_Index(1));
                                    indices.Add(offset + (int)tri.get_Index(2));
                                }
                            }
                        }
                        else if (obj is GeometryInstance inst)
                        {
                            // Instance geometry comes back already transformed into model
                            // coordinates, and the recursive call also handles instances nested
                            // inside instances.
                            GeometryElement instGeo = inst.GetInstanceGeometry();
                            if (instGeo != null) processGeom(instGeo);
                        }
                    }
                };

                processGeom(geo);
                // An element that produced no triangulated solid returns null, and every caller
                // skips it instead of emitting an empty mesh.
                if (vertices.Count == 0) return null;
                return new { vertices = vertices, indices = indices };
            };

            // 3. Colecciones separadas por Categoría
            var gridsOut = new List<object>();
            var grids = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Grids)
                .WhereElementIsNotElementType()
                .Cast<Grid>()
                .ToList();
            foreach (Grid g in grids)
            {
                // Only straight grids are exported, as 2D XY endpoints in metres. Arc or other
                // curved grids are left out.
                if (g.Curve is Line l)
                {
                    var p1 = l.GetEndPoint(0);
                    var p2 = l.GetEndPoint(1);
                    gridsOut.Add(new {
                        id = g.Id.Value, name = g.Name,
                        start = new[] { Math.Round(p1.X * FtToM, 3), Math.Round(p1.Y * FtToM, 3) },
                        end = new[] { Math.Round(p2.X * FtToM, 3), Math.Round(p2.Y * FtToM, 3) }
                    });
                }
            }

            var floorsOut = new List<object>();
            var floors = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType();
            foreach (Element f in floors)
            {
                var m = extractMesh(f);
                if (m != null)
                {
                    // When LevelId does not resolve to a Level, the cast yields null and the
                    // output uses the generic "Nivel" name.
                    var lvl = doc.GetElement(f.LevelId) as Level;
                    floorsOut.Add(new {
                        id = f.Id.Value, revitElementId = f.Id.Value, uniqueId = f.UniqueId,
                        name = f.Name, typeName = doc.GetElement(f.GetTypeId())?.Name ?? "Losa",
                        category = "Suelos", levelId = f.LevelId.Value, levelName = lvl?.Name ?? "Nivel",
                        mesh = m
                    });
                }
            }

            var beamsOut = new List<object>();
            var beams = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>();
            foreach (FamilyInstance b in beams)
            {
                var m = extractMesh(b);
                if (m != null)
                {
                    double[] p1 = null, p2 = null;
                    // Start and end points are only filled in for beams whose location is a
                    // straight line. Curved or point-located framing keeps null ends but still has
                    // its mesh.
                    if (b.Location is LocationCurve lc && lc.Curve is Line ln)
                    {
                        var ep1 = ln.GetEndPoint(0);
                        var ep2 = ln.GetEndPoint(1);
                        p1 = new[] { Math.Round(ep1.X * FtToM, 3), Math.Round(ep1.Y * FtToM, 3), Math.Round(ep1.Z * FtToM, 3) };
                        p2 = new[] { Math.Round(ep2.X * FtToM, 3), Math.Round(ep2.Y * FtToM, 3), Math.Round(ep2.Z * FtToM, 3) };
                    }
                    var lvl = doc.GetElement(b.LevelId) as Level;
                    beamsOut.Add(new {
                        id = b.Id.Value, revitElementId = b.Id.Value, uniqueId = b.UniqueId,
                        name = b.Name, typeName = doc.GetElement(b.GetTypeId())?.Name ?? "Viga",
                        category = "Armazón estructural", levelId = b.LevelId.Value, levelName = lvl?.Name ?? "Nivel",
                        start = p1, end = p2, mesh = m
                    });
                }
            }

            var columnsOut = new List<object>();
            // Structural and architectural columns are collected together into the same "columns"
            // list.
            var columnFilter = new LogicalOrFilter(
                new ElementCategoryFilter(BuiltInCategory.OST_StructuralColumns),
                new ElementCategoryFilter(BuiltInCategory.OST_Columns)
            );
            var columns = new FilteredElementCollector(doc)
                .WherePasses(columnFilter)
                .WhereElementIsNotElementType();
            foreach (Element p in columns)
            {
                var m = extractMesh(p);
                if (m != null)
                {
                    var lvl = doc.GetElement(p.LevelId) as Level;
                    columnsOut.Add(new {
                        id = p.Id.Value, revitElementId = p.Id.Value, uniqueId = p.UniqueId,
                        name = p.Name, typeName = doc.GetElement(p.GetTypeId())?.Name ?? "Columna",
                        category = "Pilares estructurales", levelId = p.LevelId.Value, levelName = lvl?.Name ?? "Nivel",
                        mesh = m
                    });
                }
            }

            var wallsOut = new List<object>();
            var walls = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType();
            foreach (Element w in walls)
            {
                var m = extractMesh(w);
                if (m != null)
                {
                    var lvl = doc.GetElement(w.LevelId) as Level;
                    wallsOut.Add(new {
                        id = w.Id.Value, revitElementId = w.Id.Value, uniqueId = w.UniqueId,
                        name = w.Name, typeName = doc.GetElement(w.GetTypeId())?.Name ?? "Muro",
                        category = "Muros", levelId = w.LevelId.Value, levelName = lvl?.Name ?? "Nivel",
                        mesh = m
                    });
                }
            }

            var foundationsOut = new List<object>();
            var fnds = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType();
            foreach (Element fnd in fnds)
            {
                var m = extractMesh(fnd);
                if (m != null)
                {
                    var lvl = doc.GetElement(fnd.LevelId) as Level;
                    // Foundation and stair/ramp entries carry fewer fields than floors, beams,
                    // columns and walls: there is no uniqueId, revitElementId or category.
                    foundationsOut.Add(new {
                        id = fnd.Id.Value, name = fnd.Name, typeName = doc.GetElement(fnd.GetTypeId())?.Name ?? "Cimentación",
                        levelId = fnd.LevelId.Value, levelName = lvl?.Name ?? "Nivel", mesh = m
                    });
                }
            }

            var circOut = new List<object>();
            var circFilter = new LogicalOrFilter(
                new ElementCategoryFilter(BuiltInCategory.OST_Stairs),
                new ElementCategoryFilter(BuiltInCategory.OST_Ramps)
            );
            // Stairs and ramps share one filter and end up in the single "stairs" list.
            var circs = new FilteredElementCollector(doc)
                .WherePasses(circFilter)
                .WhereElementIsNotElementType();
            foreach (Element c in circs)
            {
                var m = extractMesh(c);
                if (m != null)
                {
                    var lvl = doc.GetElement(c.LevelId) as Level;
                    circOut.Add(new {
                        id = c.Id.Value, name = c.Name, typeName = doc.GetElement(c.GetTypeId())?.Name ?? "Escalera/Rampa",
                        levelId = c.LevelId.Value, levelName = lvl?.Name ?? "Nivel", mesh = m
                    });
                }
            }

            // currentRevision and revision carry the same tracker value, and isDelta false with
            // fullSnapshot true lets a client tell this payload from an incremental one.
            // counts.total adds only floors, beams, columns and walls.
            var geometryData = new
            {
                status = "success",
                project = doc.Title,
                currentRevision = ModelChangeTracker.CurrentRevision,
                revision = ModelChangeTracker.CurrentRevision,
                isDelta = false,
                upToDate = false,
                fullSnapshot = true,
                syncedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                syncVersion = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                level = new { id = 0, name = "Modelo Completo (Todos los Niveles)", elevationM = 0.0 },
                counts = new {
                    levels = levels.Count,
                    grids = gridsOut.Count,
                    floors = floorsOut.Count,
                    beams = beamsOut.Count,
                    columns = columnsOut.Count,
                    walls = wallsOut.Count,
                    foundations = foundationsOut.Count,
                    stairs = circOut.Count,
                    total = floorsOut.Count + beamsOut.Count + columnsOut.Count + wallsOut.Count
                },
                levels = levels,
                grids = gridsOut,
                floors = floorsOut,
                beams = beamsOut,
                columns = columnsOut,
                walls = wallsOut,
                foundations = foundationsOut,
                stairs = circOut
            };

            // Indented output is larger than the compact form used by the per-element export, but
            // it is the text that gets saved and returned.
            string jsonOut = JsonConvert.SerializeObject(geometryData, Formatting.Indented);
            // Saving happens before the return, and failures inside it never reach the caller.
            SaveGeometryLocally(jsonOut);
            return jsonOut;
        }

        // Exporta TODO el modelo Revit: cada elemento con sus mallas agrupadas por material (color y opacidad),
        // metadatos (familia, tipo, workset, nivel, material, marca, comentarios) y cantidades (área, volumen, longitud).
        public static string ExportBelnelinFullModel(Document doc)
        {
            // Levels sorted by elevation are kept as anonymous objects. They feed both the output
            // list and the id-to-name map used for each element.
            var levels = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Levels)
                .WhereElementIsNotElementType()
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new { id = l.Id.Value, name = l.Name, elevationM = Math.Round(l.Elevation * FtToM, 3) })
                .ToList();

            // Helper to assign default fallback color based on category/family name.
            string FallbackColorByCategory(string catName, string fam, string typ)
            {
                // Category, family and type names are joined and lowercased, then tested against
                // keyword groups in order, and the first match decides. Example: a type "Viga de
                // madera" in the framing category contains "madera", so it gets the wood colour
                // from the second rule before the "viga" rule is reached. Names matching no group
                // get the silver fallback.
                string lower = (catName + " " + fam + " " + typ).ToLowerInvariant();
                if (lower.Contains("mullion") || lower.Contains("montante") || lower.Contains("herrer") || lower.Contains("barand"))
                    return "#475569"; // Premium Steel Dark Grey
                if (lower.Contains("puerta") || lower.Contains("door") || lower.Contains("madera") || lower.Contains("carpint"))
                    return "#a97852"; // Premium Solid Walnut Wood
                if (lower.Contains("suelo") || lower.Contains("floor") || lower.Contains("banqueta") || lower.Contains("calle"))
                    return "#cbd5e1"; // Clean Premium Concrete / Off White Cement
                if (lower.Contains("plaf") || lower.Contains("ceiling") || lower.Contains("techo") || lower.Contains("tablaroca"))
                    return "#f1f5f9"; // Milky Pearl White
                if (lower.Contains("mueble") || lower.Contains("sanit") || lower.Contains("lavabo"))
                    return "#f8fafc"; // Glossy Porcelain White
                if (lower.Contains("estructura") || lower.Contains("viga") || lower.Contains("pilar") || lower.Contains("ciment"))
                    return "#94a3b8"; // Smooth Concrete Grey

                return "#dde3ea"; // Premium Clean Silver Grey (Fallback)
            }

            var gridsOut = new List<object>();

            // Extract Grid Lines
            var grids = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Grids)
                .WhereElementIsNotElementType()
                .Cast<Grid>()
                .ToList();
            foreach (Grid g in grids)
            {
                if (g.Curve is Line l)
                {
                    var p1 = l.GetEndPoint(0);
                    var p2 = l.GetEndPoint(1);
                    gridsOut.Add(new {
                        id = g.Id.Value,
                        name = g.Name,
                        start = new[] { Math.Round(p1.X * FtToM, 3), Math.Round(p1.Y * FtToM, 3) },
                        end = new[] { Math.Round(p2.X * FtToM, 3), Math.Round(p2.Y * FtToM, 3) }
                    });
                }
            }

            // Cachés de nombres de Workset, de tipo (Family/Type) y de material: una consulta por valor único
            // en lugar de una por elemento.
            var wsNameCache = new Dictionary<int, string>();
            // The workset table is only fetched for workshared documents. For other documents it
            // stays null and GetWsName returns an empty string.
            WorksetTable wsTable = doc.IsWorkshared ? doc.GetWorksetTable() : null;
            // Keyed by type element id, so each distinct type costs one GetElement call however
            // many instances use it.
            var typeCache = new Dictionary<long, (string fam, string name)>();   // (Family, Type) por ElementType único
            // Keyed by material element id, storing the name, hex colour, opacity and the flag
            // that marks a material as not traced.
            var matCache = new Dictionary<long, (string nm, string col, double alpha, bool fb)>(); // material por MaterialElementId único

            string GetWsName(Element elem)
            {
                // Non-workshared documents and elements with no valid workset get an empty workset
                // name, and that result is not cached.
                if (!doc.IsWorkshared || wsTable == null || elem.WorksetId == null || elem.WorksetId == WorksetId.InvalidWorksetId)
                    return "";
                int key = elem.WorksetId.IntegerValue;
                // Cached by the workset's integer value, so each workset name is looked up once
                // per export.
                if (wsNameCache.TryGetValue(key, out var cached)) return cached;
                string nm = "";
                // A lookup that throws or returns null is stored as an empty name, so it is not
                // retried for later elements.
                try { nm = wsTable.GetWorkset(elem.WorksetId)?.Name ?? ""; } catch { }
                wsNameCache[key] = nm;
                return nm;
            }

            (string fam, string name) GetTypeNames(Element elem)
            {
                // Elements without a type (the invalid id is -1) return an empty family and use
                // their own name as the type name, without touching the cache.
                long tid = elem.GetTypeId()?.Value ?? -1;
                if (tid <= 0) return ("", elem.Name ?? "");
                if (typeCache.TryGetValue(tid, out var cached)) return cached;
                var t = doc.GetElement(elem.GetTypeId());
                // FamilyName is only available when the type element is an ElementType. Otherwise
                // the family stays empty.
                string fam = (t as ElementType)?.FamilyName ?? "";
                string nm = t?.Name ?? elem.Name ?? "";
                typeCache[tid] = (fam, nm);
                return (fam, nm);
            }

            // Material real de Revit + color útil. Un material sin nombre o "por defecto"/"default" se marca como
            // no trazado (fb) y hereda el color de respaldo del elemento; los vidrios reciben opacidad reducida.
            // Caché por MaterialElementId.
            bool IsGlassName(string s)
            {
                // Case-insensitive substring test over Spanish and English glass and mirror words.
                // Null or empty input counts as not glass.
                if (string.IsNullOrEmpty(s)) return false;
                string ls = s.ToLowerInvariant();
                return ls.Contains("cristal") || ls.Contains("vidrio") || ls.Contains("glass") ||
                       ls.Contains("glaz") || ls.Contains("acristal") || ls.Contains("espejo");
            }

            (string nm, string col, double alpha, bool fb) GetMat(ElementId matId, string catName, string typeName)
            {
                // Invalid or missing material ids skip the cache and fall through to the neutral,
                // not-traced result at the end.
                if (matId != null && matId != ElementId.InvalidElementId)
                {
                    if (matCache.TryGetValue(matId.Value, out var cached)) return cached;
                    if (doc.GetElement(matId) is Material m)
                    {
                        string nm = m.Name ?? "";
                        // A material whose name is empty or exactly "por defecto"/"default" (any
                        // case) is flagged as not traced. The mesh code then replaces its colour
                        // with the element's fallback.
                        bool fb = string.IsNullOrEmpty(nm) || nm.Equals("por defecto", StringComparison.OrdinalIgnoreCase) || nm.Equals("default", StringComparison.OrdinalIgnoreCase);
                        // Material.Transparency runs from 0 to 100. A material counts as glass
                        // when it is more than 5 transparent or when its name reads as glass.
                        bool isGlass = m.Transparency > 5 || IsGlassName(nm);
                        double alpha = 1.0;
                        string col = "#d8dee6";
                        if (m.Color != null && m.Color.IsValid)
                            col = $"#{m.Color.Red:x2}{m.Color.Green:x2}{m.Color.Blue:x2}";
                        if (isGlass)
                        {
                            // A glass-named but opaque material is treated as 72 percent
                            // transparent.
                            int t = m.Transparency > 5 ? m.Transparency : 72;
                            // Opacity is one minus the transparency fraction, clamped to 0.22–0.65
                            // and rounded to two decimals. Examples: transparency 50 gives 0.5, a
                            // glass name with transparency 0 uses 72 and gives 0.28, and
                            // transparency 90 gives 0.1, which is clamped to 0.22.
                            alpha = Math.Round(Math.Clamp(1.0 - t / 100.0, 0.22, 0.65), 2);
                            // Glass left in a neutral grey is tinted light blue so it reads as
                            // glass in the viewer.
                            if (col == "#7f7f7f" || col == "#808080" || col == "#d8dee6") col = "#67b7e1";
                        }
                        var val = (nm, col, alpha, fb);
                        matCache[matId.Value] = val;
                        return val;
                    }
                }
                // Also reached when the id resolves to something other than a Material. This
                // result is never cached.
                return ("", "#d8dee6", 1.0, true);
            }

            // Helper para volcar un Mesh tesselado directamente a los buffers de vértices/índices agrupados POR MATERIAL
            var elemBuckets = new Dictionary<string, (List<double> V, List<int> I, string col, double alpha)>();
            // Running triangle total for the current element, capped at 3500 across all its
            // buckets.
            int elemTriCount = 0;
            string elemCatName = "", elemTypeName = "";
            (string nm, string col, double alpha, bool fb) elemFallbackMat = ("", "#d8dee6", 1.0, true);
            // Name of the first traced material met for the element, either from its material ids
            // or from a face. It is reported as the element's material.
            string elemPrimaryMatName = "";

            void AppendMeshGeometry(Mesh rMesh, ElementId matId)
            {
                // Once the element has 3500 triangles, further meshes are ignored entirely, and
                // empty meshes are skipped as well.
                if (rMesh == null || rMesh.NumTriangles == 0 || elemTriCount >= 3500) return;
                var (mNm, mCol, alpha, fb) = GetMat(matId, elemCatName, elemTypeName);
                // Si el material NO está trazado (por defecto / ninguno), se hereda el fallback del elemento.
                string secCol = fb ? elemFallbackMat.col : mCol;
                // Not-traced faces take the colour and opacity of the element fallback chosen in
                // the main loop, so untextured faces of a wall still get the wall colour.
                double secAlpha = fb ? elemFallbackMat.alpha : alpha;
                if (!fb && string.IsNullOrEmpty(elemPrimaryMatName)) elemPrimaryMatName = mNm;
                // Buckets are keyed by colour and opacity rather than material. Two materials that
                // share "#67b7e1" and 0.28 therefore merge into the single submesh "#67b7e1|0.28".
                string key = $"{secCol}|{secAlpha:0.##}";
                if (!elemBuckets.TryGetValue(key, out var b)) { b = (new List<double>(), new List<int>(), secCol, secAlpha); elemBuckets[key] = b; }
                // Offsets are counted per bucket, because each bucket becomes its own vertex and
                // index array in the output.
                int localOffset = b.V.Count / 3;
                for (int i = 0; i < rMesh.Vertices.Count; i++)
                {
                    XYZ pt = rMesh.Vertices[i];
                    // Coordinates here are rounded to three decimals (millimetres), which is
                    // coarser than the four decimals used by the other extractors and makes the
                    // output smaller.
                    b.V.Add(Math.Round(pt.X * FtToM, 3));
                    b.V.Add(Math.Round(pt.Y * FtToM, 3));
                    b.V.Add(Math.Round(pt.Z * FtToM, 3));
                }
                // Clips the last mesh so the element never exceeds 3500 triangles. Example: with
                // 3400 already stored and a 300-triangle mesh, only 100 triangles are added, while
                // all of that mesh's vertices are still appended.
                int triCount = Math.Min(rMesh.NumTriangles, 3500 - elemTriCount);
                for (int i = 0; i < triCount; i++)
                {
                    MeshTriangle tri = rMesh.get_Triangle(i);
                    b.I.Add(localOffset + (int)tri.get_Index(0));
                    b.I.Add(localOffset + (int)tri.get_Index(1));
                    b.I.Add(localOffset + (int)tri.get_Index(2));
                }
                elemTriCount += triCount;
            }

            void ProcessGeomToMesh(GeometryElement gElem)
            {
                // Stops the recursion early once the cap is reached or when an instance has no
                // geometry.
                if (gElem == null || elemTriCount >= 3500) return;
                foreach (GeometryObject obj in gElem)
                {
                    if (elemTriCount >= 3500) break;
                    // Accepts solids above 0.000001 cubic feet that actually have faces. This
                    // threshold is finer than the one the other extractors use.
                    if (obj is Solid solid && solid.Volume > 0.000001 && solid.Faces.Size > 0)
                    {
                        // Solid/sólido (Floor, Wall, Furniture con geometría compuesta...)
                        foreach (Face face in solid.Faces)
                        {
                            if (elemTriCount >= 3500) break;
                            Mesh tesselated = null;
                            // First tries a coarser tessellation with level of detail 0.25 and
                            // falls back to the default call if that throws. A face on which both
                            // calls fail is skipped silently.
                            try { tesselated = face.Triangulate(0.25); } catch { try { tesselated = face.Triangulate(); } catch { } }
                            if (tesselated != null) AppendMeshGeometry(tesselated, face.MaterialElementId);
                        }
                    }
                    else if (obj is Mesh mesh)
                    {
                        // Mesh DIRECTO (familias genéricas como plantas, sillas y gabinetes cuya geometría son
                        // TriangleMeshes sin sólido).
                        AppendMeshGeometry(mesh, mesh.MaterialElementId);
                    }
                    else if (obj is GeometryInstance instance)
                    {
                        // Nested instances are walked with the same running triangle cap, so the
                        // cap applies to the whole element and not to each instance.
                        ProcessGeomToMesh(instance.GetInstanceGeometry());
                    }
                }
            }

            // Options de geometría POR CATEGORÍA: mobiliario, casework, sanitarios, luminarias, sitio y topografía
            // se teselan en Coarse; el resto en Medium.
            var optCoarse = new Options { DetailLevel = ViewDetailLevel.Coarse, ComputeReferences = false };   // mobiliario / equipamiento / sitio
            // Medium detail is used for every category not listed in the coarse set.
            var optMedium = new Options { DetailLevel = ViewDetailLevel.Medium, ComputeReferences = false };   // muros/pisos/columnas/ventanas/puertas
            // Furniture, casework, fixtures, site and topography are tessellated at Coarse detail
            // to keep the many small families cheap.
            var coarseCats = new HashSet<BuiltInCategory>
            {
                BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureSystems, BuiltInCategory.OST_Casework,
                BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_Site,
                BuiltInCategory.OST_Topography
            };

            // Categorías modelables/vistas para el mapa BIM.
            string[] catNames = new string[]
            {
                "OST_Walls", "OST_Floors", "OST_Roofs", "OST_Ceilings", "OST_CurtainWallPanels", "OST_CurtainWallMullions",
                "OST_Windows", "OST_Doors", "OST_Stairs", "OST_Ramps", "OST_StairsRailing",
                "OST_Columns", "OST_StructuralColumns", "OST_StructuralFraming", "OST_StructuralFoundation", "OST_Furniture",
                "OST_FurnitureSystems", "OST_Casework", "OST_PlumbingFixtures", "OST_LightingFixtures", "OST_GenericModel",
                "OST_Site", "OST_Cornices", "OST_Reveals", "OST_Topography", "OST_Toposolid"
            };
            // Builds one category filter per name, and the list is later combined with a logical
            // OR.
            var filters = new List<ElementFilter>();
            foreach (var cn in catNames)
            {
                // Names that the running API's enum does not contain are skipped instead of
                // throwing, so the list may name categories some Revit builds lack.
                if (Enum.TryParse(cn, out BuiltInCategory cat)) filters.Add(new ElementCategoryFilter(cat));
            }
            var elementsList = new List<object>();
            // Maps level id to name, so elements resolve their level name without another
            // GetElement call.
            Dictionary<long, string> levelNames = new Dictionary<long, string>();

            foreach (var lvl in levels)
            {
                levelNames[lvl.id] = lvl.name;
            }

            // EXPORTACIÓN UNIFICADA CON CONTEXTO DE NIVEL Y GEOMETRÍA LIGERA
            var elements = new FilteredElementCollector(doc).WherePasses(new LogicalOrFilter(filters)).WhereElementIsNotElementType();
            // Each element goes through geometry, material fallback, level, quantities and
            // metadata, and is only emitted when it yields at least one triangle.
            foreach (Element elem in elements)
            {
                // View-specific elements and elements without a category are skipped.
                if (elem == null || elem.ViewSpecific || elem.Category == null) continue;
                // The category id value is cast to the enum. A non-built-in category maps to no
                // listed value and so gets Medium detail.
                BuiltInCategory bic = (BuiltInCategory)elem.Category.Id.Value;

                // Elección de opciones de geometría según la categoría
                Options dynOpt = coarseCats.Contains(bic) ? optCoarse : optMedium;
                GeometryElement geo = elem.get_Geometry(dynOpt);
                if (geo == null) continue;

                // Inicializar buckets de extracción por material independientes por elemento
                elemCatName = elem.Category.Name ?? "Elemento";
                var (fam, typ) = GetTypeNames(elem);       // Family + Type reales (cache, UNA llamada por tipo único)
                elemTypeName = typ;
                // Curtain wall panels whose type or family name reads as glass are forced to a
                // glass fallback with 0.30 opacity.
                bool isGlassCat = elem.Category.BuiltInCategory == BuiltInCategory.OST_CurtainWallPanels && IsGlassName(typ + " " + fam);
                elemPrimaryMatName = "";
                // Default fallback: the keyword colour with full opacity, flagged as not traced.
                elemFallbackMat = ("", FallbackColorByCategory(elemCatName, fam, typ), isGlassCat ? 0.30 : 1.0, true);
                if (isGlassCat) elemFallbackMat = ("Cristal", "#67b7e1", 0.30, false);
                try
                {
                    // Scans the element's non-paint materials. The first named one becomes the
                    // reported material, and the first traced one replaces the fallback and ends
                    // the scan. Exceptions leave the fallback already chosen.
                    foreach (var matId in elem.GetMaterialIds(false))
                    {
                        var m = GetMat(matId, elemCatName, elemTypeName);
                        if (!string.IsNullOrEmpty(m.nm) && string.IsNullOrEmpty(elemPrimaryMatName)) elemPrimaryMatName = m.nm;
                        if (!m.fb) { elemFallbackMat = m; break; }
                    }
                }
                catch { }
                // New buckets and a zero triangle count are needed for each element, because the
                // local functions write into these shared variables.
                elemBuckets = new Dictionary<string, (List<double> V, List<int> I, string col, double alpha)>();
                elemTriCount = 0;

                // Extraer geometría
                ProcessGeomToMesh(geo);
                if (elemBuckets.Count == 0) continue;
                // Only buckets holding at least one triangle become submeshes, each with its
                // colour, opacity and its own vertex and index arrays.
                var buckets = elemBuckets.Values.Where(b => b.I.Count >= 3).Select(b => new { fallbackColor = b.col, opacity = b.alpha, vertices = b.V, indices = b.I }).ToList();
                if (buckets.Count == 0) continue;

                // Nivel según el LevelId del elemento.
                long elemLevelId = elem.LevelId != null && elem.LevelId != ElementId.InvalidElementId ? elem.LevelId.Value : 0;
                // A level id missing from the map, including 0 for no level, is reported as "Nivel
                // General".
                string elemLevelName = levelNames.TryGetValue(elemLevelId, out var ln) ? ln : "Nivel General";

                // Si el elemento no tiene LevelId, se toma de su parámetro de nivel
                if (elemLevelId <= 0)
                {
                    // Elements without a LevelId try three level parameters in order. The first
                    // that exists is used, even if it does not hold a valid id.
                    try
                    {
                        // Nivel de familia primero; luego nivel de referencia y, por último, restricción de base del muro
                        var p = elem.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)
                                ?? elem.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)
                                ?? elem.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                        // Only a valid id replaces the level. If that id is not among the
                        // collected levels, the id is updated but the name stays "Nivel General".
                        if (p != null && p.AsElementId() != ElementId.InvalidElementId)
                        {
                            elemLevelId = p.AsElementId().Value;
                            if (levelNames.TryGetValue(elemLevelId, out var ln2)) elemLevelName = ln2;
                        }
                    }
                    catch { }
                }

                // Cantidades y metadatos: área (pies² → m²), volumen (pies³ → m³), longitud (pies → m),
                // marca y comentarios. Cada lectura es opcional.
                double dArea = 0, dVol = 0, dLen = 0;
                string dComm = "", dMark = "";
                try
                {
                    var pArea = elem.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                    // Square feet to square metres uses 0.3048² = 0.09290304, so 100 ft² becomes
                    // 9.29 m².
                    if (pArea != null && pArea.HasValue) dArea = Math.Round(pArea.AsDouble() * 0.09290304, 3);   // pies² → m²
                    var pVol = elem.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
                    // Cubic feet to cubic metres uses 0.3048³, so 100 ft³ becomes 2.832 m³.
                    if (pVol != null && pVol.HasValue) dVol = Math.Round(pVol.AsDouble() * 0.0283168465920, 3);   // pies³ → m³
                    var pLen = elem.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                    if (pLen != null && pLen.HasValue) dLen = Math.Round(pLen.AsDouble() * FtToM, 3);
                    var pMark = elem.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    if (pMark != null && pMark.HasValue) dMark = pMark.AsString() ?? "";
                    var pComm = elem.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (pComm != null && pComm.HasValue) dComm = pComm.AsString() ?? "";
                }
                catch { }

                // Zero quantities are emitted as null rather than 0. The material falls back to
                // the category name when no traced material name was found.
                elementsList.Add(new {
                    id = elem.Id.Value, revitId = elem.Id.Value, uniqueId = elem.UniqueId,
                    name = elem.Name, family = fam, typeName = typ, category = elemCatName,
                    workset = GetWsName(elem), levelId = elemLevelId, levelName = elemLevelName,
                    material = string.IsNullOrEmpty(elemPrimaryMatName) ? elemCatName : elemPrimaryMatName,
                    mark = dMark, comments = dComm,
                    areaM2 = dArea > 0 ? (double?)dArea : null,        // m²
                    volumeM3 = dVol > 0 ? (double?)dVol : null,        // m³
                    lengthM = dLen > 0 ? (double?)dLen : null,         // m
                    submeshes = buckets
                });
            }

            // Volcado JSON optimizado (sin indentación para minimizar tamaño de archivo JSON de geometría BIM)
            var outObj = new {
                status = "success",
                project = doc.Title,
                currentRevision = ModelChangeTracker.CurrentRevision,
                revision = ModelChangeTracker.CurrentRevision,
                isDelta = false,
                upToDate = false,
                fullSnapshot = true,
                syncedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                syncVersion = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                level = new { id = 0, name = "Modelo Completo (Todos los Niveles)", elevationM = 0.0 },
                counts = new { levels = levels.Count, grids = gridsOut.Count, elements = elementsList.Count },
                levels = levels,
                grids = gridsOut,
                elements = elementsList
            };
            // Compact output keeps the large geometry payload small. This export is returned
            // without being saved locally.
            return JsonConvert.SerializeObject(outObj, Formatting.None);
        }

        /// <summary>
        /// Extrae un elemento Revit individual en la misma estructura JSON de un nivel del mapa.
        /// Se usa para exportación incremental — solo serializa los elementos que cambiaron.
        /// </summary>
        public static object ExtractSingleElement(Document doc, Element elem, Func<Element, object> extractMesh)
        {
            // Returns null for missing or uncategorized elements, and the incremental export
            // leaves those out of its lists.
            if (elem == null) return null;
            var cat = elem.Category;
            if (cat == null) return null;

            long elementId = elem.Id.Value;
            string uniqueId = elem.UniqueId;
            string name = elem.Name;
            // When the type cannot be resolved, the element's own name stands in for the type
            // name.
            string typeName = doc.GetElement(elem.GetTypeId())?.Name ?? name;
            // A level id of 0 means no level. The name is resolved only when a positive id points
            // to a Level.
            long levelId = elem.LevelId != null && elem.LevelId != ElementId.InvalidElementId ? elem.LevelId.Value : 0;
            string levelName = "Nivel General";
            if (levelId > 0)
            {
                var lvl = doc.GetElement(elem.LevelId) as Level;
                if (lvl != null) levelName = lvl.Name;
            }

            // Determinar tipo/categoría
            BuiltInCategory bic = (BuiltInCategory)cat.Id.Value;
            // Categories not handled below keep the generic "element" type and their Revit
            // category name.
            string type = "element";
            string categoryName = cat.Name;
            double[] p1 = null, p2 = null;

            // Framing is labelled "beam" and gets 3D start and end points, but only when its
            // location is a straight line.
            if (bic == BuiltInCategory.OST_StructuralFraming)
            {
                type = "beam";
                categoryName = "Armazón estructural";
                if (elem.Location is LocationCurve lc && lc.Curve is Line ln)
                {
                    var ep1 = ln.GetEndPoint(0);
                    var ep2 = ln.GetEndPoint(1);
                    p1 = new[] { Math.Round(ep1.X * FtToM, 3), Math.Round(ep1.Y * FtToM, 3), Math.Round(ep1.Z * FtToM, 3) };
                    p2 = new[] { Math.Round(ep2.X * FtToM, 3), Math.Round(ep2.Y * FtToM, 3), Math.Round(ep2.Z * FtToM, 3) };
                }
            }
            else if (bic == BuiltInCategory.OST_StructuralColumns || bic == BuiltInCategory.OST_Columns)
            {
                type = "column";
                categoryName = "Pilares estructurales";
            }
            else if (bic == BuiltInCategory.OST_Floors)
            {
                type = "floor";
                categoryName = "Suelos";
            }
            else if (bic == BuiltInCategory.OST_Walls)
            {
                type = "wall";
                categoryName = "Muros";
            }
            else if (bic == BuiltInCategory.OST_StructuralFoundation)
            {
                type = "foundation";
                categoryName = "Cimentación estructural";
            }
            else if (bic == BuiltInCategory.OST_Grids)
            {
                type = "grid";
                categoryName = "Ejes";
                // Grids get 2D endpoints like the grid lists of the full exports, stored in the
                // same start and end fields.
                if (elem is Grid g && g.Curve is Line gln)
                {
                    var gp1 = gln.GetEndPoint(0);
                    var gp2 = gln.GetEndPoint(1);
                    p1 = new[] { Math.Round(gp1.X * FtToM, 3), Math.Round(gp1.Y * FtToM, 3) };
                    p2 = new[] { Math.Round(gp2.X * FtToM, 3), Math.Round(gp2.Y * FtToM, 3) };
                }
            }

            // Mesh
            object mesh = extractMesh(elem);

            // Parámetros extra útiles para IA
            var parameters = new Dictionary<string, string>();
            // Copies every parameter that has a value and a name. The unit-formatted AsValueString
            // is preferred, with AsString as the fallback. Values of 100 characters or more are
            // dropped, and when two parameters share a name the later one overwrites the earlier.
            foreach (Parameter p in elem.Parameters)
            {
                if (!p.HasValue) continue;
                string pName = p.Definition?.Name;
                if (string.IsNullOrEmpty(pName)) continue;
                string val = p.AsValueString();
                if (string.IsNullOrEmpty(val)) val = p.AsString();
                if (!string.IsNullOrEmpty(val) && val.Length < 100)
                {
                    parameters[pName] = val;
                }
            }

            // Uses the same field names as the category-snapshot entries, with elemType and
            // parameters added, so a client can merge a changed element into a full snapshot.
            return new
            {
                id = elementId,
                revitElementId = elementId,
                uniqueId = uniqueId,
                name = name,
                typeName = typeName,
                category = categoryName,
                elemType = type,
                levelId = levelId,
                levelName = levelName,
                start = p1,
                end = p2,
                mesh = mesh,
                parameters = parameters
            };
        }

        /// <summary>
        /// Exporta solo los delta de elementos (added, updated, deleted) desde una revisión dada.
        /// Más rápido para sincronización — solo envía lo que cambió.
        /// </summary>
        public static string ExportIncrementalChanges(Document doc, long sinceRevision)
        {
            // When the client already has the current revision, an empty payload with upToDate
            // true is returned. Each list appears under two key names, matching the delta payload
            // below.
            if (sinceRevision == ModelChangeTracker.CurrentRevision)
            {
                // Sin cambios
                var noChangeData = new
                {
                    status = "success",
                    project = doc.Title,
                    upToDate = true,
                    isDelta = false,
                    fullSnapshot = false,
                    currentRevision = ModelChangeTracker.CurrentRevision,
                    sinceRevision = sinceRevision,
                    timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    counts = new { added = 0, modified = 0, deleted = 0 },
                    added = new List<object>(),
                    modified = new List<object>(),
                    deleted = new List<long>(),
                    addedElements = new List<object>(),
                    modifiedElements = new List<object>(),
                    deletedIds = new List<long>()
                };
                return JsonConvert.SerializeObject(noChangeData);
            }

            List<RevisionDelta> deltas;
            // When the tracker cannot cover the requested range, the full category snapshot is
            // returned instead. It is marked fullSnapshot true and is also written to the local
            // folders.
            if (!ModelChangeTracker.CanProvideDelta(sinceRevision, out deltas))
            {
                // Delta no disponible, fallback a full export
                return ExportFullModelGeometry(doc);
            }

            // Collapses all deltas since the requested revision into three id sets: added, updated
            // and deleted.
            var (added, updated, deleted) = ModelChangeTracker.AggregateDeltas(deltas);
            // One extractor delegate is shared by every changed element, and it allocates fresh
            // buffers on each call.
            var extractMesh = CreateMeshExtractor();

            // Extraer elementos añadidos y actualizados
            var addedElements = new List<object>();
            foreach (long eid in added)
            {
                // Ids that no longer resolve in the document are skipped, so the added and
                // modified counts can be lower than the tracker's sets.
                Element elem = doc.GetElement(new ElementId(eid));
                if (elem == null) continue;
                var extracted = ExtractSingleElement(doc, elem, extractMesh);
                if (extracted != null) addedElements.Add(extracted);
            }

            var updatedElements = new List<object>();
            foreach (long eid in updated)
            {
                Element elem = doc.GetElement(new ElementId(eid));
                if (elem == null) continue;
                var extracted = ExtractSingleElement(doc, elem, extractMesh);
                if (extracted != null) updatedElements.Add(extracted);
            }

            // Deleted ids are passed through exactly as the tracker reports them, without looking
            // them up in the document.
            var incrementalData = new
            {
                status = "success",
                project = doc.Title,
                upToDate = false,
                isDelta = true,
                fullSnapshot = false,
                currentRevision = ModelChangeTracker.CurrentRevision,
                sinceRevision = sinceRevision,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                counts = new { added = addedElements.Count, modified = updatedElements.Count, deleted = deleted.Count },
                added = addedElements,
                modified = updatedElements,
                deleted = deleted.ToList(),
                addedElements = addedElements,
                modifiedElements = updatedElements,
                deletedIds = deleted.ToList()
            };

            return JsonConvert.SerializeObject(incrementalData);
        }

        public static string ExportLevelGeometry(Document doc, string levelFilter = "-02. Sotano 2")
        {
            // The keywords "all", "full" and "completo" (any case) switch to the per-element,
            // material-grouped export, which returns compact JSON and writes nothing to disk.
            if (string.Equals(levelFilter, "all", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(levelFilter, "full", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(levelFilter, "completo", StringComparison.OrdinalIgnoreCase))
            {
                return ExportBelnelinFullModel(doc);
            }

            var levels = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Levels)
                .WhereElementIsNotElementType()
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();

            // Robustez: si el nivel de corte indicado no existe exactamente, buscar coincidencia parcial y, si no, usar
            // el PRIMER nivel del modelo (el más bajo).
            string cleanFilter = CleanAscii(levelFilter);
            // Names are compared after CleanAscii, and the match works in both directions.
            // Example: "-02. Sotano 2" and a level "02 Sótano 2" both clean to "02sotano2". A
            // level named "Sotano" also matches, because the filter contains "sotano". The lowest
            // matching level wins, and the lowest level overall is used when nothing matches.
            var targetLevel = levels.FirstOrDefault(l => {
                string cleanName = CleanAscii(l.Name);
                return cleanName.Contains(cleanFilter) || cleanFilter.Contains(cleanName);
            }) ?? levels.FirstOrDefault();

            // Only reachable when the model has no levels at all.
            if (targetLevel == null)
                throw new Exception("No se encontró el nivel objetivo en el modelo.");

            // The elevation stays in feet and is taken from the internal origin, like the bounding
            // boxes it is compared with. Every tolerance below is written in metres and divided
            // by FtToM so the comparison happens in feet.
            double zLevel = targetLevel.ProjectElevation;

            // Función para extraer malla triangulada de un elemento (optimizada)
            Func<Element, object> extractMesh = delegate(Element elem)
            {
                // Same triangulation as the category snapshot: Fine detail, solids above 0.0001
                // ft³, and instances walked recursively.
                var opts = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false };
                GeometryElement geo = elem.get_Geometry(opts);
                if (geo == null) return null;

                var vertices = new List<double>();
                var indices = new List<int>();

                Action<GeometryElement> processGeom = null;
                processGeom = (gElem) =>
                {
                    foreach (GeometryObject obj in gElem)
                    {
                        if (obj is Solid solid && solid.Volume > 0.0001)
                        {
                            foreach (Face face in solid.Faces)
                            {
                                Mesh mesh = face.Triangulate();
                                if (mesh == null) continue;
                                
                                // Shifts each face's local indices past the vertices already
                                // stored. This is the same offset rule as the other extractors.
                                int offset = vertices.Count / 3;

                                for (int i = 0; i < mesh.Vertices.Count; i++)
                                {
                                    XYZ pt = mesh.Vertices[i];
                                    vertices.Add(Math.Round(pt.X * FtToM, 4));
                                    vertices.Add(Math.Round(pt.Y * FtToM, 4));
                                    vertices.Add(Math.Round(pt.Z * FtToM, 4));
                                }
                                
                                for (int i = 0; i < mesh.NumTriangles; i++)
                                {
                                    MeshTriangle tri = mesh.get_Triangle(i);
                                    indices.Add(offset + (int)tri.get_Index(0));
                                    indices.Add(offset + (int)tri.get_Index(1));
                                    indices.Add(offset + (int)tri.get_Index(2));
                                }
                            }
                        }
                        else if (obj is GeometryInstance inst)
                        {
                            GeometryElement instGeo = inst.GetInstanceGeometry();
                            if (instGeo != null) processGeom(instGeo);
                        }
                    }
                };

                processGeom(geo);
                if (vertices.Count == 0) return null;

                return new { vertices = vertices, indices = indices };
            };

            // 3. Extraer Ejes de Malla (Grids)
            var gridsOut = new List<object>();
            var grids = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Grids)
                .WhereElementIsNotElementType()
                .Cast<Grid>()
                .ToList();

            foreach (Grid g in grids)
            {
                if (g.Curve is Line l)
                {
                    XYZ p1 = l.GetEndPoint(0);
                    XYZ p2 = l.GetEndPoint(1);
                    gridsOut.Add(new {
                        id = g.Id.Value,
                        name = g.Name,
                        start = new[] { Math.Round(p1.X * FtToM, 3), Math.Round(p1.Y * FtToM, 3) },
                        end = new[] { Math.Round(p2.X * FtToM, 3), Math.Round(p2.Y * FtToM, 3) }
                    });
                }
            }

            // 4. Extraer Losas (Floors)
            var floorsOut = new List<object>();
            var floors = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType();

            foreach (Element f in floors)
            {
                // A null owner view gives the model bounding box. Elements without one are
                // skipped, even when they sit on the target level.
                BoundingBoxXYZ bb = f.get_BoundingBox(null);
                if (bb != null)
                {
                    // The box's mid-height is compared with the level. 3.5 m divided by FtToM is
                    // about 11.48 ft, so a floor whose middle lies 1 ft below the level passes,
                    // and so does any floor hosted on the level.
                    double z = (bb.Min.Z + bb.Max.Z) / 2.0;
                    if (Math.Abs(z - zLevel) < 3.5 / FtToM || f.LevelId == targetLevel.Id)
                    {
                        var mesh = extractMesh(f);
                        if (mesh != null)
                        {
                            floorsOut.Add(new {
                                id = f.Id.Value,
                                name = f.Name,
                                typeName = doc.GetElement(f.GetTypeId())?.Name ?? "Losa",
                                mesh = mesh
                            });
                        }
                    }
                }
            }

            // 6. Extraer Vigas Estructurales (Structural Framing)
            var beamsOut = new List<object>();
            var beams = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>();

            foreach (FamilyInstance b in beams)
            {
                BoundingBoxXYZ bb = b.get_BoundingBox(null);
                if (bb != null)
                {
                    double z = (bb.Min.Z + bb.Max.Z) / 2.0;
                    // Beams use a tighter window of 2.8 m (about 9.19 ft) around the level, or any
                    // beam whose LevelId is the target level.
                    if (Math.Abs(z - zLevel) < 2.8 / FtToM || b.LevelId == targetLevel.Id)
                    {
                        var mesh = extractMesh(b);
                        if (mesh != null)
                        {
                            double[] beamP1 = null;
                            double[] beamP2 = null;

                            if (b.Location is LocationCurve lc && lc.Curve is Line ln)
                            {
                                XYZ p1 = ln.GetEndPoint(0);
                                XYZ p2 = ln.GetEndPoint(1);
                                beamP1 = new[] { Math.Round(p1.X * FtToM, 3), Math.Round(p1.Y * FtToM, 3), Math.Round(p1.Z * FtToM, 3) };
                                beamP2 = new[] { Math.Round(p2.X * FtToM, 3), Math.Round(p2.Y * FtToM, 3), Math.Round(p2.Z * FtToM, 3) };
                            }

                            beamsOut.Add(new {
                                id = b.Id.Value,
                                name = b.Name,
                                typeName = doc.GetElement(b.GetTypeId())?.Name ?? "Viga",
                                start = beamP1,
                                end = beamP2,
                                mesh = mesh
                            });
                        }
                    }
                }
            }

            // 7. Extraer Columnas Estructurales (Structural Columns & Columns)
            var colsOut = new List<object>();
            var colsFilter = new LogicalOrFilter(
                new ElementCategoryFilter(BuiltInCategory.OST_StructuralColumns),
                new ElementCategoryFilter(BuiltInCategory.OST_Columns)
            );
            var cols = new FilteredElementCollector(doc)
                .WherePasses(colsFilter)
                .WhereElementIsNotElementType();

            foreach (Element p in cols)
            {
                BoundingBoxXYZ bb = p.get_BoundingBox(null);
                if (bb != null)
                {
                    double z = (bb.Min.Z + bb.Max.Z) / 2.0;
                    // Columns can span storeys, so they get the widest window: 4.5 m (about 14.76
                    // ft) from their mid-height.
                    if (Math.Abs(z - zLevel) < 4.5 / FtToM || p.LevelId == targetLevel.Id)
                    {
                        var mesh = extractMesh(p);
                        if (mesh != null)
                        {
                            colsOut.Add(new {
                                id = p.Id.Value,
                                name = p.Name,
                                typeName = doc.GetElement(p.GetTypeId())?.Name ?? "Columna",
                                mesh = mesh
                            });
                        }
                    }
                }
            }

            // 8. Extraer Muros (Walls)
            var wallsOut = new List<object>();
            var walls = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType();

            foreach (Element w in walls)
            {
                BoundingBoxXYZ bb = w.get_BoundingBox(null);
                if (bb != null)
                {
                    double minZ = bb.Min.Z;
                    double maxZ = bb.Max.Z;
                    // Walls are tested for overlap instead of by midpoint: the box must reach
                    // within 1.5 m above and below the level. Example: with the level at 0 ft, a
                    // wall from 2 ft to 12 ft passes because 2 ≤ 4.92.
                    if ((minZ <= zLevel + 1.5 / FtToM && maxZ >= zLevel - 1.5 / FtToM) || w.LevelId == targetLevel.Id)
                    {
                        var mesh = extractMesh(w);
                        if (mesh != null)
                        {
                            wallsOut.Add(new {
                                id = w.Id.Value,
                                name = w.Name,
                                typeName = doc.GetElement(w.GetTypeId())?.Name ?? "Muro",
                                mesh = mesh
                            });
                        }
                    }
                }
            }

            // 9. Extraer Cimentación (Foundation)
            var foundationsOut = new List<object>();
            var foundations = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType();

            foreach (Element fnd in foundations)
            {
                BoundingBoxXYZ bb = fnd.get_BoundingBox(null);
                if (bb != null)
                {
                    double z = (bb.Min.Z + bb.Max.Z) / 2.0;
                    // Foundations are kept when their mid-height lies within 4.0 m (about 13.12
                    // ft) of the level or when they are hosted on it.
                    if (Math.Abs(z - zLevel) < 4.0 / FtToM || fnd.LevelId == targetLevel.Id)
                    {
                        var mesh = extractMesh(fnd);
                        if (mesh != null)
                        {
                            foundationsOut.Add(new {
                                id = fnd.Id.Value,
                                name = fnd.Name,
                                typeName = doc.GetElement(fnd.GetTypeId())?.Name ?? "Cimentación",
                                mesh = mesh
                            });
                        }
                    }
                }
            }

            // 10. Extraer Escaleras y Rampas (Stairs & Ramps)
            var circOut = new List<object>();
            var circFilter = new LogicalOrFilter(
                new ElementCategoryFilter(BuiltInCategory.OST_Stairs),
                new ElementCategoryFilter(BuiltInCategory.OST_Ramps)
            );
            var circ = new FilteredElementCollector(doc)
                .WherePasses(circFilter)
                .WhereElementIsNotElementType();

            foreach (Element c in circ)
            {
                BoundingBoxXYZ bb = c.get_BoundingBox(null);
                if (bb != null)
                {
                    double z = (bb.Min.Z + bb.Max.Z) / 2.0;
                    // Stairs and ramps use the same 4.0 m window as foundations.
                    if (Math.Abs(z - zLevel) < 4.0 / FtToM || c.LevelId == targetLevel.Id)
                    {
                        var mesh = extractMesh(c);
                        if (mesh != null)
                        {
                            circOut.Add(new {
                                id = c.Id.Value,
                                name = c.Name,
                                typeName = doc.GetElement(c.GetTypeId())?.Name ?? "Escalera/Rampa",
                                mesh = mesh
                            });
                        }
                    }
                }
            }

            // The level block reports Level.Elevation in metres, while the filtering above used
            // ProjectElevation in feet.
            var geometryData = new
            {
                status = "success",
                project = doc.Title,
                level = new { id = targetLevel.Id.Value, name = targetLevel.Name, elevationM = Math.Round(targetLevel.Elevation * FtToM, 3) },
                counts = new {
                    grids = gridsOut.Count,
                    floors = floorsOut.Count,
                    beams = beamsOut.Count,
                    columns = colsOut.Count,
                    walls = wallsOut.Count,
                    foundations = foundationsOut.Count,
                    stairs = circOut.Count
                },
                grids = gridsOut,
                floors = floorsOut,
                beams = beamsOut,
                columns = colsOut,
                walls = wallsOut,
                foundations = foundationsOut,
                stairs = circOut
            };

            string jsonOut = JsonConvert.SerializeObject(geometryData, Formatting.Indented);
            // This level slice is written to the same file names as the full snapshot, so the most
            // recent export overwrites the earlier one.
            SaveGeometryLocally(jsonOut);

            return jsonOut;
        }

        /// <summary>
        /// Returns a delegate with the same triangulation as the inline extractors. Each call
        /// allocates new lists, so one delegate can serve many elements.
        /// </summary>
        private static Func<Element, object> CreateMeshExtractor()
        {
            return delegate(Element elem)
            {
                var opts = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false };
                GeometryElement geo = elem.get_Geometry(opts);
                if (geo == null) return null;

                var vertices = new List<double>();
                var indices = new List<int>();

                Action<GeometryElement> processGeom = null;
                processGeom = (gElem) =>
                {
                    foreach (GeometryObject obj in gElem)
                    {
                        if (obj is Solid solid && solid.Volume > 0.0001)
                        {
                            foreach (Face face in solid.Faces)
                            {
                                Mesh mesh = face.Triangulate();
                                if (mesh == null) continue;
                                // Vertex count so far, used to rebase this face's triangle indices
                                // into the shared arrays.
                                int offset = vertices.Count / 3;

                                for (int i = 0; i < mesh.Vertices.Count; i++)
                                {
                                    XYZ pt = mesh.Vertices[i];
                                    vertices.Add(Math.Round(pt.X * FtToM, 4));
                                    vertices.Add(Math.Round(pt.Y * FtToM, 4));
                                    vertices.Add(Math.Round(pt.Z * FtToM, 4));
                                }
                                for (int i = 0; i < mesh.NumTriangles; i++)
                                {
                                    MeshTriangle tri = mesh.get_Triangle(i);
                                    indices.Add(offset + (int)tri.get_Index(0));
                                    indices.Add(offset + (int)tri.get_Index(1));
                                    indices.Add(offset + (int)tri.get_Index(2));
                                }
                            }
                        }
                        else if (obj is GeometryInstance inst)
                        {
                            GeometryElement instGeo = inst.GetInstanceGeometry();
                            if (instGeo != null) processGeom(instGeo);
                        }
                    }
                };

                processGeom(geo);
                // Null for elements without triangulated solids, so callers can skip them.
                if (vertices.Count == 0) return null;
                return new { vertices = vertices, indices = indices };
            };
        }

        /// <summary>
        /// Writes the same JSON under two file names into each folder that already exists. Every
        /// failure is swallowed, so exporting never fails because of disk access.
        /// </summary>
        private static void SaveGeometryLocally(string jsonOut)
        {
            try
            {
                // Carpetas de respaldo (standalone / previas)
                string[] backupDirs = new[] {
                    @"w:\Recursos Proyectos\10. Antigravity\MAT - Ixlatec\LANMETRA",
                    @"w:\Recursos Proyectos\10. Antigravity\MAT - Ixlatec",
                    @"d:\Recursos Proyectos\10. Antigravity\MAT - Ixlatec\LANMETRA",
                    @"d:\Recursos Proyectos\10. Antigravity\MAT - Ixlatec"
                };
                // Each backup folder has its own try block, so one unwritable folder does not stop
                // the others.
                foreach (var dir in backupDirs)
                {
                    if (Directory.Exists(dir))
                    {
                        try {
                            File.WriteAllText(Path.Combine(dir, "full_revit_geometry.json"), jsonOut);
                            File.WriteAllText(Path.Combine(dir, "sotano03_revit_geometry.json"), jsonOut);
                        } catch { }
                    }
                }

                // Workspace principal (ruta fija verificada, copilot/src/data)
                string wsDir = GetWorkspaceDataDirectory();
                // The workspace folder is only written when it exists; unlike the electrical
                // saver, this method does not create it.
                if (Directory.Exists(wsDir))
                {
                    string spath = Path.Combine(wsDir, "sotano03_revit_geometry.json");
                    string fpath = Path.Combine(wsDir, "full_revit_geometry.json");
                    File.WriteAllText(spath, jsonOut);
                    File.WriteAllText(fpath, jsonOut);
                }

                // Respaldo en 'dist/data' si existe (para compatibilidad con versiones compiladas)
                string distDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(wsDir, @"..\..\dist\data"));
                if (Directory.Exists(distDir))
                {
                    Directory.CreateDirectory(distDir);
                    File.WriteAllText(Path.Combine(distDir, "sotano03_revit_geometry.json"), jsonOut);
                    File.WriteAllText(Path.Combine(distDir, "full_revit_geometry.json"), jsonOut);
                }
            }
            catch { }
        }

        // Exporta la geometría de las instalaciones eléctricas (charolas, tuberías conduit, equipos, luminarias y
        // dispositivos) junto con muros, losas y columnas de referencia.
        public static string ExportElectricalGeometry(Document doc, string levelFilter = "all")
        {
            // 1. Extraer Niveles completos del proyecto basados en cota Z
            var levels = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Levels)
                .WhereElementIsNotElementType()
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList()
                .Select(lvl => new {
                    id = lvl.Id.Value,
                    name = lvl.Name,
                    elevationM = Math.Round(lvl.Elevation * FtToM, 3)
                }).ToList();

            // Extractor de malla triangulada
            Func<Element, object> extractMesh = CreateMeshExtractor();

            // 3. Ejes y Cuadrículas (Grids)
            var gridsOut = new List<object>();
            var grids = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Grids)
                .WhereElementIsNotElementType()
                .Cast<Grid>();

            foreach (Grid g in grids)
            {
                if (g.Curve is Line l)
                {
                    XYZ p1 = l.GetEndPoint(0);
                    XYZ p2 = l.GetEndPoint(1);
                    gridsOut.Add(new {
                        id = g.Id.Value,
                        name = g.Name,
                        start = new[] { Math.Round(p1.X * FtToM, 3), Math.Round(p1.Y * FtToM, 3) },
                        end = new[] { Math.Round(p2.X * FtToM, 3), Math.Round(p2.Y * FtToM, 3) }
                    });
                }
            }

            // 4. Canastillas/Charolas (Cable Trays) y sus conectores
            var pathsOut = new List<object>();
            var pathsFilter = new LogicalOrFilter(
                new ElementCategoryFilter(BuiltInCategory.OST_CableTray),
                new ElementCategoryFilter(BuiltInCategory.OST_CableTrayFitting)
            );
            var paths = new FilteredElementCollector(doc)
                .WherePasses(pathsFilter)
                .WhereElementIsNotElementType();

            // Cable trays and their fittings share one list. Elements whose location is not a
            // straight curve keep null ends and a zero length, which the output replaces with 1.0.
            foreach (Element p in paths)
            {
                var mesh = extractMesh(p);
                if (mesh != null)
                {
                    var lvl = doc.GetElement(p.LevelId) as Level;
                    double[] startPt = null;
                    double[] endPt = null;
                    double length = 0.0;
                    
                    if (p.Location is LocationCurve lc && lc.Curve is Line ln)
                    {
                        XYZ p1 = ln.GetEndPoint(0);
                        XYZ p2 = ln.GetEndPoint(1);
                        startPt = new[] { Math.Round(p1.X * FtToM, 3), Math.Round(p1.Y * FtToM, 3), Math.Round(p1.Z * FtToM, 3) };
                        endPt = new[] { Math.Round(p2.X * FtToM, 3), Math.Round(p2.Y * FtToM, 3), Math.Round(p2.Z * FtToM, 3) };
                        length = Math.Round(ln.Length * FtToM, 2);
                    }

                    // Tray size parameters are in feet and become millimetres via FtToM × 1000, so
                    // 1 ft becomes 304.8 mm. Missing or zero values are emitted as 300 by 100 mm.
                    double widthMm = Math.Round(GetDoubleParam(p, "Width", BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM) * FtToM * 1000, 1);
                    double heightMm = Math.Round(GetDoubleParam(p, "Height", BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM) * FtToM * 1000, 1);
                    
                    pathsOut.Add(new {
                        id = p.Id.Value,
                        revitId = p.Id.Value,
                        name = p.Name,
                        typeName = doc.GetElement(p.GetTypeId())?.Name ?? p.Name,
                        category = p.Category?.Name ?? "CableTray",
                        discipline = "conduit_trays",
                        levelId = p.LevelId.Value,
                        levelName = lvl?.Name ?? "Nivel General",
                        start = startPt,
                        end = endPt,
                        lengthM = length > 0 ? length : 1.0,
                        widthMm = widthMm > 0 ? widthMm : 300,
                        heightMm = heightMm > 0 ? heightMm : 100,
                        trayType = p.Name.Contains("Canastilla") ? "Canastilla" : "Escalera",
                        mesh = mesh
                    });
                }
            }

            // 5. Tuberías Conduit (PVC/EMT) y sus conectores
            var conduitsOut = new List<object>();
            var conduitsFilter = new LogicalOrFilter(
                new ElementCategoryFilter(BuiltInCategory.OST_Conduit),
                new ElementCategoryFilter(BuiltInCategory.OST_ConduitFitting)
            );
            var conduits = new FilteredElementCollector(doc)
                .WherePasses(conduitsFilter)
                .WhereElementIsNotElementType();

            foreach (Element rp in conduits)
            {
                var mesh = extractMesh(rp);
                if (mesh != null)
                {
                    var lvl = doc.GetElement(rp.LevelId) as Level;
                    double[] startPt = null;
                    double[] endPt = null;
                    double length = 0.0;
                    
                    if (rp.Location is LocationCurve lc && lc.Curve is Line ln)
                    {
                        XYZ p1 = ln.GetEndPoint(0);
                        XYZ p2 = ln.GetEndPoint(1);
                        startPt = new[] { Math.Round(p1.X * FtToM, 3), Math.Round(p1.Y * FtToM, 3), Math.Round(p1.Z * FtToM, 3) };
                        endPt = new[] { Math.Round(p2.X * FtToM, 3), Math.Round(p2.Y * FtToM, 3), Math.Round(p2.Z * FtToM, 3) };
                        length = Math.Round(ln.Length * FtToM, 2);
                    }

                    // Diameter comes first from the built-in parameter in feet converted to
                    // millimetres. If that is not positive, a "Trade Size" parameter scaled by
                    // 25.4 is used, and 27 mm is the final default.
                    double diameterMm = Math.Round(GetDoubleParam(rp, "Diameter", BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM) * FtToM * 1000, 1);
                    if (diameterMm <= 0) diameterMm = Math.Round(GetDoubleParam(rp, "Trade Size") * 25.4, 1);
                    
                    conduitsOut.Add(new {
                        id = rp.Id.Value,
                        revitId = rp.Id.Value,
                        name = rp.Name,
                        typeName = doc.GetElement(rp.GetTypeId())?.Name ?? rp.Name,
                        category = rp.Category?.Name ?? "Conduit",
                        discipline = "conduit_trays",
                        levelId = rp.LevelId.Value,
                        levelName = lvl?.Name ?? "Nivel General",
                        start = startPt,
                        end = endPt,
                        lengthM = length > 0 ? length : 0.8,
                        diameterMm = diameterMm > 0 ? diameterMm : 27,
                        conduitType = rp.Name.Contains("PVC") ? "PVC" : "EMT",
                        wireGauge = GetStrParam(rp, "Conductor") ?? "3#12 AWG + 1#12 T",
                        mesh = mesh
                    });
                }
            }

            // 7. Paneles Eléctricos (Electrical Panels)
            var switchgearOut = new List<object>();
            var switchgear = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType();

            foreach (Element eq in switchgear)
            {
                var mesh = extractMesh(eq);
                if (mesh != null)
                {
                    var lvl = doc.GetElement(eq.LevelId) as Level;
                    double[] locPt = null;
                    // Only point-located equipment gets a position, and other location kinds leave
                    // it null.
                    if (eq.Location is LocationPoint lp)
                    {
                        XYZ pt = lp.Point;
                        locPt = new[] { Math.Round(pt.X * FtToM, 3), Math.Round(pt.Y * FtToM, 3), Math.Round(pt.Z * FtToM, 3) };
                    }

                    // The panel name comes from the built-in parameter, then a parameter called
                    // "Panel Name", then the element name.
                    string panelName = GetStrParam(eq, "Panel Name", BuiltInParameter.RBS_ELEC_PANEL_NAME) ?? eq.Name;
                    // Power is read from the English and then the Spanish parameter name and
                    // scaled by 0.001, so 75000 becomes 75.0. If both are missing it defaults to
                    // 75.
                    double apparentKva = Math.Round(GetDoubleParam(eq, "Apparent Power") * 0.001, 1);
                    if (apparentKva <= 0) apparentKva = Math.Round(GetDoubleParam(eq, "Potencia Aparente") * 0.001, 1);
                    if (apparentKva <= 0) apparentKva = 75;
                    
                    switchgearOut.Add(new {
                        id = eq.Id.Value,
                        revitId = eq.Id.Value,
                        name = eq.Name,
                        typeName = doc.GetElement(eq.GetTypeId())?.Name ?? eq.Name,
                        category = "ElectricalEquipment",
                        discipline = "power",
                        levelId = eq.LevelId.Value,
                        levelName = lvl?.Name ?? "Nivel General",
                        position = locPt,
                        panelName = panelName,
                        apparentPowerKva = apparentKva,
                        voltage = GetStrParam(eq, "Distribution System") ?? "220/127V",
                        phases = 3,
                        mainsCapacityAmps = 225,
                        shortCircuitKa = 22,
                        circuitsCount = 30,
                        mesh = mesh
                    });
                }
            }

            // 8. Luminarias (Lighting Fixtures & Lighting Devices)
            var fixturesOut = new List<object>();
            var fixturesFilter = new LogicalOrFilter(
                new ElementCategoryFilter(BuiltInCategory.OST_LightingFixtures),
                new ElementCategoryFilter(BuiltInCategory.OST_LightingDevices)
            );
            var fixtures = new FilteredElementCollector(doc)
                .WherePasses(fixturesFilter)
                .WhereElementIsNotElementType();

            foreach (Element fx in fixtures)
            {
                var mesh = extractMesh(fx);
                if (mesh != null)
                {
                    var lvl = doc.GetElement(fx.LevelId) as Level;
                    double[] locPt = null;
                    if (fx.Location is LocationPoint lp)
                    {
                        XYZ pt = lp.Point;
                        locPt = new[] { Math.Round(pt.X * FtToM, 3), Math.Round(pt.Y * FtToM, 3), Math.Round(pt.Z * FtToM, 3) };
                    }

                    // Wattage comes from "Apparent Power", then "Wattage", then 40. Lumens are
                    // derived as 100 per watt, so 40 W gives 4000.
                    double fxWatt = Math.Round(GetDoubleParam(fx, "Apparent Power"), 1);
                    if (fxWatt <= 0) fxWatt = Math.Round(GetDoubleParam(fx, "Wattage"), 1);
                    if (fxWatt <= 0) fxWatt = 40;
                    
                    fixturesOut.Add(new {
                        id = fx.Id.Value,
                        revitId = fx.Id.Value,
                        name = fx.Name,
                        typeName = doc.GetElement(fx.GetTypeId())?.Name ?? fx.Name,
                        category = "LightingFixture",
                        discipline = "lighting",
                        levelId = fx.LevelId.Value,
                        levelName = lvl?.Name ?? "Nivel General",
                        position = locPt,
                        wattage = fxWatt,
                        lumens = (int)(fxWatt * 100),
                        colorTemperatureK = 4000,
                        lampType = fx.Name.Contains("Panel") ? "Panel LED 60x60" : "Downlight LED 15W",
                        emergency = fx.Name.ToLower().Contains("emergencia"),
                        mesh = mesh
                    });
                }
            }
// 9. Dispositivos (Receptáculos, Alarmas, Cámaras, Accesos)
var devicesOut = new List<object>();
// Filtro: Electrical Fixtures, Fire Alarm, Communication, Security
var devicesFilter = new LogicalOrFilter(
    new LogicalOrFilter(
        new ElementCategoryFilter(BuiltInCategory.OST_ElectricalFixtures),
        new ElementCategoryFilter(BuiltInCategory.OST_FireAlarmDevices)
    ),
    new LogicalOrFilter(
        new ElementCategoryFilter(BuiltInCategory.OST_CommunicationDevices),
        new ElementCategoryFilter(BuiltInCategory.OST_SecurityDevices)
    )
);
// Collects electrical fixtures, fire alarm, communication and security devices through two nested
// OR filters.
var devices = new FilteredElementCollector(doc)
    .WherePasses(devicesFilter)
    .WhereElementIsNotElementType();

foreach (Element ec in devices)
{
    var mesh = extractMesh(ec);
    if (mesh != null)
    {
        var lvl = doc.GetElement(ec.LevelId) as Level;
        double[] locPt = null;
        if (ec.Location is LocationPoint lp)
        {
            XYZ pt = lp.Point;
            locPt = new[] { Math.Round(pt.X * FtToM, 3), Math.Round(pt.Y * FtToM, 3), Math.Round(pt.Z * FtToM, 3) };
        }

        string cat = ec.Category?.Name ?? "Dispositivo";
        string distSystem = "power";
        
        // The discipline is chosen from category-name substrings. Matching names become
        // low_voltage and all others stay power, which also sets loadWatts to 15 or 180.
        if (cat.Contains("Fire") || cat.Contains("Alarma"))
        {
            distSystem = "low_voltage";
        }
        else if (cat.Contains("Comm") || cat.Contains("Data") || cat.Contains("Security"))
        {
            distSystem = "low_voltage";
        }

        devicesOut.Add(new {
            id = ec.Id.Value,
            revitId = ec.Id.Value,
            name = ec.Name,
            typeName = doc.GetElement(ec.GetTypeId())?.Name ?? ec.Name,
            category = ec.Category?.Name ?? "ElectricalFixture",
            discipline = distSystem,
            levelId = ec.LevelId.Value,
            levelName = lvl?.Name ?? "Nivel General",
            position = locPt,
            deviceType = ec.Name,
            loadWatts = distSystem == "power" ? 180.0 : 15.0,
            mesh = mesh
        });
    }
}

            // Cuerpos de referencia (muros, losas, columnas) con malla triangulada, en cantidad limitada.
            var wallsOut = new List<object>();
            var wallElements = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType();
            // Only the first 80 walls in collector order are exported, whatever their level, to
            // keep the reference bodies cheap.
            foreach (Element we in wallElements.Take(80))
            { // límite defensivo por rendimiento
                object wm = extractMesh(we);
                if (wm == null) continue;
                var wlvl = doc.GetElement(we.LevelId) as Level;
                wallsOut.Add(new {
                    id = we.Id.Value,
                    name = we.Name,
                    typeName = doc.GetElement(we.GetTypeId())?.Name ?? "Muro",
                    category = "Wall",
                    levelId = we.LevelId.Value,
                    levelName = wlvl?.Name ?? "Nivel",
                    mesh = wm
                });
            }

            var floorsOut = new List<object>();
            var floorElements = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType();
            // Floors are capped at the first 20 in collector order.
            foreach (Element fe in floorElements.Take(20)) {
                object fm = extractMesh(fe);
                if (fm == null) continue;
                var flvl = doc.GetElement(fe.LevelId) as Level;
                floorsOut.Add(new {
                    id = fe.Id.Value,
                    name = fe.Name,
                    typeName = doc.GetElement(fe.GetTypeId())?.Name ?? "Losa",
                    category = "Floor",
                    levelId = fe.LevelId.Value,
                    levelName = flvl?.Name ?? "Nivel",
                    mesh = fm
                });
            }

            var colsOut = new List<object>();
            var colsCategory = new LogicalOrFilter(new ElementCategoryFilter(BuiltInCategory.OST_StructuralColumns), new ElementCategoryFilter(BuiltInCategory.OST_Columns));
            var colElements = new FilteredElementCollector(doc).WherePasses(colsCategory).WhereElementIsNotElementType();
            // Structural and architectural columns together are capped at the first 40 in
            // collector order.
            foreach (Element ce in colElements.Take(40)) {
                object cm = extractMesh(ce);
                if (cm == null) continue;
                var clvl = doc.GetElement(ce.LevelId) as Level;
                colsOut.Add(new {
                    id = ce.Id.Value,
                    name = ce.Name,
                    typeName = doc.GetElement(ce.GetTypeId())?.Name ?? "Columna",
                    category = "Column",
                    levelId = ce.LevelId.Value,
                    levelName = clvl?.Name ?? "Nivel",
                    mesh = cm
                });
            }

            var geometryData = new
            {
                status = "success",
                project = doc.Title,
                discipline = "Instalaciones Eléctricas (MEP - Electrical)",
                timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                counts = new {
                    levels = levels.Count,
                    grids = gridsOut.Count,
                    cableTrays = pathsOut.Count,
                    conduits = conduitsOut.Count,
                    equipment = switchgearOut.Count,
                    lighting = fixturesOut.Count,
                    devices = devicesOut.Count,
                    ghostWalls = wallsOut.Count,
                    ghostFloors = floorsOut.Count,
                    ghostColumns = colsOut.Count
                },
                levels = levels,
                grids = gridsOut,
                cableTrays = pathsOut,
                conduits = conduitsOut,
                equipment = switchgearOut,
                lighting = fixturesOut,
                devices = devicesOut,
                ghostWalls = wallsOut,
                ghostFloors = floorsOut,
                ghostColumns = colsOut
            };

            string jsonOut = JsonConvert.SerializeObject(geometryData, Formatting.Indented);
            // Saved under its own file name, so it never overwrites the model geometry files.
            SaveElectricalGeometryLocally(jsonOut);

            return jsonOut;
        }

        private static void SaveElectricalGeometryLocally(string jsonOut)
        {
            try
            {
                string wsDir = GetWorkspaceDataDirectory();
                // The workspace folder is created if it is missing, and any failure is swallowed
                // with the rest of the writes.
                if (!Directory.Exists(wsDir)) Directory.CreateDirectory(wsDir);
                
                File.WriteAllText(Path.Combine(wsDir, "electrical_revit_geometry.json"), jsonOut);

                // The dist copy is only written when that folder already exists.
                string distDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(wsDir, @"..\..\dist\data"));
                if (Directory.Exists(distDir))
                {
                    Directory.CreateDirectory(distDir);
                    File.WriteAllText(Path.Combine(distDir, "electrical_revit_geometry.json"), jsonOut);
                }
            }
            catch { }
        }

        // Normaliza un nombre para compararlo: sin acentos, solo letras y dígitos, en minúsculas.
        internal static string CleanAscii(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // FormD splits accented letters into a base letter plus combining marks. Dropping the
            // marks and every non-alphanumeric character leaves lowercase letters and digits, for
            // example "Sótano-2" becomes "sotano2". Null or empty input returns an empty string.
            string normalized = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char ch in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
                    sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        // Lectura opcional de parámetros: primero por BuiltInParameter (si se indica) y luego por nombre.
        internal static string GetStrParam(Element elem, string paramName, Autodesk.Revit.DB.BuiltInParameter bip = Autodesk.Revit.DB.BuiltInParameter.INVALID)
        {
            try
            {
                // When the built-in parameter exists and has a value, its result is returned, even
                // if that result is null, and the name lookup is not tried.
                if (bip != Autodesk.Revit.DB.BuiltInParameter.INVALID)
                {
                    Parameter p = elem.get_Parameter(bip);
                    if (p != null && p.HasValue) return p.AsString() ?? p.AsValueString();
                }
                Parameter lp = elem.LookupParameter(paramName);
                // AsString is tried first and AsValueString after it, so numeric parameters come
                // back as their formatted display text.
                if (lp != null && lp.HasValue) return lp.AsString() ?? lp.AsValueString();
            }
            catch { }
            // Missing parameters, empty values and any exception all yield null, which callers
            // replace with their defaults.
            return null;
        }

        /// <summary>
        /// Returns the raw AsDouble value in Revit internal units, so lengths come back in feet and
        /// callers convert them. The built-in parameter is tried first, then the name.
        /// </summary>
        internal static double GetDoubleParam(Element elem, string paramName, Autodesk.Revit.DB.BuiltInParameter bip = Autodesk.Revit.DB.BuiltInParameter.INVALID)
        {
            try
            {
                if (bip != Autodesk.Revit.DB.BuiltInParameter.INVALID)
                {
                    Parameter p = elem.get_Parameter(bip);
                    if (p != null && p.HasValue) return p.AsDouble();
                }
                Parameter lp = elem.LookupParameter(paramName);
                if (lp != null && lp.HasValue) return lp.AsDouble();
            }
            catch { }
            // Missing parameters and exceptions return 0, which is why callers treat any result ≤
            // 0 as absent and apply a default.
            return 0.0;
        }
    }
}
