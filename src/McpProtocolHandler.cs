/*
 * Turns a raw JSON-RPC 2.0 message into a reply string for a Model Context Protocol client of the
 * Revit add-in. HandleJsonRpcRequestAsync parses the text, splits a batch array into single
 * requests and hands each one to ProcessSingleRpcRequest, which switches on the method name. Only
 * tools/call leaves this class, by awaiting the caller-supplied toolExecutor with the tool name
 * and arguments. Replies are built as JObjects by CreateSuccessObject and CreateErrorObject and
 * are serialized with indentation only at the end. GetToolsDefinition supplies the tool catalogue
 * returned by tools/list. Nothing here keeps mutable state, so concurrent calls share nothing but
 * constants.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace RevitMcpAddin
{
    public static class McpProtocolHandler
    {
        /// <summary>
        /// Sent back unchanged as protocolVersion in the initialize result, whatever the client
        /// asked for, since the params of initialize are never read.
        /// </summary>
        public const string PROTOCOL_VERSION = "2024-11-05";
        /// <summary>
        /// SERVER_NAME and SERVER_VERSION are used only in the serverInfo part of the initialize
        /// result.
        /// </summary>
        public const string SERVER_NAME = "MCP - Northwind Revit Bridge";
        public const string SERVER_VERSION = "1.0.0";

        /// <summary>
        /// Takes one message text and returns the reply text, or an empty string when nothing in it
        /// needs a reply. toolExecutor is awaited once per tools/call request and must return the
        /// tool's output as text; its exceptions are caught inside ProcessSingleRpcRequest, so they
        /// never reach the catches here.
        /// </summary>
        public static async Task<string> HandleJsonRpcRequestAsync(string requestJson, Func<string, JObject, Task<string>> toolExecutor)
        {
            // Blank or whitespace-only input is turned away before parsing with the JSON-RPC parse
            // error code, and with a null id because no request could be read.
            if (string.IsNullOrWhiteSpace(requestJson))
                return CreateJsonRpcError(null, -32700, "Parse error: Empty request payload");

            try
            {
                // JToken.Parse accepts any JSON value, so a bare number or string gets through
                // here and is turned away in the final else branch.
                JToken token = JToken.Parse(requestJson);

                // Batch items run one after another, each awaited before the next, so tool calls
                // in one batch never overlap and replies keep the batch order. Items that are not
                // objects are skipped with no error entry, and notifications add nothing. For
                // example, a batch of one tools/call with an id and one notifications/initialized
                // without an id yields an array holding one reply.
                if (token is JArray batch)
                {
                    var responses = new List<JObject>();
                    foreach (var item in batch)
                    {
                        if (item is JObject obj)
                        {
                            var resp = await ProcessSingleRpcRequest(obj, toolExecutor);
                            if (resp != null) responses.Add(resp);
                        }
                    }
                    // An empty batch, or one made only of notifications and non-objects, produces
                    // an empty string rather than an empty JSON array.
                    return responses.Count > 0 ? JsonConvert.SerializeObject(responses, Formatting.Indented) : "";
                }
                else if (token is JObject obj)
                {
                    // A null from ProcessSingleRpcRequest marks a notification, so nothing is
                    // serialized for it.
                    var resp = await ProcessSingleRpcRequest(obj, toolExecutor);
                    return resp != null ? JsonConvert.SerializeObject(resp, Formatting.Indented) : "";
                }
                else
                {
                    // A top-level scalar such as 42 is valid JSON but not a request, so it gets
                    // the invalid-request code -32600.
                    return CreateJsonRpcError(null, -32600, "Invalid Request: Expected JSON object or array");
                }
            }
            catch (JsonReaderException jex)
            {
                // JsonReaderException is caught ahead of the general handler so that malformed
                // text maps to -32700 rather than -32603; C# requires the more specific catch to
                // come first.
                return CreateJsonRpcError(null, -32700, "Parse error: " + jex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception that escapes parsing or request handling becomes an internal
                // error with a null id, even when the failing request had an id. For a batch, any
                // replies already built are dropped and only this single error is returned.
                return CreateJsonRpcError(null, -32603, "Internal error: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles one request object and returns its reply, or null when no reply is to be sent.
        /// Unknown methods and the initialized notification reply only when an id is present, while
        /// every other known method replies even without one.
        /// </summary>
        private static async Task<JObject> ProcessSingleRpcRequest(JObject request, Func<string, JObject, Task<string>> toolExecutor)
        {
            // A missing id gives C# null, which marks a notification. An explicit "id": null comes
            // back as a JSON null token, not C# null, so it still counts as carrying an id.
            JToken id = request["id"];
            // ToString on a non-string token gives its text, so a numeric method such as 5 becomes
            // "5" and falls through to the default branch.
            string method = request["method"]?.ToString();
            // params that are absent or not an object, such as an array, become an empty object,
            // so later lookups on paramsObj never hit null.
            JObject paramsObj = request["params"] as JObject ?? new JObject();

            // An empty method string is treated the same as a missing one.
            if (string.IsNullOrEmpty(method))
                return CreateErrorObject(id, -32600, "Invalid Request: Missing 'method'");

            switch (method)
            {
                case "initialize":
                    // Always reports the same capabilities: tools with listChanged false, and
                    // empty resources and prompts objects that match the empty lists returned by
                    // resources/list and prompts/list below.
                    return CreateSuccessObject(id, new
                    {
                        protocolVersion = PROTOCOL_VERSION,
                        capabilities = new
                        {
                            tools = new { listChanged = false },
                            resources = new { },
                            prompts = new { }
                        },
                        serverInfo = new { name = SERVER_NAME, version = SERVER_VERSION }
                    });

                case "notifications/initialized":
                case "initialized":
                    // Both spellings of the initialized notification are accepted. Without an id
                    // nothing is returned; with an id the sender gets a status ok result.
                    return id != null ? CreateSuccessObject(id, new { status = "ok" }) : null;

                case "ping":
                    // ping answers with an empty result object, serialized as {}.
                    return CreateSuccessObject(id, new { });

                case "tools/list":
                    // The tool list is rebuilt from GetToolsDefinition on every tools/list call.
                    return CreateSuccessObject(id, new { tools = GetToolsDefinition() });

                case "tools/call":
                    // Arguments that are missing or not an object reach the executor as an empty
                    // object.
                    string toolName = paramsObj["name"]?.ToString();
                    JObject toolArgs = paramsObj["arguments"] as JObject ?? new JObject();

                    // A missing or empty tool name is a protocol error (-32602), unlike failures
                    // inside a tool, which are reported in a normal result below.
                    if (string.IsNullOrEmpty(toolName))
                        return CreateErrorObject(id, -32602, "Invalid params: 'name' is required for tools/call");

                    try
                    {
                        // The executor's string goes to the client unchanged as the text content
                        // item; it is inspected only to set isError.
                        string executionResult = await toolExecutor(toolName, toolArgs);
                        
                        bool isError = false;

                        // isError becomes true only when the output parses as a JSON object whose
                        // status is the string error. For example,
                        // {"status":"error","message":"x"} sets it, {"status":"ok"} does not, and
                        // plain text or a JSON array fails the parse or the object cast and leaves
                        // it false.
                        try
                        {
                            var parsed = JToken.Parse(executionResult) as JObject;
                            if (parsed != null)
                            {
                                string statusVal = parsed["status"]?.ToString();
                                if (statusVal == "error")
                                {
                                    isError = true;
                                }
                            }
                        }
                        catch { }

                        // The tool result has a single text content item plus the isError flag.
                        return CreateSuccessObject(id, new
                        {
                            content = new[] { new { type = "text", text = executionResult } },
                            isError = isError
                        });
                    }
                    catch (Exception ex)
                    {
                        // An exception from the executor is still sent as a successful JSON-RPC
                        // response, with isError true and the exception message in the text, so
                        // the client sees a failed tool run rather than a protocol error.
                        return CreateSuccessObject(id, new
                        {
                            content = new[] { new { type = "text", text = $"Error ejecutando {toolName}: {ex.Message}" } },
                            isError = true
                        });
                    }

                case "resources/list":
                    // Resources and prompts are advertised in initialize but always listed as
                    // empty arrays.
                    return CreateSuccessObject(id, new { resources = new object[] { } });

                case "prompts/list":
                    return CreateSuccessObject(id, new { prompts = new object[] { } });

                default:
                    // Unknown methods sent as notifications are dropped without a reply; with an
                    // id they get method not found (-32601).
                    return id != null ? CreateErrorObject(id, -32601, "Method not found: " + method) : null;
            }
        }

        /// <summary>
        /// Wraps a result in a JSON-RPC 2.0 success envelope. JToken.FromObject serializes the
        /// anonymous objects with their property names exactly as written, which is why the member
        /// names in this file carry the case the client expects.
        /// </summary>
        private static JObject CreateSuccessObject(JToken id, object result)
        {
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["result"] = JToken.FromObject(result)
            };
        }

        /// <summary>
        /// Builds the error envelope used both by per-request errors and by whole-message errors
        /// through CreateJsonRpcError. The error object carries only code and message, never a data
        /// field.
        /// </summary>
        private static JObject CreateErrorObject(JToken id, int code, string message)
        {
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JObject
                {
                    ["code"] = code,
                    ["message"] = message
                }
            };
        }

        /// <summary>
        /// Used only where no request was read or processing failed outright, so its output is
        /// never merged into a batch array.
        /// </summary>
        private static string CreateJsonRpcError(JToken id, int code, string message)
        {
            return JsonConvert.SerializeObject(CreateErrorObject(id, code, message), Formatting.Indented);
        }

        /// <summary>
        /// Builds the catalogue sent in tools/list. Each entry's name is the exact string a client
        /// sends back in tools/call, and that string is passed as-is to toolExecutor. inputSchema
        /// is a JSON Schema object for the client only: tools/call forwards arguments without
        /// checking them against it.
        /// </summary>
        public static List<object> GetToolsDefinition()
        {
            // A new list is built on each call, so a caller that changes it does not affect later
            // calls.
            var tools = new List<object>();

            // The members of the anonymous properties object become the schema's property names;
            // here the single member yields a property called name, which required then lists.
            tools.Add(new
            {
                name = "create_revit_template",
                description = "Crea una plantilla de vista (View Template) en Revit basado en la vista activa actual.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        name = new { type = "string", description = "El nombre que se le asignará a la nueva plantilla de vista." }
                    },
                    required = new[] { "name" }
                }
            });

            // Each item of mappings is an object that needs both materialName and description, so
            // a schema check on the client side would reject an item that lacks either one.
            tools.Add(new
            {
                name = "update_revit_material_descriptions",
                description = "Actualiza los parámetros 'Descripción' de los materiales en Revit.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        mappings = new
                        {
                            type = "array",
                            items = new
                            {
                                type = "object",
                                properties = new { materialName = new { type = "string", description = "Nombre del material en Revit" }, description = new { type = "string", description = "Nueva descripción a asignar" } },
                                required = new[] { "materialName", "description" }
                            },
                            description = "Arreglo de pares de materialName y su nueva descripción."
                        }
                    },
                    required = new[] { "mappings" }
                }
            });

            // Same mappings shape as the description update, but cost is typed number, so a value
            // like 125.5 matches the schema while the string "125.5" does not.
            tools.Add(new
            {
                name = "update_revit_material_costs",
                description = "Actualiza los costos unitarios (parámetro Costo) de los materiales en Revit.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        mappings = new
                        {
                            type = "array",
                            items = new
                            {
                                type = "object",
                                properties = new { materialName = new { type = "string", description = "Nombre del material en Revit" }, cost = new { type = "number", description = "Costo unitario" } },
                                required = new[] { "materialName", "cost" }
                            }
                        }
                    },
                    required = new[] { "mappings" }
                }
            });

            // Each rename item maps oldName to newName, and both are required in every item.
            tools.Add(new
            {
                name = "rename_revit_materials",
                description = "Renombra materiales en el modelo activo de Revit.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        mappings = new
                        {
                            type = "array",
                            items = new
                            {
                                type = "object",
                                properties = new { oldName = new { type = "string", description = "Nombre actual del material" }, newName = new { type = "string", description = "Nuevo nombre para el material" } },
                                required = new[] { "oldName", "newName" }
                            }
                        }
                    },
                    required = new[] { "mappings" }
                }
            });

            // Tools without inputs declare an empty properties object and an empty required array.
            // new string[] { } is written out because an implicitly typed new[] { } cannot infer a
            // type from zero elements.
            tools.Add(new
            {
                name = "quantify_materials",
                description = "Cuantifica el área en metros cuadrados de los materiales que componen los muros y suelos en el documento de Revit activo.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            tools.Add(new
            {
                name = "split_walls",
                description = "Divide los muros compuestos del modelo en muros individuales (uno por cada capa de material) y crea una tabla de planificación IFC.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            // scheduleName is optional because required is empty, so a call with no arguments is
            // valid by the schema.
            tools.Add(new
            {
                name = "create_material_takeoff",
                description = "Crea una tabla de planificación de cómputo de materiales (Material Takeoff Schedule) en Revit.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        scheduleName = new { type = "string", description = "Nombre de la tabla de cómputo" }
                    },
                    required = new string[] { }
                }
            });

            tools.Add(new
            {
                name = "create_masterformat_takeoff",
                description = "Crea una tabla de planificación de cómputo de materiales agrupada por MasterFormat.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            // Each sheet item needs both number and name.
            tools.Add(new
            {
                name = "create_revit_sheets",
                description = "Crea o actualiza planos (ViewSheets) en Revit a partir de una lista JSON.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        sheets = new
                        {
                            type = "array",
                            items = new
                            {
                                type = "object",
                                properties = new { number = new { type = "string", description = "Número de plano (ej. CPS-AA-101)" }, name = new { type = "string", description = "Nombre del plano" } },
                                required = new[] { "number", "name" }
                            }
                        }
                    },
                    required = new[] { "sheets" }
                }
            });

            tools.Add(new
            {
                name = "get_revit_sheets",
                description = "Obtiene la lista de todos los planos (ViewSheets) en el documento activo de Revit.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            // Only oldNumber is required per item, so an item may carry newNumber, newName, both
            // or neither. These three properties have no descriptions.
            tools.Add(new
            {
                name = "rename_revit_sheets",
                description = "Renombra planos en Revit a partir de un mapeo de números o nombres antiguos y nuevos.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        mappings = new
                        {
                            type = "array",
                            items = new
                            {
                                type = "object",
                                properties = new { oldNumber = new { type = "string" }, newNumber = new { type = "string" }, newName = new { type = "string" } },
                                required = new[] { "oldNumber" }
                            }
                        }
                    },
                    required = new[] { "mappings" }
                }
            });

            // Items are keyed by sheetNumber, and description is required in every item.
            tools.Add(new
            {
                name = "update_sheet_descs",
                description = "Actualiza las descripciones y parámetros de los planos en Revit.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        mappings = new
                        {
                            type = "array",
                            items = new
                            {
                                type = "object",
                                properties = new { sheetNumber = new { type = "string" }, description = new { type = "string" } },
                                required = new[] { "sheetNumber", "description" }
                            }
                        }
                    },
                    required = new[] { "mappings" }
                }
            });

            tools.Add(new
            {
                name = "get_sheet_contents",
                description = "Obtiene las vistas y contenidos colocados dentro de cada plano en Revit.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            tools.Add(new
            {
                name = "get_revit_rooms",
                description = "Obtiene todas las habitaciones (Rooms) del modelo con sus áreas, perímetros y niveles.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            tools.Add(new
            {
                name = "get_revit_furniture",
                description = "Obtiene la lista de elementos de mobiliario y casework del modelo de Revit activo.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            // Items here are keyed by a numeric element id of type integer rather than by a name,
            // unlike the material mappings.
            tools.Add(new
            {
                name = "update_revit_furniture_descriptions",
                description = "Actualiza los parámetros 'Descripción' de los elementos de mobiliario y casework en Revit.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        mappings = new
                        {
                            type = "array",
                            items = new
                            {
                                type = "object",
                                properties = new { id = new { type = "integer", description = "ElementId en Revit" }, description = new { type = "string", description = "Descripción oficial" } },
                                required = new[] { "id", "description" }
                            }
                        }
                    },
                    required = new[] { "mappings" }
                }
            });

            tools.Add(new
            {
                name = "color_disciplines_in_view",
                description = "Colorea los elementos en la vista 3D activa agrupándolos por disciplina (Arquitectura en Azul, Estructura en Rojo, Instalaciones en Verde).",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            tools.Add(new
            {
                name = "organize_revit_cads",
                description = "Crea un subproyecto (Workset) llamado '00 CAD' en el modelo activo de Revit y asigna todas las instancias de archivos CAD importados o vinculados en él.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            tools.Add(new
            {
                name = "load_level_cads",
                description = "Carga y vincula los archivos DWG / CAD de cada nivel en sus vistas y niveles correspondientes.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            tools.Add(new
            {
                name = "separate_revit_pipe_fittings",
                description = "Organiza y separa por diámetros las uniones de tubería (reductores y coples) en la tabla de planificación de Revit.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            // Both inputs are optional: forceRegenerate is a boolean and prefix is a string.
            tools.Add(new
            {
                name = "create_slab_isometrics",
                description = "Genera automáticamente vistas 3D isométricas recortadas con Section Box por cada losa en el modelo activo de Revit.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        forceRegenerate = new { type = "boolean", description = "Forzar regeneración de vistas existentes" },
                        prefix = new { type = "string", description = "Prefijo para los nombres de vista (ej. '3D - Losa ')" }
                    },
                    required = new string[] { }
                }
            });

            tools.Add(new
            {
                name = "create_beam_sections",
                description = "Genera automáticamente vistas de corte transversal y longitudinal para cada viga/trabe estructural.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            // startNumber is typed integer, so a value such as 101 matches the schema while 101.5
            // does not.
            tools.Add(new
            {
                name = "create_beam_sheets",
                description = "Genera vistas 3D isométricas con Section Box (+-15cm) y Planos (Sheets) para cada eje de trabes, montando la sección a la izquierda y el isométrico a la derecha.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        sheetPrefix = new { type = "string", description = "Prefijo del número de plano (ej. 'CPS-ES-')" },
                        startNumber = new { type = "integer", description = "Número inicial correlativo" }
                    },
                    required = new string[] { }
                }
            });

            tools.Add(new
            {
                name = "assign_concrete_material",
                description = "Asigna el material oficial 'concreto en estructuras f'c 250' a todas las vigas y columnas del proyecto, heredando el activo de apariencia de las vigas y unificando la geometría.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            // levelName is required, and the schema gives no list of allowed values, so any string
            // passes it.
            tools.Add(new
            {
                name = "export_level_geometry",
                description = "Exporta la geometría 3D completa (losas, columnas, vigas, ejes) del nivel especificado a formato JSON.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        levelName = new { type = "string", description = "Nombre del nivel (ej. 'Sotano 3', '00. Planta Baja')" }
                    },
                    required = new[] { "levelName" }
                }
            });

            tools.Add(new
            {
                name = "modify_garage",
                description = "Modifica la geometría y elementos en el área del Garaje según los requerimientos arquitectónicos.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            tools.Add(new
            {
                name = "get_elbevex_nomenclature",
                description = "Devuelve las reglas oficiales de nomenclatura de ELBEVEX para proyectos, planos y elementos constructivos.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            // Only viewName is required. lines, texts and filledRegions are typed array with no
            // items schema, so the shape of their elements (start and end points, text positions,
            // polygon points) is given only in the description text and is not enforced by the
            // schema.
            tools.Add(new
            {
                name = "create_2d_detail",
                description = "Crea una vista 2D (Vista de Leyenda o Vista de Diseño) para cualquier detalle o dibujo bidimensional, con soporte para importar CAD (DXF/DWG) o trazar líneas y notas de texto anotativas a escala nativas de Revit.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        viewName = new { type = "string", description = "Nombre de la vista en el navegador de proyectos (ej. 'DETALLE - TAPA METÁLICA')" },
                        viewType = new { type = "string", description = "'Legend' para Vista de Leyenda (multilámina) o 'Drafting' para Vista de Diseño" },
                        scale = new { type = "integer", description = "Denominador de la escala de vista (ej. 10 para 1:10, 20 para 1:20)" },
                        dxfPath = new { type = "string", description = "Ruta absoluta opcional de archivo DXF o DWG para importar a la vista" },
                        unit = new { type = "string", description = "Unidades de las coordenadas ('mm' o 'm', por defecto 'mm')" },
                        lines = new { type = "array", description = "Arreglo opcional de líneas con 'start' [x,y] y 'end' [x,y]" },
                        texts = new { type = "array", description = "Arreglo opcional de textos con 'text', 'position' [x,y], y directrices opcionales ('target', 'knee')" },
                        filledRegions = new { type = "array", description = "Arreglo opcional de regiones rellenadas con 'pattern'/'typeName', 'points' o 'boundaries' de polígonos cerrados" }
                    },
                    required = new[] { "viewName" }
                }
            });

            // Both familyName and outputDir are optional by the schema.
            tools.Add(new
            {
                name = "create_detail_item_family",
                description = "Crea una familia oficial de Componente de Detalle 2D (.rfa) paramétrica con tipos, cotas (Ancho, Alto, Espesores), y clave MasterFormat/Keynote integrada, y la carga en el proyecto activo.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        familyName = new { type = "string", description = "Nombre de la familia (ej. 'CON_DET_REGISTRO_REJILLA_IRVING')" },
                        outputDir = new { type = "string", description = "Directorio donde se guardará el archivo .rfa" }
                    },
                    required = new string[] { }
                }
            });

            // imagePath is the only required input. x, y and widthMm are numbers, so fractional
            // millimetre values are allowed.
            tools.Add(new
            {
                name = "import_image",
                description = "Importa una imagen rasterizada (PNG, JPG, BMP, TIFF) a cualquier vista de Revit. Admite posicionar y escalar la imagen. Si no se especifica vista, usa la vista activa.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        imagePath = new { type = "string", description = "Ruta absoluta al archivo de imagen (PNG, JPG, BMP, TIFF)" },
                        viewName = new { type = "string", description = "Nombre de la vista destino en el navegador de proyectos. Si se omite, usa la vista activa." },
                        x = new { type = "number", description = "Coordenada X de inserción en mm (por defecto 0)" },
                        y = new { type = "number", description = "Coordenada Y de inserción en mm (por defecto 0)" },
                        widthMm = new { type = "number", description = "Ancho deseado de la imagen en mm. Si se omite, se usa el tamaño original de la imagen." }
                    },
                    required = new[] { "imagePath" }
                }
            });

            tools.Add(new
            {
                name = "organize_worksets",
                description = "Separa automáticamente CADs, vínculos RVT (EST, MEP, INT, CIV), muros cortina (11 Cancelería) y soportes de plafón (12 Soportes Plafón) en subproyectos optimizados.",
                inputSchema = new { type = "object", properties = new { }, required = new string[] { } }
            });

            // items is required but, like the arrays of create_2d_detail, has no items schema; the
            // fields expected in each element are listed only in its description.
            tools.Add(new
            {
                name = "import_curtain_wall_subcontract",
                description = "Inserta en Revit tramos ligeros de muro cortina (DirectShapeType + DirectShape) en el subproyecto '11 Cancelería' con costo de subcontrato y tabla de planificación.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        projectCode = new { type = "string", description = "Código de proyecto (ej. TAS)" },
                        subcontractor = new { type = "string", description = "Nombre del subcontratista" },
                        replaceExisting = new { type = "boolean", description = "Reemplazar marcas MCO previas" },
                        items = new { type = "array", description = "Lista de tramos con mark, systemName, glassName, finishName, levelName, widthMm, heightMm, moduleWidthMm, qty, rateM2Mxn, xM, yM, rotationDeg" }
                    },
                    required = new[] { "items" }
                }
            });

            // The schema requires no input, so whether code, scriptPath or both must be present is
            // left to the tool itself; args may be any JSON object.
            tools.Add(new
            {
                name = "execute_csharp",
                description = "Compila en memoria y ejecuta código C# dinámico contra RevitAPI dentro de Revit sin reinstalar ni reiniciar el complemento.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        code = new { type = "string", description = "Cuerpo de sentencias C# o clase DynamicRevitScript con Run(UIApplication uiapp, UIDocument uidoc, Document doc, JObject args)." },
                        scriptPath = new { type = "string", description = "Ruta opcional a un archivo .cs en disco." },
                        args = new { type = "object", description = "Argumentos JSON opcionales recibidos en args." }
                    },
                    required = new string[] { }
                }
            });

            // The list order here is the order in which clients receive the tools in tools/list.
            return tools;
        }
    }
}
