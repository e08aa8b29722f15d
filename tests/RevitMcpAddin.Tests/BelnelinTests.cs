using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using CloudStandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMcpAddin.Belnelin;
using Xunit;

namespace RevitMcpAddin.Tests
{
    /// <summary>
    /// Arranca el sustituto de la nube (stubs/CloudStandIn) y apunta el add-in a él antes de que
    /// nada toque BelnelinCloudClient: sus campos static readonly leen BELNELIN_* una sola vez.
    /// LocalDataDir (sesión, incidencias vistas) va a una carpeta temporal propia.
    /// </summary>
    internal static class CloudStandInStart
    {
        /// <summary>
        /// Shared by every test through the Cloud property; Init sets it once and nothing replaces
        /// it.
        /// </summary>
        public static CloudServer Server;

        /// <summary>
        /// ModuleInitializer runs Init before any other code in this test assembly, so the
        /// environment is ready before a test first touches BelnelinCloudClient.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            // A new GUID-named folder per run keeps the session and seen-incidents files of an
            // earlier run out of these tests.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "belnelin-tests-" + Guid.NewGuid().ToString("N")));
            // Both JSON seed files are read from the test output folder, so the build must copy
            // them there.
            Server = new CloudServer(Path.Combine(AppContext.BaseDirectory, "cloud-catalog.json"), Path.Combine(AppContext.BaseDirectory, "cloud-documents.json"));
            // El servidor local (puerto fijo 8028) arranca con la primera prueba de esta clase.
            Server.Start(withLocalServer: false);
            // Set before any test runs. The client reads these into static readonly fields once,
            // so changing them later in a test would have no effect.
            Environment.SetEnvironmentVariable("BELNELIN_WEB_URL", Server.BaseUrl);
            Environment.SetEnvironmentVariable("BELNELIN_FIRESTORE_URL", Server.FirestoreUrl);
        }
    }

    // Portal, incidencias y sesión (issue 8) contra el sustituto de la nube.
    [Collection("Addin")]
    public class BelnelinTests
    {
        /// <summary>
        /// Project id that the monitor status must report for the fixture model; it is also the key
        /// used to build the incident field name.
        /// </summary>
        private const string Pid = "dt_mn_mod_energ_m";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // Aquí no hay WPF: cada ventana que el monitor intenta abrir (aviso, acceso) falla al cargar
        // WindowsBase/PresentationFramework, y se cuenta.
        private static int _windowAttempts;
        private readonly AddinFixture _f;

        /// <summary>
        /// The static constructor hooks FirstChanceException once per process. Every attempt to
        /// load a window in any test bumps the same counter, even when the add-in catches the
        /// exception.
        /// </summary>
        static BelnelinTests()
        {
            AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
            {
                // Only missing WPF assemblies count; a null FileName and other missing files are
                // ignored. Interlocked keeps the count exact when the monitor loop and a test
                // thread fail at the same moment.
                if (e.Exception is FileNotFoundException fnf && fnf.FileName != null &&
                    (fnf.FileName.StartsWith("WindowsBase") || fnf.FileName.StartsWith("PresentationFramework")))
                    Interlocked.Increment(ref _windowAttempts);
            };
        }

        public BelnelinTests(AddinFixture f) { _f = f; Cloud.StartLocalServer(); }

        /// <summary>
        /// The monitor is a process-wide singleton, so its session, cloud revision and alert memory
        /// carry over from one test to the next.
        /// </summary>
        private static BelnelinIncidentMonitorService Svc => BelnelinIncidentMonitorService.Instance;
        private static CloudServer Cloud => CloudStandInStart.Server;
        /// <summary>
        /// File where the monitor keeps fingerprints of incidents it has already alerted on; the
        /// tests read it as a JSON list of strings.
        /// </summary>
        private static string SeenFile => Path.Combine(BelnelinCloudClient.LocalDataDir, "seen_incidents.json");

        // ---------------- ayudas ----------------

        private static async Task WaitFor(Func<Task<bool>> cond, int seconds = 10)
        {
            // Checks cond, then waits 100 ms between checks, and throws only after a failed check
            // past the deadline. A condition that becomes true just before the limit therefore
            // still passes.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!await cond())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("La condición no se cumplió en " + seconds + " s");
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Monitor snapshot from the add-in's endpoint; the tests read signedIn, email, userName,
        /// inBelnelin, projectId and pendingAssignedCount from it.
        /// </summary>
        private Task<JToken> Status() => _f.Get("/tes_monitor_status");

        /// <summary>Acceso por la página del portal: el sustituto emite el token y llama al callback del add-in.</summary>
        private async Task<HttpResponseMessage> PortalSignIn(string email, string name, string callback = null)
        {
            // Fails at once with a readable message when the local server could not bind, instead
            // of timing out later in WaitFor.
            Assert.True(Cloud.LocalServerRunning, "El servidor local del sustituto no arrancó: 127.0.0.1:8028 ocupado.");
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["email"] = email, ["name"] = name, ["project"] = "DT_MN_MOD_ENERG_M",
                ["callback"] = callback ?? _f.BaseUrl + "tes_auth_callback",
            });
            var resp = await Http.PostAsync(Cloud.BaseUrl + "/login", form);
            // The add-in's session may change only after the POST returns, so the sign-in counts
            // as done once the monitor's session shows the new email.
            await WaitFor(() => Task.FromResult(Svc.Session.CurrentSession?.Email == email));
            await Task.Delay(300); // deja terminar el sondeo que lanza el cambio de sesión
            return resp;
        }

        /// <summary>Acceso sin token (sin servidor local): el monitor usa el almacén de documentos.</summary>
        private async Task CallbackSignIn(string email, string name)
        {
            // Posting straight to the callback carries no token, which makes the monitor fall back
            // to the document store, as the incidents test checks.
            var res = await _f.Post("/tes_auth_callback", new { email, name });
            Assert.True((bool)res["ok"]);
            await Task.Delay(300);
        }

        /// <summary>
        /// El modelo del fixture, en Belnelin por su archivo central (grupo DT del catálogo). Si una
        /// prueba lo dejó cerrado para el monitor, se lo vuelve a activar.
        /// </summary>
        private async Task<Document> BelnelinDocument()
        {
            // Re-activates the document on the Revit thread only if an earlier test left it closed
            // for the monitor; the status is then polled until it reflects the change.
            if (!(bool)(await Status())["inBelnelin"]) await _f.RunOnRevitThread(_ => Svc.NotifyDocumentActivated(_f.Doc, false));
            await WaitFor(async () => (bool)(await Status())["inBelnelin"]);
            return _f.Doc;
        }

        private static string DocUrl(string name) => Cloud.FirestoreUrl + "/" + name;

        private static async Task<JObject> GetDoc(string name) =>
            JObject.Parse(await Http.GetStringAsync(DocUrl(name)));

        private static async Task PatchFields(string name, JObject fields)
        {
            // Adds one updateMask.fieldPaths pair per field, so only those fields are replaced and
            // the rest of the document survives. For example, fields a and b give
            // updateMask.fieldPaths=a&updateMask.fieldPaths=b.
            var mask = string.Join("&", fields.Properties().Select(p => "updateMask.fieldPaths=" + p.Name));
            var resp = await Http.PatchAsync(DocUrl(name) + "?" + mask, new StringContent(new JObject { ["fields"] = fields }.ToString(), Encoding.UTF8, "application/json"));
            // Throws on any non-success status, so a broken setup fails here rather than in a
            // later assertion.
            resp.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Wraps a value as a Firestore stringValue. Strings go in as they are; any other value is
        /// serialized to JSON first, so a JObject becomes its JSON text.
        /// </summary>
        private static JObject Str(object value) => new JObject { ["stringValue"] = value is string s ? s : JsonConvert.SerializeObject(value) };

        /// <summary>Alta o edición de una incidencia en el almacén, como la haría el portal (sube rev).</summary>
        private static async Task PutIncident(string id, string assigneeEmail, string status, string assignee = "")
        {
            // Each project's incidents live as one JSON-array string in a single field of
            // TES_INCIDENCIAS, keyed by the sanitized project id with prefix p_.
            var key = BelnelinCloudClient.SanitizeFieldKey(Pid, "p_");
            var doc = await GetDoc("TES_INCIDENCIAS");
            // A missing field is treated as an empty list.
            var list = JArray.Parse(doc["fields"]?[key]?["stringValue"]?.ToString() ?? "[]");
            // Drops any entry with the same id first, so a second call edits the incident instead
            // of adding a duplicate. ToList is needed because removing items while enumerating the
            // array would throw.
            list.Where(i => (string)i["id"] == id).ToList().ForEach(i => i.Remove());
            list.Add(new JObject
            {
                ["id"] = id, ["code"] = id.ToUpperInvariant(), ["projectId"] = Pid, ["projectCode"] = Pid.ToUpperInvariant(),
                ["type"] = "Interferencia", ["comment"] = "Prueba " + id, ["priority"] = "Normal", ["status"] = status,
                ["assignee"] = assignee, ["assigneeEmail"] = assigneeEmail, ["updatedAt"] = DateTime.UtcNow.ToString("o"),
            });
            // rev is increased by one, starting from 0 when absent, and is written in the same
            // patch as the list, so anything comparing revisions sees the change.
            long rev = long.Parse(doc["fields"]?["rev"]?["integerValue"]?.ToString() ?? "0") + 1;
            await PatchFields("TES_INCIDENCIAS", new JObject { [key] = Str(list.ToString(Formatting.None)), ["rev"] = new JObject { ["integerValue"] = rev.ToString() } });
        }

        private static async Task SetCloudRevision(long rev, string authorEmail)
        {
            // Reads modelRevsJson, an object keyed by project id, replaces only this project's
            // entry and writes the whole object back, so other projects keep their entries.
            var revs = JObject.Parse((await GetDoc("TES_CHANGE_FEED"))["fields"]["modelRevsJson"]["stringValue"].ToString());
            // The author email decides whether the monitor treats the new revision as someone
            // else's change, as the ModelRevision test checks.
            revs[Pid] = new JObject { ["rev"] = rev, ["phase"] = "ready", ["summary"] = "Cambio " + rev, ["author"] = authorEmail, ["email"] = authorEmail };
            await PatchFields("TES_CHANGE_FEED", new JObject { ["modelRevsJson"] = Str(revs.ToString(Formatting.None)) });
        }

        /// <summary>
        /// Presence entries are keyed by the email plus _escritorio under prefix u_. A missing
        /// entry parses as an empty object, so the result is null rather than an exception.
        /// </summary>
        private static string PresenceOf(JObject presenceDoc, string email) =>
            JObject.Parse(presenceDoc["fields"]?[BelnelinCloudClient.SanitizeFieldKey(email + "_escritorio", "u_")]?["stringValue"]?.ToString() ?? "{}")["status"]?.ToString();

        private static async Task<int> WindowsDuring(Func<Task> action)
        {
            // Volatile reads pick up increments made on other threads by the FirstChanceException
            // handler; the difference is the number of windows attempted during action.
            int before = Volatile.Read(ref _windowAttempts);
            await action();
            return Volatile.Read(ref _windowAttempts) - before;
        }

        // ---------------- trabajos ----------------

        [Fact]
        public async Task SignIn_PortalPageOpenedByStartGoogleLogin_PostsToCallback()
        {
            // El "navegador" es un xdg-open de prueba que anota la dirección que recibe.
            string bin = Path.Combine(Path.GetTempPath(), "belnelin-browser-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bin);
            string opened = Path.Combine(bin, "url.txt");
            // A shell script named xdg-open, placed first on PATH, stands in for the browser and
            // writes its first argument to url.txt, so the test can read the address
            // StartGoogleLogin opened.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nprintf '%s' \"$1\" > '" + opened + "'\n");
            // The script needs the user execute bit, or the shell lookup will not run it.
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            // PATH is process-wide, so it is restored in finally to keep the fake browser away
            // from other tests.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + oldPath);
            try
            {
                Svc.Session.StartGoogleLogin("DT_MN_MOD_ENERG_M");
                // Waits for a non-empty file, because the script may have created it before
                // writing the address.
                await WaitFor(() => Task.FromResult(File.Exists(opened) && new FileInfo(opened).Length > 0));
            }
            finally { Environment.SetEnvironmentVariable("PATH", oldPath); }

            var url = new Uri(File.ReadAllText(opened));
            Assert.StartsWith(Cloud.BaseUrl + "/login", url.ToString());
            var query = System.Web.HttpUtility.ParseQueryString(url.Query);
            // The login page must post back to the add-in's own server URL followed by
            // tes_auth_callback.
            Assert.Equal(McpHttpServer.ServerUrl + "tes_auth_callback", query["callback"]);
            // The page at that address is the sign-in form that PortalSignIn submits.
            Assert.Contains("<form", await Http.GetStringAsync(url));

            // Reuses the callback taken from the opened address, so the whole browser round trip
            // is exercised.
            var resp = await PortalSignIn("ana.torres@example.com", "Ana Torres", query["callback"]);
            Assert.True(resp.IsSuccessStatusCode, await resp.Content.ReadAsStringAsync());
            var st = await Status();
            Assert.True((bool)st["signedIn"]);
            Assert.Equal("ana.torres@example.com", (string)st["email"]);
            Assert.Equal("Ana Torres", (string)st["userName"]);
            // The portal path leaves a token in the session; CallbackSignIn does not, which is
            // what makes the monitor fall back to the store.
            Assert.False(string.IsNullOrEmpty(Svc.Session.CurrentSession.Token));
        }

        [Fact]
        public async Task Session_SavedRestoredSignedOut_CallbackWithoutEmailRefused()
        {
            // A callback body without an email must be refused with HTTP 400, ok false and a
            // non-empty message.
            var (status, body) = await _f.Send("POST", "/tes_auth_callback", "{\"name\":\"Sin Correo\"}");
            Assert.Equal(400, status);
            Assert.False((bool)JObject.Parse(body)["ok"]);
            Assert.False(string.IsNullOrWhiteSpace((string)JObject.Parse(body)["message"]));

            // Collects every SessionChanged argument under a lock, because the event and the
            // assertions may run on different threads.
            var changes = new List<BelnelinSession>();
            Action<BelnelinSession> onChange = s => { lock (changes) changes.Add(s); };
            Svc.Session.SessionChanged += onChange;
            try
            {
                await CallbackSignIn("rosa.vidal@example.com", "Rosa Vidal");
                // Lo que se guardó en LocalDataDir vuelve al arrancar.
                var restored = new BelnelinSessionService().CurrentSession;
                Assert.Equal("rosa.vidal@example.com", restored.Email);
                Assert.Equal("Rosa Vidal", restored.UserName);
                Assert.Equal("Elbevex", restored.CompanyName);

                // SignOut must clear both the in-memory session and the saved one; a fresh service
                // instance checks the saved one.
                Svc.Session.SignOut();
                Assert.False((bool)(await Status())["signedIn"]);
                Assert.False(new BelnelinSessionService().IsSignedIn);
                lock (changes)
                {
                    // The handler was attached just before sign-in, so the first change is this
                    // sign-in and the last is null, meaning signed out.
                    Assert.Equal("rosa.vidal@example.com", changes[0].Email);
                    Assert.Null(changes.Last());
                }
            }
            finally { Svc.Session.SessionChanged -= onChange; }
        }

        [Fact]
        public async Task OpenedDocument_MatchesCatalogue_PresenceOpenThenClosed()
        {
            string email = "pres." + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
            await PortalSignIn(email, "Presencia");
            var doc = await BelnelinDocument();
            var st = await Status();
            Assert.Equal(Pid, (string)st["projectId"]);

            await WaitFor(async () => PresenceOf(await GetDoc("TES_PRESENCE"), email) == "open");
            Assert.Equal("open", (string)Cloud.LocalPresence(email, Pid)?["status"]);

            // Closing the document marks presence closed in both places and takes the model out of
            // the monitor's scope.
            await _f.RunOnRevitThread(_ => Svc.NotifyDocumentClosing(doc));
            await WaitFor(async () => PresenceOf(await GetDoc("TES_PRESENCE"), email) == "closed");
            Assert.Equal("closed", (string)Cloud.LocalPresence(email, Pid)?["status"]);
            Assert.False((bool)(await Status())["inBelnelin"]);

            // Re-activates the document so later tests find it monitored again.
            await _f.RunOnRevitThread(_ => Svc.NotifyDocumentActivated(doc, false));
            await WaitFor(async () => (bool)(await Status())["inBelnelin"]);
        }

        [Fact]
        public async Task Incidents_FromLocalServerElseStore_AssignedOnesRemembered()
        {
            string email = "inc." + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
            string id = "inc_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The incident is stored before sign-in, so the first poll after sign-in must pick it
            // up.
            await BelnelinDocument();
            await PutIncident(id, email, "Pendiente");

            await PortalSignIn(email, "Incidencias");
            await Svc.PollIncidentsNowAsync(true);
            // After a portal sign-in the session has a token, so incidents come from the local
            // server.
            Assert.True(Svc.UsingLocalServer);
            Assert.Equal(1, (int)(await Status())["pendingAssignedCount"]);
            var fingerprint = Svc.GetMyPendingIncidents().Single().Fingerprint;
            // The pending incident's fingerprint is persisted in the seen file after the poll.
            Assert.Contains(fingerprint, JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(SeenFile)));

            // Sin token el servidor local no responde: lo mismo llega del almacén de documentos.
            await CallbackSignIn(email, "Incidencias");
            await Svc.PollIncidentsNowAsync(true);
            // After a token-less sign-in, the same single incident is read from the document store
            // instead.
            Assert.False(Svc.UsingLocalServer);
            Assert.Equal(id, Svc.GetMyPendingIncidents().Single().Id);
        }

        [Fact]
        public async Task IncidentStatus_UpdatedInStore_AndListRefreshed()
        {
            string email = "upd." + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
            string id = "inc_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await BelnelinDocument();
            await PutIncident(id, email, "Pendiente");
            await CallbackSignIn(email, "Actualiza");
            await Svc.PollIncidentsNowAsync(true);
            Assert.Single(Svc.GetMyPendingIncidents());
            // rev is recorded here so the test can check that the update raised it.
            long revBefore = long.Parse((await GetDoc("TES_INCIDENCIAS"))["fields"]["rev"]["integerValue"].ToString());

            // The update must write the status, add a reply carrying the signed-in user's email,
            // raise rev, and leave the incident no longer counted as pending.
            Assert.True(await Svc.UpdateIncidentAsync(Pid, id, "Resuelta", "Corregido en el modelo"));

            var fields = (await GetDoc("TES_INCIDENCIAS"))["fields"];
            var stored = JArray.Parse(fields[BelnelinCloudClient.SanitizeFieldKey(Pid, "p_")]["stringValue"].ToString()).Single(i => (string)i["id"] == id);
            Assert.Equal("Resuelta", (string)stored["status"]);
            Assert.Equal("Corregido en el modelo", (string)stored["replies"][0]["text"]);
            Assert.Equal(email, (string)stored["replies"][0]["authorEmail"]);
            Assert.True(long.Parse(fields["rev"]["integerValue"].ToString()) > revBefore);
            Assert.Equal(0, (int)(await Status())["pendingAssignedCount"]);
        }

        private static async Task<JObject> LocalFeed()
        {
            // Reads the local server's change feed with the session token as bearer, so it needs a
            // session created by PortalSignIn.
            var req = new HttpRequestMessage(HttpMethod.Get, BelnelinCloudClient.LocalServerBaseUrl + "/api/change-feed");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Svc.Session.CurrentSession.Token);
            return JObject.Parse(await (await Http.SendAsync(req)).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SavedDocument_PublishesChangeOrder_ReadBackAsRevision()
        {
            string email = "save." + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
            var doc = await BelnelinDocument();
            await PortalSignIn(email, "Guarda");
            // Un primer guardado publica lo que otras pruebas cambiaron antes.
            await _f.RunOnRevitThread(_ => doc.Save());
            // The first save publishes changes left by earlier tests. Waiting until the newest
            // item carries this email makes the baseline count taken next include that order.
            await WaitFor(async () => (string)((JArray)(await LocalFeed())["items"]).FirstOrDefault()?["email"] == email);
            int orders = ((JArray)(await LocalFeed())["items"]).Count;

            long levelId = 0;
            await _f.RunOnRevitThread(_ =>
            {
                // A single new level is the only change, so the summary must report exactly one
                // new element and its id.
                using var t = new Transaction(doc, "H4 cambio antes de guardar");
                t.Start();
                // Level.Create takes the elevation in Revit internal units (feet).
                var level = Level.Create(doc, 41.0);
                level.Name = "H4 Nivel " + email;
                // ElementId.Value is the 64-bit id that appears in the summary text.
                levelId = level.Id.Value;
                t.Commit();
            });
            await _f.RunOnRevitThread(_ => doc.Save());

            // Una orden más en el servidor local y en el documento TES_CHANGE_FEED.
            JObject local = null;
            // Assigning local inside the lambda keeps the last feed that was read, whose first
            // item is the newest order.
            await WaitFor(async () => ((JArray)(local = await LocalFeed())["items"]).Count == orders + 1);
            var order = local["items"][0];
            Assert.Equal(email, (string)order["email"]);
            Assert.Equal("ready", (string)order["phase"]);
            // For example, one new level with id 900 gives "Modelo guardado: 1 nuevos, 0
            // modificados, 0 eliminados (ids 900)".
            Assert.Equal("Modelo guardado: 1 nuevos, 0 modificados, 0 eliminados (ids " + levelId + ")", (string)order["summary"]);
            // The same summary must also reach this project's entry in modelRevsJson of
            // TES_CHANGE_FEED.
            await WaitFor(async () => (string)JObject.Parse((await GetDoc("TES_CHANGE_FEED"))["fields"]["modelRevsJson"]["stringValue"].ToString())[Pid]?["summary"] == (string)order["summary"]);

            // El monitor lee la revisión del change-feed local.
            await Svc.PollIncidentsNowAsync(true);
            // The monitor takes its cloud revision from the project's modelRevs entry in the local
            // change feed.
            Assert.Equal((long)local["modelRevs"][Pid]["rev"], Svc.CloudModelRev);

            // Un itemsJson ilegible en la nube no se sustituye por solo la orden nueva.
            var items = (await GetDoc("TES_CHANGE_FEED"))["fields"]["itemsJson"];
            // The original itemsJson value is kept in items and restored in finally, so later
            // tests still see a readable feed.
            await PatchFields("TES_CHANGE_FEED", new JObject { ["itemsJson"] = Str("[{roto") });
            try
            {
                await Svc.Cloud.PublishModelChangeOrderAsync(Pid, "Orden sobre un feed roto", "ready", Svc.Session.CurrentSession);
                Assert.Equal("[{roto", (string)(await GetDoc("TES_CHANGE_FEED"))["fields"]["itemsJson"]["stringValue"]);
            }
            finally { await PatchFields("TES_CHANGE_FEED", new JObject { ["itemsJson"] = items }); }
        }

        [Fact]
        public async Task StoreChange_ReachesMonitorStatus_ThroughBackgroundLoop()
        {
            string email = "loop." + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
            await BelnelinDocument();
            await PortalSignIn(email, "Bucle");
            // A fresh email has nothing assigned, so any later count comes from the new incident
            // alone.
            Assert.Equal(0, (int)(await Status())["pendingAssignedCount"]);

            // No manual poll follows; the 25 s limit leaves room for more than one 10 s loop
            // cycle.
            await PutIncident("inc_" + Guid.NewGuid().ToString("N").Substring(0, 8), email, "Pendiente");
            // Nadie sondea a mano: el bucle del monitor (cada 10 s) lo recoge.
            await WaitFor(async () => (int)(await Status())["pendingAssignedCount"] == 1, 25);
        }

        // ---------------- reglas ----------------

        [Fact]
        public async Task IsAssignedToCurrentUser_EmailDecides_NameOnlyWithoutEmail()
        {
            // Mixed case here and spaces around the incident's email check that the email match
            // ignores case and surrounding whitespace.
            await CallbackSignIn("Eva.Ruiz@example.com", "Eva Ruiz");
            Assert.True(Svc.IsAssignedToCurrentUser(new BelnelinIncident { AssigneeEmail = " eva.ruiz@EXAMPLE.com " }));
            // When the incident has a different email, a matching name does not count.
            Assert.False(Svc.IsAssignedToCurrentUser(new BelnelinIncident { AssigneeEmail = "otra@example.com", Assignee = "Eva Ruiz" }));
            // With no email on the incident, the name is compared instead, ignoring case.
            Assert.True(Svc.IsAssignedToCurrentUser(new BelnelinIncident { Assignee = "eva ruiz" }));
            // An incident with neither an email nor a name is never assigned, and after sign-out
            // no incident is.
            Assert.False(Svc.IsAssignedToCurrentUser(new BelnelinIncident()));
            Svc.Session.SignOut();
            Assert.False(Svc.IsAssignedToCurrentUser(new BelnelinIncident { AssigneeEmail = "eva.ruiz@example.com" }));
        }

        [Fact]
        public async Task Fingerprint_AlertsOnce_AndAgainAfterChange()
        {
            string email = "fp." + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
            string id = "inc_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await BelnelinDocument();
            await CallbackSignIn(email, "Huella");
            // Polling before the incident exists settles any earlier alerts, so the window counts
            // below measure only this incident.
            await Svc.PollIncidentsNowAsync(true);
            await PutIncident(id, email, "Pendiente");

            // The first poll opens one alert window; the second opens none, because the
            // fingerprint is now remembered.
            Assert.Equal(1, await WindowsDuring(() => Svc.PollIncidentsNowAsync(true)));
            Assert.Equal(0, await WindowsDuring(() => Svc.PollIncidentsNowAsync(true)));
            // Exactly one remembered fingerprint contains the id between bars.
            Assert.Single(JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(SeenFile)), fp => fp.Contains("|" + id + "|"));

            // A status change yields a new fingerprint, so the same incident alerts again.
            await PutIncident(id, email, "En proceso");
            Assert.Equal(1, await WindowsDuring(() => Svc.PollIncidentsNowAsync(true)));
            // Cerrada no avisa.
            await PutIncident(id, email, "Aprobado");
            Assert.Equal(0, await WindowsDuring(() => Svc.PollIncidentsNowAsync(true)));
        }

        [Fact]
        public async Task ModelRevision_FromStore_AlertsOnlyOnStrictIncreaseByOthers()
        {
            await BelnelinDocument();
            await CallbackSignIn("rev.reader@example.com", "Lectora");
            // Starting at 110 or higher, and above whatever the monitor already holds, makes the
            // first value a strict increase whatever earlier tests left behind. For example, a
            // held revision of 40 gives 110, and a held 300 gives 310.
            long baseRev = Math.Max(Svc.CloudModelRev, 100) + 10;
            await SetCloudRevision(baseRev, "luis.mora@example.com");
            // This poll only adopts the base revision; its window count is not checked.
            await Svc.PollIncidentsNowAsync(true);
            Assert.Equal(baseRev, Svc.CloudModelRev);

            await SetCloudRevision(baseRev + 1, "luis.mora@example.com");
            // A strict increase by another author opens one window and is adopted.
            Assert.Equal(1, await WindowsDuring(() => Svc.PollIncidentsNowAsync(true)));
            Assert.Equal(baseRev + 1, Svc.CloudModelRev);
            Assert.Equal(0, await WindowsDuring(() => Svc.PollIncidentsNowAsync(true)));

            // A lower revision is ignored: no window opens and the held value stays at baseRev +
            // 1.
            await SetCloudRevision(baseRev, "luis.mora@example.com");
            Assert.Equal(0, await WindowsDuring(() => Svc.PollIncidentsNowAsync(true)));
            Assert.Equal(baseRev + 1, Svc.CloudModelRev);

            // An increase made by the signed-in user is adopted without a window.
            await SetCloudRevision(baseRev + 2, "rev.reader@example.com");
            Assert.Equal(0, await WindowsDuring(() => Svc.PollIncidentsNowAsync(true)));
            Assert.Equal(baseRev + 2, Svc.CloudModelRev);
        }

        [Fact]
        public async Task Firestore429_ArmsBackoff_NoRequestsUntilCleared()
        {
            // The checks use a new client, and the finally block also clears the backoff of the
            // monitor's client.
            var client = new BelnelinCloudClient();
            Svc.Session.SignOut(); // que el monitor no consuma la cuota mientras tanto
            try
            {
                Cloud.DocumentQuota = 0;
                Assert.Equal(-1, await client.CheckIncidentsRevisionAsync());
                Assert.True(client.IsFirestoreRateLimited);

                Cloud.DocumentQuota = 5;
                Assert.Equal(-1, await client.CheckIncidentsRevisionAsync());
                Assert.Equal(-1, (await client.FetchAllIncidentsAsync()).Rev);
                Assert.Equal(5, Cloud.DocumentQuota);

                // After clearing, one request goes through and uses one unit of quota.
                client.ClearFirestoreBackoff();
                Assert.True(await client.CheckIncidentsRevisionAsync() > 0);
                Assert.Equal(4, Cloud.DocumentQuota);
            }
            finally { Cloud.DocumentQuota = -1; Svc.Cloud.ClearFirestoreBackoff(); }
        }
    }
}
