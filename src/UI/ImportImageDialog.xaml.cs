/*
 * Collects an image file, a target view name and the placement values for a Revit image, then
 * exposes them as read-only properties once the window closes. The constructor fills the view list
 * from the document, previews any existing image and seeds the text boxes. Width and height follow
 * the image's aspect ratio while the proportional box is checked, and the rotation slider and text
 * box mirror each other. The shared _suppressEvents flag stops these handlers from re-firing one
 * another when code writes to a control. Nothing is written to the document here; the caller reads
 * Confirmed first and then the values.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Microsoft.Win32;

namespace RevitMcpAddin.UI
{
    /// <summary>
    /// Diálogo WPF para importar una imagen en Revit.
    /// Permite seleccionar archivo, elegir vista y ajustar tamaño/posición/rotación.
    /// </summary>
    public partial class ImportImageDialog : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// Set to true around every write to a control made by code, so the TextChanged and
        /// ValueChanged handlers return early instead of rewriting the other box and looping.
        /// </summary>
        private bool _suppressEvents = false;

        // ── Resultado ──────────────────────────────────────────────────────
        public bool    Confirmed     { get; private set; } = false;
        /// <summary>
        /// Set only when LoadImagePreview decodes a file successfully, so it can be non-null even
        /// when the dialog is cancelled.
        /// </summary>
        public string? ImagePath     { get; private set; }
        public string? ViewName      { get; private set; }
        /// <summary>
        /// These five values are assigned only in BtnInsert_Click and stay 0 if the dialog is
        /// cancelled.
        /// </summary>
        public double  WidthMm       { get; private set; }
        public double  HeightMm      { get; private set; }
        public double  XMm           { get; private set; }
        public double  YMm           { get; private set; }
        public double  RotationDeg   { get; private set; }

        // Ratio original para mantener proporción
        private double _nativeAspect = 1.0;

        // ── Constructor ────────────────────────────────────────────────────
        public ImportImageDialog(
            Document     doc,
            string?      existingImagePath = null,
            double       widthMm = 0,
            double       heightMm = 0,
            double       xMm = 0,
            double       yMm = 0,
            double       rotationDeg = 0)
        {
            // Must run first, because LoadViews and LoadImagePreview both touch named controls.
            InitializeComponent();
            _doc = doc;
            LoadViews();

            // Si ya hay una imagen existente, mostrarla
            if (!string.IsNullOrWhiteSpace(existingImagePath) &&
                File.Exists(existingImagePath))
            {
                // The preview runs before the values are seeded below, so the passed sizes replace
                // any 300 mm default it wrote; a widthMm of 0 ends up as "0" again.
                LoadImagePreview(existingImagePath);
                TxtDialogTitle.Text = "Editar Imagen en Revit";
                BtnInsert.Content   = "✅  Aplicar Cambios";
            }

            // Inicializar con valores recibidos
            _suppressEvents  = true;
            // Non-positive sizes show as "0", and F0 rounds to whole millimetres, so 150.6 shows
            // as "151".
            TxtWidth.Text    = widthMm > 0  ? widthMm.ToString("F0")  : "0";
            TxtHeight.Text   = heightMm > 0 ? heightMm.ToString("F0") : "0";
            TxtX.Text        = xMm.ToString("F0");
            TxtY.Text        = yMm.ToString("F0");
            TxtRotation.Text = rotationDeg.ToString("F0");
            // The slider is set while events are suppressed so its ValueChanged handler does not
            // rewrite the text box.
            SliderRotation.Value = rotationDeg;
            _suppressEvents  = false;
        }

        // ── Vista ──────────────────────────────────────────────────────────
        private void LoadViews()
        {
            try
            {
                // Only view names are kept, sorted by view type name and then by name, so ViewName
                // identifies a view by name alone; templates, schedules and sheets are left out.
                var views = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate &&
                                v.ViewType != ViewType.Schedule &&
                                v.ViewType != ViewType.ColumnSchedule &&
                                v.ViewType != ViewType.PanelSchedule &&
                                v.ViewType != ViewType.DrawingSheet)
                    .OrderBy(v => v.ViewType.ToString())
                    .ThenBy(v => v.Name)
                    .Select(v => v.Name)
                    .ToList();

                CmbViews.ItemsSource = views;

                // Seleccionar vista activa
                View? active = _doc.ActiveView;
                // The active view is preselected only if its name survived the filter; for
                // example, an active sheet falls back to the first item.
                if (active != null && views.Contains(active.Name))
                    CmbViews.SelectedItem = active.Name;
                else if (views.Count > 0)
                    CmbViews.SelectedIndex = 0;
            }
            catch
            {
                // If collecting views throws for any reason, this placeholder becomes the only
                // choice and is returned as ViewName.
                CmbViews.ItemsSource = new[] { "(Vista activa)" };
                CmbViews.SelectedIndex = 0;
            }
        }

        // ── Vista previa ───────────────────────────────────────────────────
        private void LoadImagePreview(string path)
        {
            try
            {
                var bmp   = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource  = new Uri(path);
                // OnLoad decodes the whole image at EndInit, so the preview no longer depends on
                // the file after this point.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // Only the width is fixed, so WPF scales the height to keep the image's
                // proportions.
                bmp.DecodePixelWidth = 220; // thumbnail grande
                bmp.EndInit();
                // Assigned only after the decode succeeds, so a failed file keeps the previous path.
                ImagePath = path;

                ImgPreview.Source     = bmp;
                ImgPreview.Visibility = Visibility.Visible;
                PlaceholderBox.Visibility = Visibility.Collapsed;

                // Calcular ratio nativo
                _nativeAspect = (double)bmp.PixelWidth / bmp.PixelHeight;

                TxtFileName.Text  = Path.GetFileName(path);
                // The thumbnail is always 220 px wide, so the real size is read from the file's
                // first frame.
                using (var fs = File.OpenRead(path))
                {
                    var frame = BitmapDecoder.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.None).Frames[0];
                    TxtImageSize.Text = $"{frame.PixelWidth} × {frame.PixelHeight} px";
                }

                // Si no hay dimensiones, poner defaults proporcionales
                _suppressEvents = true;
                // The default applies only when the width parses as exactly 0, and it uses the
                // thumbnail's ratio. For example, 1920×1080 decodes to about 220×124, giving a
                // ratio near 1.774 and a height of (int)(300 / 1.774) = 169. Non-numeric text is
                // left as it is.
                if (double.TryParse(TxtWidth.Text, out double wCur) && wCur == 0)
                {
                    TxtWidth.Text  = "300";
                    TxtHeight.Text = ((int)(300 / _nativeAspect)).ToString();
                }
                _suppressEvents = false;

                TxtStatus.Text     = "Ajusta los parámetros y pulsa Insertar.";
                // Insert becomes usable only after a successful load; a failure leaves it in its
                // earlier state.
                BtnInsert.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // A failed load keeps the previous ImagePath and preview.
                TxtStatus.Text = $"Error cargando imagen: {ex.Message}";
            }
        }

        // ── Seleccionar archivo ────────────────────────────────────────────
        private void BtnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            // This uses the WinForms file dialog, which the using declaration disposes when the
            // handler returns.
            using var dlg = new System.Windows.Forms.OpenFileDialog
            {
                Title  = "Seleccionar imagen",
                Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.tiff;*.tif|Todos|*.*"
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                LoadImagePreview(dlg.FileName);
        }

        // ── Proporción ─────────────────────────────────────────────────────
        private void TxtWidth_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_suppressEvents) return;
            // Before any image is loaded the ratio stays 1.0, so height simply copies width.
            if (ChkProportional.IsChecked == true && _nativeAspect > 0)
            {
                if (double.TryParse(TxtWidth.Text, out double w) && w > 0)
                {
                    _suppressEvents = true;
                    // The result is truncated, not rounded: width 500 with ratio 1.774 gives
                    // 281.85, shown as 281. Editing back and forth can drift by a millimetre.
                    TxtHeight.Text = ((int)(w / _nativeAspect)).ToString();
                    _suppressEvents = false;
                }
            }
        }

        private void TxtHeight_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_suppressEvents) return;
            if (ChkProportional.IsChecked == true && _nativeAspect > 0)
            {
                if (double.TryParse(TxtHeight.Text, out double h) && h > 0)
                {
                    _suppressEvents = true;
                    // This is the inverse of the width handler: width = height × ratio, also
                    // truncated.
                    TxtWidth.Text = ((int)(h * _nativeAspect)).ToString();
                    _suppressEvents = false;
                }
            }
        }

        private void ChkProportional_Changed(object sender, System.Windows.RoutedEventArgs e) { }

        // ── Rotación slider ────────────────────────────────────────────────
        private void SliderRotation_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressEvents) return;
            _suppressEvents = true;
            // The slider's fractional value is truncated, so 45.9 shows as "45".
            TxtRotation.Text = ((int)SliderRotation.Value).ToString();
            _suppressEvents = false;
        }

        private void TxtRotation_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_suppressEvents) return;
            if (double.TryParse(TxtRotation.Text, out double deg))
            {
                // The slider is clamped to 0–360, so 450 moves it to 360 and -10 moves it to 0,
                // while the text box keeps what was typed. Text that does not parse leaves the
                // slider where it is.
                deg = Math.Max(0, Math.Min(360, deg));
                _suppressEvents = true;
                SliderRotation.Value = deg;
                _suppressEvents = false;
            }
        }

        // ── Insertar / Cancelar ────────────────────────────────────────────
        private void BtnInsert_Click(object sender, RoutedEventArgs e)
        {
            // The file is checked again because it may have been moved or deleted after it was
            // previewed.
            if (string.IsNullOrWhiteSpace(ImagePath) || !File.Exists(ImagePath))
            {
                TxtStatus.Text = "⚠️  Selecciona un archivo de imagen válido.";
                return;
            }

            // A failed parse leaves the out value at 0, so a blank or invalid box is returned as 0
            // rather than rejected.
            double.TryParse(TxtWidth.Text,    out double wMm);
            double.TryParse(TxtHeight.Text,   out double hMm);
            double.TryParse(TxtX.Text,        out double xMm);
            double.TryParse(TxtY.Text,        out double yMm);
            double.TryParse(TxtRotation.Text, out double rot);

            WidthMm      = wMm;
            HeightMm     = hMm;
            XMm          = xMm;
            YMm          = yMm;
            // The rotation is clamped again because the text box itself can still hold an
            // out-of-range number.
            RotationDeg  = Math.Max(0, Math.Min(360, rot));
            // This is null when no view is selected.
            ViewName     = CmbViews.SelectedItem as string;
            Confirmed    = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Only Confirmed is reset. ImagePath keeps whatever was loaded, so callers must check
            // Confirmed before using any value.
            Confirmed = false;
            Close();
        }
    }
}
