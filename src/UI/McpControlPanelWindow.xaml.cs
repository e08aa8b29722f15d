/*
 * Hosts one floating WPF control window inside Revit. It shows the active document title, the HTTP
 * server's request count and a running activity log, and lets the user launch tools through the
 * same bridge that serves MCP clients. Simple buttons go through ExecuteToolFromUi, which awaits
 * the server's direct tool entry point. The image, detail, selection and unpin handlers instead
 * push a delegate onto the request handler's TaskQueue, raise the ExternalEvent, and get a JSON or
 * pipe-delimited string back through a TaskCompletionSource, which is marshalled to the UI with
 * Dispatcher. The static activity event is subscribed on Loaded and unsubscribed on Closed, and
 * the static instance is cleared at the same moment so ShowOrActivate can build a fresh window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMcpAddin;

namespace RevitMcpAddin.UI
{
    public partial class McpControlPanelWindow : Window
    {
        /// <summary>
        /// Holds the window that ShowOrActivate reuses while it is loaded; the Closed handler
        /// resets it to null, so that method shows at most one panel at a time.
        /// </summary>
        private static McpControlPanelWindow _instance = null;
        /// <summary>
        /// Gives UpdateDocumentInfo and the image import dialog the active document on the UI
        /// thread; queued delegates use the application handed to them at run time instead.
        /// </summary>
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Owns the TaskQueue that the handlers push delegates onto, and is passed to
        /// ExecuteMcpToolDirectAsync together with the external event.
        /// </summary>
        private readonly McpRequestHandler _requestHandler;
        /// <summary>
        /// Revit only accepts API calls from a modeless window through an external event, so each
        /// handler enqueues its work first and raises this event second.
        /// </summary>
        private readonly ExternalEvent _externalEvent;

        /// <summary>
        /// Shows or activates the MCP Control Room floating window.
        /// </summary>
        public static McpControlPanelWindow ShowOrActivate(UIApplication uiApp, McpRequestHandler requestHandler, ExternalEvent externalEvent)
        {
            // A closed window is no longer loaded, so it is replaced by a new instance instead of
            // being activated.
            if (_instance == null || !_instance.IsLoaded)
            {
                // Show rather than ShowDialog keeps the panel modeless, so Revit stays usable
                // while it is open.
                _instance = new McpControlPanelWindow(uiApp, requestHandler, externalEvent);
                _instance.Show();
            }
            else
            {
                // An existing panel is brought to the front, and a minimized one is restored
                // explicitly so it becomes visible again.
                _instance.Activate();
                if (_instance.WindowState == WindowState.Minimized)
                {
                    _instance.WindowState = WindowState.Normal;
                }
            }
            return _instance;
        }

        /// <summary>
        /// Only stores the shared Revit objects and wires Loaded and Closed; the document, config
        /// and log work waits for Loaded, when the XAML controls are ready.
        /// </summary>
        public McpControlPanelWindow(UIApplication uiApp, McpRequestHandler requestHandler, ExternalEvent externalEvent)
        {
            InitializeComponent();
            _uiApp = uiApp;
            _requestHandler = requestHandler;
            _externalEvent = externalEvent;

            this.Loaded += McpControlPanelWindow_Loaded;
            this.Closed += McpControlPanelWindow_Closed;
        }

        private void McpControlPanelWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Title, counter and config text are filled before the activity subscription, so the
            // first server events land in a populated view.
            UpdateDocumentInfo();
            PopulateMcpConfig();

            // Register activity log event handler from the HTTP server
            McpHttpServer.OnActivity += OnServerActivity;
            
            // Log window startup
            AppendLog($"[{DateTime.Now:HH:mm:ss}] Centro de Control MCP - Caldalia inicializado.");
            // ServerUrl is read once at load; this line is not refreshed if the server address
            // changes later.
            AppendLog($"[{DateTime.Now:HH:mm:ss}] Servidor HTTP / MCP activo en {McpHttpServer.ServerUrl}");
        }

        private void McpControlPanelWindow_Closed(object sender, EventArgs e)
        {
            // OnActivity is static, so a handler left attached would keep the closed window
            // referenced and keep posting log lines to it.
            McpHttpServer.OnActivity -= OnServerActivity;
            // Clearing the field lets the next ShowOrActivate create a new window instead of
            // calling Activate on a closed one.
            _instance = null;
        }

        private void UpdateDocumentInfo()
        {
            try
            {
                // The null-conditional chain yields null when no project is open, which takes the
                // no-document branch instead of throwing.
                var doc = _uiApp?.ActiveUIDocument?.Document;
                if (doc != null)
                {
                    TxtDocTitle.Text = doc.Title;
                }
                else
                {
                    TxtDocTitle.Text = "Sin documento activo";
                }
                // The counter is refreshed here as well as in OnServerActivity, so opening the
                // window already shows the current total.
                TxtRequestCount.Text = McpHttpServer.RequestCounter.ToString();
            }
            catch
            {
                // Any exception falls back to a fixed title; the request count keeps its previous
                // text then, because the counter line was skipped.
                TxtDocTitle.Text = "Revit MCP Bridge";
            }
        }

        private void PopulateMcpConfig()
        {
            // The host, port and SSE path in this snippet are typed by hand, as is the endpoint in
            // BtnTestMcpEndpoint_Click, so both must be edited together with the server's
            // listening address.
            TxtMcpConfigJson.Text = "{\n  \"mcpServers\": {\n    \"revit-mcp-caldalia\": {\n      \"url\": \"http://localhost:8081/sse\",\n      \"transport\": \"sse\",\n      \"description\": \"MCP - Caldalia Autodesk Revit Bridge\"\n    }\n  }\n}";
        }

        /// <summary>
        /// Called from HTTP server threads, so the body is posted to the UI thread; BeginInvoke
        /// returns at once and does not hold the server thread while the log is written.
        /// </summary>
        private void OnServerActivity(string source, string message, bool isError)
        {
            // Usar Dispatcher para actualizar la UI de WPF desde los hilos del servidor HTTP
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // isError picks the marker, so a failed call logs as "[time] ❌ [source] message"
                // and a good one with ✅.
                var icon = isError ? "❌" : "✅";
                AppendLog($"[{DateTime.Now:HH:mm:ss}] {icon} [{source}] {message}");
                TxtRequestCount.Text = McpHttpServer.RequestCounter.ToString();
                // Running this on every event lets the title follow document switches made while
                // the panel stays open; Background priority keeps bursts of events behind input
                // and rendering.
                UpdateDocumentInfo();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void AppendLog(string text)
        {
            TxtLogs.AppendText(text + Environment.NewLine);
            // ScrollToEnd keeps the newest line in view; the text only ever grows until
            // BtnClearLogs_Click empties it.
            TxtLogs.ScrollToEnd();
        }

        /// <summary>
        /// async void so click handlers can call it without awaiting; it starts on the UI thread,
        /// so code after await resumes there and can touch controls without Dispatcher, and
        /// exceptions are caught here because there is no task to carry them.
        /// </summary>
        private async void ExecuteToolFromUi(string toolName, JObject args = null)
        {
            // A null argument set becomes an empty JSON object, so tools without parameters
            // receive {} rather than null.
            args = args ?? new JObject();
            AppendLog($"[{DateTime.Now:HH:mm:ss}] 🚀 Ejecutando herramienta desde UI: {toolName}...");
            try
            {
                // The reply is shown unparsed, so reaching the success box means only that the
                // call returned, not that the tool reported success inside its JSON.
                string resultJson = await McpHttpServer.ExecuteMcpToolDirectAsync(toolName, args, _requestHandler, _externalEvent);
                AppendLog($"[{DateTime.Now:HH:mm:ss}] ✅ Resultado de {toolName}:\n{resultJson}\n");

                // Mostrar alerta de éxito/resumen
                MessageBox.Show($"{resultJson}", $"MCP - {toolName}", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppendLog($"[{DateTime.Now:HH:mm:ss}] ❌ Error ejecutando {toolName}: {ex.Message}");
                MessageBox.Show($"Error al ejecutar {toolName}:\n\n{ex.Message}", "Error MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region Herramientas Universales Dinámicas Radial Menu
        /// <summary>
        /// Each radial-menu button sends a fixed tool name and, where needed, fixed literal
        /// arguments; none of them reads the window's input boxes.
        /// </summary>
        private void BtnSlabIsometrics_Click(object sender, RoutedEventArgs e) => ExecuteToolFromUi("create_slab_isometrics", new JObject { ["forceRegenerate"] = false });
        /// <summary>
        /// The sheet prefix and starting number 101 are literals, so changing them means editing
        /// this line.
        /// </summary>
        private void BtnBeamSheets_Click(object sender, RoutedEventArgs e) => ExecuteToolFromUi("create_beam_sheets", new JObject { ["sheetPrefix"] = "CPS-ES-", ["startNumber"] = 101 });
        private void BtnAssignConcrete_Click(object sender, RoutedEventArgs e) => ExecuteToolFromUi("assign_concrete_material");
        private void BtnSplitWalls_Click(object sender, RoutedEventArgs e) => ExecuteToolFromUi("split_walls");
        private void BtnQuantifyMaterials_Click(object sender, RoutedEventArgs e) => ExecuteToolFromUi("quantify_materials");
        private void BtnCreateMaterialTakeoff_Click(object sender, RoutedEventArgs e) => ExecuteToolFromUi("create_material_takeoff", new JObject { ["scheduleName"] = "Cómputo General de Materiales" });
        private void BtnAuditFurniture_Click(object sender, RoutedEventArgs e) => ExecuteToolFromUi("get_revit_furniture");
        private void BtnOrganizeCads_Click(object sender, RoutedEventArgs e) => ExecuteToolFromUi("organize_revit_cads");
        private void BtnLoadLevelCads_Click(object sender, RoutedEventArgs e) => ExecuteToolFromUi("load_level_cads");
        private void BtnColorDisciplines_Click(object sender, RoutedEventArgs e) => ExecuteToolFromUi("color_disciplines_in_view");
        /// <summary>
        /// The level name is a literal, so the request always names that level whatever model is
        /// open.
        /// </summary>
        private void BtnExportGeometry_Click(object sender, RoutedEventArgs e) => ExecuteToolFromUi("export_level_geometry", new JObject { ["levelName"] = "Sotano 3" });
        private void BtnSeparatePipeFittings_Click(object sender, RoutedEventArgs e) => ExecuteToolFromUi("separate_revit_pipe_fittings");

        /// <summary>
        /// Unlike the other image handlers, this one gathers every input in one dialog built with
        /// the active document, then queues ExecuteImportImageSync and reports the parsed reply.
        /// </summary>
        private void BtnImportImage_Click(object sender, RoutedEventArgs e)
        {
            // The dialog picks the image, the target view, the width and the position in mm.
            var dlg = new ImportImageDialog(_uiApp?.ActiveUIDocument?.Document) { Owner = this };
            dlg.ShowDialog();
            // Confirmed is the only accept signal read; closing the dialog any other way ends the
            // handler before anything is logged or queued.
            if (!dlg.Confirmed) return;
            string imagePath = dlg.ImagePath;

            AppendLog($"[{DateTime.Now:HH:mm:ss}] 🖼️ Insertando imagen: {Path.GetFileName(imagePath)}...");

            // Encolar la tarea en el thread de Revit
            var tcs = new System.Threading.Tasks.TaskCompletionSource<string>();
            // The delegate reads the dialog's properties when Revit runs it; the dialog has closed
            // by then, but the object still holds what the user entered.
            _requestHandler.TaskQueue.Enqueue(app =>
            {
                // The document comes from the app passed in at run time, so it is whichever
                // document is active when Revit runs the queue, not when the button was clicked.
                var doc     = app.ActiveUIDocument?.Document;
                // x and y go out in millimetres, next to widthMm, matching the dialog's mm fields.
                var payload = new JObject { ["imagePath"] = imagePath, ["viewName"] = dlg.ViewName, ["x"] = dlg.XMm, ["y"] = dlg.YMm, ["widthMm"] = dlg.WidthMm };
                string res  = McpHttpServer.ExecuteImportImageSync(app, doc, payload);
                // SetResult completes tcs.Task on Revit's thread and starts the continuation
                // below.
                tcs.SetResult(res);
            });

            // Raising after Enqueue means the delegate is already queued when Revit calls the
            // request handler.
            _externalEvent.Raise();

            // ContinueWith runs on a pool thread, so every control access and message box inside
            // is wrapped in Dispatcher.Invoke; the discard marks it as fire-and-forget.
            _ = tcs.Task.ContinueWith(t =>
            {
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // The reply is parsed dynamically; text that is not JSON throws here, and
                        // the catch below only logs it, with no message box.
                        dynamic r = JsonConvert.DeserializeObject(t.Result);
                        // A missing status converts to null and counts as failure, so the else
                        // branch shows r.message.
                        if ((string)r.status == "success")
                        {
                            // F0 drops the decimals of a numeric width, so 1499.6 is shown as
                            // 1500.
                            AppendLog($"[{DateTime.Now:HH:mm:ss}] ✅ Imagen insertada — Vista: {r.viewName} | Ancho: {r.widthMm:F0} mm | ID: {r.elementId}");
                            MessageBox.Show(
                                $"✅ Imagen insertada correctamente.\n\n" +
                                $"📁 Archivo : {Path.GetFileName(imagePath)}\n" +
                                $"📐 Ancho   : {r.widthMm:F0} mm\n" +
                                $"🗂️  Vista   : {r.viewName}",
                                "MCP - Imagen Insertada", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            AppendLog($"[{DateTime.Now:HH:mm:ss}] ❌ Error al insertar imagen: {r.message}");
                            MessageBox.Show($"Error al insertar imagen:\n\n{r.message}", "MCP - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex2)
                    {
                        AppendLog($"[{DateTime.Now:HH:mm:ss}] ❌ Excepción: {ex2.Message}");
                    }
                });
            });
        }

        /// <summary>
        /// Asks for a plan image and its real width, then queues ExecuteImageToBimSync with fixed
        /// options for grids and walls.
        /// </summary>
        private void BtnImageToBim_Click(object sender, RoutedEventArgs e)
        {
            // The Windows Forms file dialog is disposed by using when the handler returns;
            // cancelling it ends the handler.
            using var dlg = new System.Windows.Forms.OpenFileDialog
            {
                Title  = "Seleccionar imagen del plano a convertir en BIM",
                Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.tiff;*.tif|Todos|*.*",
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            string imagePath = dlg.FileName;

            // Pedir ancho real del plano
            string widthInput = ShowInputDialog(
                "¿Cuál es el ANCHO REAL del plano en milímetros?\n\n" +
                "Ejemplo: si el edificio mide 67.77 m de ancho → escribe 67770\n" +
                "Si no sabes la escala exacta puedes dejarlo en 50000 (50 m).",
                "67770");
            // Cancel makes ShowInputDialog return null, and a blank entry is treated the same way.
            if (string.IsNullOrWhiteSpace(widthInput)) return;
            // Commas become points and the invariant culture is used, so "67,77" and "67.77" both
            // parse to 67.77 whatever the regional settings; it follows that "1,500" means 1.5,
            // not 1500.
            if (!double.TryParse(widthInput.Replace(",", "."),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double widthMm) || widthMm <= 0)
            {
                MessageBox.Show("Ancho inválido.", "MCP", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            AppendLog($"[{DateTime.Now:HH:mm:ss}] 🏗️ Iniciando extracción BIM de imagen ({Path.GetFileName(imagePath)}, ancho={widthMm:0}mm)...");

            // Grids and walls are both requested with walls 3000 mm tall and houghThreshold fixed
            // at 40; the width is the only value the user supplies.
            var payload = new JObject
            {
                ["imagePath"]      = imagePath,
                ["widthMm"]        = widthMm,
                ["createGrids"]    = true,
                ["createWalls"]    = true,
                ["wallHeightMm"]   = 3000.0,
                ["houghThreshold"] = 40,
            };

            // Encolar en el thread de Revit (API BIM requiere contexto de documento activo)
            var tcs = new System.Threading.Tasks.TaskCompletionSource<string>();
            // The same enqueue, raise and continuation pattern as the image import; this sync
            // method takes both app and doc.
            _requestHandler.TaskQueue.Enqueue(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                string res = McpHttpServer.ExecuteImageToBimSync(app, doc, payload);
                tcs.SetResult(res);
            });
            _externalEvent.Raise();

            _ = tcs.Task.ContinueWith(t =>
            {
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        dynamic r = JsonConvert.DeserializeObject(t.Result);
                        // The success box reads grids, walls, widthMm, heightMm and level from the
                        // reply; a field missing from the reply prints as empty text instead of
                        // failing.
                        if ((string)r.status == "success")
                        {
                            AppendLog($"[{DateTime.Now:HH:mm:ss}] ✅ {r.message}");
                            MessageBox.Show(
                                $"✅ ¡Modelo BIM creado exitosamente!\n\n" +
                                $"🔵 Ejes (Grids)  : {r.grids}\n" +
                                $"🧱 Muros (Walls) : {r.walls}\n" +
                                $"📐 Ancho         : {r.widthMm} mm\n" +
                                $"📏 Alto          : {r.heightMm} mm\n" +
                                $"🗂️  Nivel         : {r.level}\n\n" +
                                "Todos los elementos son nativos de Revit — puedes\n" +
                                "moverlos, borrarlos, cambiar el tipo, agregar más.",
                                "MCP — Imagen a BIM ✅", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            AppendLog($"[{DateTime.Now:HH:mm:ss}] ❌ {r.message}");
                            MessageBox.Show($"Error:\n\n{r.message}", "MCP - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex2)
                    {
                        AppendLog($"[{DateTime.Now:HH:mm:ss}] ❌ {ex2.Message}");
                    }
                });
            });
        }

        /// <summary>
        /// Creates a named detail view from an image: asks for the file, a view name and a width in
        /// metres, then queues ExecuteTraceImageSync with legend options.
        /// </summary>
        private void BtnTraceToLegend_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.OpenFileDialog
            {
                Title  = "Seleccionar imagen para plasmar en Leyenda",
                Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.tiff;*.tif|Todos|*.*",
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            string imagePath = dlg.FileName;

            // Nombre de vista por defecto: "DETALLE - " + nombre del archivo
            string defaultName = Path.GetFileNameWithoutExtension(imagePath);

            // Pedir nombre y ancho
            string viewName = ShowInputDialog(
                "Nombre de la vista de Detalle que se creará en Revit:\n(aparecerá en el Navegador en 'Vistas de diseño (Detalle)')",
                $"DETALLE - {defaultName}");
            // Only cancel stops here; an empty name is passed on as legendName.
            if (viewName == null) return;

            string widthInput = ShowInputDialog(
                "¿Cuál es el ANCHO REAL del detalle en METROS?\n\n" +
                "Ejemplo: si el detalle ocupa 2.5 m → escribe  2.5\n" +
                "Si no sabes la escala exacta, deja 1.5 (se puede cambiar después).",
                "1.5");
            // Width is asked in metres here, unlike the millimetre prompt of the image-to-BIM
            // button.
            if (widthInput == null) return;
            if (!double.TryParse(widthInput.Replace(",", "."),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double widthM) || widthM <= 0)
            {
                MessageBox.Show("Ancho inválido.", "MCP", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Converted to millimetres for the payload, so the default 1.5 becomes 1500 and 2.5
            // becomes 2500.
            double widthMm = widthM * 1000.0;

            AppendLog($"[{DateTime.Now:HH:mm:ss}] 🗂️ Creando vista de detalle '{viewName}' ({widthM} m)...");

            // createLegend and legendName set this call apart from BtnTraceImage_Click, which
            // sends only path, width, resolution and threshold to the same method; imageName is
            // the file name without extension.
            var payload = new JObject
            {
                ["imagePath"]     = imagePath,
                ["imageName"]     = defaultName,
                ["widthMm"]       = widthMm,
                ["createLegend"]  = true,
                ["legendName"]    = viewName,
                ["resolution"]    = 600,
                ["threshold"]     = 128,
            };

            var tcs = new System.Threading.Tasks.TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                // Both trace buttons use this one entry point; only the payload differs.
                string res = McpHttpServer.ExecuteTraceImageSync(app, doc, payload);
                tcs.SetResult(res);
            });
            _externalEvent.Raise();

            _ = tcs.Task.ContinueWith(t =>
            {
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        dynamic r = JsonConvert.DeserializeObject(t.Result);
                        // The success text puts the locally entered widthM next to the widthMm the
                        // reply returns.
                        if ((string)r.status == "success")
                        {
                            AppendLog($"[{DateTime.Now:HH:mm:ss}] ✅ {r.message}");
                            MessageBox.Show(
                                $"✅ ¡Detalle creado exitosamente!\n\n" +
                                $"📋 Vista       : {r.viewName}\n" +
                                $"📂 Navegador   : Vistas de diseño (Detalle) → {r.viewName}\n" +
                                $"✏️  Líneas CAD  : {r.strokes} Detail Lines nativas\n" +
                                $"📐 Ancho       : {r.widthMm} mm ({widthM} m)\n\n" +
                                $"👉 Revit la abrió automáticamente en tu pantalla.\n" +
                                $"   Se incluyó la imagen original nítida en el fondo + trazos vectoriales editables encima.\n" +
                                $"   Puedes hacer clic en cualquier línea para moverla o borrarla.",
                                "MCP — Detalle Creado ✅", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            AppendLog($"[{DateTime.Now:HH:mm:ss}] ❌ {r.message}");
                            MessageBox.Show($"Error:\n\n{r.message}", "MCP - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex2)
                    {
                        AppendLog($"[{DateTime.Now:HH:mm:ss}] ❌ {ex2.Message}");
                    }
                });
            });
        }

        /// <summary>
        /// Traces an image with fixed settings after a Revit TaskDialog confirmation.
        /// </summary>
        private void BtnTraceImage_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.OpenFileDialog
            {
                Title  = "Seleccionar imagen para plasmar como trazos nativos",
                Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.tiff;*.tif|Todos|*.*",
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            string imagePath = dlg.FileName;

            // The dialog text states width and resolution, but they are typed separately from the
            // payload below, so changing one without the other makes the prompt disagree with what
            // is sent.
            var confirm = new Autodesk.Revit.UI.TaskDialog("MCP - Plasmar Imagen")
            {
                MainInstruction  = $"🎨 Plasmar: {Path.GetFileName(imagePath)}",
                MainContent      = "La imagen se convertirá en Detail Lines nativas de Revit.\n\n" +
                                   "• Ancho: 150 mm\n• Resolución: 600 px\n• Modo: Vector CAD limpio\n\n" +
                                   "El proceso puede tardar unos segundos según el tamaño de la imagen.",
                CommonButtons    = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel,
                DefaultButton    = TaskDialogResult.Ok
            };
            // Any result other than Ok stops before logging or queuing.
            if (confirm.Show() != TaskDialogResult.Ok) return;

            AppendLog($"[{DateTime.Now:HH:mm:ss}] 🎨 Plasmando imagen: {Path.GetFileName(imagePath)}...");

            // Width 150 mm, resolution 600 and threshold 128 are fixed, and no view name is sent,
            // unlike the legend variant.
            var payload = new JObject
            {
                ["imagePath"]       = imagePath,
                ["widthMm"]         = 150.0,
                ["resolution"]      = 600,
                ["threshold"]       = 128
            };

            var tcs = new System.Threading.Tasks.TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                string res = McpHttpServer.ExecuteTraceImageSync(app, doc, payload);
                tcs.SetResult(res);
            });
            _externalEvent.Raise();

            _ = tcs.Task.ContinueWith(t =>
            {
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        dynamic r = JsonConvert.DeserializeObject(t.Result);
                        if ((string)r.status == "success")
                        {
                            // mode and resolution are taken from the reply rather than the
                            // payload.
                            AppendLog($"[{DateTime.Now:HH:mm:ss}] ✅ {r.message}  |  Modo: {r.mode}  |  Resolución: {r.resolution}");
                            MessageBox.Show(
                                $"✅ ¡Imagen plasmada exitosamente!\n\n" +
                                $"🎨 Trazos creados : {r.strokes}\n" +
                                $"📐 Ancho          : {r.widthMm} mm\n" +
                                $"📏 Alto           : {r.heightMm} mm\n" +
                                $"🖼\uFE0F  Resolución     : {r.resolution}\n" +
                                $"🗂️  Vista          : {r.viewName}\n" +
                                $"🔬 Modo           : {r.mode}",
                                "MCP - Imagen Plasmada", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            AppendLog($"[{DateTime.Now:HH:mm:ss}] ❌ Error: {r.message}");
                            MessageBox.Show($"Error:\n\n{r.message}", "MCP - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex2)
                    {
                        AppendLog($"[{DateTime.Now:HH:mm:ss}] ❌ {ex2.Message}");
                    }
                });
            });
        }

        /// <summary>
        /// Builds one of two footing drafting details entirely on this side, as line segments and
        /// text notes in metres, then sends them in one payload to ExecuteCreate2dDetailSync.
        /// </summary>
        private void BtnGenerateExecutiveDetail_Click(object sender, RoutedEventArgs e)
        {
            string detailChoice = ShowInputDialog(
                "🏛️ GENERADOR DE DETALLES ESTRUCTURALES EJECUTIVOS\n\n" +
                "Selecciona el detalle que deseas generar:\n" +
                "1 = Zapata en Zanja de Excavación (Tierra, acero grueso, estribos, plomada y cotas)\n" +
                "2 = Zapata Aislada Completa (Planta + Elevación con armado y cotas)\n\n" +
                "Escribe 1 o 2:",
                "1");
            // Cancel or a blank answer ends the handler.
            if (string.IsNullOrWhiteSpace(detailChoice)) return;

            // Only the trimmed answer "2" selects the isolated footing; "1", "3" or any other text
            // falls through to the trench detail, here for the default title and again in the
            // drawing branch.
            string defaultTitle = detailChoice.Trim() == "2" ? "DETALLE - ZAPATA AISLADA COMPLETA" : "DETALLE - ZAPATA EN ZANJA (EJECUTIVO)";

            string viewName = ShowInputDialog(
                $"Nombre de la vista que se creará en 'Vistas de diseño (Detalle)':",
                defaultTitle);
            // A blank view name is refused here, unlike the legend button, which only stops on
            // cancel.
            if (string.IsNullOrWhiteSpace(viewName)) return;

            AppendLog($"[{DateTime.Now:HH:mm:ss}] 🏛️ Generando detalle ejecutivo '{viewName}'...");

            // unit "m" goes with every coordinate added below, and the view is requested as a
            // drafting view at scale 20.
            var payload = new JObject
            {
                ["viewName"]      = viewName,
                ["viewType"]      = "Drafting",
                ["scale"]         = 20,
                ["unit"]          = "m"
            };

            // Prepare dynamic JSON elements
            var linesArr = new JArray();
            // Both arrays are filled by the two lambdas and attached to the payload only after the
            // branch, so both details share one send path.
            var textsArr = new JArray();

            // Each line becomes {start:[x,y], end:[x,y], style}; the style is a plain name, and
            // the calls below use Thin, Medium, Wide, Hidden and Center.
            Action<double, double, double, double, string> addLine = (x1, y1, x2, y2, style) =>
            {
                linesArr.Add(new JObject
                {
                    ["start"] = new JArray(x1, y1),
                    ["end"]   = new JArray(x2, y2),
                    ["style"] = style
                });
            };

            // target is added only when both tx and ty are given, so passing just one of them
            // produces a note with no target point.
            Action<string, double, double, double?, double?> addText = (txt, px, py, tx, ty) =>
            {
                var obj = new JObject
                {
                    ["text"]     = txt,
                    ["position"] = new JArray(px, py)
                };
                if (tx != null && ty != null) obj["target"] = new JArray((double)tx, (double)ty);
                textsArr.Add(obj);
            };

            if (detailChoice.Trim() == "2")
            {
                // Zapata Aislada Completa (Planta y Elevación)
                // Planta de zapata
                addLine(-1.8, -0.1, -0.6, -0.1, "Medium"); addLine(-0.6, -0.1, -0.6, 1.1, "Medium");
                // Plan outline: a square from x -1.8 to -0.6 and y -0.1 to 1.1, 1.2 m per side and
                // centred at (-1.2, 0.5).
                addLine(-0.6, 1.1, -1.8, 1.1, "Medium"); addLine(-1.8, 1.1, -1.8, -0.1, "Medium");
                // Dado
                addLine(-1.325, 0.375, -1.075, 0.375, "Medium"); addLine(-1.075, 0.375, -1.075, 0.625, "Medium");
                // The pedestal square is 0.25 m (x -1.325 to -1.075) on the same centre as the
                // footing.
                addLine(-1.075, 0.625, -1.325, 0.625, "Medium"); addLine(-1.325, 0.625, -1.325, 0.375, "Medium");
                // Castillo
                addLine(-1.275, 0.425, -1.125, 0.425, "Medium"); addLine(-1.125, 0.425, -1.125, 0.575, "Medium");
                // The column square is 0.15 m, again centred at (-1.2, 0.5), nested inside the
                // pedestal.
                addLine(-1.125, 0.575, -1.275, 0.575, "Medium"); addLine(-1.275, 0.575, -1.275, 0.425, "Medium");
                // Parrillas
                addLine(-1.8, -0.1, -1.325, 0.375, "Thin"); addLine(-0.6, -0.1, -1.075, 0.375, "Thin");
                // Thin diagonals join each footing corner to the matching pedestal corner, for
                // example (-1.8, -0.1) to (-1.325, 0.375).
                addLine(-0.6, 1.1, -1.075, 0.625, "Thin"); addLine(-1.8, 1.1, -1.325, 0.625, "Thin");

                // Elevación de zapata
                addLine(0.25, 0.0, 1.55, 0.0, "Thin"); addLine(1.55, 0.0, 1.55, -0.05, "Thin");
                // The elevation sits to the right, between x 0.25 and 1.55 with its base at y 0;
                // this thin rectangle reaches 0.05 below it.
                addLine(1.55, -0.05, 0.25, -0.05, "Thin"); addLine(0.25, -0.05, 0.25, 0.0, "Thin");
                addLine(0.3, 0.0, 1.5, 0.0, "Medium"); addLine(0.3, 0.0, 0.3, 0.15, "Medium");
                // The footing profile is 1.2 m wide (x 0.3 to 1.5), rises straight to 0.15, then
                // slopes in to the pedestal faces at x 0.775 and 1.025 at height 0.35.
                addLine(1.5, 0.0, 1.5, 0.15, "Medium"); addLine(0.3, 0.15, 0.775, 0.35, "Medium"); addLine(1.5, 0.15, 1.025, 0.35, "Medium");
                // Pedestal walls rise from 0.35 to 0.85, and its top edge spans 0.25 m.
                addLine(0.775, 0.35, 0.775, 0.85, "Medium"); addLine(1.025, 0.35, 1.025, 0.85, "Medium"); addLine(0.775, 0.85, 1.025, 0.85, "Medium");
                // Column faces continue from 0.85 up to 1.6 at x 0.825 and 0.975, 0.15 m apart
                // like the plan square.
                addLine(0.825, 0.85, 0.825, 1.6, "Medium"); addLine(0.975, 0.85, 0.975, 1.6, "Medium");
                // Castillos y distanciadores
                addLine(0.35, 0.05, 1.45, 0.05, "Wide"); addLine(0.35, 0.05, 0.35, 0.12, "Wide");
                // Wide lines are the bars: a bottom bar at y 0.05 with ends turned up to 0.12, and
                // two column bars dropping from 1.6 to 0.07 and then bending outward by 0.3 m.
                addLine(1.45, 0.05, 1.45, 0.12, "Wide"); addLine(0.85, 1.6, 0.85, 0.07, "Wide"); addLine(0.85, 0.07, 0.55, 0.07, "Wide");
                addLine(0.95, 1.6, 0.95, 0.07, "Wide"); addLine(0.95, 0.07, 1.25, 0.07, "Wide");
                // Estribos
                for (double yy = 0.45; yy <= 0.75; yy += 0.15) addLine(0.79, yy, 1.01, yy, "Medium");
                // Dado espigas
                for (double yy = 0.95; yy <= 1.55; yy += 0.2) addLine(0.835, yy, 0.965, yy, "Medium");

                // Anotaciones
                addText("A", -1.23, 1.3, null, null);
                // A and B have no target, so they are plain labels; the other notes carry a target
                // point on the feature they name.
                addText("B", -0.35, 0.5, null, null);
                addText("DADO", -0.85, 0.55, -1.075, 0.5);
                addText("CASTILLO", -0.85, 0.35, -1.125, 0.45);
                // Embedded newlines make multi-line notes, and the inch marks are escaped quotes
                // inside the C# string.
                addText("DESPLANTE\n4 var. de 1/2\"\nEst. 1/4\" @ 0.20m", 1.9, 1.35, 0.975, 1.2);
                addText("DADO\n4 var. de 3/8\"\nEst. 1/4\" @ 0.20m", 1.9, 0.85, 1.025, 0.65);
                addText("ZAPATA", 2.0, 0.20, 1.2, 0.18);
            }
            else
            {
                // Zapata en Zanja de Excavación (Tierra)
                // 1. Marco de la zanja
                addLine(-1.7, 1.8, -1.2, 1.8, "Wide"); addLine(1.2, 1.8, 1.7, 1.8, "Wide");
                // Trench walls stand at x ±1.2 from y 0 up to 1.8, with ground lines reaching
                // outward to ±1.7 at the top.
                addLine(-1.2, 1.8, -1.2, 0.0, "Wide"); addLine(1.2, 1.8, 1.2, 0.0, "Wide");
                // The trench bottom lies 0.1 m below the floor line at y 0.
                addLine(-1.2, -0.1, 1.2, -0.1, "Wide");
                // Hachura de tierra
                for (double yy = 0.1; yy <= 1.8; yy += 0.15) {
                    addLine(-1.2, yy, -1.28, yy + 0.08, "Thin"); addLine(1.2, yy, 1.28, yy + 0.08, "Thin");
                }
                for (double xx = -1.2; xx <= 1.1; xx += 0.15) {
                    // Bottom ticks start at x -1.2 in 0.15 steps, each slanting 0.08 right and
                    // down below the trench floor.
                    addLine(xx, -0.1, xx + 0.08, -0.18, "Thin");
                }
                // 2. Losa de piso
                addLine(-1.2, 0.0, 1.2, 0.0, "Medium");
                // The slab is the strip between y 0 and -0.1 across the full trench width.
                addLine(-1.2, 0.0, -1.2, -0.1, "Thin"); addLine(1.2, 0.0, 1.2, -0.1, "Thin");
                // 3. Zapata
                addLine(-0.9, 0.0, 0.9, 0.0, "Wide"); addLine(-0.9, 0.0, -0.9, 0.18, "Wide");
                // The footing is 1.8 m wide (x ±0.9), straight-sided to 0.18, then tapering to the
                // 0.5 m column width at y 0.55; the Hidden line marks its top at 0.18.
                addLine(0.9, 0.0, 0.9, 0.18, "Wide"); addLine(-0.9, 0.18, -0.25, 0.55, "Wide");
                addLine(0.9, 0.18, 0.25, 0.55, "Wide"); addLine(-0.9, 0.18, 0.9, 0.18, "Hidden");
                // 4. Castillo y plomada
                addLine(-0.25, 0.55, -0.25, 1.8, "Wide"); addLine(0.25, 0.55, 0.25, 1.8, "Wide");
                // The zigzag above 1.8 is the break at the top of the column, and the Center line
                // at x 0 is the axis labelled "Eje", extending past both ends.
                addLine(-0.25, 1.8, -0.08, 1.9, "Wide"); addLine(-0.08, 1.9, 0.08, 1.7, "Wide"); addLine(0.08, 1.7, 0.25, 1.8, "Wide");
                addLine(0.0, 0.2, 0.0, 2.1, "Center");
                // 5. Cambio de sección y dado
                addLine(-0.18, 1.8, -0.18, 0.06, "Wide"); addLine(-0.18, 0.06, -0.55, 0.06, "Wide");
                // Column bars at x ±0.18 drop to 0.06 and turn outward to ±0.55.
                addLine(0.18, 1.8, 0.18, 0.06, "Wide"); addLine(0.18, 0.06, 0.55, 0.06, "Wide");
                // 6. Estribos
                for (double yy = 0.7; yy <= 1.7; yy += 0.25) addLine(-0.2, yy, 0.2, yy, "Medium");
                // 7. Dado
                addLine(-0.8, 0.05, 0.8, 0.05, "Wide"); addLine(-0.8, 0.05, -0.8, 0.14, "Wide"); addLine(0.8, 0.05, 0.8, 0.14, "Wide");
                // Two 0.04 m squares near x ±0.6, between y 0 and 0.04, sit under the bottom bar
                // drawn at 0.05, and the "galletas" note points at the left one.
                addLine(-0.62, 0.0, -0.58, 0.0, "Wide"); addLine(-0.62, 0.0, -0.62, 0.04, "Wide");
                addLine(-0.58, 0.0, -0.58, 0.04, "Wide"); addLine(-0.62, 0.04, -0.58, 0.04, "Wide");
                addLine(0.58, 0.0, 0.62, 0.0, "Wide"); addLine(0.58, 0.0, 0.58, 0.04, "Wide");
                addLine(0.62, 0.0, 0.62, 0.04, "Wide"); addLine(0.58, 0.04, 0.62, 0.04, "Wide");

                // Anotaciones y flechas directrices
                addText("Eje", -0.04, 2.18, null, null);
                // Each target is a point on a drawn feature, for example "plomada" points at
                // (-0.25, 0.85) on the left column face.
                addText("estribos de la\ncolumna", -0.95, 1.65, -0.2, 1.45);
                addText("plomada", -0.75, 1.05, -0.25, 0.85);
                addText("armadura\ntransversal", -0.95, 0.75, -0.65, 0.20);
                addText("armadura\ncolumna", 0.7, 1.25, 0.18, 1.20);
                addText("armadura\nlongitudinal", 1.3, 0.75, 0.75, 0.06);
                addText("galletas\ndistanciadoras", -1.55, -0.25, -0.6, 0.02);
                addText("capa pobre de hormigón\nen fondo de zanja", 0.55, -0.3, 0.2, -0.05);
            }

            // Attached only here, after whichever branch ran has filled them.
            payload["lines"] = linesArr;
            payload["texts"] = textsArr;

            // Enqueue Drafting View creation / writing on Revit's main thread
            var tcs = new System.Threading.Tasks.TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                // Unlike the image calls, this sync method takes only the document, still read
                // from the app at run time.
                string res = McpHttpServer.ExecuteCreate2dDetailSync(doc, payload);
                tcs.SetResult(res);
            });
            _externalEvent.Raise();

            _ = tcs.Task.ContinueWith(t =>
            {
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // The counts shown are linesCreated and textsCreated from the reply, not
                        // the sizes of linesArr or textsArr.
                        dynamic r = JsonConvert.DeserializeObject(t.Result);
                        if ((string)r.status == "success")
                        {
                            AppendLog($"[{DateTime.Now:HH:mm:ss}] ✅ Detalle ejecutivo creado: {r.viewName} ({r.linesCreated} líneas con jerarquía, {r.textsCreated} textos)");
                            MessageBox.Show(
                                $"🏛️ ¡DETALLE EJECUTIVO CREADO EN REVIT!\n\n" +
                                $"📋 Vista       : {r.viewName}\n" +
                                $"📂 Navegador   : Vistas de diseño (Detalle) → {r.viewName}\n" +
                                $"✏️  Líneas CAD  : {r.linesCreated} líneas con estilos (Acero grueso, Concreto, Eje)\n" +
                                $"📝 Textos      : {r.textsCreated} notas técnicas con flechas directrices\n\n" +
                                $"💡 CONSEJO DE CALIDAD PROFESIONAL:\n" +
                                $"Presiona la tecla 'TL' en tu teclado dentro de Revit para activar los grosores reales de pluma (Lineweights).",
                                "MCP — Detalle Ejecutivo Creado ✅", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            AppendLog($"[{DateTime.Now:HH:mm:ss}] ❌ {r.message}");
                            MessageBox.Show($"Error:\n\n{r.message}", "MCP - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex2)
                    {
                        AppendLog($"[{DateTime.Now:HH:mm:ss}] ❌ {ex2.Message}");
                    }
                });
            });
        }

        /// <summary>
        /// Reads the first selected element's ID on Revit's side, writes it into the ID box and
        /// then runs the inspection.
        /// </summary>
        private void BtnReadSelection_Click(object sender, RoutedEventArgs e)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue(app =>
            {
                var uiDoc = app.ActiveUIDocument;
                var selIds = uiDoc?.Selection?.GetElementIds();
                // An empty selection or a missing document completes the task with an empty
                // string, which the continuation treats as nothing selected.
                if (selIds == null || selIds.Count == 0)
                {
                    tcs.SetResult("");
                    return;
                }
                // Only the first ID the selection yields is used when several elements are
                // selected.
                var firstId = System.Linq.Enumerable.FirstOrDefault(selIds);
                // ElementId.Value is the 64-bit integer ID that BtnInspectElement_Click later
                // parses with long.TryParse.
                tcs.SetResult(firstId?.Value.ToString() ?? "");
            });
            _externalEvent.Raise();

            tcs.Task.ContinueWith(t =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (!string.IsNullOrEmpty(t.Result))
                    {
                        TxtElementId.Text = t.Result;
                        AppendLog($"[{DateTime.Now:HH:mm:ss}] 📌 Elemento seleccionado leído: ID {t.Result}");
                        // Called with null sender and args, which the inspect handler never reads;
                        // it re-parses TxtElementId, so the text has to be set just before this
                        // call.
                        BtnInspectElement_Click(null, null);
                    }
                    else
                    {
                        TxtElementInfo.Text = "⚠️  No hay elementos seleccionados en Revit.";
                    }
                });
            });
        }
        #endregion

        #region Modificadores Directos de Elementos

        /// <summary>
        /// Looks up one element by the ID in the text box through the get_element_info tool and
        /// writes a two-line summary into the info box.
        /// </summary>
        private void BtnInspectElement_Click(object sender, RoutedEventArgs e)
        {
            // Blank or non-numeric text stops here with a hint; any integer, including 0, is
            // passed on.
            if (!long.TryParse(TxtElementId.Text?.Trim(), out long elId))
            {
                TxtElementInfo.Text = "⚠️  Escribe un Element ID válido.";
                return;
            }

            var args = new JObject { ["elementId"] = elId };
            AppendLog($"[{DateTime.Now:HH:mm:ss}] 🔍 Inspeccionando elemento ID {elId}...");

            // Task.Run moves the await off the UI thread, so no UI context is captured and results
            // must go back through Dispatcher.Invoke, unlike in ExecuteToolFromUi.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                string result = await McpHttpServer.ExecuteMcpToolDirectAsync("get_element_info", args, _requestHandler, _externalEvent);
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Parse failures and non-success replies both end in the info box rather
                        // than in a message box.
                        dynamic r = JsonConvert.DeserializeObject(result);
                        if ((string)r.status == "success")
                        {
                            TxtElementInfo.Text =
                                $"✅ {r.name}  [{r.category}]  —  {r.type}\n" +
                                $"📍 {r.location}";
                            AppendLog($"[{DateTime.Now:HH:mm:ss}] ✅ {r.name} [{r.category}] — {r.location}");
                        }
                        else
                        {
                            TxtElementInfo.Text = $"❌ {r.message}";
                        }
                    }
                    catch (Exception ex2)
                    {
                        TxtElementInfo.Text = $"Error: {ex2.Message}";
                    }
                });
            });
        }

        /// <summary>
        /// Unpins either the element in the ID box or, when that is not a positive number,
        /// everything selected, inside one transaction queued to Revit.
        /// </summary>
        private void BtnUnpinElement_Click(object sender, RoutedEventArgs e)
        {
            string idText = TxtElementId.Text?.Trim();
            long elId = 0;
            // The parse result is ignored: unreadable text leaves elId at 0 and the selection is
            // used, so "abc" unpins the selection.
            long.TryParse(idText, out elId);

            AppendLog($"[{DateTime.Now:HH:mm:ss}] 📌 Desanclando{(elId > 0 ? $" ID {elId}" : " elementos seleccionados")}...");

            // Replies are "status|message" strings rather than JSON; the continuation splits on
            // "|", so a message containing that character is cut at it.
            var tcs = new System.Threading.Tasks.TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                // With no document no transaction can be opened, so an error reply goes back
                // before any element work.
                if (doc == null) { tcs.SetResult("error|No hay documento activo."); return; }

                var list = new List<ElementId>();
                if (elId > 0)
                {
                    // The typed ID is used as is; a number with no element behind it makes
                    // GetElement return null, and that entry is not counted.
                    list.Add(new ElementId(elId));
                }
                else
                {
                    var selIds = app.ActiveUIDocument?.Selection?.GetElementIds();
                    if (selIds != null)
                        foreach (var id in selIds) list.Add(id);
                }

                // An empty list ends with an error reply and opens no transaction.
                if (list.Count == 0) { tcs.SetResult("error|Sin elementos."); return; }

                int count = 0;
                // One transaction wraps every element, so the whole unpin is a single undo step in
                // Revit.
                using (var tx = new Transaction(doc, "MCP - Desanclar"))
                {
                    tx.Start();
                    foreach (var id in list)
                    {
                        try
                        {
                            var el = doc.GetElement(id);
                            // An exception on one element is swallowed and that element is left
                            // out of the count while the loop goes on.
                            if (el != null && el.Pinned) { el.Pinned = false; count++; }
                            else if (el != null) { count++; } // ya no anclado, contar igual
                        }
                        catch { }
                    }
                    // Commit runs even when every element threw, leaving a transaction with no
                    // changes.
                    tx.Commit();
                }
                tcs.SetResult($"ok|{count} elemento(s) desanclado(s). Ahora puedes moverlos, redimensionarlos y eliminarlos con las herramientas de Revit.");
            });
            _externalEvent.Raise();

            _ = tcs.Task.ContinueWith(t =>
            {
                Dispatcher.Invoke(() =>
                {
                    var parts = t.Result.Split('|');
                    // Any first part other than "ok" is shown as a warning with the message part.
                    if (parts[0] == "ok")
                    {
                        AppendLog($"[{DateTime.Now:HH:mm:ss}] ✅ {parts[1]}");
                        MessageBox.Show(parts[1], "MCP - Desanclado ✅", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        AppendLog($"[{DateTime.Now:HH:mm:ss}] ❌ {parts[1]}");
                        MessageBox.Show(parts[1], "MCP - Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                });
            });
        }

        private void BtnMoveElement_Click(object sender, RoutedEventArgs e)
        {
            // Empty or unparsable fields become 0, so a blank dz moves only in plan; these parses
            // use the current culture, unlike the image width prompts.
            long.TryParse(TxtElementId.Text?.Trim(), out long elId);
            double.TryParse(TxtDx.Text, out double dx);
            double.TryParse(TxtDy.Text, out double dy);
            double.TryParse(TxtDz.Text, out double dz);

            var args = new JObject { ["dx"] = dx, ["dy"] = dy, ["dz"] = dz };
            // elementId is sent only for a positive ID; otherwise it is left out and the log
            // reports the move as acting on the selection.
            if (elId > 0) args["elementId"] = elId;

            AppendLog($"[{DateTime.Now:HH:mm:ss}] 📍 Moviendo{(elId > 0 ? $" ID {elId}" : " selección")} dx:{dx} dy:{dy} dz:{dz} mm...");
            // dx, dy and dz are sent as typed, and the log labels them as mm.
            ExecuteToolFromUi("move_elements", args);
        }

        private void BtnRotateElement_Click(object sender, RoutedEventArgs e)
        {
            long.TryParse(TxtElementId.Text?.Trim(), out long elId);
            double.TryParse(TxtAngle.Text, out double angle);
            double.TryParse(TxtPivotX.Text, out double px);
            double.TryParse(TxtPivotY.Text, out double py);
            double.TryParse(TxtPivotZ.Text, out double pz);

            // Unparsable boxes are sent as 0, so a blank pivot goes out as (0, 0, 0) and a blank
            // angle as 0 degrees.
            var args = new JObject { ["angleDeg"] = angle, ["pivotX"] = px, ["pivotY"] = py, ["pivotZ"] = pz };
            if (elId > 0) args["elementId"] = elId;

            AppendLog($"[{DateTime.Now:HH:mm:ss}] 🔄 Rotando{(elId > 0 ? $" ID {elId}" : " selección")} {angle}°...");
            ExecuteToolFromUi("rotate_elements", args);
        }

        private void BtnSetParam_Click(object sender, RoutedEventArgs e)
        {
            // Zero and unparsable text are refused; unlike move and rotate, this handler has no
            // selection fallback.
            if (!long.TryParse(TxtElementId.Text?.Trim(), out long elId) || elId == 0)
            {
                MessageBox.Show("Escribe un Element ID válido.", "MCP", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string pName  = TxtParamName.Text?.Trim();
            // The value may be empty or null and is sent as is; only the name is required.
            string pValue = TxtParamValue.Text?.Trim();

            if (string.IsNullOrWhiteSpace(pName))
            {
                MessageBox.Show("Escribe el nombre del parámetro.", "MCP", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var args = new JObject { ["elementId"] = elId, ["parameterName"] = pName, ["value"] = pValue };
            AppendLog($"[{DateTime.Now:HH:mm:ss}] 📝 Aplicando parámetro '{pName}' = '{pValue}' en ID {elId}...");
            ExecuteToolFromUi("set_parameter", args);
        }

        private void BtnDeleteElement_Click(object sender, RoutedEventArgs e)
        {
            string idText = TxtElementId.Text?.Trim();
            long elId = 0;
            // Text that is not a positive ID is refused, so the selection is used only when the
            // box is empty.
            if (!string.IsNullOrEmpty(idText) && (!long.TryParse(idText, out elId) || elId <= 0))
            {
                MessageBox.Show("Escribe un Element ID válido.", "MCP", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // target only feeds the confirmation and log text; elId decides what is actually sent.
            string target = string.IsNullOrEmpty(idText) ? "los elementos seleccionados en Revit" : "el elemento ID " + idText;

            // The confirmation comes before any log line or tool call, so answering No leaves no
            // trace.
            if (MessageBox.Show($"¿Seguro que deseas eliminar {target}?\n\nEsta acción modifica el modelo.", "MCP - Eliminar", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // With an empty box no elementId is added, and the log describes the call as acting on
            // the selection.
            var args = new JObject();
            if (elId > 0)
                args["elementId"] = elId;

            AppendLog($"[{DateTime.Now:HH:mm:ss}] 🗑️ Eliminando {target}...");
            ExecuteToolFromUi("delete_elements", args);
        }
        /// <summary>
        /// Muestra un diálogo de entrada de texto simple en WPF sin dependencias extra.
        /// </summary>
        private string ShowInputDialog(string prompt, string defaultValue = "")
        {
            // Owner keeps the prompt above this panel; Result is read only when ShowDialog returns
            // true, so cancelling or closing yields null.
            var dlg = new McpInputDialog(prompt, defaultValue) { Owner = this };
            return dlg.ShowDialog() == true ? dlg.Result : null;
        }

        #endregion

        #region Controles Globales y Logs

        private void BtnClearLogs_Click(object sender, RoutedEventArgs e)
        {
            // Clearing and then appending leaves one restart line as the new first entry.
            TxtLogs.Clear();
            AppendLog($"[{DateTime.Now:HH:mm:ss}] Consola reiniciada.");
        }

        private void BtnCopyLogs_Click(object sender, RoutedEventArgs e)
        {
            // Copies the whole log text as it stands.
            Clipboard.SetText(TxtLogs.Text);
            MessageBox.Show("Logs copiados al portapapeles.", "MCP - Caldalia", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnCopyMcpConfig_Click(object sender, RoutedEventArgs e)
        {
            // Copies whatever TxtMcpConfigJson currently holds.
            Clipboard.SetText(TxtMcpConfigJson.Text);
            MessageBox.Show("Configuración JSON copiada al portapapeles.\nPégala en tu archivo de configuración de Antigravity o Claude Desktop.", "MCP - Caldalia", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Sends a JSON-RPC tools/list request to the local MCP endpoint as a round-trip check; as
        /// an async void click handler it resumes on the UI thread after each await.
        /// </summary>
        private async void BtnTestMcpEndpoint_Click(object sender, RoutedEventArgs e)
        {
            AppendLog($"[{DateTime.Now:HH:mm:ss}] 📡 Probando llamada JSON-RPC POST a /mcp (tools/list)...");
            try
            {
                // A new HttpClient is made for each click and disposed when the handler ends.
                using var client = new HttpClient();
                var content = new StringContent("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}", Encoding.UTF8, "application/json");
                // PostAsync does not throw on HTTP error statuses, so a 404 or 500 body is logged
                // as a reply just like a success.
                var response = await client.PostAsync("http://localhost:8081/mcp", content);
                string res = await response.Content.ReadAsStringAsync();
                // At most 300 characters are logged and "..." is appended even when the reply is
                // shorter, so a 120-character reply shows all 120 followed by "...".
                AppendLog($"[{DateTime.Now:HH:mm:ss}] ✅ Respuesta recibida de /mcp:\n{res.Substring(0, Math.Min(300, res.Length))}...");
            }
            catch (Exception ex)
            {
                // Refused connections, timeouts and other failures land here as a log line only.
                AppendLog($"[{DateTime.Now:HH:mm:ss}] ❌ Error en prueba /mcp: {ex.Message}");
            }
        }

        private void BtnOpenCopilot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute is required for a URL to open in the default browser on .NET
                // Core and later, where it defaults to false.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://localhost:5173") { UseShellExecute = true });
            }
            catch
            {
                // The second address is tried only when starting the first one threw; a local
                // server that is down does not throw here, because the browser still opens.
                try
                {
                    // Fallback a URL de producción
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://copilot-web.example") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // The user is told only when both launches fail.
                    MessageBox.Show("No se pudo abrir el navegador: " + ex.Message);
                }
            }
        }
        #endregion
    }
}
