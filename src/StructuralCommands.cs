/*
 * Two command objects that run on Revit's thread and return JSON. The slab command hands a
 * TaskCompletionSource to McpHttpServer.GenerateIsoLevel and waits for its answer. The beam
 * command parses its arguments and picks the first section view type. Then, in a single
 * transaction, it builds a longitudinal and a transverse section box for each straight beam that
 * passes the level and grid filters, replaces or keeps same-named views, and creates the sections.
 * The private helpers build a section box frame and measure plan distance from a point to a grid
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMcpAddin.Commands
{
    /// <summary>Isométrico "3D LOSA" por nivel (GenerateIsoLevel). Se ejecuta en el hilo de Revit.</summary>
    public class CreateSlabIsometricsCommand
    {
        /// <summary>
        /// jsonArgs is ignored. The generator receives only the application.
        /// </summary>
        public string Execute(UIApplication app, string jsonArgs)
        {
            var tcs = new TaskCompletionSource<string>();
            McpHttpServer.GenerateIsoLevel(app, tcs);
            // Blocks until GenerateIsoLevel has set tcs. That method must set it on every path, or
            // this call never returns.
            return tcs.Task.Result;
        }
    }

    /// <summary>
    /// Cortes transversal y longitudinal por cada viga estructural.
    /// Args: {prefix, offsetMeters, levelFilter, gridFilter, deleteExisting}. Se ejecuta en el hilo de Revit.
    /// </summary>
    public class CreateBeamSectionsCommand
    {
        public string Execute(UIApplication app, string jsonArgs)
        {
            Document doc = app?.ActiveUIDocument?.Document;
            if (doc == null) return Error("No hay un documento activo.");
            // Blank input is treated as no arguments, and invalid JSON throws from JObject.Parse.
            JObject a = string.IsNullOrWhiteSpace(jsonArgs) ? new JObject() : JObject.Parse(jsonArgs);
            string prefix = a.Value<string>("prefix") ?? "";
            // Only numeric tokens are used, so a string like "0.3" falls back to the default. The
            // default 0.15 m becomes about 0.492 ft.
            double offset = (a["offsetMeters"]?.Type is JTokenType.Float or JTokenType.Integer ? a.Value<double>("offsetMeters") : 0.15) / 0.3048;
            string levelFilter = a.Value<string>("levelFilter"), gridFilter = a.Value<string>("gridFilter");
            // deleteExisting is true unless an actual boolean false is given.
            bool deleteExisting = a["deleteExisting"]?.Type == JTokenType.Boolean ? a.Value<bool>("deleteExisting") : true;

            // The first section type found is used. Which one that is depends on collector order.
            var sectionType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Section);
            if (sectionType == null) return Error("No se encontró un tipo de vista de sección (ViewFamilyType Section).");

            // Grids are matched only when gridFilter is set, by exact name ignoring case. A filter
            // that matches no grid makes every beam fail the grid test below.
            var grids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()
                .Where(g => !string.IsNullOrEmpty(gridFilter) && g.Name.Equals(gridFilter, StringComparison.OrdinalIgnoreCase)).ToList();
            var beams = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType()
                .OfType<FamilyInstance>().Where(b => (b.Location as LocationCurve)?.Curve is Line).ToList();
            if (beams.Count == 0) return Error("No se encontraron vigas estructurales con línea de ubicación.");

            // The views are listed once, before any deletion. A view deleted earlier in the loop
            // stays in the list, which is why lookups check IsValidObject.
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
            int created = 0, skipped = 0, deleted = 0;
            var sections = new List<object>();
            var usedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var tx = new Transaction(doc, "Crear cortes de vigas"))
            {
                tx.Start();
                foreach (var beam in beams)
                {
                    var line = (Line)((LocationCurve)beam.Location).Curve;
                    XYZ p0 = line.GetEndPoint(0), p1 = line.GetEndPoint(1);
                    XYZ mid = new XYZ((p0.X + p1.X) / 2, (p0.Y + p1.Y) / 2, (p0.Z + p1.Z) / 2);
                    // The level comes from LevelId first and then from the reference level
                    // parameter's display text. Failing both, it is "".
                    string levelName = (doc.GetElement(beam.LevelId) as Level)?.Name
                        ?? beam.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)?.AsValueString() ?? "";
                    // The level filter is a case-insensitive substring match, so "2" keeps beams
                    // on "Nivel 2" and on "Nivel 12".
                    if (!string.IsNullOrEmpty(levelFilter) && levelName.IndexOf(levelFilter, StringComparison.OrdinalIgnoreCase) < 0) { skipped++; continue; }
                    // Una viga pasa el filtro de eje cuando su punto medio está a menos de 0.5 m (en planta) de la línea del eje.
                    if (!string.IsNullOrEmpty(gridFilter) && !grids.Any(g => PlanDistanceToLine(mid, g.Curve.GetEndPoint(0), g.Curve.GetEndPoint(1)) < 0.5 / 0.3048)) { skipped++; continue; }

                    double lenXY = Math.Sqrt(Math.Pow(p1.X - p0.X, 2) + Math.Pow(p1.Y - p0.Y, 2));
                    // A beam whose ends coincide in plan, such as a vertical member, has no plan
                    // direction and is skipped.
                    if (lenXY < 1e-6) { skipped++; continue; }
                    XYZ dir = new XYZ((p1.X - p0.X) / lenXY, (p1.Y - p0.Y) / lenXY, 0);
                    BoundingBoxXYZ bb = beam.get_BoundingBox(null);
                    double depth = bb != null ? bb.Max.Z - bb.Min.Z : 2.0;
                    // Projects the bounding box width onto the beam's sideways direction. A beam
                    // along X, with dir (1, 0, 0), takes half of the box's Y extent.
                    double halfWidth = bb != null ? (Math.Abs(dir.Y) * (bb.Max.X - bb.Min.X) + Math.Abs(dir.X) * (bb.Max.Y - bb.Min.Y)) / 2 : 0.5;
                    XYZ center = new XYZ(mid.X, mid.Y, bb != null ? (bb.Min.Z + bb.Max.Z) / 2 : mid.Z);
                    string key = beam.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                    if (string.IsNullOrWhiteSpace(key)) key = beam.Id.Value.ToString();
                    // Marca repetida en esta llamada (habitual en plantas tipo): la clave lleva además el Id de la viga.
                    if (!usedKeys.Add(key)) key = $"{key}-{beam.Id.Value}";

                    // Longitudinal: mira perpendicular a la viga. Transversal: mira a lo largo de la viga, en su punto medio.
                    var longBox = Box(center, dir, new XYZ(dir.Y, -dir.X, 0), lenXY / 2 + offset, depth / 2 + offset, halfWidth + offset, halfWidth + offset);
                    // The transverse box is only offset deep on each side of the midpoint, so it
                    // cuts a thin slice across the beam.
                    var crossBox = Box(center, new XYZ(-dir.Y, dir.X, 0), dir, halfWidth + offset, depth / 2 + offset, offset, offset);
                    var ids = new Dictionary<string, long?>();
                    foreach (var (kind, box) in new[] { ("Longitudinal", longBox), ("Transversal", crossBox) })
                    {
                        string name = $"{prefix}SEC {key} - {kind}";
                        var existing = views.FirstOrDefault(v => v.IsValidObject && v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                        if (existing != null)
                        {
                            // When existing views are kept, each kept view adds one to skipped, so
                            // one beam can add two.
                            if (!deleteExisting) { ids[kind] = existing.Id.Value; skipped++; continue; }
                            // Deleting before creating frees the name for the new view's Name
                            // assignment.
                            doc.Delete(existing.Id); deleted++;
                        }
                        ViewSection vs = ViewSection.CreateSection(doc, sectionType.Id, box);
                        vs.Name = name;
                        ids[kind] = vs.Id.Value;
                        created++;
                    }
                    // Both dictionary keys are always set by the loop above, so these lookups do
                    // not throw.
                    sections.Add(new { beamId = beam.Id.Value, key, level = levelName, longitudinalViewId = ids["Longitudinal"], crossViewId = ids["Transversal"] });
                }
                tx.Commit();
            }
            // This reply uses success rather than status, unlike the tools in the dispatcher.
            return JsonConvert.SerializeObject(new { success = true, message = $"Cortes de vigas: {created} creados, {deleted} reemplazados, {skipped} omitidos.", created, deleted, skipped, sections });
        }

        private static string Error(string message) => JsonConvert.SerializeObject(new { success = false, message });

        // Caja de sección: X a lo largo de 'right', Y vertical, Z = dirección de vista (X × Y).
        private static BoundingBoxXYZ Box(XYZ origin, XYZ right, XYZ viewDir, double halfX, double halfY, double nearZ, double farZ)
        {
            Transform t = Transform.Identity;
            // With BasisY fixed to Z, right × Z must equal viewDir for a right-handed frame. Both
            // callers pass vectors that satisfy this.
            t.Origin = origin; t.BasisX = right; t.BasisY = XYZ.BasisZ; t.BasisZ = viewDir;
            // Min and Max are in the box's local frame, so halfX and halfY set the width and
            // height and nearZ and farZ set the depth.
            return new BoundingBoxXYZ { Transform = t, Min = new XYZ(-halfX, -halfY, -nearZ), Max = new XYZ(halfX, halfY, farZ) };
        }

        private static double PlanDistanceToLine(XYZ p, XYZ a, XYZ b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            // Cross product over length gives the distance to the infinite line through a and b.
            // For a = (0, 0), b = (10, 0) and p = (3, 2), that is |10·2 − 0·3| / 10 = 2.
            // Coincident endpoints fall back to the point distance. Arc grids are measured to
            // their chord.
            return len < 1e-9 ? Math.Sqrt(Math.Pow(p.X - a.X, 2) + Math.Pow(p.Y - a.Y, 2)) : Math.Abs(dx * (p.Y - a.Y) - dy * (p.X - a.X)) / len;
        }
    }
}
