/*
 * Creates or updates Revit materials from a dynamic list of entries and reports the outcome as
 * JSON. Entries are matched to existing materials by whole name, ignoring case, and all edits
 * happen in one transaction. Each matched or new material gets a color, an optional class, the
 * code in the keynote and "Clave MasterFormat" parameters, and a description.
 * MasterFormatMaterialsJob holds the input and a TaskCompletionSource and completes it with that
 * JSON. The filter classes test levels, family types and materials by name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;


namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// Each test is a case-insensitive substring check, so a base name "Level 1" also matches
        /// "Level 10", and an empty filter string matches every name.
        /// </summary>
        private class LevelRangeTypeFilter
        {
            public string baseLvlName;

            public string typeName;

            public string topLvlName;

            internal bool MatchesBaseLevel(Level l)
            {
                return l.Name.IndexOf(baseLvlName, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// A symbol passes when either its type name or its family name contains typeName. With
            /// "300", a type named "300x600" passes whatever its family is called.
            /// </summary>
            internal bool MatchesType(FamilySymbol s)
            {
                if (s.Name.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return s.FamilyName.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0;
                }
                return true;
            }

            internal bool MatchesTopLevel(Level l)
            {
                return l.Name.IndexOf(topLvlName, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Same substring rules as LevelRangeTypeFilter, but for a single level with no top level.
        /// </summary>
        private class LevelTypeFilter
        {
            public string lvlName;

            public string typeName;

            internal bool MatchesLevel(Level l)
            {
                return l.Name.IndexOf(lvlName, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            internal bool MatchesType(FamilySymbol s)
            {
                if (s.Name.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return s.FamilyName.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0;
                }
                return true;
            }
        }

        private class MasterFormatMaterialsJob
        {
            public TaskCompletionSource<string> tcs;

            public dynamic materials;

            /// <summary>
            /// A null active UI document becomes a null Document, which the sync method reports as
            /// error JSON. Errors thrown inside that method also come back as JSON, so the task
            /// gets a result instead of faulting.
            /// </summary>
            internal void Execute(UIApplication app)
            {
                tcs.SetResult(ExecuteCreateMaterialsMasterFormatSync(app.ActiveUIDocument?.Document, materials));
            }
        }

        /// <summary>Crea o actualiza materiales MasterFormat en una transacción y devuelve el JSON del resultado.</summary>
        public static string ExecuteCreateMaterialsMasterFormatSync(Document doc, dynamic materials)
        {
                try
                {
                    if (doc == null)
                    {
                        return JsonConvert.SerializeObject(new { status = "error", message = "No active document." });
                    }
                    // Every entry that yields a material counts as either created or updated, even
                    // if none of its values differ from the model.
                    int createdCount = 0;
                    int updatedCount = 0;
                    using (Transaction t = new Transaction(doc, "Create MasterFormat Materials"))
                    {
                        t.Start();
                        // Read once before the loop; each material created here is added, so a
                        // later entry with the same name updates it.
                        List<Material> allMats = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                        // Any exception in this loop skips Commit. Disposing the uncommitted
                        // transaction rolls back every change, and the catch below returns the
                        // message.
                        foreach (dynamic mat in materials)
                        {
                            string name = (string)mat.name;
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                continue;
                            }
                            name = name.Trim();
                            string masterformatCode = (string)mat.masterformatCode;
                            string description = (string)mat.description;
                            string category = (string)mat.category;
                            // Each channel that is missing, or a missing color object, falls back
                            // to 180. For example, color {r:200} gives (200,180,180).
                            byte red = (byte)(mat.color?.r ?? 180);
                            byte green = (byte)(mat.color?.g ?? 180);
                            byte blue = (byte)(mat.color?.b ?? 180);
                            // The name comparison ignores case, so "Concrete" updates an existing
                            // "CONCRETE" rather than creating a second material.
                            Material material = allMats.FirstOrDefault((Material em) => em.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                            if (material == null)
                            {
                                ElementId id = Material.Create(doc, name);
                                material = doc.GetElement(id) as Material;
                                if (material != null) allMats.Add(material);
                                createdCount++;
                            }
                            else
                            {
                                updatedCount++;
                            }
                            // If the created element cannot be read back as a Material, the entry
                            // is skipped, though it has already been counted as created.
                            if (material == null)
                            {
                                continue;
                            }
                            // The color is written on every pass, so updating an existing material
                            // without a color resets it to grey (180,180,180).
                            material.Color = new Autodesk.Revit.DB.Color(red, green, blue);
                            if (!string.IsNullOrEmpty(category))
                            {
                                material.MaterialClass = category;
                            }
                            if (!string.IsNullOrEmpty(masterformatCode))
                            {
                                // Built-in keynote parameter; written only when present and
                                // writable.
                                Parameter keynoteParam = material.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
                                if (keynoteParam != null && !keynoteParam.IsReadOnly)
                                {
                                    keynoteParam.Set(masterformatCode);
                                }
                                // This looks up a parameter by its display name. It is written
                                // only when a parameter with that name exists on the material.
                                Parameter codeParam = material.LookupParameter("Clave MasterFormat");
                                if (codeParam != null && !codeParam.IsReadOnly)
                                {
                                    codeParam.Set(masterformatCode);
                                }
                            }
                            if (!string.IsNullOrEmpty(description))
                            {
                                Parameter descParam = material.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                                if (descParam != null && !descParam.IsReadOnly)
                                {
                                    descParam.Set(description);
                                }
                            }
                        }
                        t.Commit();
                    }
                    return JsonConvert.SerializeObject(new { status = "success", message = $"Materiales procesados: {createdCount} creados, {updatedCount} actualizados.", createdCount, updatedCount });
                }
                catch (Exception ex)
                {
                    return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
                }
        }

        /// <summary>
        /// Uses the same whole-name, case-insensitive comparison as the lookup in the create/update
        /// loop, so "brick" matches "Brick" but not "Brick Wall".
        /// </summary>
        private class MaterialNameFilter
        {
            public string matName;

            internal bool Matches(Material em)
            {
                return em.Name.Equals(matName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
