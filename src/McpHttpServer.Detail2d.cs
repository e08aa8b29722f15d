/*
 * Builds a 2D legend or drafting view in the given Revit document from a dynamic JSON payload and
 * returns a JSON summary string. One transaction does all the work in order: it gets a view, gives
 * it a unique name and a scale, optionally imports a DXF file at the origin, then draws the
 * payload's detail lines, text notes and filled regions. Payload coordinates are taken as
 * millimetres or metres and scaled to Revit's internal feet by one shared factor. Each drawn item
 * sits in its own try block, so a malformed entry is skipped or reported through NotifyActivity
 * without undoing the rest.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Runtime.Loader;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Lighting;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.Creation;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// Returns an error JSON when there is no document or no compatible view family can be
        /// found. Otherwise it commits the view plus every item that succeeded and reports the
        /// resulting name, view kind and per-category counts.
        /// </summary>
        public static string ExecuteCreate2dDetailSync(Autodesk.Revit.DB.Document doc, dynamic? payload)
        {
            // Checked before any transaction opens, so a missing document changes nothing.
            if (doc == null) return JsonConvert.SerializeObject(new { status = "error", message = "No hay un documento activo en Revit." });

            // With a null payload every lookup yields null through the null-conditional chain, and
            // the defaults on the right take over.
            string viewName = (string)payload?.viewName ?? "DETALLE 2D";
            string viewType = (string)payload?.viewType ?? "Legend"; // "Legend" or "Drafting"
            // The scale is the view's scale denominator, so the default of 10 gives 1:10.
            int scale = payload?.scale != null ? (int)payload.scale : 10; // Legends default to 1:10
            // A null, blank or nonexistent path simply skips the CAD import step below.
            string dxfPath = (string)payload?.dxfPath;
            string unit = (string)payload?.unit ?? "mm";
            // Only "m" (case-insensitive) is treated as metres; any other unit string, including
            // "cm", falls back to the millimetre factor. For example, 1000 mm × (1/304.8) ≈ 3.2808
            // ft and 1 m × (1/0.3048) ≈ 3.2808 ft, so both inputs land at the same point.
            double convF = unit.Equals("m", StringComparison.OrdinalIgnoreCase) ? 1.0 / 0.3048 : 1.0 / 304.8; // feet conversions

            Autodesk.Revit.DB.View newView = null;
            // Reported back to the caller, because a legend request can end up as a drafting view.
            string actualViewTypeUsed = viewType;

            // Every change lives in this one transaction, which is rolled back only when no view
            // could be made and is committed otherwise.
            using (Transaction t = new Transaction(doc, "Crear Detalle 2D"))
            {
                t.Start();

                // Any viewType other than "Legend", case-insensitive, goes to the drafting branch.
                if (viewType.Equals("Legend", StringComparison.OrdinalIgnoreCase))
                {
                    // Find an existing legend to duplicate
                    Autodesk.Revit.DB.View sourceLegend = new FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.View))
                        .Cast<Autodesk.Revit.DB.View>()
                        .FirstOrDefault(v => v.ViewType == ViewType.Legend && !v.IsTemplate);

                    // A new legend is obtained by duplicating an existing non-template legend;
                    // with none in the document the code falls back to a drafting view.
                    if (sourceLegend != null)
                    {
                        ElementId newId = sourceLegend.Duplicate(ViewDuplicateOption.Duplicate);
                        newView = doc.GetElement(newId) as Autodesk.Revit.DB.View;
                        actualViewTypeUsed = "Legend";
                    }
                    else
                    {
                        // Fallback to drafting view
                        ViewFamilyType fallbackFamily = new FilteredElementCollector(doc)
                            .OfClass(typeof(ViewFamilyType))
                            .Cast<ViewFamilyType>()
                            .FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting);

                        // If the document also has no drafting view family type, newView stays
                        // null and the transaction is rolled back below.
                        if (fallbackFamily != null)
                        {
                            newView = ViewDrafting.Create(doc, fallbackFamily.Id);
                            actualViewTypeUsed = "Drafting (Fallback)";
                        }
                    }
                }
                else
                {
                    // Create Drafting view
                    ViewFamilyType draftingFamily = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>()
                        .FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting);

                    if (draftingFamily != null)
                    {
                        newView = ViewDrafting.Create(doc, draftingFamily.Id);
                        actualViewTypeUsed = "Drafting";
                    }
                }

                // Rolling back before returning leaves the document untouched when neither a
                // legend nor a drafting view could be produced.
                if (newView == null)
                {
                    t.RollBack();
                    return JsonConvert.SerializeObject(new { status = "error", message = "No se pudo crear la vista 2D (no se encontraron familias de vista compatibles)." });
                }

                // Set unique name
                string uniqueName = viewName;
                // Suffixes start at (1) and rise until a free name is found; for example, if
                // "DETALLE 2D" and "DETALLE 2D (1)" both exist, the view gets "DETALLE 2D (2)".
                int counter = 1;
                // Names are compared case-insensitively, and the set also holds the new view's own
                // default name, since it was collected after the view was created.
                HashSet<string> existingViewNames = new HashSet<string>(
                    new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>().Select(v => v.Name),
                    StringComparer.OrdinalIgnoreCase
                );
                while (existingViewNames.Contains(uniqueName))
                {
                    uniqueName = $"{viewName} ({counter++})";
                }
                newView.Name = uniqueName;
                // Set here, before any geometry is added, so text notes and annotations are
                // created at the requested scale.
                newView.Scale = scale;

                // Import the DXF into the new view
                int linesAdded = 0;
                int textsAdded = 0;
                bool dxfImported = false;

                // A path pointing to a missing file is skipped silently, and cadImported is then
                // reported as false.
                if (!string.IsNullOrWhiteSpace(dxfPath) && File.Exists(dxfPath))
                {
                    try
                    {
                        DWGImportOptions dwgOptions = new DWGImportOptions();
                        // Uses the same unit choice as convF, so the imported CAD and the
                        // payload-drawn entities share one coordinate scale.
                        dwgOptions.Unit = unit.Equals("m", StringComparison.OrdinalIgnoreCase) ? ImportUnit.Meter : ImportUnit.Millimeter;
                        // Placing the import at the origin, restricted to this view only, keeps
                        // the DXF geometry aligned with the payload coordinates, which are also
                        // measured from the origin.
                        dwgOptions.Placement = ImportPlacement.Origin;
                        dwgOptions.ThisViewOnly = true;

                        ElementId importedElemId;
                        doc.Import(dxfPath, dwgOptions, newView, out importedElemId);
                        // Reported as imported only when Revit hands back a valid element id.
                        dxfImported = importedElemId != null && importedElemId != ElementId.InvalidElementId;
                    }
                    catch (Exception importEx)
                    {
                        // An import failure is reported but not rethrown, so the view and the
                        // drawn entities are still created.
                        NotifyActivity("CAD Import", importEx.Message, true);
                    }
                }

                // Iteratively draw custom 2D details, styling lines dynamically based on their DXF 'style' tag
                if (payload?.lines != null)
                {
                    // Each entry needs start and end arrays of at least [x, y]; a malformed entry
                    // throws inside the try and is skipped silently.
                    foreach (var line in payload.lines)
                    {
                        try
                        {
                            double x1 = (double)line.start[0] * convF, y1 = (double)line.start[1] * convF;
                            double x2 = (double)line.end[0] * convF, y2 = (double)line.end[1] * convF;

                            // Drops segments whose converted endpoints coincide within 1e-6 ft,
                            // since Line.CreateBound cannot build a line between identical points.
                            if (Math.Abs(x1 - x2) > 0.000001 || Math.Abs(y1 - y2) > 0.000001)
                            {
                                XYZ p1 = new XYZ(x1, y1, 0);
                                XYZ p2 = new XYZ(x2, y2, 0);

                                Line geomLine = Line.CreateBound(p1, p2);
                                DetailCurve detailCurve = doc.Create.NewDetailCurve(newView, geomLine);
                                // Counted as soon as the curve exists, whether or not a matching
                                // style is found later.
                                linesAdded++;

                                if (line.style != null)
                                {
                                    // The tag is lowercased once so all the keyword tests below
                                    // are case-insensitive.
                                    string targetStyleTag = ((string)line.style).ToLowerInvariant();
                                    // Walks the styles Revit allows for this curve in the order
                                    // returned; the first style that matches is applied and the
                                    // loop stops. With no match the curve keeps its default style.
                                    foreach (ElementId styleId in detailCurve.GetLineStyleIds())
                                    {
                                        GraphicsStyle lineStyle = doc.GetElement(styleId) as GraphicsStyle;
                                        if (lineStyle != null)
                                        {
                                            string styleName = lineStyle.Name.ToLowerInvariant();
                                            bool match = false;

                                            // Keyword groups are tested in this order, and the
                                            // first group found in the tag decides what the style
                                            // name must contain. For example, the tag
                                            // "Acero_Refuerzo" becomes "acero_refuerzo", contains
                                            // "acero", and so picks the first style whose name
                                            // contains "wide", "ancha" or "grues".
                                            if (targetStyleTag.Contains("wide") || targetStyleTag.Contains("ancha") || targetStyleTag.Contains("acero") || targetStyleTag.Contains("rebar") || targetStyleTag.Contains("grues"))
                                            {
                                                match = styleName.Contains("wide") || styleName.Contains("ancha") || styleName.Contains("grues");
                                            }
                                            else if (targetStyleTag.Contains("medium") || targetStyleTag.Contains("media") || targetStyleTag.Contains("concreto") || targetStyleTag.Contains("hormigon"))
                                            {
                                                match = styleName.Contains("medium") || styleName.Contains("media");
                                            }
                                            else if (targetStyleTag.Contains("center") || targetStyleTag.Contains("eje"))
                                            {
                                                match = styleName.Contains("center") || styleName.Contains("eje");
                                            }
                                            else if (targetStyleTag.Contains("hidden") || targetStyleTag.Contains("oculta") || targetStyleTag.Contains("dash"))
                                            {
                                                match = styleName.Contains("hidden") || styleName.Contains("oculta") || styleName.Contains("demolicion");
                                            }
                                            else if (targetStyleTag.Contains("thin") || targetStyleTag.Contains("fina") || targetStyleTag.Contains("cota"))
                                            {
                                                match = styleName.Contains("thin") || styleName.Contains("fina");
                                            }
                                            else
                                            {
                                                // A tag outside all keyword groups falls back to a
                                                // plain substring match of the tag inside the style
                                                // name.
                                                match = styleName.Contains(targetStyleTag);
                                            }

                                            if (match)
                                            {
                                                detailCurve.LineStyle = lineStyle;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }

                // Draw text notes
                if (payload?.texts != null)
                {
                    // Fetched once for all notes, so every note uses the document's default text
                    // type.
                    ElementId textTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                    foreach (var txt in payload.texts)
                    {
                        try
                        {
                            string label = (string)txt.text;
                            // Blank labels are skipped without being counted.
                            if (string.IsNullOrWhiteSpace(label)) continue;

                            double xPos = (double)txt.position[0] * convF;
                            double yPos = (double)txt.position[1] * convF;
                            XYZ coords = new XYZ(xPos, yPos, 0);

                            TextNoteOptions options = new TextNoteOptions(textTypeId);
                            // Placed in the new view at the converted position, using the same
                            // factor as the lines.
                            TextNote note = TextNote.Create(doc, newView.Id, coords, label, options);
                            // Counted before the leader is added, so a leader that fails inside
                            // the try still leaves the note and its count in place.
                            textsAdded++;

                            // Add a leader if a target point is specified
                            if (txt.target != null)
                            {
                                double targetX = (double)txt.target[0] * convF, targetY = (double)txt.target[1] * convF;

                                // Adds a straight leader and moves its end to the target. The
                                // elbow is only changed when a knee point is also given.
                                Leader leader = note.AddLeader(TextNoteLeaderTypes.TNLT_STRAIGHT_L);
                                leader.End = new XYZ(targetX, targetY, 0);
                                // Set the elbow to the knee location if provided
                                if (txt.knee != null)
                                {
                                    double kneeX = (double)txt.knee[0] * convF, kneeY = (double)txt.knee[1] * convF;
                                    leader.Elbow = new XYZ(kneeX, kneeY, 0);
                                }
                            }
                        }
                        catch { }
                    }
                }

                // Iteratively draw detail filled regions (solid hatch / concrete fill) from DXF HATCH entities
                int filledRegionsAdded = 0;
                if (payload?.filledRegions != null)
                {
                    // Region types and fill patterns are collected once for all hatches. Any newly
                    // duplicated type is appended to this list, so later hatches can reuse it
                    // instead of duplicating again.
                    List<FilledRegionType> availableFilledRegionTypes = new FilteredElementCollector(doc)
                        .OfClass(typeof(FilledRegionType))
                        .Cast<FilledRegionType>()
                        .ToList();

                    List<FillPatternElement> availablePatterns = new FilteredElementCollector(doc)
                        .OfClass(typeof(FillPatternElement))
                        .Cast<FillPatternElement>()
                        .ToList();

                    foreach (var hatch in payload.filledRegions)
                    {
                        try
                        {
                            // The "pattern" field takes priority, and "typeName" is only read when
                            // "pattern" is absent.
                            string patName = (string)hatch.pattern;
                            if (patName == null)
                            {
                                patName = (string)hatch.typeName;
                            }

                            FilledRegionType targetRegionType = null;
                            if (!string.IsNullOrWhiteSpace(patName))
                            {
                                // 1. Try to find existing filled region type by name
                                targetRegionType = availableFilledRegionTypes.FirstOrDefault(rt => rt.Name.IndexOf(patName, StringComparison.OrdinalIgnoreCase) >= 0);

                                // 2. Try to find a pattern with matching name, and then find region type using that pattern or duplicate it
                                if (targetRegionType == null)
                                {
                                    // Second attempt: find a fill pattern whose name contains the
                                    // tag, then look for a region type that already uses it as its
                                    // foreground pattern.
                                    FillPatternElement pat = availablePatterns.FirstOrDefault(p => p.Name.IndexOf(patName, StringComparison.OrdinalIgnoreCase) >= 0);
                                    if (pat != null)
                                    {
                                        FilledRegionType existingWithPattern = availableFilledRegionTypes.FirstOrDefault(rt => rt.ForegroundPatternId == pat.Id);
                                        if (existingWithPattern != null)
                                        {
                                            targetRegionType = existingWithPattern;
                                        }
                                        else
                                        {
                                            // Duplicate first available type, set pattern, rename
                                            if (availableFilledRegionTypes.Count > 0)
                                            {
                                                try
                                                {
                                                    // Checks the derived name first so that Duplicate is
                                                    // not asked for a name that is already taken.
                                                    string newTypeName = "Región - " + pat.Name;
                                                    FilledRegionType existing = availableFilledRegionTypes.FirstOrDefault(rt => rt.Name.Equals(newTypeName, StringComparison.OrdinalIgnoreCase));
                                                    if (existing != null)
                                                    {
                                                        targetRegionType = existing;
                                                    }
                                                    else
                                                    {
                                                        // The copy inherits every other setting of the first
                                                        // available type; only its foreground pattern is
                                                        // replaced.
                                                        FilledRegionType dupRegType = availableFilledRegionTypes[0].Duplicate(newTypeName) as FilledRegionType;
                                                        if (dupRegType != null)
                                                        {
                                                            dupRegType.ForegroundPatternId = pat.Id;
                                                            targetRegionType = dupRegType;
                                                            availableFilledRegionTypes.Add(dupRegType);
                                                        }
                                                    }
                                                }
                                                catch { }
                                            }
                                        }
                                    }
                                }
                            }

                            // 3. Fallback to first available filled region type
                            if (targetRegionType == null)
                            {
                                // Final fallback is the first region type; if the document has
                                // none, the hatch is skipped without any report.
                                targetRegionType = availableFilledRegionTypes.FirstOrDefault();
                            }

                            if (targetRegionType == null) continue;

                            // Construct boundary CurveLoop
                            List<CurveLoop> loops = new List<CurveLoop>();
                            // Either a list of point rings under "boundaries" or a single ring
                            // under "points" is accepted, with "boundaries" taking precedence.
                            if (hatch.boundaries != null)
                            {
                                foreach (var boundary in hatch.boundaries)
                                {
                                    CurveLoop cl = new CurveLoop();
                                    int ptsCount = boundary.Count;
                                    for (int i = 0; i < ptsCount; i++)
                                    {
                                        // Wrapping with the modulo closes the ring; with 4 points,
                                        // i = 3 connects back to index 0.
                                        int nextIdx = (i + 1) % ptsCount;
                                        double xStart = (double)boundary[i][0] * convF;
                                        double yStart = (double)boundary[i][1] * convF;
                                        double xEnd = (double)boundary[nextIdx][0] * convF;
                                        double yEnd = (double)boundary[nextIdx][1] * convF;

                                        // Filter zero-length segments
                                        XYZ p1 = new XYZ(xStart, yStart, 0);
                                        XYZ p2 = new XYZ(xEnd, yEnd, 0);
                                        // Skips zero-length edges, for example the closing edge
                                        // when the last point repeats the first, and the loop
                                        // still closes.
                                        if (p1.DistanceTo(p2) > 0.00001)
                                        {
                                            cl.Append(Line.CreateBound(p1, p2));
                                        }
                                    }
                                    // Open loops, such as those with gaps or too few distinct
                                    // points, are dropped without notice.
                                    if (!cl.IsOpen())
                                    {
                                        try
                                        {
                                            // Normalises each loop to counterclockwise about the
                                            // view direction. If the orientation test throws, the
                                            // loop is kept as it was.
                                            if (!cl.IsCounterclockwise(newView.ViewDirection))
                                            {
                                                cl.Flip();
                                            }
                                        }
                                        catch { }
                                        loops.Add(cl);
                                    }
                                }
                            }
                            else
                            {
                                // Same ring-building logic as above, applied to a single ring.
                                if (hatch.points != null)
                                {
                                    CurveLoop cl = new CurveLoop();
                                    int ptsCount = hatch.points.Count;
                                    for (int i = 0; i < ptsCount; i++)
                                    {
                                        int nextIdx = (i + 1) % ptsCount;
                                        double xStart = (double)hatch.points[i][0] * convF;
                                        double yStart = (double)hatch.points[i][1] * convF;
                                        double xEnd = (double)hatch.points[nextIdx][0] * convF;
                                        double yEnd = (double)hatch.points[nextIdx][1] * convF;

                                        // Filter zero-length segments
                                        XYZ p1 = new XYZ(xStart, yStart, 0);
                                        XYZ p2 = new XYZ(xEnd, yEnd, 0);
                                        if (p1.DistanceTo(p2) > 0.00001)
                                        {
                                            cl.Append(Line.CreateBound(p1, p2));
                                        }
                                    }
                                    if (!cl.IsOpen())
                                    {
                                        try
                                        {
                                            if (!cl.IsCounterclockwise(newView.ViewDirection))
                                            {
                                                cl.Flip();
                                            }
                                        }
                                        catch { }
                                        loops.Add(cl);
                                    }
                                }
                            }

                            // All closed loops of one hatch are passed together to create a single
                            // filled region; a hatch with no usable loop is skipped uncounted.
                            if (loops.Count > 0)
                            {
                                FilledRegion.Create(doc, targetRegionType.Id, newView.Id, loops);
                                filledRegionsAdded++;
                            }
                        }
                        catch (Exception regionEx)
                        {
                            // Reported so the caller can see why a region is missing, while the
                            // remaining hatches continue to be processed.
                            NotifyActivity("FilledRegion", regionEx.Message, true);
                        }
                    }
                }

                // Committed even if individual lines, notes or regions failed; only the items that
                // succeeded are kept.
                t.Commit();

                // The view id is sent as a string, and the counts reflect only items actually
                // created in this call.
                return JsonConvert.SerializeObject(new
                {
                    status = "success",
                    message = $"Vista 2D '{uniqueName}' creada exitosamente en Revit.",
                    viewId = newView.Id.ToString(),
                    viewName = uniqueName,
                    viewType = actualViewTypeUsed,
                    scale = scale,
                    cadImported = dxfImported,
                    linesCreated = linesAdded,
                    textsCreated = textsAdded,
                    regionsCreated = filledRegionsAdded
                });
            }
        }
    }
}
