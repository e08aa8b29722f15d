/*
 * Runs named MCP tools against the active Revit model on Revit's own thread and returns each
 * answer as a JSON string. Send puts a callback on the request handler's queue through
 * RunOnRevitThread, raises the external event, and then blocks on a TaskCompletionSource until
 * that callback sets the answer. The callback calls ExecuteTaskTool. That method checks for an
 * active document, lowercases the tool name and dispatches through one switch, either to helper
 * methods or to inline code that reads, deletes, moves, rotates or edits elements inside its own
 * transactions. Every branch leaves its JSON in result, and an activity notification is sent
 * before it is returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// Must be called from a thread other than Revit's. It blocks until Revit's thread runs the
        /// queued callback, so blocking Revit's own thread here would stop that callback from ever
        /// running.
        /// </summary>
        public string Send(string toolName, JObject args = null)
        {
            // The only channel between the two threads: the Revit-side callback writes to it once,
            // and this thread reads from it once.
            var tcs = new TaskCompletionSource<string>();

            // The model is only read and changed inside this callback. The outcome travels back to
            // Send only through tcs, as a JSON string.
            RunOnRevitThread(app =>
            {
                try
                {
                    // Whatever JSON ExecuteTaskTool returns, including its own error objects for
                    // an unknown tool or a missing document, is passed through unchanged.
                    tcs.SetResult(ExecuteTaskTool(toolName, args, app));
                }
                catch (Exception ex)
                {
                    // The notification is sent before SetResult, so it has gone out before the
                    // blocked caller resumes.
                    NotifyActivity("MCP Runner", $"Error en herramienta {toolName}: {ex.Message}", isError: true);
                    // Any exception still produces a JSON error string, so the waiting caller
                    // always gets an answer. That includes exceptions from reading args when args
                    // is null.
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });

            // Blocks the calling thread until the callback passed to RunOnRevitThread sets the
            // result. Every path in that callback must call SetResult exactly once, or this wait
            // never ends.
            return tcs.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Encola el trabajo en la cola del manejador y levanta el evento externo, para que Revit lo
        /// ejecute en su propio hilo.
        /// </summary>
        private void RunOnRevitThread(Action<UIApplication> action)
        {
            // The action is queued before the event is raised, so it is already waiting when the
            // raised event is handled.
            _requestHandler.TaskQueue.Enqueue(action);
            // Raising the event only asks Revit to call the handler when it is ready. It does not
            // run the action here, so this method returns at once.
            _externalEvent.Raise();
        }

        /// <summary>
        /// Runs one MCP tool on Revit's thread and returns its JSON answer. Exceptions escape to
        /// the caller.
        /// </summary>
        public static string ExecuteTaskTool(string toolName, JObject args, UIApplication app)
        {
                    // uidoc is kept because split_walls needs the UI document, while most other
                    // tools take only doc.
                    var uidoc = app.ActiveUIDocument;
                    var doc = uidoc?.Document;
                    // This check comes first, so every tool needs an open active document. That
                    // includes the tools that are given only app.
                    if (doc == null)
                    {
                        return JsonConvert.SerializeObject(new { status = "error", message = "No hay un documento activo en Autodesk Revit." });
                    }

                    // Every case below assigns result before its break, so this empty value is
                    // never returned as it stands.
                    string result = "";

                    // Matching ignores case, so every case label below must be written in
                    // lowercase.
                    string lowerToolName = toolName.ToLowerInvariant();

                    // === SWITCH DEFINITIVO DE HERRAMIENTAS MCP ===
                    switch (lowerToolName)
                    {
                        case "create_slab_isometrics":
                            // Tools that read args need a non-null args object. A missing key
                            // falls back to the default shown on each line.
                            bool forceRegen = args["forceRegenerate"]?.Value<bool>() ?? false;
                            string prefix = args["prefix"]?.ToString() ?? "3D - Losa ";
                            // No defaults are applied beyond the two on the lines above. Both
                            // values are passed as they stand.
                            result = ExecuteSlabIsometricsSync(doc, forceRegen, prefix);
                            break;

                        case "create_beam_sheets":
                            string sheetPrefix = args["sheetPrefix"]?.ToString() ?? "CPS-ES-";
                            // Value<int> throws on a token that cannot be converted, such as the
                            // string "abc". The exception leaves this method before any model
                            // change.
                            int startNumber = args["startNumber"]?.Value<int>() ?? 101;
                            result = ExecuteBeamSheetsSync(doc, sheetPrefix, startNumber);
                            break;

                        case "quantify_materials":
                            result = ExecuteQuantifyMaterialsSync(doc);
                            break;

                        case "assign_concrete_material":
                            // This tool reads no args: the material name and the flag are fixed
                            // here.
                            result = ConcreteMaterialAssignment.ExecuteAssignment(doc, "concreto en estructuras f'c 250", true);
                            break;

                        case "split_walls":
                            // Unlike its neighbours, this helper receives the UI document rather
                            // than the Document.
                            result = WallSplitter.SplitCompoundWallsAndCreateIFCTable(uidoc);
                            break;

                        case "organize_revit_cads":
                            result = ExecuteOrganizeCadsSync(doc);
                            break;

                        case "organize_worksets":
                            result = ExecuteOrganizeWorksetsSync(doc);
                            break;

                        case "import_curtain_wall_subcontract":
                            result = ExecuteImportCurtainWallSubcontractSync(doc, args);
                            break;

                        case "get_revit_sheets":
                            // OrderBy compares sheet numbers as strings, so "A-10" sorts before
                            // "A-2".
                            var sheetsList = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewSheet))
                                .Cast<ViewSheet>()
                                .OrderBy(s => s.SheetNumber)
                                .Select(s => new { number = s.SheetNumber, name = s.Name })
                                .ToList();
                            // count always equals the length of sheets, because both come from the
                            // same materialised list.
                            result = JsonConvert.SerializeObject(new { status = "success", count = sheetsList.Count, sheets = sheetsList });
                            break;

                        case "export_level_geometry":
                            string levelName = args["levelName"]?.ToString() ?? "Sotano 3";
                            result = GeometryExporter.ExportLevelGeometry(doc, levelName);
                            break;

                        case "import_image":
                            result = ExecuteImportImageSync(app, doc, args);
                            break;

                        case "create_2d_detail":
                            result = ExecuteCreate2dDetailSync(doc, args);
                            break;

                        case "get_revit_rooms":
                            // Only placed instances are collected, not element types. Each room is
                            // projected into a plain object before it is serialised.
                            var rooms = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_Rooms)
                                .WhereElementIsNotElementType()
                                .Cast<SpatialElement>()
                                .Select(r => new
                                {
                                    name = r.Name,
                                    number = r.Number,
                                    areaSqM = r.Area * 0.09290304,
                                    level = doc.GetElement(r.LevelId)?.Name
                                })
                                .ToList();
                            // Rooms keep the collector's order. They are not sorted.
                            result = JsonConvert.SerializeObject(new { status = "success", count = rooms.Count, rooms = rooms });
                            break;

                        case "color_disciplines_in_view":
                            var view3d = doc.ActiveView;
                            // Category overrides are applied only to 3D views. Any other active
                            // view is rejected before a transaction starts.
                            if (view3d == null || view3d.ViewType != ViewType.ThreeD)
                            {
                                result = JsonConvert.SerializeObject(new { status = "error", message = "La vista activa debe ser una vista 3D." });
                                break;
                            }

                            // SetCategoryOverrides changes the view, so it must run inside a
                            // started transaction.
                            using (Transaction acTrans = new Transaction(doc, "Colorear por Disciplinas"))
                            {
                                acTrans.Start();

                                // Color Azul
                                OverrideGraphicSettings ogsEstructural = new OverrideGraphicSettings();
                                // The surface and cut foreground colours are both set, so the
                                // override shows on faces seen in projection and on faces that are
                                // cut.
                                ogsEstructural.SetSurfaceForegroundPatternColor(new Color(65, 105, 225));
                                ogsEstructural.SetCutForegroundPatternColor(new Color(65, 105, 225));

                                // Color Rojo
                                OverrideGraphicSettings ogsArquitectonica = new OverrideGraphicSettings();
                                ogsArquitectonica.SetSurfaceForegroundPatternColor(new Color(220, 20, 60));
                                ogsArquitectonica.SetCutForegroundPatternColor(new Color(220, 20, 60));

                                // Aplicar a Muros
                                var muroCat = doc.Settings.Categories[BuiltInCategory.OST_Walls];
                                // Walls get the blue settings. Framing and columns below get the
                                // red ones.
                                if (muroCat != null) view3d.SetCategoryOverrides(muroCat.Id, ogsEstructural);

                                // Aplicar a Vigas Estructurales
                                var vigaCat = doc.Settings.Categories[BuiltInCategory.OST_StructuralFraming];
                                // Each category lookup is checked for null, so a category missing
                                // from the document is skipped without an error.
                                if (vigaCat != null) view3d.SetCategoryOverrides(vigaCat.Id, ogsArquitectonica);

                                // Aplicar a Columnas Estructurales
                                var columnaCat = doc.Settings.Categories[BuiltInCategory.OST_StructuralColumns];
                                if (columnaCat != null) view3d.SetCategoryOverrides(columnaCat.Id, ogsArquitectonica);

                                // All three overrides are committed together as one undoable step
                                // named by the transaction.
                                acTrans.Commit();
                            }
                            // Success is reported even when some category lookups were null and
                            // nothing was applied for them.
                            result = JsonConvert.SerializeObject(new { status = "success", message = "Vista 3D coloreada exitosamente por disciplinas." });
                            break;

                        case "create_detail_item_family":
                            // Receives app rather than doc, though the active-document check above
                            // still applies.
                            result = ExecuteCreateDetailItemFamilySync(app, args);
                            break;
                        case "delete_elements":
                            {
                                List<long> ids = new List<long>();
                                JArray arr = args["elementIds"] as JArray;
                                // Value<long> throws on a non-numeric entry. The transaction has
                                // not started yet, so one bad entry ends the call with nothing
                                // deleted.
                                if (arr != null) ids.AddRange(arr.Select(x => x.Value<long>()));
                                // elementId is added after the elementIds array, so the same id
                                // can appear twice. The second delete of an id already removed
                                // raises, and its message lands in errors.
                                if (args["elementId"] != null) ids.Add(args["elementId"].Value<long>());
                                // The current selection is used only when neither elementIds nor
                                // elementId yielded any id.
                                if (ids.Count == 0)
                                {
                                    // Selection ids are converted to their long values, so they
                                    // pass through the same loop as ids from args.
                                    var sel = app.ActiveUIDocument?.Selection?.GetElementIds();
                                    if (sel != null) ids.AddRange(sel.Select(x => x.Value));
                                }
                                // When no ids are found at all, the loop does not run, and the
                                // result reports 0 deleted with an empty errors list.
                                int deleted = 0; List<string> errors = new List<string>();
                                using (Transaction tx = new Transaction(doc, "MCP - Eliminar"))
                                {
                                    tx.Start();
                                    foreach (long idVal in ids)
                                    {
                                        // doc.Delete can also remove elements that depend on the
                                        // target. deleted counts only the ids asked for, not those
                                        // extra elements.
                                        try { doc.Delete(new ElementId(idVal)); deleted++; }
                                        catch (Exception ex) { errors.Add(ex.Message); }
                                    }
                                    // A single transaction commits every deletion that succeeded.
                                    // Per-element failures do not roll back the others, and the
                                    // status stays "success" even when errors is non-empty.
                                    tx.Commit();
                                }
                                // Callers must check both deleted and errors, because status alone
                                // does not show partial failure.
                                result = JsonConvert.SerializeObject(new { status = "success", deleted, errors, message = $"{deleted} elemento(s) eliminado(s)." });
                            }
                            break;

                        case "move_elements":
                            {
                                List<long> ids = new List<long>();
                                JArray arr = args["elementIds"] as JArray;
                                // Ids are gathered in the same order as in delete_elements: the
                                // array first, then the single id, and the selection only as a
                                // fallback.
                                if (arr != null) ids.AddRange(arr.Select(x => x.Value<long>()));
                                if (args["elementId"] != null) ids.Add(args["elementId"].Value<long>());
                                if (ids.Count == 0)
                                {
                                    var sel = app.ActiveUIDocument?.Selection?.GetElementIds();
                                    if (sel != null) ids.AddRange(sel.Select(x => x.Value));
                                }
                                // Converts millimetres to feet, the model's internal length unit.
                                // For example, dx = 1000 gives 1000 / 304.8 ≈ 3.2808 ft.
                                double dx = (args["dx"]?.Value<double>() ?? 0.0) / 304.8;
                                // A missing component defaults to 0, so {"dx": 500} moves only
                                // along X, by about 1.6404 ft.
                                double dy = (args["dy"]?.Value<double>() ?? 0.0) / 304.8;
                                double dz = (args["dz"]?.Value<double>() ?? 0.0) / 304.8;
                                // The same offset vector is used for every element, so the whole
                                // batch moves together.
                                int moved = 0; List<string> errors = new List<string>();
                                using (Transaction tx = new Transaction(doc, "MCP - Mover"))
                                {
                                    tx.Start();
                                    foreach (long idVal in ids)
                                    {
                                        try
                                        {
                                            var elem = doc.GetElement(new ElementId(idVal));
                                            // An id with no element is reported in errors rather
                                            // than thrown, so the rest of the batch still runs.
                                            if (elem != null) { ElementTransformUtils.MoveElement(doc, elem.Id, new XYZ(dx, dy, dz)); moved++; }
                                            else errors.Add($"{idVal} no encontrado");
                                        }
                                        catch (Exception ex) { errors.Add(ex.Message); }
                                    }
                                    // Elements already moved stay moved even when later ids fail,
                                    // because there is one commit for the whole loop.
                                    tx.Commit();
                                }
                                // moved counts only elements actually moved. Unknown ids and
                                // exceptions appear in errors.
                                result = JsonConvert.SerializeObject(new { status = "success", moved, errors, message = $"{moved} elemento(s) movido(s)." });
                            }
                            break;

                        case "rotate_elements":
                            {
                                List<long> ids = new List<long>();
                                JArray arr = args["elementIds"] as JArray;
                                if (arr != null) ids.AddRange(arr.Select(x => x.Value<long>()));
                                if (args["elementId"] != null) ids.Add(args["elementId"].Value<long>());
                                if (ids.Count == 0)
                                {
                                    var sel = app.ActiveUIDocument?.Selection?.GetElementIds();
                                    if (sel != null) ids.AddRange(sel.Select(x => x.Value));
                                }
                                // Degrees to radians. For example, 90 gives π/2 ≈ 1.5708.
                                double angle = (args["angleDeg"]?.Value<double>() ?? 0.0) * Math.PI / 180.0;
                                // The pivot defaults to the model origin, so an omitted pivot
                                // rotates about the vertical line through (0, 0).
                                double pivX = (args["pivotX"]?.Value<double>() ?? 0.0) / 304.8;
                                double pivY = (args["pivotY"]?.Value<double>() ?? 0.0) / 304.8;
                                double pivZ = (args["pivotZ"]?.Value<double>() ?? 0.0) / 304.8;
                                // The axis is vertical through the pivot, so rotation only happens
                                // in plan, about Z. Pivot coordinates are millimetres converted to
                                // feet, as for moves.
                                Line axis = Line.CreateUnbound(new XYZ(pivX, pivY, pivZ), XYZ.BasisZ);
                                int rotated = 0; List<string> errors = new List<string>();
                                using (Transaction tx = new Transaction(doc, "MCP - Rotar"))
                                {
                                    tx.Start();
                                    foreach (long idVal in ids)
                                    {
                                        try
                                        {
                                            var elem = doc.GetElement(new ElementId(idVal));
                                            // The same axis and angle are applied to each element
                                            // in turn, so the batch turns as one group about the
                                            // shared pivot.
                                            if (elem != null) { ElementTransformUtils.RotateElement(doc, elem.Id, axis, angle); rotated++; }
                                            else errors.Add($"{idVal} no encontrado");
                                        }
                                        catch (Exception ex) { errors.Add(ex.Message); }
                                    }
                                    // As with moves, rotations that succeeded are kept even when
                                    // some ids failed.
                                    tx.Commit();
                                }
                                // The message repeats the degree value from args, not the radian
                                // value used. For example, angleDeg 90 shows as 90°.
                                result = JsonConvert.SerializeObject(new { status = "success", rotated, errors, message = $"{rotated} elemento(s) rotado(s) {args["angleDeg"]?.Value<double>() ?? 0}°." });
                            }
                            break;
                        case "get_element_info":
                            {
                                long elemId = args["elementId"]?.Value<long>() ?? 0;
                                // An id of 0 is treated the same as a missing elementId.
                                if (elemId == 0) { result = JsonConvert.SerializeObject(new { status = "error", message = "Se requiere elementId." }); break; }
                                var elem = doc?.GetElement(new ElementId(elemId));
                                if (elem == null) { result = JsonConvert.SerializeObject(new { status = "error", message = $"Elemento {elemId} no encontrado." }); break; }
                                // JObject.FromObject serialises whatever FromElement returns.
                                // AddFirst then puts status at the front, so it is the first
                                // property in the JSON.
                                var info = JObject.FromObject(GetElementInfo.FromElement(elem, doc));
                                info.AddFirst(new JProperty("status", "success"));
                                // Formatting.None gives compact single-line JSON, matching the
                                // SerializeObject output of the other tools.
                                result = info.ToString(Formatting.None);
                            }
                            break;

                        case "set_parameter":
                            {
                                // A missing elementId falls back to 0. The lookup then yields no
                                // element, and the call ends with the parameter error below.
                                long elemId = args["elementId"]?.Value<long>() ?? 0;
                                string paramName = args["parameterName"]?.Value<string>();
                                string paramValue = args["value"]?.Value<string>();
                                var elem = doc?.GetElement(new ElementId(elemId));
                                // LookupParameter matches by display name. When the element was
                                // not found, p is null as well, so both cases give the same
                                // message.
                                var p = elem?.LookupParameter(paramName);
                                if (p == null) { result = JsonConvert.SerializeObject(new { status = "error", message = $"Parámetro '{paramName}' no encontrado." }); break; }
                                using (Transaction tx = new Transaction(doc, "MCP - Parámetro"))
                                {
                                    tx.Start();
                                    // String values are stored as given, with null becoming "".
                                    // Integers go through int.TryParse in the current culture.
                                    // Doubles are parsed invariantly, so "2.5" reads as 2.5, and a
                                    // comma is taken as a group separator. A double is passed to
                                    // Set as parsed, so it is taken in the model's internal units.
                                    bool ok = p.StorageType switch
                                    {
                                        StorageType.String => p.Set(paramValue ?? ""),
                                        StorageType.Integer => int.TryParse(paramValue, out int iv) && p.Set(iv),
                                        StorageType.Double => double.TryParse(paramValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double dv) && p.Set(dv),
                                        _ => false
                                    };
                                    // Rolls back when parsing or Set fails, so a failed call
                                    // leaves the model unchanged. ElementId parameters always take
                                    // this path.
                                    if (ok) tx.Commit(); else tx.RollBack();
                                    // The success message echoes the raw input text, not the value
                                    // Revit stored.
                                    result = ok ? JsonConvert.SerializeObject(new { status = "success", message = $"'{paramName}' actualizado a '{paramValue}'." }) : JsonConvert.SerializeObject(new { status = "error", message = "No se pudo asignar el valor." });
                                }
                            }
                            break;

                        case "create_revit_template":
                            // A missing name is passed on as null. Any default is left to the
                            // helper.
                            result = ExecuteCreateTemplateSync(app, args["name"]?.ToString());
                            break;

                        case "update_revit_material_descriptions":
                        case "update_revit_material_costs":
                            {
                                // Both material tools share one TaskCompletionSource pattern: the
                                // handler receives it, and the raw mappings token is passed to the
                                // handler as it is.
                                var tcsMat = new TaskCompletionSource<string>();
                                // The second case label reaches the same block, so the lowercase
                                // name selects which handler runs.
                                if (lowerToolName == "update_revit_material_costs") UpdateCostsOnly_Handler(app, tcsMat, args["mappings"]);
                                else UpdateMaterialDescriptions_Handler(app, tcsMat, args["mappings"]);
                                // Task.Result blocks this Revit-thread call until the handler has
                                // set tcsMat.
                                result = tcsMat.Task.Result;
                            }
                            break;

                        case "rename_revit_materials":
                            // The mappings token is passed as it stands. Its shape is checked only
                            // by the helper.
                            result = ExecuteRenameMaterialsSync(doc, args["mappings"]);
                            break;

                        case "create_material_takeoff":
                            result = ExecuteCreateMaterialTakeoffSync(doc, args["scheduleName"]?.ToString());
                            break;

                        case "create_masterformat_takeoff":
                            // Receives the whole application and no args.
                            result = ExecuteCreateMasterFormatTakeoffSync(app);
                            break;

                        case "create_revit_sheets":
                            // The tool names each sheet by number and name; the sheet code reads
                            // sheetNumber and sheetName.
                            result = ExecuteCreateSheetsSync(doc, new JArray((args["sheets"] as JArray ?? new JArray()).Select(s => new JObject { ["sheetNumber"] = s["number"], ["sheetName"] = s["name"] })));
                            break;

                        case "rename_revit_sheets":
                            // As with the other mapping tools, args["mappings"] may be null, and
                            // the helper receives it as it is.
                            result = ExecuteRenameSheetsSync(doc, args["mappings"]);
                            break;

                        case "update_sheet_descs":
                            result = ExecuteUpdateSheetDescsSync(doc, args["mappings"]);
                            break;

                        case "get_sheet_contents":
                            // Sin número de plano: las vistas colocadas en cada plano.
                            result = JsonConvert.SerializeObject(new
                            {
                                status = "success",
                                sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().OrderBy(s => s.SheetNumber)
                                    .Select(s => new { number = s.SheetNumber, name = s.Name, views = JObject.Parse(ExecuteGetSheetContentsSync(doc, s.SheetNumber))["views"] }).ToList()
                            });
                            break;

                        case "get_revit_furniture":
                            result = ExecuteGetFurnitureDataSync(doc);
                            break;

                        case "update_revit_furniture_descriptions":
                            result = ExecuteUpdateFurnitureDescriptionsSync(doc, args["mappings"]);
                            break;

                        case "load_level_cads":
                            // DefaultCadFolder is used only when cadFolder is absent. An empty
                            // string is passed through as it is.
                            result = ExecuteLinkCadFromLevelsSync(app, args["cadFolder"]?.ToString() ?? DefaultCadFolder);
                            break;

                        case "separate_revit_pipe_fittings":
                            // Value<bool?> keeps an absent itemize as null, so the helper can tell
                            // "not given" from false.
                            result = ExecuteSeparatePipeFittingsSync(app, args["scheduleName"]?.ToString(), args["itemize"]?.Value<bool?>());
                            break;

                        case "create_beam_sections":
                            // args is turned back into JSON text, which the command parses itself.
                            // A null args throws here, before the command runs.
                            result = new RevitMcpAddin.Commands.CreateBeamSectionsCommand().Execute(app, args.ToString());
                            break;

                        case "modify_garage":
                            result = ExecuteModifyGarageSync(doc);
                            break;

                        default:
                            // The message echoes toolName in its original case, not the lowercased
                            // form.
                            result = JsonConvert.SerializeObject(new
                            {
                                status = "error",
                                message = $"Herramienta '{toolName}' no reconocida."
                            });
                            break;
                    }

                    // Runs before the result is returned, so the notification goes out before the
                    // waiting caller resumes.
                    NotifyActivity("MCP Runner", $"Herramienta ejecutada: {toolName}", false);
                    // Only exceptions skip this return. They reach the caller without the
                    // notification above.
                    return result;
        }
    }
}
