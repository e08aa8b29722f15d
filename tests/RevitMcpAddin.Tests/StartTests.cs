/*
 * Checks that the started add-in answers MCP initialize and tools/list, serves get_levels for the
 * fixture's document, and declares ribbon buttons whose classes load as Revit external commands.
 * All three tests share the AddinFixture through the Addin collection.
 */
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitMcpAddin.Tests
{
    // Arranque (issue 2): App.OnStartup sobre el sustituto sirve MCP y REST.
    [Collection("Addin")]
    public class StartTests
    {
        private readonly AddinFixture _f;
        public StartTests(AddinFixture f) { _f = f; }

        [Fact]
        public async Task Mcp_InitializeAndToolsList_Answer()
        {
            var init = await _f.Post("/mcp", new { jsonrpc = "2.0", id = 1, method = "initialize", @params = new { } });
            Assert.Equal("2024-11-05", (string)init["result"]["protocolVersion"]);
            Assert.False(string.IsNullOrEmpty((string)init["result"]["serverInfo"]["name"]));

            var list = await _f.Post("/mcp", new { jsonrpc = "2.0", id = 2, method = "tools/list" });
            var names = ((JArray)list["result"]["tools"]).Select(t => (string)t["name"]).ToList();
            // Requires exactly 33 tools, and the distinct count matching it rules out a duplicate
            // name.
            Assert.Equal(33, names.Count);
            Assert.Equal(33, names.Distinct().Count());
            Assert.Contains("export_level_geometry", names);
        }

        [Fact]
        public async Task GetLevels_ListsSampleLevelsByElevation()
        {
            var res = await _f.Get("/get_levels");
            Assert.Equal("success", (string)res["status"]);
            Assert.Equal(_f.Doc.Title, (string)res["docTitle"]);
            var levels = (JArray)res["levels"];
            var sample = new[] { "00. Planta Baja", "01. Nivel 1", "02. Cubierta" };
            // Where keeps only the sample names, in the order they were returned, so other levels
            // may exist, but the three samples must appear in this order.
            Assert.Equal(sample, levels.Select(l => (string)l["name"]).Where(sample.Contains));
            var elevations = levels.Select(l => (double)l["elevationM"]).ToList();
            // Elevations must already be ascending, and equal elevations still pass because the
            // sorted copy compares equal.
            Assert.Equal(elevations.OrderBy(e => e), elevations);
        }

        [Fact]
        public void Ribbon_ButtonsNameTheCommandClasses()
        {
            var buttons = Ribbon.GetButtons();
            Assert.Equal(new[] { "RevitMcpAddin.Commands.ShowControlPanelCommand", "RevitMcpAddin.Commands.ShowIncidentMonitorCommand" }, buttons.Select(b => b.ClassName));
            foreach (var b in buttons)
                Assert.True(typeof(IExternalCommand).IsAssignableFrom(Assembly.LoadFrom(b.AssemblyName).GetType(b.ClassName, true)));
        }
    }
}
