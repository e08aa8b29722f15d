/*
 * Exposes a command that summarizes structural framing. Execute checks for an active document and
 * returns the JSON built by Summarize, which other code in the assembly can also call directly.
 * Summarize turns framing instances with a curve location into a beam array and counts structural
 * columns. It then derives the per-level and overall totals from that same array. Coordinates,
 * lengths and volumes are converted from Revit's internal feet to metres and rounded.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMcpAddin.Core
{
    /// <summary>Comando del add-in localizado por reflexión según CommandName.</summary>
    public interface ICommand
    {
        /// <summary>
        /// Name the command is looked up by.
        /// </summary>
        string CommandName { get; }
        /// <summary>
        /// Returns the whole response body as a JSON string, errors included.
        /// </summary>
        string Execute(JObject args, UIApplication app);
    }

    /// <summary>
    /// Resumen del armazón estructural: totales (también por nivel, "byLevel") y "beams" (trayectorias
    /// en metros), que es la entrada de Legacy.StructuralDxfService.GenerateStructuralDxf. load_level_cads
    /// lo guarda bajo "structuralAnalysis".
    /// </summary>
    public class FramingSummaryCommand : ICommand
    {
        public string CommandName => "get_framing_summary";

        public string Execute(JObject args, UIApplication app)
        {
            Document doc = app?.ActiveUIDocument?.Document;
            if (doc == null) return JsonConvert.SerializeObject(new { status = "error", message = "No active document." });
            return Summarize(doc).ToString(Formatting.None);
        }

        internal static JObject Summarize(Document doc)
        {
            var beams = new JArray();
            foreach (var b in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                // Framing placed by a point, or with no curve, is skipped and appears in no count
                // or total. The column count below does not use this filter.
                if (!((b.Location as LocationCurve)?.Curve is Curve c)) continue;
                XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
                // The level name comes from LevelId first, then the reference level parameter's
                // display text, else empty. Beams with no level are all grouped under the empty
                // key in byLevel.
                string level = (doc.GetElement(b.LevelId) as Level)?.Name ?? b.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)?.AsValueString() ?? "";
                // A missing volume counts as zero, so the beam still adds to the counts and
                // lengths.
                double volume = b.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() ?? 0;
                beams.Add(new JObject
                {
                    ["id"] = b.Id.Value,
                    ["mark"] = b.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
                    ["type"] = $"{b.Symbol?.Family?.Name}: {b.Symbol?.Name}",
                    ["level"] = level,
                    ["levelKey"] = CadLevelMapper.ParseLevelFromSuffix(level),
                    ["start"] = Point(p0), ["end"] = Point(p1),
                    ["lengthM"] = Math.Round(c.Length * 0.3048, 3),
                    ["volumeM3"] = Math.Round(volume * Math.Pow(0.3048, 3), 3)
                });
            }
            // Columns are only counted; any instance is included, whatever its location.
            int columns = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().OfType<FamilyInstance>().Count();
            var byLevel = new JObject();
            // Grouping reads back the already rounded per-beam values. For example, beams of 3.000
            // and 4.500 m on the same level give that key a lengthM of 7.5.
            foreach (var g in beams.GroupBy(b => (string)b["level"]))
                byLevel[g.Key] = new JObject { ["beams"] = g.Count(), ["lengthM"] = Math.Round(g.Sum(b => (double)b["lengthM"]), 3), ["volumeM3"] = Math.Round(g.Sum(b => (double)b["volumeM3"]), 3) };
            return new JObject
            {
                ["beamCount"] = beams.Count,
                ["columnCount"] = columns,
                ["totalBeamLengthM"] = Math.Round(beams.Sum(b => (double)b["lengthM"]), 3),
                ["totalBeamVolumeM3"] = Math.Round(beams.Sum(b => (double)b["volumeM3"]), 3),
                ["byLevel"] = byLevel,
                ["beams"] = beams
            };
        }

        /// <summary>
        /// Feet to metres at 0.3048 per foot, rounded to 4 decimals; X = 10 ft gives 3.048.
        /// </summary>
        private static JObject Point(XYZ p) => new JObject { ["x"] = Math.Round(p.X * 0.3048, 4), ["y"] = Math.Round(p.Y * 0.3048, 4), ["z"] = Math.Round(p.Z * 0.3048, 4) };
    }
}
