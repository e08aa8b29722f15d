using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RevitMcpAddin
{
    /// <summary>Clave de nivel (S01, PB, N01, AZ) a partir del sufijo del nombre de una carpeta, archivo CAD o nivel.</summary>
    public static class CadLevelMapper
    {
        /// <summary>
        /// "Planta nivel 01.dwg" → N01, "Sotano -01" → S01, "01. Nivel 1" → N01, "Planta Baja" / "Nivel 0" → PB,
        /// "Azotea" / "Cubierta" → AZ; null cuando el nombre no termina en un nivel (p. ej. "PLANTAS NIVELES").
        /// </summary>
        public static string ParseLevelFromSuffix(string folderOrFileName)
        {
            if (string.IsNullOrWhiteSpace(folderOrFileName)) return null;
            string s = folderOrFileName.Trim().TrimEnd('\\', '/', ' ', '.');
            s = Regex.Replace(s, @"\.(dwg|dxf|rvt)$", "", RegexOptions.IgnoreCase);
            // Sin acentos y en minúsculas: "Sótano" = "sotano".
            s = new string(s.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).ToLowerInvariant();

            var m = Regex.Match(s, @"(?:^|[^a-z])(sotano|sot|s|nivel|niv|level|piso|n)[\s._-]*-?(\d{1,3})$");
            if (m.Success)
            {
                int n = int.Parse(m.Groups[2].Value);
                if (m.Groups[1].Value.StartsWith("s")) return $"S{n:D2}";
                return n == 0 ? "PB" : $"N{n:D2}";
            }
            if (s.EndsWith("planta baja") || Regex.IsMatch(s, @"(?:^|[^a-z])pb$")) return "PB";
            if (Regex.IsMatch(s, @"(?:^|[^a-z])(azotea|cubierta|roof)$")) return "AZ";
            return null;
        }
    }
}
