/*
 * A single-instance WPF window that shows the Belnelin sign-in state, the context of the open
 * model, and a filterable list of incident cards with per-card actions. ShowOrActivate either
 * builds the window or brings the existing one forward. The constructor hooks the monitor
 * service's session, incident and document-context events, and the Closed handler removes those
 * hooks and clears the static instance. Every event is queued onto the dispatcher and ends in
 * RenderAll, which rebuilds the header, context line, filter counts, cards and footer from the
 * service's current state. Filter buttons only change _activeFilter and re-render, while the
 * status combo, locate and sign-in/out buttons call the service without redrawing themselves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RevitMcpAddin.Belnelin;

namespace RevitMcpAddin.UI
{
    public partial class IncidentMonitorWindow : Window
    {
        /// <summary>
        /// The one window handed out by ShowOrActivate. It is null before the first call and after
        /// that window closes.
        /// </summary>
        private static IncidentMonitorWindow _instance;

        public static IncidentMonitorWindow ShowOrActivate()
        {
            // A new window is built when none is stored or the stored one is not loaded. Otherwise
            // the existing one is focused and restored from minimized, so a call while it is
            // loaded never opens a second copy.
            if (_instance == null || !_instance.IsLoaded)
            {
                _instance = new IncidentMonitorWindow();
                _instance.Show();
            }
            else
            {
                _instance.Activate();
                if (_instance.WindowState == WindowState.Minimized) _instance.WindowState = WindowState.Normal;
            }
            return _instance;
        }

        // "MINE" | "PROJECT" | "ALL" — Proyecto filtra por projectId/groupCode
        private string _activeFilter = "MINE";

        /// <summary>
        /// Private, so windows are only created through ShowOrActivate, which keeps _instance in
        /// step with what is on screen.
        /// </summary>
        private IncidentMonitorWindow()
        {
            InitializeComponent();

            var svc = BelnelinIncidentMonitorService.Instance;
            // These handlers attach to the service singleton. The Closed handler must remove all
            // three, or the service would keep the closed window alive and keep queuing renders on
            // it.
            svc.Session.SessionChanged += OnStateChanged;
            svc.IncidentsUpdated += OnIncidentsChanged;
            svc.DocumentContextChanged += OnIncidentsChanged;

            // Renders the cached snapshot at once, then awaits a forced poll only when signed in.
            // This handler does not render again after the poll returns.
            Loaded += async (_, __) =>
            {
                RenderAll();
                if (svc.Session.IsSignedIn)
                {
                    await svc.PollIncidentsNowAsync(true, CancellationToken.None);
                }
            };

            Closed += (_, __) =>
            {
                svc.Session.SessionChanged -= OnStateChanged;
                svc.IncidentsUpdated -= OnIncidentsChanged;
                svc.DocumentContextChanged -= OnIncidentsChanged;
                // Clearing the field makes the next ShowOrActivate build a fresh window instead of
                // activating a closed one.
                _instance = null;
            };
        }

        private void OnStateChanged(BelnelinSession _)
        {
            // BeginInvoke queues RenderAll on this window's dispatcher at Background priority. The
            // raising code returns immediately, and controls are only touched on the dispatcher
            // thread, whichever thread raised the event.
            Dispatcher.BeginInvoke(new Action(RenderAll), DispatcherPriority.Background);
        }

        private void OnIncidentsChanged()
        {
            Dispatcher.BeginInvoke(new Action(RenderAll), DispatcherPriority.Background);
        }

        /// <summary>
        /// Rebuilds the whole view from scratch on every call, reading the session, the open
        /// document and the incident snapshot afresh. Repeated calls are harmless, which is why
        /// every event and button simply calls it again.
        /// </summary>
        private void RenderAll()
        {
            var svc = BelnelinIncidentMonitorService.Instance;
            var session = svc.Session.CurrentSession;
            var doc = svc.CurrentDoc;

            // Session Header
            if (session != null && session.IsValid)
            {
                TxtUserName.Text = session.UserName;
                TxtUserEmail.Text = session.Email;
                BtnSignIn.Visibility = Visibility.Collapsed;
                BtnSignOut.Visibility = Visibility.Visible;
            }
            else
            {
                TxtUserName.Text = "Sin sesión";
                TxtUserEmail.Text = "Inicia sesión con Google";
                BtnSignIn.Visibility = Visibility.Visible;
                BtnSignOut.Visibility = Visibility.Collapsed;
            }

            // Contexto de proyecto supervisado (trazabilidad en modelo / gestor de registro)
            if (doc != null && doc.IsInBelnelin)
            {
                // Online means a valid session. For example, model "ABC" with cloud rev "R02" in
                // phase "syncing" reads "ABC · Rev. R02 (Sincronizando...) · En línea". When
                // offline, the syncing note is dropped and the mandatory-login banner is shown.
                var proj = doc.BelnelinProject;
                string modelCode = proj.ModelCode;
                bool online = session != null && session.IsValid;
                string cloudRev = !string.IsNullOrWhiteSpace(svc.CloudModelRevCode) ? " · Rev. " + svc.CloudModelRevCode : "";
                string syncing = string.Equals(svc.CloudModelPhase, "syncing", StringComparison.OrdinalIgnoreCase) ? " (Sincronizando...)" : "";

                DotProject.Fill = online ? BrushGreen : BrushRed;
                TxtProjectContext.Text = online ? modelCode + cloudRev + syncing + " · En línea" : modelCode + cloudRev + " · En Belnelin (falta sesión)";

                BannerMandatoryLogin.Visibility = online ? Visibility.Collapsed : Visibility.Visible;
                TxtMandatoryBanner.Text = "Abriste " + modelCode + ". Inicia sesión para registrar tu acceso en Belnelin.";
            }
            else if (doc != null && doc.HasDocument)
            {
                // A document is open but not linked to Belnelin, so it gets a neutral gray dot and
                // no login banner.
                DotProject.Fill = BrushGray;
                TxtProjectContext.Text = doc.Title + " · Fuera de Belnelin";
                BannerMandatoryLogin.Visibility = Visibility.Collapsed;
            }
            else
            {
                DotProject.Fill = BrushGray;
                TxtProjectContext.Text = "Sin archivo abierto";
                BannerMandatoryLogin.Visibility = Visibility.Collapsed;
            }

            // Incidents filtering
            var all = svc.GetIncidentsSnapshot();
            // Assigned incidents are computed whatever the active filter is, because their pending
            // count always labels the Mine button.
            var mine = all.Where(i => svc.IsAssignedToCurrentUser(i)).ToList();
            // An empty project id or group code disables that half of the match below. An incident
            // qualifies if either one matches, case-insensitively. With no Belnelin model open,
            // both are empty and the Project list is always empty.
            string openPid = doc?.BelnelinProject?.ProjectId ?? "";
            string openGroup = doc?.BelnelinProject?.GroupCode ?? "";
            var proj_filtered = all
                .Where(i => (!string.IsNullOrEmpty(openPid) && string.Equals(i.ProjectId, openPid, StringComparison.OrdinalIgnoreCase))
                         || (!string.IsNullOrEmpty(openGroup) && string.Equals(i.GroupCode, openGroup, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // Only open incidents count here, while the Project and All buttons show totals that
            // include closed ones. For example, 5 assigned with 2 closed gives "Mis asignadas
            // (3)".
            int pendingMine = mine.Count(i => !i.IsClosedStatus);

            BtnFilterMine.Content = $"Mis asignadas ({pendingMine})";
            BtnFilterProject.Content = $"Proyecto ({proj_filtered.Count})";
            BtnFilterAll.Content = $"Todas ({all.Count})";

            // Update Filter visual
            StyleFilterButton(BtnFilterMine, _activeFilter == "MINE");
            StyleFilterButton(BtnFilterProject, _activeFilter == "PROJECT");
            StyleFilterButton(BtnFilterAll, _activeFilter == "ALL");

            // Render cards
            IncidentsContainer.Children.Clear();

            // Without a valid session, the counts and button styles above are still updated. The
            // list is then replaced by a sign-in prompt, and the method returns before the
            // versioned footer is built.
            if (session == null || !session.IsValid)
            {
                IncidentsContainer.Children.Add(BuildEmptyMessage("Inicia sesión con Google para consultar tus incidencias y recibir alertas."));
                TxtFooterStatus.Text = "Esperando inicio de sesión";
                return;
            }

            // Any filter value other than PROJECT or ALL falls back to the assigned list.
            List<BelnelinIncident> filteredList = _activeFilter switch
            {
                "PROJECT" => proj_filtered,
                "ALL" => all,
                _ => mine
            };

            if (filteredList.Count == 0)
            {
                string msg = _activeFilter == "MINE" ? "No tienes incidencias asignadas."
                           : _activeFilter == "PROJECT" ? "Sin incidencias para el proyecto abierto."
                           : "Sin incidencias registradas.";
                IncidentsContainer.Children.Add(BuildEmptyMessage(msg));
            }
            else
            {
                foreach (var inc in filteredList)
                {
                    IncidentsContainer.Children.Add(BuildIncidentCard(inc));
                }
            }

            // One less than the tracker's revision, never negative. A revision of 1 or below adds
            // nothing, and a revision of 4 adds " · +3 loc".
            long missedCount = Math.Max(0, ModelChangeTracker.CurrentRevision - 1);
            string missedAttr = missedCount > 0 ? " · +" + missedCount + " loc" : "";
            // The local-server marker takes precedence. The rate-limit note only appears when the
            // cloud is in use.
            string srv = svc.UsingLocalServer ? " · :8028" : (svc.Cloud.IsFirestoreRateLimited ? " · Nube pausada" : "");

            string docCode = doc?.BelnelinProject?.ModelCode ?? doc?.Title ?? "";
            // The cloud revision code wins when present. Otherwise a code is formatted from the
            // model code (or the document title) and the local revision. If neither a cloud code
            // nor a document code exists, the label is empty.
            string revLabel = !string.IsNullOrWhiteSpace(svc.CloudModelRevCode) ? " · Rev. " + svc.CloudModelRevCode : (!string.IsNullOrWhiteSpace(docCode) ? " · Rev. " + BelnelinVersion.FormatRevisionCode(docCode, ModelChangeTracker.CurrentRevision, BelnelinVersion.RevisionDigits) : "");
            TxtFooterStatus.Text = $"{BelnelinVersion.AppVersion}{revLabel}{missedAttr}{srv} · {DateTime.Now:HH:mm:ss} · {pendingMine} pendientes";
        }

        /// <summary>
        /// Active buttons get the primary fill with white text. The others get muted colours and a
        /// gray border.
        /// </summary>
        private static void StyleFilterButton(Button btn, bool active)
        {
            btn.Background = active ? BrushPrimary : BrushMutedBg;
            btn.Foreground = active ? Brushes.White : BrushMutedFg;
            btn.BorderBrush = active ? BrushPrimary : BrushBorder;
        }

        /// <summary>
        /// Builds a centred, wrapped notice card used for the sign-in prompt and for empty lists.
        /// </summary>
        private static UIElement BuildEmptyMessage(string text)
        {
            var b = new Border
            {
                Background = Brushes.White,
                BorderBrush = BrushBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 6, 0, 0)
            };
            b.Child = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = BrushMutedFg,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            return b;
        }

        /// <summary>
        /// Critical incidents that are still open get a red, thicker border. A closed critical
        /// incident is drawn like any other closed one.
        /// </summary>
        private UIElement BuildIncidentCard(BelnelinIncident inc)
        {
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = inc.IsCritical && !inc.IsClosedStatus ? BrushRed : BrushBorder,
                BorderThickness = new Thickness(inc.IsCritical && !inc.IsClosedStatus ? 1.5 : 1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(11),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var cardStack = new StackPanel();

            // Row 1: Code & Status
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The project label falls back to the upper-cased ProjectId when ProjectCode is blank.
            // The same value is also used in the Web button's address.
            string projCode = string.IsNullOrWhiteSpace(inc.ProjectCode) ? inc.ProjectId.ToUpperInvariant() : inc.ProjectCode;
            var codeText = new TextBlock
            {
                Text = inc.Code + " · " + projCode,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A))
            };
            headerGrid.Children.Add(codeText);

            // Colour priority is closed (green) first, then critical (red), then the muted
            // default. The text prefix "Crítico" likewise appears only for open critical
            // incidents.
            var statusPill = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 1),
                Background = inc.IsClosedStatus ? new SolidColorBrush(Color.FromRgb(0xDC, 0xFC, 0xE7)) : (inc.IsCritical ? new SolidColorBrush(Color.FromRgb(0xFE, 0xE2, 0xE2)) : BrushMutedBg)
            };
            statusPill.Child = new TextBlock
            {
                Text = inc.IsCritical && !inc.IsClosedStatus ? "Crítico · " + inc.Status : inc.Status,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = inc.IsClosedStatus ? new SolidColorBrush(Color.FromRgb(0x16, 0x65, 0x34)) : (inc.IsCritical ? BrushRed : BrushMutedFg)
            };
            Grid.SetColumn(statusPill, 1);
            headerGrid.Children.Add(statusPill);

            cardStack.Children.Add(headerGrid);

            // Row 2: Comment
            cardStack.Children.Add(new TextBlock
            {
                Text = inc.Comment,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1E, 0x29, 0x3B)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 5)
            });

            // Row 3: ViewLabel + author / assignee
            string meta = inc.ViewLabel ?? "";
            // Assignee and author are appended only when non-blank, each with its own Spanish
            // label.
            if (!string.IsNullOrWhiteSpace(inc.Assignee)) meta += " · Ejecuta: " + inc.Assignee;
            if (!string.IsNullOrWhiteSpace(inc.AuthorName)) meta += " · Por: " + inc.AuthorName;
            cardStack.Children.Add(new TextBlock
            {
                Text = meta,
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 7)
            });

            // Row 4: Interaction & Actions
            var actionsGrid = new Grid();
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Quick status update combo
            var statusBox = new ComboBox { FontSize = 11, Height = 25, Margin = new Thickness(0, 0, 6, 0) };
            var statuses = new[] { "Pendiente", "En revisión", "Resuelta", "Aprobado", "Rechazado" };
            foreach (var s in statuses) statusBox.Items.Add(s);
            // A status not found in the list, compared case-insensitively, shows as "Pendiente".
            // The selection is set before SelectionChanged is attached, so this initial choice
            // never sends an update.
            statusBox.SelectedItem = statuses.FirstOrDefault(s => string.Equals(s, inc.Status, StringComparison.OrdinalIgnoreCase)) ?? "Pendiente";
            statusBox.SelectionChanged += async (_, __) =>
            {
                string selected = statusBox.SelectedItem?.ToString();
                // Choosing the status the incident already has does nothing, so reopening the
                // combo on the current value makes no service call.
                if (string.IsNullOrWhiteSpace(selected) || string.Equals(selected, inc.Status, StringComparison.OrdinalIgnoreCase)) return;
                // The card itself is not redrawn here; it only changes when a later RenderAll
                // runs.
                TxtFooterStatus.Text = "Actualizando " + inc.Code + "...";
                await BelnelinIncidentMonitorService.Instance.UpdateIncidentAsync(inc.ProjectId, inc.Id, selected, "");
            };
            actionsGrid.Children.Add(statusBox);

            // View / Locate button
            var elemId = inc.ResolveNumericElementId();
            if (elemId.HasValue)
            {
                var btnLocate = new Button
                {
                    Content = "Ubicar",
                    Padding = new Thickness(9, 3, 9, 3),
                    Margin = new Thickness(0, 0, 6, 0),
                    FontSize = 11,
                    Background = BrushMutedBg,
                    BorderBrush = BrushBorder,
                    Foreground = BrushMutedFg,
                    Cursor = Cursors.Hand
                };
                btnLocate.Click += (_, __) =>
                {
                    BelnelinIncidentMonitorService.Instance.LocateElementInModel(elemId.Value);
                };
                Grid.SetColumn(btnLocate, 1);
                actionsGrid.Children.Add(btnLocate);
            }

            // Open Cloud button
            var btnWeb = new Button
            {
                Content = "Web ↗",
                Padding = new Thickness(9, 3, 9, 3),
                FontSize = 11,
                Background = BrushMutedBg,
                BorderBrush = BrushBorder,
                Foreground = BrushPrimary,
                Cursor = Cursors.Hand
            };
            btnWeb.Click += (_, __) =>
            {
                // The project label is escaped with Uri.EscapeDataString before it is put into the
                // address. Any exception from starting the browser is caught and dropped, so a
                // failed launch shows no message.
                string url = "https://incidencias-portal.example/proyecto/" + Uri.EscapeDataString(projCode);
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            };
            Grid.SetColumn(btnWeb, 2);
            actionsGrid.Children.Add(btnWeb);

            cardStack.Children.Add(actionsGrid);
            card.Child = cardStack;
            return card;
        }

        private void BtnSignIn_Click(object sender, RoutedEventArgs e)
        {
            // Empty when the open model is not a Belnelin project.
            string modelCode = BelnelinIncidentMonitorService.Instance.CurrentDoc?.BelnelinProject?.ModelCode ?? "";
            // Only starts the browser login. The header changes once the session raises
            // SessionChanged and the subscribed handler re-renders.
            BelnelinIncidentMonitorService.Instance.Session.StartGoogleLogin(modelCode);
            TxtFooterStatus.Text = "Completa el acceso con Google en el navegador...";
        }

        private void BtnSignOut_Click(object sender, RoutedEventArgs e)
        {
            // No direct re-render happens here; the view updates through the SessionChanged
            // subscription.
            BelnelinIncidentMonitorService.Instance.Session.SignOut();
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            TxtFooterStatus.Text = "Sincronizando incidencias...";
            // The catalog refresh is forced and awaited before the forced poll. The window then
            // renders directly, which also replaces the "Sincronizando" footer text.
            await BelnelinIncidentMonitorService.Instance.Cloud.RefreshCatalogIfStaleAsync(true, CancellationToken.None);
            await BelnelinIncidentMonitorService.Instance.PollIncidentsNowAsync(true, CancellationToken.None);
            RenderAll();
        }

        private void BtnFilterMine_Click(object sender, RoutedEventArgs e)
        {
            // Each filter button only stores its key and re-renders. The key must match the
            // strings tested in RenderAll.
            _activeFilter = "MINE";
            RenderAll();
        }

        private void BtnFilterProject_Click(object sender, RoutedEventArgs e)
        {
            _activeFilter = "PROJECT";
            RenderAll();
        }

        private void BtnFilterAll_Click(object sender, RoutedEventArgs e)
        {
            _activeFilter = "ALL";
            RenderAll();
        }

        /// <summary>
        /// Static colour brushes shared by every window and every card built by this class.
        /// </summary>
        private static readonly Brush BrushPrimary = new SolidColorBrush(Color.FromRgb(0x03, 0x69, 0xA1));
        private static readonly Brush BrushMutedBg = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
        private static readonly Brush BrushMutedFg = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55));
        private static readonly Brush BrushBorder = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
        private static readonly Brush BrushGreen = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));
        private static readonly Brush BrushRed = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
        private static readonly Brush BrushGray = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
    }
}
