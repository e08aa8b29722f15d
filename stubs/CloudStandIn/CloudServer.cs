// Stand-in del portal Belnelin, de la nube de documentos (al estilo Firestore REST) y del servidor
// local 127.0.0.1:8028, que no se pueden tener aquí. Atiende solo las peticiones que hace
// BelnelinCloudClient (src/Belnelin) y la página de acceso que llama al /tes_auth_callback del add-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    public sealed class CloudServer : IDisposable
    {
        private readonly string _catalogFile;
        private readonly object _lock = new object();
        // Documentos por ruta bajo ".../documents/" (ej. "cde_agents/TES_INCIDENCIAS").
        private readonly Dictionary<string, JObject> _docs = new Dictionary<string, JObject>(StringComparer.Ordinal);
        // Tokens emitidos por la página de acceso → usuario.
        private readonly Dictionary<string, (string Email, string Name)> _tokens = new Dictionary<string, (string, string)>();
        // Servidor local: presencia y change-feed en memoria.
        private readonly Dictionary<string, JObject> _presence = new Dictionary<string, JObject>();
        private readonly JArray _feedItems = new JArray();
        private readonly JObject _feedRevs = new JObject();
        private readonly HttpListener _cloud = new HttpListener();
        private readonly int _localPort;
        private HttpListener _local;
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public string BaseUrl { get; }
        public string FirestoreUrl => BaseUrl + "/v1/projects/stand-in/databases/(default)/documents/cde_agents";
        public bool LocalServerRunning { get; private set; }
        /// <summary>Peticiones que la nube de documentos atiende antes de responder 429 (-1: sin límite).</summary>
        public int DocumentQuota { get; set; } = -1;

        public CloudServer(string catalogFile, string documentsFile, int port = 0, int localPort = 8028)
        {
            _catalogFile = catalogFile;
            var seed = JObject.Parse(File.ReadAllText(documentsFile, Encoding.UTF8));
            foreach (var p in seed.Properties())
            {
                var fields = (JObject)p.Value["fields"]?.DeepClone() ?? new JObject();
                // En la semilla un stringValue puede ir como JSON legible: se guarda como texto.
                foreach (var f in fields.Properties())
                    if (f.Value["stringValue"] is JToken sv && sv.Type != JTokenType.String) f.Value["stringValue"] = sv.ToString(Formatting.None);
                _docs[p.Name] = NewDoc(p.Name, fields);
            }
            if (port == 0) { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            BaseUrl = "http://127.0.0.1:" + port;
            _cloud.Prefixes.Add(BaseUrl + "/");
            _localPort = localPort;
        }

        public void Start(bool withLocalServer = true)
        {
            _cloud.Start();
            _ = Task.Run(() => Loop(_cloud, HandleCloud));
            if (withLocalServer) StartLocalServer();
        }

        /// <summary>Arranca el servidor local (127.0.0.1:8028); false si el puerto está ocupado.</summary>
        public bool StartLocalServer()
        {
            lock (_lock)
            {
                if (LocalServerRunning) return true;
                _local = new HttpListener();
                _local.Prefixes.Add("http://127.0.0.1:" + _localPort + "/");
                try { _local.Start(); LocalServerRunning = true; }
                catch (HttpListenerException ex) { Console.Error.WriteLine("Servidor local no iniciado: " + ex.Message); return false; }
            }
            _ = Task.Run(() => Loop(_local, HandleLocal));
            return true;
        }

        public void Dispose()
        {
            try { _cloud.Close(); } catch { }
            try { if (LocalServerRunning) _local.Close(); } catch { }
        }

        private static async Task Loop(HttpListener listener, Func<HttpListenerContext, Task<(int, string, string)>> handler)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    int status; string body, type;
                    try { (status, body, type) = await handler(ctx); }
                    catch (Exception ex) { (status, body, type) = (500, Error(500, "INTERNAL", ex.Message), "application/json"); }
                    try
                    {
                        var bytes = Encoding.UTF8.GetBytes(body);
                        ctx.Response.StatusCode = status;
                        ctx.Response.ContentType = type + "; charset=utf-8";
                        ctx.Response.ContentLength64 = bytes.Length;
                        await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                    catch { }
                });
            }
        }

        private static string Error(int code, string status, string message) =>
            new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["status"] = status } }.ToString(Formatting.None);

        private static JObject NewDoc(string path, JObject fields)
        {
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
            return new JObject { ["name"] = "projects/stand-in/databases/(default)/documents/" + path, ["fields"] = fields, ["createTime"] = now, ["updateTime"] = now };
        }

        // ---------------- Portal (catálogo y acceso) + nube de documentos ----------------

        private async Task<(int, string, string)> HandleCloud(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            if (req.HttpMethod == "GET" && path == "/data/project_groups.json")
                return (200, File.ReadAllText(_catalogFile, Encoding.UTF8), "application/json");
            if (path == "/login")
                return req.HttpMethod == "POST" ? await SignIn(req) : (200, LoginPage(req.QueryString["callback"], req.QueryString["project"], ""), "text/html");

            int at = path.IndexOf("/documents/", StringComparison.Ordinal);
            if (at < 0) return (404, Error(404, "NOT_FOUND", "Ruta desconocida: " + path), "application/json");
            // Any path containing /documents/ reaches the same store, whatever project and
            // database come before it; Firestore keeps documents apart per
            // projects/{project}/databases/{database}.
            var docPath = path.Substring(at + "/documents/".Length).Trim('/');
            lock (_lock)
            {
                if (DocumentQuota == 0) return (429, Error(429, "RESOURCE_EXHAUSTED", "Quota exceeded."), "application/json");
                if (DocumentQuota > 0) DocumentQuota--;
            }
            if (req.HttpMethod == "GET") return GetDocument(docPath, req.QueryString.GetValues("mask.fieldPaths"));
            if (req.HttpMethod == "PATCH")
            {
                var body = JObject.Parse(await new StreamReader(req.InputStream, Encoding.UTF8).ReadToEndAsync());
                // On PATCH this stub reads only updateMask.fieldPaths, so it ignores
                // currentDocument.exists and mask.fieldPaths: it always creates or overwrites and
                // returns the whole document. Firestore enforces that precondition and trims the
                // response to the mask.
                return PatchDocument(docPath, body["fields"] as JObject ?? new JObject(), req.QueryString.GetValues("updateMask.fieldPaths"));
            }
            return (405, Error(405, "METHOD_NOT_ALLOWED", req.HttpMethod), "application/json");
        }

        private (int, string, string) GetDocument(string docPath, string[] mask)
        {
            lock (_lock)
            {
                // A GET on a collection path such as cde_agents gives 404 here because only whole
                // documents are stored; Firestore answers it with a list of that collection's
                // documents.
                if (!_docs.TryGetValue(docPath, out var doc))
                    return (404, Error(404, "NOT_FOUND", $"Document \"{docPath}\" not found."), "application/json");
                var copy = (JObject)doc.DeepClone();
                if (mask != null)
                {
                    var names = new HashSet<string>(mask.Select(FieldName));
                    copy["fields"] = new JObject(((JObject)doc["fields"]).Properties().Where(p => names.Contains(p.Name)).Select(p => new JProperty(p.Name, p.Value.DeepClone())));
                }
                return (200, copy.ToString(Formatting.None), "application/json");
            }
        }

        private (int, string, string) PatchDocument(string docPath, JObject fields, string[] mask)
        {
            lock (_lock)
            {
                if (!_docs.TryGetValue(docPath, out var doc)) _docs[docPath] = doc = NewDoc(docPath, new JObject());
                var stored = (JObject)doc["fields"];
                if (mask == null) stored.RemoveAll();
                // Con máscara solo cambian los campos nombrados; uno nombrado y ausente del cuerpo se borra.
                foreach (var name in mask?.Select(FieldName) ?? fields.Properties().Select(p => p.Name))
                {
                    if (fields[name] != null) stored[name] = fields[name].DeepClone();
                    else stored.Remove(name);
                }
                doc["updateTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
                return (200, doc.ToString(Formatting.None), "application/json");
            }
        }

        /// <summary>
        /// A field path only loses its backticks and is used as one top-level name, so an unquoted
        /// dotted path a.b names a field called a.b here. Firestore reads it as field b inside map
        /// a.
        /// </summary>
        private static string FieldName(string fieldPath) => fieldPath.Trim('`');

        private static string LoginPage(string callback, string project, string message)
        {
            string H(string s) => WebUtility.HtmlEncode(s ?? "");
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Belnelin · Acceso</title></head><body>" +
                   "<h1>Acceso a Belnelin</h1>" + (string.IsNullOrEmpty(project) ? "" : "<p>Proyecto: " + H(project) + "</p>") +
                   (string.IsNullOrEmpty(message) ? "" : "<p><b>" + H(message) + "</b></p>") +
                   "<form method=\"post\" action=\"/login\">" +
                   "<input type=\"hidden\" name=\"callback\" value=\"" + H(callback) + "\">" +
                   "<input type=\"hidden\" name=\"project\" value=\"" + H(project) + "\">" +
                   "<p><label>Correo <input name=\"email\" type=\"email\" required></label></p>" +
                   "<p><label>Nombre <input name=\"name\"></label></p>" +
                   "<p><button type=\"submit\">Iniciar sesión</button></p></form></body></html>";
        }

        /// <summary>
        /// Recibe el formulario, emite un token para el servidor local y envía correo, nombre, uid y
        /// token al /tes_auth_callback del add-in (solo a una dirección de esta máquina).
        /// </summary>
        private async Task<(int, string, string)> SignIn(HttpListenerRequest req)
        {
            var form = System.Web.HttpUtility.ParseQueryString(await new StreamReader(req.InputStream, Encoding.UTF8).ReadToEndAsync());
            var email = (form["email"] ?? "").Trim();
            var name = (form["name"] ?? "").Trim();
            var callback = form["callback"] ?? "";
            if (!Uri.TryCreate(callback, UriKind.Absolute, out var cb) || cb.Scheme != "http" || !(cb.IsLoopback || cb.Host == "localhost"))
                return (400, LoginPage(callback, form["project"], "Falta la dirección de retorno del add-in (http en esta máquina)."), "text/html");
            if (email.Length == 0 || !email.Contains('@'))
                return (400, LoginPage(callback, form["project"], "Escribe un correo válido."), "text/html");

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var uid = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant()))).Substring(0, 20).ToLowerInvariant();
            lock (_lock) _tokens[token] = (email.ToLowerInvariant(), name);
            var payload = new JObject { ["email"] = email, ["name"] = name, ["uid"] = uid, ["token"] = token };
            try
            {
                using var resp = await Http.PostAsync(callback, new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json"));
                var answer = await resp.Content.ReadAsStringAsync();
                string msg = answer;
                try { msg = JObject.Parse(answer)["message"]?.ToString() ?? answer; } catch { }
                return ((int)resp.StatusCode, "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body><h1>" +
                        (resp.IsSuccessStatusCode ? "Sesión iniciada" : "No se pudo iniciar sesión") + "</h1><p>" + WebUtility.HtmlEncode(msg) + "</p></body></html>", "text/html");
            }
            catch (Exception ex)
            {
                lock (_lock) _tokens.Remove(token);
                return (502, LoginPage(callback, form["project"], "El add-in no respondió en " + callback + ": " + ex.Message), "text/html");
            }
        }

        // ---------------- Servidor local 127.0.0.1:8028 ----------------

        private async Task<(int, string, string)> HandleLocal(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var auth = req.Headers["Authorization"] ?? "";
            (string Email, string Name) user;
            lock (_lock)
            {
                if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || !_tokens.TryGetValue(auth.Substring(7).Trim(), out user))
                    return (401, "{\"error\":\"Token ausente o no válido\"}", "application/json");
            }
            var path = req.Url.AbsolutePath;
            var body = req.HttpMethod == "POST" ? JObject.Parse(await new StreamReader(req.InputStream, Encoding.UTF8).ReadToEndAsync()) : null;
            lock (_lock)
            {
                if (req.HttpMethod == "POST" && (path == "/api/presence/heartbeat" || path == "/api/presence/leave"))
                {
                    var pid = body["projectId"]?.ToString() ?? "";
                    var origin = body["origin"]?.ToString() ?? "";
                    _presence[user.Email + "|" + pid + "|" + origin] = new JObject
                    {
                        ["email"] = user.Email, ["userName"] = user.Name, ["projectId"] = pid, ["origin"] = origin,
                        ["fileName"] = body["fileName"]?.ToString() ?? "",
                        ["status"] = path.EndsWith("heartbeat") ? "open" : "closed",
                        ["lastSeenMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    };
                    return (200, "{\"ok\":true}", "application/json");
                }
                if (path == "/api/change-feed" && req.HttpMethod == "GET")
                    return (200, new JObject { ["items"] = _feedItems, ["modelRevs"] = ModelRevs() }.ToString(Formatting.None), "application/json");
                if (path == "/api/change-feed" && req.HttpMethod == "POST")
                {
                    var pid = body["projectId"]?.ToString() ?? "";
                    if (pid.Length == 0) return (400, "{\"error\":\"Falta projectId\"}", "application/json");
                    var rev = (ModelRevs()[pid]?["rev"]?.Value<long>() ?? 0) + 1;
                    var now = DateTimeOffset.UtcNow;
                    var item = (JObject)body.DeepClone();
                    item["id"] = "chg_local_" + now.ToUnixTimeMilliseconds() + "_" + _feedItems.Count;
                    item["ts"] = now.ToUnixTimeMilliseconds();
                    item["modelRev"] = rev;
                    item["userName"] = user.Name;
                    item["email"] = user.Email;
                    _feedItems.Insert(0, item);
                    _feedRevs[pid] = new JObject
                    {
                        ["rev"] = rev, ["phase"] = body["phase"]?.ToString() ?? "ready", ["summary"] = body["summary"]?.ToString() ?? "",
                        ["author"] = user.Name, ["email"] = user.Email, ["updatedAt"] = now.UtcDateTime.ToString("o"),
                    };
                    return (200, new JObject { ["ok"] = true, ["rev"] = rev }.ToString(Formatting.None), "application/json");
                }
                if (path == "/api/incidents/all" && req.HttpMethod == "GET")
                    return (200, new JObject { ["items"] = AllIncidents() }.ToString(Formatting.None), "application/json");
            }
            return (404, "{\"error\":\"Ruta desconocida\"}", "application/json");
        }

        /// <summary>
        /// Revisión de cada modelo según el servidor local: la suya o la de TES_CHANGE_FEED en la nube,
        /// la mayor, para que ambos caminos numeren igual.
        /// </summary>
        private JObject ModelRevs()
        {
            var revs = new JObject();
            var doc = _docs.FirstOrDefault(d => d.Key.EndsWith("/TES_CHANGE_FEED", StringComparison.Ordinal)).Value;
            try { revs = JObject.Parse(doc?["fields"]?["modelRevsJson"]?["stringValue"]?.ToString() ?? "{}"); } catch { }
            foreach (var p in _feedRevs.Properties())
                if ((p.Value["rev"]?.Value<long>() ?? 0) >= (revs[p.Name]?["rev"]?.Value<long>() ?? 0)) revs[p.Name] = p.Value.DeepClone();
            return revs;
        }

        /// <summary>Las incidencias del servidor local son las de TES_INCIDENCIAS (campos p_*).</summary>
        private JArray AllIncidents()
        {
            var all = new JArray();
            var doc = _docs.FirstOrDefault(d => d.Key.EndsWith("/TES_INCIDENCIAS", StringComparison.Ordinal)).Value;
            foreach (var p in (doc?["fields"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                if (!p.Name.StartsWith("p_", StringComparison.Ordinal)) continue;
                try { foreach (var it in JArray.Parse(p.Value["stringValue"]?.ToString() ?? "[]")) all.Add(it); } catch { }
            }
            return all;
        }

        /// <summary>Presencia registrada en el servidor local (usuario|proyecto|origen → estado).</summary>
        public JObject LocalPresence(string email, string projectId)
        {
            lock (_lock) return _presence.TryGetValue(email.ToLowerInvariant() + "|" + projectId + "|escritorio", out var p) ? (JObject)p.DeepClone() : null;
        }
    }
}
