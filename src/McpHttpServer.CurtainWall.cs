/*
 * Serves the import of subcontracted curtain-wall items. The HTTP handler runs
 * ExecuteImportCurtainWallSubcontractSync on Revit's thread, and that method works inside one
 * transaction. It turns each payload item into a DirectShapeType with box geometry and grid lines,
 * plus one or more placed DirectShape instances priced at area times rate. Each instance carries a
 * comment with a fixed prefix and the item's mark. A reimport uses it to find and delete earlier
 * copies, and the schedule created at the end filters its rows by it. SetParam writes built-in
 * parameters, FindOrCreateRefMaterial reuses or creates the glass material, and WriteResponseRaw
 * sends the JSON result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;
using WindowsClipboard = System.Windows.Clipboard;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// Base address of the local server, with a trailing slash; other code appends route names
        /// to it, such as the login callback.
        /// </summary>
        public static string ServerUrl { get; set; } = "http://localhost:8081/";
        public static int RequestCounter { get; set; } = 0;
            public static string ExecuteImportCurtainWallSubcontractSync(Document doc, JObject payload)
            {
                if (doc == null)
                    return JsonConvert.SerializeObject(new { status = "error", message = "No hay documento activo." });

                var items = payload?["items"] as JArray;
                if (items == null || items.Count == 0)
                    return JsonConvert.SerializeObject(new { status = "error", message = "El arreglo 'items' está vacío." });
                    
                // Payload-level defaults; each item can override the subcontractor.
                // replaceExisting defaults to true so that a repeated import replaces items rather
                // than duplicating them.
                string projectCode = payload?["projectCode"]?.Value<string>() ?? "TAS";
                string subcontractor = payload?["subcontractor"]?.Value<string>() ?? "Subcontrato Cancelería";
                bool replaceExisting = payload?["replaceExisting"]?.Value<bool>() ?? true; // Reemplazar ítems viejos con el mismo MCO mark

                int inserted = 0;
                double totalM2 = 0.0;
                double totalAmount = 0.0;
                string scheduleName = "SUBCONTRATO - MUROS CORTINA (WEB)";

                // Workset, materials, types, deletions and schedule all happen in this one
                // transaction. An exception before Commit disposes it uncommitted, which rolls the
                // model back.
                using (Transaction t = new Transaction(doc, "ELBEVEX - Importar Muro Cortina Subcontrato"))
                {
                    t.Start();

                    // 0. Gestionar Workset "11 Cancelería" si es Workshared
                    WorksetId curtainWallWsId = null;
                    if (doc.IsWorkshared)
                    {
                        var worksets = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets().ToList();
                        // One predicate covers both tests, so the first workset in collector order
                        // that either matches exactly or starts with the prefix is used.
                        var targetWs = worksets.FirstOrDefault(w => w.Name.Equals("11 Cancelería", StringComparison.OrdinalIgnoreCase) ||
                                                                    w.Name.StartsWith("11 Cancel", StringComparison.OrdinalIgnoreCase));
                        if (targetWs == null)
                        {
                            // Created only when none matches, so reimports reuse the same workset.
                            targetWs = Workset.Create(doc, "11 Cancelería");
                        }
                        curtainWallWsId = targetWs.Id;

                        // Ocultar en vistas por defecto
                        try
                        {
                            WorksetDefaultVisibilitySettings wvs = WorksetDefaultVisibilitySettings.GetWorksetDefaultVisibilitySettings(doc);
                            // Sets the workset's default visibility for new views to hidden;
                            // errors are ignored and the import continues.
                            wvs.SetWorksetVisibility(curtainWallWsId, false);
                        }
                        catch { }
                    }

                    // Categoría para DirectShape: paneles de muro cortina, o muros si no es válida
                    ElementId catId = new ElementId(BuiltInCategory.OST_CurtainWallPanels);
                    // Only some categories are valid for DirectShape. The same catId is used for
                    // types, instances and the schedule, so the schedule's category matches the
                    // elements.
                    if (!DirectShape.IsValidCategoryId(catId, doc))
                    {
                        catId = new ElementId(BuiltInCategory.OST_Walls);
                    }

                    // Obtener niveles del proyecto y materiales existentes
                    var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                    // Materials, types and instances are collected once and then kept current by
                    // hand as the loop creates or deletes them. That way later items see earlier
                    // changes without recollecting.
                    var allMats = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                    var dsTypes = new FilteredElementCollector(doc).OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>().ToList();
                    var dsInstances = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).WhereElementIsNotElementType().Cast<DirectShape>().ToList();
                    var shapeLib = DirectShapeLibrary.GetDirectShapeLibrary(doc);

                    foreach (JObject item in items.OfType<JObject>())
                    {
                        // The default mark uses the running instance count, not the item index:
                        // after an item with qty 3, the next unnamed item gets MCO-04.
                        string mark = item["mark"]?.Value<string>() ?? $"MCO-{inserted + 1:D2}";
                        string systemName = item["systemName"]?.Value<string>() ?? "Cuprum MC-450 AD";
                        string glassName = item["glassName"]?.Value<string>() ?? "Laminado 6+6 mm Evo 50";
                        string finishName = item["finishName"]?.Value<string>() ?? "Negro Mate 200";
                        string levelName = item["levelName"]?.Value<string>() ?? "";
                        string subName = item["subcontractor"]?.Value<string>() ?? subcontractor;

                        double widthMm = item["widthMm"]?.Value<double>() ?? 2600.0;
                        double heightMm = item["heightMm"]?.Value<double>() ?? 2970.0;
                        double depthMm = item["depthMm"]?.Value<double>() ?? 65.0;
                        double moduleWidthMm = item["moduleWidthMm"]?.Value<double>() ?? 1300.0;
                        // Negative transom counts become 0 and qty below 1 becomes 1, so every
                        // item places at least one instance.
                        int transomsCount = Math.Max(0, item["transomsCount"]?.Value<int>() ?? 1);
                        int qty = Math.Max(1, item["qty"]?.Value<int>() ?? 1);
                        double rateM2 = item["rateM2Mxn"]?.Value<double>() ?? 5450.0;
                        double xM = item["xM"]?.Value<double>() ?? 0.0;
                        double yM = item["yM"]?.Value<double>() ?? 0.0;
                        double rotationDeg = item["rotationDeg"]?.Value<double>() ?? 0.0;
                        // Default spacing leaves half a metre between copies; a width of 2600 mm
                        // gives 3.1 m.
                        double spacingM = item["spacingM"]?.Value<double>() ?? (widthMm / 1000.0 + 0.5);

                        // Cálculos
                        double unitAreaM2 = Math.Round((widthMm / 1000.0) * (heightMm / 1000.0), 3);
                        // With the defaults, 2.6 m × 2.97 m = 7.722 m2, and 7.722 × 5450 =
                        // 42084.90 per instance.
                        double unitAmount = Math.Round(unitAreaM2 * rateM2, 2);

                        // Reemplazar si ya existe
                        if (replaceExisting)
                        {
                            // Matches the mark followed by a separator, so MCO-01 does not catch
                            // MCO-010. Only instances collected before this import are searched,
                            // because new instances are not added to dsInstances.
                            var toDelete = dsInstances.Where(d => (d.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "").Contains($"SUBCONTRATO_MCO | {mark} |"))
                                                      .Select(d => d.Id).ToList();
                            if (toDelete.Count > 0)
                            {
                                // Removed from the cached list before deletion so later items
                                // never look at the deleted elements again.
                                dsInstances.RemoveAll(d => toDelete.Contains(d.Id));
                                doc.Delete(toDelete);
                            }
                        }

                        // Obtener nivel base
                        Level targetLevel = levels.FirstOrDefault(l => l.Name.Equals(levelName, StringComparison.OrdinalIgnoreCase))
                                          ?? levels.FirstOrDefault(l => !string.IsNullOrEmpty(levelName) && l.Name.IndexOf(levelName, StringComparison.OrdinalIgnoreCase) >= 0)
                                          ?? levels.FirstOrDefault();
                        // Level lookup order: exact name, then a name containing levelName, then
                        // the lowest level. With no levels at all, instances sit at elevation 0.
                        double targetZ = (targetLevel != null) ? targetLevel.Elevation : 0.0;

                        // Material de referencia
                        Material refMat = FindOrCreateRefMaterial(doc, glassName, rateM2, ref allMats);
                        // A blank glass name gives no material, and InvalidElementId is passed to
                        // SolidOptions instead.
                        ElementId matId = (refMat != null) ? refMat.Id : ElementId.InvalidElementId;

                        // Crear/Buscar DirectShapeType: el nombre lleva todo lo que fija su forma, costo y descripción
                        string typeName = $"MCO Subcontrato - {systemName} ({Math.Round(widthMm)}x{Math.Round(heightMm)}x{Math.Round(depthMm)} mm, Mod. {Math.Round(moduleWidthMm)} mm, {transomsCount} trav., {glassName}, {finishName}, {rateM2:0.##} MXN-m2, {subName})";
                        // The type is found by its full name. Identical items share one type,
                        // while any change in size, module, transoms, glass, finish, rate or
                        // subcontractor makes a new one. Qty, position and mark are not part of
                        // the name.
                        DirectShapeType dst = dsTypes.FirstOrDefault(dt => dt.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase));
                        if (dst == null)
                        {
                            dst = DirectShapeType.Create(doc, typeName, catId);
                            dsTypes.Add(dst);
                        }

                        // Actualizar parámetros del tipo para Schedules
                        string typeMark = $"Subcontrato Muro Cortina | {projectCode} | {systemName} | {glassName} | {finishName} | Mod. {Math.Round(moduleWidthMm)} mm ({unitAreaM2:F2} m2)";
                        // The type's cost is the per-instance amount, written again on every item
                        // even when the type is reused.
                        SetParam(dst, BuiltInParameter.ALL_MODEL_COST, null, unitAmount);
                        SetParam(dst, BuiltInParameter.ALL_MODEL_DESCRIPTION, typeMark, null);
                        SetParam(dst, BuiltInParameter.ALL_MODEL_MANUFACTURER, subName, null);
                        SetParam(dst, BuiltInParameter.KEYNOTE_PARAM, "08 44 13", null);

                        // Generar Geometría del muro cortina en Pies (convertir mm a pies: 1 mm = 0.0032808398950131233 ft)
                        double widthFt = Math.Max(0.1, widthMm * 0.0032808398950131233);
                        double depthFt = Math.Max(0.05, depthMm * 0.0032808398950131233);
                        double heightFt = Math.Max(0.1, heightMm * 0.0032808398950131233);
                        double moduleWidthFt = Math.Max(0.5, moduleWidthMm * 0.0032808398950131233);

                        CurveLoop baseCurve = new CurveLoop();
                        // The profile is centred on the origin in X and Y with its base at Z 0.
                        // The placement transform below therefore puts the wall's centre on the
                        // insertion point and its base on the level.
                        XYZ p1 = new XYZ(-widthFt / 2, -depthFt / 2, 0);
                        XYZ p2 = new XYZ(widthFt / 2, -depthFt / 2, 0);
                        XYZ p3 = new XYZ(widthFt / 2, depthFt / 2, 0);
                        XYZ p4 = new XYZ(-widthFt / 2, depthFt / 2, 0);
                        baseCurve.Append(Line.CreateBound(p1, p2));
                        baseCurve.Append(Line.CreateBound(p2, p3));
                        baseCurve.Append(Line.CreateBound(p3, p4));
                        baseCurve.Append(Line.CreateBound(p4, p1));

                        // One closed rectangle extruded upward by the height gives the solid slab.
                        Solid outerSolid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { baseCurve }, XYZ.BasisZ, heightFt, new SolidOptions(matId, ElementId.InvalidElementId));

                        // Líneas interiores de mullions/transoms
                        List<GeometryObject> shapes = new List<GeometryObject> { outerSolid };
                        // Lines sit slightly outside both faces so they show instead of being
                        // buried in the solid.
                        double offsetY = depthFt / 2.0 + 0.004; // ligeramente fuera de las caras exteriores
                        // The step equals the span from -offsetY to +offsetY, so the loop runs
                        // exactly twice, once per face.
                        for (double yB = -offsetY; yB <= offsetY; yB += 2 * offsetY)
                        {
                            // Top/Bottom rails
                            shapes.Add(Line.CreateBound(new XYZ(-widthFt / 2, yB, 0), new XYZ(widthFt / 2, yB, 0)));
                            shapes.Add(Line.CreateBound(new XYZ(-widthFt / 2, yB, heightFt), new XYZ(widthFt / 2, yB, heightFt)));
                            // Left/Right mullions
                            shapes.Add(Line.CreateBound(new XYZ(-widthFt / 2, yB, 0), new XYZ(-widthFt / 2, yB, heightFt)));
                            shapes.Add(Line.CreateBound(new XYZ(widthFt / 2, yB, 0), new XYZ(widthFt / 2, yB, heightFt)));
                            // Verticales intermedios a cada ancho de módulo
                            double vMullion = -widthFt / 2 + moduleWidthFt;
                            // Stops 0.05 ft short of the right edge so no mullion lands on the
                            // side edge. A width of 2600 mm with 1300 mm modules gives one
                            // mullion, at the centre.
                            while (vMullion < widthFt / 2 - 0.05)
                            {
                                shapes.Add(Line.CreateBound(new XYZ(vMullion, yB, 0), new XYZ(vMullion, yB, heightFt)));
                                vMullion += moduleWidthFt;
                            }
                            // Transoms intermedios horizontales repartidos en la altura
                            for (int tc = 1; tc <= transomsCount; tc++)
                            {
                                // Transoms split the height evenly: one transom sits at half
                                // height, two sit at thirds.
                                double hT = heightFt * tc / (transomsCount + 1.0);
                                shapes.Add(Line.CreateBound(new XYZ(-widthFt / 2, yB, hT), new XYZ(widthFt / 2, yB, hT)));
                            }
                        }
                        // Replaces the type's whole shape, so a reused type is redrawn from the
                        // latest matching item, which has the same dimensions by name.
                        dst.SetShape(shapes);

                        // Registrar definición de shape compartida para las instancias
                        string shapeKey = $"MCO_DEF_{dst.Id.Value}";
                        // The key is derived from the type id, so the same type always registers
                        // under the same key.
                        shapeLib.AddDefinitionType(shapeKey, dst.Id);

                        // Insertar instancias en arreglo lineal
                        double radRot = rotationDeg * Math.PI / 180.0;
                        for (int k = 0; k < qty; k++)
                        {
                            // Copies step along the rotation direction; with rotationDeg 90 and a
                            // spacing of 3.1 m, copy k is moved 3.1·k m in Y.
                            double dx = Math.Cos(radRot) * (k * spacingM);
                            double dy = Math.Sin(radRot) * (k * spacingM);
                            // X and Y arrive in metres and are converted to feet; Z is the level
                            // elevation, already in feet.
                            XYZ placePt = new XYZ((xM + dx) * 3.280839895013123, (yM + dy) * 3.280839895013123, targetZ);

                            // The rotation is about the vertical axis through the origin, and the
                            // origin is then moved, so each copy turns around its own centre.
                            Transform trInst = Transform.CreateRotation(XYZ.BasisZ, radRot);
                            trInst.Origin = placePt;

                            DirectShape ds = null;
                            try
                            {
                                // CreateElementInstance usa la geometría compartida registrada con shapeKey
                                ds = DirectShape.CreateElementInstance(doc, dst.Id, catId, shapeKey, trInst);
                            }
                            catch
                            {
                                // Fallback en caso de shared definition issues, insertamos cada instancia de forma general
                                ds = DirectShape.CreateElement(doc, catId);
                                // The fallback carries only the transformed outer solid, without
                                // the edge lines drawn on the type.
                                ds.SetTypeId(dst.Id);
                                List<GeometryObject> transformedShapeFallback = new List<GeometryObject> { SolidUtils.CreateTransformed(outerSolid, trInst) };
                                ds.SetShape(transformedShapeFallback);
                            }
                            // Each instance is named after its type.
                            ds.Name = typeName;

                            // Añadir parámetros individuales
                            string instMark = (qty == 1) ? mark : $"{mark}-{k+1:D2}";
                            // The prefix and mark format of this comment is what replacement and
                            // the schedule filter search for. Changing it stops both from finding
                            // instances already in the model.
                            string instComment = $"SUBCONTRATO_MCO | {mark} | {unitAreaM2:F2} m2 | P.U. ${rateM2:N2}/m2 | Importe ${unitAmount:N2} MXN | {subName}";
                            SetParam(ds, BuiltInParameter.ALL_MODEL_MARK, instMark, null);
                            SetParam(ds, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, instComment, null);
                            SetParam(ds, BuiltInParameter.ALL_MODEL_COST, null, unitAmount);

                            // Asignar Workset si workshared
                            if (doc.IsWorkshared && curtainWallWsId != null)
                            {
                                Parameter wsParam = ds.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                                if (wsParam != null && !wsParam.IsReadOnly)
                                {
                                    // Errors are ignored; the element then stays on the workset it
                                    // was created in.
                                    try { wsParam.Set(curtainWallWsId.IntegerValue); } catch { }
                                }
                            }

                            // Totals add up per instance, so qty multiplies both area and amount.
                            inserted++;
                            totalM2 += unitAreaM2;
                            totalAmount += unitAmount;
                        }
                    }

                    // Tabla de planificación
                    var existingSchedule = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSchedule))
                        .Cast<ViewSchedule>()
                        .FirstOrDefault(s => s.Name.Equals(scheduleName, StringComparison.OrdinalIgnoreCase));
                        
                    // The schedule is created only if missing; an existing schedule with this name
                    // is left as it is, whatever its category or fields.
                    if (existingSchedule == null)
                    {
                        ViewSchedule vs = ViewSchedule.CreateSchedule(doc, catId);
                        vs.Name = scheduleName;
                        ScheduleDefinition def = vs.Definition;
                        IList<SchedulableField> schedulable = def.GetSchedulableFields();

                        // Helper para agregar campo via BIP
                        ScheduleField AddBipField(BuiltInParameter bip)
                        {
                            ElementId targetPid = new ElementId(bip);
                            // Fields are matched by parameter id among the category's schedulable
                            // fields. A missing or rejected field returns null and is skipped.
                            SchedulableField matchingField = schedulable.FirstOrDefault(f => f.ParameterId == targetPid);
                            if (matchingField == null) return null;
                            try { return def.AddField(matchingField); }
                            catch { return null; }
                        }

                        AddBipField(BuiltInParameter.ALL_MODEL_MARK); // Mark instancia
                        AddBipField(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM); // Familia y tipo
                        AddBipField(BuiltInParameter.ALL_MODEL_DESCRIPTION); // Descripción del tipo
                        AddBipField(BuiltInParameter.ALL_MODEL_MANUFACTURER); // Subcontratista

                        var fieldComments = AddBipField(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        var fieldCost = AddBipField(BuiltInParameter.ALL_MODEL_COST);

                        if (fieldCost != null)
                        {
                            // Totals display makes the cost column add up into the grand total
                            // row.
                            try { fieldCost.DisplayType = ScheduleFieldDisplayType.Totals; }
                            catch { }
                        }

                        // Filtro: fila contiene "SUBCONTRATO_MCO" (usando el campo de comentarios para filtrar)
                        if (fieldComments != null)
                        {
                            try
                            {
                                // Rows are limited to elements whose comments contain the prefix,
                                // which every imported instance carries.
                                def.AddFilter(new ScheduleFilter(fieldComments.FieldId, ScheduleFilterType.Contains, "SUBCONTRATO_MCO"));
                            }
                            catch { }
                        }

                        def.ShowGrandTotal = true;
                        def.ShowGrandTotalCount = true;
                    }

                    // Commit comes only after the schedule step, and the response is built after
                    // the transaction has closed.
                    t.Commit();
                }

                return JsonConvert.SerializeObject(new
                {
                    status = "success",
                    createdInstances = inserted,
                    totalAreaM2 = Math.Round(totalM2, 2),
                    totalSubcontractMxn = Math.Round(totalAmount, 2),
                    scheduleName,
                    message = $"Insertados {inserted} tramo(s) MCO ({totalM2:F2} m2) en '11 Cancelería' por ${totalAmount:N2} MXN."
                });
            }

        private async Task HandleImportCurtainWallSubcontract(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The lambda receives the request's parsed JSON as the payload, and its result string
            // is written back unchanged.
            string responseString = await RunOnRevitThread(request, (app, doc, json) => ExecuteImportCurtainWallSubcontractSync(doc, json));
            await WriteResponseRaw(response, responseString);
        }

        // Escribe un parámetro integrado si existe y es editable (la transacción del llamador está abierta).
        private static void SetParam(Element element, BuiltInParameter bip, string text, double? number)
        {
            Parameter p = element.get_Parameter(bip);
            if (p == null || p.IsReadOnly) return;
            // Text takes priority: with non-null text the number is ignored, and with both null
            // nothing is written.
            if (text != null) p.Set(text);
            else if (number.HasValue) p.Set(number.Value);
        }

        // Material de referencia (vidrio): se busca por nombre sin distinguir mayúsculas; si falta se crea translúcido con su costo por m2.
        private static Material FindOrCreateRefMaterial(Document doc, string name, double rateM2, ref List<Material> all)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string key = name.Trim();
            // Names are compared trimmed and case-insensitively, so a stored name with extra
            // spaces still matches.
            Material material = all.FirstOrDefault(m => m.Name.Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
            if (material != null) return material;
            // Material.Create returns the new id, which is looked up to get the element itself.
            material = doc.GetElement(Material.Create(doc, key)) as Material;
            if (material == null) return null;
            material.Color = new Autodesk.Revit.DB.Color(190, 215, 230);
            // A light blue-grey colour and transparency of 60 make the material look like glass.
            material.Transparency = 60;
            SetParam(material, BuiltInParameter.ALL_MODEL_COST, null, rateM2);
            // Added to the caller's list so later items with the same glass reuse it instead of
            // creating a duplicate.
            all.Add(material);
            return material;
        }



        private async Task WriteResponse(System.Net.HttpListenerResponse response, object data)
        {
            // Serializes any object, then hands the text to WriteResponseRaw.
            string json = JsonConvert.SerializeObject(data);
            await WriteResponseRaw(response, json);
        }

        private async Task WriteResponseRaw(System.Net.HttpListenerResponse response, string json)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            // The length comes from the encoded bytes, not the string length, because accented
            // characters take more than one byte in UTF-8.
            response.ContentLength64 = buffer.Length;
            // Disposing the output stream ends the response body.
            using (var output = response.OutputStream)
            {
                await output.WriteAsync(buffer, 0, buffer.Length);
            }
        }
    }
}
