using System.Windows;

namespace RevitMcpAddin.UI
{
    /// <summary>
    /// Diálogo de texto simple: muestra la pregunta (varias líneas), propone un valor y devuelve lo escrito en Result.
    /// Cancelar (IsCancel) cierra con DialogResult = false y deja Result en null.
    /// </summary>
    public partial class McpInputDialog : Window
    {
        public string Result { get; private set; }

        public McpInputDialog(string prompt, string defaultValue)
        {
            InitializeComponent();
            TxtPrompt.Text = prompt;
            TxtInput.Text = defaultValue ?? "";
            Loaded += (_, __) => { TxtInput.Focus(); TxtInput.SelectAll(); };
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Result = TxtInput.Text;
            DialogResult = true;
        }
    }
}
