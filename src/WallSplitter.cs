/*
 * Replaces each basic wall whose type has two or more layers of positive width with one
 * single-layer wall per layer, laid side by side along the original wall's location curve, then
 * builds a wall schedule of those layer walls. SplitCompoundWallsAndCreateIFCTable drives it: for
 * each wall, in its own transaction, it takes sideways offsets from LayerCenterOffsets and a
 * per-layer type from GetOrCreateLayerType, creates the new walls and deletes the original. The
 * comment written on each new wall is the text that the CreateIfcSchedule filter matches, which
 * ties the two steps together. Counts and per-wall errors come back as one summary string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitMcpAddin
{
    /// <summary>
    /// Divide cada muro compuesto en un muro básico por capa de material (mismo eje desplazado a la
    /// posición de la capa) y crea la tabla de planificación IFC de los muros resultantes.
    /// </summary>
    public static class WallSplitter
    {
        /// <summary>
        /// This name is also the key: if a schedule already has it, CreateIfcSchedule skips
        /// creation.
        /// </summary>
        public const string IfcScheduleName = "Tabla IFC - Muros por capa";

        public static string SplitCompoundWallsAndCreateIFCTable(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;
            // Zero-width layers such as membranes do not count. The list is fixed before any
            // deletion, so walls created in the loop are never split again.
            var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().Cast<Wall>()
                .Where(w => w.WallType?.Kind == WallKind.Basic && (w.WallType.GetCompoundStructure()?.GetLayers().Count(l => l.Width > 0) ?? 0) > 1)
                .ToList();
            int split = 0, created = 0; var errors = new List<string>();

            foreach (Wall wall in walls)
            {
                // Cada muro en su propia transacción: un fallo deshace solo ese muro.
                using (var t = new Transaction(doc, "Dividir muro compuesto " + wall.Id.Value))
                {
                    try
                    {
                        t.Start();
                        var curve = (wall.Location as LocationCurve)?.Curve;
                        // A wall with no location curve is rolled back and skipped, and is counted
                        // neither as split nor as an error.
                        if (curve == null) { t.RollBack(); continue; }
                        var layers = wall.WallType.GetCompoundStructure().GetLayers().Where(l => l.Width > 0).ToList();
                        // This is the unconnected height of each new wall, which also gets the
                        // base offset below and the original's level; 10.0 is used only when the
                        // parameter is missing.
                        double height = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 10.0;
                        double baseOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0;
                        // Orientation is the wall's exterior normal, so positive offsets move
                        // toward the exterior face, where layer 0 sits.
                        XYZ n = wall.Orientation;
                        var offsets = LayerCenterOffsets(layers.Select(l => l.Width).ToList());
                        for (int i = 0; i < layers.Count; i++)
                        {
                            WallType type = GetOrCreateLayerType(doc, wall.WallType, layers[i]);
                            var moved = curve.CreateTransformed(Transform.CreateTranslation(new XYZ(n.X * offsets[i], n.Y * offsets[i], 0)));
                            Wall w = Wall.Create(doc, moved, type.Id, wall.LevelId, height, baseOffset, false, layers[i].Function == MaterialFunctionAssignment.Structure);
                            string mat = (doc.GetElement(layers[i].MaterialId) as Material)?.Name ?? "Sin material";
                            // The Capa text here is what the schedule filter matches, so rewording
                            // it can leave layer walls out of the schedule.
                            w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set($"Capa {i + 1}/{layers.Count} de muro {wall.Id.Value}: {mat} ({layers[i].Function})");
                            created++;
                        }
                        // Because the delete is in the same transaction, a failure at any layer
                        // rolls back that wall's new walls and keeps the original.
                        doc.Delete(wall.Id);
                        t.Commit();
                        split++;
                    }
                    catch (Exception ex)
                    {
                        t.RollBack();
                        errors.Add($"Muro {wall.Id.Value}: {ex.Message}");
                    }
                }
            }

            // This runs even when nothing was split; an exception here is not caught and reaches
            // the caller after the wall transactions are already committed.
            string table = CreateIfcSchedule(doc);
            return $"Muros compuestos divididos: {split} de {walls.Count}, muros por capa creados: {created}. {table}" +
                   (errors.Count > 0 ? " Errores: " + string.Join("; ", errors) : "");
        }

        /// <summary>
        /// Desplazamiento (pies) del eje de cada capa respecto al eje del muro, hacia la cara exterior
        /// (capa 0). Ej.: capas 0.1, 0.5, 0.1 → 0.3, 0, -0.3.
        /// </summary>
        private static List<double> LayerCenterOffsets(IList<double> widths)
        {
            // acc is the width already passed from the exterior face. For widths 0.2 and 0.4 the
            // total is 0.6, giving 0.3-0-0.1 = 0.2, then 0.3-0.2-0.2 = -0.1.
            double total = widths.Sum(), acc = 0; var result = new List<double>();
            foreach (double w in widths) { result.Add(total / 2 - acc - w / 2); acc += w; }
            return result;
        }

        // Tipo básico de una sola capa con el ancho y material de la capa; se reutiliza si ya existe.
        private static WallType GetOrCreateLayerType(Document doc, WallType source, CompoundStructureLayer layer)
        {
            string mat = (doc.GetElement(layer.MaterialId) as Material)?.Name ?? "Sin material";
            // Feet are converted to millimetres by 304.8 and rounded, so 0.1 ft gives 30mm. The
            // lookup uses only this name, so layers with the same material and rounded width share
            // one type and keep the first one's function.
            string name = $"Capa - {mat} {Math.Round(layer.Width * 304.8)}mm";
            var type = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault(x => x.Name == name);
            if (type != null) return type;
            type = (WallType)source.Duplicate(name);
            type.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(layer.Function, layer.Width, layer.MaterialId));
            return type;
        }

        // Tabla de muros para IFC: familia y tipo, nivel, comentarios (capa), área, volumen y campos IFC; solo muros de capa.
        private static string CreateIfcSchedule(Document doc)
        {
            if (new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Any(v => v.Name == IfcScheduleName))
                return $"Tabla IFC '{IfcScheduleName}' ya existente.";
            var wanted = new[] { BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, BuiltInParameter.WALL_BASE_CONSTRAINT, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
                                 BuiltInParameter.HOST_AREA_COMPUTED, BuiltInParameter.HOST_VOLUME_COMPUTED }.Select(b => new ElementId(b)).ToList();
            using (var t = new Transaction(doc, "Crear tabla IFC de muros"))
            {
                t.Start();
                ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Walls));
                schedule.Name = IfcScheduleName;
                var fields = schedule.Definition.GetSchedulableFields();
                foreach (var id in wanted)
                {
                    var f = fields.FirstOrDefault(x => x.ParameterId == id);
                    if (f == null) continue;
                    var added = schedule.Definition.AddField(f);
                    // The filter is added right after its field because it needs the FieldId from
                    // AddField; it keeps only rows whose comment contains Capa, which are the
                    // layer walls.
                    if (id == new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS))
                        schedule.Definition.AddFilter(new ScheduleFilter(added.FieldId, ScheduleFilterType.Contains, "Capa"));
                }
                // Every other schedulable field whose name contains IFC, in any case, is appended.
                foreach (var f in fields.Where(x => !wanted.Contains(x.ParameterId) && x.GetName(doc).IndexOf("IFC", StringComparison.OrdinalIgnoreCase) >= 0))
                    schedule.Definition.AddField(f);
                schedule.Definition.IsItemized = true;
                t.Commit();
                return $"Tabla IFC '{IfcScheduleName}' creada con {schedule.Definition.GetFieldCount()} campos.";
            }
        }
    }
}
