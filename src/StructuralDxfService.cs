using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMcpAddin.Core;

namespace RevitMcpAddin.Legacy
{
    /// <summary>DXF ASCII mínimo (sección ENTITIES con LINE, en metros) de trabes y columnas de un nivel.</summary>
    public static class StructuralDxfService
    {
        /// <summary>Una LINE por trayectoria de trabe (capa TRABES) de analysis["beams"]; level null = todos los niveles.</summary>
        public static string GenerateStructuralDxf(Document doc, JObject analysis, string level)
        {
            var beams = (analysis?["beams"] as JArray) ?? (JArray)FramingSummaryCommand.Summarize(doc)["beams"];
            var lines = beams.Where(b => OnLevel((string)b["level"], level))
                .Select(b => (Xyz(b["start"]), Xyz(b["end"])));
            return Dxf("TRABES", lines);
        }

        /// <summary>Contorno en planta (4 LINE, capa COLUMNAS) de cada columna estructural del nivel; level null = todas.</summary>
        public static string GenerateStructuralColumnsDxf(Document doc, string level)
        {
            var lines = new List<(double[], double[])>();
            foreach (var c in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                string levelName = (doc.GetElement(c.LevelId) as Level)?.Name ?? c.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)?.AsValueString() ?? "";
                BoundingBoxXYZ bb = c.get_BoundingBox(null);
                if (bb == null || !OnLevel(levelName, level)) continue;
                double x0 = bb.Min.X * 0.3048, y0 = bb.Min.Y * 0.3048, x1 = bb.Max.X * 0.3048, y1 = bb.Max.Y * 0.3048, z = bb.Min.Z * 0.3048;
                var pts = new[] { new[] { x0, y0, z }, new[] { x1, y0, z }, new[] { x1, y1, z }, new[] { x0, y1, z } };
                for (int i = 0; i < 4; i++) lines.Add((pts[i], pts[(i + 1) % 4]));
            }
            return Dxf("COLUMNAS", lines);
        }

        // Un nivel pertenece a la clave cuando su nombre da la misma clave (S01, PB, N01…) o es igual a ella.
        private static bool OnLevel(string levelName, string key) =>
            string.IsNullOrEmpty(key) || string.Equals(levelName, key, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(CadLevelMapper.ParseLevelFromSuffix(levelName), key, StringComparison.OrdinalIgnoreCase);

        private static double[] Xyz(JToken p) => new[] { (double)p["x"], (double)p["y"], (double)p["z"] };

        private static string Dxf(string layer, IEnumerable<(double[] a, double[] b)> lines)
        {
            var sb = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
            foreach (var (a, b) in lines)
                sb.Append($"0\nLINE\n8\n{layer}\n10\n{F(a[0])}\n20\n{F(a[1])}\n30\n{F(a[2])}\n11\n{F(b[0])}\n21\n{F(b[1])}\n31\n{F(b[2])}\n");
            return sb.Append("0\nENDSEC\n0\nEOF\n").ToString();
        }
    }
}
