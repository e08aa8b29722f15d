/*
 * Tests for the model REST routes. Each test calls a route through the fixture's HTTP helpers and
 * then reads the result back, either through another route or straight from the Revit document.
 * Get/Post return parsed JSON, and Send returns the raw status and body for error and plain-text
 * cases. All tests in the "Addin" collection share one fixture and so one live model. Names
 * therefore carry an AddinFixture.Tag() suffix. Tests that change shared objects — a material
 * name, furniture position or the active view — restore them afterwards, some in finally blocks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitMcpAddin.Tests
{
    // Rutas REST sobre el modelo (issue 4): cada prueba llama la ruta por HTTP y lee el cambio por otra ruta.
    [Collection("Addin")]
    public class RestRoutesTests
    {
        private readonly AddinFixture f;
        public RestRoutesTests(AddinFixture fixture) { f = fixture; }

        /// <summary>
        /// Returns the "element" object of get_element_info, including its "parameters" array.
        /// </summary>
        private async Task<JObject> Info(long id) => (JObject)(await f.Get("/get_element_info?elementId=" + id))["element"];
        /// <summary>
        /// Returns the first parameter value equal to the given text, or null. Asserting
        /// Equal(text, Param(...)) therefore checks that some parameter holds exactly that text,
        /// whichever parameter it is.
        /// </summary>
        private static string Param(JObject info, string value) => info["parameters"].Select(p => (string)p["value"]).FirstOrDefault(v => v == value);
        /// <summary>
        /// Returns null when no listed sheet has that number, which the rename and delete tests
        /// rely on.
        /// </summary>
        private async Task<JToken> Sheet(string number) => (await f.Get("/get_sheets"))["sheets"].FirstOrDefault(s => (string)s["number"] == number);
        /// <summary>
        /// Takes the lowest-Id material whose name doesn't start with "H2b". This skips a material
        /// still carrying RenameMaterials' temporary name, so every test gets the same sample.
        /// </summary>
        private Material SampleMaterial() => f.All<Material>().OrderBy(m => m.Id.Value).First(m => !m.Name.StartsWith("H2b"));
        /// <summary>
        /// Takes the lowest-Id wall that has a "Comentarios" parameter, which SetParameter writes
        /// to.
        /// </summary>
        private Wall SampleWall() => f.All<Wall>().OrderBy(w => w.Id.Value).First(w => w.LookupParameter("Comentarios") != null);
        /// <summary>
        /// Takes the lowest-Id furniture instance with a point location; the move and rotate test
        /// reads its Point.
        /// </summary>
        private FamilyInstance Furniture() => f.All<FamilyInstance>().OrderBy(e => e.Id.Value).First(e => e.Category?.BuiltInCategory == BuiltInCategory.OST_Furniture && e.Location is LocationPoint);

        [Fact]
        public async Task CreateLevels_CreatesThenMovesLevel()
        {
            string name = "H2b Nivel " + AddinFixture.Tag();
            Assert.Contains("created 1 levels", (string)(await f.Post("/create_levels", new { levels = new[] { new { name, elevation = 41.5 } } }))["message"]);
            // The same name sent again must update the existing level's elevation, not create a
            // second level.
            Assert.Contains("updated 1 levels", (string)(await f.Post("/create_levels", new { levels = new[] { new { name, elevation = 42.0 } } }))["message"]);
            var level = (await f.Get("/get_levels"))["levels"].Single(l => (string)l["name"] == name);
            Assert.Equal(42.0, (double)level["elevationM"], 3);
        }

        [Fact]
        public async Task CreateSheets_ThenGetSheetsListsIt()
        {
            string number = "H2B-" + AddinFixture.Tag();
            var r = await f.Post("/create_sheets", new { sheets = new[] { new { sheetNumber = number, sheetName = "Planta H2b" } } });
            Assert.Contains("created 1 sheets", (string)r["message"]);
            Assert.Equal("Planta H2b", (string)(await Sheet(number))["name"]);
        }

        [Fact]
        public async Task RenameSheets_ChangesNumberAndName()
        {
            string number = "H2B-" + AddinFixture.Tag(), renamed = number + "-R";
            await f.Post("/create_sheets", new { sheets = new[] { new { sheetNumber = number, sheetName = "Antes" } } });
            var r = await f.Post("/rename_sheets", new { rewrites = new[] { new { oldNumber = number, newNumber = renamed, newName = "Después" } } });
            // The message is compared exactly, so any change to its wording breaks this test.
            Assert.Equal("Renamed 1 sheets", (string)r["message"]);
            // After renaming, the old number must no longer be listed.
            Assert.Null(await Sheet(number));
            Assert.Equal("Después", (string)(await Sheet(renamed))["name"]);
        }

        [Fact]
        public async Task UpdateSheetDescs_WritesDescription()
        {
            string number = "H2B-" + AddinFixture.Tag(), desc = "Descripción " + AddinFixture.Tag();
            await f.Post("/create_sheets", new { sheets = new[] { new { sheetNumber = number, sheetName = "Con descripción" } } });
            var r = await f.Post("/update_sheet_descs", new { updates = new[] { new { sheetNumber = number, description = desc } } });
            Assert.Equal("Updated 1 sheets descriptions", (string)r["message"]);
            // The sheet's element id comes from get_sheets, and then some parameter of that
            // element must hold the description.
            Assert.Equal(desc, Param(await Info((long)(await Sheet(number))["id"]), desc));
        }

        [Fact]
        public async Task GetSheetContents_ListsPlacedViews()
        {
            var sheet = f.All<ViewSheet>().First(s => s.GetAllPlacedViews().Count > 0);
            var r = await f.Get("/get_sheet_contents?number=" + Uri.EscapeDataString(sheet.SheetNumber));
            // The route is given the number URL-escaped and must list every view placed on that
            // sheet.
            Assert.Equal(sheet.GetAllPlacedViews().Count, ((JArray)r["views"]).Count);
        }

        [Fact]
        public async Task GetRooms_ListsGarageWithArea()
        {
            var rooms = (JArray)(await f.Get("/get_rooms"))["rooms"];
            // Matches the room name case-insensitively and also requires a positive area.
            Assert.Contains(rooms, r => ((string)r["name"]).ToUpper().Contains("GARAGE") && (double)r["area_m2"] > 0);
        }

        [Fact]
        public async Task UpdateFurnitureDescriptions_ThenGetFurnitureShowsIt()
        {
            var item = (await f.Get("/get_furniture"))["data"].First();
            string desc = "Mueble " + AddinFixture.Tag();
            // The element id is sent as a string, just as get_furniture returned it.
            var r = await f.Post("/update_furniture_descriptions", new { mappings = new[] { new { id = (string)item["elementId"], description = desc } } });
            Assert.Equal(1, (int)r["updatedCount"]);
            var again = (await f.Get("/get_furniture"))["data"].Single(d => (string)d["elementId"] == (string)item["elementId"]);
            Assert.Equal(desc, (string)again["description"]);
        }

        [Fact]
        public async Task QuantifyMaterials_SumsWallAndFloorAreas()
        {
            var data = (JObject)(await f.Get("/quantify_materials"))["data"];
            Assert.NotEmpty(data.Properties());
            // Every quantified material must have a positive total.
            Assert.All(data.Properties(), p => Assert.True((double)p.Value > 0));
        }

        [Fact]
        public async Task GetTakeoffs_ListsMaterialsAndConnectionBoltsBySize()
        {
            var r = await f.Get("/get_takeoffs");
            Assert.Contains(r["takeoffs"], t => t["materials"].Any(m => (double)m["volume_m3"] > 0));
            var bolt = r["connections"].SelectMany(c => c["bolts"]).First();
            // Diámetro 0.0625 ft y longitud 0.25 ft del modelo, no el volumen de la placa.
            Assert.Equal(19.05, (double)bolt["diameter_mm"], 2);
            Assert.Equal(76.2, (double)bolt["length_mm"], 2);
            // The expected weight is 4 × 0.26 kg, checked to 3 decimals.
            Assert.Equal(4 * 0.26, (double)bolt["weight_kg"], 3);
        }

        [Fact]
        public async Task UpdateMaterialDescriptions_WritesDescription()
        {
            var mat = SampleMaterial();
            string desc = "Material " + AddinFixture.Tag();
            Assert.Equal("success", (string)(await f.Post("/update_material_descriptions", new { mappings = new[] { new { name = mat.Name, description = desc } } }))["status"]);
            Assert.Equal(desc, Param(await Info(mat.Id.Value), desc));
        }

        [Fact]
        public async Task UpdateMaterialCosts_WritesCost()
        {
            var mat = SampleMaterial();
            Assert.Equal("success", (string)(await f.Post("/update_material_costs", new { mappings = new[] { new { name = mat.Name, cost = 321.25 } } }))["status"]);
            // The cost is read back as text with four decimals, 321.25 → "321.2500".
            Assert.Equal("321.2500", Param(await Info(mat.Id.Value), "321.2500"));
        }

        [Fact]
        public async Task RenameMaterials_RenamesAndBack()
        {
            var mat = SampleMaterial();
            string old = mat.Name, renamed = "H2b " + AddinFixture.Tag();
            try
            {
                Assert.Equal("Successfully renamed 1 materials.", (string)(await f.Post("/rename_materials", new { mappings = new[] { new { oldName = old, newName = renamed } } }))["message"]);
                Assert.Equal(renamed, (string)(await Info(mat.Id.Value))["name"]);
            }
            finally { await f.Post("/rename_materials", new { mappings = new[] { new { oldName = renamed, newName = old } } }); }
        }

        [Fact]
        public async Task ApplyKeynotes_WritesKeynoteOrMark()
        {
            var wall = SampleWall();
            string key = "K-" + AddinFixture.Tag();
            // The key must turn up as the value of some wall parameter, whether that is the
            // keynote or the mark.
            Assert.Equal("success", (string)(await f.Post("/apply_keynotes", new { mappings = new[] { new { element_id = wall.Id.Value, keynote = key } } }))["status"]);
            Assert.Equal(key, Param(await Info(wall.Id.Value), key));
        }

        [Fact]
        public async Task CreateTemplate_SecondWithSameNameFails()
        {
            string name = "Plantilla H2b " + AddinFixture.Tag();
            Assert.Equal("success", (string)(await f.Post("/create_template", new { name }))["status"]);
            Assert.Contains(f.All<View>(), v => v.IsTemplate && v.Name == name);
            // A second template with the same name is rejected with status "error".
            Assert.Equal("error", (string)(await f.Post("/create_template", new { name }))["status"]);
        }

        [Fact]
        public async Task CreateMaterialTakeoff_SecondWithSameNameFails()
        {
            string name = "Cómputo H2b " + AddinFixture.Tag();
            Assert.Equal("success", (string)(await f.Post("/create_material_takeoff", new { name }))["status"]);
            var schedule = f.All<ViewSchedule>().Single(s => s.Name == name);
            // The new takeoff schedule must have exactly two fields.
            Assert.Equal(2, schedule.Definition.GetFieldCount());
            Assert.Equal("error", (string)(await f.Post("/create_material_takeoff", new { name }))["status"]);
        }

        [Fact]
        public async Task CreateMasterFormatTakeoff_BindsKeyToMaterials()
        {
            Assert.Equal("success", (string)(await f.Post("/create_masterformat_takeoff", new { }))["status"]);
            var info = await Info(SampleMaterial().Id.Value);
            // After the call, materials carry a parameter named "Clave MasterFormat".
            Assert.Contains(info["parameters"], p => (string)p["name"] == "Clave MasterFormat");
            Assert.Equal(4, f.All<ViewSchedule>().Single(s => s.Name == "Cuantificación de Materiales de Muro").Definition.GetFieldCount());
        }

        [Fact]
        public async Task SeparatePipeFittings_ThenScheduleInfoShowsGrouping()
        {
            // Takes the first schedule whose category is pipe fittings.
            var schedule = f.All<ViewSchedule>().First(s => s.Definition.CategoryId == new ElementId(BuiltInCategory.OST_PipeFitting));
            View before = null;
            // Makes the schedule the active view, since both separate_pipe_fittings with no
            // scheduleName and get_schedule_info act on the active schedule.
            await f.RunOnRevitThread(app => { before = app.ActiveUIDocument.ActiveView; app.ActiveUIDocument.ActiveView = schedule; });
            try
            {
                Assert.Equal("success", (string)(await f.Post("/separate_pipe_fittings", new { itemize = false }))["status"]);
                var info = await f.Get("/get_schedule_info");
                Assert.Equal(schedule.Name, (string)info["scheduleName"]);
                // itemize = false must leave the schedule not itemized, with at least three
                // sort/group fields and a header on the first.
                Assert.False((bool)info["isItemized"]);
                Assert.True(((JArray)info["sortGroupFields"]).Count >= 3);
                Assert.True((bool)info["sortGroupFields"][0]["showHeader"]);
            }
            finally { await f.RunOnRevitThread(app => app.ActiveUIDocument.ActiveView = before); }
        }

        [Fact]
        public async Task DebugPipeFittings_ListsReducersWithParameters()
        {
            var r = await f.Get("/debug_pipe_fittings");
            Assert.True((int)r["totalFound"] >= 1);
            // Every listed fitting has "reduc" in its type or family name, case-insensitively.
            Assert.All(r["fittings"], x => Assert.Contains("reduc", ((string)x["typeName"] + (string)x["familyName"]).ToLower()));
        }

        [Fact]
        public async Task DebugTypes_ListsEachFittingTypeOnce()
        {
            var types = (JObject)(await f.Get("/debug_types"))["types"];
            Assert.True(types.Count >= 2);
            // Each key in "types" equals that entry's typeName, so each type appears once under
            // its own name.
            Assert.All(types.Properties(), p => Assert.Equal(p.Name, (string)p.Value["typeName"]));
        }

        [Fact]
        public async Task CheckConnections_ReportsOpenConnectors()
        {
            var details = (JArray)(await f.Get("/check_connections"))["details"];
            Assert.Contains(details, d => ((JArray)d["unconnectedConnectors"]).Count > 0);
            // Bandeja de cables: conectores rectangulares abiertos, sin diámetro.
            Assert.Contains(details, d => (string)d["category"] == "Bandejas de cables" && d["unconnectedConnectors"][0]["diameter"].Type == JTokenType.Null);
        }

        [Fact]
        public async Task ColorDisciplines_ColoursNamedPipesInActiveView()
        {
            // This route answers with plain text rather than JSON, so the raw body is checked.
            var (status, body) = await f.Send("POST", "/color_disciplines", "");
            Assert.Equal(200, status);
            // The count must be at least 1, and the pattern does not allow a leading zero.
            Assert.Matches(@"^PlantColorized: [1-9]\d* elements", body);
        }

        [Fact]
        public async Task ModifyGarage_AddsClosetWallAndLinesSeenByDebugGarage()
        {
            var before = await f.Get("/debug_garage");
            Assert.Equal("success", (string)(await f.Post("/modify_garage", new { }))["status"]);
            var after = await f.Get("/debug_garage");
            Assert.NotEmpty(after["garageRooms"]);
            // The call adds exactly one wall to block15Walls and six model curves.
            Assert.Equal(((JArray)before["block15Walls"]).Count + 1, ((JArray)after["block15Walls"]).Count);
            Assert.Contains(after["block15Walls"], w => ((string)w["description"]).StartsWith("Muro frontal de clóset"));
            Assert.Equal(((JArray)before["modelCurves"]).Count + 6, ((JArray)after["modelCurves"]).Count);
        }

        [Fact]
        public async Task CreateGrids_SecondCallFindsItExisting()
        {
            var body = new { grids = new[] { new { name = "H2b-" + AddinFixture.Tag(), start = new { x = 0.0, y = 70.0 }, end = new { x = 12.0, y = 70.0 } } } };
            Assert.Equal(1, (int)(await f.Post("/create_grids", body))["createdCount"]);
            // Sending the same grid name again reports it as existing, not as created again.
            Assert.Equal(1, (int)(await f.Post("/create_grids", body))["existingCount"]);
        }

        [Fact]
        public async Task GetSelectedElements_ListsTheSelection()
        {
            // This test needs elements to be already selected in the open UI document.
            int selected = f.UiApp.ActiveUIDocument.Selection.GetElementIds().Count;
            Assert.True(selected > 0);
            Assert.Equal(selected, (int)(await f.Get("/get_selected_elements"))["count"]);
        }

        [Fact]
        public async Task GetElementInfo_AnswersByGetAndPost()
        {
            var wall = SampleWall();
            var byPost = (JObject)(await f.Post("/get_element_info", new { elementId = wall.Id.Value }))["element"];
            Assert.Equal(wall.Id.Value, (long)byPost["id"]);
            Assert.StartsWith("Curva de", (string)byPost["location"]);
            // Asking by POST body and by GET query must give identical JSON for the element.
            Assert.Equal(byPost.ToString(), (await Info(wall.Id.Value)).ToString());
        }

        [Fact]
        public async Task MoveAndRotateElements_ChangeLocation()
        {
            var item = Furniture();
            var p = ((LocationPoint)item.Location).Point;
            // dx is in millimetres: 304.8 mm is 1 internal foot.
            var moved = await f.Post("/move_elements", new { elementIds = new[] { item.Id.Value }, dx = 304.8, dy = 0, dz = 0 });
            Assert.Equal(1, (int)moved["moved"]);
            // The location string is in millimetres with one decimal, so X grows by exactly 1 ft ×
            // 304.8.
            Assert.Equal($"X:{(p.X + 1) * 304.8:F1}mm Y:{p.Y * 304.8:F1}mm Z:{p.Z * 304.8:F1}mm", (string)(await Info(item.Id.Value))["location"]);
            // The pivot is the original point p in millimetres. The item now sits at p + (1 ft,
            // 0), and a +90° turn about p moves it to p + (0, 1 ft), as the next assertion
            // expects.
            var rotated = await f.Post("/rotate_elements", new { elementId = item.Id.Value, angleDeg = 90, pivotX = p.X * 304.8, pivotY = p.Y * 304.8 });
            Assert.Equal(1, (int)rotated["rotated"]);
            Assert.Equal($"X:{p.X * 304.8:F1}mm Y:{(p.Y + 1) * 304.8:F1}mm Z:{p.Z * 304.8:F1}mm", (string)(await Info(item.Id.Value))["location"]);
            // Undoes the rotation and then the move, in reverse order, so the furniture ends where
            // it started.
            await f.Post("/rotate_elements", new { elementId = item.Id.Value, angleDeg = -90, pivotX = p.X * 304.8, pivotY = p.Y * 304.8 });
            await f.Post("/move_elements", new { elementId = item.Id.Value, dx = -304.8 });
        }

        [Fact]
        public async Task DeleteElements_RemovesSheet()
        {
            string number = "H2B-" + AddinFixture.Tag();
            await f.Post("/create_sheets", new { sheets = new[] { new { sheetNumber = number, sheetName = "Borrar" } } });
            long id = (long)(await Sheet(number))["id"];
            // The sheet id comes from get_sheets, and exactly one element must be reported as
            // deleted.
            Assert.Equal(1, (int)(await f.Post("/delete_elements", new { elementIds = new[] { id } }))["deleted"]);
            Assert.Null(await Sheet(number));
        }

        [Fact]
        public async Task SetParameter_WritesComment()
        {
            var wall = SampleWall();
            string text = "Comentario " + AddinFixture.Tag();
            // Writes to the "Comentarios" parameter by name, which SampleWall guarantees exists.
            Assert.Equal("success", (string)(await f.Post("/set_parameter", new { elementId = wall.Id.Value, parameterName = "Comentarios", value = text }))["status"]);
            Assert.Equal(text, Param(await Info(wall.Id.Value), text));
        }

        [Fact]
        public async Task ErrorPaths_AnswerWithStatusError()
        {
            // Falta el arreglo obligatorio: 400 antes de encolar nada.
            foreach (var route in new[] { "/create_sheets", "/create_levels", "/update_material_descriptions", "/update_furniture_descriptions", "/create_grids", "/apply_keynotes" })
            {
                var (status, body) = await f.Send("POST", route, "{}");
                Assert.Equal(400, status);
                Assert.Equal("error", (string)JObject.Parse(body)["status"]);
            }
            // create_template with no name is also refused with 400.
            Assert.Equal(400, (await f.Send("POST", "/create_template", "{}")).Status);

            // Id desconocido.
            Assert.Contains("No se encontró el elemento", (string)(await f.Get("/get_element_info?elementId=987654321"))["error"]);
            Assert.Equal("Sheet not found", (string)(await f.Get("/get_sheet_contents?number=NO-EXISTE"))["message"]);
            // move_elements reports an unknown id in its "errors" array rather than failing the
            // whole call.
            Assert.Contains("987654321 no encontrado", (string)(await f.Post("/move_elements", new { elementId = 987654321, dx = 10 }))["errors"][0]);

            // Parámetro de solo lectura, y uno que no existe.
            var wall = SampleWall();
            // Uses the first read-only parameter of the wall, so the test needs the wall to have
            // at least one.
            var readOnly = wall.Parameters.Cast<Parameter>().First(p => p.IsReadOnly);
            var r = await f.Post("/set_parameter", new { elementId = wall.Id.Value, parameterName = readOnly.Definition.Name, value = "1" });
            Assert.Contains("solo lectura", (string)r["message"]);
            // A parameter name with a Tag suffix cannot exist, so the route must return status
            // "error".
            Assert.Equal("error", (string)(await f.Post("/set_parameter", new { elementId = wall.Id.Value, parameterName = "NoExiste" + AddinFixture.Tag(), value = "1" }))["status"]);

            // Sin tabla de planificación activa, o con un nombre que no existe.
            Assert.Equal("La vista activa no es una tabla de planificación.", (string)(await f.Get("/get_schedule_info"))["message"]);
            Assert.Equal("error", (string)(await f.Post("/separate_pipe_fittings", new { scheduleName = "No existe " + AddinFixture.Tag() }))["status"]);
        }
    }
}
