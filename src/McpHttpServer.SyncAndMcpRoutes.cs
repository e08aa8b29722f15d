/*
 * Adds HTTP handlers that run Revit work: concrete material assignment, sync status and change
 * export, level and electrical geometry export, per-level CAD loading, and MCP traffic over
 * JSON-RPC and SSE. Each handler parses its inputs on the listener thread and queues a closure on
 * the shared request handler. It then raises the external event so Revit runs that closure on its
 * main thread, and awaits a TaskCompletionSource that holds the resulting JSON. Queued closures
 * catch every exception and store an error JSON, so the awaiting request gets a string instead of
 * a fault. The sync status handler can skip the Revit thread by answering from a cached document
 * snapshot.
 */
using System;
using System.Net;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMcpAddin.Core;
using RevitMcpAddin.Tools.Scripting;
using RevitMcpAddin.Spatial;
using RevitMcpAddin.Belnelin;
using Autodesk.Revit.UI;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture; // For Room elements
using Autodesk.Revit.DB.Mechanical; // For Duct elements
using Autodesk.Revit.DB.Plumbing; // For Pipe elements
using System.Net.Http;
using System.Net.WebSockets;
using System.Collections.Concurrent;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        // --- Assign Concrete Material Endpoint Handler ---

        private async Task HandleAssignConcreteMaterial(HttpListenerRequest request, HttpListenerResponse response)
        {
            // These defaults apply when there is no body or the body lacks the field; each field
            // is overridden on its own.
            var targetMaterialName = "concreto en estructuras f'c 250";
            bool autoJoin = true;

            if (request.HasEntityBody)
            {
                using (var reader = new System.IO.StreamReader(request.InputStream, request.ContentEncoding))
                {
                    var body = await reader.ReadToEndAsync();
                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        try {
                            // Malformed JSON ends the request with status 400 before anything is
                            // queued for Revit.
                            dynamic data = JsonConvert.DeserializeObject(body);
                            if (data != null) {
                                if (data.materialName != null) targetMaterialName = (string)data.materialName;
                                if (data.autoJoin != null) autoJoin = (bool)data.autoJoin;
                            }
                        } catch (Exception ex) { response.StatusCode = 400; await WriteResponse(response, new { status = "error", message = ex.Message }); return; }
                    }
                }
            }

            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue((app) => 
            {
                try
                {
                    // The active document is read when Revit runs the queued work, not when the
                    // request arrived.
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document in Revit 2026." }));
                        return;
                    }

                    // The assignment routine's JSON is passed through as the response without
                    // being changed.
                    tcs.SetResult(ConcreteMaterialAssignment.ExecuteAssignment(doc, targetMaterialName, autoJoin));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });

            _externalEvent.Raise();
            var resultStr = await tcs.Task;
            
            await WriteResponseRaw(response, resultStr);
        }

        
        // --- Live Revit 2026 MCP Handlers ---

        private async Task HandleSyncStatus(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Once the cached snapshot has been filled at least once (UpdatedUtc past MinValue),
            // the status is built from it without queuing any work on Revit's thread.
            var snapshot = BelnelinIncidentMonitorService.Instance.CurrentDoc;
            if (snapshot != null && snapshot.UpdatedUtc > DateTime.MinValue)
            {
                // The project name falls back to the tracker's active project name when no
                // document is open. The revision code is built from the linked project's model
                // code if there is one, otherwise from that same name, together with the current
                // revision and the configured digit count.
                object cachedData = new 
                { 
                    status = "success",
                    appVersion = BelnelinVersion.AppVersion,
                    connected = snapshot.HasDocument,
                    project = snapshot.HasDocument ? snapshot.Title : ModelChangeTracker.ActiveProjectName,
                    inBelnelin = snapshot.IsInBelnelin,
                    belnelinProjectId = snapshot.BelnelinProject?.ProjectId ?? "",
                    revitVersion = "2026",
                    currentRevision = ModelChangeTracker.CurrentRevision,
                    currentRevCode = BelnelinVersion.FormatRevisionCode(snapshot.BelnelinProject?.ModelCode ?? (snapshot.HasDocument ? snapshot.Title : ModelChangeTracker.ActiveProjectName), ModelChangeTracker.CurrentRevision, BelnelinVersion.RevisionDigits),
                    lastModified = ModelChangeTracker.LastModifiedTime,
                    timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                await WriteResponseRaw(response, JsonConvert.SerializeObject(cachedData));
                return;
            }

            // Used until the snapshot has data. This reply comes from Revit's thread and holds
            // fewer fields than the cached reply.
            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue((app) =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    var statusData = new 
                    { 
                        status = "success",
                        connected = (doc != null),
                        project = (doc != null) ? doc.Title : ModelChangeTracker.ActiveProjectName,
                        revitVersion = "2026",
                        currentRevision = ModelChangeTracker.CurrentRevision,
                        lastModified = ModelChangeTracker.LastModifiedTime,
                        timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    tcs.SetResult(JsonConvert.SerializeObject(statusData));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });
            _externalEvent.Raise();
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }

        private async Task HandleSyncChanges(HttpListenerRequest request, HttpListenerResponse response)
        {
            // sinceRevision in the query takes precedence over revision; neither is required.
            long sinceRevision = 0;
            if (!string.IsNullOrEmpty(request.QueryString["sinceRevision"]))
            {
                // TryParse leaves 0 on failure, so for example ?sinceRevision=abc yields 0 and the
                // body is checked next.
                long.TryParse(request.QueryString["sinceRevision"], out sinceRevision);
            }
            else if (!string.IsNullOrEmpty(request.QueryString["revision"]))
            {
                long.TryParse(request.QueryString["revision"], out sinceRevision);
            }

            // The body is read only while the value is still 0, so an explicit 0 in the query also
            // falls through to the body.
            if (sinceRevision == 0 && request.HasEntityBody)
            {
                try
                {
                    using (var reader = new System.IO.StreamReader(request.InputStream, request.ContentEncoding))
                    {
                        var body = await reader.ReadToEndAsync();
                        if (!string.IsNullOrWhiteSpace(body))
                        {
                            // A parse error, or a value that cannot be read as a long, is
                            // swallowed and leaves sinceRevision at 0.
                            var jObj = Newtonsoft.Json.Linq.JObject.Parse(body);
                            if (jObj["sinceRevision"] != null)
                                sinceRevision = jObj["sinceRevision"].Value<long>();
                            else if (jObj["revision"] != null)
                                sinceRevision = jObj["revision"].Value<long>();
                        }
                    }
                }
                catch { /* ignore parse error, default to 0 */ }
            }

            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue((app) =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document in Revit 2026." }));
                        return;
                    }
                    // The exporter's JSON is returned unchanged, including for sinceRevision 0.
                    tcs.SetResult(GeometryExporter.ExportIncrementalChanges(doc, sinceRevision));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message, stackTrace = ex.StackTrace }));
                }
            });
            _externalEvent.Raise();
            var resultStr = await tcs.Task;
            await WriteResponseRaw(response, resultStr);
        }

        private async Task HandleExportLevelGeometry(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Defaults to "all"; any other value is handed to the exporter as given.
            string levelFilter = "all";
            if (request.QueryString["level"] != null)
            {
                levelFilter = request.QueryString["level"];
            }

            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue((app) =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
                        return;
                    }

                    tcs.SetResult(GeometryExporter.ExportLevelGeometry(doc, levelFilter));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message, stackTrace = ex.StackTrace }));
                }
            });
            _externalEvent.Raise();
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }
        private async Task HandleExportElectricalGeometry(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Same level filter handling as the level geometry export, with the electrical
            // exporter.
            string levelFilter = "all";
            if (request.QueryString["level"] != null)
            {
                levelFilter = request.QueryString["level"];
            }

            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue((app) =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document in Revit." }));
                        return;
                    }

                    tcs.SetResult(GeometryExporter.ExportElectricalGeometry(doc, levelFilter));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message, stackTrace = ex.StackTrace }));
                }
            });
            _externalEvent.Raise();
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }

        // Carpeta de DWG por nivel cuando la petición no indica cadFolder.
        private const string DefaultCadFolder = @"W:\Proyectos\PRY - Torre Ejemplo\02. PROYECTO EJECUTIVO\01. EJECUTIVO DE OBRA\02. EJECUTIVO DE OBRA (CAD)\S. ESTRUCTURAL\PLANTAS NIVELES";

