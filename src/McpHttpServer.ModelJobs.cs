/*
 * Runs batch jobs on an open Revit model, each a static method that takes the Document and returns
 * a Spanish summary string for the caller to show. One job totals material areas on walls and
 * floors without changing the model. The others move CAD imports into a workset, give beams and
 * columns a concrete material, make a cropped isometric view for each floor, and make one sheet
 * for each level that has beams. The jobs that change the model open and commit their own
 * Transactions, so they must run where Revit allows a new transaction to start. The methods share
 * no state, and each one collects its own elements.
 */
#pragma warning disable CS0618
#pragma warning disable CS8600
#pragma warning disable CS8601
#pragma warning disable CS8602
#pragma warning disable CS8603
#pragma warning disable CS8604
#pragma warning disable CS8605
#pragma warning disable CS8618
#pragma warning disable CS8619
#pragma warning disable CS8620
#pragma warning disable CS8625
#pragma warning disable CS8629
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// Reads the model only and opens no transaction. It adds up each wall and floor instance's
        /// area for each of its materials, then lists the totals.
        /// </summary>
        public static string ExecuteQuantifyMaterialsSync(Document doc)
        {
            // Totals are keyed by material name, not id, so materials that share a name are merged
            // into one line.
            var areaPorMaterial = new Dictionary<string, double>();

            var elements = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(new LogicalOrFilter(new ElementCategoryFilter(BuiltInCategory.OST_Walls), new ElementCategoryFilter(BuiltInCategory.OST_Floors)));

            foreach (Element elem in elements)
            {
                // Passing false leaves paint materials out, and the area lookup below also uses
                // false, so painted faces are not counted.
                var matIds = elem.GetMaterialIds(false);
                foreach (ElementId matId in matIds)
                {
                    Material mat = doc.GetElement(matId) as Material;
                    if (mat != null)
                    {
                        double areaSqFt = elem.GetMaterialArea(matId, false);
                        // Revit returns areas in square feet, and this factor gives square metres;
                        // for example, 100 ft² becomes 9.29 m².
                        double areaSqM = areaSqFt * 0.09290304;

                        if (areaPorMaterial.ContainsKey(mat.Name))
                        {
                            areaPorMaterial[mat.Name] += areaSqM;
                        }
                        else
                        {
                            areaPorMaterial[mat.Name] = areaSqM;
                        }
                    }
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Resumen de Cuantificación de Materiales:");
            sb.AppendLine("----------------------------------------");
            // Largest total first. If no wall or floor has a material, only the two header lines
            // are returned.
            foreach (var item in areaPorMaterial.OrderByDescending(x => x.Value))
            {
                // F2 rounds to two decimals using the current culture's number format.
                sb.AppendLine($"• {item.Key}: {item.Value:F2} m²");
            }

            return sb.ToString();
        }

        public static string ExecuteOrganizeCadsSync(Document doc)
        {
            // Worksets exist only in workshared models, so otherwise the method returns this
            // message and changes nothing.
            if (!doc.IsWorkshared)
            {
                return "El modelo actual no tiene activado el Uso Compartido (Worksharing). Actívalo antes de organizar subproyectos.";
            }

            string worksetName = "00 CAD";
            FilteredWorksetCollector collector = new FilteredWorksetCollector(doc);
            collector.OfKind(WorksetKind.UserWorkset);
            // The name match ignores case, so an existing "00 cad" workset is reused instead of a
            // second one being created.
            Workset targetWorkset = collector.FirstOrDefault(w => w.Name.Equals(worksetName, StringComparison.OrdinalIgnoreCase));

            WorksetId targetId;
            bool created = false;
            if (targetWorkset == null)
            {
                // The workset is created and committed in its own transaction, so it stays even
                // when there are no CAD instances to move.
                using (Transaction tx = new Transaction(doc, "Crear Subproyecto 00 CAD"))
                {
                    tx.Start();
                    targetId = Workset.Create(doc, worksetName).Id;
                    tx.Commit();
                }
                created = true;
            }
            else
            {
                targetId = targetWorkset.Id;
            }

            // ImportInstance covers both imported and linked CAD files placed in the model.
            var cadLinks = new FilteredElementCollector(doc)
                .OfClass(typeof(ImportInstance))
                .WhereElementIsNotElementType()
                .Cast<ImportInstance>()
                .ToList();

            int movedCount = 0;
            if (cadLinks.Count > 0)
            {
                using (Transaction tx = new Transaction(doc, "Mover CADs a Subproyecto 00 CAD"))
                {
                    tx.Start();
                    foreach (var cad in cadLinks)
                    {
                        // This built-in parameter holds the element's workset, and it is set with
                        // the workset's integer id.
                        Parameter p = cad.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                        if (p != null && !p.IsReadOnly)
                        {
                            try
                            {
                                // If setting the workset throws, the error is swallowed and that
                                // instance is left out of the count.
                                p.Set(targetId.IntegerValue);
                                movedCount++;
                            }
                            catch { }
                        }
                    }
                    tx.Commit();
                }
            }

            // The message tells whether the workset was created now or already existed.
            return created
                ? $"Subproyecto '{worksetName}' creado con éxito. Se movieron {movedCount} archivos CAD a él."
                : $"El subproyecto '{worksetName}' ya existía. Se movieron {movedCount} archivos CAD a él.";
        }

        public static string ExecuteAssignConcreteMaterialSync(Document doc)
        {
            string targetMaterialName = "concreto en estructuras f'c 250";
            var allMats = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
            // Matching trims the existing name and ignores case, so " Concreto en estructuras F'c
            // 250 " counts as a match.
            Material targetMaterial = allMats.FirstOrDefault(m => m.Name.Trim().Equals(targetMaterialName, StringComparison.OrdinalIgnoreCase));

            if (targetMaterial == null)
            {
                // The material is created in its own committed transaction only when no match is
                // found, so the assignment below always has a valid id.
                using (Transaction tx = new Transaction(doc, "Crear Material Concreto f'c 250"))
                {
                    tx.Start();
                    ElementId newId = Material.Create(doc, targetMaterialName);
                    targetMaterial = doc.GetElement(newId) as Material;
                    // MaterialClass is set so the new material is grouped as concrete.
                    targetMaterial.MaterialClass = "Concrete";
                    tx.Commit();
                }
            }

            int countBeams = 0;
            int countColumns = 0;

            // Beams and columns are updated in a single transaction, which commits both or
            // neither.
            using (Transaction tx = new Transaction(doc, "Asignar Material Concreto f'c 250"))
            {
                tx.Start();

                // 1. Stract and Assign to Structural Framing (Beams / Trabes)
                var beams = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>()
                    .ToList();

                foreach (var b in beams)
                {
                    // Only instances whose structural material parameter exists and can be written
                    // are changed and counted.
                    Parameter p = b.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                    if (p != null && !p.IsReadOnly)
                    {
                        p.Set(targetMaterial.Id);
                        countBeams++;
                    }
                }

                // 2. Stract and Assign to Structural Columns (Columnas)
                var columns = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralColumns)
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>()
                    .ToList();

                foreach (var c in columns)
                {
                    Parameter p = c.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                    if (p != null && !p.IsReadOnly)
                    {
                        p.Set(targetMaterial.Id);
                        countColumns++;
                    }
                }

                tx.Commit();
            }

            return $"Material '{targetMaterialName}' asignado exitosamente.\n\n- Vigas/Trabes actualizadas: {countBeams}\n- Columnas actualizadas: {countColumns}";
        }

        public static string ExecuteSlabIsometricsSync(Document doc, bool forceRegenerate, string prefix)
        {
            // Uses the first 3D view family type found. Without one, isometric views cannot be
            // made.
            var vtype = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
            if (vtype == null) return "No se encontró un tipo de vista 3D en el proyecto.";

            var floors = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType().ToElements();
            // Existing non-template 3D views are read once before the transaction, so name checks
            // only look at views that existed beforehand.
            var views3d = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Where(v => !v.IsTemplate).ToList();
            int created = 0;

            using (Transaction tx = new Transaction(doc, "Generar Isométricos de Losas"))
            {
                tx.Start();
                foreach (var floor in floors)
                {
                    // Passing null returns the floor's model bounding box. A floor without one
                    // gets no view.
                    BoundingBoxXYZ bb = floor.get_BoundingBox(null);
                    if (bb == null) continue;

                    Level level = doc.GetElement(floor.LevelId) as Level;
                    string levelName = level != null ? level.Name : "Nivel";
                    // The floor id keeps names unique per floor; for example, prefix "ISO-", level
                    // "Nivel 1" and id 12345 give "ISO-Nivel 1 - 12345".
                    string viewName = $"{prefix}{levelName} - {floor.Id.Value}";

                    // A floor whose view already exists is skipped, unless forceRegenerate deletes
                    // that view so it is made again.
                    View3D existing = views3d.FirstOrDefault(v => v.Name == viewName);
                    if (existing != null && !forceRegenerate) continue;
                    View3D newView = null;
                    try
                    {
                        if (existing != null) doc.Delete(existing.Id);
                        newView = View3D.CreateIsometric(doc, vtype.Id);
                        newView.Name = viewName;

                        BoundingBoxXYZ sectionBox = new BoundingBoxXYZ();
                        // The padding is in feet, Revit's internal unit: 1 ft on each side, 0.5 ft
                        // below and 1.5 ft above. A floor from Z 0 to 0.5 gets a box from -0.5 to
                        // 2.0.
                        sectionBox.Min = new XYZ(bb.Min.X - 1.0, bb.Min.Y - 1.0, bb.Min.Z - 0.5);
                        sectionBox.Max = new XYZ(bb.Max.X + 1.0, bb.Max.Y + 1.0, bb.Max.Z + 1.5);
                        newView.SetSectionBox(sectionBox);
                        newView.IsSectionBoxActive = true;

                        // A floor is counted only when every step succeeds. A floor whose steps
                        // throw is skipped, and the view made for it is deleted.
                        created++;
                    }
                    catch { if (newView != null && newView.IsValidObject) doc.Delete(newView.Id); }
                }
                // Views for all floors are committed together.
                tx.Commit();
            }
            return $"Generación de isométricos completada.\n- Vistas 3D creadas: {created}";
        }

        public static string ExecuteBeamSheetsSync(Document doc, string sheetPrefix, int startNumber)
        {
            // Title block types, not placed instances, are collected. The first one found is used
            // for every sheet.
            var titleBlocks = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().ToElementIds();
            if (titleBlocks.Count == 0) return "No se encontraron TitleBlocks (Cuadros de Rotulación) en el proyecto.";
            ElementId titleBlockId = titleBlocks.First();

            var beams = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType().Cast<FamilyInstance>().ToList();
            int created = 0;

            using (Transaction tx = new Transaction(doc, "Crear Planos de Vigas"))
            {
                tx.Start();
                int currentNum = startNumber;
                // Beams are grouped by their LevelId, one sheet per group. Beams with no valid
                // level form one group, and since no Level is found for it, that sheet is named
                // "General".
                var groupedBeams = beams.GroupBy(b => b.LevelId).ToList();

                foreach (var group in groupedBeams)
                {
                    Level level = doc.GetElement(group.Key) as Level;
                    string levelName = level != null ? level.Name : "General";

                    ViewSheet sheet = null;
                    try
                    {
                        // Each sheet is created inside its own try, so a failure on one level does
                        // not stop the rest.
                        sheet = ViewSheet.Create(doc, titleBlockId);
                        // Numbers run on from startNumber. With prefix "E-" and start 101, the
                        // sheets are E-101, E-102 and so on. The number is used up even if
                        // assigning it throws; the sheet made for it is then deleted.
                        sheet.SheetNumber = $"{sheetPrefix}{currentNum++}";
                        // Sheet names may repeat across runs; only sheet numbers must be unique in
                        // a Revit project.
                        sheet.Name = $"Detalle de Vigas y Trabes - {levelName}";
                        created++;
                    }
                    catch { if (sheet != null && sheet.IsValidObject) doc.Delete(sheet.Id); }
                }
                tx.Commit();
            }
            // The count includes only sheets whose number and name were both set.
            return $"Proceso completado.\n- Planos de vigas creados: {created}";
        }
    }
}
