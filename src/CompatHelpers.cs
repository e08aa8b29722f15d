using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Auxiliares de HandleCreateBeamSheets (src/McpHttpServer.BeamSheets.cs): familias, bitácora, vistas, niveles, símbolos,
// usuario y campos del cuadro de rótulo.
namespace RevitMcpAddin.Compat
{
    public static class family_manager
    {
        /// <summary>Carga "{nombre}.rfa" desde REVIT_MCP_FAMILIES o la carpeta "Families" junto al add-in; false si no existe o falla.</summary>
        public static bool LoadFamily(Document doc, string familyName)
        {
            string folder = Environment.GetEnvironmentVariable("REVIT_MCP_FAMILIES") ?? Path.Combine(Path.GetDirectoryName(typeof(family_manager).Assembly.Location) ?? "", "Families");
            string path = Path.Combine(folder, familyName + ".rfa");
            if (!File.Exists(path)) { print_logs.LogInformation($"[WARN] Familia no encontrada: {path}"); return false; }
            try
            {
                using (var t = new Transaction(doc, "Cargar familia " + familyName))
                {
                    t.Start();
                    bool ok = doc.LoadFamily(path, new FamilyLoadOptionHandler(), out Family family);
                    t.Commit();
                    return ok && family != null;
                }
            }
            catch (Exception ex) { print_logs.LogInformation($"[WARN] No se pudo cargar '{path}': {ex.Message}"); return false; }
        }
    }

    public static class print_logs
    {
        /// <summary>Escribe en la bitácora de actividad del add-in (McpHttpServer.NotifyActivity).</summary>
        public static void LogInformation(string message) => McpHttpServer.NotifyActivity("BeamSheets", message);
    }

    public static class view_manager
    {
        /// <summary>Metadatos de cada vista de trabe por Id de vista; también en su parámetro "eFEO_Beam_Setting" si existe.</summary>
        public static readonly Dictionary<long, JObject> BeamViewSettings = new Dictionary<long, JObject>();

        /// <summary>Vista isométrica nueva con el nombre dado; null si no hay tipo de vista 3D.</summary>
        public static View3D CreateStaticAssemblyView(Document doc, string name)
        {
            var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            if (type == null) return null;
            View3D view = View3D.CreateIsometric(doc, type.Id);
            view.Name = name;
            return view;
        }

        public static void UpdateBeamViewSetting(View3D view, JObject setting)
        {
            BeamViewSettings[view.Id.Value] = setting;
            WriteSetting(view, setting);
        }

        /// <summary>Añade el UniqueId actual de la vista a sus metadatos.</summary>
        public static void SyncUniqueIdForView(Document doc, View3D view)
        {
            if (!BeamViewSettings.TryGetValue(view.Id.Value, out var setting)) return;
            setting["viewUniqueId"] = view.UniqueId;
            WriteSetting(view, setting);
        }

        private static void WriteSetting(View3D view, JObject setting)
        {
            var p = view.LookupParameter("eFEO_Beam_Setting");
            if (p != null && !p.IsReadOnly) p.Set(setting.ToString(Formatting.None));
        }

        /// <summary>Coloca la vista en el centro del área del cuadro de rótulo (A1 si el tipo no da su tamaño).</summary>
        public static void ApplyViewportFraming(View3D view, ViewSheet sheet, FamilySymbol titleBlock)
        {
            double w = titleBlock?.LookupParameter("Sheet Width")?.AsDouble() ?? 841 / 304.8;
            double h = titleBlock?.LookupParameter("Sheet Height")?.AsDouble() ?? 594 / 304.8;
            Viewport.Create(sheet.Document, sheet.Id, view.Id, new XYZ(w / 2, h / 2, 0));
        }

        /// <summary>Rellena con "N/A" los parámetros de texto vacíos y editables de la hoja.</summary>
        public static void ApplyTitleblockDefaults(Document doc, ViewSheet sheet)
        {
            foreach (Parameter p in sheet.Parameters)
                if (p.StorageType == StorageType.String && !p.IsReadOnly && string.IsNullOrEmpty(p.AsString())) p.Set("N/A");
        }
    }

    public static class levelManager
    {
        /// <summary>Nivel más alto cuya elevación no supera la Z del punto (con 1 mm de tolerancia); si no hay, el más bajo.</summary>
        public static Func<Document, XYZ, Element> ResolveLevelForPoint = (doc, p) =>
        {
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            return levels.LastOrDefault(l => l.Elevation <= p.Z + 0.001 / 0.3048) ?? levels.FirstOrDefault();
        };
    }

