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
        private class LevelRangeTypeFilter
        {
            public string baseLvlName;

            public string typeName;

            public string topLvlName;

            /// <summary>
            /// Case-insensitive substring test; an empty baseLvlName matches every level, and a
            /// null one throws.
            /// </summary>
            internal bool MatchesBaseLevel(Level l)
            {
                return l.Name.IndexOf(baseLvlName, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// True when typeName occurs in either the type name or its family name,
            /// case-insensitively.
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

        private class LevelTypeFilter
        {
            public string lvlName;

            public string typeName;

            /// <summary>
            /// Substring match, so "Nivel 1" also matches "Nivel 10".
            /// </summary>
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

        /// <summary>
        /// Creates or updates materials in one transaction, then completes tcs once with a JSON
        /// status string.
        /// </summary>
        private class MasterFormatMaterialsJob
        {
            public TaskCompletionSource<string> tcs;

            public dynamic materials;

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
                    int createdCount = 0;
                    int updatedCount = 0;
                    using (Transaction t = new Transaction(doc, "Create MasterFormat Materials"))
                    {
                        t.Start();
                        // Read once before the loop; each material created here is added, so a
                        // later entry with the same name updates it.
                        List<Material> allMats = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                        foreach (dynamic mat in materials)
                        {
                            string text = (string)mat.name;
                            if (string.IsNullOrWhiteSpace(text))
                            {
                                continue;
                            }
                            text = text.Trim();
                            string text2 = (string)mat.masterformatCode;
                            string s = (string)mat.description;
                            string s2 = (string)mat.category;
                            // A missing color or channel defaults to 180; the explicit cast keeps
                            // only the low 8 bits, so 300 becomes 44.
                            byte item = (byte)(mat.color?.r ?? 180);
                            byte item2 = (byte)(mat.color?.g ?? 180);
                            byte item3 = (byte)(mat.color?.b ?? 180);
                            // Match on the trimmed name, ignoring case.
                            Material material = allMats.FirstOrDefault((Material em) => em.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
                            if (material == null)
                            {
                                ElementId id = Material.Create(doc, text);
                                material = doc.GetElement(id) as Material;
                                if (material != null) allMats.Add(material);
                                createdCount++;
                            }
                            else
                            {
                                // Counted as updated even if no other field is supplied.
                                updatedCount++;
                            }
                            // createdCount has already been incremented for a material that could
                            // not be fetched.
                            if (material == null)
                            {
                                continue;
                            }
                            // Always applied, so an existing material given no color is reset to
                            // 180,180,180.
                            material.Color = new Autodesk.Revit.DB.Color(item, item2, item3);
                            if (!string.IsNullOrEmpty(s2))
                            {
                                material.MaterialClass = s2;
                            }
                            if (!string.IsNullOrEmpty(text2))
                            {
                                // Built-in parameter taken from a raw integer; written only when
                                // present and writable.
                                Parameter parameter = material.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
                                if (parameter != null && !parameter.IsReadOnly)
                                {
                                    parameter.Set(text2);
                                }
                                // Project parameter looked up by name; receives the same code as
                                // the built-in one.
                                Parameter parameter2 = material.LookupParameter("Clave MasterFormat");
                                if (parameter2 != null && !parameter2.IsReadOnly)
                                {
                                    parameter2.Set(text2);
                                }
                            }
                            if (!string.IsNullOrEmpty(s))
                            {
                                Parameter parameter3 = material.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                                if (parameter3 != null && !parameter3.IsReadOnly)
                                {
                                    parameter3.Set(s);
                                }
                            }
                        }
                        t.Commit();
                    }
                    return JsonConvert.SerializeObject(new { status = "success", message = $"Materiales procesados: {createdCount} creados, {updatedCount} actualizados.", createdCount, updatedCount });
                }
                catch (Exception ex)
                {
                    // The transaction was never committed, so no materials from this call are
                    // kept.
                    return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
                }
        }

        private class MaterialNameFilter
        {
            public string matName;

            internal bool Matches(Material em)
            {
                // Exact name match ignoring case, unlike the substring filters above.
                return em.Name.Equals(matName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
