/*
 * Registers the add-in with Revit and wires its parts together. One request handler, and the
 * external event that raises it, are created first and shared with the HTTP server, so incoming
 * requests run on Revit's thread instead of the listener's. Document and view events are then
 * forwarded to the change tracker and the incident monitor, each inside its own try/catch so a
 * listener failure never reaches Revit. The startup steps that can fail (server, monitor UI,
 * ribbon) are isolated so one failure doesn't stop the rest. Shutdown stops the monitor before the
 * server.
 */
using System;
using System.Reflection;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitMcpAddin.Belnelin;

namespace RevitMcpAddin
{
    /// <summary>
    /// Aplicación externa que Revit carga desde RevitMcpAddin.addin: crea el manejador y el evento
    /// externo, arranca el servidor MCP/REST, el monitor de Belnelin, los eventos del documento y
    /// la cinta de opciones.
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// Static so other code can reach the same handler and event. Both are set once in
        /// OnStartup and kept for the session.
        /// </summary>
        public static McpRequestHandler CurrentRequestHandler { get; private set; }
        public static ExternalEvent CurrentExternalEvent { get; private set; }

        /// <summary>
        /// Null when the server failed to start; OnShutdown uses ?. so stopping is skipped then.
        /// </summary>
        private McpHttpServer _server;
        // Último documento activado: ViewActivated solo avisa al monitor cuando cambia de documento.
        private Document _activeDoc;

        public Result OnStartup(UIControlledApplication application)
        {
            CurrentRequestHandler = new McpRequestHandler();
            // The handler must exist before ExternalEvent.Create, which ties the event to it. The
            // server gets both so it can raise the event rather than touch the model from its own
            // thread.
            CurrentExternalEvent = ExternalEvent.Create(CurrentRequestHandler);

            try
            {
                _server = new McpHttpServer(McpHttpServer.ServerUrl, CurrentRequestHandler, CurrentExternalEvent);
                _server.Start();
            }
            catch (Exception ex)
            {
                // Clearing the field keeps shutdown from stopping a half-built server. Revit
                // startup still succeeds, and the failure is only reported through NotifyActivity.
                _server = null;
                McpHttpServer.NotifyActivity("App", "No se pudo iniciar el servidor MCP: " + ex.Message, true);
            }

            var ctrl = application.ControlledApplication;
            // Subscriptions are made even when the server failed, so tracking and monitoring still
            // work without it.
            ctrl.DocumentOpened += OnDocumentOpened;
            ctrl.DocumentClosing += OnDocumentClosing;
            ctrl.DocumentChanged += OnDocumentChanged;
            ctrl.DocumentSaved += OnDocumentSaved;
            ctrl.DocumentSynchronizedWithCentral += OnDocumentSynchronized;
            application.ViewActivated += OnViewActivated;

            // Pasos que tocan WPF: cada uno en su propio método, para que su falta no detenga el resto.
            try { StartIncidentMonitor(); }
            catch (Exception ex)
            {
                // Sin WPF el monitor arranca solo su bucle de sondeo, sin ventanas.
                McpHttpServer.NotifyActivity("App", "Monitor Belnelin sin interfaz: " + ex.Message);
                // Errors from the fallback are swallowed too, so the add-in still loads with
                // neither UI nor polling loop.
                try { BelnelinIncidentMonitorService.Instance.StartBackgroundLoop(); } catch { }
            }
            try { CreateRibbon(application); }
            catch (Exception ex) { McpHttpServer.NotifyActivity("App", "Cinta de opciones no creada: " + ex.Message, true); }

            // Always reports success, whatever failed above, so Revit keeps the add-in loaded.
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // The monitor is stopped first, then the server, each in its own try so a failure in
            // one doesn't skip the other.
            try { BelnelinIncidentMonitorService.Instance.Stop(); } catch { }
            try { _server?.Stop(); } catch { }
            return Result.Succeeded;
        }

        // El monitor usa el Dispatcher del hilo de interfaz de Revit para abrir sus ventanas.
        private static void StartIncidentMonitor()
        {
            // Dispatcher.CurrentDispatcher belongs to the calling thread, so this must be called
            // from OnStartup on Revit's UI thread. On any other thread it would create a new
            // dispatcher for that thread.
            BelnelinIncidentMonitorService.Instance.Start(Dispatcher.CurrentDispatcher);
        }

        private static void CreateRibbon(UIControlledApplication application)
        {
            const string tab = "MCP Revit";
            string asm = Assembly.GetExecutingAssembly().Location;
            // Any exception from here on, such as one from creating the tab, is caught by
            // OnStartup and only reported.
            application.CreateRibbonTab(tab);
            RibbonPanel panel = application.CreateRibbonPanel(tab, "Servidor MCP");
            // Buttons name their command classes by full type name within this assembly's path.
            // Renaming those classes breaks the buttons without a compile error.
            panel.AddItem(new PushButtonData("McpControlPanel", "Panel de\nControl MCP", asm, "RevitMcpAddin.Commands.ShowControlPanelCommand")
            {
                ToolTip = "Abre el panel de control del servidor MCP (actividad, herramientas y registro)."
            });
            panel.AddItem(new PushButtonData("BelnelinIncidents", "Incidencias\nBelnelin", asm, "RevitMcpAddin.Commands.ShowIncidentMonitorCommand")
            {
                ToolTip = "Abre el monitor de incidencias de Belnelin del proyecto activo."
            });
        }

        private void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            try
            {
                // Recorded before notifying so the ViewActivated that follows for this document is
                // not reported again as a switch.
                _activeDoc = e.Document;
                ModelChangeTracker.OnDocumentOpened(e.Document);
                // The second argument is true only here, marking a freshly opened document rather
                // than a switch back to one.
                BelnelinIncidentMonitorService.Instance.NotifyDocumentActivated(e.Document, true);
            }
            catch { }
        }

        private void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            try
            {
                // Every view switch raises this event. The reference check lets through only a
                // change of document, so the monitor isn't notified for views within the same
                // document.
                if (e.Document == null || ReferenceEquals(e.Document, _activeDoc)) return;
                _activeDoc = e.Document;
                BelnelinIncidentMonitorService.Instance.NotifyDocumentActivated(e.Document, false);
            }
            catch { }
        }

        private void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            try
            {
                // Cleared so that returning to a document later counts as a new activation.
                if (ReferenceEquals(e.Document, _activeDoc)) _activeDoc = null;
                BelnelinIncidentMonitorService.Instance.NotifyDocumentClosing(e.Document);
            }
            catch { }
        }

        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            try { ModelChangeTracker.OnDocumentChanged(e); } catch { }
        }

        private void OnDocumentSaved(object sender, DocumentSavedEventArgs e)
        {
            try { BelnelinIncidentMonitorService.Instance.NotifyDocumentSaved(e.Document); } catch { }
        }

        private void OnDocumentSynchronized(object sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            // Synchronizing with central is treated exactly like a save: both call
            // NotifyDocumentSaved.
            try { BelnelinIncidentMonitorService.Instance.NotifyDocumentSaved(e.Document); } catch { }
        }
    }
}
