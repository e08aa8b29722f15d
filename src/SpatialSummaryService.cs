/*
 * Builds a compact JSON snapshot of the open model: project title and path, workshare state,
 * active view name, levels sorted by elevation, grid names, and instance counts for a few
 * categories. It reads only and makes no model changes. uiDoc may be null, in which case
 * activeView is null.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMcpAddin.Spatial
{
    /// <summary>Resumen espacial del modelo: proyecto, vista activa, niveles, ejes y conteo por categoría.</summary>
    public static class SpatialSummaryService
    {
        public static string Summarize(Document doc, UIDocument uiDoc)
        {
            // Counts placed instances only. Element types are excluded.
            int Count(BuiltInCategory c) => new FilteredElementCollector(doc).OfCategory(c).WhereElementIsNotElementType().Count();
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation)
                .Select(l => new JObject { ["id"] = l.Id.Value, ["name"] = l.Name, ["elevationM"] = Math.Round(l.Elevation * 0.3048, 3), ["key"] = CadLevelMapper.ParseLevelFromSuffix(l.Name) });
            var summary = new JObject
            {
                ["projectName"] = doc.Title,
                ["pathName"] = doc.PathName,
                ["isWorkshared"] = doc.IsWorkshared,
                ["activeView"] = uiDoc?.ActiveView?.Name,
                ["levels"] = new JArray(levels),
                ["grids"] = new JArray(new FilteredElementCollector(doc).OfClass(typeof(Grid)).Select(g => g.Name)),
                ["counts"] = new JObject
                {
                    ["walls"] = Count(BuiltInCategory.OST_Walls),
                    ["floors"] = Count(BuiltInCategory.OST_Floors),
                    ["structuralColumns"] = Count(BuiltInCategory.OST_StructuralColumns),
                    ["structuralFraming"] = Count(BuiltInCategory.OST_StructuralFraming),
                    ["rooms"] = Count(BuiltInCategory.OST_Rooms),
                    ["cadImports"] = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).WhereElementIsNotElementType().Count()
                }
            };
            // Grids keep the collector's order. Levels alone are sorted.
            return summary.ToString(Formatting.None);
        }
    }
}
