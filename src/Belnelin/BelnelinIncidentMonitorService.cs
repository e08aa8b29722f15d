/*
 * Tracks the active Revit document, matches it to a cloud project, publishes the user's presence
 * and polls incidents and model revisions for that project. Document notifications and session
 * changes each start background work with Task.Run. A 10-second PeriodicTimer loop, started by
 * Start or StartBackgroundLoop, repeats the poll and sends a presence heartbeat once 120 seconds
 * have passed since the last one. A poll tries the local pulse first and falls back to remote
 * fetches only when it fails, limited to one per minute unless forced. Shared state sits behind
 * _stateLock, and listeners learn of changes through IncidentsUpdated and DocumentContextChanged.
 * Fingerprints of incidents already alerted are saved to a JSON file, so the same toast is not
 * raised again after a restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMcpAddin.UI;

namespace RevitMcpAddin.Belnelin
{
    public sealed class BelnelinIncidentMonitorService
    {
        /// <summary>
        /// JSON array of incident fingerprints that have already raised a toast. It is read once by
        /// the constructor and rewritten by SaveSeenFingerprints.
        /// </summary>
        private static readonly string SeenFile = System.IO.Path.Combine(BelnelinCloudClient.LocalDataDir, "seen_incidents.json");
        public static BelnelinIncidentMonitorService Instance { get; } = new BelnelinIncidentMonitorService();

        /// <summary>
        /// Instance field initializers run before this body, so Session, _stateLock and
        /// _seenFingerprints already exist when the file is loaded and the handler is subscribed.
        /// </summary>
        private BelnelinIncidentMonitorService()
        {
            LoadSeenFingerprints();
            Session.SessionChanged += OnSessionChanged;
        }

        public BelnelinCloudClient Cloud { get; } = new BelnelinCloudClient();
        public BelnelinSessionService Session { get; } = new BelnelinSessionService();

        private readonly object _stateLock = new object();
        private ActiveDocumentSnapshot _currentDoc = new ActiveDocumentSnapshot();
        private List<BelnelinIncident> _allIncidents = new List<BelnelinIncident>();
        /// <summary>
        /// Uses ordinal comparison. A fingerprint includes status and UpdatedAt, so an incident
        /// that changes produces a new entry and alerts again.
        /// </summary>
        private HashSet<string> _seenFingerprints = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// -1 means no incident revision has been fetched yet, so the first comparison in
        /// PollIncidentsNowAsync can never match.
        /// </summary>
        private long _lastKnownRev = -1;
        private long _cloudModelRev = 0;
        private string _cloudModelRevCode = "";
        private string _cloudModelPhase = "";
        private string _cloudModelProjectId = "";
        /// <summary>
        /// Local revision at which the last change order was published. It starts at 1, which
        /// NotifyDocumentSaved treats as the document's opening.
        /// </summary>
        private long _lastOrderLocalRev = 1;
        private DateTime _lastHeartbeatUtc = DateTime.MinValue;
        /// <summary>
        /// MinValue lets the first unforced remote poll pass the 60-second throttle.
        /// </summary>
        private DateTime _lastRemotePollUtc = DateTime.MinValue;
        private bool _usingLocalServer = false;
        private Dispatcher _uiDispatcher;
        private CancellationTokenSource _cts;
        private Task _bgLoopTask;

        public event Action IncidentsUpdated;

        /// <summary>
        /// Returns the shared reference. This class replaces the snapshot as a whole and never
        /// mutates it, so callers can read its fields without holding the lock.
        /// </summary>
        public ActiveDocumentSnapshot CurrentDoc { get { lock (_stateLock) return _currentDoc; } }
        public event Action DocumentContextChanged;
        public long CloudModelRev { get { lock (_stateLock) return _cloudModelRev; } }
        public string CloudModelRevCode { get { lock (_stateLock) return _cloudModelRevCode; } }
        public string CloudModelPhase { get { lock (_stateLock) return _cloudModelPhase; } }
        public bool UsingLocalServer { get { lock (_stateLock) return _usingLocalServer; } }

        /// <summary>
        /// Shallow copy: the list can be enumerated while a poll replaces _allIncidents, but the
        /// incident objects are still shared.
        /// </summary>
        public List<BelnelinIncident> GetIncidentsSnapshot()
        {
            lock (_stateLock) return new List<BelnelinIncident>(_allIncidents);
        }

        /// <summary>
        /// Both sides are trimmed and lowercased. An assignee email, when present, decides the
        /// match, and the name is then ignored. Example: an incident with no email and assignee "
        /// Lead " matches a session whose UserName is "lead".
        /// </summary>
        public bool IsAssignedToCurrentUser(BelnelinIncident inc)
        {
            var s = Session.CurrentSession;
            if (inc == null || s == null || !s.IsValid) return false;

            var myEmail = (s.Email ?? "").Trim().ToLowerInvariant();
            var myName = (s.UserName ?? "").Trim().ToLowerInvariant();
            var assigneeEmail = (inc.AssigneeEmail ?? "").Trim().ToLowerInvariant();
            var assigneeName = (inc.Assignee ?? "").Trim().ToLowerInvariant();

            if (!string.IsNullOrEmpty(assigneeEmail)) return string.Equals(assigneeEmail, myEmail, StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(assigneeName)) return string.Equals(assigneeName, myName, StringComparison.OrdinalIgnoreCase);
            return false;
        }

        public List<BelnelinIncident> GetMyPendingIncidents()
        {
            // Filters the copied list down to incidents that are assigned to the signed-in user
            // and are not closed.
            return GetIncidentsSnapshot().Where(i => IsAssignedToCurrentUser(i) && !i.IsClosedStatus).ToList();
        }

        public void Start(Dispatcher uiDispatcher)
        {
            // A second call does nothing. If StartBackgroundLoop ran first, _uiDispatcher stays
            // null and DispatchToUiThread falls back to Application.Current.
            if (_bgLoopTask != null) return;
            _uiDispatcher = uiDispatcher ?? Dispatcher.CurrentDispatcher;
            StartBackgroundLoop();
        }

        /// <summary>
        /// Arranca solo el bucle de sondeo y presencia, sin dispatcher: para un anfitrión sin WPF,
        /// donde Start(Dispatcher) no puede ni llamarse. Las ventanas siguen pasando por DispatchUi.
        /// </summary>
        public void StartBackgroundLoop()
        {
            // This is an idempotence guard, not a lock, and only the first call creates the token
            // source and the loop task.
            if (_bgLoopTask != null) return;
            _cts = new CancellationTokenSource();
            _bgLoopTask = Task.Run(() => BackgroundLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            // Cancels the loop first. It then publishes offline presence synchronously, blocking
            // the caller for up to 1.2 seconds, and swallows every error.
            try { _cts?.Cancel(); } catch { }
            try
            {
                var sess = Session.CurrentSession;
                var doc = CurrentDoc;
                if (sess != null && sess.IsValid && doc.IsInBelnelin)
                {
                    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1200));
                    Cloud.PublishPresenceAsync(sess, doc.BelnelinProject, doc.Title, false, timeoutCts.Token).GetAwaiter().GetResult();
                }
            }
            catch { }
        }

        public void NotifyDocumentActivated(Document doc, bool isFreshOpen)
        {
            if (doc == null || doc.IsFamilyDocument) return;
            // Values are read from the Document here, on the calling thread, so the Task.Run body
            // below works only with plain strings. Each read defaults to "" if it throws.
            string title = "", pathName = "", centralPath = "";
            bool isWorkshared = false;
            try { title = doc.Title ?? ""; } catch { }
            try { pathName = doc.PathName ?? ""; } catch { }
            try
            {
                isWorkshared = doc.IsWorkshared;
                if (isWorkshared)
                {
                    var mp = doc.GetWorksharingCentralModelPath();
                    if (mp != null) centralPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp) ?? "";
                }
            }
            catch { }

            // Fire-and-forget. Catalog refresh, project matching, presence and polling all run off
            // the calling thread, and any exception is left unobserved.
            _ = Task.Run(async () =>
            {
                await Cloud.RefreshCatalogIfStaleAsync(false, CancellationToken.None).ConfigureAwait(false);
                BelnelinProjectRef matched;
                Cloud.TryMatchBelnelinProject(title, pathName, centralPath, out matched);

                var snap = new ActiveDocumentSnapshot
                {
                    HasDocument = true,
                    Title = title,
                    PathName = pathName,
                    CentralPath = centralPath,
                    IsWorkshared = isWorkshared,
                    BelnelinProject = matched,
                    UpdatedUtc = DateTime.UtcNow
                };

                bool changed = false;
                lock (_stateLock)
                {
                    // Counts as a change when either the matched project id or the title differs,
                    // ignoring case. Switching between two documents of the same project is
                    // therefore still a change.
                    changed = !string.Equals(_currentDoc?.BelnelinProject?.ProjectId, matched?.ProjectId, StringComparison.OrdinalIgnoreCase) ||
                              !string.Equals(_currentDoc?.Title, title, StringComparison.OrdinalIgnoreCase);
                    _currentDoc = snap;
                }

                // Raised on every activation, even when changed is false, and outside the lock.
                DocumentContextChanged?.Invoke();

                if (snap.IsInBelnelin)
                {
                    // Without a session there is no presence and no polling. The login window
                    // opens only on a fresh open or a real context change, so re-activating the
                    // same document does not reopen it.
                    if (!Session.IsSignedIn)
                    {
                        if (isFreshOpen || changed)
                        {
                            DispatchUi(() => MandatoryLoginWindow.ShowForProject(snap.BelnelinProject));
                        }
                        return;
                    }

                    await Cloud.PublishPresenceAsync(Session.CurrentSession, snap.BelnelinProject, snap.Title, true, CancellationToken.None).ConfigureAwait(false);
                    _lastHeartbeatUtc = DateTime.UtcNow;
                    // A fresh open forces the remote fetch and skips the 60-second throttle.
                    await PollIncidentsNowAsync(forceFetch: isFreshOpen).ConfigureAwait(false);
                }
            });
        }

        public void NotifyDocumentClosing(Document doc)
        {
            if (doc == null || doc.IsFamilyDocument) return;
            string title = "";
            try { title = doc.Title ?? ""; } catch { }

            ActiveDocumentSnapshot prev;
            lock (_stateLock)
            {
                prev = _currentDoc;
                // Cleared only when the closing document is the tracked one, matched by title.
                // Closing another document leaves the snapshot untouched.
                if (string.Equals(_currentDoc?.Title, title, StringComparison.OrdinalIgnoreCase))
                {
                    _currentDoc = new ActiveDocumentSnapshot { HasDocument = false };
                }
            }

            DocumentContextChanged?.Invoke();

            var sess = Session.CurrentSession;
            // Offline only for the tracked document; a different one closing leaves presence open.
            if (sess != null && sess.IsValid && prev != null && prev.IsInBelnelin && string.Equals(prev.Title, title, StringComparison.OrdinalIgnoreCase))
            {
                _ = Task.Run(() => Cloud.PublishPresenceAsync(sess, prev.BelnelinProject, prev.Title, false, CancellationToken.None));
            }
        }

        /// <summary>
        /// Al guardar o sincronizar con el central un documento de Belnelin (con sesión), publica
        /// una orden de cambio "ready" con el resumen de los ids cambiados desde la orden anterior.
        /// </summary>
        public void NotifyDocumentSaved(Document doc)
        {
            if (doc == null || doc.IsFamilyDocument) return;
            string title = "";
            try { title = doc.Title ?? ""; } catch { }
            var sess = Session.CurrentSession;
            var cur = CurrentDoc;
            if (sess == null || !sess.IsValid || !cur.IsInBelnelin || !string.Equals(cur.Title, title, StringComparison.OrdinalIgnoreCase)) return;

            // El historial se lee aquí, en el hilo de Revit que guarda. La revisión local 1 es la
            // apertura; una anterior mayor que la actual es de otro documento.
            long since, rev = ModelChangeTracker.CurrentRevision;
            // Example: the last order was at revision 5 and the tracker is now at 9, so since = 5
            // and 9 is stored. If another document later saves at revision 3, then 9 > 3, so since
            // = 1.
            lock (_stateLock) { since = _lastOrderLocalRev > rev ? 1 : _lastOrderLocalRev; _lastOrderLocalRev = rev; }
            string summary;
            // When the tracker cannot supply deltas from that revision, the summary only cites the
            // current local revision.
            if (ModelChangeTracker.CanProvideDelta(since, out var deltas))
            {
                var (added, updated, deleted) = ModelChangeTracker.AggregateDeltas(deltas);
                var a = added.ToList(); var u = updated.ToList();
                // Takes the first 8 ids in added, updated, deleted order. Example: 3 added, 10
                // updated and 0 deleted lists 8 ids, and because 13 > 8 the text ends with ", …)".
                var ids = a.Concat(u).Concat(deleted).Take(8).ToList();
                summary = $"Modelo guardado: {a.Count} nuevos, {u.Count} modificados, {deleted.Count} eliminados" +
                          (ids.Count > 0 ? " (ids " + string.Join(", ", ids) + (a.Count + u.Count + deleted.Count > ids.Count ? ", …)" : ")") : "");
            }
            else
            {
                summary = $"Modelo guardado: cambios hasta la revisión local {rev}";
            }
            var project = cur.BelnelinProject;
            // project and summary are captured before Task.Run. The publish is fire-and-forget,
            // and its result is not checked.
            _ = Task.Run(() => Cloud.PublishModelChangeOrderAsync(project.ProjectId, summary, "ready", sess, true, "", CancellationToken.None));
        }

        /// <summary>
        /// A valid new session republishes presence and forces a poll. Otherwise only
        /// IncidentsUpdated fires, and the stored list stays as it is: IsAssignedToCurrentUser
        /// returns false without a valid session, so assignment-based views come out empty.
        /// </summary>
        private void OnSessionChanged(BelnelinSession newSession)
        {
            _ = Task.Run(async () =>
            {
                var doc = CurrentDoc;
                if (newSession != null && newSession.IsValid)
                {
                    if (doc.IsInBelnelin)
                    {
                        await Cloud.PublishPresenceAsync(newSession, doc.BelnelinProject, doc.Title, true, CancellationToken.None).ConfigureAwait(false);
                        _lastHeartbeatUtc = DateTime.UtcNow;
                    }
                    await PollIncidentsNowAsync(forceFetch: true).ConfigureAwait(false);
                }
                else
                {
                    IncidentsUpdated?.Invoke();
                }
            });
        }

        private void ApplyModelRevisionSnapshot(string projectId, string projectCode, long mRev, string mCode, string mSummary,
            string mPhase, string mAuthor, string mAuthorEmail, string myEmail)
        {
            // Responses without a positive revision or a code are ignored entirely.
            if (mRev <= 0 || string.IsNullOrWhiteSpace(mCode)) return;

            bool revisionChanged = false;
            bool newRevAlert = false;
            lock (_stateLock)
            {
                var sameProject = string.Equals(_cloudModelProjectId, projectId, StringComparison.OrdinalIgnoreCase);
                // For a project not seen before, prevRev is 0, so its first revision never raises
                // a toast.
                var prevRev = sameProject ? _cloudModelRev : 0;
                revisionChanged = !sameProject ||
                                  mRev != _cloudModelRev ||
                                  !string.Equals(_cloudModelRevCode, mCode, StringComparison.OrdinalIgnoreCase) ||
                                  !string.Equals(_cloudModelPhase, mPhase, StringComparison.OrdinalIgnoreCase);

                // A toast needs the same project, a known earlier revision and a strictly larger
                // new one, authored by someone else or by no one. Example: stored 12, incoming 13
                // from another email gives a toast. The same revision from my email gives none.
                if (sameProject && prevRev > 0 && mRev > prevRev)
                {
                    if (string.IsNullOrWhiteSpace(mAuthorEmail) || !string.Equals(mAuthorEmail, myEmail, StringComparison.OrdinalIgnoreCase))
                        newRevAlert = true;
                }

                // Stored when the project changes or the revision does not go backwards. Example:
                // with 13 stored, an incoming 12 for the same project keeps 13.
                if (!sameProject || mRev >= _cloudModelRev)
                {
                    _cloudModelProjectId = projectId;
                    _cloudModelRev = mRev;
                    _cloudModelRevCode = mCode;
                    _cloudModelPhase = mPhase;
                }
            }

            if (revisionChanged) DocumentContextChanged?.Invoke();

            if (newRevAlert)
            {
                DispatchUi(() => IncidentAlertToastWindow.ShowRevisionAlert(mCode, projectCode, mAuthor, mSummary));
            }
        }

        private void ApplyIncidentsList(List<BelnelinIncident> items)
        {
            if (items == null) return;

            // The caller's list is kept by reference, and listeners are told before alerts are
            // worked out.
            lock (_stateLock) _allIncidents = items;
            IncidentsUpdated?.Invoke();

            var newAlerts = new List<BelnelinIncident>();
            bool addedSeen = false;
            lock (_stateLock)
            {
                foreach (var it in items)
                {
                    // HashSet.Add is the novelty test: it returns false for a fingerprint seen
                    // earlier, including one loaded from disk, so that incident is not alerted
                    // again.
                    if (!it.IsClosedStatus && IsAssignedToCurrentUser(it) && _seenFingerprints.Add(it.Fingerprint))
                    {
                        newAlerts.Add(it);
                        addedSeen = true;
                    }
                }
            }
            // Saved outside the lock, because SaveSeenFingerprints takes the lock itself.
            if (addedSeen) SaveSeenFingerprints();

            if (newAlerts.Count > 0)
            {
                DispatchUi(() => IncidentAlertToastWindow.ShowAlerts(newAlerts));
            }
        }

        public async Task PollIncidentsNowAsync(bool forceFetch = false, CancellationToken ct = default)
        {
            var sess = Session.CurrentSession;
            if (sess == null || !sess.IsValid) return;

            var curDoc = CurrentDoc;
            var activePid = curDoc?.BelnelinProject?.ProjectId ?? "";
            // When the project has no ModelCode, the uppercased project id is used as the display
            // code.
            var activeCode = curDoc?.BelnelinProject?.ModelCode ?? activePid.ToUpperInvariant();
            var myEmail = (sess.Email ?? "").Trim().ToLowerInvariant();

            var (localOk, localRev, localCode, localSummary, localPhase, localAuthor, localAuthorEmail, localIncidents) =
                await Cloud.TryFetchLocalPulseAsync(activePid, sess, ct).ConfigureAwait(false);

            // When the local pulse answers, the revision and incidents come only from it. The
            // remote path, its throttle and the rate-limit check are all skipped.
            if (localOk)
            {
                bool wasUsingLocal;
                lock (_stateLock) { wasUsingLocal = _usingLocalServer; _usingLocalServer = true; }
                // Listeners hear only the switch to local. Falling back to remote below clears the
                // flag without an event.
                if (!wasUsingLocal) DocumentContextChanged?.Invoke();

                if (curDoc != null && curDoc.IsInBelnelin && localRev > 0)
                {
                    ApplyModelRevisionSnapshot(activePid, activeCode, localRev, localCode, localSummary, localPhase, localAuthor, localAuthorEmail, myEmail);
                }
                if (localIncidents != null)
                {
                    ApplyIncidentsList(localIncidents);
                }
                return;
            }
            else
            {
                lock (_stateLock) _usingLocalServer = false;
            }

            if (Cloud.IsFirestoreRateLimited) return;

            // Example: if the last remote poll was 45 seconds ago and the call is not forced, it
            // returns here.
            if (!forceFetch && (DateTime.UtcNow - _lastRemotePollUtc) < TimeSpan.FromSeconds(60))
                return;

            // Stamped before the fetches, so a failed fetch still waits out the full 60 seconds.
            _lastRemotePollUtc = DateTime.UtcNow;

            if (curDoc != null && curDoc.IsInBelnelin)
            {
                var (mRev, mCode, mSummary, mPhase, mAuthor, mAuthorEmail) =
                    await Cloud.FetchModelRevisionAsync(activePid, ct).ConfigureAwait(false);
                if (mRev > 0 && !string.IsNullOrWhiteSpace(mCode))
                {
                    ApplyModelRevisionSnapshot(activePid, activeCode, mRev, mCode, mSummary, mPhase, mAuthor, mAuthorEmail, myEmail);
                }
            }

            var rev = await Cloud.CheckIncidentsRevisionAsync(ct).ConfigureAwait(false);
            // A negative revision means the check failed, and the current list is kept.
            if (rev < 0) return;
            // The full fetch is skipped only when the revision is unchanged and a list is already
            // held. An empty list is always refetched.
            if (!forceFetch && rev == _lastKnownRev && _allIncidents.Count > 0) return;

            var (revOut, items) = await Cloud.FetchAllIncidentsAsync(ct).ConfigureAwait(false);
            if (revOut < 0) return;
            _lastKnownRev = revOut;

            ApplyIncidentsList(items);
        }

        public async Task<bool> UpdateIncidentAsync(string projectId, string incidentId, string newStatus, string replyText = "")
        {
            var sess = Session.CurrentSession;
            if (sess == null || !sess.IsValid) return false;

            bool ok = await Cloud.UpdateIncidentStatusAsync(projectId, incidentId, newStatus, replyText, sess, CancellationToken.None).ConfigureAwait(false);
            // After a successful update, a forced poll reloads the list so the new status shows
            // without waiting for the timer.
            if (ok) await PollIncidentsNowAsync(forceFetch: true).ConfigureAwait(false);
            return ok;
        }

        public void LocateElementInModel(long elementIdValue)
        {
            if (elementIdValue <= 0 || App.CurrentRequestHandler == null || App.CurrentExternalEvent == null)
                return;

            // The Revit API is used only from the queued callback. Enqueue must come before Raise
            // so the handler finds the work when the external event runs.
            App.CurrentRequestHandler.TaskQueue.Enqueue((UIApplication uiApp) =>
            {
                try
                {
                    var uidoc = uiApp?.ActiveUIDocument;
                    if (uidoc?.Document == null) return;

                    var eid = new ElementId(elementIdValue);
                    var el = uidoc.Document.GetElement(eid);
                    // Ids that do not exist in the active document are ignored without selecting
                    // anything.
                    if (el == null) return;

                    uidoc.Selection.SetElementIds(new List<ElementId> { eid });
                    uidoc.ShowElements(eid);
                }
                catch { }
            });
            App.CurrentExternalEvent.Raise();
        }

        private async Task BackgroundLoopAsync(CancellationToken ct)
        {
            // Forces a catalog refresh once at startup, then does one forced poll if a session
            // already exists.
            try { await Cloud.RefreshCatalogIfStaleAsync(true, ct).ConfigureAwait(false); }
            catch { }

            if (Session.IsSignedIn)
            {
                try { await PollIncidentsNowAsync(forceFetch: true, ct).ConfigureAwait(false); }
                catch { }
            }

            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
            try
            {
                // Ticks never overlap: the next wait starts only after the body finishes.
                // Cancelling the token ends the wait with OperationCanceledException.
                while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                {
                    var sess = Session.CurrentSession;
                    var doc = CurrentDoc;

                    if (sess != null && sess.IsValid)
                    {
                        await PollIncidentsNowAsync(false, ct).ConfigureAwait(false);

                        // A heartbeat is sent only for a project document and only after 120
                        // seconds, so about every twelfth tick.
                        if (doc.IsInBelnelin && (DateTime.UtcNow - _lastHeartbeatUtc) >= TimeSpan.FromSeconds(120))
                        {
                            await Cloud.PublishPresenceAsync(sess, doc.BelnelinProject, doc.Title, true, ct).ConfigureAwait(false);
                            _lastHeartbeatUtc = DateTime.UtcNow;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        private void DispatchUi(Action action)
        {
            if (action == null) return;
            // Un anfitrión sin WPF falla ya al compilar DispatchToUiThread: ese fallo también se
            // descarta aquí, como cualquier otro del envío a la UI.
            try { DispatchToUiThread(action); }
            catch { }
        }

        private void DispatchToUiThread(Action action)
        {
            // An explicit dispatcher wins over the application's. The action runs inline when
            // already on that thread or when there is no dispatcher, and is otherwise queued at
            // Background priority.
            var dispatcher = _uiDispatcher ?? global::System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.BeginInvoke(action, DispatcherPriority.Background);
            else
                action();
        }

        private void LoadSeenFingerprints()
        {
            try
            {
                if (System.IO.File.Exists(SeenFile))
                {
                    var arr = JsonConvert.DeserializeObject<List<string>>(System.IO.File.ReadAllText(SeenFile, System.Text.Encoding.UTF8));
                    // Only the last 500 entries of the file are kept. A missing, unreadable or
                    // null file leaves the empty set.
                    if (arr != null) lock (_stateLock) _seenFingerprints = new HashSet<string>(arr.TakeLast(500), StringComparer.Ordinal);
                }
            }
            catch { }
        }

        private void SaveSeenFingerprints()
        {
            try
            {
                System.IO.Directory.CreateDirectory(BelnelinCloudClient.LocalDataDir);
                List<string> toSave;
                // Caps the saved list at 500 entries, matching the load limit.
                lock (_stateLock) toSave = _seenFingerprints.TakeLast(500).ToList();
                System.IO.File.WriteAllText(SeenFile, JsonConvert.SerializeObject(toSave), System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }
}
