using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitMcpAddin.Tests
{
    [CollectionDefinition("Addin")]
    public class AddinCollection : ICollectionFixture<AddinFixture> { }

    /// <summary>
    /// Arranca el add-in como lo hace Revit: un hilo "de Revit" abre stubs/sample-model.json con el
    /// sustituto, llama a App.OnStartup, activa el documento y ejecuta los eventos externos
    /// pendientes (ExternalEvent.RunPending) hasta el final. Las pruebas llaman al servidor por HTTP.
    /// </summary>
    public class AddinFixture : IDisposable
    {
        public UIApplication UiApp { get; private set; }
        public Document Doc { get; private set; }

        // Nombre propio de cada prueba (el modelo es compartido) y elementos de una clase.
        public static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 8);
        public T[] All<T>() where T : Element => new FilteredElementCollector(Doc).OfClass(typeof(T)).Cast<T>().ToArray();
        public string BaseUrl { get; private set; }

        private readonly App _app = new App();
        private UIControlledApplication _uiCtrl;
        private readonly Thread _revitThread;
        private volatile bool _stop;
        private int _rpcId;
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };

        public AddinFixture()
        {
            // Copia del modelo en una carpeta temporal (Document.Save no toca el de stubs/), con el
            // nombre de un modelo del catálogo de Belnelin, como el título de la muestra.
            string tempDir = Path.Combine(Path.GetTempPath(), "revitmcp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            string model = Path.Combine(tempDir, "DT_MN_MOD_ENERG_M_R01.json");
            File.Copy(FindSampleModel(), model);

            // Un puerto libre: 8081-8085 pueden estar ocupados por un RevitHost en marcha.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            McpHttpServer.ServerUrl = $"http://localhost:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();

            Exception startError = null;
            var ready = new ManualResetEventSlim();
            _revitThread = new Thread(() =>
            {
                try
                {
                    UiApp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
                    _uiCtrl = new UIControlledApplication(UiApp);
                    _app.OnStartup(_uiCtrl);
                    Doc = UiApp.OpenAndActivateDocument(model).Document;
                }
                catch (Exception ex) { startError = ex; }
                ready.Set();
                while (!_stop)
                {
                    try { ExternalEvent.RunPending(UiApp, 50); } catch { }
                }
            }) { IsBackground = true, Name = "Revit" };
            _revitThread.Start();
            ready.Wait();
            if (startError != null) throw new InvalidOperationException("No arrancó el add-in: " + startError.Message, startError);

            BaseUrl = McpHttpServer.ServerUrl;
            // Espera a que el servidor conteste (cualquier código HTTP vale).
            var until = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try { Send("GET", "/mcp/tools", null).GetAwaiter().GetResult(); break; }
                catch when (DateTime.UtcNow < until) { Thread.Sleep(200); }
            }
        }

        public async Task<(int Status, string Body)> Send(string method, string path, string body)
        {
            var req = new HttpRequestMessage(new HttpMethod(method), BaseUrl.TrimEnd('/') + "/" + path.TrimStart('/'));
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync());
        }

        public async Task<JToken> Get(string pathAndQuery)
        {
            var (_, body) = await Send("GET", pathAndQuery, null);
            return JToken.Parse(body);
        }

        public async Task<JToken> Post(string path, object body)
        {
            var (_, text) = await Send("POST", path, JsonConvert.SerializeObject(body));
            return JToken.Parse(text);
        }

        /// <summary>tools/call por POST /mcp; devuelve el texto de la herramienta como JSON, con "isError".</summary>
        public async Task<JObject> CallTool(string name, object args)
        {
            var rpc = new { jsonrpc = "2.0", id = Interlocked.Increment(ref _rpcId), method = "tools/call", @params = new { name, arguments = args ?? new { } } };
            var answer = (JObject)await Post("/mcp", rpc);
            var result = answer["result"] ?? throw new InvalidOperationException("Respuesta sin result: " + answer);
            string text = result["content"]?[0]?["text"]?.ToString() ?? "";
            JObject parsed;
            try { parsed = JToken.Parse(text) as JObject ?? new JObject { ["text"] = text }; }
            catch (JsonReaderException) { parsed = new JObject { ["text"] = text }; }
            parsed["isError"] = result["isError"];
            return parsed;
        }

        /// <summary>Ejecuta una acción en el hilo de Revit por la cola del add-in y espera su fin.</summary>
        public Task RunOnRevitThread(Action<UIApplication> action)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            App.CurrentRequestHandler.TaskQueue.Enqueue(app =>
            {
                try { action(app); tcs.SetResult(true); } catch (Exception ex) { tcs.SetException(ex); }
            });
            App.CurrentExternalEvent.Raise();
            return tcs.Task;
        }

        private static string FindSampleModel()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "stubs", "sample-model.json");
                if (File.Exists(candidate)) return candidate;
            }
            throw new FileNotFoundException("No se encontró stubs/sample-model.json subiendo desde " + AppContext.BaseDirectory);
        }

        public void Dispose()
        {
            try { RunOnRevitThread(app => _app.OnShutdown(_uiCtrl)).Wait(TimeSpan.FromSeconds(10)); } catch { }
            _stop = true;
            _revitThread.Join(TimeSpan.FromSeconds(5));
            _http.Dispose();
        }
    }
}
