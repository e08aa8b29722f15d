/*
 * Resolves a display label for a level and serves two HTTP endpoints that run Revit commands on
 * the Revit API thread. Each handler puts a closure on the shared request handler's task queue,
 * raises the external event so Revit runs it, and awaits a TaskCompletionSource that the closure
 * fills with the command's JSON result. The awaited string is written back as the raw response
 * body. The beam-sections handler first reads optional settings from a JSON body and passes them
 * to its command.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMcpAddin.Commands;
using RevitMcpAddin;
using System.Net;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Drawing.Imaging;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using ADBStructure = Autodesk.Revit.DB.Structure;

namespace RevitMcpAddin
{
    /// <summary>
    /// Lightweight HTTP server that exposes the MCP side of the add-in.
    /// </summary>
    public partial class McpHttpServer
    {
        /// <summary>
        /// Precedence is a level name starting with NLA, then the first parameter whose definition
        /// name contains NLA and whose string value is not blank, then a label built from
        /// elevation; a null level gives "General".
        /// </summary>
        internal static string GetLevelDisplayName(Level level)
        {
            if (level == null)
                return "General";

            if (level.Name.StartsWith("NLA", StringComparison.OrdinalIgnoreCase))
                return level.Name;

            // The parameter that wins depends on the order in which the level's parameter set
            // enumerates them.
            foreach (Parameter param in level.Parameters)
            {
                if (param.Definition != null &&
                    param.Definition.Name.IndexOf("NLA", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string val = param.AsString();
                    if (!string.IsNullOrWhiteSpace(val))
                        return val.Trim();
                }
            }

            // Revit stores elevation in feet, so a level at -10 ft becomes -3.048 m and the label
            // reads "NLA -3.05".
            double elevMeters = level.Elevation * 0.3048;
            string sign = elevMeters >= 0 ? "+" : "-";
            double absVal = Math.Abs(elevMeters);
            return $"NLA {sign}{absVal:F2}";
        }

        private async Task HandleCreateSlabIsometrics(HttpListenerRequest request, HttpListenerResponse response)
        {
            var tcs = new TaskCompletionSource<string>();

            // The closure runs later on Revit's thread; catching here still sets the result, so a
            // thrown command error reaches the awaiting request as JSON with success false.
            _requestHandler.TaskQueue.Enqueue(uiApp =>
            {
                try
                {
                    var cmd = new CreateSlabIsometricsCommand();
                    // The command is given an empty JSON object, so it runs with its own defaults.
                    tcs.SetResult(cmd.Execute(uiApp, "{}"));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new
                    {
                        success = false,
                        message = ex.Message
                    }));
                }
            });

            // The work is queued before the event is raised, so the handler finds it when Revit
            // calls back.
            _externalEvent.Raise();
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }

        private async Task HandleCreateBeamSections(HttpListenerRequest request, HttpListenerResponse response)
        {
            // These defaults apply when the body is absent or blank, or when a field is missing or
            // null.
            string prefix = "";
            double offsetMeters = 0.15;
            string levelFilter = null;
            string gridFilter = null;
            bool deleteExisting = true;

            if (request.HasEntityBody)
            {
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    string body = await reader.ReadToEndAsync();
                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        try
                        {
                            // If parsing or a cast fails, the request answers an error and nothing runs.
                            dynamic d = JsonConvert.DeserializeObject(body);
                            if (d != null)
                            {
                                if (d.prefix != null) prefix = (string)d.prefix;
                                if (d.offsetMeters != null) offsetMeters = (double)d.offsetMeters;
                                if (d.levelFilter != null) levelFilter = (string)d.levelFilter;
                                if (d.gridFilter != null) gridFilter = (string)d.gridFilter;
                                if (d.deleteExisting != null) deleteExisting = (bool)d.deleteExisting;
                            }
                        }
                        catch (Exception ex) { response.StatusCode = 400; await WriteResponse(response, new { status = "error", message = ex.Message }); return; }
                    }
                }
            }

            var tcs = new TaskCompletionSource<string>();

            _requestHandler.TaskQueue.Enqueue(uiApp =>
            {
                try
                {
                    var cmd = new CreateBeamSectionsCommand();
                    // The parsed or default values are turned back into JSON because the command
                    // takes its settings as a JSON string.
                    string paramJson = JsonConvert.SerializeObject(new
                    {
                        prefix,
                        offsetMeters,
                        levelFilter,
                        gridFilter,
                        deleteExisting
                    });
                    tcs.SetResult(cmd.Execute(uiApp, paramJson));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new
                    {
                        success = false,
                        message = ex.Message
                    }));
                }
            });

            _externalEvent.Raise();
            // Waiting here holds the HTTP request open until the queued closure has run in Revit.
            var result = await tcs.Task;
            await WriteResponseRaw(response, result);
        }
    }
}
