/*
 * Turns a Revit element into a serializable ElementInfo. Every readable parameter becomes a
 * name/value/type entry with its value rendered as text, and the location is written as a
 * millimetre string. The JsonProperty names fix the output's shape.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace RevitMcpAddin
{
    /// <summary>
    /// Datos de un elemento tal como los leen el panel de control y get_element_info.
    /// </summary>
    public class ElementInfo
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("levelId")] public long? LevelId { get; set; }
        [JsonProperty("location")] public string Location { get; set; }
        /// <summary>
        /// Holds anonymous objects with name, value and type members; their shape is set only by
        /// FromElement.
        /// </summary>
        [JsonProperty("parameters")] public List<object> Parameters { get; set; }
    }

    public static class GetElementInfo
    {
        public static ElementInfo FromElement(Element elem, Document doc)
        {
            var parametros = new List<object>();
            foreach (Parameter p in elem.Parameters)
            {
                // A parameter that throws while being read is skipped, so one bad parameter does
                // not lose the rest.
                try
                {
                    // Doubles stay in Revit internal units with four decimals, unlike the
                    // location. ElementId parameters give the numeric id.
                    string valor = p.StorageType switch
                    {
                        StorageType.String => p.AsString() ?? "",
                        StorageType.Integer => p.AsInteger().ToString(),
                        StorageType.Double => p.AsDouble().ToString("F4"),
                        _ => p.AsElementId()?.Value.ToString() ?? ""
                    };
                    parametros.Add(new { name = p.Definition.Name, value = valor, type = p.StorageType.ToString() });
                }
                catch { }
            }
            var loc = elem.Location as LocationPoint;
            // Point locations are shown as millimetres, curve locations as
            // their length in millimetres. Any other kind of location gives an
            // empty string.
            string posStr = loc != null ? $"X:{loc.Point.X * 304.8:F1}mm Y:{loc.Point.Y * 304.8:F1}mm Z:{loc.Point.Z * 304.8:F1}mm" :
                           (elem.Location as LocationCurve != null ? $"Curva de {(elem.Location as LocationCurve).Curve.Length * 304.8:F1}mm" : "");
            // Type is the .NET class name of the element, not its Revit type. Category is empty
            // for elements without one.
            return new ElementInfo { Id = elem.Id.Value, Name = elem.Name, Category = elem.Category?.Name ?? "", Type = elem.GetType().Name, LevelId = elem.LevelId?.Value, Location = posStr, Parameters = parametros };
        }
    }
}
