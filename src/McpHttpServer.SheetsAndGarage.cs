/*
 * Serves HTTP endpoints that rename sheets, set sheet descriptions, list the views placed on a
 * sheet, add a wall and model lines beside a room whose name contains GARAGE, and dump level,
 * room, wall and line data for inspection. Each async handler reads its input from the body or
 * query string, queues a lambda on _requestHandler.TaskQueue, raises _externalEvent and awaits a
 * TaskCompletionSource that the lambda completes with a JSON string. The Revit model is touched
 * only inside those queued lambdas, never on the listener thread. Each edit runs in one
 * transaction, so an exception before Commit leaves the transaction disposed uncommitted and its
 * changes are rolled back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace RevitMcpAddin;

public partial class McpHttpServer
{
    /// <summary>
    /// Expects a JSON body with a rewrites array; a body without that field leaves rewrites null,
    /// which the Execute method treats as no renames.
    /// </summary>
    private async Task HandleRenameSheets(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var reader = new StreamReader(request.InputStream);
        var body = await reader.ReadToEndAsync();
        var parsed = JsonConvert.DeserializeObject<dynamic>(body);
        dynamic rewrites = parsed?.rewrites;

        // The lambda fills this source with the JSON result, which lets the listener await work
        // done later on the queue.
        var tcs = new TaskCompletionSource<string>();

        // Passing a dynamic argument makes the call dynamically bound, so its result is cast back
        // to string before SetResult.
        _requestHandler.TaskQueue.Enqueue(app => tcs.SetResult((string)ExecuteRenameSheetsSync(app.ActiveUIDocument?.Document, rewrites)));

        // Raising the event only signals that the queue has work; the await below completes once
        // the queued lambda has called SetResult.
        _externalEvent.Raise();
        string res = await tcs.Task;
        await WriteResponseRaw(response, res);
    }

    /// <summary>
    /// Applies each rewrite in array order. Each rewrite finds the sheet whose current number
    /// equals oldNumber, then sets the number and the name only where the new value is non-empty.
    /// Example: {oldNumber:"A101", newNumber:"A201", newName:""} renumbers A101 to A201, keeps its
    /// name and counts 1.
    /// </summary>
    public static string ExecuteRenameSheetsSync(Document doc, dynamic rewrites)
    {
            try
            {
                int count = 0;

                // SheetNumber and Name can only be set inside an open transaction, so the whole
                // batch shares one.
                using (Transaction tx = new Transaction(doc, "Intelligent Rename Sheets"))
                {
                    tx.Start();

                    // Gather all current sheets
                    var sheets = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Sheets)
                        .OfClass(typeof(ViewSheet))
                        .Cast<ViewSheet>()
                        .ToList();

                    if (rewrites != null)
                    {
                        foreach (var rw in rewrites)
                        {
                            string oldNum = (string)rw.oldNumber;
                            string newNum = (string)rw.newNumber;
                            string newName = (string)rw.newName;

                            // The list holds the sheet elements themselves, so a number changed by
                            // an earlier rewrite is what later rewrites match against. With
                            // duplicate numbers only the first sheet is matched, and an oldNumber
                            // with no match is skipped without being counted.
                            var s = sheets.FirstOrDefault(sheet => sheet.SheetNumber == oldNum);
                            if (s != null)
                            {
                                if (!string.IsNullOrEmpty(newNum)) s.SheetNumber = newNum;
                                if (!string.IsNullOrEmpty(newName)) s.Name = newName;
                                // Counted once the sheet is matched, even when both new values
                                // were empty and nothing changed.
                                count++;
                            }
                        }
                    }

                    tx.Commit();
                }

                return JsonConvert.SerializeObject(new { status = "success", message = $"Renamed {count} sheets" });
            }
            catch (Exception ex)
            {
                // An exception from any setter ends the loop. The disposed, uncommitted
                // transaction also undoes the renames made earlier in the same request, and the
                // count is dropped.
                return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
            }
    }

    /// <summary>
    /// Same queue-and-await pattern as the rename handler, reading an updates array of sheetNumber
    /// and description pairs from the body.
    /// </summary>
    private async Task HandleUpdateSheetDescs(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var reader = new StreamReader(request.InputStream);
        var body = await reader.ReadToEndAsync();
        var parsed = JsonConvert.DeserializeObject<dynamic>(body);
        dynamic updates = parsed?.updates;

        var tcs = new TaskCompletionSource<string>();

        _requestHandler.TaskQueue.Enqueue(app => tcs.SetResult((string)ExecuteUpdateSheetDescsSync(app.ActiveUIDocument?.Document, updates)));

        _externalEvent.Raise();
        string res = await tcs.Task;
        await WriteResponseRaw(response, res);
    }

    /// <summary>
    /// For each update, writes the description into the first parameter found by name on the
    /// matching sheet, or into the built-in sheet description. It returns how many sheets had a
    /// value written.
    /// </summary>
    public static string ExecuteUpdateSheetDescsSync(Document doc, dynamic updates)
    {
            try
            {
                int count = 0;

                using (Transaction tx = new Transaction(doc, "Update Sheet Descriptions"))
                {
                    tx.Start();

                    if (updates != null)
                    {
                        foreach (var update in updates)
                        {
                            // The sheets are searched again for every update.
                            string sheetNumber = (string)update.sheetNumber;
                            string desc = (string)update.description;

                            // Find sheet element
                            Element sheetElem = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_Sheets)
                                .OfClass(typeof(ViewSheet))
                                .Cast<ViewSheet>()
                                .FirstOrDefault(s => s.SheetNumber == sheetNumber);

                            // An unknown sheetNumber is skipped silently and is not counted.
                            if (sheetElem != null)
                            {
                                // Try Common/Basic "Descripción" parameter or other Spanish parameter aliases
                                Parameter descParam = sheetElem.LookupParameter("Descripción") ?? 
                                                      sheetElem.LookupParameter("Sheet Subgroup") ?? 
                                                      sheetElem.LookupParameter("Subgrupo") ??
                                                      sheetElem.get_Parameter(BuiltInParameter.SHEET_SUBGROUP) ??
                                                      sheetElem.LookupParameter("Descripción de la Hoja");

                                // The ?? chain stops at the first parameter that exists, even if
                                // it is read-only or not text. In that case the sheet's built-in
                                // description below is tried instead of the remaining names.
                                if (descParam != null && !descParam.IsReadOnly && descParam.StorageType == StorageType.String)
                                {
                                    // Only an actual write increments count, so the returned
                                    // number can be lower than the number of updates.
                                    descParam.Set(desc);
                                    count++;
                                }
                                else
                                {
                                    // Fall back to the sheet's own description; the sheet number
                                    // is never written, and a sheet with neither is not counted.
                                    Parameter generalParam = sheetElem.get_Parameter(BuiltInParameter.SHEET_DESCRIPTION);
                                    if (generalParam != null && !generalParam.IsReadOnly && generalParam.StorageType == StorageType.String)
                                    {
                                        generalParam.Set(desc);
                                        count++;
                                    }
                                }
                            }
                        }
                    }

                    // Committing once keeps all description writes from a request together; an
                    // exception before this rolls all of them back.
                    tx.Commit();
                }

                return JsonConvert.SerializeObject(new { status = "success", message = $"Updated {count} sheets descriptions" });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
            }
    }

    /// <summary>
    /// The sheet number comes from the number query parameter; when it is absent the lookup matches
    /// no sheet and the answer is "Sheet not found".
    /// </summary>
    private async Task HandleGetSheetContents(HttpListenerRequest request, HttpListenerResponse response)
    {
        string sheetNumber = request.QueryString["number"];
        var tcs = new TaskCompletionSource<string>();

        _requestHandler.TaskQueue.Enqueue(app => tcs.SetResult(ExecuteGetSheetContentsSync(app.ActiveUIDocument?.Document, sheetNumber)));

        _externalEvent.Raise();
        string res = await tcs.Task;
        await WriteResponseRaw(response, res);
    }

    /// <summary>
    /// Read-only lookup with no transaction. It finds the first sheet with the exact number and
    /// lists each placed view's id, view type and name.
    /// </summary>
    public static string ExecuteGetSheetContentsSync(Document doc, string sheetNumber)
    {
            try
            {
                var sheet = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Sheets)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .FirstOrDefault(s => s.SheetNumber == sheetNumber);

                if (sheet == null)
                {
                    return JsonConvert.SerializeObject(new { status = "error", message = "Sheet not found" });
                }

                var views = new List<object>();
                // Ids that don't resolve to a View element are skipped by the pattern test below.
                foreach (ElementId id in sheet.GetAllPlacedViews())
                {
                    if (doc.GetElement(id) is View view)
                    {
                        // The element id is written as a string so the JSON carries it as text
                        // rather than as a number.
                        views.Add(new { id = view.Id.Value.ToString(), type = view.ViewType.ToString(), name = view.Name });
                    }
                }

                return JsonConvert.SerializeObject(new { status = "success", views = views });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
            }
    }

    /// <summary>
    /// Takes no input from the request; everything the edit needs is found in the active document.
    /// </summary>
    private async Task HandleModifyGarage(HttpListenerRequest request, HttpListenerResponse response)
    {
        var tcs = new TaskCompletionSource<string>();

        _requestHandler.TaskQueue.Enqueue(app => tcs.SetResult(ExecuteModifyGarageSync(app.ActiveUIDocument?.Document)));

        _externalEvent.Raise();
        string res = await tcs.Task;
        await WriteResponseRaw(response, res);
    }

    /// <summary>
    /// Chooses a level, a wall type and the GARAGE room, then finds the room boundary segment whose
    /// midpoint has the largest Y. Inside one transaction it places a wall along that segment
    /// shifted in -Y and draws model lines near the segment's start point. The lookups run before
    /// the transaction starts, so a missing room fails without touching the model.
    /// </summary>
    public static string ExecuteModifyGarageSync(Document doc)
    {
            try
            {
                if (doc == null)
                {
                    return JsonConvert.SerializeObject(new { status = "error", message = "No active document." });
                }

                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>();

                Level grLevel = null;
                foreach (Level lv in levels)
                {
                    // The first level whose name contains this text wins. Otherwise the first
                    // level the collector yields is used, which is null in a document with no
                    // levels.
                    if (lv.Name.Contains("00. Planta Baja"))
                    {
                        grLevel = lv;
                        break;
                    }
                }
                if (grLevel == null)
                {
                    grLevel = levels.FirstOrDefault();
                }

                var wallTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(WallType))
                    .Cast<WallType>();

                WallType w64Type = null;
                foreach (WallType wt in wallTypes)
                {
                    // Matching is by substring on the type name, falling back to the document's
                    // default wall type.
                    if (wt.Name.Contains("Block 15"))
                    {
                        w64Type = wt;
                        break;
                    }
                }
                if (w64Type == null)
                {
                    w64Type = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.WallType)) as WallType;
                }

                var roomCollector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType();

                Room garageRoom = null;
                foreach (Element e in roomCollector)
                {
                    Room rm = e as Room;
                    // ToUpper makes the match case-insensitive ("Garage 1" matches), and only the
                    // first matching room is used.
                    if (rm != null && rm.Name != null && rm.Name.ToUpper().Contains("GARAGE"))
                    {
                        garageRoom = rm;
                        break;
                    }
                }

                if (garageRoom == null)
                {
                    throw new Exception("No se pudo localizar el cuarto con nombre que contenga 'GARAGE' en el modelo.");
                }

                using (Transaction tx = new Transaction(doc, "Modificaciones de Garaje RENDAREN"))
                {
                    tx.Start();

                    // Finish places the boundary on the faces of the bounding elements rather than
                    // on their centerlines.
                    SpatialElementBoundaryOptions opts = new SpatialElementBoundaryOptions();
                    opts.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;
                    var segments = garageRoom.GetBoundarySegments(opts);

                    // Any midpoint above the sentinel replaces it, and ties keep the earlier
                    // segment. Example: midpoints at Y=10 and Y=25 select the second segment.
                    BoundarySegment northSegment = null;
                    double maxY = -999999;

                    foreach (var loop in segments)
                    {
                        foreach (var seg in loop)
                        {
                            // Evaluate with normalized parameter 0.5 gives the point halfway along
                            // the curve, whatever its length.
                            var mid = seg.GetCurve().Evaluate(0.5, true);
                            if (mid.Y > maxY)
                            {
                                maxY = mid.Y;
                                northSegment = seg;
                            }
                        }
                    }

                    // Stays null only when the room returns no boundary segments, for example an
                    // unplaced or unbounded room.
                    if (northSegment == null)
                    {
                        throw new Exception("No se pudo determinar el linde norte (muro perimetral horizontal) del garaje.");
                    }

                    Curve northCurve = northSegment.GetCurve();

                    // 1. Crear el muro frontal del clóset desplazado hacia el sur 60 cm (1.9685 pies) desde el linde norte
                    double shiftDist = 1.9685;
                    XYZ offset = new XYZ(0, -shiftDist, 0);
                    // The copy keeps the curve's shape and length; only its position moves by the
                    // offset.
                    Curve shiftedWallCurve = northCurve.CreateTransformed(Transform.CreateTranslation(offset));

                    // Arguments after the level are height 8.53 in internal units, base offset 0,
                    // not flipped and not structural.
                    Wall garageFrontalWall = Wall.Create(doc, shiftedWallCurve, w64Type.Id, grLevel.Id, 8.53, 0.0, false, false);
                    // The null-conditional skips the write when the new wall has no parameter by
                    // that name.
                    garageFrontalWall.LookupParameter("Descripción")?.Set("Muro frontal de clóset de herramientas - 60 cm de ancho");

                    double elev = grLevel != null ? grLevel.Elevation : 0.0;

                    // Anchor point: the north curve's start point moved 18 units down in Y, at the
                    // level elevation. Example: a start at (10, 40) gives (10, 22, elev).
                    XYZ worldOr = new XYZ(northCurve.GetEndPoint(0).X, northCurve.GetEndPoint(0).Y - 18.0, elev);
                    // Model curves must lie in their sketch plane, so the plane is horizontal at
                    // the same elevation used for every point below.
                    Plane closetPlane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, elev));
                    SketchPlane sp = SketchPlane.Create(doc, closetPlane);

                    // The four corners form a 1-unit square centered on the anchor. With the
                    // anchor at (10, 22): p1 (9.5, 21.5), p2 (10.5, 21.5), p3 (10.5, 22.5), p4
                    // (9.5, 22.5).
                    XYZ p1 = new XYZ(worldOr.X - 0.5, worldOr.Y - 0.5, elev);
                    XYZ p2 = new XYZ(worldOr.X + 0.5, worldOr.Y - 0.5, elev);
                    XYZ p3 = new XYZ(worldOr.X + 0.5, worldOr.Y + 0.5, elev);
                    XYZ p4 = new XYZ(worldOr.X - 0.5, worldOr.Y + 0.5, elev);

                    doc.Create.NewModelCurve(Line.CreateBound(p1, p2), sp);
                    doc.Create.NewModelCurve(Line.CreateBound(p2, p3), sp);
                    doc.Create.NewModelCurve(Line.CreateBound(p3, p4), sp);
                    doc.Create.NewModelCurve(Line.CreateBound(p4, p1), sp);

                    // Offsets from p2 with p2 at (10.5, 21.5): B (4.5, 19.5), C (-1.5, 21.5), D
                    // (4.5, 23.5). Only the segments A–B and C–D are drawn.
                    XYZ ptA = p2;
                    XYZ ptB = new XYZ(p2.X - 6.0, p2.Y - 2.0, elev);
                    XYZ ptC = new XYZ(p2.X - 12.0, p2.Y, elev);
                    XYZ ptD = new XYZ(p2.X - 6.0, p2.Y + 2.0, elev);

                    doc.Create.NewModelCurve(Line.CreateBound(ptA, ptB), sp);
                    doc.Create.NewModelCurve(Line.CreateBound(ptC, ptD), sp);

                    // The wall, the sketch plane and all six model lines are committed together or
                    // not at all.
                    tx.Commit();
                }

                return JsonConvert.SerializeObject(new { status = "success", message = "Modificaciones de Garaje RENDAREN aplicadas con éxito." });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
            }
    }

    /// <summary>
    /// Read-only counterpart of the garage edit that reports what that edit depends on and
    /// produces. It uses no transaction and does its work inline in the queued lambda.
    /// </summary>
    private async Task HandleDebugGarage(HttpListenerRequest request, HttpListenerResponse response)
    {
        var tcs = new TaskCompletionSource<string>();
        _requestHandler.TaskQueue.Enqueue(app =>
        {
            try
            {
                Document doc = app.ActiveUIDocument?.Document;
                if (doc == null) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." })); return; }

                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>();
                var levelsInfo = new List<object>();
                // Every level is listed, so the level choice made by the edit can be checked
                // against names and elevations.
                foreach (var l in levels) levelsInfo.Add(new { id = l.Id.Value, name = l.Name, elevation = l.Elevation });

                var roomCollector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType();

                var roomsInfo = new List<object>();
                foreach (Element e in roomCollector)
                {
                    Room rm = e as Room;
                    // Uses the same case-insensitive GARAGE test as the edit but reports every
                    // matching room, not only the first.
                    if (rm != null && rm.Name != null && rm.Name.ToUpper().Contains("GARAGE"))
                    {
                        var boundary = new List<object>();
                        SpatialElementBoundaryOptions opts = new SpatialElementBoundaryOptions();
                        opts.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;
                        // Uses the same Finish boundary option as the edit, so the endpoints shown
                        // are the ones the north-segment search sees.
                        var loops = rm.GetBoundarySegments(opts);
                        foreach (var loop in loops)
                        {
                            foreach (var seg in loop)
                            {
                                var curve = seg.GetCurve();
                                boundary.Add(new { start = curve.GetEndPoint(0).ToString(), end = curve.GetEndPoint(1).ToString(), isLine = curve is Line });
                            }
                        }
                        roomsInfo.Add(new { id = rm.Id.Value, name = rm.Name, level = rm.Level?.Name, boundaries = boundary });
                    }
                }

                var wallsCollector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Walls)
                    .WhereElementIsNotElementType()
                    .Cast<Wall>();

                var wallsInfo = new List<object>();
                foreach (Wall w in wallsCollector)
                {
                    // Same type-name substring used by the edit, so a wall it created appears here
                    // when that type existed.
                    if (w.WallType.Name.Contains("Block 15"))
                    {
                        var locCurve = w.Location as LocationCurve;
                        string curveStr = locCurve != null ? locCurve.Curve.GetEndPoint(0).ToString() + " -> " + locCurve.Curve.GetEndPoint(1).ToString() : "No curve";
                        // Falls back from the localized parameter to the English one, then to a
                        // fixed placeholder when both are missing or empty.
                        string desc = w.LookupParameter("Descripción")?.AsString() ?? w.LookupParameter("Description")?.AsString() ?? "Sin descripción";
                        wallsInfo.Add(new { id = w.Id.Value, level = w.LevelId.Value, curve = curveStr, description = desc });
                    }
                }

                var curvesCollector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Lines)
                    .WhereElementIsNotElementType();

                var curvesInfo = new List<object>();
                foreach (Element e in curvesCollector)
                {
                    // Elements in the lines category that aren't ModelCurve are skipped.
                    ModelCurve mc = e as ModelCurve;
                    if (mc != null)
                    {
                        curvesInfo.Add(new { id = mc.Id.Value, start = mc.GeometryCurve.GetEndPoint(0).ToString(), end = mc.GeometryCurve.GetEndPoint(1).ToString(), sketchPlane = mc.SketchPlane?.Name });
                    }
                }

                // Result keys: active document path, levels, matching rooms with boundaries,
                // matching walls and model curves.
                tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", activeDoc = doc.PathName, levels = levelsInfo, garageRooms = roomsInfo, block15Walls = wallsInfo, modelCurves = curvesInfo }));
            }
            catch (Exception ex) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message })); }
        });
        // Same raise-and-await handoff as the other handlers; the response is written only after
        // the lambda has set a result.
        _externalEvent.Raise();
        string res = await tcs.Task;
        await WriteResponseRaw(response, res);
    }
}
