/*
 * Serves HTTP endpoints that read from the active Revit model and make a few edits to it. The read
 * endpoints dump pipe fitting parameters per type, list material areas and volumes with structural
 * connection weights, and list rooms and furniture. The edits organize CADs inside a transaction,
 * bind a shared parameter and create a wall material takeoff schedule, and bulk-write a
 * "Descripción" parameter. Each handler queues a delegate on _requestHandler.TaskQueue, raises
 * _externalEvent and awaits a TaskCompletionSource that the delegate completes with a JSON string,
 * which is then written with WriteResponseRaw. Each delegate turns its exceptions into a JSON
 * error result instead of leaving the await pending. Areas and volumes are converted from Revit's
 * internal square and cubic feet to metric units before they are returned.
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
        /// Returns one entry per distinct pipe fitting type name, holding the parameters of the
        /// first instance of that type that the collector yields.
        /// </summary>
        private async Task HandleDebugTypes(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Completed only by the queued delegate, on both its success and its error path; the
            // code after the await resumes once it holds the JSON text.
            var tcs = new TaskCompletionSource<string>();
            // Model access happens inside this delegate rather than directly in the async method;
            // the delegate is queued before the external event is raised.
            _requestHandler.TaskQueue.Enqueue(uiApp => 
            {
                try
                {
                    Document doc = uiApp.ActiveUIDocument?.Document;
                    // With no active document the delegate completes tcs with an error object and
                    // returns early, so nothing below touches a null document.
                    if (doc == null) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." })); return; }

                    // Keyed by type name, so fittings from different families that share a type
                    // name collapse into one entry, the first one met.
                    var results = new Dictionary<string, object>();

                    // Collect Pipe Fittings
                    var collector = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_PipeFitting)
                        .WhereElementIsNotElementType();

                    foreach (var el in collector)
                    {
                        // Element.Name is the fallback key for fittings that are not family
                        // instances or have no symbol; familyName then stays empty.
                        string typeName = el.Name;
                        string familyName = "";
                        
                        if (el is FamilyInstance fi && fi.Symbol != null)
                        {
                            typeName = fi.Symbol.Name; // This is the actual Revit "Type" name
                            if (fi.Symbol.Family != null)
                            {
                                familyName = fi.Symbol.Family.Name;
                            }
                        }

                        string key = typeName;
                        // Parameters are read only for the first instance of each type; later
                        // instances of the same type are skipped entirely.
                        if (!results.ContainsKey(key))
                        {
                            var paramList = new List<object>();
                            foreach (Autodesk.Revit.DB.Parameter p in el.Parameters)
                            {
                                // Parameters without a value are left out of the list.
                                if (p.HasValue)
                                {
                                    string val = "";
                                    // Doubles are reported raw in Revit internal units with an "
                                    // (internal)" suffix, not converted; a storage type outside
                                    // these four leaves val empty.
                                    if (p.StorageType == StorageType.String) val = p.AsString();
                                    else if (p.StorageType == StorageType.Double) val = p.AsDouble().ToString() + " (internal)";
                                    else if (p.StorageType == StorageType.Integer) val = p.AsInteger().ToString();
                                    else if (p.StorageType == StorageType.ElementId) val = p.AsElementId().Value.ToString();
                                    
                                    // bip is the definition's BuiltInParameter name when the
                                    // definition is an InternalDefinition, and the literal
                                    // "custom" otherwise.
                                    paramList.Add(new 
                                    { 
                                        name = p.Definition.Name, 
                                        value = val,
                                        bip = p.Definition is InternalDefinition def ? def.BuiltInParameter.ToString() : "custom"
                                    });
                                }
                            }

                            // id is the element id of that first instance, so it points to one
                            // sample fitting, not to the type element.
                            results[key] = new 
                            { 
                                id = el.Id.Value,
                                typeName = typeName, 
                                familyName = familyName,
                                worksetId = el.WorksetId.IntegerValue,
                                parameters = paramList
                            };
                        }
                    }

                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", types = results }));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });

            // Raising the event lets the queued delegate run; awaiting tcs then yields the JSON it
            // produced, which is written as-is without being serialized again.
            _externalEvent.Raise();
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }

        /// <summary>
        /// Runs CadOrganizer.OrganizeCads inside one transaction named "Organize CADs" and reports
        /// either the fixed success text or the exception message.
        /// </summary>
        private async Task HandleOrganizeCads(HttpListenerRequest request, HttpListenerResponse response)
{
    var tcs = new TaskCompletionSource<string>();
    _requestHandler.TaskQueue.Enqueue(uiApp => {
      try {
        Document doc = uiApp.ActiveUIDocument?.Document;
        if (doc == null)
        {
            tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." }));
            return;
        }
        
        // OrganizeCads runs between Start and Commit, so its model changes need this open
        // transaction; if it throws, Commit is skipped and disposing the uncommitted transaction
        // rolls back what it had changed.
        using (Transaction t = new Transaction(doc, "Organize CADs"))
        {
            t.Start();
            RevitMcpAddin.CadOrganizer.OrganizeCads(doc);
            t.Commit();
        }

        // The success text is fixed and carries no count or detail of what was organized.
        tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", message = "Los CADs fueron organizados por tipología y worksets correctamente." }));
      } catch (Exception ex) {
        tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
      }
    });
    _externalEvent.Raise();
    var result = await tcs.Task;
    await WriteResponseRaw(response, result);
}

        private async Task HandleCreateMasterFormatTakeoff(HttpListenerRequest request, HttpListenerResponse response)
        {
            var tcs = new TaskCompletionSource<string>();
            // Unlike the other handlers this delegate has no try block; it relies on
            // ExecuteCreateMasterFormatTakeoffSync catching its own exceptions so that tcs is
            // always completed.
            _requestHandler.TaskQueue.Enqueue(uiApp => tcs.SetResult(ExecuteCreateMasterFormatTakeoffSync(uiApp)));
            _externalEvent.Raise();
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }

        /// <summary>
        /// Makes sure a text instance parameter named "Clave MasterFormat" is bound to the
        /// Materials category. It then creates a wall material takeoff schedule whose columns are
        /// that parameter, material area, layer width and material volume, all within one
        /// transaction.
        /// </summary>
        public static string ExecuteCreateMasterFormatTakeoffSync(UIApplication uiApp)
        {
                try {
                    Document doc = uiApp.ActiveUIDocument?.Document;
                    if (doc == null) { return JsonConvert.SerializeObject(new { status = "error", message = "No active document." }); }
                    
                    // One transaction covers both the binding and the schedule; an exception
                    // anywhere skips Commit, so disposing the transaction undoes the binding as
                    // well as the schedule.
                    using (Transaction t = new Transaction(doc, "Create MasterFormat Schedule")) {
                        t.Start();

                        // 1. Crear Parámetro Compartido "Clave MasterFormat" si no existe
                        string paramName = "Clave MasterFormat";
                        bool isParamBound = false;

                        // Verificar si ya está enlazado
                        var iterator = doc.ParameterBindings.ForwardIterator();
                        while (iterator.MoveNext()) {
                            if (iterator.Key.Name == paramName) {
                                isParamBound = true;
                                break;
                            }
                        }

                        // Binding needs a Definition from a shared parameter file, so the
                        // application is pointed at a temporary file for this step and its own
                        // setting is restored in the finally below.
                        if (!isParamBound) {
                            // Usar Autodesk.Revit.ApplicationServices.Application explícito por si acaso
                            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
                            // Guardar archivo de parámetros original
                            string originalFileName = app.SharedParametersFilename;
                            
                            // Crear archivo forzado
                            string tempFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MasterFormat_SharedParams.txt");
                            // CreateText overwrites any earlier copy and writes only the META and
                            // GROUP headers and the PARAM column header, so no parameter line
                            // exists until the code below creates one, and each run that reaches
                            // this branch makes a fresh definition with a newly generated GUID.
                            using (var writer = System.IO.File.CreateText(tempFileName)) {
                                writer.WriteLine("# META\tVERSION\tMINVERSION");
                                writer.WriteLine("META\t2\t1");
                                writer.WriteLine("# GROUP\tID\tNAME");
                                writer.WriteLine("GROUP\t1\tMasterFormatGroup");
                                writer.WriteLine("# PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
                            }

                            // The finally puts the user's shared parameter file setting back even
                            // if opening the file, creating the definition or binding it throws.
                            try {
                                app.SharedParametersFilename = tempFileName;
                                DefinitionFile defFile = app.OpenSharedParameterFile();
                                // The group was just written into the file, so this lookup is
                                // expected to find it; Create covers the case where it does not.
                                DefinitionGroup defGroup = defFile.Groups["MasterFormatGroup"];
                                if (defGroup == null)
                                    defGroup = defFile.Groups.Create("MasterFormatGroup");
                                    
                                Definition defParam = defGroup.Definitions[paramName];
                                if (defParam == null)
                                {
                                    ExternalDefinitionCreationOptions opt = new ExternalDefinitionCreationOptions(paramName, SpecTypeId.String.Text);
                                    defParam = defGroup.Definitions.Create(opt);
                                }
                                // The binding is per instance and its category set holds only the
                                // Materials category.
                                CategorySet catSet = app.Create.NewCategorySet();
                                Category materialCat = doc.Settings.Categories[BuiltInCategory.OST_Materials];
                                catSet.Insert(materialCat);
                                InstanceBinding binding = app.Create.NewInstanceBinding(catSet);
                                // GroupTypeId.IdentityData decides under which heading the
                                // parameter is shown in the element properties.
                                doc.ParameterBindings.Insert(defParam, binding, GroupTypeId.IdentityData);
                            } finally {
                                app.SharedParametersFilename = originalFileName;
                            }
                        }

                        // 2. Crear ViewSchedule
                        ElementId wallCategoryId = new ElementId(BuiltInCategory.OST_Walls);
                        // The material takeoff is created for the Walls category; assigning Name
                        // throws if another view already uses that name, which lands in the catch
                        // with everything rolled back.
                        ViewSchedule schedule = ViewSchedule.CreateMaterialTakeoff(doc, wallCategoryId);
                        schedule.Name = "Cuantificación de Materiales de Muro";

                        // The SharedParameterElement is found by name to get the ElementId that
                        // schedulable fields refer to; if none is found paramId stays invalid and
                        // the MasterFormat column is not added.
                        ElementId paramId = ElementId.InvalidElementId;
                        var sharedParams = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>();
                        foreach (var sp in sharedParams)
                        {
                            if (sp.Name == paramName)
                            {
                                paramId = sp.Id;
                                break;
                            }
                        }

                        // 3. Añadir Campos
                        SchedulableField fieldArea = null;
                        SchedulableField fieldLayerWidth = null;
                        SchedulableField fieldVolume = null;
                        SchedulableField fieldMaster = null;

                        // Each candidate field is matched by the parameter id it schedules;
                        // built-in parameters are compared through an ElementId built from their
                        // BuiltInParameter value.
                        foreach (SchedulableField field in schedule.Definition.GetSchedulableFields())
                        {
                            if (field.ParameterId == new ElementId(BuiltInParameter.MATERIAL_AREA))
                                fieldArea = field;
                            if (field.ParameterId == new ElementId(BuiltInParameter.LAYER_WIDTH))
                                fieldLayerWidth = field;
                            if (field.ParameterId == new ElementId(BuiltInParameter.MATERIAL_VOLUME))
                                fieldVolume = field;
                            if (paramId != ElementId.InvalidElementId && field.ParameterId == paramId)
                                fieldMaster = field;
                        }

                        // AddField appends columns, so this order fixes the column order as
                        // MasterFormat key, area, layer width, volume; any field that was not
                        // found is skipped without error.
                        if (fieldMaster != null)
                            schedule.Definition.AddField(fieldMaster);
                        if (fieldArea != null)
                            schedule.Definition.AddField(fieldArea);
                        if (fieldLayerWidth != null)
                            schedule.Definition.AddField(fieldLayerWidth);
                        if (fieldVolume != null)
                            schedule.Definition.AddField(fieldVolume);

                        t.Commit();
                    }
                    // The same message is returned whether the parameter was newly bound or
                    // already present.
                    return JsonConvert.SerializeObject(new { status = "success", message = "Schedule and parameter created successfully." });
                } catch (Exception ex) {
                    return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
                }
        }

        /// <summary>
        /// Sums, per material name, the area in square metres that each wall and floor instance
        /// reports for that material, and returns the totals as a name-to-number map.
        /// </summary>
        private async Task HandleQuantifyMaterials(HttpListenerRequest request, HttpListenerResponse response)
        {
            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue(uiApp => {
                try {
                    Document doc = uiApp.ActiveUIDocument?.Document;
                    if (doc == null) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." })); return; }
                    
                    var summary = new Dictionary<string, double>();
                    
                    // The LogicalOrFilter keeps instances whose category is either Walls or
                    // Floors.
                    foreach (Element el in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new LogicalOrFilter(new ElementCategoryFilter(BuiltInCategory.OST_Walls), new ElementCategoryFilter(BuiltInCategory.OST_Floors))))
                    {
                        // Passing false asks for non-paint materials, and the matching
                        // GetMaterialArea call below also passes false.
                        ICollection<ElementId> matIds = el.GetMaterialIds(false);
                        foreach (ElementId matId in matIds)
                        {
                            Material mat = doc.GetElement(matId) as Material;
                            if (mat != null)
                            {
                                // Area in m2 (Revit stores in sqft, convert to m2)
                                double area = el.GetMaterialArea(matId, false) * 0.09290304;
                                
                                // Totals are keyed by material name, so two material elements that
                                // share a name are added together into one total.
                                if (summary.ContainsKey(mat.Name))
                                    summary[mat.Name] += area;
                                else
                                    summary[mat.Name] = area;
                            }
                        }
                    }
                    
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", data = summary }));
                } catch (Exception ex) {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });
            _externalEvent.Raise();
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }

        /// <summary>
        /// Lists each room with a positive area, with its number, level name and area converted to
        /// square metres.
        /// </summary>
        private async Task HandleGetRooms(HttpListenerRequest request, HttpListenerResponse response)
        {
            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue(uiApp => {
                try {
                    Document doc = uiApp.ActiveUIDocument?.Document;
                    if (doc == null) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." })); return; }
                    
                    var roomsList = new List<object>();
                    
                    var collector = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType();
                    foreach (Element el in collector)
                    {
                        // Rooms whose Area is zero or less are left out, as are elements of the
                        // Rooms category that are not Room instances.
                        if (el is Autodesk.Revit.DB.Architecture.Room room && room.Area > 0)
                        {
                            // Example: a 215.28 square foot room becomes about 20.0 square metres.
                            double areaSqM = room.Area * 0.09290304;
                            // Rooms without a level report the fixed text "Sin Nivel" instead of a
                            // level name.
                            string levelName = "Sin Nivel";
                            if (room.Level != null) levelName = room.Level.Name;
                            
                            roomsList.Add(new 
                            {
                                id = room.Id.Value,
                                name = room.Name,
                                number = room.Number,
                                level = levelName,
                                area_m2 = areaSqM
                            });
                        }
                    }
                    
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", rooms = roomsList }));
                } catch (Exception ex) {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });
            _externalEvent.Raise();
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }

        /// <summary>
        /// Returns every Furniture and Generic Model instance with its type name and the string
        /// values of parameters named "Descripción" and "Código de tipo"; its ids are the forms
        /// ExecuteUpdateFurnitureDescriptionsSync accepts.
        /// </summary>
        private async Task HandleGetFurniture(HttpListenerRequest request, HttpListenerResponse response)
        {
            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue(uiApp => {
                try {
                    Document doc = uiApp.ActiveUIDocument?.Document;
                    if (doc == null) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." })); return; }
                    
                    var furnitureList = new List<object>();
                    
                    var collector = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Furniture)
                        .WhereElementIsNotElementType();
                        
                    // Also collect modeless components (e.g. exterior equipment, external elements)
                    var collectorModel = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_GenericModel)
                        .WhereElementIsNotElementType();

                    // Concat joins the two collectors lazily; an element has one category, so no
                    // element is listed twice.
                    foreach (Element el in collector.Concat(collectorModel))
                    {
                        string typeName = el.Name;
                        if (el is FamilyInstance fi && fi.Symbol != null)
                        {
                            typeName = fi.Symbol.Name;
                        }
                        
                        // LookupParameter matches by parameter name, so these exact strings must
                        // match the model; a missing parameter, an unset one or a null string all
                        // give an empty string.
                        Parameter descParam = el.LookupParameter("Descripción");
                        string description = (descParam != null && descParam.HasValue) ? descParam.AsString() ?? "" : "";

                        Parameter codeParam = el.LookupParameter("Código de tipo");
                        string code = (codeParam != null && codeParam.HasValue) ? codeParam.AsString() ?? "" : "";
                        
                        // Both the UniqueId and the numeric ElementId as a string are returned;
                        // the update endpoint tries the first form and then the second.
                        furnitureList.Add(new 
                        {
                            id = el.UniqueId,
                            elementId = el.Id.Value.ToString(),
                            name = typeName,
                            description = description,
                            code = code
                        });
                    }
                    
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", data = furnitureList }));
                } catch (Exception ex) {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });
            _externalEvent.Raise();
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }

        /// <summary>
        /// Reads a JSON body with a mappings array and rejects a body without one with status 400.
        /// Otherwise it hands the array to ExecuteUpdateFurnitureDescriptionsSync through the
        /// queue.
        /// </summary>
        private async Task HandleUpdateFurnitureDescriptions(HttpListenerRequest request, HttpListenerResponse response)
        {
            using (var reader = new StreamReader(request.InputStream))
            {
                var body = await reader.ReadToEndAsync();
                // Parsed without a target type, so mappings and its members are reached
                // dynamically; the null-conditional guards a body that deserializes to null, such
                // as an empty one.
                dynamic req = JsonConvert.DeserializeObject(body);
                dynamic mappings = req?.mappings;
                
                // Only presence is checked here; a mapping with an unexpected shape surfaces later
                // as an error JSON from the worker method.
                if (mappings == null) {
                    response.StatusCode = 400;
                    // This early reply uses WriteResponse with an object, while the Revit result
                    // below is already a JSON string and goes through WriteResponseRaw.
                    await WriteResponse(response, new { status = "error", message = "Missing 'mappings' array." });
                    return;
                }

                var tcs = new TaskCompletionSource<string>();
                // Because mappings is dynamic, the call is bound at run time and returns dynamic,
                // hence the cast to string before SetResult.
                _requestHandler.TaskQueue.Enqueue(uiApp => tcs.SetResult((string)ExecuteUpdateFurnitureDescriptionsSync(uiApp.ActiveUIDocument?.Document, mappings)));
                
                _externalEvent.Raise();
                var result = await tcs.Task;
                await WriteResponseRaw(response, result);
            }
        }

        /// <summary>
        /// Writes each mapping's description into the "Descripción" parameter of the mapped element
        /// and, by the selection rules below, of the hosts of its subcomponents. All writes happen
        /// in one transaction, and the method returns how many parameter writes were made.
        /// </summary>
        public static string ExecuteUpdateFurnitureDescriptionsSync(Document doc, dynamic mappings)
        {
                    try {
                        if (doc == null) { return JsonConvert.SerializeObject(new { status = "error", message = "No active document." }); }
                        
                        // The using declaration disposes the transaction when the method exits; if
                        // an exception skips Commit, disposal rolls back every write made so far,
                        // so one failing mapping cancels the whole batch.
                        using var trans = new Transaction(doc, "MCP: Actualizar descripciones de mobiliario");
                        trans.Start();
                        
                        var successCount = 0;
                        
                        // Each mapping is read for id, an optional description, and either
                        // selectAll or a selectedIds array of UniqueIds.
                        foreach (var map in mappings)
                        {
                            string strId = map.id;
                            // A missing or null description writes an empty string rather than
                            // skipping the element.
                            string descValue = map.description ?? "";
                            
                            // Only a value equal to true counts; a missing selectAll is treated as
                            // false.
                            bool selectAll = map.selectAll == true;
                            HashSet<string> selectedIds = null;
                            
                            // With selectAll false and no selectedIds, selectedIds stays null and
                            // only the mapped element itself is written, no subcomponent host.
                            if (!selectAll && map.selectedIds != null)
                            {
                                selectedIds = new HashSet<string>();
                                foreach (var selId in map.selectedIds)
                                {
                                    selectedIds.Add((string)selId);
                                }
                            }

                            // The id is tried first as a UniqueId; only when that finds nothing is
                            // it parsed as a numeric ElementId, and a string that is neither
                            // throws in long.Parse and ends the batch in the catch below.
                            Element el = doc.GetElement(strId); 
                            if (el == null) el = doc.GetElement(new ElementId(long.Parse(strId))); // Fallback to elementId
                            
                            if (el != null)
                            {
                                Parameter param = el.LookupParameter("Descripción");
                                // Missing or read-only parameters are skipped without error and
                                // not counted.
                                if (param != null && !param.IsReadOnly) {
                                    param.Set(descValue);
                                    successCount++;
                                }

                                // Check for nested children (Process subcomponents)
                                var subIds = (el as FamilyInstance)?.GetSubcomponentIds();
                                if (subIds != null && subIds.Count > 0)
                                {
                                    foreach (var subId in subIds)
                                    {
                                        Element subEl = doc.GetElement(subId);
                                        if (subEl != null)
                                        {
                                            // The write target is the subcomponent itself, or its
                                            // Host when it is a hosted family instance; the
                                            // selection test uses that target's UniqueId.
                                            Element hostEl = subEl;
                                            if (subEl is FamilyInstance subInst && subInst.Host != null)
                                                hostEl = subInst.Host;

                                            string hostUid = hostEl.UniqueId;
                                            // Example: with selectAll false and selectedIds
                                            // holding "a", a subcomponent whose host has UniqueId
                                            // "a" gets written, and any other does not.
                                            bool isHostSelected = selectAll || (selectedIds != null && selectedIds.Contains(hostUid));

                                            if (isHostSelected)
                                            {
                                                Autodesk.Revit.DB.Parameter subParam = hostEl.LookupParameter("Descripción");
                                                if (subParam != null && !subParam.IsReadOnly) {
                                                    subParam.Set(descValue);
                                                    // The count rises once per write, so a host shared
                                                    // by several subcomponents, or one that is the
                                                    // mapped element itself, is written and counted more
                                                    // than once.
                                                    successCount++;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        
                        // Commit runs only after every mapping has been processed without an
                        // exception.
                        trans.Commit();
                        
                        return JsonConvert.SerializeObject(new { status = "success", updatedCount = successCount });
                    } catch (Exception ex) {
                        return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
                    }
        }

        /// <summary>
        /// Builds per-element material takeoffs for walls, floors, ceilings and roofs. It also
        /// builds per-connection steel weight estimates for structural connections, taken from
        /// their subelement parameters.
        /// </summary>
        private async Task HandleGetTakeoffs(HttpListenerRequest request, HttpListenerResponse response)
        {
            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue(uiApp => {
                try {
                    Document doc = uiApp.ActiveUIDocument?.Document;
                    if (doc == null) { tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = "No active document." })); return; }
                    
                    var takeoffs = new List<object>();
                    
                    // Filter for Walls, Floors, Ceilings, Roofs
                    var collector = new FilteredElementCollector(doc)
                                    .WhereElementIsNotElementType();
                                    
                    var categories = new List<ElementFilter> {
                        new ElementCategoryFilter(BuiltInCategory.OST_Walls),
                        new ElementCategoryFilter(BuiltInCategory.OST_Floors),
                        new ElementCategoryFilter(BuiltInCategory.OST_Ceilings),
                        new ElementCategoryFilter(BuiltInCategory.OST_Roofs)
                    };

                    // The four category filters are OR-ed, so an instance passes if it belongs to
                    // any of them.
                    var multiCatCollector = collector.WherePasses(new LogicalOrFilter(categories));

                    foreach (Element el in multiCatCollector)
                    {
                        // Some elements might not have materials
                        ICollection<ElementId> matIds = el.GetMaterialIds(false);
                        // Elements with no non-paint materials are dropped before any lookups.
                        if (matIds.Count == 0) continue;
                        
                        var materialsList = new List<object>();
                        
                        foreach (ElementId matId in matIds)
                        {
                            Material mat = doc.GetElement(matId) as Material;
                            if (mat != null)
                            {
                                // Area in m2
                                double areaSqFt = el.GetMaterialArea(matId, false);
                                // Volume in m3
                                double volCuFt = el.GetMaterialVolume(matId);
                                
                                // Example: 100 square feet becomes 9.290304 square metres, and 10
                                // cubic feet becomes 0.283168 cubic metres.
                                double areaSqM = areaSqFt * 0.09290304;
                                double volCuM = volCuFt * 0.0283168;
                                
                                // Add to list if it has some value
                                if (areaSqM > 0.001 || volCuM > 0.001)
                                {
                                    // Reached only when the material's area or volume exceeds
                                    // 0.001 in metric units, so a material with both values that
                                    // small is not listed.
                                    materialsList.Add(new {
                                        name = mat.Name,
                                        area_m2 = areaSqM,
                                        volume_m3 = volCuM
                                    });
                                }
                            }
                        }
                        
                        // An element whose materials all fell under the threshold is left out, so
                        // takeoffs can hold fewer elements than the collector returned.
                        if (materialsList.Count > 0)
                        {
                            // Get Level
                            string levelName = "Sin Nivel";
                            // An invalid LevelId, or one that does not resolve to a Level, leaves
                            // the "Sin Nivel" text.
                            if (el.LevelId != ElementId.InvalidElementId)
                            {
                                Element lvl = doc.GetElement(el.LevelId);
                                if (lvl is Level level) levelName = level.Name;
                            }
                            
                            takeoffs.Add(new {
                                elementId = el.Id.Value,
                                category = el.Category != null ? el.Category.Name : "Desconocida",
                                typeName = el.Name,
                                level = levelName,
                                materials = materialsList
                            });
                        }
                    }

                    var structuralConnections = new List<object>();
                    // Connection data is gathered in its own try, and any exception here is
                    // swallowed: takeoffs are still returned, and connections keeps only the
                    // entries added before the failure.
                    try
                    {
                        var collectorSc = new FilteredElementCollector(doc)
                            .OfClass(typeof(Autodesk.Revit.DB.Structure.StructuralConnectionHandler))
                            .WhereElementIsNotElementType();

                        foreach (Element el in collectorSc)
                        {
                            var plateSubs = new List<object>();
                            var boltSubs = new List<object>();
                            double totalPlateMass = 0;
                            double totalBoltMass = 0;

                            // Each subelement is classified by category as a plate or a bolt
                            // below; subelements of any other category are ignored.
                            var subElements = el.GetSubelements();
                            foreach (var sub in subElements)
                            {
                                if (sub != null)
                                {
                                    // Structural connection plate
                                    if (sub.Category != null && sub.Category.Id.Value == (long)BuiltInCategory.OST_StructConnectionPlates)
                                    {
                                        // Plate volume is looked up by the names "Volumen" then
                                        // "Volume", then through HOST_VOLUME_COMPUTED; a result of
                                        // zero or less moves on to the next source.
                                        double volFt3 = GetSubelementDoubleByName(sub, "Volumen", doc);
                                        if (volFt3 <= 0) volFt3 = GetSubelementDoubleByName(sub, "Volume", doc);
                                        if (volFt3 <= 0) volFt3 = GetSubelementDouble(sub, doc, BuiltInParameter.HOST_VOLUME_COMPUTED, "HOST_VOLUME_COMPUTED");
                                        
                                        // Example: 0.01 cubic feet is 0.00028316846592 cubic
                                        // metres, which at 7850 kg per cubic metre gives about
                                        // 2.22 kg.
                                        double volM3 = volFt3 * 0.028316846592;
                                        double massKg = volM3 * 7850.0; // Steel density
                                        
                                        totalPlateMass += massKg;
                                        
                                        // The type element's name replaces this default when the
                                        // subelement has a valid type id that resolves to an
                                        // element.
                                        string name = "Placa de Conexión";
                                        if (sub.TypeId != null && sub.TypeId != ElementId.InvalidElementId)
                                        {
                                            Element typeEl = doc.GetElement(sub.TypeId);
                                            if (typeEl != null) name = typeEl.Name;
                                        }
                                        plateSubs.Add(new { elementId = sub.UniqueId, name = name, volume_m3 = volM3, weight_kg = massKg });
                                    }
                                    // Structural connection bolt / anchor
                                    else if (sub.Category != null && sub.Category.Id.Value == (long)BuiltInCategory.OST_StructConnectionBolts)
                                    {
                                        // Get count (Standard parameter is often "Number of bolts" in Imperial, but can be "Cantidad" in Spanish or "Quantity" in English)
                                        int quantity = GetSubelementIntByName(sub, "Cantidad", doc);
                                        // The count falls back through three parameter names and
                                        // then to 1, so a bolt subelement with no readable count
                                        // is weighed as a single bolt.
                                        if (quantity <= 0) quantity = GetSubelementIntByName(sub, "Number of bolts", doc);
                                        if (quantity <= 0) quantity = GetSubelementIntByName(sub, "Quantity", doc);
                                        if (quantity <= 0) quantity = 1;
                                        
                                        // Diameter and Length
                                        double diameter = GetSubelementDoubleByName(sub, "Diámetro", doc);
                                        // Diameter and length are read in feet; if no name matches
                                        // they stay 0 and convert to 0 mm.
                                        if (diameter <= 0) diameter = GetSubelementDoubleByName(sub, "Bolt Diameter", doc);
                                        if (diameter <= 0) diameter = GetSubelementDoubleByName(sub, "Diameter", doc);
                                        
                                        double diamMm = diameter * 304.8; // feet to mm
                                        
                                        double length = GetSubelementDoubleByName(sub, "Longitud", doc);
                                        if (length <= 0) length = GetSubelementDoubleByName(sub, "Bolt Length", doc);
                                        if (length <= 0) length = GetSubelementDoubleByName(sub, "Length", doc);
                                        
                                        double lengthMm = length * 304.8; // feet to mm
                                        
                                        // Unit weight by bolt diameter
                                        double unitWeight = 0.25; // default
                                        // The unit weight depends only on the diameter band: above
                                        // 24 mm, above 21, above 18, above 15, otherwise the
                                        // lowest band. Example: 0.0656 ft is about 20 mm, which
                                        // falls in the band above 18 and gives 0.26.
                                        if (diamMm > 24.0) unitWeight = 0.58;
                                        else if (diamMm > 21.0) unitWeight = 0.38;
                                        else if (diamMm > 18.0) unitWeight = 0.26;
                                        else if (diamMm > 15.0) unitWeight = 0.15;
                                        else unitWeight = 0.10;
                                        
                                        // Mass is count times unit weight; length is reported but
                                        // does not enter the weight. Example: 4 bolts at 0.26 give
                                        // 1.04 kg.
                                        double massKg = quantity * unitWeight;
                                        totalBoltMass += massKg;
                                        
                                        string name = "Tornillos de Conexión";
                                        if (sub.TypeId != null && sub.TypeId != ElementId.InvalidElementId)
                                        {
                                            Element typeEl = doc.GetElement(sub.TypeId);
                                            if (typeEl != null) name = typeEl.Name;
                                        }
                                        boltSubs.Add(new { elementId = sub.UniqueId, name = name, count = quantity, diameter_mm = diamMm, length_mm = lengthMm, unit_weight_kg = unitWeight, weight_kg = massKg });
                                    }
                                }
                            }
                            
                            // The connection's level is resolved the same way as for the takeoff
                            // elements.
                            string lvlName = "Sin Nivel";
                            if (el.LevelId != ElementId.InvalidElementId)
                            {
                                Element lvlEl = doc.GetElement(el.LevelId);
                                if (lvlEl is Level lvl) lvlName = lvl.Name;
                            }

                            // The totals cover this connection's own plates and bolts only, and
                            // total_weight_kg is their sum.
                            structuralConnections.Add(new
                            {
                                connectionId = el.Id.Value,
                                name = el.Name,
                                level = lvlName,
                                plates = plateSubs,
                                bolts = boltSubs,
                                total_plates_weight_kg = totalPlateMass,
                                total_bolts_weight_kg = totalBoltMass,
                                total_weight_kg = totalPlateMass + totalBoltMass
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore any structural API errors
                    }
                    
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "success", takeoffs = takeoffs, connections = structuralConnections }));
                } catch (Exception ex) {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });
            _externalEvent.Raise();
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }

        // Helper methods to safely extract values from StructuralConnectionHandler Subelements
        private double GetSubelementDouble(Autodesk.Revit.DB.Subelement sub, Document doc, BuiltInParameter bip, string fallbackName)
        {
            // Reads the built-in parameter only if the subelement has it and its value is a
            // DoubleParameterValue; otherwise it searches by fallbackName, which the caller passes
            // as the enum's own name.
            ElementId pId = new ElementId(bip);
            if (sub.HasParameter(pId))
            {
                var val = sub.GetParameterValue(pId) as DoubleParameterValue;
                if (val != null) return val.Value;
            }
            return GetSubelementDoubleByName(sub, fallbackName, doc);
        }

        /// <summary>
        /// Returns the value of the first double parameter on the subelement whose name equals name
        /// ignoring case, or 0.0 when none matches; callers treat 0 or less as not found, so a real
        /// zero also falls through to their next name.
        /// </summary>
        private double GetSubelementDoubleByName(Autodesk.Revit.DB.Subelement sub, string name, Document doc)
        {
            foreach (var pId in sub.GetAllParameters())
            {
                string pName = "";
                // Check built-in parameters
                if (pId.Value < 0)
                {
                    // A negative id marks a built-in parameter, whose name here is the
                    // BuiltInParameter enum identifier, so matching against it uses identifiers
                    // such as HOST_VOLUME_COMPUTED rather than labels shown in the user interface.
                    pName = ((BuiltInParameter)pId.Value).ToString();
                }
                else
                {
                    // Other ids are resolved to a ParameterElement for its name; an id that does
                    // not resolve leaves pName empty, which matches no non-empty name.
                    var pElem = doc.GetElement(pId) as ParameterElement;
                    if (pElem != null) pName = pElem.Name;
                }

                // Match English built-in names, custom names, or Spanish translations
                if (pName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    // A matching name whose value is not a double does not end the search; later
                    // parameters are still checked.
                    var val = sub.GetParameterValue(pId) as DoubleParameterValue;
                    if (val != null) return val.Value;
                }
            }
            return 0.0;
        }
    }
}
