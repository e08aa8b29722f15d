/*
 * Calls MCP tools through the fixture's CallTool and checks each result both in the returned JSON
 * and in the Revit document, then probes the JSON-RPC handling of POST /mcp, /messages and / as
 * well as the /sse handshake. The tests share one document through the "Addin" collection and tag
 * new sheets, views and text with AddinFixture.Tag() so they can find them again. When a tool
 * needs a different active view, the test switches it on the Revit thread and restores it in
 * finally. Several tests call a tool twice to prove a repeat neither duplicates nor overwrites
 * what the first call made.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitMcpAddin.Tests
{
    // Herramientas MCP (issue 3) cuyo código no recorre ninguna ruta REST, y el protocolo de POST /mcp.
    [Collection("Addin")]
    public class McpToolsTests
    {
        /// <summary>
        /// Shared fixture injected by xUnit.
        /// </summary>
        private readonly AddinFixture f;
        public McpToolsTests(AddinFixture fixture) { f = fixture; }

        /// <summary>
        /// The sheet with this number from the get_revit_sheets list, or null when none; used to
        /// confirm creation, renaming and deletion.
        /// </summary>
        private async Task<JToken> Sheet(string number) => (await f.CallTool("get_revit_sheets", null))["sheets"].FirstOrDefault(s => (string)s["number"] == number);

        [Fact]
        public async Task CreateRevitSheets_ThenGetRevitSheetsListsThem()
        {
            string a = "MCP-" + AddinFixture.Tag(), b = "MCP-" + AddinFixture.Tag();
            var r = await f.CallTool("create_revit_sheets", new { sheets = new[] { new { number = a, name = "Uno" }, new { number = b, name = "Dos" } } });
            // The message reports how many sheets were created.
            Assert.Contains("created 2 sheets", (string)r["message"]);
            Assert.Equal("Uno", (string)(await Sheet(a))["name"]);
            Assert.Equal("Dos", (string)(await Sheet(b))["name"]);
        }

        [Fact]
        public async Task RenameRevitSheetsAndUpdateSheetDescs_ReadMappings()
        {
            string number = "MCP-" + AddinFixture.Tag(), renamed = number + "-R", desc = "Desc " + AddinFixture.Tag();
            await f.CallTool("create_revit_sheets", new { sheets = new[] { new { number, name = "Antes" } } });
            // The mapping changes number and name together, so the sheet is looked up afterwards
            // by the new number.
            Assert.Equal("Renamed 1 sheets", (string)(await f.CallTool("rename_revit_sheets", new { mappings = new[] { new { oldNumber = number, newNumber = renamed, newName = "Después" } } }))["message"]);
            Assert.Equal("Después", (string)(await Sheet(renamed))["name"]);
            Assert.Equal("Updated 1 sheets descriptions", (string)(await f.CallTool("update_sheet_descs", new { mappings = new[] { new { sheetNumber = renamed, description = desc } } }))["message"]);
            var sheet = f.All<ViewSheet>().Single(s => s.SheetNumber == renamed);
            // The description is read back through the parameter named "Descripción".
            Assert.Equal(desc, sheet.LookupParameter("Descripción").AsString());
        }

        [Fact]
        public async Task GetSheetContents_ListsViewsOfEverySheet()
        {
            var r = await f.CallTool("get_sheet_contents", null);
            var sheets = (JArray)r["sheets"];
            // One entry per sheet in the document, including sheets made by other tests.
            Assert.Equal(f.All<ViewSheet>().Length, sheets.Count);
            // The first sheet that holds placed views; its view count in the tool output must
            // match Revit's.
            var placed = f.All<ViewSheet>().First(s => s.GetAllPlacedViews().Count > 0);
            Assert.Equal(placed.GetAllPlacedViews().Count, ((JArray)sheets.Single(s => (string)s["number"] == placed.SheetNumber)["views"]).Count);
        }

        [Fact]
        public async Task GetRevitRooms_ListsRoomsWithLevel()
        {
            var r = await f.CallTool("get_revit_rooms", null);
            // Case-insensitive search for a garage room with a level and a positive area in m².
            Assert.Contains(r["rooms"], x => ((string)x["name"]).ToUpper().Contains("GARAGE") && (string)x["level"] != null && (double)x["areaSqM"] > 0);
        }

        [Fact]
        public async Task GetRevitFurniture_ListsFurnitureWithSizesAndLevel()
        {
            var r = await f.CallTool("get_revit_furniture", null);
            Assert.Equal(f.Doc.Title, (string)r["activeDocTitle"]);
            // The category is compared with the furniture category name from the document
            // settings, so the display language doesn't matter.
            var item = r["furniture"].First(x => (string)x["category"] == f.Doc.Settings.Categories[BuiltInCategory.OST_Furniture].Name);
            Assert.NotEqual("Sin Nivel", (string)item["level"]);
            Assert.True((double)item["height"] > 0);
        }

        [Fact]
        public async Task UpdateRevitMaterialDescriptionsAndCosts_WriteByMaterialName()
        {
            // The lowest-id material whose name doesn't start with "H2b", so repeated runs hit the
            // same one.
            var mat = f.All<Material>().OrderBy(m => m.Id.Value).First(m => !m.Name.StartsWith("H2b"));
            string desc = "Desc " + AddinFixture.Tag();
            // The name is sent upper-cased, so the match must ignore case.
            var r = await f.CallTool("update_revit_material_descriptions", new { mappings = new[] { new { materialName = mat.Name.ToUpper(), description = desc } } });
            Assert.Contains("updated 1 materials", (string)r["message"]);
            Assert.Equal(desc, mat.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsString());
            r = await f.CallTool("update_revit_material_costs", new { mappings = new[] { new { materialName = mat.Name, cost = 77.5 } } });
            Assert.Contains("updated 1 materials", (string)r["message"]);
            Assert.Equal(77.5, mat.get_Parameter(BuiltInParameter.MATERIAL_COST).AsDouble(), 6);
            // Una entrada sin costo no pone el costo a 0.
            await f.CallTool("update_revit_material_costs", new { mappings = new[] { new { materialName = mat.Name } } });
            Assert.Equal(77.5, mat.get_Parameter(BuiltInParameter.MATERIAL_COST).AsDouble(), 6);
        }

        [Fact]
        public async Task CreateMaterialTakeoff_ReadsScheduleName()
        {
            string name = "Cómputo MCP " + AddinFixture.Tag();
            // The tool reads scheduleName and creates a schedule with exactly that name.
            Assert.Equal("success", (string)(await f.CallTool("create_material_takeoff", new { scheduleName = name }))["status"]);
            Assert.Single(f.All<ViewSchedule>(), s => s.Name == name);
        }

        [Fact]
        public async Task QuantifyMaterials_SummarisesAreas()
        {
            var r = await f.CallTool("quantify_materials", null);
            Assert.False((bool)r["isError"]);
            // Expects a bullet line "name: number m²" with two decimals and either separator.
            Assert.Matches(@"• .+: \d+[.,]\d\d m²", (string)r["text"]);
        }

        [Fact]
        public async Task ColorDisciplinesInView_NeedsA3dView()
        {
            // Expects the view active at this point not to be 3D, which yields this message.
            Assert.Equal("La vista activa debe ser una vista 3D.", (string)(await f.CallTool("color_disciplines_in_view", null))["message"]);
            var view3d = f.All<View3D>().First(v => !v.IsTemplate);
            View before = null;
            // The current view is saved and a non-template 3D view made active on the Revit
            // thread.
            await f.RunOnRevitThread(app => { before = app.ActiveUIDocument.ActiveView; app.ActiveUIDocument.ActiveView = view3d; });
            try { Assert.Equal("success", (string)(await f.CallTool("color_disciplines_in_view", null))["status"]); }
            finally { await f.RunOnRevitThread(app => app.ActiveUIDocument.ActiveView = before); }
        }

        [Fact]
        public async Task ElementTools_InfoMoveRotateSetParameterDelete()
        {
            // Las herramientas del panel de control: cada una tiene su propio código en ExecuteTaskTool.
            var item = f.All<FamilyInstance>().OrderBy(e => e.Id.Value).Last(e => e.Category?.BuiltInCategory == BuiltInCategory.OST_Furniture && e.Location is LocationPoint);
            var p = ((LocationPoint)item.Location).Point;
            var info = await f.CallTool("get_element_info", new { elementId = item.Id.Value });
            Assert.Equal("success", (string)info["status"]);
            Assert.Equal(item.Name, (string)info["name"]);
            // dx is in millimetres: 304.8 mm is 1 ft, so X grows by exactly 1.
            Assert.Equal(1, (int)(await f.CallTool("move_elements", new { elementIds = new[] { item.Id.Value }, dx = 304.8 }))["moved"]);
            Assert.Equal(p.X + 1, ((LocationPoint)item.Location).Point.X, 6);
            // The pivot is the original point in mm (feet × 304.8); a half turn about it takes p.X
            // + 1 to p.X − 1.
            Assert.Equal(1, (int)(await f.CallTool("rotate_elements", new { elementId = item.Id.Value, angleDeg = 180, pivotX = p.X * 304.8, pivotY = p.Y * 304.8 }))["rotated"]);
            Assert.Equal(p.X - 1, ((LocationPoint)item.Location).Point.X, 6);
            // A further +1-ft move using the single elementId key; from p.X − 1 it brings the
            // instance back to p.X.
            await f.CallTool("move_elements", new { elementId = item.Id.Value, dx = 304.8 });

            // The first wall by id that has a "Comentarios" parameter.
            var wall = f.All<Wall>().OrderBy(w => w.Id.Value).First(w => w.LookupParameter("Comentarios") != null);
            string text = "MCP " + AddinFixture.Tag();
            Assert.Equal("success", (string)(await f.CallTool("set_parameter", new { elementId = wall.Id.Value, parameterName = "Comentarios", value = text }))["status"]);
            Assert.Equal(text, wall.LookupParameter("Comentarios").AsString());

            string number = "MCP-" + AddinFixture.Tag();
            await f.CallTool("create_revit_sheets", new { sheets = new[] { new { number, name = "Borrar" } } });
            long id = f.All<ViewSheet>().Single(s => s.SheetNumber == number).Id.Value;
            // A sheet created just for this test is deleted by id.
            Assert.Equal(1, (int)(await f.CallTool("delete_elements", new { elementId = id }))["deleted"]);
            Assert.Null(await Sheet(number));
            // Info on the deleted id now answers with status error.
            Assert.Equal("error", (string)(await f.CallTool("get_element_info", new { elementId = id }))["status"]);
        }

        [Fact]
        public async Task CreateSlabIsometrics_OneViewPerFloor()
        {
            // The trailing space separates the prefix from whatever the tool appends.
            string prefix = "MCP Losa " + AddinFixture.Tag() + " ";
            var r = await f.CallTool("create_slab_isometrics", new { prefix });
            // One 3D view is expected per floor instance in the document.
            int floors = new FilteredElementCollector(f.Doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType().Count();
            Assert.EndsWith("Vistas 3D creadas: " + floors, (string)r["text"]);
            Assert.Equal(floors, f.All<View3D>().Count(v => v.Name.StartsWith(prefix)));

            // Otra vez: se conservan las vistas; con forceRegenerate se rehacen. No queda ninguna vista de más.
            long[] Ids() => f.All<View3D>().Where(v => v.Name.StartsWith(prefix)).Select(v => v.Id.Value).ToArray();
            // Ids and the total view count are kept to compare after the next two calls.
            var ids = Ids();
            int total = f.All<View3D>().Length;
            // Without forceRegenerate the existing views are kept and none are created.
            Assert.EndsWith("Vistas 3D creadas: 0", (string)(await f.CallTool("create_slab_isometrics", new { prefix }))["text"]);
            Assert.Equal(ids, Ids());
            Assert.Equal(total, f.All<View3D>().Length);
            Assert.EndsWith("Vistas 3D creadas: " + floors, (string)(await f.CallTool("create_slab_isometrics", new { prefix, forceRegenerate = true }))["text"]);
            Assert.Equal(floors, Ids().Length);
            // forceRegenerate rebuilds every view under new ids, sharing none with the earlier
            // set.
            Assert.Empty(Ids().Intersect(ids));
            // The total is unchanged, so the old views were removed when the new ones were made.
            Assert.Equal(total, f.All<View3D>().Length);
        }

        [Fact]
        public async Task CreateBeamSheets_OneSheetPerBeamLevel()
        {
            string prefix = "MCPB-" + AddinFixture.Tag() + "-";
            var r = await f.CallTool("create_beam_sheets", new { sheetPrefix = prefix, startNumber = 7 });
            // Number of distinct levels that structural framing instances sit on.
            int levels = new FilteredElementCollector(f.Doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType().Select(b => b.LevelId.Value).Distinct().Count();
            Assert.EndsWith("Planos de vigas creados: " + levels, (string)r["text"]);
            // startNumber 7 makes the first sheet number the prefix followed by 7.
            Assert.NotNull(await Sheet(prefix + "7"));
            Assert.Equal(levels, f.All<ViewSheet>().Count(s => s.SheetNumber.StartsWith(prefix)));

            // Otra vez con los mismos números: no se crea ninguno y no queda ningún plano de más.
            int total = f.All<ViewSheet>().Length;
            // The same prefix and start number again: none created and the sheet total unchanged.
            Assert.EndsWith("Planos de vigas creados: 0", (string)(await f.CallTool("create_beam_sheets", new { sheetPrefix = prefix, startNumber = 7 }))["text"]);
            Assert.Equal(total, f.All<ViewSheet>().Length);
        }

        [Fact]
        public async Task OrganizeRevitCads_MovesImportsTo00Cad()
        {
            var r = await f.CallTool("organize_revit_cads", null);
            // The answer text names the "00 CAD" workset.
            Assert.Contains("'00 CAD'", (string)r["text"]);
            var cads = f.All<ImportInstance>();
            Assert.NotEmpty(cads);
            // Every import in the document, not only new ones, must end up in "00 CAD".
            Assert.All(cads, c => Assert.Equal("00 CAD", f.Doc.GetWorksetTable().GetWorkset(c.WorksetId).Name));
        }

        [Fact]
        public async Task LoadLevelCads_ImportsTheLevelDrawingOnce()
        {
            // A unique temp folder per run so the second call sees only this test's file.
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "h2b-cads-" + AddinFixture.Tag());
            System.IO.Directory.CreateDirectory(folder);
            // A file named after the level, holding a few lines of DXF-style text.
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "Planta Baja.dwg"), "0\nSECTION\n0\nEOF\n");
            var first = await f.CallTool("load_level_cads", new { cadFolder = folder });
            // The results must pair level "00. Planta Baja" with that file, with any status other
            // than error.
            Assert.Contains(first["results"], x => (string)x["levelName"] == "00. Planta Baja" && (string)x["cadFile"] == "Planta Baja.dwg" && (string)x["status"] != "error");
            var second = await f.CallTool("load_level_cads", new { cadFolder = folder });
            // The second pass imports nothing and marks that level as skipped.
            Assert.Equal(0, (int)second["summary"]["imported"]);
            Assert.Contains(second["results"], x => (string)x["levelName"] == "00. Planta Baja" && (string)x["status"] == "skipped");
        }

        [Fact]
        public async Task Sse_SendsEndpointEvent()
        {
            using var http = new System.Net.Http.HttpClient();
            // ResponseHeadersRead returns once the headers arrive, so the open SSE stream can be
            // read line by line without waiting for a body that never ends.
            using var resp = await http.GetAsync(f.BaseUrl.TrimEnd('/') + "/sse", System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
            using var reader = new System.IO.StreamReader(await resp.Content.ReadAsStreamAsync());
            Assert.Equal("event: endpoint", await reader.ReadLineAsync());
            Assert.StartsWith("data: /messages?sessionId=", await reader.ReadLineAsync());
        }

        [Fact]
        public async Task Protocol_ErrorCodes()
        {
            // Posts a raw body to /mcp and reads the JSON-RPC error code.
            async Task<int> Code(string body) => (int)JObject.Parse((await f.Send("POST", "/mcp", body)).Body)["error"]["code"];
            // Parse error (-32700) for an empty or truncated body; invalid request (-32600) for a
            // non-object or a request without method; unknown method (-32601); invalid params
            // (-32602) for tools/call without a tool name.
            Assert.Equal(-32700, await Code(""));
            Assert.Equal(-32700, await Code("{\"jsonrpc\":"));
            Assert.Equal(-32600, await Code("42"));
            Assert.Equal(-32600, await Code("{\"jsonrpc\":\"2.0\",\"id\":1}"));
            Assert.Equal(-32601, await Code("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"no/existe\"}"));
            Assert.Equal(-32602, await Code("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{}}"));
            // A tool that throws, or one that doesn't exist, is reported through isError in the
            // result rather than as a protocol error.
            var failing = await f.CallTool("set_parameter", new { elementId = 987654321, parameterName = "x" });
            Assert.True((bool)failing["isError"]);
            Assert.True((bool)(await f.CallTool("herramienta_inexistente", null))["isError"]);
        }

        [Fact]
        public async Task Protocol_BatchAnswersEachRequestButNotNotifications()
        {
            // Four requests with ids 1 to 4 and one notification without an id.
            string batch = "[{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"},{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}," +
                           "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"resources/list\"},{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"prompts/list\"}," +
                           "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"get_elbevex_nomenclature\"}}]";
            var answers = JArray.Parse((await f.Send("POST", "/messages", batch)).Body);
            // Each request is answered in order, and the notification gets no entry.
            Assert.Equal(new[] { 1, 2, 3, 4 }, answers.Select(a => (int)a["id"]));
            Assert.Empty((JObject)answers[0]["result"]);
            Assert.Empty((JArray)answers[1]["result"]["resources"]);
            Assert.Empty((JArray)answers[2]["result"]["prompts"]);
            Assert.Contains("ELBEVEX", (string)answers[3]["result"]["content"][0]["text"]);
            // A batch made only of notifications gets an empty body.
            Assert.Equal("", (await f.Send("POST", "/", "[{\"jsonrpc\":\"2.0\",\"method\":\"initialized\"}]")).Body);
            // The tool list exposes 33 tools.
            Assert.Equal(33, ((JArray)(await f.Get("/mcp/tools"))["tools"]).Count);
        }
    }
}
