/*
 * Keeps the signed-in portal user. The constructor restores a previously saved session from a JSON
 * file. CompleteAuthCallback builds a new session from the callback data and stores it in memory
 * and on disk, and SignOut clears both. StartGoogleLogin only opens the browser; the session
 * arrives later, when the callback data is passed to CompleteAuthCallback. _current is guarded by
 * _lock, and every change is announced through SessionChanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMcpAddin.Belnelin
{
    /// <summary>
    /// Sesión del usuario en el portal: la completa el callback /tes_auth_callback, se guarda en
    /// LocalDataDir y se restaura al arrancar.
    /// </summary>
    public sealed class BelnelinSessionService
    {
        /// <summary>
        /// Shared by all instances and kept in the same local data folder the cloud client uses.
        /// </summary>
        private static readonly string SessionFile = Path.Combine(BelnelinCloudClient.LocalDataDir, "session.json");
        private readonly object _lock = new object();
        /// <summary>
        /// Null when signed out; read and written only under _lock.
        /// </summary>
        private BelnelinSession _current;

        public event Action<BelnelinSession> SessionChanged;

        public BelnelinSessionService()
        {
            // Corre mientras se construye el monitor: solo lee el archivo, sin tocar Instance.
            try
            {
                if (File.Exists(SessionFile))
                {
                    var saved = JsonConvert.DeserializeObject<BelnelinSession>(File.ReadAllText(SessionFile, Encoding.UTF8));
                    // A saved session that fails IsValid is ignored, leaving the user signed out,
                    // but the file stays on disk.
                    if (saved != null && saved.IsValid) _current = saved;
                }
            }
            catch { /* sesión guardada ilegible: se pedirá iniciar sesión */ }
        }

        public BelnelinSession CurrentSession { get { lock (_lock) return _current; } }

        /// <summary>
        /// Reads CurrentSession once, so the check works on one snapshot even if another thread
        /// signs out meanwhile.
        /// </summary>
        public bool IsSignedIn => CurrentSession?.IsValid == true;

        public (bool ok, string message, BelnelinSession session) CompleteAuthCallback(JObject data)
        {
            // Email is the only required field. A missing or blank email returns failure and
            // leaves the current session untouched.
            var email = (data?["email"]?.ToString() ?? "").Trim();
            if (string.IsNullOrWhiteSpace(email))
                return (false, "Falta el correo del usuario en la respuesta del portal.", null);

            // data is not null here: a null data gives an empty email and has already returned
            // above.
            var company = data["companyName"]?.ToString();
            var session = new BelnelinSession
            {
                Email = email,
                UserName = (data["name"]?.ToString() ?? data["userName"]?.ToString() ?? "").Trim(),
                Uid = data["uid"]?.ToString() ?? "",
                Token = data["token"]?.ToString() ?? "",
                SignedInUtc = DateTime.UtcNow,
            };
            // A blank company leaves CompanyName at whatever BelnelinSession sets by default.
            if (!string.IsNullOrWhiteSpace(company)) session.CompanyName = company.Trim();

            // Memory is updated before the file is written, so a write failure still leaves the
            // user signed in for this run.
            lock (_lock) _current = session;
            try
            {
                Directory.CreateDirectory(BelnelinCloudClient.LocalDataDir);
                File.WriteAllText(SessionFile, JsonConvert.SerializeObject(session, Formatting.Indented), Encoding.UTF8);
            }
            catch { /* la sesión sigue válida en memoria */ }

            // Raised outside the lock, so handlers can read CurrentSession without blocking on it.
            SessionChanged?.Invoke(session);
            // The message shows the user name when there is one, else the email.
            return (true, "Sesión iniciada como " + (string.IsNullOrEmpty(session.UserName) ? email : session.UserName) + ". Ya puedes volver a Escritorio.", session);
        }

        /// <summary>
        /// Abre en el navegador la página de acceso del portal, que devuelve el usuario al
        /// callback local de este servidor MCP.
        /// </summary>
        public void StartGoogleLogin(string projectCode)
        {
            // The callback follows ServerUrl, so changing the server address changes where the
            // portal sends the user back.
            var callback = McpHttpServer.ServerUrl + "tes_auth_callback";
            var url = BelnelinCloudClient.WebBaseUrl + "/login?callback=" + Uri.EscapeDataString(callback) +
                      "&project=" + Uri.EscapeDataString(projectCode ?? "");
            // A failure to launch the browser is silent; the caller gets no signal.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        public void SignOut()
        {
            lock (_lock) _current = null;
            try { if (File.Exists(SessionFile)) File.Delete(SessionFile); } catch { }
            // Null tells SessionChanged listeners that the user is now signed out.
            SessionChanged?.Invoke(null);
        }
    }
}
