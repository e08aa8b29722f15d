/*
 * Both operations run on the Revit thread and report back as JSON text. The first finds, renames,
 * duplicates or creates a concrete material, copying graphics from a template material, and sets
 * it on structural framing, columns and their types, optionally joining beam geometry to
 * intersecting structural columns. The second maps level names of plan views to DWG files in a
 * folder and imports each file into its matching view, skipping views that already own an import.
 * Each HTTP-facing async method hands a callback to RunOnRevitThread and completes a
 * TaskCompletionSource with the JSON that the synchronous worker returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMcpAddin
{
    /// <summary>
    /// Servidor HTTP embebido en el proceso Revit.
    /// </summary>
    public partial class McpHttpServer
    {
        // =====================================================================
        // Materiales Revit

        /// <summary>Crea/duplica un material Concreto y lo asigna a vigas y columnas.</summary>
        private Task<string> RunAssignConcretoMaterialAsync(string targetMaterialName, bool autoJoin)
        {
            var tcs = new TaskCompletionSource<string>();
            // The task completes only when the callback calls SetResult, and ExecuteAssignment
            // catches its own exceptions and returns a JSON string, so the awaited result is
            // always JSON text. A null ActiveUIDocument becomes a null document, which
            // ExecuteAssignment reports as an error.
            RunOnRevitThread(app => tcs.SetResult(ConcreteMaterialAssignment.ExecuteAssignment(app.ActiveUIDocument?.Document, targetMaterialName, autoJoin)));
            return tcs.Task;
        }
    }

    /// <summary>Asignación del material Concreto a vigas y columnas, en el hilo de Revit y con transacción propia.</summary>
    public static class ConcreteMaterialAssignment
    {
        /// <summary>
        /// Returns a JSON object whose status is "success" or "error"; every Revit exception is
        /// turned into an error payload rather than thrown to the caller.
        /// </summary>
        public static string ExecuteAssignment(Document doc, string targetMaterialName, bool autoJoin)
        {
                try
                {
                    if (doc == null) return JsonConvert.SerializeObject(new { status = "error", message = "No active document." });
                    var materials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                    // Names are trimmed and compared case-insensitively, so " Concreto F'C 250 "
                    // matches a target of "concreto f'c 250". If there is no match, an existing
                    // "CONCRETO" material is reused and renamed to the target inside the
                    // transaction.
                    Material newMaterial = materials.FirstOrDefault((Material m) => m.Name.Trim().Equals(targetMaterialName, StringComparison.OrdinalIgnoreCase));
                    if (newMaterial == null)
                        newMaterial = materials.FirstOrDefault((Material m) => m.Name.Trim().Equals("CONCRETO", StringComparison.OrdinalIgnoreCase));

                    // The template is the first material found by walking framing instances in
                    // collector order, checking each instance's structural material before its
                    // type's; the first hit ends the loop.
                    Material templateMaterial = null;
                    // The Cast to FamilyInstance throws on any framing element of another class,
                    // and the outer catch then reports it as an error.
                    List<FamilyInstance> structuralElements = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType().Cast<FamilyInstance>().ToList();
                    foreach (var elem in structuralElements)
                    {
                        Parameter mParam = elem.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                        if (mParam != null && mParam.AsElementId() != ElementId.InvalidElementId)
                        {
                            Material m = doc.GetElement(mParam.AsElementId()) as Material;
                            if (m != null) { templateMaterial = m; break; }
                        }
                        Element sym = doc.GetElement(elem.GetTypeId());
                        if (sym != null)
                        {
                            Parameter typeMaterialParam = sym.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                            if (typeMaterialParam != null && typeMaterialParam.AsElementId() != ElementId.InvalidElementId)
                            {
                                Material sm = doc.GetElement(typeMaterialParam.AsElementId()) as Material;
                                if (sm != null) { templateMaterial = sm; break; }
                            }
                        }
                    }
                    // Fallbacks when no framing carries a material: a material with this exact
                    // name, then the first material whose name contains "Concrete" but not "Sof".
                    if (templateMaterial == null)
                        templateMaterial = materials.FirstOrDefault((Material m) => m.Name.Trim().Equals("CONCRETE-CAST-IN-PLACE CONCRETE - SHEAR WALL", StringComparison.OrdinalIgnoreCase));
                    if (templateMaterial == null)
                        templateMaterial = materials.FirstOrDefault((Material m) => m.Name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0 && m.Name.IndexOf("Sof", StringComparison.OrdinalIgnoreCase) < 0);

                    // The type counters count distinct type ids visited, whether or not a
                    // type-level parameter could be written; the instance counters only count
                    // successful sets.
                    int assignedBeams = 0; HashSet<ElementId> uniqueBTypes = new HashSet<ElementId>(); int assignedCols = 0; HashSet<ElementId> uniqueCTypes = new HashSet<ElementId>();
                    int joinsCount = 0;
                    // All material edits, assignments and joins share this one transaction; an
                    // exception before Commit disposes it uncommitted, and Revit rolls back every
                    // change.
                    using (Transaction trans = new Transaction(doc, "Asignar Material Concreto f'c 250 a Vigas y Columnas"))
                    {
                        trans.Start();
                        if (newMaterial == null)
                        {
                            // Duplicating the template copies its assets and graphics under the
                            // new name; with no template, a bare material is created with default
                            // settings.
                            if (templateMaterial != null) newMaterial = templateMaterial.Duplicate(targetMaterialName);
                            else { ElementId nId = Material.Create(doc, targetMaterialName); newMaterial = doc.GetElement(nId) as Material; }
                        }
                        else if (!newMaterial.Name.Equals(targetMaterialName, StringComparison.OrdinalIgnoreCase))
                        {
                            // A failed rename is ignored, so the reused material keeps its old
                            // name; the final message reads newMaterial.Name and therefore reports
                            // the name actually in effect.
                            try { newMaterial.Name = targetMaterialName; } catch { }
                        }

                        // Graphic properties are copied only when the two materials differ.
                        // Pattern groups are wrapped separately so a failure copying surface
                        // patterns still lets cut patterns be copied.
                        if (templateMaterial != null && newMaterial.Id != templateMaterial.Id)
                        {
                            if (templateMaterial.AppearanceAssetId != ElementId.InvalidElementId) newMaterial.AppearanceAssetId = templateMaterial.AppearanceAssetId;
                            newMaterial.Color = templateMaterial.Color; newMaterial.Transparency = templateMaterial.Transparency; newMaterial.Smoothness = templateMaterial.Smoothness;
                            try { newMaterial.SurfaceForegroundPatternId = templateMaterial.SurfaceForegroundPatternId; newMaterial.SurfaceForegroundPatternColor = templateMaterial.SurfaceForegroundPatternColor; newMaterial.SurfaceBackgroundPatternId = templateMaterial.SurfaceBackgroundPatternId; newMaterial.SurfaceBackgroundPatternColor = templateMaterial.SurfaceBackgroundPatternColor; } catch { }
                            try { newMaterial.CutForegroundPatternId = templateMaterial.CutForegroundPatternId; newMaterial.CutForegroundPatternColor = templateMaterial.CutForegroundPatternColor; newMaterial.CutBackgroundPatternId = templateMaterial.CutBackgroundPatternId; newMaterial.CutBackgroundPatternColor = templateMaterial.CutBackgroundPatternColor; } catch { }
                        }

                        // Gives the material a visible section hatch when none was set: the first
                        // fill pattern whose name contains "Conc", drawn in dark grey RGB
                        // 80,80,80.
                        if (newMaterial.CutForegroundPatternId == ElementId.InvalidElementId)
                        {
                            FillPatternElement concPat = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault((FillPatternElement p) => p.Name.IndexOf("Conc", StringComparison.OrdinalIgnoreCase) >= 0);
                            if (concPat != null) { newMaterial.CutForegroundPatternId = concPat.Id; newMaterial.CutForegroundPatternColor = new Color(80, 80, 80); }
                        }

                        // Each framing instance first tries the built-in structural material
                        // parameter, then named parameters in a fixed order, accepting a named one
                        // only if it is writable and stores an ElementId.
                        foreach (var beam in structuralElements)
                        {
                            Parameter mParam = beam.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                            if (mParam != null && !mParam.IsReadOnly) { mParam.Set(newMaterial.Id); assignedBeams++; }
                            else
                            {
                                foreach (string pName in new string[] { "Material estructural", "Material", "Structural Material" })
                                {
                                    Parameter p = beam.LookupParameter(pName);
                                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.ElementId) { p.Set(newMaterial.Id); assignedBeams++; break; }
                                }
                            }
                            // The type is edited once per type id; the HashSet prevents repeating
                            // the same type for each of its instances.
                            ElementId tid = beam.GetTypeId();
                            if (tid != ElementId.InvalidElementId && !uniqueBTypes.Contains(tid))
                            {
                                Element sym = doc.GetElement(tid);
                                if (sym != null)
                                {
                                    Parameter sP = sym.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                                    if (sP != null && !sP.IsReadOnly) sP.Set(newMaterial.Id);
                                    else { foreach (string pName2 in new string[] { "Material estructural", "Material", "Structural Material" }) { Parameter sA = sym.LookupParameter(pName2); if (sA != null && !sA.IsReadOnly && sA.StorageType == StorageType.ElementId) { sA.Set(newMaterial.Id); break; } } }
                                }
                                uniqueBTypes.Add(tid);
                            }
                        }

                        // Columns are taken from both the structural and the architectural column
                        // categories, so both kinds receive the material.
                        LogicalOrFilter strcFilt = new LogicalOrFilter(new ElementCategoryFilter(BuiltInCategory.OST_StructuralColumns), new ElementCategoryFilter(BuiltInCategory.OST_Columns));
                        List<FamilyInstance> columns = new FilteredElementCollector(doc).WherePasses(strcFilt).WhereElementIsNotElementType().Cast<FamilyInstance>().ToList();
                        foreach (var column in columns)
                        {
                            bool ok = false;
                            // Tries the structural material parameter before the generic material
                            // parameter; the first writable one wins and sets ok, which stops the
                            // named-parameter fallback.
                            foreach (BuiltInParameter bp in new BuiltInParameter[] { BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, BuiltInParameter.MATERIAL_ID_PARAM })
                            { Parameter p = column.get_Parameter(bp); if (p != null && !p.IsReadOnly) { p.Set(newMaterial.Id); ok = true; break; } }
                            if (!ok) { foreach (string pName in new string[] { "Material estructural", "Material", "Material de columna", "Structural Material" }) { Parameter p = column.LookupParameter(pName); if (p != null && !p.IsReadOnly && p.StorageType == StorageType.ElementId) { p.Set(newMaterial.Id); ok = true; break; } } }
                            // assignedCols grows only when some parameter was actually set on the
                            // instance.
                            if (ok) assignedCols++;
                            // Column types follow the same once-per-type rule as beam types, with
                            // the extra "Material de columna" name in the fallback list.
                            ElementId ctid = column.GetTypeId();
                            if (ctid != ElementId.InvalidElementId && !uniqueCTypes.Contains(ctid))
                            {
                                Element sym = doc.GetElement(ctid);
                                if (sym != null)
                                {
                                    bool sOk = false; foreach (BuiltInParameter bp2 in new BuiltInParameter[] { BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, BuiltInParameter.MATERIAL_ID_PARAM }) { Parameter sP = sym.get_Parameter(bp2); if (sP != null && !sP.IsReadOnly) { sP.Set(newMaterial.Id); sOk = true; break; } }
                                    if (!sOk) { foreach (string pName2 in new string[] { "Material estructural", "Material", "Material de columna", "Structural Material" }) { Parameter sA = sym.LookupParameter(pName2); if (sA != null && !sA.IsReadOnly && sA.StorageType == StorageType.ElementId) { sA.Set(newMaterial.Id); break; } } }
                                }
                                uniqueCTypes.Add(ctid);
                            }
                        }

                        // Only structural columns are join candidates here, not architectural
                        // ones. A beam's bounding box with a null view is its model-space extent,
                        // so any structural column whose box overlaps it is tried.
                        if (autoJoin)
                        {
                            foreach (var beam in structuralElements)
                            {
                                BoundingBoxXYZ bb = beam.get_BoundingBox(null);
                                if (bb != null)
                                {
                                    BoundingBoxIntersectsFilter filter = new BoundingBoxIntersectsFilter(new Outline(bb.Min, bb.Max));
                                    List<Element> nearby = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().WherePasses(filter).ToElements().ToList();
                                    foreach (var col in nearby)
                                    {
                                        // Pairs already joined are left alone and not counted.
                                        // Failures for one pair are swallowed so the remaining
                                        // pairs are still processed.
                                        try { if (!JoinGeometryUtils.AreElementsJoined(doc, beam, col)) { JoinGeometryUtils.JoinGeometry(doc, beam, col); joinsCount++; } } catch { }
                                    }
                                }
                            }
                        }
                        trans.Commit();
                    }
                    // The Id.Value fields are written as numbers. The counts reflect the rules
                    // above: instances actually set, and distinct types visited.
                    return JsonConvert.SerializeObject(new { status = "success", message = $"Material '{newMaterial.Name}' asignado a {assignedBeams} vigas ({uniqueBTypes.Count} tipos) y {assignedCols} columnas ({uniqueCTypes.Count} tipos). Se unificaron {joinsCount} juntas de geometría.", materialName = newMaterial.Name, materialId = newMaterial.Id.Value, appearanceAssetId = newMaterial.AppearanceAssetId.Value, beamInstancesUpdated = assignedBeams, beamTypesUpdated = uniqueBTypes.Count, columnInstancesUpdated = assignedCols, columnTypesUpdated = uniqueCTypes.Count, geometryJoinsExecuted = joinsCount });
                }
                catch (Exception ex)
                {
                    // Error payloads carry the exception message and stack trace so the HTTP
                    // client can see where the Revit call failed.
                    return JsonConvert.SerializeObject(new { status = "error", message = ex.Message, stackTrace = ex.StackTrace });
                }
        }
    }

    public partial class McpHttpServer
    {
        /// <summary>Verifica las vistas de planta existentes y carga el CAD correspondiente.</summary>
        private Task<string> RunLinkCadFromLevelsAsync(string cadFolder)
        {
            var tcs = new TaskCompletionSource<string>();
            // Same pattern as the material command: the worker catches its own exceptions, so
            // SetResult always receives a JSON string.
            RunOnRevitThread(app => tcs.SetResult(ExecuteLinkCadFromLevelsSync(app, cadFolder)));
            return tcs.Task;
        }

        /// <summary>Cuerpo de RunLinkCadFromLevelsAsync en el hilo de Revit; devuelve el JSON del resultado.</summary>
        public static string ExecuteLinkCadFromLevelsSync(UIApplication app, string cadFolder)
        {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null) return JsonConvert.SerializeObject(new { status = "error", message = "No active document." });

                    // Remains invalid for non-workshared documents, which makes the later workset
                    // assignment step a no-op.
                    WorksetId cadWorksetId = WorksetId.InvalidWorksetId;
                    if (doc.IsWorkshared)
                    {
                        string wn = "00 CAD"; Workset tgt = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).FirstOrDefault((Workset w) => w.Name.Equals(wn, StringComparison.OrdinalIgnoreCase));
                        // Workset creation needs its own committed transaction before the import
                        // transaction starts; the new workset stays even if later imports fail.
                        if (tgt == null) { using Transaction tw = new Transaction(doc, "Crear Subproyecto 00 CAD"); tw.Start(); tgt = Workset.Create(doc, wn); tw.Commit(); }
                        if (tgt != null) cadWorksetId = tgt.Id;
                    }

                    // Exact file names are tried first and glob patterns are tried next. If
                    // nothing matches, the exact path is kept and later fails File.Exists, so
                    // views mapped to it are silently skipped. A missing folder makes
                    // Directory.GetFiles throw, and the outer catch returns an error.
                    string dwgPb = Path.Combine(cadFolder, "Planta Baja.dwg"); string dwgSt = Path.Combine(cadFolder, "Sotano -01.dwg"); string dwgP1 = Path.Combine(cadFolder, "Planta nivel 01.dwg");
                    if (!File.Exists(dwgPb)) dwgPb = Directory.GetFiles(cadFolder, "*Planta*Baja*.dwg").FirstOrDefault() ?? dwgPb;
                    // The "-01" pattern is preferred over the looser "1" pattern, which could also
                    // match other basement numbers.
                    if (!File.Exists(dwgSt)) dwgSt = Directory.GetFiles(cadFolder, "*Sotano*-01*.dwg").FirstOrDefault() ?? Directory.GetFiles(cadFolder, "*Sotano*1*.dwg").FirstOrDefault() ?? dwgSt;
                    if (!File.Exists(dwgP1)) dwgP1 = Directory.GetFiles(cadFolder, "*Planta*nivel*01*.dwg").FirstOrDefault() ?? Directory.GetFiles(cadFolder, "*Planta*nivel*1*.dwg").FirstOrDefault() ?? dwgP1;

                    Dictionary<string, string> dwgMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    dwgMap["-01. Sotano 1"] = dwgSt; dwgMap["Sotano 1"] = dwgSt;
                    dwgMap["00. Planta baja"] = dwgPb; dwgMap["00. Nivel 0"] = dwgPb; dwgMap["Planta Baja"] = dwgPb;
                    // For example, i = 3 adds "03. Nivel 3" and "Nivel 3". Levels 1 through 12 all
                    // point at the same level-01 drawing.
                    for (int i = 1; i <= 12; i++) { string old = $"{i:D2}. Nivel {i}"; dwgMap[old] = dwgP1; dwgMap[$"Nivel {i}"] = dwgP1; }

                    // Only non-template plan views tied to a level are considered; plans.Count
                    // becomes totalViewsChecked in the summary.
                    List<ViewPlan> plans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where((ViewPlan v) => !v.IsTemplate && v.GenLevel != null).ToList();
                    // The import list is collected once, before importing, and is used only to
                    // detect views that already owned a CAD import when the command started.
                    List<ImportInstance> allCads = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).WhereElementIsNotElementType().Cast<ImportInstance>().ToList();
                    List<object> results = new List<object>(); int linked = 0; int skipped = 0; int failed = 0;

                    using (Transaction trans = new Transaction(doc, "Cargar CADs de Niveles"))
                    {
                        trans.Start();
                        foreach (var view in plans)
                        {
                            string lName = view.GenLevel?.Name?.Trim() ?? "";
                            string mappedDwgPath = null;
                            // Matching is a case-insensitive substring test in both directions,
                            // and the first key in dictionary enumeration order wins. For example,
                            // level "Nivel 10" contains "Nivel 1", but both keys map to the same
                            // file.
                            foreach (var kvp in dwgMap) { if (lName.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0 || kvp.Key.IndexOf(lName, StringComparison.OrdinalIgnoreCase) >= 0) { mappedDwgPath = kvp.Value; break; } }
                            // Views with no matching key or no existing file produce no results
                            // entry and are not counted as skipped or failed.
                            if (mappedDwgPath != null && File.Exists(mappedDwgPath))
                            {
                                string fn = Path.GetFileName(mappedDwgPath);
                                // A view that already owns an import is recorded as skipped and is
                                // never imported into twice.
                                if (allCads.Any((ImportInstance c) => c.OwnerViewId == view.Id)) { results.Add(new { viewName = view.Name, levelName = lName, cadFile = fn, status = "skipped", message = "Ya existe un CAD cargado en esta vista." }); skipped++; continue; }
                                try
                                {
                                    // The drawing is placed at the origin, kept in its own colors,
                                    // limited to this view, and imported with all layers.
                                    DWGImportOptions opt = new DWGImportOptions { ColorMode = ImportColorMode.Preserved, Placement = ImportPlacement.Origin, Unit = ImportUnit.Default, ThisViewOnly = true, VisibleLayersOnly = false, AutoCorrectAlmostVHLines = true };
                                    // Import reports success through its return value and the out
                                    // id; either a false result or an invalid id counts as a
                                    // failure.
                                    if (doc.Import(mappedDwgPath, opt, view, out ElementId newCadId) && newCadId != ElementId.InvalidElementId)
                                    {
                                        Element createdCad = doc.GetElement(newCadId);
                                        // The import is moved to the CAD workset through its
                                        // partition parameter and then pinned; errors in either
                                        // step are ignored, so the import still counts as
                                        // imported.
                                        if (createdCad != null) { if (cadWorksetId != WorksetId.InvalidWorksetId) { Parameter wP = createdCad.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM); if (wP != null && !wP.IsReadOnly) { try { wP.Set(cadWorksetId.IntegerValue); } catch { } } } try { createdCad.Pinned = true; } catch { } }
                                        results.Add(new { viewName = view.Name, levelName = lName, cadFile = fn, elementId = newCadId.Value, status = "imported", message = "CAD cargado y vinculado con éxito." }); linked++;
                                    }
                                    else { results.Add(new { viewName = view.Name, levelName = lName, cadFile = fn, status = "failed", message = "doc.Import no retornó un ElementId válido." }); failed++; }
                                }
                                catch (Exception innerEx) { results.Add(new { viewName = view.Name, levelName = lName, cadFile = fn, status = "error", message = innerEx.Message }); failed++; }
                            }
                        }
                        // Committed even when some views failed, because per-view exceptions are
                        // caught inside the loop.
                        trans.Commit();
                    }
                    // The summary counts imported, skipped and failed views, and results lists one
                    // entry per view that matched an existing file.
                    return JsonConvert.SerializeObject(new { status = "success", summary = new { imported = linked, skipped, errors = failed, totalViewsChecked = plans.Count }, results });
                }
                catch (Exception ex) { return JsonConvert.SerializeObject(new { status = "error", message = ex.Message, stackTrace = ex.StackTrace }); }
        }
    }
}
