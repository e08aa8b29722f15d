/*
 * Runs Revit model work on behalf of HTTP requests and answers each one with a JSON string. Every
 * handler follows the same pattern: it enqueues a delegate on _requestHandler.TaskQueue, raises
 * _externalEvent, awaits a TaskCompletionSource that the delegate completes, and writes the result
 * with WriteResponseRaw. The HTTP response therefore waits until the queued delegate has actually
 * run. One path rebuilds a pipe-fitting schedule's sorting and grouping inside a transaction. The
 * other paths only read the model: they report the active schedule's fields, dump parameters of
 * reducer fittings, or list MEP elements that have open connectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// Reads the request body as JSON and takes two optional inputs, scheduleName and itemize.
        /// For example, the body {"scheduleName":"Uniones","itemize":false} targets that schedule
        /// and turns itemizing off, while an empty object {} lets the schedule be chosen
        /// automatically and leaves itemizing unchanged.
        /// </summary>
        private async Task HandleSeparatePipeFittings(HttpListenerRequest request, HttpListenerResponse response)
        {
            string responseString;
            using (var reader = new StreamReader(request.InputStream))
            {
                var body = await reader.ReadToEndAsync();
                var payload = JsonConvert.DeserializeObject<dynamic>(body);
                // On a dynamic payload, a missing property reads as null. The name then stays
                // null, which sends ExecuteSeparatePipeFittingsSync down its active-view and
                // category fallbacks.
                string scheduleName = payload?.scheduleName != null ? (string)payload.scheduleName : null;
                // A null value here means the schedule's IsItemized setting is left as it is; only
                // an explicit true or false changes it.
                bool? itemize = payload?.itemize != null ? (bool?)payload.itemize : null;

                var tcs = new TaskCompletionSource<string>();
                // The delegate completes tcs with whatever string ExecuteSeparatePipeFittingsSync
                // returns. That method catches its own exceptions and turns them into error JSON,
                // so the awaited task gets a result on failure as well.
                _requestHandler.TaskQueue.Enqueue(app => tcs.SetResult(ExecuteSeparatePipeFittingsSync(app, scheduleName, itemize)));

                _externalEvent.Raise();
                responseString = await tcs.Task;
                await WriteResponseRaw(response, responseString);
            }
        }

        /// <summary>
        /// Chooses a schedule and replaces its sort/group settings with workset, then family/type,
        /// then size, then angle. The schedule is chosen in this order: by exact name ignoring
        /// case, else the active view if it is a schedule, else a pipe-fitting schedule whose name
        /// holds a keyword, else any pipe-fitting schedule. Fields that are not already in the
        /// schedule are added from its schedulable fields. All model changes happen in one
        /// transaction, so this method must be called where Revit allows transactions to start.
        /// </summary>
        public static string ExecuteSeparatePipeFittingsSync(UIApplication app, string scheduleName, bool? itemize)
        {
                    try
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        if (doc == null)
                        {
                            return JsonConvert.SerializeObject(new { status = "error", message = "No active document." });
                        }

                        ViewSchedule schedule = null;
                        // 1. Try to find schedule by name if provided
                        if (!string.IsNullOrEmpty(scheduleName))
                        {
                            // The first schedule whose name matches wins. If two names differ only
                            // by letter case, the one that comes first in collector order is used.
                            var allSchedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>();
                            foreach (var s in allSchedules)
                            {
                                if (s.Name.Equals(scheduleName, StringComparison.OrdinalIgnoreCase))
                                {
                                    schedule = s;
                                    break;
                                }
                            }
                            if (schedule == null)
                            {
                                // An explicit name that matches nothing ends the call with an
                                // error here. It does not fall back to the active view or to a
                                // category search.
                                return JsonConvert.SerializeObject(new { status = "error", message = $"No se encontró la tabla de planificación con nombre '{scheduleName}'." });
                            }
                        }
                        else
                        {
                            // 2. Try active view
                            var activeView = app.ActiveUIDocument.ActiveGraphicalView as ViewSchedule;
                            // Any schedule in the active view is accepted, whatever its category.
                            // The pipe-fitting category check only applies to the fallback
                            // searches below.
                            if (activeView != null)
                            {
                                schedule = activeView;
                            }
                            else
                            {
                                // 3. Find any pipe fittings schedule
                                var allSchedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>();
                                foreach (var s in allSchedules)
                                {
                                    // A schedule is treated as a pipe-fitting schedule by
                                    // comparing its definition's category id with the built-in
                                    // pipe-fitting category.
                                    if (s.Definition.CategoryId == new ElementId(BuiltInCategory.OST_PipeFitting))
                                    {
                                        // Check name
                                        if (s.Name.ToLower().Contains("uniones") || s.Name.ToLower().Contains("tuber") || s.Name.ToLower().Contains("fitting"))
                                        {
                                            schedule = s;
                                            break;
                                        }
                                    }
                                }
                                // If still no name match, take any pipe fittings schedule
                                if (schedule == null)
                                {
                                    // This second pass runs only when no pipe-fitting schedule
                                    // name held one of the keywords. It takes the first
                                    // pipe-fitting schedule in collector order.
                                    foreach (var s in allSchedules)
                                    {
                                        if (s.Definition.CategoryId == new ElementId(BuiltInCategory.OST_PipeFitting))
                                        {
                                            schedule = s;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        if (schedule == null)
                        {
                            return JsonConvert.SerializeObject(new { status = "error", message = "No se encontró ninguna tabla de planificación de uniones de tubería activa o disponible." });
                        }

                        // If anything throws before Commit, the transaction is disposed without
                        // being committed. Revit then rolls it back, so any fields already added
                        // are undone and the catch below returns the message.
                        using (var t = new Transaction(doc, "Separar uniones por diámetro"))
                        {
                            t.Start();
                            var def = schedule.Definition;

                            // Locate target fields
                            ScheduleField sizeField = null;
                            // The field count is read once, before any AddField call. The later
                            // scans for type, workset and angle therefore look only at the
                            // schedule's original fields, never at a field added by an earlier
                            // fallback.
                            int numFields = def.GetFieldCount();
                            for (int i = 0; i < numFields; i++)
                            {
                                ScheduleField f = def.GetField(i);
                                string nm = f.GetName().ToLower();
                                // The match is a substring test on the lowercased column header,
                                // and the first column in field order that matches wins. For
                                // example, a header "Size" or "Diámetro nominal" would qualify.
                                if (nm.Contains("tamaño") || nm.Contains("size") || nm.Contains("diámetro") || nm.Contains("diameter") || nm.Contains("diám"))
                                {
                                    sizeField = f;
                                    break;
                                }
                            }
                            if (sizeField == null)
                            {
                                // If no existing column matches, the first schedulable field whose
                                // name matches is added to the schedule as a new field. That
                                // changes the schedule's columns, not just its sorting.
                                foreach (var f in def.GetSchedulableFields())
                                {
                                    string nm = f.GetName(doc).ToLower();
                                    if (nm.Contains("tamaño") || nm.Contains("size") || nm.Contains("diámetro") || nm.Contains("diameter"))
                                    {
                                        sizeField = def.AddField(f);
                                        break;
                                    }
                                }
                            }

                            ScheduleField typeField = null;
                            for (int i = 0; i < numFields; i++)
                            {
                                ScheduleField f = def.GetField(i);
                                string nm = f.GetName().ToLower();
                                // A column qualifies either by built-in parameter (family and
                                // type, type, or family) or by loose keywords in its header.
                                // Because "type", "tipo" and "desc" are broad, the first column in
                                // order that contains any of them wins; a header such as "Type
                                // Mark" would be picked if it comes first.
                                if (f.ParameterId == new ElementId(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM) ||
                                    f.ParameterId == new ElementId(BuiltInParameter.ELEM_TYPE_PARAM) ||
                                    f.ParameterId == new ElementId(BuiltInParameter.ELEM_FAMILY_PARAM) ||
                                    nm.Contains("familia y tipo") || nm.Contains("family and type") ||
                                    nm.Contains("familia") || nm.Contains("tipo") || nm.Contains("family") || nm.Contains("type") ||
                                    nm.Contains("descrip") || nm.Contains("desc"))
                                {
                                    typeField = f;
                                    break;
                                }
                            }
                            if (typeField == null)
                            {
                                foreach (var f in def.GetSchedulableFields())
                                {
                                    // When adding a field, Family and Type is tried before any
                                    // keyword match. The keyword search at the next step is only
                                    // used when that parameter is not schedulable.
                                    if (f.ParameterId == new ElementId(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM))
                                    {
                                        typeField = def.AddField(f);
                                        break;
                                    }
                                }
                            }
                            if (typeField == null)
                            {
                                foreach (var f in def.GetSchedulableFields())
                                {
                                    string nm = f.GetName(doc).ToLower();
                                    if (nm.Contains("familia") || nm.Contains("tipo") || nm.Contains("family") || nm.Contains("type"))
                                    {
                                        typeField = def.AddField(f);
                                        break;
                                    }
                                }
                            }

                            ScheduleField subprojectField = null;
                            for (int i = 0; i < numFields; i++)
                            {
                                ScheduleField f = def.GetField(i);
                                string nm = f.GetName().ToLower();
                                // ELEM_PARTITION_PARAM is the workset parameter, so a column is
                                // found either by that id or by a "subproyecto" or "workset"
                                // header.
                                if (f.ParameterId == new ElementId(BuiltInParameter.ELEM_PARTITION_PARAM) ||
                                    nm.Contains("subproyecto") || nm.Contains("workset"))
                                {
                                    subprojectField = f;
                                    break;
                                }
                            }
                            if (subprojectField == null)
                            {
                                foreach (var f in def.GetSchedulableFields())
                                {
                                    if (f.ParameterId == new ElementId(BuiltInParameter.ELEM_PARTITION_PARAM))
                                    {
                                        // The search for a field to add follows the same two tiers
                                        // as the type field: first the built-in parameter, then a
                                        // keyword in the field name.
                                        subprojectField = def.AddField(f);
                                        break;
                                    }
                                }
                            }
                            if (subprojectField == null)
                            {
                                foreach (var f in def.GetSchedulableFields())
                                {
                                    string nm = f.GetName(doc).ToLower();
                                    if (nm.Contains("subproyecto") || nm.Contains("workset"))
                                    {
                                        subprojectField = def.AddField(f);
                                        break;
                                    }
                                }
                            }

                            ScheduleField angleField = null;
                            for (int i = 0; i < numFields; i++)
                            {
                                ScheduleField f = def.GetField(i);
                                string nm = f.GetName().ToLower();
                                // The angle column is matched only by name, in Spanish with or
                                // without the accent or in English; no built-in parameter id is
                                // checked.
                                if (nm.Contains("ángulo") || nm.Contains("angulo") || nm.Contains("angle"))
                                {
                                    angleField = f;
                                    break;
                                }
                            }
                            if (angleField == null)
                            {
                                foreach (var f in def.GetSchedulableFields())
                                {
                                    string nm = f.GetName(doc).ToLower();
                                    if (nm.Contains("ángulo") || nm.Contains("angulo") || nm.Contains("angle"))
                                    {
                                        angleField = def.AddField(f);
                                        break;
                                    }
                                }
                            }

                            // Clear sort/group fields
                            def.ClearSortGroupFields();

                            // Add grouping indicators by Subproyecto first
                            if (subprojectField != null)
                            {
                                // Sort/group levels are applied in the order they are added, so
                                // workset is the outer group, then family/type, size and angle. A
                                // field that was not found is skipped and the next one moves up a
                                // level. The existing levels were cleared just before, so running
                                // this again gives the same set of levels instead of appending
                                // duplicates.
                                var sgSub = new ScheduleSortGroupField(subprojectField.FieldId, ScheduleSortOrder.Ascending);
                                // Only the workset level shows a group header. Every level adds a
                                // blank line between groups.
                                sgSub.ShowHeader = true;
                                sgSub.ShowBlankLine = true;
                                def.AddSortGroupField(sgSub);
                            }

                            // Add Family and Type sorting
                            if (typeField != null)
                            {
                                var sgFamType = new ScheduleSortGroupField(typeField.FieldId, ScheduleSortOrder.Ascending);
                                sgFamType.ShowBlankLine = true;
                                def.AddSortGroupField(sgFamType);
                            }

                            // Then add secondary sorting by size
                            if (sizeField != null)
                            {
                                var sgSize = new ScheduleSortGroupField(sizeField.FieldId, ScheduleSortOrder.Ascending);
                                sgSize.ShowBlankLine = true;
                                def.AddSortGroupField(sgSize);
                            }

                            // Final sorting by angle
                            if (angleField != null)
                            {
                                var sgAngle = new ScheduleSortGroupField(angleField.FieldId, ScheduleSortOrder.Ascending);
                                sgAngle.ShowBlankLine = true;
                                def.AddSortGroupField(sgAngle);
                            }

                            if (itemize != null)
                            {
                                // Setting IsItemized to false lets rows with equal values in the
                                // grouped fields collapse into one row. Setting it to true lists
                                // every element on its own row.
                                def.IsItemized = itemize.Value;
                            }

                            t.Commit();
                        }

                        // Success is reported even when none of the four fields was found. In that
                        // case the schedule simply ends up with its sort/group list emptied.
                        return JsonConvert.SerializeObject(new { status = "success", message = $"Tabla '{schedule.Name}' organizada y separada por diámetros con éxito." });
                    }
                    catch (Exception ex)
                    {
                        return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
                    }
        }

        /// <summary>
        /// Reads the active view only; the request body is not used. It returns the schedule's
        /// name, category id, itemize flag, each field in definition order, and each sort/group
        /// level. This is the same field order that ExecuteSeparatePipeFittingsSync scans, so the
        /// output shows which column its keyword tests would pick.
        /// </summary>
        private async Task HandleGetScheduleInfo(HttpListenerRequest request, HttpListenerResponse response)
        {
            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
                        return;
                    }
                    // Unlike the separate-fittings path, this has no fallback. If the active view
                    // is not a schedule, an error is returned.
                    var schedule = app.ActiveUIDocument.ActiveGraphicalView as ViewSchedule;
                    if (schedule == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "La vista activa no es una tabla de planificación." }));
                        return;
                    }

                    var fieldsInfo = new List<object>();
                    var def = schedule.Definition;
                    int numFields = def.GetFieldCount();
                    for (int i = 0; i < numFields; i++)
                    {
                        var f = def.GetField(i);
                        // Here index is the field's position in the definition, matching the i
                        // used by GetField(i) in the other schedule code.
                        fieldsInfo.Add(new
                        {
                            index = i,
                            name = f.GetName(),
                            fieldId = f.FieldId.IntegerValue,
                            parameterId = f.ParameterId.Value,
                            isHidden = f.IsHidden
                        });
                    }

                    var groupFieldsInfo = new List<object>();
                    foreach (var sg in def.GetSortGroupFields())
                    {
                        ScheduleField f = null;
                        // Any exception from looking up the field is swallowed, so the entry is
                        // still listed with a null fieldName.
                        try { f = def.GetField(sg.FieldId); } catch { }
                        groupFieldsInfo.Add(new
                        {
                            fieldId = sg.FieldId.IntegerValue,
                            fieldName = f?.GetName(),
                            showBlankLine = sg.ShowBlankLine,
                            showHeader = sg.ShowHeader,
                            sortOrder = sg.SortOrder.ToString()
                        });
                    }

                    tcs.SetResult(JsonConvert.SerializeObject(new
                    {
                        status = "success",
                        scheduleName = schedule.Name,
                        category = def.CategoryId.Value,
                        isItemized = def.IsItemized,
                        fields = fieldsInfo,
                        sortGroupFields = groupFieldsInfo
                    }));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });

            _externalEvent.Raise();
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }

        /// <summary>
        /// Collects every pipe-fitting instance and keeps those whose type or family name contains
        /// "reductor" or "reduccion". It dumps each kept fitting's parameters with values.
        /// totalFound counts every match, but detailed entries stop at 50.
        /// </summary>
        private async Task HandleDebugPipeFittings(HttpListenerRequest request, HttpListenerResponse response)
        {
            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
                        return;
                    }

                    var debugData = new List<object>();

                    var collector = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_PipeFitting)
                        .WhereElementIsNotElementType();
                    
                    int total = 0;
                    foreach (Element e in collector)
                    {
                        // The element name is used by default; for a family instance with a
                        // symbol, the symbol's type name and family name replace it.
                        string typeName = e.Name;
                        string familyName = "";
                        var fi = e as FamilyInstance;
                        if (fi != null && fi.Symbol != null)
                        {
                            typeName = fi.Symbol.Name;
                            if (fi.Symbol.Family != null)
                            {
                                familyName = fi.Symbol.Family.Name;
                            }
                        }

                        // For an element that is not a family instance, familyName stays empty, so
                        // only its own name can trigger the reducer match.
                        string typeLower = typeName.ToLower();
                        string famLower = familyName.ToLower();

                        // Focus only on reducers
                        if (typeLower.Contains("reductor") || typeLower.Contains("reduccion") ||
                            famLower.Contains("reductor") || famLower.Contains("reduccion"))
                        {
                            total++;
                            // Counting continues after the list is full. For example, 70 reducers
                            // give totalFound = 70 but only 50 entries in fittings.
                            if (debugData.Count >= 50) continue;

                            var paramsList = new List<object>();
                            foreach (Parameter p in e.Parameters)
                            {
                                // Parameters without a value are left out entirely.
                                if (p.HasValue)
                                {
                                    string val = "";
                                    // Double values stay in Revit internal units and are marked
                                    // "(internal)". A storage type not listed here leaves the
                                    // value as an empty string.
                                    if (p.StorageType == StorageType.String) val = p.AsString();
                                    else if (p.StorageType == StorageType.Double) val = p.AsDouble().ToString() + " (internal)";
                                    else if (p.StorageType == StorageType.Integer) val = p.AsInteger().ToString();
                                    else if (p.StorageType == StorageType.ElementId) val = p.AsElementId().Value.ToString();

                                    // bip holds the built-in parameter name when the definition is
                                    // internal; every other definition is labelled "custom".
                                    paramsList.Add(new
                                    {
                                        name = p.Definition.Name,
                                        value = val,
                                        bip = p.Definition is InternalDefinition def ? def.BuiltInParameter.ToString() : "custom"
                                    });
                                }
                            }

                            debugData.Add(new
                            {
                                id = e.Id.Value,
                                typeName = typeName,
                                familyName = familyName,
                                worksetId = e.WorksetId.IntegerValue,
                                parameters = paramsList
                            });
                        }
                    }

                    tcs.SetResult(JsonConvert.SerializeObject(new
                    {
                        status = "success",
                        totalFound = total,
                        fittings = debugData
                    }));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });

            _externalEvent.Raise();
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }

        /// <summary>
        /// Scans every instance in the listed pipe, duct, conduit, cable tray and plumbing fixture
        /// categories. It reads connectors from MEP curves or from a family instance's MEPModel.
        /// Each element that has at least one unconnected connector is reported with its type
        /// information and those connectors. Lengths and positions are converted from feet to
        /// millimetres.
        /// </summary>
        private async Task HandleCheckConnections(HttpListenerRequest request, HttpListenerResponse response)
        {
            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
                        return;
                    }

                    var problematicDetails = new List<object>();
                    var mepCategories = new BuiltInCategory[]
                    {
                        BuiltInCategory.OST_PipeFitting,
                        BuiltInCategory.OST_PipeCurves,
                        BuiltInCategory.OST_DuctFitting,
                        BuiltInCategory.OST_DuctCurves,
                        BuiltInCategory.OST_ConduitFitting,
                        BuiltInCategory.OST_Conduit,
                        BuiltInCategory.OST_CableTray,
                        BuiltInCategory.OST_CableTrayFitting,
                        BuiltInCategory.OST_PlumbingFixtures
                    };

                    var collector = new FilteredElementCollector(doc);
                    // The category filters are combined with a logical OR, element types are
                    // excluded, and the result is materialized into a list before the loop runs.
                    var elements = collector.WherePasses(new LogicalOrFilter(mepCategories.Select(c => (ElementFilter)new ElementCategoryFilter(c)).ToList())).WhereElementIsNotElementType().ToList();

                    // sampleElement is the first element that reaches either connector branch.
                    // However, a family instance whose family name contains "Muro" replaces it
                    // every time, so the last such instance wins if there is one.
                    Element sampleElement = null;

                    foreach (var element in elements)
                    {
                        ConnectorSet connectors = null;
                        MEPCurve mepCurve = element as MEPCurve;
                        FamilyInstance familyInstance = element as FamilyInstance;

                        if (mepCurve != null)
                        {
                            connectors = mepCurve.ConnectorManager?.Connectors;
                            if (sampleElement == null) sampleElement = element;
                        }
                        else if (familyInstance != null && familyInstance.MEPModel != null && familyInstance.MEPModel.ConnectorManager != null)
                        {
                            connectors = familyInstance.MEPModel.ConnectorManager.Connectors;
                            if (sampleElement == null || (element is FamilyInstance fi && fi.Symbol != null && fi.Symbol.Family != null && fi.Symbol.Family.Name.Contains("Muro")))
                            {
                                sampleElement = element;
                            }
                        }

                        // Elements that yield no connector set, such as fixtures without an
                        // MEPModel connector manager, are skipped and never reported.
                        if (connectors == null) continue;

                        bool hasUnconnected = false;
                        var unconnectedConnectors = new List<object>();

                        foreach (Connector c in connectors)
                        {
                            if (!c.IsConnected)
                            {
                                hasUnconnected = true;
                                // Multiplying by 304.8 converts internal feet to millimetres. For
                                // example, a round connector with radius 0.0833 ft gives a
                                // diameter of 0.1667 × 304.8 ≈ 50.8 mm, and an origin X of 10 ft
                                // becomes 3048 mm.
                                unconnectedConnectors.Add(new
                                {
                                    domain = c.Domain.ToString(),
                                    diameter = c.Shape == ConnectorProfileType.Round ? c.Radius * 2.0 * 304.8 : (double?)null, // convert to mm; Radius throws on non-round connectors
                                    x = c.Origin.X * 304.8,
                                    y = c.Origin.Y * 304.8,
                                    z = c.Origin.Z * 304.8
                                });
                            }
                        }

                        if (hasUnconnected)
                        {
                            string familyName = "N/A";
                            string typeName = "N/A";
                            // This is the value of the element's type id; an element with no type
                            // gives the invalid id, whose value is -1.
                            long symbolId = element.GetTypeId().Value;
                            if (element is ElementType et)
                            {
                                typeName = et.Name;
                                familyName = et.FamilyName ?? "N/A";
                            }
                            else
                            {
                                Element typeElement = doc.GetElement(element.GetTypeId());
                                if (typeElement != null)
                                {
                                    typeName = typeElement.Name;
                                    // The family name comes from ElementType.FamilyName, else from
                                    // the family parameter's display string, else "N/A".
                                    familyName = (typeElement as ElementType)?.FamilyName ?? typeElement.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM)?.AsValueString() ?? "N/A";
                                }
                            }

                            problematicDetails.Add(new
                            {
                                elementId = element.Id.Value,
                                category = element.Category?.Name ?? "N/A",
                                family = familyName,
                                type = typeName,
                                symbolId = symbolId,
                                unconnectedConnectors = unconnectedConnectors
                            });
                        }
                    }

                    tcs.SetResult(JsonConvert.SerializeObject(new
                    {
                        status = "success",
                        sampleElementId = sampleElement?.Id.Value ?? 0,
                        sampleElementCategory = sampleElement?.Category?.Name ?? "N/A",
                        details = problematicDetails
                    }));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });

            _externalEvent.Raise();
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }
    }
}
