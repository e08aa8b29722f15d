/*
 * Two Revit operations that each report back through a TaskCompletionSource with a JSON string
 * holding a status and a message, catching exceptions and returning them as an error status
 * instead of throwing. One writes sheet descriptions by matching sheet numbers from a dynamic list
 * of updates. The other groups floors by level and, for each level, writes an elevation text into
 * a level parameter whose name contains "NLA", sizes a padded section box around those floors, and
 * creates or renames an isometric "3D LOSA" view to show it. It then deletes older "3D LOSA" views
 * left untouched by the run. Each operation does all its model changes inside one transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// Each item in updates is read through its number and description members. A sheet counts
        /// as updated only if its number matches and its description parameter exists and is
        /// writable. Unmatched numbers are skipped silently, and a null updates list commits an
        /// empty transaction and reports 0.
        /// </summary>
        private void UpdateSheetDescriptions(UIApplication app, dynamic updates, TaskCompletionSource<string> tcs)
        {
            try
            {
                Document doc = app.ActiveUIDocument?.Document;
                int updated = 0;

                using (Transaction t = new Transaction(doc, "Update Sheet Descriptions"))
                {
                    t.Start();

                    // Get all sheets
                    var sheets = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Sheets)
                        .OfClass(typeof(ViewSheet))
                        .Cast<ViewSheet>()
                        .ToList();

                    if (updates != null)
                    {
                        foreach (var update in updates)
                        {
                            string number = update.number;
                            string description = update.description;

                            // Find sheet by number
                            var sheet = sheets.FirstOrDefault(s => s.SheetNumber == number);
                            // Only the first sheet with a matching number is used, and the
                            // comparison is case-sensitive.
                            if (sheet != null)
                            {
                                Parameter descParam = sheet.get_Parameter(BuiltInParameter.SHEET_DESCRIPTION);
                                if (descParam != null && !descParam.IsReadOnly)
                                {
                                    descParam.Set(description);
                                    updated++;
                                }
                            }
                        }
                    }

                    t.Commit();
                }

                // The count reflects only successful writes: three updates with one unknown number
                // give "Updated 2 sheet descriptions".
                tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = $"Updated {updated} sheet descriptions" }));
            }
            catch (Exception ex)
            {
                tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
            }
        }


        internal static void GenerateIsoLevel(UIApplication app, TaskCompletionSource<string> tcs)
        {
            try
            {
                Document doc = app.ActiveUIDocument?.Document;
                if (doc == null) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." })); return; }
                var view3DType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                if (view3DType == null) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No 3D ViewFamilyType found." })); return; }

                // Keys ignore case, so lookups for the desired and legacy names below match views
                // whose names differ only in letter case.
                Dictionary<string, View3D> existingViews = new Dictionary<string, View3D>(StringComparer.OrdinalIgnoreCase);
                foreach (View3D existing in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()) existingViews[existing.Name] = existing;

                var allFloors = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType().ToElements();
                // Floors whose LevelId does not resolve to a Level still form a group; lvl is then
                // null, the NLA step is skipped, and the view name falls back to the display name
                // alone.
                var floorsByLevel = allFloors.GroupBy(f => f.LevelId).ToList();

                int createdCount = 0, updatedCount = 0;
                HashSet<string> processedViewNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                using (Transaction tx = new Transaction(doc, "Generar Isometrico Unificado por Nivel"))
                {
                    tx.Start();

                    foreach (var levelGroup in floorsByLevel)
                    {
                        Level lvl = doc.GetElement(levelGroup.Key) as Level;
                        if (lvl != null)
                        {
                            Parameter nlaParam = null;
                            foreach (Parameter p in lvl.Parameters)
                            {
                                // The first parameter whose name contains "NLA" in any letter case
                                // is taken, so "NLA" and "Texto nla" both qualify.
                                if (p.Definition != null && p.Definition.Name.IndexOf("NLA", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    nlaParam = p;
                                    break;
                                }
                            }
                            if (nlaParam != null && !nlaParam.IsReadOnly)
                            {
                                // Elevation is in Revit's internal feet and is converted to
                                // meters. For example, 10 ft becomes 3.048 m and gives "NLA +3.05
                                // (Level 2)", while -2 ft becomes -0.6096 m and gives "NLA -0.61
                                // (Level 2)".
                                double levelElevMeters = lvl.Elevation * 0.3048;
                                string sign = levelElevMeters >= 0 ? "+" : "-";
                                double absValue = Math.Abs(levelElevMeters);
                                string expectedText = $"NLA {sign}{absValue:F2} ({lvl.Name})";
                                string currentText = nlaParam.AsString() ?? "";
                                // The parameter is written only when the text differs, so levels
                                // that are already correct are not modified again.
                                if (currentText != expectedText)
                                {
                                    nlaParam.Set(expectedText);
                                }
                            }
                        }

                        string levelName = GetLevelDisplayName(lvl);

                        // Extents start at the opposite extremes, so the first bounding box found
                        // replaces all six values.
                        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                        Transform unifiedTransform = null;
                        bool hasElements = false;

                        foreach (Element floor in levelGroup)
                        {
                            BoundingBoxXYZ bb = floor.get_BoundingBox(null);
                            if (bb != null)
                            {
                                hasElements = true;
                                // Only the first box's transform is kept. The min and max values
                                // of every box are combined as given, in each box's own
                                // coordinates.
                                if (unifiedTransform == null) unifiedTransform = bb.Transform;
                                if (bb.Min.X < minX) minX = bb.Min.X;
                                if (bb.Min.Y < minY) minY = bb.Min.Y;
                                if (bb.Min.Z < minZ) minZ = bb.Min.Z;
                                if (bb.Max.X > maxX) maxX = bb.Max.X;
                                if (bb.Max.Y > maxY) maxY = bb.Max.Y;
                                if (bb.Max.Z > maxZ) maxZ = bb.Max.Z;
                            }
                        }

                        if (hasElements)
                        {
                            BoundingBoxXYZ bbox = new BoundingBoxXYZ();
                            // Padding is in feet: 1.5 on every side and 3.5 on top. A floor
                            // spanning z 9 to 10 gives a box from 7.5 to 13.5.
                            bbox.Min = new XYZ(minX - 1.5, minY - 1.5, minZ - 1.5);
                            bbox.Max = new XYZ(maxX + 1.5, maxY + 1.5, maxZ + 3.5);
                            if (unifiedTransform != null) bbox.Transform = unifiedTransform;

                            // When lvl is null the short-circuit avoids reading its name.
                            // Otherwise the level name is appended in parentheses unless the
                            // display name already contains it, using a case-sensitive check. For
                            // example, "Piso 2" with level "Nivel 2" gives "3D LOSA Piso 2 (Nivel
                            // 2)".
                            string desiredViewName = lvl == null || levelName.Contains(lvl.Name) ? $"3D LOSA {levelName}" : $"3D LOSA {levelName} ({lvl.Name})";
                            // When the desired name has no suffix it equals this legacy name, and
                            // the first branch below handles it.
                            string legacyViewName = $"3D LOSA {levelName}";

                            View3D view3D = null;

                            if (existingViews.ContainsKey(desiredViewName))
                            {
                                view3D = existingViews[desiredViewName];
                                updatedCount++;
                            }
                            else if (existingViews.ContainsKey(legacyViewName))
                            {
                                view3D = existingViews[legacyViewName];
                                try
                                {
                                    // If the rename throws, the legacy view is left as it was and
                                    // a new isometric view with the desired name is created and
                                    // counted as created.
                                    view3D.Name = desiredViewName;
                                    updatedCount++;
                                }
                                catch (Exception)
                                {
                                    view3D = View3D.CreateIsometric(doc, view3DType.Id);
                                    view3D.Name = desiredViewName;
                                    createdCount++;
                                }
                            }
                            else
                            {
                                view3D = View3D.CreateIsometric(doc, view3DType.Id);
                                view3D.Name = desiredViewName;
                                createdCount++;
                            }

                            // The section box is switched on before being set, so the new box is
                            // shown in the view.
                            view3D.IsSectionBoxActive = true;
                            view3D.SetSectionBox(bbox);
                            // Recording the name here protects this view from the deletion pass
                            // below.
                            processedViewNames.Add(desiredViewName);
                        }
                    }

                    // Phase 2: Garbage Clean. Delete existing "3D LOSA" views that were not processed in this run
                    List<ElementId> viewsToDelete = new List<ElementId>();
                    foreach (var kvp in existingViews)
                    {
                        // existingViews keys are the names from before this run, while v.Name is
                        // the current name. A legacy view renamed above is therefore found in
                        // processedViewNames and kept. Views created in this run are not in the
                        // dictionary and are never considered.
                        string vName = kvp.Key;
                        View3D v = kvp.Value;
                        
                        // Only delete if it's likely a 3D LOSA view (starts with "3D LOSA" but doesn't have parenthesis)
                        if (vName.StartsWith("3D LOSA", StringComparison.OrdinalIgnoreCase) && !vName.Contains("(") && !processedViewNames.Contains(v.Name))
                        {
                            // Deletion applies only to names starting with "3D LOSA" in any letter
                            // case that contain no "(". Views with parenthesized names are kept
                            // even when no level produced them.
                            viewsToDelete.Add(v.Id);
                        }
                    }

                    int deletedCount = 0;
                    foreach (var vId in viewsToDelete)
                    {
                        // A view that cannot be deleted is skipped without being counted, and the
                        // loop continues with the rest.
                        try
                        {
                            doc.Delete(vId);
                            deletedCount++;
                        }
                        catch (Exception) { }
                    }


                    // Counts are reported only after a successful commit. The created count
                    // includes views made because a rename failed.
                    tx.Commit();
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = $"Proceso completado. Creadas: {createdCount}, Actualizadas/Renombradas: {updatedCount}, Eliminadas viejas: {deletedCount}.", created = createdCount, updated = updatedCount, deleted = deletedCount }));
                }
            }
            catch (Exception ex)
            {
                // An exception before the commit leaves the transaction uncommitted, so disposing
                // it rolls back that run's changes.
                tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
            }
        }
    }
}
