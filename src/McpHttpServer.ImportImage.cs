/*
 * Reads a JSON request body, answers 400 when it does not parse to an object, and otherwise hands
 * the import work to Revit through a queued delegate plus an external event. It waits on a
 * TaskCompletionSource that the delegate completes, then writes the returned JSON string back
 * unchanged. A separate static helper upscales an image file, pushes light tones to white and
 * darkens dark ones, and saves the result as a PNG in a temp folder.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        private async Task HandleImportImage(HttpListenerRequest request, HttpListenerResponse response)
        {
            using (var reader = new StreamReader(request.InputStream))
            {
                var body = await reader.ReadToEndAsync();
                // An empty body or the literal null deserializes to null, which the next check
                // turns into a 400.
                var payload = JsonConvert.DeserializeObject<dynamic>(body);

                if (payload == null)
                {
                    response.StatusCode = 400;
                    await WriteResponse(response, new { error = "Cuerpo JSON vacío o inválido." });
                    return;
                }

                // Ejecutar dentro de Revit usando la cola
                var tcs = new TaskCompletionSource<string>();
                // The delegate runs later, when the external event is handled; the document is
                // null if Revit has no active document, and ExecuteImportImageSync receives that
                // null as is.
                _requestHandler.TaskQueue.Enqueue((app) =>
                {
                    try
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        string result = ExecuteImportImageSync(app, doc, payload);
                        tcs.SetResult(result);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are reported as error JSON through SetResult so the awaited
                        // task still completes; the response keeps its default status instead of
                        // 400.
                        tcs.SetResult(JsonConvert.SerializeObject(new { error = ex.Message }));
                    }
                });

                // Raising happens after enqueueing so the handler finds the item waiting when it
                // runs.
                _externalEvent.Raise();
                var resultJson = await tcs.Task;
                await WriteResponseRaw(response, resultJson);
            }
        }

        // Mejora la nitidez interpolando a alta escala, llevando los tonos claros a blanco y oscureciendo los tonos oscuros
        public static string CreateCrispEnhancedImage(string originalPath, int targetWidth = 2400)
        {
            // A blank or missing path is returned unchanged, so callers can use the return value
            // whether or not enhancement happened.
            if (string.IsNullOrWhiteSpace(originalPath) || !File.Exists(originalPath))
                return originalPath;

            try
            {
                string tempDir = Path.Combine(Path.GetTempPath(), "RevitMcpAddin");
                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);
                
                // The name depends only on the source file name, so a later call for a file with
                // the same base name overwrites this PNG.
                string outPath = Path.Combine(tempDir, Path.GetFileNameWithoutExtension(originalPath) + "_hd_crisp.png");

                using (var original = new System.Drawing.Bitmap(originalPath))
                {
                    int origW = original.Width;
                    int origH = original.Height;

                    // Interpolar a una escala más alta (entre x2 y x8) para obtener bordes definidos en planos grandes
                    int scale = 1;
                    if (origW < targetWidth)
                    {
                        // Integer division sets the factor, clamped to 2–8: width 600 gives
                        // 2400/600 = 4; width 2000 gives 1, raised to 2; width 100 gives 24,
                        // capped at 8. Widths at or above targetWidth keep scale 1.
                        scale = Math.Max(2, Math.Min(8, targetWidth / origW));
                    }

                    int newW = origW * scale;
                    int newH = origH * scale;

                    using (var hdBitmap = new System.Drawing.Bitmap(newW, newH, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        hdBitmap.SetResolution(300, 300);

                        using (var g = System.Drawing.Graphics.FromImage(hdBitmap))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                            // White background means transparent source areas end up white after
                            // drawing.
                            g.Clear(System.Drawing.Color.White);
                            g.DrawImage(original, new System.Drawing.Rectangle(0, 0, newW, newH), 0, 0, origW, origH, System.Drawing.GraphicsUnit.Pixel);
                        }

                        // Umbralización: tonos claros a blanco puro y tonos oscuros más oscuros para bordes nítidos
                        for (int y = 0; y < newH; y++)
                        {
                            for (int x = 0; x < newW; x++)
                            {
                                var p = hdBitmap.GetPixel(x, y);
                                // Weighted luminance with 0.299/0.587/0.114, giving 0–255.
                                int luma = (int)(0.299 * p.R + 0.587 * p.G + 0.114 * p.B);

                                // Above 218 becomes opaque white, and below 165 is scaled by 0.65
                                // (150 becomes 97, keeping alpha). Values from 165 to 218 stay
                                // untouched.
                                if (luma > 218)
                                {
                                    hdBitmap.SetPixel(x, y, System.Drawing.Color.White);
                                }
                                else if (luma < 165)
                                {
                                    int darkVal = Math.Max(0, (int)(luma * 0.65));
                                    hdBitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(p.A, darkVal, darkVal, darkVal));
                                }
                            }
                        }

                        hdBitmap.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                return outPath;
            }
            catch (Exception)
            {
                // Any failure while loading, processing or saving falls back to the original path.
                return originalPath;
            }
        }
    }
}
