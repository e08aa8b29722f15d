/*
 * Exposes Revit model queries and edits that another thread can call synchronously and receive
 * back as JSON strings. Each public method wraps its Revit work in a lambda, enqueues it on
 * _requestHandler.TaskQueue, and raises _externalEvent so that Revit runs the queue in its API
 * context. It then blocks on a TaskCompletionSource until the lambda publishes a result. The work
 * covers reducer analysis, moving CAD imports into a workset, listing furniture-like elements, and
 * writing descriptions and material keynotes from caller mappings. Every reply, on success or
 * failure, is a serialized object with a status field.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Loader;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using DB = Autodesk.Revit.DB;
using SD = System.Drawing;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// Finds pipe fittings that look like reducers by their names. It reports how many are
        /// connected to another element, a count per type and workset, and details for the first 50
        /// only. Reducers are recognized purely by name text, not by geometry or connector sizes.
        /// </summary>
        public string AnalyzeReducers()
        {
            // Bridges the Revit callback and this caller: the queued lambda completes it and the
            // return statement waits on it. It is never faulted, so errors arrive as status
            // "error" JSON rather than as exceptions.
            var tcs = new TaskCompletionSource<string>();

            // Each Enqueue adds one more piece of work; it runs once _externalEvent is raised.
            // Every path below must call SetResult, or the caller blocks at GetResult
            // indefinitely.
            _requestHandler.TaskQueue.Enqueue((app) =>
            {
                try
                {
                    // ActiveUIDocument can be null when no project is open, hence the
                    // null-conditional and the early error result.
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
                        return;
                    }

                    var results = new List<object>();
                    // Maps a workset's integer id to its name so each reducer's WorksetId can be
                    // labelled; only user worksets are loaded.
                    var worksetNames = new Dictionary<int, string>();
                    // Failures while reading worksets are swallowed: the map then stays partly or
                    // fully empty, unmatched reducers are labelled "Desconocido", and the scan
                    // still proceeds.
                    try
                    {
                        foreach (var ws in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
                        {
                            worksetNames[ws.Id.IntegerValue] = ws.Name;
                        }
                    }
                    catch { }

                    // Only placed instances in the pipe-fitting category are scanned; element
                    // types are excluded.
                    var fittings = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeFitting).WhereElementIsNotElementType();
                    int totalReducers = 0;
                    int connectedCount = 0;
                    int disconnectedCount = 0;
                    var worksetCounts = new Dictionary<string, int>();

                    foreach (var el in fittings)
                    {
                        // The type name starts as the element name and is replaced by the symbol's
                        // name for a FamilyInstance with a symbol; the family name stays empty
                        // otherwise.
                        string typeName = el.Name;
                        string familyName = "";
                        var fi = el as FamilyInstance;
                        if (fi != null && fi.Symbol != null)
                        {
                            typeName = fi.Symbol.Name;
                            if (fi.Symbol.Family != null)
                            {
                                familyName = fi.Symbol.Family.Name;
                            }
                        }

                        // This is a case-insensitive substring test on either name, so a type
                        // "Reductor Concéntrico" or a family "TUBO_REDUCCION" qualifies; fittings
                        // without those words are skipped entirely and counted nowhere.
                        if (typeName.ToLower().Contains("reductor") || familyName.ToLower().Contains("reductor") || typeName.ToLower().Contains("reduccion") || familyName.ToLower().Contains("reduccion"))
                        {
                            totalReducers++;
                            var connections = new List<object>();
                            bool isConnected = false;

                            // Connectors come from the MEP model; a fitting without a connector
                            // manager ends up counted as disconnected.
                            if (fi != null && fi.MEPModel != null && fi.MEPModel.ConnectorManager != null)
                            {
                                foreach (Connector connector in fi.MEPModel.ConnectorManager.Connectors)
                                {
                                    // A connector counts only if it reports a connection, and only
                                    // refs owned by another element mark the fitting as connected,
                                    // so a ref back to the fitting itself does not count.
                                    if (!connector.IsConnected) continue;
                                    foreach (Connector refConnector in connector.AllRefs)
                                    {
                                        var owner = refConnector.Owner;
                                        if (owner != null && owner.Id != el.Id)
                                        {
                                            isConnected = true;
                                            // totalReducers was already incremented for this
                                            // fitting, so details are kept for reducers 1 through
                                            // 50 while later ones still feed the totals. A
                                            // neighbour reached through several refs is listed
                                            // once per ref.
                                            if (totalReducers <= 50)
                                            {
                                                string ownerName = owner.Name;
                                                double diameterMm = 0;
                                                // RBS_PIPE_DIAMETER_PARAM is tried first, then
                                                // RBS_CURVE_DIAMETER_PARAM; if neither has a value,
                                                // diameterMm stays 0.
                                                var diameterParam = owner.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                                                if (diameterParam == null)
                                                {
                                                    diameterParam = owner.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                                                }
                                                if (diameterParam != null && diameterParam.HasValue)
                                                {
                                                    // Revit stores lengths in feet and 304.8 converts
                                                    // them to millimetres, so 0.25 ft becomes 76.2 mm.
                                                    diameterMm = diameterParam.AsDouble() * 304.8;
                                                }
                                                connections.Add(new
                                                {
                                                    ownerId = owner.Id.Value,
                                                    ownerCategory = owner.Category?.Name,
                                                    ownerName = ownerName,
                                                    diameterMm = diameterMm,
                                                    worksetId = owner.WorksetId.IntegerValue
                                                });
                                            }
                                        }
                                    }
                                }
                            }

                            // Every reducer lands in exactly one of the two counters, so
                            // connectedCount plus disconnectedCount equals totalReducers.
                            if (isConnected) connectedCount++;
                            else disconnectedCount++;

                            string worksetName = "Desconocido";
                            int worksetId = el.WorksetId.IntegerValue;
                            if (worksetNames.ContainsKey(worksetId))
                            {
                                worksetName = worksetNames[worksetId];
                            }

                            // The key joins type and workset, e.g. "Reductor 50x25 (Subproyecto:
                            // Tuberías)"; these counts cover all reducers, not just the first 50.
                            string key = typeName + " (Subproyecto: " + worksetName + ")";
                            if (worksetCounts.ContainsKey(key)) worksetCounts[key]++;
                            else worksetCounts[key] = 1;

                            // Same 50-item cap as the connection details, which bounds the size of
                            // the JSON reply.
                            if (totalReducers <= 50)
                            {
                                results.Add(new
                                {
                                    id = el.Id.Value,
                                    typeName = typeName,
                                    isConnected = isConnected,
                                    worksetId = worksetId,
                                    worksetName = worksetName,
                                    connections = connections
                                });
                            }
                        }
                    }

                    // results holds at most 50 entries even when totalReducers is larger.
                    tcs.SetResult(JsonConvert.SerializeObject(new
                    {
                        status = "success",
                        totalReducers = totalReducers,
                        connectedCount = connectedCount,
                        disconnectedCount = disconnectedCount,
                        worksetCounts = worksetCounts,
                        results = results
                    }));
                }
                catch (Exception ex)
                {
                    // An exception thrown mid-scan discards the partial counts and reports only
                    // its message.
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });

            // Raise only schedules the handler; the queued lambda runs when Revit processes the
            // event, and GetResult blocks this thread until that lambda calls SetResult.
            _externalEvent.Raise();
            return tcs.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Ensures a user workset named "00 CAD" exists and reassigns every CAD import instance to
        /// it, replying in Spanish with how many moved and how many could not.
        /// </summary>
        public string MoveCadsToWorkset()
        {
            var tcs = new TaskCompletionSource<string>();

            _requestHandler.TaskQueue.Enqueue((app) =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
                        return;
                    }

                    // Worksets exist only in workshared models, so the method stops here before
                    // any transaction is opened.
                    if (!doc.IsWorkshared)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "El modelo actual no tiene activado el Uso Compartido (Worksharing). Actívalo antes de ejecutar esta acción." }));
                        return;
                    }

                    string worksetName = "00 CAD";
                    var worksetCollector = new FilteredWorksetCollector(doc);
                    worksetCollector.OfKind(WorksetKind.UserWorkset);
                    // The name match ignores case, so an existing "00 cad" workset is reused
                    // instead of another one being created.
                    var existing = worksetCollector.FirstOrDefault(w => w.Name.Equals(worksetName, StringComparison.OrdinalIgnoreCase));

                    WorksetId worksetId;
                    bool created = false;
                    if (existing == null)
                    {
                        // Creation is committed in its own transaction, so the new workset remains
                        // even if the later move step throws and the call reports an error.
                        using (var t = new Transaction(doc, "Crear Subproyecto 00 CAD"))
                        {
                            t.Start();
                            worksetId = Workset.Create(doc, worksetName).Id;
                            t.Commit();
                        }
                        created = true;
                    }
                    else
                    {
                        worksetId = existing.Id;
                    }

                    // ImportInstance covers both linked and imported CAD; the list is materialized
                    // so its Count can decide whether a move transaction is needed at all.
                    var cads = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).WhereElementIsNotElementType().Cast<ImportInstance>().ToList();
                    int moved = 0;
                    int failed = 0;
                    // With no CAD instances no second transaction is opened and the message
                    // reports 0 moved.
                    if (cads.Count > 0)
                    {
                        using (var t = new Transaction(doc, "Mover CADs a Subproyecto 00 CAD"))
                        {
                            t.Start();
                            foreach (var cad in cads)
                            {
                                // ELEM_PARTITION_PARAM holds the element's workset and takes the
                                // workset's integer id; a missing or read-only parameter is
                                // counted as failed instead of being attempted.
                                var wsParam = cad.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                                if (wsParam != null && !wsParam.IsReadOnly)
                                {
                                    // A Set that throws for one instance is counted and skipped,
                                    // so the remaining instances still move within the same
                                    // transaction.
                                    try
                                    {
                                        wsParam.Set(worksetId.IntegerValue);
                                        moved++;
                                    }
                                    catch
                                    {
                                        failed++;
                                    }
                                }
                                else
                                {
                                    failed++;
                                }
                            }
                            t.Commit();
                        }
                    }

                    // Both messages report the moved count; only the opening differs, depending on
                    // whether the workset was just created.
                    string message = created
                        ? $"Subproyecto '{worksetName}' creado con éxito. Se movieron {moved} CADs a él."
                        : $"El subproyecto '{worksetName}' ya existía. Se movieron {moved} CADs a él.";
                    if (failed > 0)
                    {
                        // The note is appended only when something failed, e.g. 7 moved and 2
                        // failed gives the base sentence followed by a note naming 2.
                        message += $" ({failed} CADs no se pudieron mover por estar bloqueados o en opciones de diseño).";
                    }

                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = message }));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });

            _externalEvent.Raise();
            return tcs.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Queues the static furniture query against the active document and blocks for its JSON;
        /// the query catches its own exceptions and returns an error string, so SetResult is
        /// reached.
        /// </summary>
        public string GetFurnitureData()
        {
            var tcs = new TaskCompletionSource<string>();

            _requestHandler.TaskQueue.Enqueue((app) => tcs.SetResult(ExecuteGetFurnitureDataSync(app.ActiveUIDocument?.Document)));

            _externalEvent.Raise();
            return tcs.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Builds the furniture listing for a given document without the event queue, so code
        /// already running in the Revit API context can call it directly. Instances from five
        /// categories are reported with level, box sizes in metres, description and type mark.
        /// </summary>
        public static string ExecuteGetFurnitureDataSync(Document doc)
        {
                try
                {
                    if (doc == null)
                    {
                        return JsonConvert.SerializeObject(new { status = "error", message = "No active document." });
                    }

                    var furniture = new List<object>();
                    var categories = new List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_Casework,
                        BuiltInCategory.OST_Furniture,
                        BuiltInCategory.OST_GenericModel,
                        BuiltInCategory.OST_SpecialityEquipment,
                        BuiltInCategory.OST_PlumbingFixtures
                    };
                    // The category filters are OR-combined so one collector pass returns instances
                    // of any listed category.
                    var filters = new List<ElementFilter>();
                    foreach (var cat in categories)
                    {
                        filters.Add(new ElementCategoryFilter(cat));
                    }

                    foreach (var el in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new LogicalOrFilter(filters)))
                    {
                        // Any exception while reading one element ends the whole listing in the
                        // outer catch, so the caller gets an error and no partial list.
                        var fi = el as FamilyInstance;
                        string familyName = "Desconocido";
                        // Unlike the reducer scan, typeName here stays the element's own name and
                        // is never replaced by the symbol name.
                        string typeName = el.Name;
                        if (fi != null && fi.Symbol != null && fi.Symbol.Family != null)
                        {
                            familyName = fi.Symbol.Family.Name;
                        }

                        // The level comes from the element's LevelId, then the FamilyInstance
                        // LevelId, then a chain of parameters; if none yields a name, "Sin Nivel"
                        // is kept.
                        string levelName = "Sin Nivel";
                        if (el.LevelId != ElementId.InvalidElementId)
                        {
                            var level = doc.GetElement(el.LevelId) as Level;
                            if (level != null) levelName = level.Name;
                        }
                        else if (fi != null && fi.LevelId != ElementId.InvalidElementId)
                        {
                            var level = doc.GetElement(fi.LevelId) as Level;
                            if (level != null) levelName = level.Name;
                        }
                        else
                        {
                            // Built-in level parameters are tried first, then parameters found by
                            // the Spanish names "Nivel" and "Nivel de referencia"; each step runs
                            // only while nothing with a value has been found.
                            var levelParam = el.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                            if (levelParam == null || !levelParam.HasValue) levelParam = el.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
                            if (levelParam == null || !levelParam.HasValue) levelParam = el.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
                            if (levelParam == null || !levelParam.HasValue) levelParam = el.LookupParameter("Nivel");
                            if (levelParam == null || !levelParam.HasValue) levelParam = el.LookupParameter("Nivel de referencia");

                            if (levelParam != null && levelParam.HasValue)
                            {
                                // An id-valued parameter is resolved to its Level's name and a
                                // text parameter is used verbatim; any other storage type leaves
                                // the default.
                                if (levelParam.StorageType == StorageType.ElementId)
                                {
                                    var level = doc.GetElement(levelParam.AsElementId()) as Level;
                                    if (level != null) levelName = level.Name;
                                }
                                else if (levelParam.StorageType == StorageType.String)
                                {
                                    levelName = levelParam.AsString();
                                }
                            }
                        }

                        double width = 0, length = 0, height = 0, elevation = 0;
                        // Passing null requests the model-space box, which is axis-aligned, so for
                        // a rotated element the sizes are the box's extents rather than the
                        // object's own sides.
                        var bbox = el.get_BoundingBox(null);
                        if (bbox != null)
                        {
                            double sizeX = (bbox.Max.X - bbox.Min.X) * 0.3048;
                            double sizeY = (bbox.Max.Y - bbox.Min.Y) * 0.3048;
                            double sizeZ = (bbox.Max.Z - bbox.Min.Z) * 0.3048;
                            // Width is the shorter horizontal side and length the longer one
                            // whatever the orientation: a 6 ft by 2 ft by 3 ft box gives width
                            // 0.6096, length 1.8288 and height 0.9144 metres.
                            width = Math.Min(sizeX, sizeY);
                            length = Math.Max(sizeX, sizeY);
                            height = sizeZ;
                            // Elevation is the bottom of the box in model coordinates, converted
                            // to metres.
                            elevation = bbox.Min.Z * 0.3048;
                        }

                        string description = "";
                        string typeMark = "";
                        // The instance value comes first, from the built-in parameter or else one
                        // named "Descripción"; the type's value is read only when the instance
                        // yields null or empty.
                        var descParam = el.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                        if (descParam == null) descParam = el.LookupParameter("Descripción");
                        if (descParam != null && descParam.HasValue) description = descParam.AsString();

                        var typeId = el.GetTypeId();
                        if (typeId != ElementId.InvalidElementId)
                        {
                            var elType = doc.GetElement(typeId);
                            if (string.IsNullOrEmpty(description))
                            {
                                descParam = elType.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                                if (descParam == null) descParam = elType.LookupParameter("Descripción");
                                if (descParam != null && descParam.HasValue) description = descParam.AsString();
                            }
                            // The type mark is read from WINDOW_TYPE_ID on the type, falling back
                            // to a parameter named "Marca de tipo".
                            var markParam = elType.get_Parameter(BuiltInParameter.WINDOW_TYPE_ID);
                            if (markParam == null) markParam = elType.LookupParameter("Marca de tipo");
                            if (markParam != null && markParam.HasValue) typeMark = markParam.AsString();
                        }

                        furniture.Add(new
                        {
                            id = el.Id.Value.ToString(),
                            category = el.Category != null ? el.Category.Name : "Desconocida",
                            familyName = familyName,
                            typeName = typeName,
                            level = levelName,
                            width = width,
                            length = length,
                            height = height,
                            elevation = elevation,
                            typeMark = typeMark ?? "",
                            description = description ?? ""
                        });
                    }

                    return JsonConvert.SerializeObject(new
                    {
                        status = "success",
                        activeDocPath = doc.PathName,
                        activeDocTitle = doc.Title,
                        furniture = furniture
                    });
                }
                catch (Exception ex)
                {
                    return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
                }
        }

        /// <summary>
        /// Writes caller-supplied descriptions to elements. Each mapping is read through its
        /// elementId and description members, converted to string, and all writes share one
        /// transaction.
        /// </summary>
        public string UpdateFurnitureDescriptions(dynamic mappings)
        {
            var tcs = new TaskCompletionSource<string>();

            _requestHandler.TaskQueue.Enqueue((app) =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
                        return;
                    }

                    int updated = 0;
                    using (var t = new Transaction(doc, "Update Furniture Descriptions"))
                    {
                        t.Start();
                        // mappings must be enumerable at runtime; a wrong shape surfaces as an
                        // exception caught below, and leaving the using block without Commit
                        // discards every write made so far.
                        foreach (var mapping in mappings)
                        {
                            string elementIdText = mapping.elementId;
                            string description = mapping.description;
                            long idValue;
                            // Entries with an empty id, an empty description or a non-numeric id
                            // are skipped silently, so an empty description never clears an
                            // existing one.
                            if (!string.IsNullOrEmpty(elementIdText) && !string.IsNullOrEmpty(description) && long.TryParse(elementIdText, out idValue))
                            {
                                var el = doc.GetElement(new ElementId(idValue));
                                if (el != null)
                                {
                                    var descParam = el.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                                    if (descParam == null) descParam = el.LookupParameter("Descripción");
                                    // A writable instance parameter wins. Otherwise, including
                                    // when the instance parameter exists but is read-only, the
                                    // type's parameter is written, which changes the description
                                    // for every instance of that type.
                                    if (descParam != null && !descParam.IsReadOnly)
                                    {
                                        descParam.Set(description);
                                        updated++;
                                    }
                                    else
                                    {
                                        var typeId = el.GetTypeId();
                                        if (typeId != ElementId.InvalidElementId)
                                        {
                                            var elType = doc.GetElement(typeId);
                                            descParam = elType.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                                            if (descParam == null) descParam = elType.LookupParameter("Descripción");
                                            if (descParam != null && !descParam.IsReadOnly)
                                            {
                                                descParam.Set(description);
                                                // updated counts mappings applied, so two elements
                                                // of one type that both fall back to the type add 2,
                                                // while only the later mapping's text survives.
                                                updated++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        t.Commit();
                    }

                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = $"Successfully updated {updated} elements with descriptions." }));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });

            _externalEvent.Raise();
            return tcs.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sets the keynote of materials matched by name from caller-supplied materialName and
        /// keynote pairs, all in one transaction, and reports how many writes happened.
        /// </summary>
        public string ApplyKeynotesToMaterials(dynamic mappings)
        {
            var tcs = new TaskCompletionSource<string>();

            _requestHandler.TaskQueue.Enqueue((app) =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
                        return;
                    }

                    int updated = 0;
                    using (var t = new Transaction(doc, "Apply Keynotes to Materials"))
                    {
                        t.Start();
                        // All materials are collected once and searched per mapping instead of
                        // querying the document again for each entry.
                        var materials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                        foreach (var mapping in mappings)
                        {
                            string matName = mapping.materialName;
                            string keynote = mapping.keynote;
                            if (!string.IsNullOrEmpty(matName) && !string.IsNullOrEmpty(keynote))
                            {
                                // The match is exact and case-sensitive, and only the first
                                // material with that name is updated; an unknown name is skipped
                                // without error.
                                var material = materials.FirstOrDefault(m => m.Name == matName);
                                if (material != null)
                                {
                                    var keynoteParam = material.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
                                    if (keynoteParam != null && !keynoteParam.IsReadOnly)
                                    {
                                        // A later mapping for the same material overwrites an
                                        // earlier one, and each write adds to updated, so the
                                        // count can exceed the number of distinct materials
                                        // changed.
                                        keynoteParam.Set(keynote);
                                        updated++;
                                    }
                                }
                            }
                        }
                        t.Commit();
                    }

                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = $"Successfully updated {updated} materials with keynotes." }));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });

            _externalEvent.Raise();
            return tcs.Task.GetAwaiter().GetResult();
        }
    }
}
