/*
 * Handles the HTTP routes that create walls, columns and beams, materials and 2D details. Each
 * handler reads the JSON request body and checks that it has the fields it needs, answering 400 if
 * they are missing. It then queues a callback on the shared _requestHandler.TaskQueue, raises
 * _externalEvent and waits on a TaskCompletionSource until that callback sets a JSON string. That
 * string is written back unchanged as the response. The actual model changes happen in the
 * Execute...Sync methods, which the callbacks call with the active document.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using SWF = System.Windows.Forms;
namespace RevitMcpAddin;

public partial class McpHttpServer
{
    /// <summary>
    /// Handler para crear muros
    /// </summary>
    private async Task HandleCreateWalls(HttpListenerRequest request, HttpListenerResponse response)
    {
        // An empty body deserializes to null, so payload?.walls is null and the request is
        // rejected with 400 instead of throwing.
        using var reader = new StreamReader(request.InputStream);
        var bodyStr = await reader.ReadToEndAsync();
        dynamic payload = JsonConvert.DeserializeObject(bodyStr);
        var walls = payload?.walls;

        if (walls == null)
        {
            response.StatusCode = 400;
            await WriteResponse(response, new { error = "Missing 'walls' array parameter." });
            return;
        }

        // The callback runs later, outside this method, so its result comes back through this
        // source rather than as a return value.
        var tcs = new TaskCompletionSource<string>();

        _requestHandler.TaskQueue.Enqueue(app =>
        {
            try
            {
                // With no open project the document is null, and it is passed on as is; any
                // exception from the Execute method becomes an error payload below.
                var document = app.ActiveUIDocument?.Document;
                var result = ExecuteCreateWallsSync(document, walls);
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                // Failures are reported as a JSON body with status "error", so the caller has to
                // check the body; the status code is not set on this path.
                tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
            }
        });

        // The work item is queued before the event is raised, so it is already in the queue when
        // the event is handled.
        _externalEvent.Raise();
        // The HTTP handler stays suspended here until the queued callback calls SetResult.
        string responseJson = await tcs.Task;

        await WriteResponseRaw(response, responseJson);
    }

    private async Task HandleCreateStructure(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var reader = new StreamReader(request.InputStream);
        var bodyStr = await reader.ReadToEndAsync();
        dynamic payload = JsonConvert.DeserializeObject(bodyStr);
        var columns = payload?.columns;
        var beams = payload?.beams;

        // Only one of the two lists is required, so the Execute method may receive a null for the
        // other.
        if (columns == null && beams == null)
        {
            response.StatusCode = 400;
            await WriteResponse(response, new { error = "Missing 'columns' or 'beams' parameter." });
            return;
        }

        var tcs = new TaskCompletionSource<string>();

        _requestHandler.TaskQueue.Enqueue(app =>
        {
            try
            {
                var document = app.ActiveUIDocument?.Document;
                var result = ExecuteCreateStructureSync(document, columns, beams);
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
            }
        });

        _externalEvent.Raise();
        string responseJson = await tcs.Task;

        await WriteResponseRaw(response, responseJson);
    }

    private async Task HandleCreateMaterialsMasterFormat(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var reader = new StreamReader(request.InputStream);
        var bodyStr = await reader.ReadToEndAsync();
        dynamic payload = JsonConvert.DeserializeObject(bodyStr);
        var materials = payload?.materials;

        if (materials == null)
        {
            response.StatusCode = 400;
            await WriteResponse(response, new { error = "Missing 'materials' array parameter." });
            return;
        }

        var tcs = new TaskCompletionSource<string>();

        _requestHandler.TaskQueue.Enqueue(app =>
        {
            try
            {
                var document = app.ActiveUIDocument?.Document;
                var result = ExecuteCreateMaterialsMasterFormatSync(document, materials);
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
            }
        });

        _externalEvent.Raise();
        string responseJson = await tcs.Task;

        await WriteResponseRaw(response, responseJson);
    }

    private async Task HandleCreate2dDetail(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var reader = new StreamReader(request.InputStream);
        var bodyJson = await reader.ReadToEndAsync();
        dynamic payload = JsonConvert.DeserializeObject(bodyJson);
        // Only the body as a whole is checked here; the full payload goes to
        // ExecuteCreate2dDetailSync, which reads its own fields.
        if (payload == null)
        {
            response.StatusCode = 400;
            await WriteResponse(response, new { error = "Cuerpo JSON vacío o inválido." });
            return;
        }

        var tcs = new TaskCompletionSource<string>();

        _requestHandler.TaskQueue.Enqueue(app =>
        {
            try
            {
                var doc = app.ActiveUIDocument?.Document;
                string result = ExecuteCreate2dDetailSync(doc, payload);
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, this error payload has only an error field and no
                // status field.
                tcs.SetResult(JsonConvert.SerializeObject(new { error = ex.Message }));
            }
        });

        _externalEvent.Raise();
        string responseJson = await tcs.Task;
        await WriteResponseRaw(response, responseJson);
    }
}
