using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using RevitMcpAddin.Belnelin;

namespace RevitMcpAddin.UI
{
    /// <summary>
    /// Mini ventana flotante tipo "toast" que avisa de incidencias nuevas.
    /// Se queda siempre visible (sin bloquear el modelo) y se auto-cierra a los
    /// 18 segundos. Mantiene un único toast vivo: si llega una nueva asignación
    /// mientras hay uno abierto, lo actualiza en lugar de apilar otro.
    /// </summary>
    public partial class IncidentAlertToastWindow : Window
    {
        /// <summary>
        /// The single live toast. It is cleared on Closed, so the next call builds a new window.
        /// </summary>
        private static IncidentAlertToastWindow? _instance;

        private readonly DispatcherTimer _autoCloseTimer;
        private long? _locateElementId;

        /// <summary>
        /// Muestra (o actualiza) el toast con las incidencias nuevas. La lista
        /// debe venir ordenada por prioridad: se destaca la primera.
        /// </summary>
        public static void ShowAlerts(List<BelnelinIncident> incidents)
        {
            if (incidents == null || incidents.Count == 0) return;

            // The live window is reused even before it has loaded. Closed clears the reference.
            if (_instance != null)
            {
                _instance.BindAlerts(incidents);
            }
            else
            {
                _instance = new IncidentAlertToastWindow(incidents);
                _instance.Show();
            }
        }

        /// <summary>
        /// Muestra (o actualiza) el toast para una notificación nueva.
        /// Si ya hay una ventana abierta, la reutiliza para no apilar avisos.
        /// </summary>
        public static void ShowRevisionAlert(string revCode, string projectCode, string author, string summary)
        {
            if (string.IsNullOrWhiteSpace(revCode))
                return;

            // Needed only to construct the window, whose BindAlerts requires a non-empty list.
            // BindRevision then overwrites every text.
            var incidents = new List<BelnelinIncident>
            {
                new BelnelinIncident
                {
                    Code = revCode,
                    ProjectCode = string.IsNullOrWhiteSpace(projectCode) ? "TES" : projectCode,
                    ViewLabel = string.IsNullOrWhiteSpace(author) ? "Nueva revisión" : author,
                    Comment = string.IsNullOrWhiteSpace(summary)
                        ? "Nueva revisión disponible en Belnelin."
                        : summary,
                    Priority = "Normal",
                    Status = "Pendiente"
                }
            };

            if (_instance != null)
            {
                _instance.BindRevision(revCode, projectCode, author, summary);
            }
            else
            {
                _instance = new IncidentAlertToastWindow(incidents);
                // Runs after the constructor's BindAlerts, so the revision texts win and Locate is
                // hidden.
                _instance.BindRevision(revCode, projectCode, author, summary);
                _instance.Show();
            }
        }

        private void BindRevision(string revCode, string projectCode, string author, string summary)
        {
            TxtHeader.Text = "Nueva revisión · " + revCode;

            var project = string.IsNullOrWhiteSpace(projectCode) ? "TES" : projectCode;
            var authorText = string.IsNullOrWhiteSpace(author) ? "Equipo Belnelin" : author;
            TxtMeta.Text = project + " · " + authorText;
            TxtComment.Text = string.IsNullOrWhiteSpace(summary)
                ? "Hay cambios nuevos sincronizados en el modelo."
                : summary;

            // A revision has no element to locate.
            _locateElementId = null;
            BtnLocate.Visibility = Visibility.Collapsed;

            // Stop then Start restarts the full 18 s countdown for each new alert.
            _autoCloseTimer.Stop();
            _autoCloseTimer.Start();

            // Before the window is shown, ActualWidth and ActualHeight are 0. The Loaded handler
            // repositions it once it has a size.
            PositionBottomRight();
        }

        private IncidentAlertToastWindow(List<BelnelinIncident> incidents)
        {
            InitializeComponent();

            _autoCloseTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(18)
            };
            _autoCloseTimer.Tick += (_, __) =>
            {
                _autoCloseTimer.Stop();
                Close();
            };

            Loaded += (_, __) => PositionBottomRight();
            // Clearing the static reference keeps ShowAlerts and ShowRevisionAlert from reusing a
            // closed window.
            Closed += (_, __) =>
            {
                _autoCloseTimer.Stop();
                _instance = null;
            };

            BindAlerts(incidents);
        }

        /// <summary>
        /// First throws on an empty list. The sort is stable, so the featured item is the first
        /// critical incident in caller order, or the first item if none is critical.
        /// </summary>
        private void BindAlerts(List<BelnelinIncident> incidents)
        {
            // Muestra la más prioritaria (marcada IsCritical) como tarjeta
            // principal, con recuento si hay más de una.
            var featured = incidents
                .OrderByDescending(i => i.IsCritical ? 1 : 0)
                .First();

            TxtHeader.Text = incidents.Count == 1
                ? "Incidencia asignada · " + featured.Code
                : $"{incidents.Count} incidencias nuevas asignadas";

            // Falls back to the upper-cased ProjectId when no project code is set.
            var project = string.IsNullOrWhiteSpace(featured.ProjectCode)
                ? featured.ProjectId.ToUpperInvariant()
                : featured.ProjectCode;
            var urgency = featured.IsCritical ? "CRÍTICO · " : "";
            TxtMeta.Text = urgency + project + " · " + featured.ViewLabel;
            TxtComment.Text = featured.Comment;

            // Locate is shown only when a numeric element id resolves.
            _locateElementId = featured.ResolveNumericElementId();
            BtnLocate.Visibility = _locateElementId.HasValue ? Visibility.Visible : Visibility.Collapsed;

            _autoCloseTimer.Stop();
            _autoCloseTimer.Start();

            PositionBottomRight();
        }

        private void PositionBottomRight()
        {
            var workArea = SystemParameters.WorkArea;
            Left = workArea.Right - ActualWidth - 12;
            Top  = workArea.Bottom - ActualHeight - 12;
        }

        private void BtnLocate_Click(object sender, RoutedEventArgs e)
        {
            if (_locateElementId.HasValue)
            {
                BelnelinIncidentMonitorService.Instance.LocateElementInModel(_locateElementId.Value);
            }
        }

        private void BtnOpenMonitor_Click(object sender, RoutedEventArgs e)
        {
            IncidentMonitorWindow.ShowOrActivate();
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