private async Task HandleLoadLevelCads(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The default folder is used when there is no body or no cadFolder. Unlike the
            // material endpoint, malformed JSON is ignored here instead of returning 400.
            string cadFolder = DefaultCadFolder;

            if (request.HasEntityBody)
            {
                using (var reader = new System.IO.StreamReader(request.InputStream, request.ContentEncoding))
                {
                    var body = await reader.ReadToEndAsync();
                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        try
                        {
                            dynamic data = JsonConvert.DeserializeObject(body);
                            if (data != null && data.cadFolder != null)
                            {
                                cadFolder = (string)data.cadFolder;
                            }
                        }
                        catch { /* ignore parsing error, use fallback */ }
                    }
                }
            }

            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue((app) => 
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    // Family documents are rejected as well as the case of no open document.
                    if (doc == null || doc.IsFamilyDocument)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No hay Modelo Estructural 2026 abierto en Revit." }));
                        return;
                    }

                    var allDwgLinks = new FilteredElementCollector(doc)
                        .OfClass(typeof(ImportInstance))
                        .WhereElementIsNotElementType()
                        .Cast<ImportInstance>()
                        .ToDictionary(q => q.Id.Value, q => q);

                    // The summary string is parsed into a JObject so the response embeds it as an
                    // object, not as an escaped string.
                    string linkedSummaryJson = SpatialSummaryService.Summarize(doc, app.ActiveUIDocument);
                    var summaryJObj = JsonConvert.DeserializeObject<JObject>(linkedSummaryJson);
                    JObject analysisJObj = new JObject();

                    // On every request the handler scans all loaded assemblies for concrete
                    // ICommand types and creates each one with its parameterless constructor, only
                    // to read CommandName. Types that cannot be loaded or constructed are skipped.
                    var framingCommands = AppDomain.CurrentDomain.GetAssemblies()
                        .SelectMany(a => {
                            // When an assembly loads only in part, the types that did load are
                            // kept.
                            try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); } catch { return new Type[0]; }
                        })
                        .Where(t => typeof(RevitMcpAddin.Core.ICommand).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
                        .Select(t => {
                            try { return (RevitMcpAddin.Core.ICommand)Activator.CreateInstance(t); } catch { return null; }
                        })
                        .Where(c => c != null && c.CommandName == "get_framing_summary");

                    // If several commands share the name the first one found is used; if none
                    // does, the analysis stays an empty object.
                    var framingCmd = framingCommands.FirstOrDefault();

                    if (framingCmd != null)
                    {
                        try
                        {
                            // Runs with empty arguments. A failure, or JSON that deserializes to
                            // null, leaves the analysis as an empty object.
                            string analysisStr = framingCmd.Execute(new JObject(), app);
                            analysisJObj = JsonConvert.DeserializeObject<JObject>(analysisStr) ?? new JObject();
                        }
                        catch { }
                    }

                    string filterLevel = null;
                    try {
                        // The level is parsed first from the last folder segment, then from the
                        // whole path when that yields nothing; it can still end up null or empty.
                        filterLevel = RevitMcpAddin.CadLevelMapper.ParseLevelFromSuffix(System.IO.Path.GetFileName(cadFolder));
                    } catch { }
                    
                    if (string.IsNullOrEmpty(filterLevel)) {
                        filterLevel = RevitMcpAddin.CadLevelMapper.ParseLevelFromSuffix(cadFolder);
                    }

                    string trajsDxfContent = null;
                    string colsDxfContent = null;

                    // Both DXF generators receive the same level filter, even when it is null.
                    trajsDxfContent = RevitMcpAddin.Legacy.StructuralDxfService.GenerateStructuralDxf(doc, analysisJObj, filterLevel);
                    colsDxfContent = RevitMcpAddin.Legacy.StructuralDxfService.GenerateStructuralColumnsDxf(doc, filterLevel);

                    // Built as a JObject so the summary and analysis stay nested objects, while
                    // the DXF content goes in as strings.
                    var linkResponse = new JObject {
                        ["status"] = "success",
                        ["message"] = "Cargados DWL (Guías) y calculado el análisis estructural de concreto (USD/m² ELBEVEX) e inyectado su geometría 3D a Revit 2026.",
                        ["modelInfo"] = summaryJObj,
                        ["structuralAnalysis"] = analysisJObj,
                        ["trajectoriesDxfFeed"] = trajsDxfContent,
                        ["columnsDxfFeed"] = colsDxfContent
                    };

                    // Serialized without indentation to keep the large DXF payloads compact.
                    tcs.SetResult(linkResponse.ToString(Newtonsoft.Json.Formatting.None));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message, stackTrace = ex.StackTrace }));
                }
            });

            _externalEvent.Raise();
            var resultStr = await tcs.Task;
            
            await WriteResponseRaw(response, resultStr);
        }

        private async Task HandleMcpJsonRpc(HttpListenerRequest request, HttpListenerResponse response)
        {
            string requestBody;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            // The logged body is cut at 100 characters; for example a 250-character request logs
            // its first 100 characters followed by "...".
            NotifyActivity("MCP Client", $"Recibida solicitud JSON-RPC MCP: {(requestBody.Length > 100 ? requestBody.Substring(0, 100) + "..." : requestBody)}", false);

            // The tool callback sends execute_csharp, matched case-insensitively, to the script
            // runner; every other tool goes through ExecuteMcpToolDirectAsync.
            string responseBody = await McpProtocolHandler.HandleJsonRpcRequestAsync(requestBody, async (toolName, toolArgs) =>
            {
                if (toolName.Equals("execute_csharp", StringComparison.OrdinalIgnoreCase))
                {
                    return await RevitMcpAddin.Tools.Scripting.DynamicScriptRunner.ExecuteAsync(toolArgs, _requestHandler, _externalEvent);
                }

                return await ExecuteMcpToolDirectAsync(toolName, toolArgs, _requestHandler, _externalEvent);
            });

            // The content type is set before the body is written, since headers cannot change once
            // output has started.
            response.ContentType = "application/json";
            await WriteResponseRaw(response, responseBody);
        }

        private async Task HandleSseConnect(HttpListenerRequest request, HttpListenerResponse response)
        {
            // These headers mark the response as a Server-Sent Events stream that clients should
            // neither cache nor close.
            response.ContentType = "text/event-stream";
            response.Headers.Add("Cache-Control", "no-cache");
            response.Headers.Add("Connection", "keep-alive");

            // Format "N" gives 32 hex digits with no hyphens, so the id drops straight into the
            // query string.
            var sessionId = Guid.NewGuid().ToString("N");
            NotifyActivity("MCP SSE", $"Nuevo cliente SSE conectado (SessionId: {sessionId})", false);

            using (var writer = new StreamWriter(response.OutputStream, System.Text.Encoding.UTF8))
            {
                // The first event tells the client where to post messages for this session; a
                // blank line ends each SSE event.
                await writer.WriteAsync($"event: endpoint\r\ndata: /messages?sessionId={sessionId}\r\n\r\n");
                await writer.FlushAsync();

                // 60 keepalives at 5-second intervals hold the stream open for about five minutes,
                // after which the server closes it.
                for (int i = 0; i < 60; i++)
                {
                    await Task.Delay(5000);
                    try
                    {
                        // A line starting with a colon is an SSE comment that clients ignore; a
                        // failed write means the client has gone, so the loop stops.
                        await writer.WriteAsync(": keepalive\r\n\r\n");
                        await writer.FlushAsync();
                    }
                    catch
                    {
                        break;
                    }
                }
            }

            // The response is closed only after the writer is disposed, so any buffered text is
            // flushed first.
            response.Close();
        }

        public static async Task<string> ExecuteMcpToolDirectAsync(string toolName, JObject args, McpRequestHandler requestHandler, ExternalEvent externalEvent)
        {
            // Answered straight from constant text, without queuing any work or raising the event.
            if (toolName.Equals("get_elbevex_nomenclature", StringComparison.OrdinalIgnoreCase))
            {
                return "## Nomenclatura Oficial ELBEVEX\n- Formato de Planos: PPP-AA-000 (PPP: Código Proyecto ej. CPS, AA: Disciplina ej. AA=Arquitectura, AL=Albañilería, AC=Acabados, AN=Cancelería, AH=Herrería, AP=Carpintería, ES=Estructura).\n- Consecutivos: 1xx Plantas, 2xx Fachadas, 3xx Cortes, 7xx Fichas Técnicas, 9xx Isométricos/3D.";
            }

            var tcs = new TaskCompletionSource<string>();
            requestHandler.TaskQueue.Enqueue((app) =>
            {
                try
                {
                    // All other tools run through ExecuteTaskTool on Revit's thread once the event
                    // is raised.
                    tcs.SetResult(ExecuteTaskTool(toolName, args, app));
                }
                catch (Exception ex)
                {
                    // The error JSON carries both the message and the full exception text, stack
                    // trace included.
                    tcs.SetResult(ToolResultHelper.CreateErrorJson(ex.Message, ex.ToString()));
                }
            });

            externalEvent.Raise();
            // Static, so callers outside this class can run tools by passing their own handler and
            // event.
            return await tcs.Task;
        }
    }
}
