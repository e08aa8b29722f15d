/*
 * Imports a raster image into a Revit view, and serves two HTTP endpoints that read the current
 * selection and the details of one element. ExecuteImportImageSync expects to be running on
 * Revit's main thread already. The HTTP handlers reach that thread through RunOnRevitThread, which
 * merges the body and query parameters into one JObject, queues the work on the shared request
 * handler, raises the external event and awaits the JSON string that work produces. Every path
 * returns a JSON string, with an error property on failure, and the handlers write it back
 * unchanged.
 */
#nullable disable
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Analytical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// Helper síncrono que crea un ImageType y una ImageInstance.
        /// Debe llamarse desde el hilo principal de Revit (Sync method dentro de IExternalEventHandler).
        /// </summary>
        public static string ExecuteImportImageSync(UIApplication uiapp, Document doc, dynamic payload)
        {
            // With no document an error JSON is returned instead of throwing, so the caller always
            // gets a string it can send back.
            if (doc == null) return JsonConvert.SerializeObject(new { error = "No hay un documento activo en Revit." });

            string imagePath = (string)payload.imagePath;

            // The file is checked before any transaction opens, so a blank or missing path never
            // leaves a transaction to roll back.
            if (string.IsNullOrWhiteSpace(imagePath) || !System.IO.File.Exists(imagePath))
            {
                return JsonConvert.SerializeObject(new { error = "Archivo de imagen no encontrado: " + imagePath });
            }

            string viewName = (string)payload.viewName;
            // A missing coordinate defaults to 0. A missing widthMm also becomes 0, which later
            // means the width Revit picks on creation is kept.
            double x_mm = payload.x != null ? (double)payload.x : 0.0;
            double y_mm = payload.y != null ? (double)payload.y : 0.0;
            double widthMm = payload.widthMm != null ? (double)payload.widthMm : 0.0;

            // Convertir milímetros a pies
            double x_ftRaw = x_mm / 304.8;
            double y_ftRaw = y_mm / 304.8;
            double w_ftRaw = widthMm / 304.8;

            // Buscar vista destino
            View view = null;
            // The name is matched case-insensitively and view templates are skipped; if several
            // views share the name, the first one the collector returns is used.
            if (!string.IsNullOrWhiteSpace(viewName))
            {
                view = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .FirstOrDefault(v => v.Name.Equals(viewName, StringComparison.OrdinalIgnoreCase) && !v.IsTemplate);
            }

            // Falls back to the active graphical view when no name was given or nothing matched.
            if (view == null)
            {
                view = uiapp.ActiveUIDocument?.ActiveGraphicalView;
            }

            if (view == null)
            {
                return JsonConvert.SerializeObject(new { error = "No se encontró la vista destino y no hay vista activa." });
            }

            string actualViewName = view.Name;
            string createdId = "";
            // Starts as the requested width and is replaced by the instance's real width after
            // creation, so the response reports what Revit actually applied.
            double usedWidthFt = w_ftRaw;

            using (Transaction t = new Transaction(doc, "Importar Imagen"))
            {
                // The image type and its instance are created in the same transaction, so the
                // rollback below removes both if either step fails.
                t.Start();
                try
                {
                    // 1. Crear ImageType preservando color y transparencia, mejorando el texto con alta resolución
                    string enhancedImagePath = CreateCrispEnhancedImage(imagePath, 2400);

                    // Import en lugar de Link evita problemas de cache de archivos externos
                    var imgOptions = new ImageTypeOptions(enhancedImagePath, false, ImageTypeSource.Import);
                    // The type is built from the processed copy of the file, while the success
                    // message still names the original file.
                    ImageType imgType = ImageType.Create(doc, imgOptions);

                    // 2. Crear instancia anclada al extremo izquierdo-inferior
                    var placementOpts = new ImagePlacementOptions
                    {
                        PlacementPoint = BoxPlacement.BottomLeft,
                        Location = new XYZ(x_ftRaw, y_ftRaw, 0)
                    };

                    // The placement options put the image's bottom-left corner at (x, y) in feet,
                    // at Z = 0.
                    ImageInstance inst = ImageInstance.Create(doc, view, imgType.Id, placementOpts);
                    
                    // Asegurar que NO esté anclada (pinned) en la vista
                    inst.Pinned = false;

                    // Escalar a tamaño deseado
                    if (w_ftRaw > 0)
                    {
                        // A width of zero or less is never applied, so the image keeps the size it
                        // had on creation.
                        inst.Width = w_ftRaw;
                    }
                    // Reading Width back makes the reported size match the instance, whether or
                    // not a width was set.
                    usedWidthFt = inst.Width;

                    // The id is sent back as a decimal string of its long value.
                    createdId = inst.Id.Value.ToString();
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Rolling back discards the image type as well as any instance, so a failed
                    // import adds nothing to the model.
                    t.RollBack();
                    return JsonConvert.SerializeObject(new { error = "Error al insertar imagen: " + ex.Message });
                }
            }

            // The width is converted back to millimetres and rounded to one decimal; for example
            // 0.49213 ft × 304.8 gives 150.0.
            return JsonConvert.SerializeObject(new
            {
                status = "success",
                message = $"Imagen '{System.IO.Path.GetFileName(imagePath)}' importada en vista '{actualViewName}'.",
                elementId = createdId,
                viewName = actualViewName,
                widthMm = Math.Round(usedWidthFt * 304.8, 1)
            });
        }

        // -----------------------------------------------------------
        // ENDPOINTS DE SELECCIÓN INTERACTIVA
        // -----------------------------------------------------------

        private async Task<string> RunOnRevitThread(HttpListenerRequest request, Func<UIApplication, Document, JObject, string> executor)
        {
            string requestBodyText;
            using (var reader = new StreamReader(request.InputStream))
            {
                // A GET body is never read, so a GET payload comes only from the query string.
                requestBodyText = request.HttpMethod == "GET" ? "{}" : await reader.ReadToEndAsync();
            }

            JObject payload;
            // An empty or malformed body becomes an empty object instead of an error, so each
            // executor must handle missing keys itself.
            try { payload = JObject.Parse(string.IsNullOrWhiteSpace(requestBodyText) ? "{}" : requestBodyText); } 
            catch { payload = new JObject(); }

            if (request.Url.Query.Length > 1)
            {
                // Query parameters are copied in after the body, so a key present in both takes
                // the query value, and always as a string. For example ?elementId=5 with the body
                // {"elementId":7} yields "5".
                foreach (string key in System.Web.HttpUtility.ParseQueryString(request.Url.Query).Keys)
                {
                    if (key != null) payload[key] = System.Web.HttpUtility.ParseQueryString(request.Url.Query)[key];
                }
            }

            // The completion source connects the listener thread, which awaits it, to Revit's
            // thread, which sets it inside the queued action.
            var tcs = new TaskCompletionSource<string>();
            // The work is queued before the event is raised, so it is waiting when Revit calls the
            // handler. The document can be null, and each executor checks for that.
            _requestHandler.TaskQueue.Enqueue(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    string res = executor(app, doc, payload);
                    tcs.SetResult(res);
                }
                catch (Exception ex)
                {
                    // Any executor exception becomes an error JSON, so the awaiting request
                    // completes with a string rather than a faulted task.
                    tcs.SetResult(JsonConvert.SerializeObject(new { error = ex.Message }));
                }
            });
            _externalEvent.Raise();
            // Completes only once Revit has run the queued action; no timeout is applied here.
            return await tcs.Task;
        }

        private async Task HandleGetSelectedElements(HttpListenerRequest request, HttpListenerResponse response)
        {
            string resultJson = await RunOnRevitThread(request, (app, doc, _) =>
            {
                if (doc == null) return JsonConvert.SerializeObject(new { error = "No hay documento activo." });
                
                // An empty or unavailable selection is reported as success with a count of zero,
                // not as an error.
                ICollection<ElementId> selectedIds = app.ActiveUIDocument?.Selection?.GetElementIds();
                if (selectedIds == null || selectedIds.Count == 0)
                {
                    return JsonConvert.SerializeObject(new { status = "success", count = 0, elements = new object[] { }, message = "No hay elementos seleccionados en Revit." });
                }

                var elements = selectedIds.Select(id =>
                {
                    var el = doc.GetElement(id);
                    // Ids that no longer resolve to an element are dropped, so count can be
                    // smaller than the number of selected ids.
                    if (el == null) return null;
                    return new
                    {
                        id = id.Value,
                        name = el.Name,
                        category = el.Category?.Name ?? "Sin categoría",
                        type = el.GetType().Name,
                        levelId = el.LevelId?.Value
                    };
                }).Where(x => x != null).ToList();

                return JsonConvert.SerializeObject(new { status = "success", count = elements.Count, elements });
            });

            await WriteResponseRaw(response, resultJson);
        }

        private async Task HandleGetElementInfo(HttpListenerRequest request, HttpListenerResponse response)
        {
            string resultJson = await RunOnRevitThread(request, (app, doc, payload) =>
            {
                if (doc == null) return Newtonsoft.Json.JsonConvert.SerializeObject(new { error = "No hay documento activo." });

                // Value<int> also converts the string form that comes from the query string. A
                // missing key becomes the -1 sentinel and is reported as a missing parameter.
                int elementId = payload["elementId"] != null ? payload["elementId"].Value<int>() : -1;
                if (elementId == -1) return Newtonsoft.Json.JsonConvert.SerializeObject(new { error = "Falta el parámetro elementId." });

                Element element = doc.GetElement(new Autodesk.Revit.DB.ElementId(elementId));
                if (element == null) return Newtonsoft.Json.JsonConvert.SerializeObject(new { error = "No se encontró el elemento con el ID " + elementId + "." });

                // Building the element details is left to GetElementInfo.FromElement; this handler
                // only wraps its result with a status.
                ElementInfo info = GetElementInfo.FromElement(element, doc);
                return Newtonsoft.Json.JsonConvert.SerializeObject(new { status = "success", element = info });
            });

            await WriteResponseRaw(response, resultJson);
        }
    }
}
