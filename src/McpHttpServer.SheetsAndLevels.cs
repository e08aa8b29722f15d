/*
 * Handles HTTP requests that create a wall material takeoff schedule, split compound walls, create
 * or update sheets and levels, and list sheets in the active Revit document. Each handler first
 * reads and checks the JSON body on the listener side and answers 400 when a required field is
 * missing. It then puts a delegate on _requestHandler.TaskQueue, raises _externalEvent, and awaits
 * a TaskCompletionSource that the delegate completes with a serialized JSON string. The handler
 * writes that string back unchanged with WriteResponseRaw. Model edits run inside one named
 * Transaction per request, and the Revit-side code returns caught exceptions as error JSON.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Net;
using Newtonsoft.Json;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// Needs a "name" field in the body, which becomes the new schedule's view name.
        /// </summary>
        private async Task HandleCreateMaterialTakeoff(HttpListenerRequest request, HttpListenerResponse response)
        {
            using var reader = new System.IO.StreamReader(request.InputStream);
            var jsonBody = await reader.ReadToEndAsync();
            // An empty body gives null here, so data?.name is also null and the request is
            // rejected before any Revit work is queued.
            dynamic data = JsonConvert.DeserializeObject(jsonBody);
            
            string scheduleName = data?.name;
            if (string.IsNullOrEmpty(scheduleName))
            {
                response.StatusCode = 400;
                await WriteResponse(response, new { status = "error", message = "Missing 'name' parameter." });
                return;
            }

            // Bridges the listener and the queued delegate: the await below finishes only once the
            // delegate calls SetResult.
            var tcs = new TaskCompletionSource<string>();

            // Only the Document is passed on; the null check for a missing active document happens
            // inside ExecuteCreateMaterialTakeoffSync.
            _requestHandler.TaskQueue.Enqueue(app => tcs.SetResult(ExecuteCreateMaterialTakeoffSync(app.ActiveUIDocument?.Document, scheduleName)));

            // Raised after enqueuing so the delegate is already in the queue when the event is
            // handled.
            _externalEvent.Raise();

            // Wait for result
            string jsonResponse = await tcs.Task;
            await WriteResponseRaw(response, jsonResponse);
        }

        /// <summary>
        /// Returns a JSON status string instead of throwing, so the caller can hand the result
        /// straight to SetResult.
        /// </summary>
        public static string ExecuteCreateMaterialTakeoffSync(Document doc, string scheduleName)
        {
                try
                {
                    if (doc == null)
                    {
                        return JsonConvert.SerializeObject(new { status = "error", message = "No active document." });
                    }

                    using (Transaction t = new Transaction(doc, "Create Material Takeoff"))
                    {
                        t.Start();
                        
                        // Restricts the takeoff to the Walls category, so only wall materials are
                        // listed.
                        ElementId categoryId = new ElementId(BuiltInCategory.OST_Walls);

                        // CreateMaterialTakeoff is the standard Revit API for material takeoff schedules
                        ViewSchedule schedule = ViewSchedule.CreateMaterialTakeoff(doc, categoryId);
                        // If the name is already used by another view, Revit throws. The catch
                        // below then returns the error, and the undisposed, uncommitted
                        // transaction is rolled back, so no schedule is left behind.
                        schedule.Name = scheduleName;

                        // Automatically add Material Name and Material Volume as helpful defaults
                        foreach (SchedulableField field in schedule.Definition.GetSchedulableFields())
                        {
                            // Each schedulable field is compared by parameter id. Every field
                            // matching material name or material volume is added, in the order
                            // GetSchedulableFields returns them. If neither is offered, the
                            // schedule is created with no fields.
                            if (field.ParameterId == new ElementId(BuiltInParameter.MATERIAL_NAME) || 
                                field.ParameterId == new ElementId(BuiltInParameter.MATERIAL_VOLUME))
                            {
                                schedule.Definition.AddField(field);
                            }
                        }
                        
                        t.Commit();
                    }

                    return JsonConvert.SerializeObject(new { status = "success", message = $"Material takeoff '{scheduleName}' created successfully." });
                }
                catch (Exception ex)
                {
                    return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
                }
        }

        /// <summary>
        /// Reads no body. All the work is done by WallSplitter on the active UIDocument, and its
        /// returned text is sent back as the success message.
        /// </summary>
        private async Task HandleSplitWalls(HttpListenerRequest request, HttpListenerResponse response)
        {
            var tcs = new TaskCompletionSource<string>();

            _requestHandler.TaskQueue.Enqueue(app =>
            {
                try
                {
                    UIDocument uiDoc = app.ActiveUIDocument;
                    // Checks both the UIDocument and its Document, so a Revit session with no open
                    // project gets an error instead of an exception.
                    if (uiDoc == null || uiDoc.Document == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
                        return;
                    }

                    // No transaction is opened here, so any model changes are left to
                    // WallSplitter.
                    string resultMsg = WallSplitter.SplitCompoundWallsAndCreateIFCTable(uiDoc);
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = resultMsg }));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });

            _externalEvent.Raise();

            string jsonResponse = await tcs.Task;
            await WriteResponseRaw(response, jsonResponse);
        }

        /// <summary>
        /// Needs a "sheets" field, where each entry may carry sheetNumber and sheetName.
        /// </summary>
        private async Task HandleCreateSheets(HttpListenerRequest request, HttpListenerResponse response)
        {
            using var reader = new System.IO.StreamReader(request.InputStream);
            var jsonBody = await reader.ReadToEndAsync();
            dynamic data = JsonConvert.DeserializeObject(jsonBody);
            
            dynamic sheets = data?.sheets;
            if (sheets == null)
            {
                response.StatusCode = 400;
                await WriteResponse(response, new { status = "error", message = "Missing 'sheets' array." });
                return;
            }

            var tcs = new TaskCompletionSource<string>();

            // The (string) cast is needed because passing the dynamic sheets makes the call's
            // result dynamic, and SetResult on a TaskCompletionSource<string> needs a string.
            _requestHandler.TaskQueue.Enqueue(app => tcs.SetResult((string)ExecuteCreateSheetsSync(app.ActiveUIDocument?.Document, sheets)));

            _externalEvent.Raise();
            string jsonResponse = await tcs.Task;
            await WriteResponseRaw(response, jsonResponse);
        }

        /// <summary>
        /// Updates or inserts sheets keyed by sheet number. Existing sheets are renamed, missing
        /// ones are created, and the success message reports both counts.
        /// </summary>
        public static string ExecuteCreateSheetsSync(Document doc, dynamic sheets)
        {
                try
                {
                    if (doc == null) { return JsonConvert.SerializeObject(new { status = "error", message = "No active document." }); }

                    int createdCount = 0;
                    int updatedCount = 0;

                    using (Transaction t = new Transaction(doc, "Create or Update Sheets"))
                    {
                        // A title block is looked for first, because ViewSheet.Create needs one
                        // for every new sheet.
                        t.Start();
                        // Find a default Title Block
                        ElementId titleBlockId = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_TitleBlocks)
                            .OfClass(typeof(FamilySymbol))
                            .FirstElementId();

                        // FirstElementId gives InvalidElementId when nothing matches. The
                        // transaction is rolled back explicitly before the early return.
                        if (titleBlockId == null || titleBlockId == ElementId.InvalidElementId)
                        {
                            t.RollBack();
                            return JsonConvert.SerializeObject(new { status = "error", message = "No TitleBlock loaded in the project." });
                        }

                        // Existing sheets are collected once into a list. New sheets are added to
                        // it later, so a repeated number in the same request finds the sheet just
                        // created.
                        var existingSheets = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Sheets)
                            .OfClass(typeof(ViewSheet))
                            .Cast<ViewSheet>()
                            .ToList();

                        // Example: with no sheet A101 in the project, entries {A101, "Plan"} then
                        // {A101, "Plan 2"} give one created sheet and one update. Entries with an
                        // empty or missing sheetNumber are skipped and not counted.
                        foreach (var s in sheets)
                        {
                            string sheetNumber = s.sheetNumber;
                            string sheetName = s.sheetName;

                            if (!string.IsNullOrEmpty(sheetNumber))
                            {
                                // Numbers are matched with exact, case-sensitive string equality.
                                var existingSheet = existingSheets.FirstOrDefault(sh => sh.SheetNumber == sheetNumber);
                                if (existingSheet != null)
                                {
                                    // An existing sheet with no sheetName in the request is left
                                    // as is and not counted as updated.
                                    if (!string.IsNullOrEmpty(sheetName))
                                    {
                                        existingSheet.Name = sheetName;
                                        updatedCount++;
                                    }
                                }
                                else
                                {
                                    // The new sheet uses the first title block found above,
                                    // whatever the other sheets use.
                                    ViewSheet newSheet = ViewSheet.Create(doc, titleBlockId);
                                    newSheet.SheetNumber = sheetNumber;
                                    if (!string.IsNullOrEmpty(sheetName)) newSheet.Name = sheetName;
                                    createdCount++;
                                    existingSheets.Add(newSheet);
                                }
                            }
                        }
                        t.Commit();
                    }

                    return JsonConvert.SerializeObject(new { status = "success", message = $"Successfully created {createdCount} sheets and updated {updatedCount} sheets." });
                }
                catch (Exception ex)
                {
                    return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
                }
        }

        /// <summary>
        /// Updates or inserts levels keyed by name, taking elevations in meters from the request's
        /// "levels" entries.
        /// </summary>
        private async Task HandleCreateLevels(HttpListenerRequest request, HttpListenerResponse response)
        {
            using var reader = new System.IO.StreamReader(request.InputStream);
            var jsonBody = await reader.ReadToEndAsync();
            dynamic data = JsonConvert.DeserializeObject(jsonBody);

            dynamic levels = data?.levels;
            if (levels == null)
            {
                response.StatusCode = 400;
                await WriteResponse(response, new { status = "error", message = "Missing 'levels' array parameter." });
                return;
            }

            var tcs = new TaskCompletionSource<string>();

            _requestHandler.TaskQueue.Enqueue(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." })); return; }

                    int createdCount = 0;
                    int updatedCount = 0;

                    using (Transaction t = new Transaction(doc, "Create or Update Levels"))
                    {
                        t.Start();

                        var existingLevels = new FilteredElementCollector(doc)
                            .OfClass(typeof(Level))
                            .Cast<Level>()
                            .ToList();

                        foreach (var lvl in levels)
                        {
                            string levelName = lvl.name;
                            // The elevation is converted before the name check. An entry without
                            // an elevation fails the null-to-double conversion and throws, and the
                            // uncommitted transaction then undoes every level change in the
                            // request.
                            double elevationMeters = lvl.elevation; // Convert meters to feet
                            // 3.280839895013123 is feet per meter, because Revit stores lengths in
                            // feet internally. For example, 3 m becomes about 9.8425 ft.
                            double elevationFeet = elevationMeters * 3.280839895013123;

                            if (!string.IsNullOrEmpty(levelName))
                            {
                                // Names are matched exactly and case-sensitively, so "Level 1" and
                                // "level 1" count as different levels.
                                var existingLevel = existingLevels.FirstOrDefault(l => l.Name == levelName);
                                if (existingLevel != null)
                                {
                                    // Moves the existing level to the new height and counts it as
                                    // updated even if its elevation is unchanged.
                                    existingLevel.Elevation = elevationFeet;
                                    updatedCount++;
                                }
                                else
                                {
                                    // The level is created at its elevation first and renamed
                                    // afterwards. It is then added to the list, so a repeated name
                                    // later in the request updates it.
                                    Level newLevel = Level.Create(doc, elevationFeet);
                                    newLevel.Name = levelName;
                                    createdCount++;
                                    existingLevels.Add(newLevel);
                                }
                            }
                        }

                        t.Commit();
                    }

                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = $"Successfully created {createdCount} levels and updated {updatedCount} levels." }));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });

            _externalEvent.Raise();
            string jsonResponse = await tcs.Task;
            await WriteResponseRaw(response, jsonResponse);
        }
        /// <summary>
        /// Reads only, so no transaction is opened. It returns every sheet's id, number and name.
        /// </summary>
        private async Task HandleGetSheets(HttpListenerRequest request, HttpListenerResponse response)
        {
            var tcs = new TaskCompletionSource<string>();

            _requestHandler.TaskQueue.Enqueue(app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
                        return;
                    }

                    // The id is sent as the string form of ElementId.Value.
                    var sheets = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Sheets)
                        .OfClass(typeof(ViewSheet))
                        .Cast<ViewSheet>()
                        .Select(s => new { id = s.Id.Value.ToString(), number = s.SheetNumber, name = s.Name })
                        .ToList();

                    // The anonymous-object member name makes the array appear under the "sheets"
                    // key next to status.
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", sheets }));
                }
                catch (Exception ex) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message })); }
            });

            _externalEvent.Raise();
            string jsonResponse = await tcs.Task;
            await WriteResponseRaw(response, jsonResponse);
        }
    }
}