    public static class symbolmanager
    {
        public static class SymbolTypeHelper
        {
            /// <summary>Tipo de elemento según el nombre de la familia: COLUMNA, TRABE, LOSA, MURO u OTRO.</summary>
            public static string GetSymbolType(string familyName)
            {
                string n = (familyName ?? "").ToLowerInvariant();
                if (n.Contains("col")) return "COLUMNA";
                if (n.Contains("trabe") || n.Contains("viga") || n.Contains("beam") || n.Contains("estr")) return "TRABE";
                if (n.Contains("losa") || n.Contains("slab")) return "LOSA";
                if (n.Contains("muro") || n.Contains("wall")) return "MURO";
                return "OTRO";
            }
        }
    }

    public static class Jobs
    {
        public static class UserEnv
        {
            /// <summary>Nombre del usuario de la sesión (REVIT_MCP_USER o el usuario del sistema).</summary>
            public static string FullName() => Environment.GetEnvironmentVariable("REVIT_MCP_USER") ?? Environment.UserName;
            public static string Today() => DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Valores de los campos del cuadro de rótulo de una hoja.</summary>
    public class TitleblockFieldSet
    {
        public string DibujarPorLetra { get; set; }
        public string Categoria { get; set; }
        public string Disc { get; set; }
        public string SheetNumber { get; set; }
        public string FechaEmision { get; set; }
        public string Descripcion { get; set; }
        public string DiscRev { get; set; }
        public string ClavePl { get; set; }
        public string Ubicacion { get; set; }
    }

    public static class ViewExtensions
    {
        /// <summary>Elementos (no tipos) que muestra la vista.</summary>
        public static IEnumerable<Element> GetAllElements(this View3D view) =>
            new FilteredElementCollector(view.Document, view.Id).WhereElementIsNotElementType().ToElements();
    }
}

namespace RevitMcpAddin
{
    using RevitMcpAddin.Compat;

    public partial class McpHttpServer
    {
        /// <summary>Nombre válido para vistas y hojas: los caracteres prohibidos por Revit ({}[]|;<>?`~:\) pasan a "_".</summary>
        private static string SanitizeName(string name)
        {
            var sb = new StringBuilder();
            foreach (char c in (name ?? "").Trim()) sb.Append("{}[]|;<>?`~:\\".IndexOf(c) >= 0 ? '_' : c);
            return sb.Length == 0 ? "SinNombre" : sb.ToString();
        }

        /// <summary>Símbolos de depuración que no llevan hoja: nombre con "debug" o "dummy".</summary>
        private static bool IsDebugSymbol(string baseName, string familyName) =>
            new[] { baseName, familyName }.Any(n => n != null && new[] { "debug", "dummy" }.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0));

        /// <summary>Nombre de vista libre: base (+ "_" + Id del elemento) y, si ya existe, "_2", "_3"…</summary>
        private static string GetUniqueName(Document doc, string baseName, ElementId targetItemId = null)
        {
            string name = targetItemId != null && targetItemId != ElementId.InvalidElementId ? $"{baseName}_{targetItemId.Value}" : baseName;
            var used = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
            string candidate = name;
            for (int i = 2; used.Contains(candidate); i++) candidate = $"{name}_{i}";
            return candidate;
        }

        private static Level ResolveLevelForPlacement(Document doc, double z) => levelManager.ResolveLevelForPoint(doc, new XYZ(0, 0, z)) as Level;

        /// <summary>
        /// Escribe los campos en la hoja y en su cuadro de rótulo: cada campo va al parámetro cuyo nombre, sin
        /// espacios, "_" ni acentos, es igual (p. ej. DiscRev → "Disc_Rev"); número de hoja único y descripción de hoja.
        /// </summary>
        private static void ApplyTitleblockFields(ViewSheet sheet, TitleblockFieldSet fields)
        {
            string Norm(string s) => new string(s.Normalize(NormalizationForm.FormD).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            Document doc = sheet.Document;
            var targets = new List<Element> { sheet };
            targets.AddRange(new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().ToElements());
            foreach (var prop in typeof(TitleblockFieldSet).GetProperties())
            {
                string value = prop.GetValue(fields) as string;
                if (value == null) continue;
                foreach (var e in targets)
                    foreach (Parameter p in e.Parameters)
                        if (p.Definition != null && Norm(p.Definition.Name) == Norm(prop.Name) && p.StorageType == StorageType.String && !p.IsReadOnly) p.Set(value);
            }
            if (fields.Descripcion != null) sheet.get_Parameter(BuiltInParameter.SHEET_DESCRIPTION)?.Set(fields.Descripcion);
            if (!string.IsNullOrEmpty(fields.SheetNumber))
            {
                var used = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => s.Id != sheet.Id).Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
                string number = fields.SheetNumber;
                for (int i = 2; used.Contains(number); i++) number = $"{fields.SheetNumber}-{i}";
                sheet.SheetNumber = number;
            }
        }
    }
}
