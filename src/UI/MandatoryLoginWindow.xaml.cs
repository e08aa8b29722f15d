/*
 * Shows at most one login prompt when a project opens and the shared session is not signed in.
 * ShowForProject either refreshes and activates the open window or creates a new one. The window
 * closes itself when the session reports a valid sign-in. On close it unsubscribes and clears the
 * static instance so the next call builds a fresh window.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using RevitMcpAddin.Belnelin;

namespace RevitMcpAddin.UI
{
    public partial class MandatoryLoginWindow : Window
    {
        /// <summary>
        /// The one open window, or null; the Closed handler resets it.
        /// </summary>
        private static MandatoryLoginWindow _instance;
        private BelnelinProjectRef _project;

        public static void ShowForProject(BelnelinProjectRef project)
        {
            if (BelnelinIncidentMonitorService.Instance.Session.IsSignedIn) return;

            if (_instance != null && _instance.IsLoaded)
            {
                _instance.UpdateProject(project);
                _instance.Activate();
                return;
            }

            _instance = new MandatoryLoginWindow(project);
            _instance.Show();
        }

        private MandatoryLoginWindow(BelnelinProjectRef project)
        {
            InitializeComponent();
            UpdateProject(project);

            BelnelinIncidentMonitorService.Instance.Session.SessionChanged += OnSessionChanged;
            Closed += (_, __) =>
            {
                // Unsubscribing stops the long-lived session from holding a reference to the
                // closed window.
                BelnelinIncidentMonitorService.Instance.Session.SessionChanged -= OnSessionChanged;
                _instance = null;
            };
        }

        private void UpdateProject(BelnelinProjectRef project)
        {
            _project = project;
            // Falls back from ModelCode to GroupCode to a fixed label.
            var projectName = project?.ModelCode ?? project?.GroupCode ?? "Proyecto activo";
            TxtProjectPrompt.Text = $"Abriste {projectName}, registrado en Belnelin. Inicia sesión para registrar tu acceso y recibir alertas de incidencias.";
        }

        private void OnSessionChanged(BelnelinSession session)
        {
            if (session != null && session.IsValid)
            {
                // Queued on the window's dispatcher, so Close runs on the UI thread whichever
                // thread raises the event.
                Dispatcher.BeginInvoke(new Action(() => Close()), DispatcherPriority.Background);
            }
        }

        private void BtnGoogleLogin_Click(object sender, RoutedEventArgs e)
        {
            // Empty when neither code exists.
            var projectCode = _project?.ModelCode ?? _project?.GroupCode ?? "";
            BelnelinIncidentMonitorService.Instance.Session.StartGoogleLogin(projectCode);
            TxtStatus.Text = "Completa el acceso con Google en el navegador...";
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
