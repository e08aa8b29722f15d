using Newtonsoft.Json;

namespace RevitMcpAddin
{
    /// <summary>
    /// Respuestas JSON comunes de las herramientas MCP. McpProtocolHandler marca isError cuando status es "error".
    /// </summary>
    public static class ToolResultHelper
    {
        public static string CreateErrorJson(string message, string detail)
        {
            return JsonConvert.SerializeObject(new { status = "error", message = message, detail = detail });
        }
    }
}
