/*
 * Turns a raster image into Revit detail lines in a chosen view, and can also place the image
 * behind them as a reference. The method reads options from the payload, picks or creates the
 * target view, then thresholds a resized copy of the image into an ink grid. Bridging, thinning,
 * polyline extraction, simplification and several merge and prune passes reduce that grid to
 * orthogonal pixel segments. One transaction then scales each segment from pixels to feet and
 * draws it, and the result comes back as a JSON status object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        // ── Image trace to detail lines ─────────────────────────────────────
        public static string ExecuteTraceImageSync(UIApplication uiapp, Document doc, dynamic payload)
        {
            if (doc == null)
                return JsonConvert.SerializeObject(new { status = "error", message = "No hay documento activo." });

            // The file must exist before any view is touched, so a bad path never leaves behind a
            // newly created drafting view.
            string imagePath = (string)payload["imagePath"];
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                return JsonConvert.SerializeObject(new { status = "error", message = "imagePath requerido o archivo no encontrado." });

            double widthMm = payload["widthMm"] != null ? (double)payload["widthMm"] : 150.0;
            int resolution = payload["resolution"] != null ? (int)payload["resolution"] : 2400;
            // A threshold of 145, which is also the default, is read below as a request to compute
            // the threshold from the image itself.
            int threshold = payload["threshold"] != null ? (int)payload["threshold"] : 145;
            string lineThickness = payload["lineThickness"] != null ? (string)payload["lineThickness"] : "wide";
            double offsetXMm = payload["x"] != null ? (double)payload["x"] : 0.0;
            double offsetYMm = payload["y"] != null ? (double)payload["y"] : 0.0;
            string viewName = payload["viewName"] != null ? (string)payload["viewName"] : null;
            bool createLegend = payload["createLegend"] != null && (bool)payload["createLegend"];
            string legendName = payload["legendName"] != null ? (string)payload["legendName"] : null;

            Autodesk.Revit.DB.View targetView = null;
            string viewLabel = "Vista activa";

            if (createLegend)
            {
                if (string.IsNullOrWhiteSpace(legendName))
                {
                    // With no name given, the view name comes from imageName or the file name, so
                    // the same image finds and reuses the same drafting view on later runs.
                    legendName = "DETALLE - " + (payload["imageName"] != null ? (string)payload["imageName"] : Path.GetFileNameWithoutExtension(imagePath));
                }
                // The name match ignores case and skips templates, so an existing view named
                // "detalle - plan" is reused for "DETALLE - PLAN".
                targetView = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>()
                    .FirstOrDefault(v => !v.IsTemplate && v.Name.Equals(legendName, StringComparison.OrdinalIgnoreCase));
                if (targetView == null)
                {
                    ViewFamilyType draftingType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(vft => vft.ViewFamily == ViewFamily.Drafting);
                    if (draftingType == null)
                        return JsonConvert.SerializeObject(new { status = "error", message = "No se encontró el tipo de vista de Diseño (Drafting) en el proyecto." });

                    using (Transaction t = new Transaction(doc, "MCP - Crear Vista Detalle"))
                    {
                        t.Start();
                        targetView = ViewDrafting.Create(doc, draftingType.Id);
                        // If the rename throws, the new view keeps its default name and the trace
                        // still goes ahead in it.
                        try { targetView.Name = legendName; } catch { }
                        t.Commit();
                    }
                    viewLabel = "Vista de Diseño (Detalle)";
                }
                else
                {
                    viewLabel = "Vista de Diseño (existente)";
                }
                // Making the view active is only a convenience, so a failure here does not stop
                // the trace.
                try { uiapp.ActiveUIDocument.ActiveView = targetView; } catch { }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(viewName))
                {
                    // This match is exact and case-sensitive, unlike the lookup above, and if
                    // nothing matches the active view is used.
                    targetView = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>()
                        .FirstOrDefault(v => v.Name == viewName && !v.IsTemplate);
                }
                if (targetView == null) targetView = doc.ActiveView;
            }

            if (targetView == null)
                return JsonConvert.SerializeObject(new { status = "error", message = "No se encontró vista destino." });

            Bitmap original = null;
            Bitmap resized = null;
            try
            {
                original = new Bitmap(imagePath);
                double aspect = (double)original.Width / original.Height;
                // The wider side is capped at resolution and the aspect ratio is kept; e.g.
                // 4000×2000 at 2400 gives w 2400, h 1200, while 1200×3000 first gives h 3000,
                // which is then capped to 2400 with w 960.
                int w = original.Width <= resolution ? original.Width : resolution;
                int h = (int)(w / aspect);
                if (h > resolution)
                {
                    h = resolution;
                    w = (int)(h * aspect);
                }
                resized = new Bitmap(original, w, h);

                // The constant turns millimetres into feet, Revit's internal length unit; at 150
                // mm over 2400 px each pixel is 0.0625 mm, and height follows the image's aspect
                // ratio.
                double heightMm = widthMm / aspect;
                double scaleXFt = widthMm / w * 0.0032808398950131233;
                double scaleYFt = heightMm / h * 0.0032808398950131233;
                double originXFt = offsetXMm * 0.0032808398950131233;
                double originYFt = offsetYMm * 0.0032808398950131233;

                int effectiveThreshold = threshold;
                // Zero, a negative value or exactly 145 switches to the value from
                // ComputeOtsuThreshold, so a caller cannot force 145 itself.
                if (threshold <= 0 || threshold == 145)
                    effectiveThreshold = ComputeOtsuThreshold(resized);

                byte[,] grid = new byte[w, h];
                for (int py = 0; py < h; py++)
                {
                    for (int px = 0; px < w; px++)
                    {
                        System.Drawing.Color c = resized.GetPixel(px, py);
                        // Standard luma weights turn the pixel to gray, and a cell becomes ink (1)
                        // only when it is darker than the threshold.
                        int gray = (int)(0.299 * c.R + 0.587 * c.G + 0.114 * c.B);
                        grid[px, py] = (byte)(gray < effectiveThreshold ? 1 : 0);
                    }
                }

                // The kernel is 3.5% of the width clamped to 7–10 px; at w 2400 it is 10 with a
                // minimum area of 50, and at w 200 it is 7 with 24.
                int textKernel = Math.Min(10, Math.Max(7, (int)(w * 0.035f)));
                int textMinArea = (int)(textKernel * textKernel * 0.5f);
                FilterTextComponents(grid, w, h, textKernel, textMinArea);

                // ── Gap bridging ────────────────────────────────────────────
                byte[,] bridged = (byte[,])grid.Clone();
                // Border rows and columns are skipped so the neighbour reads stay in range.
                // Neighbours are read from grid rather than bridged, so a filled pixel never
                // triggers further fills in the same pass.
                for (int py = 1; py < h - 1; py++)
                {
                    for (int px = 1; px < w - 1; px++)
                    {
                        if (bridged[px, py] != 0) continue;
                        // A background pixel turns to ink when both of its horizontal, or both of
                        // its vertical, neighbours are ink, which closes one-pixel breaks in
                        // strokes.
                        if (grid[px - 1, py] == 1 && grid[px + 1, py] == 1)
                            bridged[px, py] = 1;
                        else if (grid[px, py - 1] == 1 && grid[px, py + 1] == 1)
                            bridged[px, py] = 1;
                    }
                }

                // The bridged grid is thinned first, so polylines are traced along one-pixel-wide
                // skeletons.
                List<List<VecPoint>> polylines = ExtractTopologicalPolylines(ZhangSuenThinning(bridged, w, h), w, h);
                var segments = new List<VectorSegment>();
                foreach (List<VecPoint> poly in polylines)
                {
                    float polyLength = 0f;
                    for (int j = 0; j < poly.Count - 1; j++)
                    {
                        float dx = poly[j + 1].X - poly[j].X;
                        float dy = poly[j + 1].Y - poly[j].Y;
                        polyLength += (float)Math.Sqrt(dx * dx + dy * dy);
                    }
                    // Polylines shorter than 5 px in total are treated as noise.
                    if (polyLength < 5f) continue;

                    // The Douglas-Peucker step uses a one-pixel tolerance; fewer than two points
                    // left means nothing can be drawn.
                    List<VecPoint> simplified = DouglasPeucker(poly, 1.0);
                    if (simplified.Count < 2) continue;

                    var corners = new List<VecPoint> { simplified[0] };
                    for (int j = 1; j < simplified.Count - 1; j++)
                    {
                        VecPoint prev = corners[corners.Count - 1];
                        VecPoint cur = simplified[j];
                        VecPoint next = simplified[j + 1];
                        float ax = cur.X - prev.X, ay = cur.Y - prev.Y;
                        float bx = next.X - cur.X, by = next.Y - cur.Y;
                        float la = (float)Math.Sqrt(ax * ax + ay * ay);
                        float lb = (float)Math.Sqrt(bx * bx + by * by);
                        // A point is dropped when the turn from the last kept corner through it
                        // has a cosine above 0.985, about 10 degrees. Comparing with the last kept
                        // corner, not the raw previous point, lets gentle drift add up until it
                        // forms a real corner.
                        if (la > 0.0001f && lb > 0.0001f && (ax * bx + ay * by) / (la * lb) > 0.985f) continue;
                        corners.Add(cur);
                    }
                    corners.Add(simplified[simplified.Count - 1]);

                    for (int j = 0; j < corners.Count - 1; j++)
                    {
                        float dx = corners[j + 1].X - corners[j].X;
                        float dy = corners[j + 1].Y - corners[j].Y;
                        // Pieces shorter than 2 px, compared here as squared length 4, are left
                        // out.
                        if (dx * dx + dy * dy >= 4f)
                            segments.Add(new VectorSegment(corners[j], corners[j + 1]));
                    }
                }

                foreach (VectorSegment s in segments) s.SnapOrthogonal();

                // Gaps scale with image size but stay clamped; at 2400×1200 the values are 22 px
                // on X (132 clamped), 15 px on Y (54 clamped) and a corner tolerance of 3 px.
                float mergeGapX = Math.Min(22f, Math.Max(14f, w * 0.055f));
                float mergeGapY = Math.Min(15f, Math.Max(8f, h * 0.045f));
                MergeCollinearSegments(segments, mergeGapX, mergeGapY);
                float cornerTolerance = Math.Min(3f, Math.Max(2f, w * 0.01f));
                SnapOrthogonalCorners(segments, cornerTolerance);

                var kept = new List<VectorSegment>();
                // A long horizontal in the bottom 2.5% is taken as a frame edge; at 2400×1200 that
                // is y ≥ 1170 with length ≥ 1680 px.
                float bottomBorderY = h * 0.975f;
                foreach (VectorSegment s in segments)
                {
                    // Segments absorbed by the merge carry the Merged flag and are skipped, not
                    // removed from the list.
                    if (s.Merged || s.Length < 4f) continue;
                    if (s.IsHorizontal && s.P1.Y >= bottomBorderY && s.Length >= w * 0.7f) continue;
                    s.SnapOrthogonal();
                    kept.Add(s);
                }

                // Orphaned ticks are pruned first (10, 3.5), then orthogonal crossings are split,
                // then dead-end spurs are pruned (35, 4), each step using the previous step's
                // output.
                List<VectorSegment> cleaned = PruneDeadEndSpurs(SplitAllOrthogonalIntersections(PruneOrphanedTicks(kept, 10f, 3.5f)), 35f, 4f);
                SnapOrthogonalCorners(cleaned, 3.5f);

                // Second merge with a tight 4 px gap only joins pieces left adjacent after the
                // cleanup above.
                MergeCollinearSegments(cleaned, 4f, 4f);

                var finalSegments = new List<VectorSegment>();
                foreach (VectorSegment s in cleaned)
                {
                    // Segments are snapped once more after the last merge, since merging can leave
                    // ends slightly off-axis.
                    if (s.Merged || s.Length < 4f) continue;
                    s.SnapOrthogonal();
                    finalSegments.Add(s);
                }

                int createdCount = 0;
                bool hasImage = false;
                string styleName = "Líneas anchas";
                using (Transaction trans = new Transaction(doc, "MCP - Plasmar Detalle en Vista"))
                {
                    trans.Start();
                    try
                    {
                        // Existing detail curves and images in the detail view are removed, so
                        // each run replaces rather than adds to the previous trace. Another
                        // target view keeps its own work. Any failure here is ignored and drawing
                        // continues.
                        ICollection<ElementId> oldCurves = new FilteredElementCollector(doc, targetView.Id).OfClass(typeof(CurveElement)).ToElementIds();
                        // Both deletions run only when createLegend is set, even though the
                        // collectors run for any target view.
                        if (createLegend && oldCurves.Count > 0) doc.Delete(oldCurves);
                        ICollection<ElementId> oldImages = new FilteredElementCollector(doc, targetView.Id).OfClass(typeof(ImageInstance)).ToElementIds();
                        if (createLegend && oldImages.Count > 0) doc.Delete(oldImages);
                    }
                    catch { }

                    try
                    {
                        // The background image is optional, and any failure here leaves hasImage
                        // false while line drawing still runs.
                        string hdImagePath = CreateCrispEnhancedImage(imagePath, resolution);
                        double imageWidthFt = widthMm * 0.0032808398950131233;
                        ImageType imageType = new FilteredElementCollector(doc).OfClass(typeof(ImageType)).Cast<ImageType>()
                            .FirstOrDefault(it => it.Path != null && it.Path.Equals(hdImagePath, StringComparison.OrdinalIgnoreCase));
                        if (imageType == null)
                        {
                            ImageTypeOptions typeOptions = new ImageTypeOptions(hdImagePath, false, ImageTypeSource.Import);
                            imageType = ImageType.Create(doc, typeOptions);
                        }
                        if (imageType != null)
                        {
                            // The top-left corner sits at the same origin as the traced lines,
                            // which extend down and right from it, so image and lines line up at
                            // the set width.
                            ImagePlacementOptions placement = new ImagePlacementOptions { PlacementPoint = BoxPlacement.TopLeft, Location = new XYZ(originXFt, originYFt, 0) };
                            ImageInstance image = ImageInstance.Create(doc, targetView, imageType.Id, placement);
                            image.Pinned = false;
                            if (imageWidthFt > 0) image.Width = imageWidthFt;
                            hasImage = true;
                        }
                    }
                    catch (Exception) { }

                    GraphicsStyle wideStyle = null, mediumStyle = null, thinStyle = null;
                    Category linesCategory = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                    if (linesCategory != null)
                    {
                        foreach (Category sub in linesCategory.SubCategories)
                        {
                            string subName = sub.Name.ToLowerInvariant();
                            // Subcategories are matched by Spanish or English name fragments, and
                            // a later match replaces an earlier one in the same bucket.
                            if (subName.Contains("ancha") || subName.Contains("wide") || subName.Contains("grues"))
                                wideStyle = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                            else if (subName.Contains("media") || subName.Contains("medium"))
                                mediumStyle = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                            else if (subName.Contains("fina") || subName.Contains("thin"))
                                thinStyle = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                        }
                    }

                    GraphicsStyle chosenStyle;
                    string thickness = (lineThickness ?? "wide").ToLowerInvariant();
                    // "thin" has no fallback, "medium" falls back to wide, and anything else asks
                    // for wide and falls back to medium. A null style keeps the curve's default
                    // style, and styleName then reports the fixed label.
                    if (thickness.Contains("thin") || thickness.Contains("fina"))
                    {
                        chosenStyle = thinStyle;
                        styleName = thinStyle?.Name ?? "Líneas finas";
                    }
                    else if (thickness.Contains("med") || thickness.Contains("media"))
                    {
                        chosenStyle = mediumStyle ?? wideStyle;
                        styleName = chosenStyle?.Name ?? "Líneas medias";
                    }
                    else
                    {
                        chosenStyle = wideStyle ?? mediumStyle;
                        styleName = chosenStyle?.Name ?? "Líneas anchas";
                    }

                    foreach (VectorSegment s in finalSegments)
                    {
                        try
                        {
                            double x1 = originXFt + s.P1.X * scaleXFt;
                            double x2 = originXFt + s.P2.X * scaleXFt;
                            // Y is subtracted because image rows grow downward while view Y grows
                            // upward; pixel row 100 at 0.0625 mm per pixel lands 6.25 mm below the
                            // origin.
                            double y1 = originYFt - s.P1.Y * scaleYFt;
                            double y2 = originYFt - s.P2.Y * scaleYFt;
                            // Endpoints closer than 1e-5 ft on both axes are skipped, and each
                            // segment has its own try, so one failing segment does not stop the
                            // others.
                            if (Math.Abs(x1 - x2) > 1e-05 || Math.Abs(y1 - y2) > 1e-05)
                            {
                                Line line = Line.CreateBound(new XYZ(x1, y1, 0), new XYZ(x2, y2, 0));
                                DetailCurve curve = doc.Create.NewDetailCurve(targetView, line);
                                if (chosenStyle != null)
                                {
                                    try { curve.LineStyle = chosenStyle; } catch { }
                                }
                                createdCount++;
                            }
                        }
                        catch { }
                    }
                    // The image, the deletions and all curves are committed together as one undo
                    // step.
                    trans.Commit();
                }

                // strokes counts only the curves actually created, which can be fewer than
                // finalSegments.
                return JsonConvert.SerializeObject(new
                {
                    status = "success",
                    message = string.Concat($"✅ Detalle plasmado exitosamente ({createdCount} líneas continuas con estilo '{styleName}'", hasImage ? " + imagen de fondo" : "", ")."),
                    strokes = createdCount,
                    lineStyle = styleName,
                    hasImage = hasImage,
                    widthMm = widthMm,
                    heightMm = Math.Round(heightMm, 1),
                    resolution = $"{w}×{h}px",
                    viewName = targetView.Name,
                    viewType = viewLabel,
                    mode = "Topological Vector CAD + Gap Bridging"
                });
            }
            catch (Exception ex)
            {
                // Any exception from image loading or processing becomes an error status instead
                // of being thrown to the caller.
                return JsonConvert.SerializeObject(new { status = "error", message = "Error procesando imagen: " + ex.Message });
            }
            finally
            {
                // Both bitmaps are disposed on every path, including the early error return.
                original?.Dispose();
                resized?.Dispose();
            }
        }
    }
}
