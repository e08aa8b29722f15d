using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace RevitMcpAddin
{
    /// <summary>
    /// Mueve los CAD importados o vinculados al subproyecto "00 CAD" (creado si falta), dentro de la
    /// transacción abierta del llamador. No hace nada si el modelo no es compartido.
    /// </summary>
    public static class CadOrganizer
    {
        public static int OrganizeCads(Document doc)
        {
            if (!doc.IsWorkshared) return 0;
            WorksetId targetId = McpHttpServer.FindOrCreateWorkset(doc, "00 CAD", null);
            var cadLinks = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).WhereElementIsNotElementType().ToList();
            return McpHttpServer.MoveToWorkset(cadLinks, targetId);
        }
    }

    public partial class McpHttpServer
    {
        /// <summary>
        /// Separa CADs ("00 CAD"), vínculos RVT por disciplina (EST, MEP, INT, CIV), muros cortina
        /// ("11 Cancelería") y soportes de plafón ("12 Soportes Plafón") en sus subproyectos,
        /// creándolos si faltan. El modelo debe ser compartido.
        /// </summary>
        public static string ExecuteOrganizeWorksetsSync(Document doc)
        {
            if (doc == null) return JsonConvert.SerializeObject(new { status = "error", message = "No active document." });
            if (!doc.IsWorkshared)
                return JsonConvert.SerializeObject(new { status = "error", message = "El modelo actual no tiene activado el Uso Compartido (Worksharing). Actívalo antes de organizar subproyectos." });

            var links = new Dictionary<string, int>();
            int cads, curtainWalls, ceilingSupports;
            using (Transaction t = new Transaction(doc, "Organizar Subproyectos"))
            {
                t.Start();
                cads = CadOrganizer.OrganizeCads(doc);

                // Vínculos RVT: la disciplina sale de una palabra del nombre que empieza con EST, MEP, INT o CIV.
                foreach (var group in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).WhereElementIsNotElementType()
                    .GroupBy(l => new[] { "EST", "MEP", "INT", "CIV" }.FirstOrDefault(d => l.Name.ToUpperInvariant().Split(' ', '_', '-', '.', ':').Any(w => w.StartsWith(d)))))
                {
                    if (group.Key == null) continue;
                    links[group.Key] = MoveToWorkset(group, FindOrCreateWorkset(doc, "00 RVT " + group.Key, null));
                }

                // Muros cortina y paneles de muro cortina, como en la importación de subcontrato.
                WorksetId cwId = FindOrCreateWorkset(doc, "11 Cancelería", "11 Cancel");
                try { WorksetDefaultVisibilitySettings.GetWorksetDefaultVisibilitySettings(doc).SetWorksetVisibility(cwId, false); } catch { }
                curtainWalls = MoveToWorkset(new FilteredElementCollector(doc).WhereElementIsNotElementType()
                    .Where(e => (e is Wall w && w.WallType?.Kind == WallKind.Curtain) || e.Category?.BuiltInCategory == BuiltInCategory.OST_CurtainWallPanels), cwId);

                // Soportes de plafón: familias cuyo nombre habla de soporte/colgante y de plafón.
                ceilingSupports = MoveToWorkset(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(fi =>
                {
                    string n = $"{fi.Symbol?.FamilyName} {fi.Symbol?.Name} {fi.Name}".ToUpperInvariant();
                    return (n.Contains("SOPORT") || n.Contains("COLGANTE") || n.Contains("HANGER")) && (n.Contains("PLAF") || n.Contains("CEILING"));
                }), FindOrCreateWorkset(doc, "12 Soportes Plafón", "12 Soportes"));
                t.Commit();
            }

            return JsonConvert.SerializeObject(new
            {
                status = "success",
                message = $"Subproyectos organizados: {cads} CAD(s) en '00 CAD', {links.Values.Sum()} vínculo(s) RVT, {curtainWalls} muro(s) cortina en '11 Cancelería' y {ceilingSupports} soporte(s) en '12 Soportes Plafón'.",
                cadsMoved = cads,
                rvtLinksMoved = links,
                curtainWallsMoved = curtainWalls,
                ceilingSupportsMoved = ceilingSupports
            });
        }

        // Subproyecto de usuario por nombre (o prefijo), sin distinguir mayúsculas; se crea en la transacción abierta si falta.
        internal static WorksetId FindOrCreateWorkset(Document doc, string name, string prefix)
        {
            Workset ws = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).FirstOrDefault(w =>
                w.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || (prefix != null && w.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));
            return (ws ?? Workset.Create(doc, name)).Id;
        }

        // El parámetro de subproyecto guarda el id entero; solo cuentan los elementos que cambiaron.
        internal static int MoveToWorkset(IEnumerable<Element> elements, WorksetId targetId)
        {
            int moved = 0;
            foreach (Element e in elements.ToList())
            {
                Parameter p = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                if (p == null || p.IsReadOnly || e.WorksetId == targetId) continue;
                try { p.Set(targetId.IntegerValue); moved++; } catch { }
            }
            return moved;
        }
    }
}
