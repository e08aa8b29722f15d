/*
 * Runs a small local HTTP server inside Revit: a background thread accepts requests from an
 * HttpListener, and each request is processed on its own task. Processing checks the Origin
 * header, answers CORS preflights, and then dispatches on exact method and path to the Handle*
 * methods of this partial class. Revit API work cannot run on those threads, so handlers such as
 * HandleColorDisciplines put a delegate on the request handler's TaskQueue, raise the
 * ExternalEvent so Revit runs it in API context, and await a TaskCompletionSource for the text
 * result. Start must run before anything is served and may move to a fallback port, which updates
 * ServerUrl. Stop ends the loop, and NotifyActivity sends log lines to static subscribers.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Drawing;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMcpAddin.Tools.Scripting;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// Created in the constructor but not started. Start replaces it when the first prefix
        /// cannot be bound, so after a fallback it holds the listener on the port that actually
        /// opened.
        /// </summary>
        private HttpListener? _listener;
        /// <summary>
        /// Owns the TaskQueue whose delegates run when the external event fires. It is also passed
        /// to the script runner, so scripts use the same queue-and-raise path.
        /// </summary>
        private readonly McpRequestHandler _requestHandler;
        /// <summary>
        /// Raised after every enqueue so that Revit calls the handler that drains TaskQueue on its
        /// API thread.
        /// </summary>
        private readonly ExternalEvent _externalEvent;
        private Thread? _serverThread;
        /// <summary>
        /// Read by the listener thread on each loop pass. Start sets it to true and Stop sets it to
        /// false.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// Static, so subscribers receive activity from any server instance. The arguments are
        /// source, message and the error flag, passed exactly as given to NotifyActivity.
        /// </summary>
        public static event Action<string, string, bool>? OnActivity;
        /// <summary>
        /// Receives one preformatted line per notification, for subscribers that only show text.
        /// </summary>
        public static event Action<string>? OnLog;

        /// <summary>
        /// Increments RequestCounter on every call, so server start and stop messages are counted
        /// along with request activity. The log line has the shape "[09:15:02] INFO [Server]
        /// message", or ERROR in place of INFO when isError is true.
        /// </summary>
        public static void NotifyActivity(string source, string message, bool isError = false)
        {
            RequestCounter++;
            OnActivity?.Invoke(source, message, isError);
            OnLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] {(isError ? "ERROR" : "INFO")} [{source}] {message}");
        }

        /// <summary>
        /// Builds the listener and records the requested prefix as ServerUrl, but nothing listens
        /// until Start is called.
        /// </summary>
        public McpHttpServer(string prefix, McpRequestHandler requestHandler, ExternalEvent externalEvent)
        {
            ServerUrl = prefix;
            _listener = CreateListenerForPrefix(prefix);
            _requestHandler = requestHandler;
            _externalEvent = externalEvent;
        }

        private static HttpListener CreateListenerForPrefix(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            if (!prefix.Contains("127.0.0.1") && prefix.Contains("localhost"))
            {
                try { listener.Prefixes.Add(prefix.Replace("localhost", "127.0.0.1")); } catch { }
            }
            return listener;
        }

        /// <summary>
        /// Tries the configured prefix first. It falls back to localhost ports only when Start
        /// throws HttpListenerException, and it throws InvalidOperationException if no port opens.
        /// </summary>
        public void Start()
        {
            bool started = false;
            try
            {
                _listener!.Start();
                started = true;
            }
            catch (HttpListenerException)
            {
                // The failed listener is closed so that it releases its prefix registrations
                // before the alternatives are tried.
                try { _listener?.Close(); } catch { }

                // Intentar puertos alternativos 8082-8085
                for (int port = 8082; port <= 8085 && !started; port++)
                {
                    string alt = $"http://localhost:{port}/";
                    var listener = CreateListenerForPrefix(alt);
                    try
                    {
                        listener.Start();
                        // _listener and ServerUrl change only after listener.Start succeeds, so
                        // ServerUrl always names the address that was actually bound.
                        _listener = listener;
                        ServerUrl = alt;
                        started = true;
                    }
                    catch
                    {
                        // A candidate that fails to start is closed before the next port is tried.
                        try { listener.Close(); } catch { }
                    }
                }
            }

            if (!started)
            {
                throw new InvalidOperationException("No se pudo reservar puerto HTTP local (8081-8085).");
            }
            // The flag is set before the thread starts, so ListenLoop does not see false and exit
            // at once.
            _isRunning = true;
            _serverThread = new Thread(ListenLoop);
            // A background thread does not keep the Revit process alive when it shuts down.
            _serverThread.IsBackground = true;
            _serverThread.Start();
            NotifyActivity("Server", "Servidor MCP y REST iniciado en " + ServerUrl);
        }

        public void Stop()
        {
            // The flag is cleared first. Stopping the listener makes a blocked GetContext throw,
            // the loop swallows that exception, and on its next check it sees false and exits
            // instead of waiting again.
            _isRunning = false;
            _listener!.Stop();
            _listener.Close();
            NotifyActivity("Server", "Servidor detenido.");
        }

        /// <summary>
        /// GetContext blocks until a request arrives. Each context is handed to Task.Run at once,
        /// so a handler that waits a long time for Revit does not hold up the next accept. All
        /// exceptions are caught so that a single failed accept does not end the loop.
        /// </summary>
        private void ListenLoop()
        {
            while (_isRunning)
            {
                try
                {
                    var context = _listener!.GetContext();
                    // Procesar en paralelo para no bloquear el acceptor
                    Task.Run(async () => await ProcessRequest(context));
                }
                catch (HttpListenerException) { }
                catch (Exception) { }
            }
        }

        private static bool IsTrustedOrigin(string origin) =>
            Uri.TryCreate(origin, UriKind.Absolute, out var uri) && (uri.IsLoopback ||
            string.Equals(uri.GetLeftPart(UriPartial.Authority), new Uri(Belnelin.BelnelinCloudClient.WebBaseUrl).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The steps run in a fixed order: origin check, preflight reply, JSON content type, route
        /// dispatch, conversion of any exception into a 500 reply, and closing the response.
        /// </summary>
        private async Task ProcessRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            // CORS — solo páginas de esta máquina y del portal de Belnelin; otro origen no llega a ningún endpoint
            var origin = request.Headers["Origin"];
            // Clients that send no Origin header, such as command-line or MCP clients, skip the
            // check and get no CORS headers.
            if (origin != null)
            {
                if (!IsTrustedOrigin(origin))
                {
                    // The rejection returns before the preflight and routing steps, so an
                    // untrusted origin reaches no endpoint, not even OPTIONS.
                    response.StatusCode = 403;
                    await WriteResponse(response, new { status = "error", message = "Origen no permitido: " + origin });
                    return;
                }
                // The exact trusted origin is echoed back instead of "*". Vary: Origin stops
                // caches from reusing this reply for a different origin.
                response.Headers.Add("Access-Control-Allow-Origin", origin);
                response.Headers.Add("Vary", "Origin");
                response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS, PUT, DELETE");
                response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, Accept, X-Requested-With, Cache-Control");
                // Answers the browser's Private Network Access preflight, which lets a trusted web
                // page call this local address.
                response.Headers.Add("Access-Control-Allow-Private-Network", "true");
            }

            if (request.HttpMethod == "OPTIONS")
            {
                // A preflight gets 204 with the CORS headers above and no body, and is closed here
                // because it returns before the try block.
                response.StatusCode = 204;
                response.Close();
                return;
            }

            // Set before dispatch, so every handler reply carries this content type unless the
            // handler changes it.
            response.ContentType = "application/json";

            try
            {
                // Protocolo MCP JSON-RPC 2.0 (Modo SSE o directo)
                if (request.HttpMethod == "POST" && (request.Url!.AbsolutePath == "/mcp" || request.Url.AbsolutePath == "/messages" || request.Url.AbsolutePath == "/"))
                {
                    // POST to /mcp, /messages or / goes to the JSON-RPC handler. A return inside
                    // the try block still runs the finally block, so the response is closed once
                    // the handler's await completes.
                    await HandleMcpJsonRpc(request, response);
                    return;
                }
                if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/sse")
                {
                    // The finally block closes this response as soon as HandleSseConnect returns,
                    // so the event stream stays open only while that awaited call is still
                    // running.
                    await HandleSseConnect(request, response);
                    return;
                }
                if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/mcp/tools")
                {
                    // Serves the same tool list that the MCP protocol handler exposes, wrapped in
                    // a status object.
                    var toolsDef = McpProtocolHandler.GetToolsDefinition();
                    await WriteResponse(response, new { status = "success", tools = toolsDef });
                    return;
                }
                if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_template")
                {
                    // The remaining routes form one else-if chain in which the first match wins.
                    // Paths are compared exactly and are case-sensitive, so "/Create_Template" or
                    // a trailing slash ends in 404. The query string is not part of AbsolutePath.
                    await HandleCreateTemplate(request, response);
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/quantify_materials")
                {
                    await HandleQuantifyMaterials(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/apply_keynotes")
                {
                    await HandleApplyKeynotes(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/split_walls")
                {
                    await HandleSplitWalls(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_material_takeoff")
                {
                    await HandleCreateMaterialTakeoff(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/update_material_descriptions")
                {
                    await HandleUpdateMaterialDescriptions(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/update_material_costs")
                {
                    await HandleUpdateMaterialCosts(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/rename_materials")
                {
                    await HandleRenameMaterials(request, response);
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/get_takeoffs")
                {
                    await HandleGetTakeoffs(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_sheets")
                {
                    await HandleCreateSheets(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_levels")
                {
                    await HandleCreateLevels(request, response);
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/get_sheets")
                {
                    await HandleGetSheets(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/rename_sheets")
                {
                    await HandleRenameSheets(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/update_sheet_descs")
                {
                    await HandleUpdateSheetDescs(request, response);
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/get_sheet_contents")
                {
                    await HandleGetSheetContents(request, response);
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/get_rooms")
                {
                    await HandleGetRooms(request, response);
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/get_furniture")
                {
                    await HandleGetFurniture(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/update_furniture_descriptions")
                {
                    await HandleUpdateFurnitureDescriptions(request, response);
                }
                // AIA + Discipline Color + CAD Management + Pipe Fittings
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_masterformat_takeoff")
                {
                    await HandleCreateMasterFormatTakeoff(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/color_disciplines")
                {
                    await HandleColorDisciplines(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/organize_cads")
                {
                    await HandleOrganizeCads(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/separate_pipe_fittings")
                {
                    await HandleSeparatePipeFittings(request, response);
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/get_schedule_info")
                {
                    await HandleGetScheduleInfo(request, response);
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/debug_pipe_fittings")
                {
                    await HandleDebugPipeFittings(request, response);
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/check_connections")
                {
                    await HandleCheckConnections(request, response);
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/debug_types")
                {
                    await HandleDebugTypes(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/modify_garage")
                {
                    await HandleModifyGarage(request, response);
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/debug_garage")
                {
                    await HandleDebugGarage(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_slab_isometrics")
                {
                    await HandleCreateSlabIsometrics(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_beam_sections")
                {
                    await HandleCreateBeamSections(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_beam_sheets")
                {
                    await HandleCreateBeamSheets(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/assign_concrete_material")
                {
                    await HandleAssignConcreteMaterial(request, response);
                }
                else if ((request.HttpMethod == "GET" || request.HttpMethod == "POST") && (request.Url!.AbsolutePath == "/sync_status" || request.Url.AbsolutePath == "/health" || request.Url.AbsolutePath == "/status"))
                {
                    // Three paths, each accepting GET or POST, share one status handler.
                    await HandleSyncStatus(request, response);
                }
                else if ((request.HttpMethod == "GET" || request.HttpMethod == "POST") && (request.Url!.AbsolutePath == "/sync_changes" || request.Url.AbsolutePath == "/sync"))
                {
                    await HandleSyncChanges(request, response);
                }
                else if ((request.HttpMethod == "POST" || request.HttpMethod == "GET") && (request.Url!.AbsolutePath == "/export_level_geometry" || request.Url.AbsolutePath == "/export_full_geometry"))
                {
                    // Both geometry export paths are served by the same handler for GET and POST.
                    await HandleExportLevelGeometry(request, response);
                }
                else if ((request.HttpMethod == "POST" || request.HttpMethod == "GET") && request.Url!.AbsolutePath == "/export_electrical_geometry")
                {
                    await HandleExportElectricalGeometry(request, response);
                }
                else if ((request.HttpMethod == "POST" || request.HttpMethod == "GET") && request.Url!.AbsolutePath == "/load_level_cads")
                {
                    await HandleLoadLevelCads(request, response);
                }
                // Creación de malla y muros desde JSON MCP
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_grids")
                {
                    await HandleCreateGrids(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_walls")
                {
                    await HandleCreateWalls(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_structure")
                {
                    await HandleCreateStructure(request, response);
                }
                // Catálogo MasterFormat de materiales
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_materials_masterformat")
                {
                    await HandleCreateMaterialsMasterFormat(request, response);
                }
                // Social Canvas — dibujado de detalles 2D + import + manipulación
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_2d_detail")
                {
                    await HandleCreate2dDetail(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/create_detail_item_family")
                {
                    await HandleCreateDetailItemFamily(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/import_image")
                {
                    await HandleImportImage(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/move_elements")
                {
                    await HandleMoveElements(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/delete_elements")
                {
                    await HandleDeleteElements(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/rotate_elements")
                {
                    await HandleRotateElements(request, response);
                }
                else if ((request.HttpMethod == "GET" || request.HttpMethod == "POST") && request.Url!.AbsolutePath == "/get_element_info")
                {
                    await HandleGetElementInfo(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/set_parameter")
                {
                    await HandleSetParameter(request, response);
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/get_selected_elements")
                {
                    await HandleGetSelectedElements(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/trace_image")
                {
                    await HandleTraceImage(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/image_to_bim")
                {
                    await HandleImageToBim(request, response);
                }
                // Obtener niveles (levels) del modelo
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/get_levels")
                {
                    await HandleGetLevels(request, response);
                }
                else if ((request.HttpMethod == "POST" || request.HttpMethod == "GET") && request.Url!.AbsolutePath == "/organize_worksets")
                {
                    await HandleOrganizeWorksets(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/import_curtain_wall_subcontract")
                {
                    await HandleImportCurtainWallSubcontract(request, response);
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/tes_auth_callback")
                {
                    // The body is read as UTF-8. An empty or whitespace body becomes an empty
                    // JObject, while malformed JSON throws and is turned into a 500 reply by the
                    // catch below.
                    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                    var body = await reader.ReadToEndAsync();
                    var data = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                    // A failed callback sets status 400 but still returns a body with ok false and
                    // the message. A null session gives empty email and userName.
                    var (ok, msg, session) = Belnelin.BelnelinIncidentMonitorService.Instance.Session.CompleteAuthCallback(data);
                    if (!ok) response.StatusCode = 400;
                    await WriteResponse(response, new
                    {
                        ok,
                        message = msg,
                        email = session?.Email ?? "",
                        userName = session?.UserName ?? "",
                    });
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/tes_monitor_status")
                {
                    // Builds a read-only snapshot from the service singleton. When there is no
                    // current document, hasDocument and inBelnelin are false and the text fields
                    // are empty.
                    var svc = Belnelin.BelnelinIncidentMonitorService.Instance;
                    var s = svc.Session.CurrentSession;
                    var d = svc.CurrentDoc;
                    // The revision code is based on the model code, then the document title, and
                    // is empty when neither exists. An empty source makes currentRevCode ""
                    // instead of calling FormatRevisionCode.
                    var revisionSource = d?.BelnelinProject?.ModelCode ?? d?.Title ?? "";
                    await WriteResponse(response, new
                    {
                        ok = true,
                        appVersion = Belnelin.BelnelinVersion.AppVersion,
                        signedIn = s != null && s.IsValid,
                        email = s?.Email ?? "",
                        userName = s?.UserName ?? "",
                        hasDocument = d?.HasDocument ?? false,
                        documentTitle = d?.Title ?? "",
                        inBelnelin = d?.IsInBelnelin ?? false,
                        projectId = d?.BelnelinProject?.ProjectId ?? "",
                        projectCode = d?.BelnelinProject?.ModelCode ?? "",
                        currentRev = ModelChangeTracker.CurrentRevision,
                        currentRevCode = !string.IsNullOrWhiteSpace(revisionSource)
                            ? Belnelin.BelnelinVersion.FormatRevisionCode(revisionSource, ModelChangeTracker.CurrentRevision, Belnelin.BelnelinVersion.RevisionDigits)
                            : "",
                        pendingAssignedCount = svc.GetMyPendingIncidents().Count,
                    });
                }
                else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/execute_csharp")
                {
                    // Parses the request body the same way as the auth callback and hands it, with
                    // the shared request handler and external event, to DynamicScriptRunner. Its
                    // payload string is written without being serialized again.
                    using var reader = new StreamReader(request.InputStream);
                    var body = await reader.ReadToEndAsync();
                    var json = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                    var payload = await DynamicScriptRunner.ExecuteAsync(json, _requestHandler, _externalEvent);
                    await WriteResponseRaw(response, payload);
                }
                else
                {
                    // Also reached by a known path with the wrong method, for example GET
                    // /create_walls.
                    response.StatusCode = 404;
                    await WriteResponse(response, new { status = "error", message = "Not Found" });
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by a handler or by body parsing becomes status 500 with
                // only the exception message in the body.
                response.StatusCode = 500;
                await WriteResponse(response, new { status = "error", message = ex.Message });
            }
            finally
            {
                // Runs on every path through the try block, including the early returns after the
                // MCP, SSE and tools routes.
                response.Close();
            }
        }

        /// <summary>
        /// Colors up to 200 MEP and electrical elements in the active view by name, sends the work
        /// to Revit's API thread, and waits for the text summary, which is returned with status 200
        /// on success and on failure alike.
        /// </summary>
        private async Task HandleColorDisciplines(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Bridges the two threads: the Revit-side delegate completes it, and the HTTP task
            // awaits it.
            var tcs = new TaskCompletionSource<string>();

            // The delegate runs later, when the external event handler drains TaskQueue. Until
            // then this method only queues it and raises the event.
            _requestHandler.TaskQueue.Enqueue(uiApp =>
            {
                string payload;
                try
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    var view = uiApp.ActiveUIDocument.ActiveView;
                    // The filter covers ducts, fabrication hangers, flex ducts, pipes, flex pipes,
                    // cable trays, conduits, electrical circuits, fixtures and equipment.
                    var filtro = new ElementMulticategoryFilter(new Autodesk.Revit.DB.BuiltInCategory[] {
                        Autodesk.Revit.DB.BuiltInCategory.OST_DuctCurves,
                        Autodesk.Revit.DB.BuiltInCategory.OST_FabricationHangers,
                        Autodesk.Revit.DB.BuiltInCategory.OST_FlexDuctCurves,
                        Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves,
                        Autodesk.Revit.DB.BuiltInCategory.OST_FlexPipeCurves,
                        Autodesk.Revit.DB.BuiltInCategory.OST_CableTray,
                        Autodesk.Revit.DB.BuiltInCategory.OST_Conduit,
                        Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalCircuit,
                        Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalFixtures,
                        Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipment,
                    });
                    // The collector is limited to elements of the active view and to instances,
                    // not types. Take(200) caps the work per call, so elements after the first 200
                    // that the collector yields are left unchanged.
                    var tuberias = new FilteredElementCollector(doc, view.Id)
                    .WherePasses(filtro)
                    .WhereElementIsNotElementType()
                    .Take(200)
                    .ToList();
                    int aplicados = 0;
                    // Los reemplazos gráficos cambian la vista, así que van en una transacción.
                    using (Transaction t = new Transaction(doc, "Color Disciplinas"))
                    {
                    // Element overrides change the view, so they must run inside a started
                    // transaction. The transaction name is what appears in Revit's undo list.
                    t.Start();
                    foreach (var el in tuberias)
                    {
                        // Simple color by speciality via name checks
                        var name = (el.Name + " " + (el.Name ?? "")).ToLower();
                        Autodesk.Revit.DB.Color color;
                        // The first group gets color (0,128,255) and the second gets (255,128,0).
                        // The first group is checked first, so a name that matches both gets the
                        // first color. Names that match neither are skipped and not counted.
                        if (name.Contains("hllogua") || name.Contains("dche"))
                        {
                            color = new Autodesk.Revit.DB.Color(0, 128, 255);
                        }
                        else if (name.Contains("hllostm") || name.Contains("drren"))
                        {
                            color = new Autodesk.Revit.DB.Color(255, 128, 0);
                        }
                        else
                        {
                            continue;
                        }

                        // A new OverrideGraphicSettings holds only the line color, and
                        // SetElementOverrides replaces whatever overrides the element already had
                        // in this view.
                        var ogs = new Autodesk.Revit.DB.OverrideGraphicSettings();
                        ogs.SetProjectionLineColor(color);
                        view.SetElementOverrides(el.Id, ogs);
                        aplicados++;
                    }
                    // The transaction commits once, after all elements. If an exception is thrown
                    // earlier, disposing the started transaction rolls it back, and the catch
                    // below builds the error text.
                    t.Commit();
                    }

                    payload = $"PlantColorized: {aplicados} elements (limit 200 plants HVAC crash recovery)";
                }
                catch (Exception ex)
                {
                    payload = "Color Disciplinas error: " + ex.Message + "\n" + ex.StackTrace;
                }

                // SetResult is reached on both the success and the error path, so the awaiting
                // request completes whenever the delegate runs.
                tcs.SetResult(payload);
            });
            // Raise only asks Revit to run the handler when it is next idle, so the await below
            // can last as long as Revit stays busy.
            _externalEvent.Raise();

            string result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }

    }
}
