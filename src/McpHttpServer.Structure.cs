/*
 * Places structural columns and beams in the active Revit document from dynamic input given in
 * meters, and reports the outcome as a JSON string. HandleCreateStructurePayloadAsync queues the
 * work through RunOnRevitThread and hands the caller a task that ExecuteCreateStructureSync's
 * result completes. The worker matches levels and family types by case-insensitive substring and
 * falls back to the lowest level and the first loaded type. All elements are created inside one
 * transaction.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.CSharp.RuntimeBinder;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        private Task<string> HandleCreateStructurePayloadAsync(dynamic columns, dynamic beams)
        {
            // The completion source links the Revit-thread callback to the async caller, because
            // the result only exists once the callback has run.
            var tcs = new TaskCompletionSource<string>();
            RunOnRevitThread((app) => tcs.SetResult(ExecuteCreateStructureSync(app.ActiveUIDocument?.Document, columns, beams)));
            return tcs.Task;
        }

        /// <summary>Crea columnas y vigas (metros) en el hilo de Revit; cualquiera de los dos arreglos puede ser null.</summary>
        public static string ExecuteCreateStructureSync(Document doc, dynamic columns, dynamic beams)
        {
                // The catch turns any exception, including a RuntimeBinderException from a
                // malformed dynamic item, into error JSON. The uncommitted transaction is then
                // disposed, which rolls back everything placed so far.
                try {
                    if (doc == null) {
                        return JsonConvert.SerializeObject(new { status = "error", message = "No active document." });
                    }
                    // Revit's internal length unit is the foot, so every input coordinate is
                    // scaled by feet per meter. For example, 5 m becomes 16.404 ft.
                    double metersToFeet = 3.280839895013123;
                    int colCount = 0;
                    int beamCount = 0;

                    // Levels are sorted by ascending elevation, so firstLevel is the lowest level.
                    // If the document has no levels, firstLevel is null and every column and beam
                    // is skipped.
                    var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                    var firstLevel = levels.FirstOrDefault();

                    // Loaded types for each category are gathered once and reused for every item.
                    // The fallback type is whichever comes first in collector order.
                    var colSymbols = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
                    var beamSymbols = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();

                    using (Transaction t = new Transaction(doc, "Create Structure from PDF")) {
                        t.Start();

                        if (columns != null) {
                            foreach (var col in columns) {
                                // A missing location or coordinate defaults to 0. For example, x =
                                // 2.5 m becomes 8.202 ft.
                                double x = (double)(col.location?.x ?? 0.0) * metersToFeet;
                                double y = (double)(col.location?.y ?? 0.0) * metersToFeet;
                                string baseLvlName = (string)col.baseLevel;
                                Level baseLevel = null;
                                // The first level in elevation order whose name contains the given
                                // text wins. For example, "1" matches "Level 1" before "Level 10"
                                // when Level 1 is lower.
                                if (!string.IsNullOrEmpty(baseLvlName)) baseLevel = levels.FirstOrDefault(l => l.Name.IndexOf(baseLvlName, StringComparison.OrdinalIgnoreCase) >= 0);
                                if (baseLevel == null) baseLevel = firstLevel;
                                // Items that cannot be resolved are skipped and are not counted.
                                if (baseLevel == null) continue;

                                XYZ point = new XYZ(x, y, baseLevel.Elevation);
                                string typeName = (string)col.typeName;
                                FamilySymbol symbol = null;
                                // A type matches if either its type name or its family name
                                // contains the text.
                                if (!string.IsNullOrEmpty(typeName)) symbol = colSymbols.FirstOrDefault(s => s.Name.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0 || s.FamilyName.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0);
                                if (symbol == null) symbol = colSymbols.FirstOrDefault();
                                if (symbol == null) continue;

                                // A type that is not active must be activated before instances of
                                // it can be placed.
                                if (!symbol.IsActive) symbol.Activate();
                                FamilyInstance newCol = doc.Create.NewFamilyInstance(point, symbol, baseLevel, StructuralType.Column);
                                string topLvlName = (string)col.topLevel;
                                // The top level is set only when a name is given and found;
                                // otherwise the column keeps the top it was created with.
                                if (!string.IsNullOrEmpty(topLvlName)) {
                                    Level topLevel = levels.FirstOrDefault(l => l.Name.IndexOf(topLvlName, StringComparison.OrdinalIgnoreCase) >= 0);
                                    if (topLevel != null) {
                                        Parameter tp = newCol.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                                        if (tp != null && !tp.IsReadOnly) tp.Set(topLevel.Id);
                                    }
                                }

                                // --- Asignar clave MasterFormat si se proporciona ---
                                string clave = (string)col.masterformatCode;
                                if (!string.IsNullOrEmpty(clave)) {
                                    // A parameter named "Clave MasterFormat" is preferred, with
                                    // the built-in Uniformat code as the fallback. If neither is
                                    // writable, the code is not set and no error is raised.
                                    Parameter cp = newCol.LookupParameter("Clave MasterFormat") ?? newCol.get_Parameter(BuiltInParameter.UNIFORMAT_CODE);
                                    if (cp != null && !cp.IsReadOnly) cp.Set(clave);
                                }

                                colCount++;
                            }
                        }

                        if (beams != null) {
                            foreach (var beam in beams) {
                                double startX = (double)(beam.start?.x ?? 0.0) * metersToFeet;
                                double startY = (double)(beam.start?.y ?? 0.0) * metersToFeet;
                                double endX = (double)(beam.end?.x ?? 0.0) * metersToFeet;
                                double endY = (double)(beam.end?.y ?? 0.0) * metersToFeet;
                                // Z starts at 0, so the short-beam check compares plan length
                                // only. The 0.2 ft threshold is about 0.061 m; a beam from (0,0)
                                // to (0.05,0) m measures 0.164 ft and is skipped.
                                XYZ start = new XYZ(startX, startY, 0);
                                XYZ end = new XYZ(endX, endY, 0);
                                if (start.DistanceTo(end) < 0.2) continue;

                                string lvlName = (string)beam.levelName;
                                Level lvl = null;
                                if (!string.IsNullOrEmpty(lvlName)) lvl = levels.FirstOrDefault(l => l.Name.IndexOf(lvlName, StringComparison.OrdinalIgnoreCase) >= 0);
                                if (lvl == null) lvl = firstLevel;
                                if (lvl == null) continue;

                                // The endpoints are lifted to the resolved level's elevation only
                                // after that level is known.
                                start = new XYZ(start.X, start.Y, lvl.Elevation);
                                end = new XYZ(end.X, end.Y, lvl.Elevation);
                                string typeName = (string)beam.typeName;
                                FamilySymbol symbol = null;
                                if (!string.IsNullOrEmpty(typeName)) symbol = beamSymbols.FirstOrDefault(s => s.Name.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0 || s.FamilyName.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0);
                                if (symbol == null) symbol = beamSymbols.FirstOrDefault();
                                if (symbol == null) continue;

                                if (!symbol.IsActive) symbol.Activate();
                                // CreateBound rejects endpoints that are too close together, and
                                // the 0.2 ft check above keeps such pairs out.
                                Line line = Line.CreateBound(start, end);
                                FamilyInstance newBeam = doc.Create.NewFamilyInstance(line, symbol, lvl, StructuralType.Beam);

                                // --- Asignar clave MasterFormat si se proporciona ---
                                string clave = (string)beam.masterformatCode;
                                if (!string.IsNullOrEmpty(clave)) {
                                    Parameter cp = newBeam.LookupParameter("Clave MasterFormat") ?? newBeam.get_Parameter(BuiltInParameter.UNIFORMAT_CODE);
                                    if (cp != null && !cp.IsReadOnly) cp.Set(clave);
                                }

                                beamCount++;
                            }
                        }
                        // A single commit covers all elements, so the document changes only if the
                        // whole loop finishes.
                        t.Commit();
                    }
                    return JsonConvert.SerializeObject(new { status = "success", message = $"Estructura creada: {colCount} columnas y {beamCount} vigas.", columnsCreated = colCount, beamsCreated = beamCount });
                } catch (Exception ex) {
                    return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
                }
        }
    }
}
