/*
 * Turns a raster image into Revit grids and walls by finding straight lines in the picture. The
 * payload supplies the image path, the target width in millimetres and some tuning options. The
 * image is scaled to at most 500 pixels per side, converted to grayscale, run through a Sobel edge
 * filter and thresholded, and the edge pixels vote in a Hough accumulator whose local peaks become
 * candidate lines. Each line is clipped to the image, mapped to model millimetres and then feet,
 * sorted into grids or walls, and created inside one transaction, with the outcome returned as a
 * JSON string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMcpAddin
{
    /// <summary>Servidor HTTP MCP — extensión imagen-a-BIM</summary>
    public partial class McpHttpServer
    {
        // ============================================================
        // IMAGEN A BIM (Geometría Pura)
        // Analiza la geometría de la imagen y genera
        // ejes y muros reales en Revit.
        // ============================================================
        public static string ExecuteImageToBimSync(UIApplication uiapp, Document doc, dynamic payload)
        {
            // Early exits report the problem as a JSON object with an error field instead of
            // throwing.
            if (doc == null) return JsonConvert.SerializeObject(new { error = "No hay documento activo." });

            // --- Parámetros ---
            string imagePath = (string)payload["imagePath"];
            if (string.IsNullOrWhiteSpace(imagePath) || !System.IO.File.Exists(imagePath))
                return JsonConvert.SerializeObject(new { error = "imagePath requerido o archivo no encontrado." });

            // Optional values fall back to defaults when the key is absent. These casts run before
            // the try block, so a value of the wrong type throws out of the method instead of
            // becoming a JSON error. widthMm is the model width the whole image maps to, and the
            // model height follows from the image aspect ratio.
            double widthMm = payload["widthMm"] != null ? (double)payload["widthMm"] : 50000; // 50m por defecto
            double wallH = payload["wallHeightMm"] != null ? (double)payload["wallHeightMm"] : 3000;
            string levelName = payload["levelName"] != null ? (string)payload["levelName"] : null;
            // Both switches default to true when missing, so only an explicit false turns off grid
            // or wall creation.
            bool createGrids = payload["createGrids"] == null || (bool)payload["createGrids"];
            bool createWalls = payload["createWalls"] == null || (bool)payload["createWalls"];
            // houghThreshold is the minimum vote count an accumulator cell needs to become a line.
            // gridMinSpan is the fraction of the image a line must span to count as a grid line,
            // so 0.55 means 55 percent.
            int houghThreshold = payload["houghThreshold"] != null ? (int)payload["houghThreshold"] : 40;
            double gridMinSpan = payload["gridMinSpan"] != null ? (double)payload["gridMinSpan"] : 0.55;

            // Obtener nivel
            Level level = null;
            var allLevels = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Level)).Cast<Autodesk.Revit.DB.Level>().ToList();
            // A requested level is matched by name, ignoring case. If no name is given or none
            // matches, the level with the lowest elevation is used instead.
            if (!string.IsNullOrWhiteSpace(levelName))
                level = allLevels.FirstOrDefault(l => l.Name.Equals(levelName, System.StringComparison.OrdinalIgnoreCase));
            if (level == null)
                level = allLevels.OrderBy(l => l.Elevation).FirstOrDefault();
            if (level == null)
                return JsonConvert.SerializeObject(new { error = "No se encontró ningún nivel en el proyecto." });

            // Obtener tipo de muro (buscar el más genérico por defecto)
            WallType wallType = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.WallType))
                .Cast<Autodesk.Revit.DB.WallType>()
                .FirstOrDefault(wt => wt.Kind == Autodesk.Revit.DB.WallKind.Basic);

            // System.Drawing aprovechado para procesar imagen (sin OpenCV)
            // Usamos filtros de gradiente y detección de líneas nativos.
            Bitmap original = null, resized = null;
            // The finally block disposes both bitmaps, and it also runs on the early return for a
            // too-small image.
            try
            {
                original = new Bitmap(imagePath);
                double imgAspect = (double)original.Width / original.Height;
                // Width is capped at 500 pixels and height is derived from the aspect ratio; if
                // that height exceeds 500, the height is capped instead and the width recomputed.
                // Example: 2000×1000 gives aspect 2, w=500, h=250. For 1000×2000, aspect 0.5 gives
                // h=1000, so h becomes 500 and w becomes 250. Images narrower than 500 pixels keep
                // their width.
                int maxDim = Math.Min(original.Width, 500); // Máx 500px para evitar lentitud
                int w = maxDim;
                int h = (int)(w / imgAspect);
                if (h > 500) { h = 500; w = (int)(h * imgAspect); }
                if (w < 10 || h < 10) return JsonConvert.SerializeObject(new { error = "Imagen demasiado pequeña." });

                resized = new Bitmap(original, w, h);

                // Alto en mm de Revit (mantener escala)
                double heightMm = widthMm / imgAspect;

                // --- Detección de bordes con Sobel ---
                float[,] gray = new float[w, h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        System.Drawing.Color c2 = resized.GetPixel(x, y);
                        // Grayscale uses the standard luma weights, giving values from 0 to 255.
                        gray[x, y] = 0.299f * c2.R + 0.587f * c2.G + 0.114f * c2.B;
                    }

                float[,] edges = new float[w, h];
                float maxGrad = 0;
                // The loop skips the one-pixel border because the 3×3 Sobel kernel needs every
                // neighbour, so border cells of edges stay 0. gx responds to left-right intensity
                // changes and gy to top-bottom ones.
                for (int y = 1; y < h - 1; y++)
                    for (int x = 1; x < w - 1; x++)
                    {
                        float gx = -gray[x - 1, y - 1] - 2 * gray[x - 1, y] - gray[x - 1, y + 1]
                                   + gray[x + 1, y - 1] + 2 * gray[x + 1, y] + gray[x + 1, y + 1];
                        float gy = -gray[x - 1, y - 1] - 2 * gray[x, y - 1] - gray[x + 1, y - 1]
                                   + gray[x - 1, y + 1] + 2 * gray[x, y + 1] + gray[x + 1, y + 1];
                        edges[x, y] = (float)Math.Sqrt(gx * gx + gy * gy);
                        // maxGrad records the strongest gradient, so the edge threshold below
                        // scales with this image's contrast.
                        if (edges[x, y] > maxGrad) maxGrad = edges[x, y];
                    }

                // Umbral de bordes
                float edgeThreshold = maxGrad * 0.18f;
                // A pixel counts as an edge when its gradient exceeds 18 percent of maxGrad. On a
                // fully uniform image maxGrad is 0, so the strict comparison marks no edges, no
                // lines are found and nothing is created.
                bool[,] edgeMask = new bool[w, h];
                for (int y = 1; y < h - 1; y++)
                    for (int x = 1; x < w - 1; x++)
                        edgeMask[x, y] = edges[x, y] > edgeThreshold;

                // --- Transformada de Hough (simplificada para líneas rectas) ---
                // Buscamos picos en acumulador de ρ (distancia) × θ (ángulo)
                int thetaSteps = 180; // 1° de resolución
                double maxRho = Math.Sqrt((double)w * w + (double)h * h);
                // rho = x·cosθ + y·sinθ can be negative for θ above 90°, so the index adds maxRho
                // as an offset, and the bins span twice the diagonal plus a margin. Example: for
                // 500×250, maxRho ≈ 559.02 and rhoBins = 1118 + 2 = 1120.
                int rhoBins = (int)(maxRho * 2) + 2; // cubre negativo y positivo

                double[] cosTable = new double[thetaSteps];
                double[] sinTable = new double[thetaSteps];
                // The 180 angles run from 0° to 179° in 1° steps. Their cosine and sine are
                // computed once here so the vote loop does no trig calls.
                for (int t = 0; t < thetaSteps; t++)
                {
                    double angle = t * Math.PI / thetaSteps;
                    cosTable[t] = Math.Cos(angle);
                    sinTable[t] = Math.Sin(angle);
                }

                int[,] acc = new int[rhoBins, thetaSteps];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        if (!edgeMask[x, y]) continue;
                        for (int t = 0; t < thetaSteps; t++)
                        {
                            // Each edge pixel casts one vote per angle, for the offset and
                            // truncated rho of the line through that pixel; the bounds check keeps
                            // every index inside the accumulator.
                            int rho = (int)(x * cosTable[t] + y * sinTable[t] + maxRho);
                            if (rho >= 0 && rho < rhoBins)
                                acc[rho, t]++;
                        }
                    }

                // --- Extraer picos (líneas rectas) ---
                List<(double rho, double theta, int votes)> detectedLines = new List<(double, double, int)>();

                // Non-maximum suppression en el acumulador
                int suppressSize = 8;
                // Se recorren todos los θ: la ventana de 17×17 cruza 0°/180°, donde θ±180° es la
                // misma recta con ρ opuesto (índice espejado). Ante un empate (los dos lados de
                // un trazo dan celdas iguales) gana la primera en orden (θ, luego ρ): un solo pico.
                for (int ry = suppressSize; ry < rhoBins - suppressSize; ry++)
                    for (int ti = 0; ti < thetaSteps; ti++)
                    {
                        // A cell is considered only if it has at least houghThreshold votes and
                        // lies at least 8 rows from either end of the rho axis, so lines whose rho
                        // is near ±maxRho are never reported.
                        int v = acc[ry, ti];
                        if (v < houghThreshold) continue;

                        // Verificar que es máximo local
                        bool isLocalMax = true;
                        // The window checks every neighbour within ±8 rho bins and ±8 degrees and
                        // stops as soon as one neighbour beats this cell.
                        for (int dr = -suppressSize; dr <= suppressSize && isLocalMax; dr++)
                            for (int dt = -suppressSize; dt <= suppressSize && isLocalMax; dt++)
                                if (dr != 0 || dt != 0)
                                {
                                    int r2 = ry + dr, t2 = ti + dt;
                                    // Wrapping example: at ti=2 with dt=-5, t2 becomes 177 and r2
                                    // is mirrored to (int)(2·maxRho) − r2, because θ and θ+180°
                                    // with opposite rho describe the same line.
                                    if (t2 < 0 || t2 >= thetaSteps) { t2 = (t2 + thetaSteps) % thetaSteps; r2 = (int)(2 * maxRho) - r2; }
                                    if (r2 >= 0 && r2 < rhoBins && (acc[r2, t2] > v || (acc[r2, t2] == v && (dt < 0 || (dt == 0 && dr < 0))))) isLocalMax = false;
                                }

                        // A surviving peak is stored with rho turned back into pixels by
                        // subtracting the offset, and with theta in radians.
                        if (isLocalMax)
                            detectedLines.Add((ry - maxRho, ti * Math.PI / thetaSteps, v));
                    }

                // Ordenar por votos (más fuertes primero) y limitar
                detectedLines.Sort((a, b) => b.votes.CompareTo(a.votes));
                // List.Sort is unstable, so lines with equal votes may come out in any order. At
                // most the 60 strongest lines are kept.
                if (detectedLines.Count > 60) detectedLines = detectedLines.Take(60).ToList();

                // Convertir líneas Hough a segmentos de Revit
                List<(double x1mm, double y1mm, double x2mm, double y2mm, string label)> gridLines = new List<(double, double, double, double, string)>();
                List<(double x1mm, double y1mm, double x2mm, double y2mm)> wallLines = new List<(double, double, double, double)>();

                int gridIdx = 1, letterIdx = 0;
                // Each detected line becomes either a grid line or a wall line, never both. When
                // the grid branch does not apply and createWalls is false, the line is dropped.
                foreach (var hline in detectedLines)
                {
                    double rho = hline.rho;
                    double theta = hline.theta;

                    // Convertir (ρ, θ) a segmento: buscar endpoints en los bordes de la imagen
                    var (px1, py1, px2, py2) = HoughToSegment(rho, theta, w, h);

                    // Filtrar líneas muy cortas
                    double pxLen = Math.Sqrt((px2 - px1) * (px2 - px1) + (py2 - py1) * (py2 - py1));
                    if (pxLen < 8) continue;

                    // Clasificar: ¿es vertical, horizontal o diagonal?
                    double thetaDeg = theta * 180 / Math.PI;
                    // Classification uses theta alone. isVertical holds for θ strictly between 75°
                    // and 105°, isHorizontal for θ below 15° or above 165°, and any other line can
                    // only become a wall.
                    bool isVertical = thetaDeg > 75 && thetaDeg < 105;
                    bool isHorizontal = thetaDeg < 15 || thetaDeg > 165;
                    // Longitud mínima para considerar "línea maestra" (fracción gridMinSpan de la imagen)
                    double lineSpan = isVertical ? Math.Abs(px2 - px1) : isHorizontal ? Math.Abs(py2 - py1) : pxLen;
                    double imgDim = isVertical ? w : h;
                    // For isVertical lines the span is the horizontal pixel extent compared with
                    // w; for isHorizontal lines it is the vertical extent compared with h. Example
                    // with w=500 and gridMinSpan 0.55: an isVertical segment from px1=0 to px2=300
                    // spans 0.6 and becomes a grid line, while one spanning 200 pixels (0.4) goes
                    // to walls.
                    bool isMasterLine = (isVertical || isHorizontal) && lineSpan / imgDim >= gridMinSpan;

                    // Convertir a mm
                    double x1mm = px1 / w * widthMm;
                    // Image y grows downward and model y grows upward. A point at py=0 lands at
                    // the top, at y=heightMm.
                    double y1mm = (h - py1) / (double)h * heightMm; // Y invertido
                    // Pixel x scales linearly to model x. Example: px=250 on a 500-pixel-wide
                    // image with widthMm 50000 maps to 25000 mm.
                    double x2mm = px2 / w * widthMm;
                    double y2mm = (h - py2) / (double)h * heightMm;

                    if (isMasterLine && createGrids)
                    {
                        // Línea maestra → EJE
                        string gridLabel;
                        // isVertical grids take letters starting at A and the others take numbers
                        // starting at 1, in the sorted vote order, so the strongest line of each
                        // kind gets A or 1.
                        if (isVertical) gridLabel = ((char)('A' + letterIdx++)).ToString();
                        else gridLabel = (gridIdx++).ToString();

                        gridLines.Add((x1mm, y1mm, x2mm, y2mm, gridLabel));
                    }
                    else if (createWalls)
                    {
                        // Resto de líneas → MURO
                        wallLines.Add((x1mm, y1mm, x2mm, y2mm));
                    }
                }

                // --- Generar en Revit ---
                int ejesCount = 0, murosCount = 0;
                var warnings = new List<string>();
                // 0.0032808398950131233 is feet per millimetre (1/304.8), because Revit works in
                // feet internally. The default 3000 mm wall is about 9.84 ft tall.
                double wallHeightFt = wallH * 0.0032808398950131233; // mm a pies reales

                // All grids and walls go into one transaction that is committed at the end. A
                // failure on one element is caught inside its loop and logged, so it neither stops
                // the other elements nor undoes those already created.
                using (var tx = new Transaction(doc, "MCP - Imagen a BIM"))
                {
                    tx.Start();

                    // Ejes
                    foreach (var ge in gridLines)
                    {
                        try
                        {
                            var p1 = new XYZ(ge.x1mm * 0.0032808398950131233, ge.y1mm * 0.0032808398950131233, 0);
                            var p2 = new XYZ(ge.x2mm * 0.0032808398950131233, ge.y2mm * 0.0032808398950131233, 0);
                            // Grid endpoints closer than 0.01 ft are skipped with no warning and
                            // are not counted.
                            if (p1.DistanceTo(p2) < 0.01) continue;

                            var grid = Autodesk.Revit.DB.Grid.Create(doc, Autodesk.Revit.DB.Line.CreateBound(p1, p2));
                            // If renaming throws, the grid keeps the name Revit gave it and is
                            // still counted.
                            try { grid.Name = ge.label; } catch { }
                            ejesCount++;
                        }
                        catch (Exception ex) { warnings.Add($"Grid '{ge.label}': {ex.Message}"); }
                    }

                    // Muros
                    if (wallType != null)
                    {
                        // This loop runs only when a basic wall type was found; otherwise
                        // wallLines are discarded with no warning.
                        foreach (var we in wallLines)
                        {
                            try
                            {
                                var p1 = new XYZ(we.x1mm * 0.0032808398950131233, we.y1mm * 0.0032808398950131233, 0);
                                var p2 = new XYZ(we.x2mm * 0.0032808398950131233, we.y2mm * 0.0032808398950131233, 0);
                                // Walls use a larger minimum length than grids, 0.05 ft.
                                if (p1.DistanceTo(p2) < 0.05) continue;

                                // Each wall goes on the chosen level with base offset 0 and the
                                // requested height, not flipped and not structural.
                                Autodesk.Revit.DB.Wall.Create(
                                    doc, Autodesk.Revit.DB.Line.CreateBound(p1, p2),
                                    wallType.Id, level.Id, wallHeightFt, 0,
                                    false, false);
                                murosCount++;
                            }
                            catch (Exception ex) { warnings.Add($"Muro: {ex.Message}"); }
                        }
                    }

                    tx.Commit();
                }

                // The response reports the counts, the level used, the requested width and the
                // derived height rounded to whole millimetres. Only the first five warnings are
                // included, even if more occurred.
                return JsonConvert.SerializeObject(new
                {
                    status = "success",
                    message = $"✅ BIM generado: {ejesCount} ejes + {murosCount} muros — todos editables en Revit.",
                    grids = ejesCount,
                    walls = murosCount,
                    linesDetected = detectedLines.Count,
                    level = level.Name,
                    widthMm,
                    heightMm = Math.Round(heightMm, 0),
                    errors = warnings.Take(5).ToList()
                });
            }
            catch (Exception ex)
            {
                // Any exception inside the try block, such as an unreadable image file, is
                // returned as a JSON error carrying its message.
                return JsonConvert.SerializeObject(new { error = "Error: " + ex.Message });
            }
            finally
            {
                // The null-conditional calls cover failures that happen before either bitmap
                // exists.
                original?.Dispose();
                resized?.Dispose();
            }
        }
    }
}
