/*
 * HTTP handlers that change the active Revit document: view templates, keynotes, and material
 * descriptions, costs and names. Each handler reads a JSON body and answers 400 if a required
 * field is missing. It then queues a closure on _requestHandler.TaskQueue, raises _externalEvent
 * and awaits a TaskCompletionSource that the closure completes with a JSON string, which becomes
 * the response body. Document edits happen only inside those queued closures, each in one
 * Transaction, and exceptions come back as JSON with status "error".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// Scans every parameter of the subelement and resolves each name. Negative ids are cast to
        /// BuiltInParameter and use the enum member name, while other ids use the
        /// ParameterElement's name. Returns the first matching parameter whose value is an integer
        /// or a double. Returns 0 when nothing matches, so a caller cannot tell a missing parameter
        /// from a real 0.
        /// </summary>
        private int GetSubelementIntByName(Subelement sub, string name, Document doc)
        {
            foreach (ElementId pid in sub.GetAllParameters())
            {
                string pName = "";
                // A negative id marks a built-in parameter, so the name compared is the enum
                // identifier rather than a display label.
                if (pid.Value < 0L)
                {
                    pName = ((BuiltInParameter)pid.Value).ToString();
                }
                else
                {
                    // If the id does not resolve to a ParameterElement, pName stays empty and only
                    // an empty search name can match it.
                    if (doc.GetElement(pid) is Autodesk.Revit.DB.ParameterElement pe) 
                        pName = pe.Name;
                }
                
                if (pName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    // A matching parameter that is neither integer nor double is passed over, and
                    // the loop keeps looking at later parameters.
                    if (sub.GetParameterValue(pid) is IntegerParameterValue ipv) return ipv.Value;
                    // The cast truncates toward zero: 2.9 becomes 2 and -2.9 becomes -2.
                    if (sub.GetParameterValue(pid) is DoubleParameterValue dpv) return (int)dpv.Value;
                }
            }
            return 0;
        }

        private async Task HandleCreateTemplate(HttpListenerRequest request, HttpListenerResponse response)
        {
            using (var reader = new StreamReader(request.InputStream))
            {
                string bodyText = await reader.ReadToEndAsync();
                // An empty body deserializes to null, so data?.name is null and the request gets
                // the 400 below.
                dynamic? data = JsonConvert.DeserializeObject(bodyText);
                string templateName = data?.name;

                if (string.IsNullOrEmpty(templateName))
                {
                    response.StatusCode = 400;
                    await WriteResponse(response, new { status = "error", message = "Missing 'name' parameter." });
                    return;
                }

                // The handler waits on this until the queued closure runs in the Revit context.
                // The response is written only after that closure calls SetResult.
                var tcs = new TaskCompletionSource<string>();

                // ExecuteCreateTemplateSync turns its own exceptions into JSON, so the closure
                // always completes tcs.
                _requestHandler.TaskQueue.Enqueue((UIApplication app) => tcs.SetResult(ExecuteCreateTemplateSync(app, templateName)));

                // Raised after Enqueue so the work item is already in the queue when the external
                // event fires.
                _externalEvent.Raise();
                string resultJson = await tcs.Task;
                await WriteResponseRaw(response, resultJson);
            }
        }

        /// <summary>
        /// Needs both an active document and an active graphical view, then creates a template from
        /// that view and names it inside one transaction. If the rename throws, for example on an
        /// invalid name, the catch returns an error and disposing the uncommitted transaction rolls
        /// back the new template.
        /// </summary>
        public static string ExecuteCreateTemplateSync(UIApplication app, string templateName)
        {
                    try
                    {
                        Document? doc = app.ActiveUIDocument?.Document;
                        if (doc == null) { return JsonConvert.SerializeObject(new { status = "error", message = "No active document." }); }
                        
                        View? currentView = app.ActiveUIDocument?.ActiveGraphicalView;
                        if (currentView == null) { return JsonConvert.SerializeObject(new { status = "error", message = "No active graphical view." }); }
                        
                        using (Transaction trans = new Transaction(doc, "Create View Template"))
                        {
                            trans.Start();
                            View newTemplate = currentView.CreateViewTemplate();
                            newTemplate.Name = templateName!;
                            trans.Commit();
                        }
                        return JsonConvert.SerializeObject(new { status = "success", message = $"Template '{templateName}' created successfully." });
                    }
                    catch (Exception ex) { return JsonConvert.SerializeObject(new { status = "error", message = ex.Message }); }
        }
        
        // --- KEYNOTES ---
        private async Task HandleApplyKeynotes(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Expects "mappings" as an array of objects with element_id and keynote. All writes go
            // into one transaction.
            using (var reader = new StreamReader(request.InputStream))
            {
                string bodyText = await reader.ReadToEndAsync();
                dynamic? data = JsonConvert.DeserializeObject(bodyText);
                var mappings = data?.mappings;
                if (mappings == null) { response.StatusCode = 400; await WriteResponse(response, new { status = "error", message = "Missing 'mappings' array in JSON body." }); return; }

                var tcs = new TaskCompletionSource<string>();

                _requestHandler.TaskQueue.Enqueue((UIApplication app) =>
                {
                    try
                    {
                        Document? doc = app.ActiveUIDocument?.Document;
                        if (doc == null) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." })); return; }

                        using (Transaction trans = new Transaction(doc, "Apply Keynotes from JSON"))
                        {
                            trans.Start();

                            foreach (dynamic mapping in mappings)
                            {
                                // A missing or non-numeric element_id throws here and ends the
                                // whole batch in the outer catch, which rolls back the writes
                                // already made.
                                ElementId elementId = new ElementId((long)mapping.element_id);
                                string keynote = (string)mapping.keynote;
                                Element el = doc.GetElement(elementId);
                                // Ids that match no element are skipped.
                                if (el != null)
                                {
                                    // Falls back to the "Mark" parameter when the element has no
                                    // "Keynote" parameter. An element with neither, or with a
                                    // read-only one, is left unchanged.
                                    Parameter? keyParam = el.LookupParameter("Keynote") ?? el.LookupParameter("Mark");
                                    if (keyParam != null && !keyParam.IsReadOnly) keyParam.Set(keynote);
                                }
                            }
                            trans.Commit();
                        }
                        // The count is the number of mappings received, including ones whose
                        // element was missing or skipped.
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = $"Successfully updated {mappings?.Count ?? 0} elements." }));
                    }
                    catch (Exception ex) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message })); }
                });

                _externalEvent.Raise();
                string resultJson = await tcs.Task;
                await WriteResponseRaw(response, resultJson);
            }
        }

        // --- MATERIALS (DESCRIPTION) ---
        private async Task HandleUpdateMaterialDescriptions(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Expects "mappings" entries with name and description. Each entry sets the
            // description of the material with that exact name.
            using (var reader = new StreamReader(request.InputStream))
            {
                string bodyText = await reader.ReadToEndAsync();
                dynamic? data = JsonConvert.DeserializeObject(bodyText);
                var mappings = data?.mappings;
                if (mappings == null) { response.StatusCode = 400; await WriteResponse(response, new { status = "error", message = "Missing 'mappings' array." }); return; }

                var tcs = new TaskCompletionSource<string>();
                _requestHandler.TaskQueue.Enqueue((UIApplication app) =>
                {
                    try
                    {
                        Document? doc = app.ActiveUIDocument?.Document;
                        if (doc == null) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." })); return; }
                        using (Transaction trans = new Transaction(doc, "Update Material Descriptions"))
                        {
                            trans.Start();
                            // Materials are collected once per request, and each lookup is an
                            // exact, case-sensitive name match that takes the first hit.
                            List<Material> mats = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                            foreach (dynamic map in mappings)
                            {
                                string name = (string)map.name;
                                string desc = (string)map.description;
                                Material? mat = mats.FirstOrDefault(m => m.Name == name);
                                // A failing assignment is swallowed so the remaining mappings
                                // still apply in the same transaction.
                                if (mat != null) try { mat.Description = desc; } catch {}
                            }
                            trans.Commit();
                        }
                        // The message does not say how many names matched a material.
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = "Descriptions updated." }));
                    }
                    catch (Exception ex) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message })); }
                });
                _externalEvent.Raise();
                await WriteResponseRaw(response, await tcs.Task);
            }
        }

        // --- MATERIALS (COST) ---
        private async Task HandleUpdateMaterialCosts(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Expects "mappings" entries with name and cost, and applies each cost to the material
            // with that exact name.
            using (var reader = new StreamReader(request.InputStream))
            {
                string bodyText = await reader.ReadToEndAsync();
                dynamic? data = JsonConvert.DeserializeObject(bodyText);
                var mappings = data?.mappings;
                if (mappings == null) { response.StatusCode = 400; await WriteResponse(response, new { status = "error", message = "Missing 'mappings' array." }); return; }

                var tcs = new TaskCompletionSource<string>();
                _requestHandler.TaskQueue.Enqueue((UIApplication app) =>
                {
                    try
                    {
                        Document? doc = app.ActiveUIDocument?.Document;
                        if (doc == null) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." })); return; }
                        using (Transaction trans = new Transaction(doc, "Update Material Costs"))
                        {
                            trans.Start();
                            List<Material> mats = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                            foreach (dynamic map in mappings)
                            {
                                string name = (string)map.name;
                                // A missing or null cost cannot convert to double and throws here.
                                // The outer catch then reports an error and the transaction rolls
                                // back.
                                double cost = (double)map.cost;
                                Material? mat = mats.FirstOrDefault(m => m.Name == name);
                                
                                if (mat != null)
                                {
                                    try 
                                    {
                                        // Tries the built-in cost parameter first and then a
                                        // parameter named "Cost".
                                        var p = mat.get_Parameter(BuiltInParameter.PROPERTY_SET_COST) ?? mat.LookupParameter("Cost");
                                        // Read-only or missing cost parameters are skipped without
                                        // an error.
                                        if (p != null && !p.IsReadOnly) p.Set(cost);
                                    }
                                    catch {}
                                }
                            }
                            trans.Commit();
                        }
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = "Costs updated." }));
                    }
                    catch (Exception ex) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message })); }
                });
                _externalEvent.Raise();
                await WriteResponseRaw(response, await tcs.Task);
            }
        }

        // --- MATERIALS (RENAME) ---
        private async Task HandleRenameMaterials(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Expects "mappings" entries with oldName and newName.
            using (var reader = new StreamReader(request.InputStream))
            {
                string bodyText = await reader.ReadToEndAsync();
                dynamic? data = JsonConvert.DeserializeObject(bodyText);
                var mappings = data?.mappings;
                
                if (mappings == null) { response.StatusCode = 400; await WriteResponse(response, new { status = "error", message = "Missing 'mappings' array." }); return; }

                var tcs = new TaskCompletionSource<string>();
                // The document is read when the closure runs in the Revit context. The static
                // method can then be called with any document or with null.
                _requestHandler.TaskQueue.Enqueue((UIApplication app) => tcs.SetResult(ExecuteRenameMaterialsSync(app.ActiveUIDocument?.Document, mappings)));
                
                _externalEvent.Raise();
                string json = await tcs.Task;
                await WriteResponseRaw(response, json);
            }
        }

        /// <summary>
        /// Renames materials by exact old name inside one transaction, counting only renames that
        /// succeed.
        /// </summary>
        public static string ExecuteRenameMaterialsSync(Document? doc, dynamic mappings)
        {
                    try
                    {
                        if (doc == null) { return JsonConvert.SerializeObject(new { status = "error", message = "No active document." }); }
                        
                        int count = 0;
                        using (Transaction trans = new Transaction(doc, "Rename Materials"))
                        {
                            trans.Start();
                            // The list holds the material objects themselves, so a later lookup
                            // sees names changed earlier in the batch. Mapping A to B and then B
                            // to C leaves material A named C.
                            List<Material> mats = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                            
                            foreach (dynamic map in mappings)
                            {
                                string oldName = (string)(map.oldName);
                                string newName = (string)(map.newName);
                                
                                // Entries with an empty or missing name on either side are skipped
                                // and not counted.
                                if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName)) continue;

                                Material? mat = mats.FirstOrDefault(m => m.Name == oldName);
                                
                                if (mat != null)
                                {
                                    try
                                    {
                                        // A rejected name, such as one already used by another
                                        // material, throws. The catch skips that entry without
                                        // counting it, and the other renames still commit.
                                        mat.Name = newName;
                                        count++;
                                    }
                                    catch (Exception) { /* Ignore rename errors */ }
                                }
                            }
                            trans.Commit();
                        }
                        // The count covers only successful renames, not the number of mappings
                        // sent.
                        return JsonConvert.SerializeObject(new { status = "success", message = $"Successfully renamed {count} materials." });
                    }
                    catch (Exception ex) { return JsonConvert.SerializeObject(new { status = "error", message = ex.Message }); }
        }
    }
}
