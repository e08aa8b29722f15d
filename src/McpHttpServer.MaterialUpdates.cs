/*
 * Two handlers write material data from a list of mappings into the active Revit document, and
 * each reports its outcome by setting a JSON string on the supplied TaskCompletionSource. Each
 * handler opens one transaction and collects the document's materials once. For each mapping it
 * finds the first material whose name matches case-insensitively and writes to that material. The
 * first handler writes a description and an optional cost. The second writes costs only, and
 * counts a material only when some cost parameter is writable.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Structure;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// Each element of mappings is read dynamically for materialName, description, and cost,
        /// falling back to coste when cost is null.
        /// </summary>
        private static void UpdateMaterialDescriptions_Handler(UIApplication app, TaskCompletionSource<string> tcs, dynamic mappings)
        {
            try
            {
                Document doc = app.ActiveUIDocument?.Document;
                // Without an open document the task completes with an error object and no
                // transaction is started.
                if (doc == null)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
                    return;
                }

                int updatedCount = 0;
                using (Transaction trans = new Transaction(doc, "Update Material Descriptions"))
                {
                    trans.Start();
                    // The materials are collected once, before the loop, so each mapping is
                    // matched against this in-memory list rather than a fresh query.
                    List<Material> allMaterials = new FilteredElementCollector(doc)
                        .OfClass(typeof(Material)).Cast<Material>().ToList();

                    foreach (var map in mappings)
                    {
                        string matName = map.materialName;
                        string description = map.description;
                        dynamic costObj = map.cost ?? map.coste;

                        if (!string.IsNullOrEmpty(matName))
                        {
                            // If several materials share a name differing only in case, only the
                            // first one in collector order is updated.
                            var match = allMaterials.FirstOrDefault(m => m.Name.Equals(matName, StringComparison.OrdinalIgnoreCase));
                            if (match != null)
                            {
                                if (!string.IsNullOrEmpty(description))
                                {
                                    Parameter descParam = match.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                                    // When the built-in description parameter is absent, the
                                    // material falls back to a parameter looked up by the name
                                    // "Descripción".
                                    if (descParam == null) descParam = match.LookupParameter("Descripción");
                                    if (descParam != null && !descParam.IsReadOnly) descParam.Set(description);
                                }

                                if (costObj != null)
                                {
                                    // A cost that cannot be converted to a number throws here, so
                                    // the outer catch reports an error and Commit is never reached
                                    // for any mapping. The formatted string uses the current
                                    // culture, so 12.5 becomes "12.50" with a dot or a comma.
                                    double cost = Convert.ToDouble(costObj);
                                    string costStr = cost.ToString("0.00");

                                    Parameter costParam = match.get_Parameter(BuiltInParameter.MATERIAL_COST);
                                    if (costParam != null && !costParam.IsReadOnly)
                                    {
                                        // Parameters stored as anything other than Double or
                                        // String are left unchanged.
                                        if (costParam.StorageType == StorageType.Double) costParam.Set(cost);
                                        else if (costParam.StorageType == StorageType.String) costParam.Set(costStr);
                                    }

                                    // The same value is also written to each parameter found by
                                    // these names, which may repeat the write already done through
                                    // the built-in parameter.
                                    string[] costParams = { "Coste", "Cost", "Costo", "Costo:Material" };
                                    foreach (var pName in costParams)
                                    {
                                        // A failure on one named parameter is swallowed so the
                                        // remaining names are still tried.
                                        try
                                        {
                                            Parameter p = match.LookupParameter(pName);
                                            if (p != null && !p.IsReadOnly)
                                            {
                                                 if (p.StorageType == StorageType.Double) p.Set(cost);
                                                 else if (p.StorageType == StorageType.String) p.Set(costStr);
                                            }
                                        }
                                        catch {}
                                    }
                                }
                                // A material is counted once it is matched, even if none of its
                                // parameters accepted a value.
                                updatedCount++;
                            }
                        }
                    }
                    // All edits from every mapping are committed together in this single
                    // transaction.
                    trans.Commit();
                }
                tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = $"Successfully updated {updatedCount} materials with descriptions and costs." }));
            }
            catch (Exception ex)
            {
                // Any exception is reported through the task instead of being thrown to the
                // caller.
                tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
            }
        }

        /// <summary>
        /// Reads only materialName and cost from each mapping; the coste key used by the
        /// description handler is ignored here.
        /// </summary>
        private static void UpdateCostsOnly_Handler(UIApplication app, TaskCompletionSource<string> tcs, dynamic mappings)
        {
            try
            {
                Document doc = app.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
                    return;
                }

                int updatedCount = 0;
                using (Transaction trans = new Transaction(doc, "Update Material Costs"))
                {
                    trans.Start();
                    var allMaterials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();

                    foreach (var map in mappings)
                    {
                        string matName = map.materialName;
                        // An entry without a cost writes nothing.
                        if (map.cost == null) continue;
                        // The conversion runs before the name check, so a non-numeric cost fails
                        // the whole batch even when its name is empty or unmatched.
                        double cost = Convert.ToDouble(map.cost);

                        if (!string.IsNullOrEmpty(matName))
                        {
                            var match = allMaterials.FirstOrDefault(m => m.Name.Equals(matName, StringComparison.OrdinalIgnoreCase));
                            if (match != null)
                            {
                                bool paramSet = false;
                                Parameter costParam = match.get_Parameter(BuiltInParameter.MATERIAL_COST);
                                if (costParam != null && !costParam.IsReadOnly)
                                {
                                    // The string form uses the default ToString, so 12.5 is
                                    // written as "12.5" rather than the two-decimal text the
                                    // description handler writes.
                                    if (costParam.StorageType == StorageType.Double) costParam.Set(cost);
                                    else if (costParam.StorageType == StorageType.String) costParam.Set(cost.ToString());
                                    // The flag is set for any writable parameter, even one whose
                                    // storage type matched neither branch.
                                    paramSet = true;
                                }

                                string[] costParams = { "Costo", "Cost", "Costo:Material", "Costo Material" };
                                foreach (var pName in costParams)
                                {
                                    // These lookups have no per-name try, so an exception from any
                                    // Set aborts the whole batch.
                                    Parameter p = match.LookupParameter(pName);
                                    if (p != null && !p.IsReadOnly)
                                    {
                                        if (p.StorageType == StorageType.Double) p.Set(cost);
                                        else if (p.StorageType == StorageType.String) p.Set(cost.ToString());
                                        paramSet = true;
                                    }
                                }

                                // A matched material whose cost parameters are all missing or
                                // read-only is not counted.
                                if (paramSet) updatedCount++;
                            }
                        }
                    }
                    // Changes are committed together only after every mapping has been processed
                    // without an exception.
                    trans.Commit();
                }
                tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = $"Successfully updated {updatedCount} materials with costs." }));
            }
            catch (Exception ex)
            {
                tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
            }
        }
    }
}
