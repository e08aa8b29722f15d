/*
 * Drives the image routes of the running add-in over HTTP with small PNGs that each test draws
 * itself, then reads the Revit document back through filtered collectors to check what was
 * created. The integration tests share one AddinFixture through the "Addin" collection, so they
 * run one at a time against the same document and leave their elements in it. Model changes the
 * routes don't make go through RunOnRevitThread inside a Transaction before the route is called. A
 * second class calls the static vectorizer helpers on McpHttpServer directly with hand-built
 * segments, so it needs neither Revit nor HTTP.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMcpAddin;
using Xunit;

namespace RevitMcpAddin.Tests
{
    // /import_image, /trace_image, /image_to_bim sobre PNG que dibuja cada prueba, y las reglas del vectorizador.
    [Collection("Addin")]
    public class ImageTests
    {
        /// <summary>
        /// Shared fixture injected by xUnit, giving the document, the UI application, Post/Send and
        /// RunOnRevitThread.
        /// </summary>
        private readonly AddinFixture _f;
        public ImageTests(AddinFixture f) { _f = f; }

        /// <summary>
        /// Writes a w×h PNG into a fixed temp subfolder and returns its path: the background is
        /// cleared to white, then the caller draws with a black 3-px pen. The same name overwrites
        /// the earlier file, so each test passes its own name. Graphics and pen are released before
        /// the bitmap is saved.
        /// </summary>
        private static string Png(string name, int w, int h, Action<Graphics, Pen> draw)
        {
            string dir = Path.Combine(Path.GetTempPath(), "RevitMcpAddinTests");
            // Does nothing when the folder already exists, so repeated calls are fine.
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name + ".png");
            using (var bmp = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var pen = new Pen(System.Drawing.Color.Black, 3))
                {
                    g.Clear(System.Drawing.Color.White);
                    draw(g, pen);
                }
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// Every element of class T in the whole document, or only those visible in viewId when one
        /// is given; used both to find inputs and to count what a route added.
        /// </summary>
        private List<T> All<T>(ElementId viewId = null) where T : Element =>
            (viewId == null ? new FilteredElementCollector(_f.Doc) : new FilteredElementCollector(_f.Doc, viewId))
                .OfClass(typeof(T)).Cast<T>().ToList();

        [Fact]
        public async Task ImportImage_PlacesEnhancedImageInNamedView()
        {
            string path = Png("h5_import", 120, 80, (g, p) => g.DrawRectangle(p, 10, 10, 90, 50));
            // Any non-template view that can host an image; schedules and sheets are skipped.
            View view = All<View>().First(v => !v.IsTemplate && v.ViewType != ViewType.Schedule && v.ViewType != ViewType.DrawingSheet);

            JToken r = await _f.Post("/import_image", new { imagePath = path, viewName = view.Name, x = 1000, y = 500, widthMm = 300 });

            Assert.Equal("success", (string)r["status"]);
            // The route returns elementId as a string, so it is parsed to long to build the
            // ElementId.
            var inst = _f.Doc.GetElement(new ElementId(long.Parse((string)r["elementId"]))) as ImageInstance;
            Assert.NotNull(inst);
            Assert.Contains(inst.Id, All<ImageInstance>(view.Id).Select(i => i.Id));
            // widthMm 300 read back in feet: 300 / 304.8 ≈ 0.9843, compared to 6 decimals.
            Assert.Equal(300.0 / 304.8, inst.Width, 6);
            // La imagen nítida (120 px → ×8) es la que se importa.
            using (var hd = new Bitmap(Path.Combine(Path.GetTempPath(), "RevitMcpAddin", "h5_import_hd_crisp.png")))
                Assert.Equal(960, hd.Width);
        }

        [Fact]
        public async Task TraceImage_DrawsDetailLinesOverImageInDraftingView_AndRerunReplaces()
        {
            // Recinto con un muro que lo parte y otro que llega a él en T.
            string path = Png("h5_trace", 240, 340, (g, p) =>
            {
                // Rectangle 130×160 px, a vertical line at x=135 across its full height, and a
                // horizontal line from the left side at y=120 that stops on that vertical.
                g.DrawRectangle(p, 70, 40, 130, 160);
                g.DrawLine(p, 135, 40, 135, 200);
                g.DrawLine(p, 70, 120, 135, 120);
            });
            // A random six-character suffix keeps the drafting view name unique in the shared
            // document.
            string legend = "H5 Traza " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Kept so the finally block can restore it, because the last part of the test changes
            // the active view.
            View before = _f.UiApp.ActiveUIDocument.ActiveView;
            try
            {
                JToken r = await _f.Post("/trace_image", new { imagePath = path, widthMm = 150, createLegend = true, legendName = legend });
                Assert.Equal("success", (string)r["status"]);
                Assert.Equal(legend, (string)r["viewName"]);
                // Six strokes, one per drawn line: four sides and two inner lines.
                Assert.Equal(6, (int)r["strokes"]);
                Assert.True((bool)r["hasImage"]);
                View view = All<ViewDrafting>().Single(v => v.Name == legend);
                Assert.Equal(6, All<CurveElement>(view.Id).Count);
                Assert.Single(All<ImageInstance>(view.Id));

                // Una segunda pasada en la misma vista reemplaza líneas e imagen, no las suma.
                r = await _f.Post("/trace_image", new { imagePath = path, widthMm = 150, createLegend = true, legendName = legend });
                // The rerun finds the view by its name and reports it as already existing instead
                // of creating a second one.
                Assert.Equal("Vista de Diseño (existente)", (string)r["viewType"]);
                Assert.Equal(6, All<CurveElement>(view.Id).Count);
                Assert.Single(All<ImageInstance>(view.Id));

                // Sin leyenda ni viewName se traza en la vista activa: un dibujo lejos de la esquina
                // superior izquierda también se traza, y las líneas que ya tenía la vista se quedan.
                string far = Png("h5_trace_far", 600, 400, (g, p) => g.DrawRectangle(p, 320, 150, 220, 180));
                // Assigned inside the Revit-thread callback and read after the await.
                View own = null;
                await _f.RunOnRevitThread(app =>
                {
                    var doc = app.ActiveUIDocument.Document;
                    using var t = new Transaction(doc, "H5 vista propia");
                    t.Start();
                    own = ViewDrafting.Create(doc, All<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.Drafting).Id);
                    // A 1-ft detail line drawn beforehand, so the count after tracing shows
                    // whether lines already in the view survive.
                    doc.Create.NewDetailCurve(own, Line.CreateBound(XYZ.Zero, new XYZ(1, 0, 0)));
                    t.Commit();
                    // Set after Commit, since Revit doesn't allow the active view to change while
                    // a transaction is open.
                    app.ActiveUIDocument.ActiveView = own;
                });
                r = await _f.Post("/trace_image", new { imagePath = far, widthMm = 150 });
                // Four strokes for the lone rectangle far from the top-left corner.
                Assert.Equal(4, (int)r["strokes"]);
                // 5 = the 4 traced lines plus the one drawn before.
                Assert.Equal(5, All<CurveElement>(own.Id).Count);
            }
            finally { if (before != null) await _f.RunOnRevitThread(app => app.ActiveUIDocument.ActiveView = before); }
        }

        [Fact]
        public async Task ImageToBim_FindsVerticalAndHorizontalGridsAndDiagonalWalls()
        {
            // One vertical, one horizontal and one diagonal line on a 400×300 canvas.
            string path = Png("h5_bim", 400, 300, (g, p) =>
            {
                g.DrawLine(p, 120, 20, 120, 280);
                g.DrawLine(p, 20, 150, 380, 150);
                g.DrawLine(p, 200, 40, 360, 260);
            });
            // Snapshot taken before the call, because the shared document already holds grids and
            // walls from elsewhere.
            var gridsBefore = All<Grid>().Select(e => e.Id).ToHashSet();
            int wallsBefore = All<Wall>().Count;

            JToken r = await _f.Post("/image_to_bim", new { imagePath = path, widthMm = 20000 });

            Assert.Equal("success", (string)r["status"]);
            var newGrids = All<Grid>().Where(e => !gridsBefore.Contains(e.Id)).ToList();
            // The counts the route reports must match what actually appeared in the document.
            Assert.Equal((int)r["grids"], newGrids.Count);
            Assert.Equal((int)r["walls"], All<Wall>().Count - wallsBefore);
            // The diagonal has to produce at least one wall, since only two new grids are allowed
            // below.
            Assert.True((int)r["walls"] >= 1);
            // Un eje por recta: la vertical (θ = 0) y la horizontal (θ = 90).
            Assert.Equal(2, newGrids.Count);
            // Plan direction of a grid from its curve endpoints: a vertical grid has X ≈ 0 and a
            // horizontal one Y ≈ 0, so each Assert.Single demands exactly one of each.
            Func<Grid, XYZ> dir = e => { XYZ a = e.Curve.GetEndPoint(0), b = e.Curve.GetEndPoint(1); return new XYZ(b.X - a.X, b.Y - a.Y, 0); };
            Assert.Single(newGrids, e => Math.Abs(dir(e).X) < 1e-6);
            Assert.Single(newGrids, e => Math.Abs(dir(e).Y) < 1e-6);
        }

        [Fact]
        public async Task ImageRoutes_KeepTheirErrorAnswers()
        {
            // Send posts the raw empty body, which Post would not produce from an object.
            var empty = await _f.Send("POST", "/import_image", "");
            Assert.Equal(400, empty.Status);
            Assert.Contains("Cuerpo JSON vacío", empty.Body);

            string missing = Path.Combine(Path.GetTempPath(), "no_existe_h5.png");
            // The path is never created; import_image and image_to_bim put the text in "error",
            // while trace_image answers with "status" and "message".
            Assert.StartsWith("Archivo de imagen no encontrado", (string)(await _f.Post("/import_image", new { imagePath = missing }))["error"]);
            JToken t = await _f.Post("/trace_image", new { });
            Assert.Equal("error", (string)t["status"]);
            Assert.Equal("imagePath requerido o archivo no encontrado.", (string)t["message"]);
            Assert.Equal("imagePath requerido o archivo no encontrado.", (string)(await _f.Post("/image_to_bim", new { imagePath = missing }))["error"]);
        }
    }

    // Reglas del vectorizador en que descansa /trace_image; no necesitan el add-in arrancado.
    public class VectorizerRulesTests
    {
        /// <summary>
        /// Builds a segment from two points; the helpers below read and mutate P1, P2, Length and
        /// Merged.
        /// </summary>
        private static VectorSegment Seg(float x1, float y1, float x2, float y2) => new VectorSegment(new VecPoint(x1, y1), new VecPoint(x2, y2));

        [Fact]
        public void MergeCollinearSegments_JoinsOnlyCloseCollinearPieces()
        {
            // Hueco de 6 px (≤ 8 en horizontal) → se unen; el segundo queda marcado.
            var a = Seg(0, 10, 20, 10); var b = Seg(26, 10, 50, 10);
            // The two floats are the horizontal and vertical gap limits, as the cases below show:
            // a 6-px gap joins horizontally (6 ≤ 8) but not vertically (6 > 4).
            McpHttpServer.MergeCollinearSegments(new List<VectorSegment> { a, b }, 8f, 4f);
            Assert.True(b.Merged);
            // a now spans the union, x from 0 to 50, and its Length follows the new endpoints: 50.
            Assert.Equal(0f, Math.Min(a.P1.X, a.P2.X)); Assert.Equal(50f, Math.Max(a.P1.X, a.P2.X)); Assert.Equal(50f, a.Length);

            // Sentido opuesto (ángulo π frente a 0) cuenta como paralelo.
            a = Seg(0, 10, 20, 10); b = Seg(50, 10, 26, 10);
            // Same 6-px gap, with b running from 50 back to 26.
            McpHttpServer.MergeCollinearSegments(new List<VectorSegment> { a, b }, 8f, 4f);
            Assert.True(b.Merged);

            // Hueco mayor que el límite, o desplazado 5 px de lado → no se unen.
            a = Seg(0, 10, 20, 10); b = Seg(32, 10, 50, 10);
            McpHttpServer.MergeCollinearSegments(new List<VectorSegment> { a, b }, 8f, 4f);
            // Gap 32 − 20 = 12 px, over the limit of 8.
            Assert.False(b.Merged);
            a = Seg(0, 10, 20, 10); b = Seg(22, 15, 50, 15);
            McpHttpServer.MergeCollinearSegments(new List<VectorSegment> { a, b }, 8f, 4f);
            Assert.False(b.Merged);

            // En vertical rige el hueco vertical (6 px > 4).
            a = Seg(10, 0, 10, 20); b = Seg(10, 26, 10, 50);
            McpHttpServer.MergeCollinearSegments(new List<VectorSegment> { a, b }, 8f, 4f);
            Assert.False(b.Merged);
        }

        [Fact]
        public void SnapOrthogonalCorners_ClosesCornersAndLeavesTJunctionsAlone()
        {
            // Esquina en L con 2 px de separación → ambos extremos van al vértice.
            var h = Seg(12, 50, 100, 50); var v = Seg(10, 52, 10, 150);
            McpHttpServer.SnapOrthogonalCorners(new List<VectorSegment> { h, v }, 3f);
            // Ends (12,50) and (10,52) are each 2 px from the corner (10,50), within 3, so h now
            // starts at x=10 and v at y=50; h's length becomes 100 − 10 = 90.
            Assert.Equal((10f, 50f), (h.P1.X, h.P1.Y));
            Assert.Equal((10f, 50f), (v.P1.X, v.P1.Y));
            Assert.Equal(90f, h.Length);

            // T contra el medio de v: h llega a v, v no se mueve.
            h = Seg(12, 100, 100, 100); v = Seg(10, 52, 10, 150);
            // h ends 2 px from the middle of v; h is extended to x=10 and v keeps both ends.
            McpHttpServer.SnapOrthogonalCorners(new List<VectorSegment> { h, v }, 3f);
            Assert.Equal(10f, h.P1.X);
            Assert.Equal((52f, 150f), (v.P1.Y, v.P2.Y));

            // Fuera de tolerancia → nada cambia.
            h = Seg(20, 50, 100, 50); v = Seg(10, 52, 10, 150);
            // h starts 10 px away from v, beyond the 3-px tolerance.
            McpHttpServer.SnapOrthogonalCorners(new List<VectorSegment> { h, v }, 3f);
            Assert.Equal(20f, h.P1.X);
            Assert.Equal(52f, v.P1.Y);
        }

        [Fact]
        public void SplitAllOrthogonalIntersections_SplitsCrossingsButNotEndTouches()
        {
            // A horizontal and a vertical line crossing at (40,50) give four pieces.
            var res = McpHttpServer.SplitAllOrthogonalIntersections(new List<VectorSegment> { Seg(0, 50, 100, 50), Seg(40, 0, 40, 100) });
            // Each piece is normalised to (minX, minY, maxX, maxY) and sorted, so neither
            // direction nor output order affects the comparison.
            var got = res.Select(s => (Math.Min(s.P1.X, s.P2.X), Math.Min(s.P1.Y, s.P2.Y), Math.Max(s.P1.X, s.P2.X), Math.Max(s.P1.Y, s.P2.Y))).OrderBy(s => s).ToList();
            Assert.Equal(new[] { (0f, 50f, 40f, 50f), (40f, 0f, 40f, 50f), (40f, 50f, 40f, 100f), (40f, 50f, 100f, 50f) }, got);

            // Una vertical que sólo toca el extremo de h (a menos de 3 px) no corta nada.
            Assert.Equal(2, McpHttpServer.SplitAllOrthogonalIntersections(new List<VectorSegment> { Seg(0, 50, 100, 50), Seg(98, 50, 98, 100) }).Count);
        }
    }
}
