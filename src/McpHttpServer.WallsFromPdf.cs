/*
 * Creates Revit walls in a batch from wall descriptions given in meters, converting them to feet
 * and choosing a level and a wall type for each entry. CreateWallsFromPdf passes the active
 * document to ExecuteCreateWallsSync. That method collects the levels and basic wall types once,
 * then builds every wall inside a single transaction. Entries that are too short, or that have no
 * level or type to use, are skipped without error. The result is a JSON string with a status and a
 * message, plus the created count on success.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.Loader;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMcpAddin
{
    /// <summary>
    /// 簡易 HTTP Server，負責接收 MCP 的請求並回應。
    /// </summary>
    public partial class McpHttpServer
    {

        /// <summary>
        /// 建立實體牆列表 (Batch wall creation from PDF layout)
        /// </summary>
        private string CreateWallsFromPdf(UIApplication app, dynamic walls, dynamic options)
        {
            // With no active UI document the null-conditional yields a null Document, which the
            // callee reports as an error JSON instead of throwing.
            return ExecuteCreateWallsSync(app.ActiveUIDocument?.Document, walls);
        }

        /// <summary>Crea los muros (metros) en el hilo de Revit; doc puede ser null.</summary>
        public static string ExecuteCreateWallsSync(Document doc, dynamic walls)
        {
            try
            {
                if (doc == null)
                {
                    return JsonConvert.SerializeObject(new { status = "error", message = "No active document." });
                }

                // Revit works internally in feet, so every input length, including height and
                // offset, is multiplied by this; for example, the default 2.8 m height becomes
                // about 9.186 ft.
                double PDF_TO_FT = 3.280839895013123; // meters to feet

                int count = 0;
                // default levels & walltypes
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
                // The fallback level is the one with the lowest elevation; if the document has no
                // levels this is null and every entry is skipped at the level check.
                var defLevel = levels.OrderBy(l => l.Elevation).FirstOrDefault();

                // Only basic wall types are candidates, and the fallback type is simply the first
                // one in collector order.
                var wt_raw = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Where(wt => wt.Kind == WallKind.Basic).ToList();
                var defWt = wt_raw.FirstOrDefault();

                using (Transaction trans = new Transaction(doc, "Create Walls from PDF"))
                {
                    trans.Start();
                    // Each item is read dynamically; a missing start or end point gives
                    // coordinates of 0, so the wall starts or ends at the origin.
                    foreach (dynamic w in walls)
                    {
                        // Coordinates
                        double x1 = (double)(w.start?.x ?? 0.0) * PDF_TO_FT;
                        double y1 = (double)(w.start?.y ?? 0.0) * PDF_TO_FT;
                        double x2 = (double)(w.end?.x ?? 0.0) * PDF_TO_FT;
                        double y2 = (double)(w.end?.y ?? 0.0) * PDF_TO_FT;

                        var start = new XYZ(x1, y1, 0);
                        var end = new XYZ(x2, y2, 0);

                        // The threshold is in feet after conversion, about 0.061 m; a segment from
                        // (0,0) to (0.05,0) m measures 0.164 ft and is dropped.
                        if (start.DistanceTo(end) < 0.2) continue; // Skip zero length

                        string levelName = (string)w.levelName;
                        Level level = null;
                        if (!string.IsNullOrEmpty(levelName))
                        {
                            // An exact match wins; otherwise the first level in collector order
                            // whose name contains the text.
                            level = levels.FirstOrDefault(l => l.Name.Equals(levelName, StringComparison.OrdinalIgnoreCase)) ?? levels.FirstOrDefault(l => l.Name.IndexOf(levelName, StringComparison.OrdinalIgnoreCase) >= 0);
                        }
                        if (level == null) level = defLevel;

                        if (level == null) continue;

                        string typeName = (string)w.wallType;
                        WallType wt = null;
                        if (!string.IsNullOrEmpty(typeName))
                        {
                            // Unlike levels, types match by substring only, so "Generic" takes
                            // whichever matching type comes first in collector order.
                            wt = wt_raw.FirstOrDefault(t => t.Name.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0);
                        }
                        if (wt == null) wt = defWt;
                        if (wt == null) continue;

                        // Extras
                        double height = (double)(w.height ?? 2.8) * PDF_TO_FT;            // meters to feet
                        double offset = (double)(w.offset ?? 0.0) * PDF_TO_FT;            // meters to feet
                        bool isStructural = (bool)(w.isStructural ?? false);

                        // Create wall
                        Curve lc = Line.CreateBound(start, end);
                        // The offset is applied as the base offset from the chosen level, and the
                        // wall is never flipped.
                        Wall revitWall = Wall.Create(doc, lc, wt.Id, level.Id, height, offset, false, isStructural);

                        // Optional: Set some parameter like Comments or MasterFormat if provided
                        string masterformat = (string)w.masterformatCode;
                        if (!string.IsNullOrEmpty(masterformat))
                        {
                            // If the wall has no parameter by that name, it falls back to the
                            // built-in DOOR_NUMBER parameter; an absent or read-only parameter
                            // leaves the code unset without error.
                            var codeParam = revitWall.LookupParameter("Clave MasterFormat") ?? revitWall.get_Parameter(BuiltInParameter.DOOR_NUMBER);
                            if (codeParam != null && !codeParam.IsReadOnly)
                            {
                                codeParam.Set(masterformat);
                            }
                        }

                        string comments = (string)w.comments;
                        if (!string.IsNullOrEmpty(comments))
                        {
                            var commParam = revitWall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                            if (commParam != null && !commParam.IsReadOnly)
                            {
                                commParam.Set(comments);
                            }
                        }

                        // Skipped entries never reach this line, so the count covers only walls
                        // that were actually created.
                        count++;
                    }
                    // One commit for the whole batch, so all the created walls land in the model
                    // together.
                    trans.Commit();
                }

                return JsonConvert.SerializeObject(new { status = "success", message = $"Se crearon {count} muros exitosamente en Revit.", createdCount = count });
            }
            catch (Exception ex)
            {
                // A failure on any wall ends the batch here, so no created count is returned.
                return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
            }
        }
    }
}
