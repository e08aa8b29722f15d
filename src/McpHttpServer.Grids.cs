using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Loader;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;

namespace RevitMcpAddin
{
    /// <summary>
    /// Servidor HTTP que proporciona una API REST para MCP
    /// Actúa como puente entre aplicaciones externas y Revit
    /// </summary>
    public partial class McpHttpServer
    {
        /// <summary>
        /// Queues grid creation onto Revit's API thread and waits for its JSON result. Only the
        /// missing 'grids' case gets HTTP 400. Errors raised inside Revit come back as an error
        /// status in the JSON body.
        /// </summary>
        private async Task HandleCreateGrids(HttpListenerRequest request, HttpListenerResponse response)
        {
            using (var reader = new StreamReader(request.InputStream))
            {
                dynamic body = JsonConvert.DeserializeObject(await reader.ReadToEndAsync());
                dynamic grids = body?.grids;

                if (grids == null)
                {
                    response.StatusCode = (int)HttpStatusCode.BadRequest;
                    await WriteResponse(response, new { status = "error", message = "Missing 'grids' array parameter." });
                    return;
                }

                var tcs = new TaskCompletionSource<string>();

                // Revit API calls have to run inside the external event. Every path through this
                // lambda sets tcs, so the await below can complete.
                _requestHandler.TaskQueue.Enqueue((UIApplication app) =>
                {
                    try
                    {
                        Autodesk.Revit.DB.Document doc = app.ActiveUIDocument?.Document;
                        if (doc == null)
                        {
                            tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
                            return;
                        }

                        int created = 0;
                        int skipped = 0;
                        // Revit works internally in feet. For example, 5 m becomes about 16.404
                        // ft. A coordinate left out of the request defaults to 0.
                        double metersToFeet = 1.0 / 0.3048;

                        using (var t = new Transaction(doc, "Create Grids from PDF"))
                        {
                            t.Start();

                            // Obtener grids existentes para no duplicar
                            var existingGrids = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_Grids)
                                .WhereElementIsNotElementType()
                                .Cast<Autodesk.Revit.DB.Grid>()
                                .ToList();

                            foreach (dynamic gridData in grids)
                            {
                                string gridName = (string)gridData.name;
                                // Blank names are dropped without being counted as skipped.
                                if (string.IsNullOrWhiteSpace(gridName)) continue;
                                gridName = gridName.Trim();

                                double sx = (double)(gridData.start?.x ?? 0.0) * metersToFeet;
                                double sy = (double)(gridData.start?.y ?? 0.0) * metersToFeet;
                                double sz = (double)(gridData.start?.z ?? 0.0) * metersToFeet;

                                double ex = (double)(gridData.end?.x ?? 0.0) * metersToFeet;
                                double ey = (double)(gridData.end?.y ?? 0.0) * metersToFeet;
                                double ez = (double)(gridData.end?.z ?? 0.0) * metersToFeet;

                                // The 0.1 length threshold below is in feet, about 3 cm. Lines
                                // shorter than that are not counted as skipped either.
                                var startPt = new XYZ(sx, sy, sz);
                                var endPt   = new XYZ(ex, ey, ez);

                                // Evitar crear eje de longitud nula (p.ej. marca sin línea del PDF)
                                if (startPt.DistanceTo(endPt) < 0.1) continue;

                                // Verificar si ya existe un grid con ese nombre
                                var existing = existingGrids.FirstOrDefault(
                                    eg => eg.Name.Equals(gridName, StringComparison.OrdinalIgnoreCase));

                                // The name match ignores case, so "a" and "A" count as the same
                                // grid.
                                if (existing != null)
                                {
                                    skipped++;
                                    continue;
                                }

                                Line line = Line.CreateBound(startPt, endPt);
                                Autodesk.Revit.DB.Grid newGrid = Autodesk.Revit.DB.Grid.Create(doc, line);

                                // If the rename fails, the grid keeps Revit's default name but is
                                // still counted as created.
                                try
                                {
                                    newGrid.Name = gridName;
                                }
                                catch
                                {
                                    // Si el nombre no se puede asignar, se conserva el que asignó Revit
                                }
                                created++;
                                // This makes a name repeated later in the same request count as
                                // existing.
                                existingGrids.Add(newGrid); // actualizar lista local
                            }

                            // Every grid lands in one transaction. An exception before this point
                            // leaves it uncommitted, so the whole batch is rolled back.
                            t.Commit();
                        }

                        string result = $"Grids procesados: {created} creados, {skipped} ya existentes.";
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = result, createdCount = created, existingCount = skipped }));
                    }
                    catch (Exception ex)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                    }
                });

                _externalEvent.Raise();
                string responseString = await tcs.Task;

                await WriteResponseRaw(response, responseString);
            }
        }
    }
}
