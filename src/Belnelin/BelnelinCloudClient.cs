/*
 * Connects the add-in to three backends over HTTP: a web portal that serves the project catalog, a
 * server on the local machine, and one Firestore collection whose documents hold presence,
 * incidents and a model change feed. The catalog is downloaded, cached on disk and indexed in
 * memory, so an open model can be matched to a project without network access. Presence and change
 * orders go first to the local server when the session has a token, then to Firestore. Most
 * Firestore calls check and update one shared 429 backoff window, and the network methods turn
 * request or parse failures into a false, -1 or empty result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMcpAddin.Belnelin
{
    /// <summary>
    /// Cliente HTTP directo contra el portal de proyectos:
    ///   1. Datos de proyectos    → catálogo web (data/project_groups.json)
    ///   2. Presencia (Escritorio) → documento Firestore TES_PRESENCE
    ///   3. Incidencias            → documento Firestore TES_INCIDENCIAS
    ///   4. Cambios de modelo      → servidor local y documento Firestore TES_CHANGE_FEED
    /// </summary>
    public sealed class BelnelinCloudClient
    {
        // Portal y Firestore se leen de BELNELIN_WEB_URL / BELNELIN_FIRESTORE_URL (sin "/" final);
        // sin variable quedan los valores de producción.
        public static readonly string WebBaseUrl = UrlFromEnv("BELNELIN_WEB_URL", "https://portal.example");
        /// <summary>
        /// Fixed loopback address of the local server; unlike the portal and Firestore URLs it
        /// cannot be overridden from the environment, and every call to it goes through LocalHttp.
        /// </summary>
        public const string LocalServerBaseUrl = "http://127.0.0.1:8028";
        /// <summary>
        /// Base of the Firestore REST path for the collection; the three document URLs below are
        /// built from it once at type initialization, so changing the environment variable after
        /// the class is first used has no effect.
        /// </summary>
        private static readonly string FirestoreBase = UrlFromEnv("BELNELIN_FIRESTORE_URL",
            "https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/cde_agents");
        /// <summary>
        /// Presence, incidents and the change feed each live in one shared document, and writes
        /// target individual fields of it through updateMask rather than replacing the document.
        /// </summary>
        private static readonly string PresenceDocUrl =
            FirestoreBase + "/TES_PRESENCE";
        private static readonly string IncidentsDocUrl =
            FirestoreBase + "/TES_INCIDENCIAS";
        private static readonly string ChangeFeedDocUrl =
            FirestoreBase + "/TES_CHANGE_FEED";

        private static string UrlFromEnv(string name, string fallback)
        {
            var v = Environment.GetEnvironmentVariable(name);
            return (string.IsNullOrWhiteSpace(v) ? fallback : v.Trim()).TrimEnd('/');
        }

        /// <summary>
        /// Cliente compartido PRODUCCIÓN: SocketsHttpHandler explícito y timeout total 5 s.
        /// El timeout corto garantiza que una nube degradada no acumule latencia: 5 s y se libera socket.
        /// </summary>
        private static readonly HttpClient SharedHttp = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            MaxConnectionsPerServer = 4,
        })
        {
            // When the limit elapses the pending call throws, and each caller's catch turns that
            // into its failure result.
            Timeout = TimeSpan.FromSeconds(5),
        };

        /// <summary>
        /// Cliente dedicado al servidor LOCAL (localhost:8028). Timeout corto (900 ms) para que un
        /// servidor caído no congele el panel ni el envío de notificaciones.
        /// </summary>
        private static readonly HttpClient LocalHttp = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = 4,
        })
        {
            // With this limit a stopped local server costs under a second per call; the publish
            // methods then carry on to Firestore and the local pulse reports Ok=false.
            Timeout = TimeSpan.FromMilliseconds(900),
        };

        /// <summary>
        /// Estado de backoff anti-429 compartido entre hilos (protegido por lock).
        /// Cuando Firestore responde 429 armamos backoff para no atacar la cuota.
        /// </summary>
        private readonly object _backoffLock = new object();
        /// <summary>
        /// Instant until which Firestore calls are skipped; DateTime.MinValue means no backoff is
        /// active. Read and written only under _backoffLock because callers may run on different
        /// threads.
        /// </summary>
        private DateTime _firestoreBackoffUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Count of consecutive 429 responses, capped at 3; it picks the next wait length and any
        /// Firestore success resets it to 0.
        /// </summary>
        private int _firestoreBackoffStep;

        /// <summary>
        /// true mientras estamos dentro del periodo de backoff que nos impuso Firestore tras un 429.
        /// </summary>
        public bool IsFirestoreRateLimited
        {
            get
            {
                // Compares against the current UTC time on every read, so the flag clears by
                // itself once the window passes, without needing ClearFirestoreBackoff.
                lock (_backoffLock) { return DateTime.UtcNow < _firestoreBackoffUntilUtc; }
            }
        }

        /// <summary>Llamar cuando vemos un 429: arma backoff creciente 10m→20m→30m.</summary>
        public void TripFirestoreBackoff()
        {
            lock (_backoffLock)
            {
                // Trace of consecutive 429s: step 1 gives 10 * 1 = 10 minutes, step 2 gives 10 * 2
                // = 20, step 3 gives 10 * 4 = 40, capped to 30; later 429s keep the step at 3 and
                // re-arm 30 minutes.
                _firestoreBackoffStep = Math.Min(3, _firestoreBackoffStep + 1);
                int minutes = Math.Min(30, 10 * (1 << (_firestoreBackoffStep - 1))); // 10 → 20 → 30 (cap)
                // Each trip restarts the window from now instead of extending the previous end
                // time.
                _firestoreBackoffUntilUtc = DateTime.UtcNow.AddMinutes(minutes);
            }
        }

        /// <summary>Llamar cuando una operación Firestore vuelve éxito; anula el backoff.</summary>
        public void ClearFirestoreBackoff()
        {
            lock (_backoffLock)
            {
                // Resetting the step means the first 429 after a success starts again at 10
                // minutes.
                _firestoreBackoffStep = 0;
                _firestoreBackoffUntilUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Sanea un texto antes de exhibirlo en el panel hijo o subirlo a la nube: sustituye
        /// la marca comercial "Revit" (p.ej. "Autodesk Revit 2027" → "Escritorio") y "BIM" → "3D".
        /// No afecta el resto del texto y devuelve "" cuando el input es nulo o vacío.
        /// </summary>
        public static string SanitizeBrandText(string raw)
        {
            // Null, empty and whitespace-only input all give an empty string, never null.
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // The passes run from most to least specific: the vendor-prefixed name with up to four
            // trailing digits, then the bare name followed by two to four digits, then the bare
            // word, so a year suffix is replaced together with the name instead of being left
            // behind.
            var cleaned = Regex.Replace(raw, @"\bAutodesk\s+Revit\s*\d{0,4}\b", "Escritorio", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bRevit\s*\d{2,4}\b", "Escritorio", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bRevit\b", "Escritorio", RegexOptions.IgnoreCase);
            // The \b boundaries mean only whole words change; a longer word that merely contains
            // these letters stays as it is.
            cleaned = Regex.Replace(cleaned, @"\bBIM\b", "3D", RegexOptions.IgnoreCase);
            // Any run of two or more whitespace characters, line breaks included, becomes one
            // space and the ends are trimmed, so a multi-line summary comes out on a single line.
            cleaned = Regex.Replace(cleaned, @"\s{2,}", " ").Trim();
            return cleaned;
        }

        // Cache local de groups/models para resolver el BelnelinProjectRef sin tocar la nube.
        private Dictionary<string, BelnelinProjectRef> _modelsById = new Dictionary<string, BelnelinProjectRef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps the upper-cased group code to its code and display name, used by the prefix
        /// fallback in TryMatchBelnelinProject. Both index dictionaries are replaced as whole
        /// objects under _catalogLock and never edited in place.
        /// </summary>
        private Dictionary<string, (string GroupCode, string GroupName)> _groupsByCode = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the swap of both indexes together and the lookups in TryMatchBelnelinProject, so
        /// a reader never pairs a new models index with an old groups index.
        /// </summary>
        private readonly object _catalogLock = new object();
        /// <summary>
        /// Set only after a successful download and parse; while it stays MinValue the staleness
        /// check in RefreshCatalogIfStaleAsync always lets the download run.
        /// </summary>
        private DateTime _lastCatalogRefreshUtc = DateTime.MinValue;

        // Cache en disco del catálogo para que la match funcione aunque la nube esté caída.
        public static readonly string LocalDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Elbevex", "Belnelin");
        /// <summary>
        /// Holds the last catalog JSON exactly as downloaded; it is read in the constructor and
        /// overwritten after each successful refresh.
        /// </summary>
        private static readonly string CatalogCacheFile = Path.Combine(LocalDataDir, "project_groups_cache.json");

        public BelnelinCloudClient()
        {
            // Loading from disk first lets matching work right after construction, before or
            // without any network refresh; a missing or unreadable file leaves the indexes empty.
            LoadCatalogFromDiskCache();
        }

        /// <summary>
        /// Sanitiza un valor (project_id, código de modelo):
        /// minúsculas, sin diacríticos, [a-z0-9_-], máx 64 chars.
        /// </summary>
        public static string SanitizeId(string raw)
        {
            // Returns empty for null or blank input, so callers test for an empty id rather than
            // null.
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // FormD decomposition splits accented letters into a base letter plus combining marks,
            // and the loop drops those marks; for example "Edificio Área-2!" becomes "edificio
            // area-2!" after lower-casing, the regex gives "edificio_area-2_", and trimming
            // underscores leaves "edificio_area-2".
            var normalized = raw.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (var c in normalized)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                    System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            var stripped = sb.ToString().ToLowerInvariant();
            var cleaned = Regex.Replace(stripped, @"[^a-z0-9_-]+", "_").Trim('_');
            // The 64-character cut happens after trimming, so a cut can end on an underscore or
            // hyphen.
            return cleaned.Length > 64 ? cleaned.Substring(0, 64) : cleaned;
        }

        public static string SanitizeFieldKey(string raw, string prefix)
        {
            if (string.IsNullOrWhiteSpace(raw)) return prefix + "default";
            var normalized = raw.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (var c in normalized)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                    System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            var stripped = sb.ToString().ToLowerInvariant();
            var cleaned = Regex.Replace(stripped, @"[^a-z0-9]+", "_").Trim('_');
            if (cleaned.Length > 60) cleaned = cleaned.Substring(0, 60);
            return prefix + (string.IsNullOrEmpty(cleaned) ? "default" : cleaned);
        }

        // ------------------------------------------------------------------------
        // 1) Catálogo de proyectos / modelos
        // ------------------------------------------------------------------------

        private void LoadCatalogFromDiskCache()
        {
            try
            {
                // No cache file leaves the indexes as they are; corrupt JSON makes
                // ParseProjectGroupsJson return false without swapping anything.
                if (!File.Exists(CatalogCacheFile)) return;
                var raw = File.ReadAllText(CatalogCacheFile, Encoding.UTF8);
                ParseProjectGroupsJson(raw);
            }
            catch { /* cache opcional */ }
        }

        public async Task RefreshCatalogIfStaleAsync(bool force = false, CancellationToken ct = default)
        {
            // Skips the download when the last one ran under five minutes ago and the groups index
            // is not empty; an empty catalog or force=true always fetches.
            if (!force && (DateTime.UtcNow - _lastCatalogRefreshUtc) < TimeSpan.FromMinutes(5) && _groupsByCode.Count > 0)
                return;

            try
            {
                // The t query parameter carries the current Unix seconds, so each request URL
                // differs from the previous one.
                using (var resp = await SharedHttp
                    .GetAsync($"{WebBaseUrl}/data/project_groups.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}", ct)
                    .ConfigureAwait(false))
                {
                    // A non-success status returns without touching the indexes or the refresh
                    // time, so the next call tries again.
                    if (!resp.IsSuccessStatusCode) return;
                    var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    // Only JSON that yields at least one group updates the refresh time and the
                    // disk cache, so an empty or malformed answer never overwrites a good cached
                    // file, although an empty projects object still clears the in-memory indexes.
                    if (ParseProjectGroupsJson(raw))
                    {
                        _lastCatalogRefreshUtc = DateTime.UtcNow;
                        try
                        {
                            Directory.CreateDirectory(LocalDataDir);
                            // The raw response text is written, not a re-serialized form, so the
                            // next start parses exactly what the portal sent.
                            File.WriteAllText(CatalogCacheFile, raw, Encoding.UTF8);
                        }
                        catch { /* cache opcional */ }
                    }
                }
            }
            catch { /* trabaja offline con cache semilla */ }
        }

        /// <summary>
        /// Parsea project_groups.json y llena los índices por project_id (= SanitizeId(model.code))
        /// y por group_code. Devuelve true si encontró al menos un grupo válido.
        /// </summary>
        private bool ParseProjectGroupsJson(string json)
        {
            try
            {
                // Expected shape: projects is an object keyed by group, each group has a buildings
                // array, each building a disciplines array, and each discipline describes one
                // model; entries that are not objects or lack these arrays are skipped.
                var root = JObject.Parse(json);
                var projects = root["projects"] as JObject;
                if (projects == null) return false;

                // Results go into fresh dictionaries that are swapped in only after the whole walk
                // completes, so an exception midway leaves the previous indexes untouched.
                var modelsById = new Dictionary<string, BelnelinProjectRef>(StringComparer.OrdinalIgnoreCase);
                var groupsByCode = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

                foreach (var prop in projects.Properties())
                {
                    var grp = prop.Value as JObject;
                    if (grp == null) continue;
                    // The group code falls back to the property name when there is no code field
                    // and is upper-cased, matching the upper-case prefix ExtractProjectPrefix
                    // returns; the name falls back to the code.
                    var groupCode = (grp["code"]?.ToString() ?? prop.Name).Trim().ToUpperInvariant();
                    var groupName = (grp["name"]?.ToString() ?? groupCode).Trim();
                    groupsByCode[groupCode] = (groupCode, groupName);

                    var buildings = grp["buildings"] as JArray;
                    if (buildings == null) continue;
                    foreach (var bObj in buildings.OfType<JObject>())
                    {
                        var disciplines = bObj["disciplines"] as JArray;
                        if (disciplines == null) continue;
                        foreach (var dObj in disciplines.OfType<JObject>())
                        {
                            // The id prefers modelId over modelCode; a discipline with neither, or
                            // whose value sanitizes to empty, is skipped by the check below.
                            var modelId = (dObj["modelId"]?.ToString() ?? dObj["modelCode"]?.ToString() ?? "");
                            var sanitized = SanitizeId(modelId);
                            // When modelCode is absent it is derived from the sanitized id,
                            // upper-cased; for example a modelId of "dt-mn-01" with no modelCode
                            // gives the code "DT-MN-01".
                            var modelCode = (dObj["modelCode"]?.ToString() ?? sanitized.ToUpperInvariant()).Trim().ToUpperInvariant();
                            var disc = dObj["name"]?.ToString() ?? "";
                            if (string.IsNullOrEmpty(sanitized)) continue;

                            var refObj = new BelnelinProjectRef
                            {
                                ProjectId = sanitized,
                                ModelCode = modelCode,
                                GroupCode = groupCode,
                                GroupName = groupName,
                                Discipline = disc
                            };
                            // Each model is stored under two keys, its sanitized id and its
                            // sanitized code, so a file named after either one resolves; when
                            // several models share a key, the last one read wins.
                            modelsById[sanitized] = refObj;
                            // También indexa por código tal cual (ej. "DT_MN_MOD_ENERG_M")
                            modelsById[SanitizeId(modelCode)] = refObj;
                        }
                    }
                }

                lock (_catalogLock)
                {
                    _modelsById = modelsById;
                    _groupsByCode = groupsByCode;
                }
                // An empty projects object still swaps in empty indexes before this returns false.
                return groupsByCode.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Match heurístico: el nombre base del modelo (archivo central, ruta local o título) debe
        /// coincidir con un modelCode del catálogo; si no, se intenta por el prefijo de grupo.
        /// Si encuentra coincidencia devuelve true con la referencia de grupo+modelo; si no, false.
        /// </summary>
        public bool TryMatchBelnelinProject(string docTitle, string pathName, string centralPath, out BelnelinProjectRef matched)
        {
            // Lookup order: the sanitized file base name, then the sanitized document title, then
            // a group prefix taken from the file base or, failing that, the title. For example a
            // central path ending in DT_MN_MOD_ENERG_M_R01.rvt gives base DT_MN_MOD_ENERG_M and
            // key dt_mn_mod_energ_m; if that key is unknown but group DT exists, a reference for
            // that code in group DT is built.
            matched = null;
            // Preferencia: archivo central, luego ruta local, luego título del documento.
            string fileBase;
            // Only the first non-blank of central path, local path and title feeds fileBase; the
            // title is still tried on its own below when the file key misses.
            if (!string.IsNullOrWhiteSpace(centralPath))
                fileBase = Path.GetFileNameWithoutExtension(centralPath);
            else if (!string.IsNullOrWhiteSpace(pathName))
                fileBase = Path.GetFileNameWithoutExtension(pathName);
            else
                fileBase = docTitle ?? "";

            var modelBase = NormalizeModelBaseName(fileBase);
            var sanitized = SanitizeId(modelBase);
            var titleBase = NormalizeModelBaseName(docTitle ?? "");
            var titleSanitized = SanitizeId(titleBase);
            // All lookups run under _catalogLock so they see one consistent pair of indexes even
            // if a refresh swaps them at the same time.
            lock (_catalogLock)
            {
                if (!string.IsNullOrEmpty(sanitized) && _modelsById.TryGetValue(sanitized, out var hit))
                {
                    matched = hit;
                    return true;
                }

                if (!string.IsNullOrEmpty(titleSanitized) && _modelsById.TryGetValue(titleSanitized, out var titleHit))
                {
                    matched = titleHit;
                    return true;
                }

                // Estrategia secundaria: extraer prefijo de grupo (ej. "DT" de "DT_MN_MOD_ENERG_M")
                var groupPrefix = ExtractProjectPrefix(modelBase);
                if (string.IsNullOrEmpty(groupPrefix)) groupPrefix = ExtractProjectPrefix(titleBase);
                // The prefix fallback succeeds only when that group code exists in the catalog;
                // otherwise the method returns false with matched left null.
                if (!string.IsNullOrEmpty(groupPrefix) && _groupsByCode.TryGetValue(groupPrefix, out var grp))
                {
                    // Crear un BelnelinProjectRef sintético apuntando al nombre completo
                    var code = (!string.IsNullOrEmpty(modelBase) ? modelBase : titleBase).ToUpperInvariant();
                    // The synthetic reference is not added to _modelsById, so every call repeats
                    // this fallback; Discipline stays empty because no discipline entry matched.
                    matched = new BelnelinProjectRef
                    {
                        ProjectId = SanitizeId(code),
                        ModelCode = code,
                        GroupCode = grp.GroupCode,
                        GroupName = grp.GroupName,
                        Discipline = "",
                    };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Strips a trailing .rvt extension and then one trailing revision suffix such as _R01,
        /// _rev2 or _v6; only a suffix that follows an underscore and ends the string is removed,
        /// so "DT_MN_X_R01.rvt" gives "DT_MN_X" while "DT_R01_MN" is left as it is.
        /// </summary>
        private static string NormalizeModelBaseName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var s = raw.Trim();
            // Quitar extensión .rvt (case-insensitive)
            s = Regex.Replace(s, @"\.rvt$", "", RegexOptions.IgnoreCase);
            // Quitar revisión tipo _R01 / _rev2 / _v6 al final
            s = Regex.Replace(s, @"_(?:R|rev|v)\d+$", "", RegexOptions.IgnoreCase);
            return s.Trim();
        }

        private static string ExtractProjectPrefix(string modelBase)
        {
            // Tomar el primer segmento de 2 a 6 letras seguido de separador (DT_, MN-, etc.)
            if (string.IsNullOrWhiteSpace(modelBase)) return "";
            // Needs two to six letters at the very start followed by a hyphen, underscore or
            // whitespace: "DT_MN" gives "DT", while "ABCDEFG_X" (seven letters) and "D1_X" give an
            // empty string.
            var m = Regex.Match(modelBase.Trim().ToUpperInvariant(), @"^([A-Z]{2,6})[-_\s]");
            return m.Success ? m.Groups[1].Value : "";
        }

        // ------------------------------------------------------------------------
        // 2) Presencia (publicar/leer) usando Firestore REST
        // ------------------------------------------------------------------------

        public async Task<bool> PublishPresenceAsync(BelnelinSession session, BelnelinProjectRef project, string fileName, bool isOpen, CancellationToken ct = default)
        {
            // An absent or invalid session returns false before any request is sent.
            if (session == null || !session.IsValid) return false;

            // Con token y proyecto se avisa primero al servidor LOCAL; después se publica
            // igualmente en Firestore.
            if (!string.IsNullOrWhiteSpace(session.Token) && project != null && !string.IsNullOrWhiteSpace(project.ProjectId))
            {
                try
                {
                    // isOpen chooses between the heartbeat and leave endpoints, and the same flag
                    // sets the status field written to Firestore below.
                    var endpoint = isOpen ? "/api/presence/heartbeat" : "/api/presence/leave";
                    var localBody = new JObject
                    {
                        ["projectId"] = project.ProjectId,
                        ["origin"] = "escritorio",
                        ["fileName"] = fileName ?? "",
                    };
                    using (var req = new HttpRequestMessage(HttpMethod.Post, LocalServerBaseUrl + endpoint))
                    {
                        req.Content = new StringContent(localBody.ToString(Formatting.None), Encoding.UTF8, "application/json");
                        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.Token);
                        // The response is disposed without checking its status, so the local call
                        // never changes the result; only the Firestore outcome decides it.
                        using (var resp = await LocalHttp.SendAsync(req, ct).ConfigureAwait(false))
                        {
                        }
                    }
                }
                catch { /* servidor apagado o no disponible */ }
            }

            // Backoff anti-429: si seguimos en cooldown ni siquiera intentamos.
            if (IsFirestoreRateLimited) return false;

            try
            {
                // Build the presence doc — campo plano "u_<emailSlug>" por usuario
                var emailSlug = SanitizeFieldKey(session.Email + "_escritorio", "u_");
                // Timestamps use a fixed UTC format with milliseconds; the same string goes into
                // the user's record and into the document-level updatedAt.
                var nowIso = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

                // The user's presence record is serialized into one string field, so the document
                // stays a flat map from slug to JSON text that readers must parse.
                var fieldsObj = new JObject
                {
                    ["email"] = session.Email.Trim().ToLowerInvariant(),
                    ["userName"] = session.UserName,
                    ["projectId"] = project?.ProjectId ?? "",
                    ["projectCode"] = project?.ModelCode ?? "",
                    ["groupCode"] = project?.GroupCode ?? "",
                    ["origin"] = "escritorio",
                    ["fileName"] = fileName ?? "",
                    ["machine"] = Environment.MachineName,
                    ["status"] = isOpen ? "open" : "closed",
                    ["lastSeenMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    ["updatedAt"] = nowIso
                };

                var body = new JObject
                {
                    ["fields"] = new JObject
                    {
                        [emailSlug] = new JObject { ["stringValue"] = fieldsObj.ToString(Formatting.None) },
                        ["updatedAt"] = new JObject { ["stringValue"] = nowIso }
                    }
                };

                // The updateMask names only this user's field and updatedAt, so the PATCH leaves
                // every other user's presence field in the document unchanged.
                var url = $"{PresenceDocUrl}?updateMask.fieldPaths={Uri.EscapeDataString(emailSlug)}&updateMask.fieldPaths=updatedAt";
                using (var req = new HttpRequestMessage(HttpMethod.Patch, url))
                {
                    req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    using (var resp = await SharedHttp.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        // A 429 arms the backoff and reports failure; any other failure status
                        // returns false without touching the backoff.
                        if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                        {
                            TripFirestoreBackoff();
                            return false;
                        }
                        if (resp.IsSuccessStatusCode) ClearFirestoreBackoff();
                        return resp.IsSuccessStatusCode;
                    }
                }
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------------
        // 3) Incidencias / mensajes (leer + responder)
        // ------------------------------------------------------------------------

        // ------------------------------------------------------------------------
        // Pulse del servidor local: revisión del modelo + incidencias.
        // Devuelve Ok=false si no hay token o el servidor local no responde. Con Ok=true:
        //   - Rev, RevCode, Summary, Phase, Author, AuthorEmail → entrada modelRevs[projectId]
        //     del change-feed local (vacíos si no existe)
        //   - Incidents → items de /api/incidents/all, o null si esa llamada falla
        // ------------------------------------------------------------------------
        public async Task<(bool Ok, long Rev, string RevCode, string Summary, string Phase, string Author, string AuthorEmail, List<BelnelinIncident> Incidents)>
            TryFetchLocalPulseAsync(string projectId, BelnelinSession session, CancellationToken ct = default)
        {
            // Without a token the local server is not contacted and Ok is false.
            if (session == null || string.IsNullOrWhiteSpace(session.Token))
                return (false, 0L, "", "", "", "", "", null);

            var pid = SanitizeId(projectId);
            try
            {
                using (var feedReq = new HttpRequestMessage(HttpMethod.Get, LocalServerBaseUrl + "/api/change-feed"))
                {
                    feedReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.Token);
                    using (var feedResp = await LocalHttp.SendAsync(feedReq, ct).ConfigureAwait(false))
                    {
                        // A failed change-feed read fails the whole pulse, even though incidents
                        // come from a separate endpoint.
                        if (!feedResp.IsSuccessStatusCode) return (false, 0L, "", "", "", "", "", null);
                        var feedBody = JObject.Parse(await feedResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));

                        long rev = 0;
                        string revCode = "";
                        string summary = "";
                        // Defaults returned with Ok=true when the project id is blank or has no
                        // entry: rev 0, empty strings and phase "ready".
                        string phase = "ready";
                        string author = "";
                        string authorEmail = "";
                        if (!string.IsNullOrWhiteSpace(pid))
                        {
                            var revs = feedBody["modelRevs"] as JObject;
                            if (revs != null)
                            {
                                var entry = revs[pid] as JObject;
                                if (entry != null)
                                {
                                    rev = entry["rev"]?.Value<long>() ?? 0L;
                                    // A missing revCode is formatted from the id and rev only for
                                    // a positive rev; rev 0 leaves it empty.
                                    revCode = entry["revCode"]?.ToString() ?? (rev > 0 ? BelnelinVersion.FormatRevisionCode(pid, rev) : "");
                                    // Summary and author pass through SanitizeBrandText before
                                    // reaching the panel; the email is only trimmed and
                                    // lower-cased.
                                    summary = SanitizeBrandText(entry["summary"]?.ToString() ?? "");
                                    phase   = entry["phase"]?.ToString() ?? "ready";
                                    author  = SanitizeBrandText(entry["author"]?.ToString() ?? "");
                                    authorEmail = (entry["email"]?.ToString() ?? "").Trim().ToLowerInvariant();
                                }
                            }
                        }

                        // Las incidencias se traen del endpoint dedicado en una segunda llamada
                        // ligera. Si falla, se devuelve null.
                        List<BelnelinIncident> incidents = null;
                        // The incidents call has its own try, so its failure leaves incidents null
                        // while the revision data still returns with Ok=true; null therefore means
                        // unavailable, while an empty list means the server answered with no
                        // items.
                        try
                        {
                            using (var incReq = new HttpRequestMessage(HttpMethod.Get, LocalServerBaseUrl + "/api/incidents/all"))
                            {
                                incReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.Token);
                                using (var incResp = await LocalHttp.SendAsync(incReq, ct).ConfigureAwait(false))
                                {
                                    if (incResp.IsSuccessStatusCode)
                                    {
                                        var incBody = JObject.Parse(await incResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                                        var itemsArr = incBody["items"] as JArray;
                                        if (itemsArr != null)
                                            incidents = itemsArr.ToObject<List<BelnelinIncident>>() ?? new List<BelnelinIncident>();
                                    }
                                }
                            }
                        }
                        catch { /* silencioso: incidents queda null */ }

                        return (true, rev, revCode, summary, phase, author, authorEmail, incidents);
                    }
                }
            }
            catch
            {
                return (false, 0L, "", "", "", "", "", null);
            }
        }

        /// <summary>
        /// Versión livianísima del revisión check: bajo únicamente el campo `rev` del doc
        /// TES_INCIDENCIAS con `?mask.fieldPaths=rev`. Si el valor no es estrictamente mayor que
        /// el último visto localmente, el caller no debe descargar el JSON completo.
        /// Devuelve el número entero `rev` (0 si no es legible), o -1 si no se pudo leer (sin red,
        /// throttling 429, doc ausente, etc.). NUNCA lanza.</summary>
        public async Task<long> CheckIncidentsRevisionAsync(CancellationToken ct = default)
        {
            // During backoff this returns -1 without any request, the same value as a network
            // error.
            if (IsFirestoreRateLimited) return -1L;
            try
            {
                // mask.fieldPaths=rev asks Firestore to return only the rev field; the t parameter
                // makes each URL unique.
                var url = $"{IncidentsDocUrl}?mask.fieldPaths=rev&t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                using (var resp = await SharedHttp.GetAsync(url, ct).ConfigureAwait(false))
                {
                    if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    {
                        TripFirestoreBackoff();
                        return -1L; // 429: sentinela -1.
                    }
                    if (!resp.IsSuccessStatusCode) return -1L;
                    // Any success response clears the backoff, even when the body turns out to
                    // lack a readable rev.
                    ClearFirestoreBackoff();
                    var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    var doc = JObject.Parse(json);
                    // Firestore REST sends integers as integerValue with a string payload, and
                    // stringValue is accepted as well; a missing or non-numeric value yields 0,
                    // not -1.
                    var raw = doc["fields"]?["rev"]?["integerValue"]?.ToString()
                              ?? doc["fields"]?["rev"]?["stringValue"]?.ToString();
                    return long.TryParse(raw, out var v) ? v : 0L;
                }
            }
            catch { return -1L; }
        }

        /// <summary>
        /// Descarga el documento completo TES_INCIDENCIAS y devuelve la
        /// revisión global más los properties `p_*` de cada proyecto. Si el caller sólo necesita
        /// REVISIÓN, preferir <see cref="CheckIncidentsRevisionAsync"/> (mask.fieldPaths=rev) para
        /// ahorrar la descarga del JSON gigante.
        /// </summary>
        public async Task<(long Rev, List<BelnelinIncident> AllIncidents)> FetchAllIncidentsAsync(CancellationToken ct = default)
        {
            var result = new List<BelnelinIncident>();
            long rev = 0;
            // -1 here and in the failure paths means nothing was read, while 0 with an empty list
            // means the document was read but had no fields.
            if (IsFirestoreRateLimited) return (-1L, result); // sentinela -1.
            try
            {
                var urlDoc = $"{IncidentsDocUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                using (var resp = await SharedHttp.GetAsync(urlDoc, ct).ConfigureAwait(false))
                {
                    if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    {
                        TripFirestoreBackoff();
                        return (-1L, result); // el caller distingue -1 de 0.
                    }
                    if (!resp.IsSuccessStatusCode) return (-1L, result);
                    ClearFirestoreBackoff();
                    var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    var doc = JObject.Parse(json);
                    var fields = doc["fields"] as JObject;
                    if (fields == null) return (0L, result);

                    // Revisión global
                    var revStr = fields["rev"]?["integerValue"]?.ToString()
                                 ?? fields["rev"]?["stringValue"]?.ToString();
                    // A missing or unparsable rev leaves rev at 0, but incidents are still
                    // collected.
                    long.TryParse(revStr, out rev);

                    // Properties p_* (cada uno es un stringValue con un JSON array)
                    foreach (var prop in fields.Properties())
                    {
                        // Only fields prefixed p_ hold incident arrays, one per project in the
                        // form UpdateIncidentStatusAsync writes; rev, updatedAt and any other
                        // field are skipped.
                        if (!prop.Name.StartsWith("p_", StringComparison.Ordinal)) continue;
                        var raw = prop.Value?["stringValue"]?.ToString();
                        if (string.IsNullOrWhiteSpace(raw)) continue;
                        try
                        {
                            // Each array is parsed on its own, so one malformed project field
                            // drops only that project's incidents.
                            var list = JsonConvert.DeserializeObject<List<BelnelinIncident>>(raw);
                            if (list != null) result.AddRange(list);
                        }
                        catch { /* ignorar propiedad malformada */ }
                    }

                    // Crítico primero, luego por fecha descendente
                    result = result
                        .OrderByDescending(i => i.IsCritical ? 1 : 0)
                        .ThenByDescending(i => i.UpdatedAt ?? i.CreatedAt ?? "")
                        .ToList();

                    // The returned list is already sorted: critical incidents first, then newest
                    // by UpdatedAt, falling back to CreatedAt, with the timestamps compared as
                    // strings.
                    return (rev, result);
                }
            }
            catch
            {
                return (-1L, result); // error tecnico de red es sentinela -1.
            }
        }

        /// <summary>
        /// Read-modify-write on one project's p_ field: fetches only that field, edits the matching
        /// incident inside the parsed array, then PATCHes the whole array back with a new rev and
        /// updatedAt. Returns false when inputs or session are invalid, the field is missing or
        /// empty, no incident has the given id, or any request fails.
        /// </summary>
        public async Task<bool> UpdateIncidentStatusAsync(string projectId, string incidentId, string newStatus, string replyText, BelnelinSession session, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(incidentId) || session == null || !session.IsValid)
                return false;

            // The key comes from SanitizeFieldKey with prefix p_, the same form
            // FetchAllIncidentsAsync scans for; for example project "dt-mn" maps to field p_dt_mn.
            var pKey = SanitizeFieldKey(projectId, "p_");
            try
            {
                // GET del campo del proyecto (necesitamos el array entero para mutarlo y volver a mandar).
                var urlGet = $"{IncidentsDocUrl}?mask.fieldPaths={Uri.EscapeDataString(pKey)}&t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                using (var getResp = await SharedHttp.GetAsync(urlGet, ct).ConfigureAwait(false))
                {
                    if (!getResp.IsSuccessStatusCode) return false;
                    var getJson = await getResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    var doc = JObject.Parse(getJson);
                    var rawArr = doc["fields"]?[pKey]?["stringValue"]?.ToString();
                    if (string.IsNullOrWhiteSpace(rawArr)) return false;

                    var arr = JArray.Parse(rawArr);
                    // The id is compared case-insensitively; found is a reference into arr, so the
                    // edits below change the array that is serialized for the PATCH.
                    var found = (arr.OfType<JObject>().FirstOrDefault(x =>
                        string.Equals(x["id"]?.ToString(), incidentId, StringComparison.OrdinalIgnoreCase)));
                    if (found == null) return false;

                    var nowIso = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                    // A blank status keeps the current one and a blank reply adds nothing, but
                    // updatedAt is refreshed either way.
                    if (!string.IsNullOrWhiteSpace(newStatus)) found["status"] = newStatus.Trim();
                    if (!string.IsNullOrWhiteSpace(replyText))
                    {
                        // A reply is appended to the existing replies array or starts a new one;
                        // author name and email come from the session unchanged.
                        var replies = (found["replies"] as JArray) ?? new JArray();
                        replies.Add(new JObject
                        {
                            ["authorName"] = session.UserName,
                            ["authorEmail"] = session.Email,
                            ["text"] = replyText.Trim(),
                            ["createdAt"] = nowIso
                        });
                        found["replies"] = replies;
                    }
                    found["updatedAt"] = nowIso;

                    // PATCH del doc con el array actualizado y rev bump.
                    var newRev = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                    var body = new JObject
                    {
                        ["fields"] = new JObject
                        {
                            [pKey] = new JObject { ["stringValue"] = arr.ToString(Formatting.None) },
                            ["rev"] = new JObject { ["integerValue"] = newRev },
                            ["updatedAt"] = new JObject { ["stringValue"] = nowIso }
                        }
                    };

                    // The mask limits the PATCH to this project's field, rev and updatedAt,
                    // leaving other projects' p_ fields untouched.
                    var url = $"{IncidentsDocUrl}?updateMask.fieldPaths={Uri.EscapeDataString(pKey)}&updateMask.fieldPaths=rev&updateMask.fieldPaths=updatedAt";
                    using (var patchReq = new HttpRequestMessage(HttpMethod.Patch, url))
                    {
                        patchReq.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                        using (var patchResp = await SharedHttp.SendAsync(patchReq, ct).ConfigureAwait(false))
                        {
                            return patchResp.IsSuccessStatusCode;
                        }
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads one project's entry from the modelRevsJson field of the change-feed document.
        /// Every failure, including blank id, active backoff, 429, missing field or missing entry,
        /// returns rev 0 with empty strings, so callers cannot tell an error from an unknown
        /// project.
        /// </summary>
        public async Task<(long Rev, string RevCode, string Summary, string Phase, string Author, string AuthorEmail)> FetchModelRevisionAsync(string projectId, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(projectId) || IsFirestoreRateLimited)
                return (0, "", "", "", "", "");
            var pid = SanitizeId(projectId);
            try
            {
                // Pedimos solo el campo modelRevsJson para ahorrar cuota (no todo el change-feed).
                var url = $"{ChangeFeedDocUrl}?mask.fieldPaths=modelRevsJson&t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                using (var resp = await SharedHttp.GetAsync(url, ct).ConfigureAwait(false))
                {
                    if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    {
                        TripFirestoreBackoff();
                        return (0, "", "", "", "", "");
                    }
                    if (!resp.IsSuccessStatusCode) return (0, "", "", "", "", "");
                    ClearFirestoreBackoff();

                    var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    var doc = JObject.Parse(json);
                    var raw = doc["fields"]?["modelRevsJson"]?["stringValue"]?.ToString();
                    if (string.IsNullOrWhiteSpace(raw)) return (0, "", "", "", "", "");

                    // modelRevsJson is itself a JSON object stored as a string, keyed by sanitized
                    // project id, in the form PublishModelChangeOrderAsync writes.
                    var revs = JObject.Parse(raw);
                    var entry = revs[pid] as JObject;
                    if (entry == null) return (0, "", "", "", "", "");

                    var rev = entry["rev"]?.Value<long>() ?? 0L;
                    // Unlike the local pulse, revCode here is formatted from the id and rev even
                    // when rev is 0.
                    var revCode = entry["revCode"]?.ToString()
                                  ?? BelnelinVersion.FormatRevisionCode(pid, rev);
                    var summary = SanitizeBrandText(entry["summary"]?.ToString() ?? "");
                    var phase = entry["phase"]?.ToString() ?? "ready";
                    var author = SanitizeBrandText(entry["author"]?.ToString() ?? "");
                    var authorEmail = (entry["email"]?.ToString() ?? "").Trim().ToLowerInvariant();
                    return (rev, revCode, summary, phase, author, authorEmail);
                }
            }
            catch { return (0, "", "", "", "", ""); }
        }

        /// <summary>
        /// Publishes a model change in two stages: a POST to the local server when the session has
        /// a token, then a read-modify-write of the Firestore change feed that prepends an item and
        /// replaces the project's revision entry. Ok is true when either stage succeeded; Rev and
        /// RevCode are non-zero only once the Firestore stage has computed the next revision.
        /// </summary>
        public async Task<(bool Ok, long Rev, string RevCode)> PublishModelChangeOrderAsync(
            string projectId,
            string summary,
            string phase,
            BelnelinSession session,
            bool bumpRev = true,
            string zone = "",
            CancellationToken ct = default)
        {
            // A blank project id or summary returns failure before any request.
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(summary))
                return (false, 0, "");

            var pid = SanitizeId(projectId);
            var cleanSummary = SanitizeBrandText(summary);
            // The summary is cleaned before the 220-character cut, so the limit applies to the
            // text actually stored.
            if (cleanSummary.Length > 220) cleanSummary = cleanSummary.Substring(0, 220);
            // La zona viene del modelo enviante; si el caller no la pasa queda en blanco.
            var cleanZone = SanitizeBrandText(zone ?? "");

            // 1) Escribir en el servidor local (solo con sesión con token)
            bool localOk = false;
            if (session != null && !string.IsNullOrWhiteSpace(session.Token))
            {
                try
                {
                    var localObj = new JObject
                    {
                        ["projectId"] = pid,
                        ["projectCode"] = pid.ToUpperInvariant(),
                        ["source"] = "Escritorio",
                        ["action"] = "MODEL_SYNC",
                        ["phase"] = (phase == "syncing") ? "syncing" : "ready",
                        ["zone"] = cleanZone,
                        ["reloadTarget"] = "model",
                        ["summary"] = cleanSummary,
                    };
                    using (var req = new HttpRequestMessage(HttpMethod.Post, LocalServerBaseUrl + "/api/change-feed"))
                    {
                        req.Content = new StringContent(localObj.ToString(Formatting.None), Encoding.UTF8, "application/json");
                        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.Token);
                        using (var resp = await LocalHttp.SendAsync(req, ct).ConfigureAwait(false))
                        {
                            // The local result is carried into every later exit, so a Firestore
                            // failure still reports success when the local server accepted the
                            // order.
                            localOk = resp.IsSuccessStatusCode;
                        }
                    }
                }
                catch { /* servidor local caído → seguir con Firestore */ }
            }

            // 2) Publicar en Firestore. Si Firestore ya nos dio 429 no seguimos golpeando.
            if (IsFirestoreRateLimited) return (localOk, 0, "");

            // GET/PATCH a Firestore usan SharedHttp (timeout 5 s) y, si responden 429, arman backoff.
            try
            {
                // Leer doc actual, parsear items + modelRevsJson.
                var getUrl = $"{ChangeFeedDocUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                using (var getResp = await SharedHttp.GetAsync(getUrl, ct).ConfigureAwait(false))
                {
                    // A 429 on the read arms the backoff and stops before anything is written.
                    if (getResp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    {
                        TripFirestoreBackoff();
                        return (localOk, 0, "");
                    }
                    JArray items = new JArray();
                    JObject modelRevs = new JObject();
                    // On a successful read the current items and revisions are parsed so the new
                    // order is merged into them rather than replacing them; an unparsable field
                    // aborts the publish.
                    if (getResp.IsSuccessStatusCode)
                    {
                        ClearFirestoreBackoff();
                        var getJson = await getResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                        var doc = JObject.Parse(getJson);
                        var rawItems = doc["fields"]?["itemsJson"]?["stringValue"]?.ToString();
                        var rawRevs = doc["fields"]?["modelRevsJson"]?["stringValue"]?.ToString();
                        // Un feed ilegible no se pisa con solo la orden nueva (se perderían historial y revisiones).
                        if (!string.IsNullOrWhiteSpace(rawItems)) { try { items = JArray.Parse(rawItems); } catch { return (localOk, 0, ""); } }
                        if (!string.IsNullOrWhiteSpace(rawRevs)) { try { modelRevs = JObject.Parse(rawRevs); } catch { return (localOk, 0, ""); } }
                    }
                    // Solo un documento inexistente (404) empieza vacío; otro fallo de lectura no publica.
                    else if (getResp.StatusCode != System.Net.HttpStatusCode.NotFound) return (localOk, 0, "");

                    // ---- Rev incremental e idempotente ─────────────────────
                    // El rev SOLO se incrementa cuando bumpRev = true. Cualquier otra llamada
                    // notifica con la misma rev (mínimo 1).
                    var prevRev = modelRevs[pid]?["rev"]?.Value<long?>() ?? 0L;
                    // Worked values: a previous rev of 4 gives 5 with bumpRev and 4 without; a
                    // project with no entry (0) gives 1 either way, so the first published rev is
                    // 1.
                    var nextRev = bumpRev ? Math.Max(1L, prevRev + 1L) : Math.Max(1L, prevRev);
                    var revCode = BelnelinVersion.FormatRevisionCode(pid, nextRev);

                    var nowIso = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                    var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var authorName = SanitizeBrandText(session?.UserName ?? Environment.UserName);
                    // Without a session the author falls back to the operating-system user name
                    // and the email stays empty.
                    var authorEmail = session?.Email ?? "";

                    // phase is stored as "syncing" only for that exact value; anything else, null
                    // included, becomes "ready".
                    var newItem = new JObject
                    {
                        ["id"] = $"chg_dt_{nowMs}",
                        ["ts"] = nowMs,
                        ["timestamp"] = nowIso,
                        ["projectId"] = pid,
                        ["projectCode"] = pid.ToUpperInvariant(),
                        ["modelRev"] = nextRev,
                        ["revCode"] = revCode,
                        ["version"] = BelnelinVersion.AppVersion,
                        ["source"] = "Escritorio",
                        ["action"] = "MODEL_SYNC",
                        ["phase"] = (phase == "syncing") ? "syncing" : "ready",
                        ["zone"] = cleanZone,
                        ["reloadTarget"] = "model",
                        ["summary"] = cleanSummary,
                        ["userName"] = authorName,
                        ["email"] = authorEmail
                    };

                    // Insertar al inicio + truncar a 35.
                    var newItems = new JArray { newItem };
                    // The new item goes first and at most 34 older items follow, so the feed keeps
                    // the 35 newest entries in newest-first order; entries that are not objects
                    // are dropped.
                    foreach (var it in items.OfType<JObject>().Take(34)) newItems.Add(it);

                    // Actualizar modelRevsJson.
                    modelRevs[pid] = new JObject
                    {
                        ["rev"] = nextRev,
                        ["revCode"] = revCode,
                        ["phase"] = newItem["phase"],
                        ["zone"] = cleanZone,
                        ["reloadTarget"] = "model",
                        ["summary"] = cleanSummary,
                        ["source"] = "Escritorio",
                        ["author"] = authorName,
                        ["email"] = authorEmail,
                        ["updatedAt"] = nowIso,
                        ["ts"] = nowMs
                    };

                    // The project's revision entry is replaced as a whole while other projects'
                    // entries stay as read; the document-level rev is the current milliseconds,
                    // not the project rev.
                    var patchBody = new JObject
                    {
                        ["fields"] = new JObject
                        {
                            ["itemsJson"] = new JObject { ["stringValue"] = newItems.ToString(Formatting.None) },
                            ["modelRevsJson"] = new JObject { ["stringValue"] = modelRevs.ToString(Formatting.None) },
                            ["rev"] = new JObject { ["integerValue"] = nowMs.ToString() },
                            ["latestVersion"] = new JObject { ["stringValue"] = BelnelinVersion.AppVersion },
                            ["updatedAt"] = new JObject { ["stringValue"] = nowIso }
                        }
                    };
                    // updateMask lists exactly the five fields written, so any other field of the
                    // change-feed document survives the PATCH.
                    var patchUrl = $"{ChangeFeedDocUrl}?updateMask.fieldPaths=itemsJson&updateMask.fieldPaths=modelRevsJson&updateMask.fieldPaths=rev&updateMask.fieldPaths=latestVersion&updateMask.fieldPaths=updatedAt";
                    using (var patchReq = new HttpRequestMessage(HttpMethod.Patch, patchUrl))
                    {
                        patchReq.Content = new StringContent(patchBody.ToString(Formatting.None), Encoding.UTF8, "application/json");
                        using (var patchResp = await SharedHttp.SendAsync(patchReq, ct).ConfigureAwait(false))
                        {
                            // On a 429 the computed revision is returned even though Firestore did
                            // not store it, with Ok taken from the local stage.
                            if (patchResp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                            {
                                TripFirestoreBackoff();
                                return (localOk, nextRev, revCode); // rev local se reporta como éxito parcial.
                            }
                            // Any other status returns the computed revision, with Ok true if
                            // either Firestore or the local server accepted the order.
                            return (patchResp.IsSuccessStatusCode || localOk, nextRev, revCode);
                        }
                    }
                }
            }
            catch { return (localOk, 0, ""); }
        }
    }
}
