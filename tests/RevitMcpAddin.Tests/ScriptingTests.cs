/*
 * Exercises the execute_csharp tool through both the MCP tool call and the REST route, using the
 * shared AddinFixture to send requests and to read the open document's title for comparison. A
 * script may be a bare statement body or a DynamicRevitScript class with a Run method, given
 * inline or as a file, and it receives an args object. Other cases check origin filtering on the
 * REST route, and that compile, runtime and argument errors come back with status error.
 */
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitMcpAddin.Tests
{
    /// <summary>execute_csharp: Roslyn compiles the script and it runs on the Revit thread against the open document.</summary>
    [Collection("Addin")]
    public class ScriptingTests
    {
        private readonly AddinFixture _f;
        public ScriptingTests(AddinFixture f) { _f = f; }

        [Fact]
        public async Task ToolsCall_StatementBodyReturnsDocumentTitle()
        {
            // A bare statement body is accepted with doc in scope, and its return value comes back
            // as result next to the status and isError fields.
            var r = await _f.CallTool("execute_csharp", new { code = "return doc.Title;" });
            Assert.Equal("success", (string)r["status"]);
            Assert.Equal(_f.Doc.Title, (string)r["result"]);
            Assert.False((bool)r["isError"]);
        }

        [Fact]
        public async Task ToolsCall_ClassFormReceivesArgs()
        {
            // In the class form, the args object reaches Run as the JObject, so with n = 21 the
            // result is 21 * 2 = 42, joined to the title by a bar.
            const string code =
                "public class DynamicRevitScript {\n" +
                "  public object Run(UIApplication uiapp, UIDocument uidoc, Document doc, JObject args)\n" +
                "  { return ((int)args[\"n\"] * 2) + \"|\" + doc.Title; }\n}";
            var r = await _f.CallTool("execute_csharp", new { code, args = new { n = 21 } });
            Assert.Equal("success", (string)r["status"]);
            Assert.Equal("42|" + _f.Doc.Title, (string)r["result"]);
        }

        [Fact]
        public async Task RestRoute_RunsScriptFromScriptPath()
        {
            var path = Path.Combine(Path.GetTempPath(), "h8_script_" + System.Guid.NewGuid().ToString("N") + ".cs");
            // The file body uses List<string> with no using directive of its own and reads
            // args["who"], so with who = guion the expected result is guion@ followed by the
            // title.
            File.WriteAllText(path, "var names = new List<string> { (string)args[\"who\"], doc.Title };\nreturn string.Join(\"@\", names);");
            try
            {
                var r = await _f.Post("/execute_csharp", new { scriptPath = path, args = new { who = "guion" } });
                Assert.Equal("success", (string)r["status"]);
                Assert.Equal("guion@" + _f.Doc.Title, (string)r["result"]);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public async Task RestRoute_RunsOnlyForPagesOfThisMachineOrThePortal()
        {
            var marker = Path.Combine(Path.GetTempPath(), "h16_origin_" + System.Guid.NewGuid().ToString("N"));
            // The script writes a marker file before returning, so the test can tell whether the
            // code actually ran and not only what status came back.
            string body = Newtonsoft.Json.JsonConvert.SerializeObject(new { code = "System.IO.File.WriteAllText(@\"" + marker + "\", \"x\"); return doc.Title;" });
            using var http = new System.Net.Http.HttpClient();
            async Task<System.Net.Http.HttpResponseMessage> PostFrom(string origin)
            {
                var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, _f.BaseUrl + "execute_csharp") { Content = new System.Net.Http.StringContent(body) };
                req.Headers.Add("Origin", origin);
                return await http.SendAsync(req);
            }

            var foreign = await PostFrom("https://pagina-ajena.example");
            Assert.Equal(403, (int)foreign.StatusCode);
            // A refused origin gets a 403, no CORS header and no side effect, so the marker file
            // must not exist.
            Assert.False(foreign.Headers.Contains("Access-Control-Allow-Origin"));
            Assert.False(File.Exists(marker));

            var local = await PostFrom("http://localhost:5173");
            Assert.Equal(200, (int)local.StatusCode);
            // An allowed origin is echoed back exactly in Access-Control-Allow-Origin, not as a
            // wildcard.
            Assert.Equal("http://localhost:5173", string.Join(",", local.Headers.GetValues("Access-Control-Allow-Origin")));
            Assert.True(File.Exists(marker));
            File.Delete(marker);
        }

        [Fact]
        public async Task ToolsCall_SyntaxErrorReportsLineAndColumn()
        {
            var r = await _f.CallTool("execute_csharp", new { code = "int a = 1;\nreturn a +;" });
            Assert.Equal("error", (string)r["status"]);
            Assert.True((bool)r["isError"]);
            var first = (JObject)((JArray)r["errors"])[0];
            Assert.Equal(2, (int)first["line"]);
            Assert.Equal(11, (int)first["column"]);
            Assert.Contains("(2,11)", (string)r["message"]);
        }

        /// <summary>
        /// Each case pairs raw JSON arguments with a substring the message must contain: a thrown
        /// exception, a scriptPath that does not exist, no code at all, and a Run with the wrong
        /// signature.
        /// </summary>
        [Theory]
        [InlineData("{\"code\":\"throw new InvalidOperationException(\\\"falla del guion\\\");\"}", "falla del guion")]
        [InlineData("{\"scriptPath\":\"/no/existe/guion.cs\"}", "No se encontró")]
        [InlineData("{}", "Se requiere")]
        [InlineData("{\"code\":\"public class DynamicRevitScript { public object Run() { return 1; } }\"}", "Run(UIApplication")]
        public async Task ErrorPathsAnswerStatusError(string args, string expected)
        {
            var r = await _f.CallTool("execute_csharp", JObject.Parse(args));
            Assert.Equal("error", (string)r["status"]);
            Assert.Contains(expected, (string)r["message"]);
        }
    }
}
