/*
 * HTTP handlers that edit elements of the active Revit document: move, delete, rotate, set one
 * parameter, and a pass-through for image-to-BIM. Each handler hands a lambda to RunOnRevitThread,
 * gets back the JSON string the lambda builds, and writes it out unchanged with WriteResponseRaw.
 * Move, delete and rotate gather ids the same way: the elementIds array plus a single elementId,
 * falling back to the current UI selection when both are absent. Each of those three runs one
 * transaction per request. It collects per-element failures instead of aborting, and still commits
 * and reports "success" when some or all ids fail. Distances arrive in millimetres and are divided
 * by 304.8 to get Revit's internal feet.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Architecture;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        // ─────────────────────────────────────────────────────────────────────
        // Move Elements
        // POST /elements/move
        // { elementIds: [123, 456], dx: 500, dy: 0, dz: 0 }  // dx/dy/dz in mm
        // ─────────────────────────────────────────────────────────────────────
        private async Task HandleMoveElements(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The lambda returns serialized JSON on every path, including validation errors, so
            // this method never builds a response itself.
            var resultJson = await RunOnRevitThread(request, (app, doc, payload) =>
            {
                if (doc == null) return JsonConvert.SerializeObject(new { status = "error", message = "No hay documento activo." });

                // Both id sources are merged without removing duplicates, so an id given in both
                // elementIds and elementId is moved twice.
                var ids = new List<long>();
                var arr = payload["elementIds"] as JArray;
                // A non-numeric entry throws during this conversion, before any transaction is
                // opened.
                if (arr != null) ids.AddRange(arr.Select(t => t.Value<long>()));
                if (payload["elementId"] != null) ids.Add(payload["elementId"].Value<long>());

                // If no IDs given, use current selection
                if (ids.Count == 0)
                {
                    // The selection is only consulted when the payload named no ids at all; the
                    // null-conditionals cover the case where no UI document is active.
                    var sel = app.ActiveUIDocument?.Selection?.GetElementIds();
                    if (sel != null) ids.AddRange(sel.Select(x => x.Value));
                }

                if (ids.Count == 0)
                    return JsonConvert.SerializeObject(new { status = "error", message = "No se especificaron elementos ni hay selección activa." });

                // Convert mm → feet
                double dx = (payload["dx"] ?? 0.0).Value<double>() / 304.8;
                double dy = (payload["dy"] ?? 0.0).Value<double>() / 304.8;
                double dz = (payload["dz"] ?? 0.0).Value<double>() / 304.8;
                // The same offset vector is applied to every element, so the whole set shifts
                // together.
                var offset = new XYZ(dx, dy, dz);

                int moved = 0;
                var errors = new List<string>();
                // A single transaction wraps all moves; because exceptions are caught per id, one
                // failing element does not roll back the others.
                using (var tx = new Transaction(doc, "MCP - Mover Elementos"))
                {
                    tx.Start();
                    foreach (var id in ids)
                    {
                        try
                        {
                            var el = doc.GetElement(new ElementId(id));
                            if (el == null) { errors.Add($"ID {id} no encontrado"); continue; }
                            ElementTransformUtils.MoveElement(doc, el.Id, offset);
                            moved++;
                        }
                        catch (Exception ex) { errors.Add($"ID {id}: {ex.Message}"); }
                    }
                    // Commit happens even when nothing moved; callers must check moved and errors
                    // rather than status alone.
                    tx.Commit();
                }

                // The message re-reads the raw millimetre values from the payload, not the
                // converted feet.
                return JsonConvert.SerializeObject(new { status = "success", moved, errors, message = $"{moved} elemento(s) movido(s) — dx:{(payload["dx"] ?? 0.0).Value<double>()}mm dy:{(payload["dy"] ?? 0.0).Value<double>()}mm dz:{(payload["dz"] ?? 0.0).Value<double>()}mm" });
            });

            await WriteResponseRaw(response, resultJson);
        }

        // ─────────────────────────────────────────────────────────────────────
        // Delete Elements
        // POST /elements/delete
        // { elementIds: [123, 456] }
        // ─────────────────────────────────────────────────────────────────────
        private async Task HandleDeleteElements(HttpListenerRequest request, HttpListenerResponse response)
        {
            var resultJson = await RunOnRevitThread(request, (app, doc, payload) =>
            {
                if (doc == null) return JsonConvert.SerializeObject(new { status = "error", message = "No hay documento activo." });

                // Same id gathering as the move handler; a duplicated id is reported as "no
                // encontrado" on its second pass because the first pass already deleted it.
                var ids = new List<long>();
                var arr = payload["elementIds"] as JArray;
                if (arr != null) ids.AddRange(arr.Select(t => t.Value<long>()));
                if (payload["elementId"] != null) ids.Add(payload["elementId"].Value<long>());

                if (ids.Count == 0)
                {
                    var sel = app.ActiveUIDocument?.Selection?.GetElementIds();
                    if (sel != null) ids.AddRange(sel.Select(x => x.Value));
                }
                if (ids.Count == 0)
                    return JsonConvert.SerializeObject(new { status = "error", message = "No se especificaron elementos ni hay selección activa." });

                int deleted = 0;
                var errors = new List<string>();
                // All deletions share one transaction and are committed together after the loop.
                using (var tx = new Transaction(doc, "MCP - Eliminar Elementos"))
                {
                    tx.Start();
                    foreach (var id in ids)
                    {
                        try
                        {
                            var elemId = new ElementId(id);
                            // The existence check lets missing ids be reported in errors instead
                            // of surfacing as a Revit exception from Delete.
                            var el = doc.GetElement(elemId);
                            if (el == null) { errors.Add($"ID {id} no encontrado"); continue; }
                            // Revit also removes elements that depend on this one; deleted counts
                            // only the requested ids, and the returned collection of removed ids
                            // is ignored.
                            doc.Delete(elemId);
                            deleted++;
                        }
                        catch (Exception ex) { errors.Add($"ID {id}: {ex.Message}"); }
                    }
                    tx.Commit();
                }

                return JsonConvert.SerializeObject(new { status = "success", deleted, errors, message = $"{deleted} elemento(s) eliminado(s)." });
            });

            await WriteResponseRaw(response, resultJson);
        }

        // ─────────────────────────────────────────────────────────────────────
        // Rotate Elements
        // POST /elements/rotate
        // { elementIds: [123, 456], angleDeg: 90, pivotX: 0, pivotY: 0, pivotZ: 0 }
        // pivot is optional (in mm): defaults to 0,0,0
        // angleDeg is positive = counter-clockwise (plan view, from above)
        // ─────────────────────────────────────────────────────────────────────
        private async Task HandleRotateElements(HttpListenerRequest request, HttpListenerResponse response)
        {
            var resultJson = await RunOnRevitThread(request, (app, doc, payload) =>
            {
                if (doc == null) return JsonConvert.SerializeObject(new { status = "error", message = "No hay documento activo." });

                // Same id gathering and selection fallback as move and delete.
                var ids = new List<long>();
                var arr = payload["elementIds"] as JArray;
                if (arr != null) ids.AddRange(arr.Select(t => t.Value<long>()));
                if (payload["elementId"] != null) ids.Add(payload["elementId"].Value<long>());

                if (ids.Count == 0)
                {
                    var sel = app.ActiveUIDocument?.Selection?.GetElementIds();
                    if (sel != null) ids.AddRange(sel.Select(x => x.Value));
                }
                if (ids.Count == 0)
                    return JsonConvert.SerializeObject(new { status = "error", message = "No se especificaron elementos ni hay selección activa." });

                double angleDeg = (payload["angleDeg"] ?? 0.0).Value<double>();
                // Example: angleDeg = 90 gives 90 × π / 180 ≈ 1.5708 rad; a missing angle is 0,
                // which rotates nothing but still counts each element as rotated.
                double angleRad = angleDeg * Math.PI / 180.0;

                // Pivot: default 0,0,0 in mm → feet
                double pivX = (payload["pivotX"] ?? 0.0).Value<double>() / 304.8;
                double pivY = (payload["pivotY"] ?? 0.0).Value<double>() / 304.8;
                double pivZ = (payload["pivotZ"] ?? 0.0).Value<double>() / 304.8;
                var pivot = new XYZ(pivX, pivY, pivZ);
                // The axis is vertical (+Z) through the pivot, so rotation stays in plan. By the
                // right-hand rule, a positive angle turns counter-clockwise when seen from above.
                var axis = Line.CreateUnbound(pivot, XYZ.BasisZ);

                int rotated = 0;
                var errors = new List<string>();
                using (var tx = new Transaction(doc, "MCP - Rotar Elementos"))
                {
                    tx.Start();
                    foreach (var id in ids)
                    {
                        try
                        {
                            var el = doc.GetElement(new ElementId(id));
                            if (el == null) { errors.Add($"ID {id} no encontrado"); continue; }
                            // Every element turns about the same shared axis, not about its own
                            // centre, so a multi-element set rotates as a group.
                            ElementTransformUtils.RotateElement(doc, el.Id, axis, angleRad);
                            rotated++;
                        }
                        catch (Exception ex) { errors.Add($"ID {id}: {ex.Message}"); }
                    }
                    tx.Commit();
                }

                return JsonConvert.SerializeObject(new { status = "success", rotated, errors, message = $"{rotated} elemento(s) rotado(s) {angleDeg}°." });
            });

            await WriteResponseRaw(response, resultJson);
        }

        // ─────────────────────────────────────────────────────────────────────
        // Set Parameter
        // POST /elements/set_parameter
        // { elementId: 1234, parameterName: "Comentarios", value: "Hola Mundo" }
        // ─────────────────────────────────────────────────────────────────────
        private async Task HandleSetParameter(HttpListenerRequest request, HttpListenerResponse response)
        {
            var resultJson = await RunOnRevitThread(request, (app, doc, payload) =>
            {
                if (doc == null) return JsonConvert.SerializeObject(new { status = "error", message = "No hay documento activo." });

                // A missing elementId becomes 0, which the next check rejects.
                long elementId = (payload["elementId"] ?? 0L).Value<long>();
                string paramName = payload["parameterName"]?.Value<string>();
                // The value is read as a string whatever JSON type was sent and is converted below
                // according to the parameter's storage type.
                string paramValue = payload["value"]?.Value<string>();

                if (elementId == 0 || string.IsNullOrWhiteSpace(paramName))
                    return JsonConvert.SerializeObject(new { status = "error", message = "Se requieren 'elementId' y 'parameterName'." });

                var el = doc.GetElement(new ElementId(elementId));
                if (el == null) return JsonConvert.SerializeObject(new { status = "error", message = $"Elemento {elementId} no encontrado." });

                // LookupParameter matches by display name and returns a single parameter, so the
                // name must match what the element shows.
                var param = el.LookupParameter(paramName);
                if (param == null) return JsonConvert.SerializeObject(new { status = "error", message = $"Parámetro '{paramName}' no encontrado en el elemento." });
                // These checks return before a transaction is opened, so no empty transaction is
                // created for invalid requests.
                if (param.IsReadOnly) return JsonConvert.SerializeObject(new { status = "error", message = $"Parámetro '{paramName}' es de solo lectura." });

                bool success = false;
                using (var tx = new Transaction(doc, "MCP - Modificar Parámetro"))
                {
                    tx.Start();
                    // ElementId and None storage types match no case, leave success false and end
                    // in the rollback path.
                    switch (param.StorageType)
                    {
                        case StorageType.String:
                            success = param.Set(paramValue ?? "");
                            break;
                        case StorageType.Integer:
                            // A value such as "1.5" fails int.TryParse, and Set is never called
                            // because && short-circuits.
                            success = int.TryParse(paramValue, out int iVal) && param.Set(iVal);
                            break;
                        case StorageType.Double:
                            // The invariant culture makes '.' the decimal separator regardless of
                            // system locale. The number is passed to Set as is, in Revit's
                            // internal units (feet for lengths), with no mm conversion.
                            success = double.TryParse(paramValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double dVal) && param.Set(dVal);
                            break;
                    }
                    // Commit only when Set reported success; otherwise the rollback discards any
                    // partial change before the error is returned.
                    if (success) tx.Commit();
                    else { tx.RollBack(); return JsonConvert.SerializeObject(new { status = "error", message = "No se pudo asignar el valor al parámetro." }); }
                }

                // The message echoes the value as sent, so a null value prints as empty quotes
                // even though an empty string was stored for text parameters.
                return JsonConvert.SerializeObject(new { status = "success", message = $"Parámetro '{paramName}' actualizado a '{paramValue}'.", elementId });
            });

            await WriteResponseRaw(response, resultJson);
        }

        // ─────────────────────────────────────────────────────────────────────
        // Image to BIM
        // POST /image-to-bim
        // ─────────────────────────────────────────────────────────────────────
        private async Task HandleImageToBim(HttpListenerRequest request, HttpListenerResponse response)
        {
            var resultJson = await RunOnRevitThread(request, (app, doc, payload) =>
            {
                // All work is delegated to ExecuteImageToBimSync, whose returned string becomes
                // the response body.
                return ExecuteImageToBimSync(app, doc, payload);
            });

            // The result is written raw, like the other handlers, so its JSON shape is whatever
            // ExecuteImageToBimSync produced.
            await WriteResponseRaw(response, resultJson);
        }
    }
}
