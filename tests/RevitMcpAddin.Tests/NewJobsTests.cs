/*
 * Integration tests that drive the add-in's job routes over HTTP through the shared AddinFixture
 * and then check the Revit document directly. The routes covered are wall splitting, slab
 * isometrics, beam sections, beam sheets and level CAD loading. The model state each test needs is
 * read before the call and compared with the document afterwards. Routes are run more than once to
 * check what they do on a repeat call: views are reused, views are kept when deleteExisting is
 * false, and old views are deleted before new ones are made when it is true. The final tests call
 * CadLevelMapper and StructuralDxfService directly, without Revit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMcpAddin;
using RevitMcpAddin.Legacy;
using Xunit;

namespace RevitMcpAddin.Tests
{
    // Rutas cuyo código faltaba: split_walls, create_slab_isometrics, create_beam_sections, create_beam_sheets, load_level_cads.
    [Collection("Addin")]
    public class NewJobsTests
    {
        private readonly AddinFixture f;
        public NewJobsTests(AddinFixture f) { this.f = f; }

        /// <summary>
        /// Averages the two end points of the location curve, which is the chord midpoint (for an
        /// arc this is not a point on the curve). The cast throws if the element has no
        /// LocationCurve.
        /// </summary>
        private static XYZ Mid(Element e) { var c = ((LocationCurve)e.Location).Curve; XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1); return new XYZ((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2); }

        /// <summary>
        /// Only beams whose location curve is a straight Line are kept. This lets Mid and the
        /// direction checks below treat every beam as a straight segment.
        /// </summary>
        private FamilyInstance[] Beams() => new FilteredElementCollector(f.Doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WhereElementIsNotElementType().OfType<FamilyInstance>().Where(b => (b.Location as LocationCurve)?.Curve is Line).ToArray();

        /// <summary>
        /// Uses the level name from LevelId when it resolves. Otherwise it uses the fallback
        /// parameter's display string, and otherwise "". The result is never null, so the Contains
        /// and parsing calls below are safe.
        /// </summary>
        private string LevelOf(FamilyInstance e, BuiltInParameter fallback) =>
            (f.Doc.GetElement(e.LevelId) as Level)?.Name ?? e.get_Parameter(fallback)?.AsValueString() ?? "";

        [Fact]
        public async Task SplitWalls_MakesOneWallPerLayerAtItsOffset_AndTheIfcTable()
        {
            // Snapshots, before the split, each wall whose type has more than one layer of
            // positive width. Zero-width layers are left out here and in the layer list, so layer
            // i here matches new wall i.
            var compound = new FilteredElementCollector(f.Doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Where(w => (w.WallType.GetCompoundStructure()?.GetLayers().Count(l => l.Width > 0) ?? 0) > 1)
                .Select(w => (w.Id, Mid: Mid(w), N: w.Orientation, Layers: w.WallType.GetCompoundStructure().GetLayers().Where(l => l.Width > 0).ToList()))
                .ToList();
            Assert.NotEmpty(compound);

            var r = await f.Post("/split_walls", new { });
            Assert.Equal("success", (string)r["status"]);

            var walls = new FilteredElementCollector(f.Doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
            foreach (var c in compound)
            {
                // The compound wall must be gone: it is replaced by one wall per layer.
                Assert.Null(f.Doc.GetElement(c.Id));
                double total = c.Layers.Sum(l => l.Width), acc = 0;
                for (int i = 0; i < c.Layers.Count; i++)
                {
                    // Each layer wall is found by the comment prefix "Capa i/n de muro <id>:".
                    // Single also fails if two walls carry the same prefix.
                    var w = walls.Single(x => (x.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "").StartsWith($"Capa {i + 1}/{c.Layers.Count} de muro {c.Id.Value}:"));
                    Assert.Equal(c.Layers[i].Width, w.Width, 6);
                    Assert.Equal(c.Layers[i].MaterialId, w.WallType.GetCompoundStructure().GetLayers().Single().MaterialId);
                    // El eje de la capa queda desplazado hacia la cara exterior: total/2 - anchos previos - ancho/2.
                    double expected = total / 2 - acc - c.Layers[i].Width / 2; acc += c.Layers[i].Width;
                    XYZ m = Mid(w);
                    // Only X and Y are compared, to 6 decimals. The offset runs along the
                    // horizontal orientation N, so Z is left as it was.
                    Assert.Equal(c.Mid.X + c.N.X * expected, m.X, 6);
                    Assert.Equal(c.Mid.Y + c.N.Y * expected, m.Y, 6);
                }
            }
            Assert.Contains(new FilteredElementCollector(f.Doc).OfClass(typeof(ViewSchedule)).ToElements(), v => v.Name == WallSplitter.IfcScheduleName);
        }

        [Fact]
        public async Task SlabIsometrics_CreatesOneViewPerFloorLevel_ThenReusesThem()
        {
            // Expects one isometric per distinct level that holds at least one floor instance.
            int levels = new FilteredElementCollector(f.Doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType().ToElements()
                .Select(x => x.LevelId).Distinct().Count();
            Assert.True(levels > 0);

            var first = await f.Post("/create_slab_isometrics", new { });
            Assert.Equal("success", (string)first["status"]);
            // Counting created plus updated lets the first call pass even when earlier runs
            // already made some of the views.
            Assert.Equal(levels, (int)first["created"] + (int)first["updated"]);
            Assert.Equal(levels, new FilteredElementCollector(f.Doc).OfClass(typeof(View3D)).ToElements().Count(v => v.Name.StartsWith("3D LOSA")));

            var second = await f.Post("/create_slab_isometrics", new { });
            // On the second call every view already exists, so all of them are updated and none is
            // created.
            Assert.Equal(0, (int)second["created"]);
            Assert.Equal(levels, (int)second["updated"]);
        }

        [Fact]
        public async Task BeamSections_CreatesCrossAndLongitudinalPerBeam()
        {
            var beams = Beams();
            Assert.True(beams.Length > 1);
            // Dos vigas con la misma marca, como en una planta tipo.
            string mark = beams[0].get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString();
            // After this, two beams share a mark, so the route cannot key its sections by mark
            // alone.
            Assert.Equal("success", (string)(await f.Post("/set_parameter", new { elementId = beams[1].Id.Value, parameterName = "Marca", value = mark }))["status"]);
            var r = await f.Post("/create_beam_sections", new { prefix = "H3B-", offsetMeters = 0.2 });
            Assert.True((bool)r["success"], (string)r["message"]);
            // Every beam gets exactly two sections, a cross one and a longitudinal one.
            Assert.Equal(2 * beams.Length, (int)r["created"]);
            // One distinct key per beam, even though two beams share a mark.
            Assert.Equal(beams.Length, r["sections"].Select(s => (string)s["key"]).Distinct().Count());
            var names = new FilteredElementCollector(f.Doc).OfClass(typeof(ViewSection)).ToElements().Select(v => v.Name).ToList();
            foreach (JObject s in r["sections"])
            {
                Assert.Contains($"H3B-SEC {s["key"]} - Longitudinal", names);
                Assert.Contains($"H3B-SEC {s["key"]} - Transversal", names);
                // En planta, el corte transversal mira a lo largo de la viga y el longitudinal perpendicular a ella.
                var c = ((LocationCurve)f.Doc.GetElement(new ElementId((long)s["beamId"])).Location).Curve;
                // Z is dropped so that a sloped beam is compared in plan only.
                XYZ d = c.GetEndPoint(1) - c.GetEndPoint(0); d = new XYZ(d.X, d.Y, 0);
                // The absolute cosine between the view direction and the plan direction of the
                // beam. It is 1 when they are parallel and 0 when they are perpendicular. Dividing
                // by d's length alone assumes ViewDirection is a unit vector.
                double Cos(string id) { var v = ((View)f.Doc.GetElement(new ElementId((long)s[id]))).ViewDirection; return Math.Abs(v.DotProduct(d)) / d.GetLength(); }
                Assert.Equal(1, Cos("crossViewId"), 6);
                Assert.Equal(0, Cos("longitudinalViewId"), 6);
            }
            // Repeating the call with deleteExisting removes all 2n earlier views and leaves
            // exactly 2n views with the prefix.
            var again = await f.Post("/create_beam_sections", new { prefix = "H3B-", offsetMeters = 0.2, deleteExisting = true });
            Assert.Equal(2 * beams.Length, (int)again["deleted"]);
            Assert.Equal(2 * beams.Length, f.All<ViewSection>().Count(v => v.Name.StartsWith("H3B-")));
        }

        [Fact]
        public async Task BeamSections_FiltersAndDeleteExisting()
        {
            var beams = Beams();
            string level = LevelOf(beams[0], BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
            // The level filter is matched as a case-insensitive substring, so any level name
            // containing the first beam's level name also counts.
            int onLevel = beams.Count(b => LevelOf(b, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM).Contains(level, StringComparison.OrdinalIgnoreCase));

            var byLevel = await f.Post("/create_beam_sections", new { prefix = "H3C-", levelFilter = level });
            Assert.Equal(2 * onLevel, (int)byLevel["created"]);
            // Beams outside the level filter are reported as skipped, not silently dropped.
            Assert.Equal(beams.Length - onLevel, (int)byLevel["skipped"]);

            // With deleteExisting false, the sections that already exist are kept and nothing new
            // is made.
            var kept = await f.Post("/create_beam_sections", new { prefix = "H3C-", levelFilter = level, deleteExisting = false });
            Assert.Equal(0, (int)kept["created"]);
            var replaced = await f.Post("/create_beam_sections", new { prefix = "H3C-", levelFilter = level, deleteExisting = true });
            Assert.Equal(2 * onLevel, (int)replaced["deleted"]);
            Assert.Equal(2 * onLevel, new FilteredElementCollector(f.Doc).OfClass(typeof(ViewSection)).ToElements().Count(v => v.Name.StartsWith("H3C-")));

            // El eje A del modelo es la recta x = 0: pasan las vigas con punto medio a menos de 0.5 m.
            int onA = beams.Count(b => Math.Abs(Mid(b).X) < 0.5 / 0.3048);
            Assert.True(onA > 0);
            // Passing the lowercase "a" checks that the grid name matches regardless of case.
            var byGrid = await f.Post("/create_beam_sections", new { prefix = "H3D-", gridFilter = "a" });
            Assert.Equal(2 * onA, (int)byGrid["created"]);
            var noGrid = await f.Post("/create_beam_sections", new { prefix = "H3D-", gridFilter = "NoExisteEje" });
            Assert.Equal(0, (int)noGrid["created"]);

            // When no level matches, every beam counts as skipped.
            var none = await f.Post("/create_beam_sections", new { prefix = "H3E-", levelFilter = "NoExisteNivel" });
            Assert.Equal(beams.Length, (int)none["skipped"]);
        }

        [Fact]
        public async Task BeamSheets_CreatesViewAndSheetPerFramingSymbol()
        {
            int sheetsBefore = new FilteredElementCollector(f.Doc).OfClass(typeof(ViewSheet)).ToElements().Count;
            var r = await f.Post("/create_beam_sheets", new { });
            // This route reports "SUCCESS" in capitals, unlike the other routes' "success".
            Assert.Equal("SUCCESS", (string)r["status"]);
            int processed = (int)r["processed"];
            Assert.True(processed > 0, r.ToString());
            var sheets = new FilteredElementCollector(f.Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
            // Exactly one new sheet per processed framing symbol.
            Assert.Equal(sheetsBefore + processed, sheets.Count);
            var estr = sheets.Where(s => s.SheetNumber.StartsWith("ESTR-")).ToList();
            Assert.Equal(processed, estr.Select(s => s.SheetNumber).Distinct().Count());
            // Every ESTR- sheet holds exactly one placed view, and it is a 3D view.
            Assert.All(estr, s => Assert.Single(s.GetAllPlacedViews(), id => f.Doc.GetElement(id) is View3D));

            string prefix = "P" + AddinFixture.Tag();
            var withPrefix = await f.Post("/create_beam_sheets", new { sheetNumberPrefix = prefix });
            Assert.Equal(processed, (int)withPrefix["processed"]);
            // With a prefix, the numbers take the form "ESTR-<prefix>-…". The earlier unprefixed
            // sheets stay in the model.
            Assert.Equal(processed, f.All<ViewSheet>().Count(s => s.SheetNumber.StartsWith("ESTR-" + prefix + "-")));
        }

        [Fact]
        public async Task LoadLevelCads_SummarizesAndFeedsDxfOfTheFolderLevel()
        {
            var beams = Beams();
            // The folder name ends in "NIVEL 01", which maps to level key N01. The trajectory feed
            // then holds only beams whose level parses to N01.
            var r = await f.Post("/load_level_cads", new { cadFolder = "/tmp/CAD/PLANTAS NIVEL 01" });
            Assert.Equal("success", (string)r["status"]);
            Assert.NotEmpty(r["modelInfo"]["levels"]);
            // beamCount covers all beams, not just those on the folder's level.
            Assert.Equal(beams.Length, (int)r["structuralAnalysis"]["beamCount"]);
            int n01 = beams.Count(b => CadLevelMapper.ParseLevelFromSuffix(LevelOf(b, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)) == "N01");
            Assert.True(n01 > 0);
            Assert.Equal(n01, Lines((string)r["trajectoriesDxfFeed"]));

            // Without a folder, the trajectory feed has one LINE per beam of every level.
            var all = await f.Get("/load_level_cads");
            Assert.Equal(beams.Length, Lines((string)all["trajectoriesDxfFeed"]));
            int columns = new FilteredElementCollector(f.Doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().ToElements().Count;
            // Each structural column is written as four LINE entities.
            Assert.Equal(4 * columns, Lines((string)all["columnsDxfFeed"]));
        }

        /// <summary>
        /// In DXF, the group code 0 line is followed by the entity type, so counting lines equal to
        /// "LINE" counts LINE entities.
        /// </summary>
        private static int Lines(string dxf) => dxf.Split('\n').Count(l => l == "LINE");

        [Theory]
        [InlineData("PLANTAS NIVELES", null)]
        [InlineData("S. ESTRUCTURAL", null)]
        [InlineData("Planta nivel 01.dwg", "N01")]
        [InlineData("01. Nivel 1", "N01")]
        [InlineData(@"W:\Proyectos\EST_N3\", "N03")]
        [InlineData("Sotano -01.dwg", "S01")]
        [InlineData("-02. Sótano 2", "S02")]
        [InlineData("00. Planta Baja", "PB")]
        [InlineData("00. Nivel 0", "PB")]
        [InlineData("02. Cubierta", "AZ")]
        public void CadLevelMapper_ParsesTheLevelFromTheNameSuffix(string name, string key)
        {
            // The data shows how names map to keys. A name with no level number gives null.
            // Numbers are zero-padded to two digits (N3 → N03). A sótano name or a leading minus
            // gives an S key. Level 0 or "Planta Baja" gives PB. "Cubierta" gives AZ.
            Assert.Equal(key, CadLevelMapper.ParseLevelFromSuffix(name));
        }

        [Fact]
        public void StructuralDxf_WritesOneLineEntityPerBeamOfTheLevel()
        {
            // Json.NET accepts unquoted property names and single-quoted strings here. Two of the
            // three beams have level names that parse to N01.
            var analysis = JObject.Parse(@"{beams:[
                {level:'01. Nivel 1', start:{x:0,y:0,z:3.5}, end:{x:6.25,y:0,z:3.5}},
                {level:'02. Nivel 2', start:{x:0,y:0,z:7}, end:{x:0,y:4,z:7}},
                {level:'Nivel 1', start:{x:1,y:2,z:3.5}, end:{x:1,y:8,z:3.5}}]}");
            // The first argument is null, so only the analysis object feeds the output.
            string dxf = StructuralDxfService.GenerateStructuralDxf(null, analysis, "N01");
            Assert.StartsWith("0\nSECTION\n2\nENTITIES\n", dxf);
            Assert.EndsWith("0\nENDSEC\n0\nEOF\n", dxf);
            // DXF group codes: 8 is the layer, 10/20/30 are the start X/Y/Z and 11/21/31 are the
            // end X/Y/Z. Numbers are written without trailing zeros (3.5, 6.25, 0).
            Assert.Contains("0\nLINE\n8\nTRABES\n10\n0\n20\n0\n30\n3.5\n11\n6.25\n21\n0\n31\n3.5\n", dxf);
            Assert.Contains("0\nLINE\n8\nTRABES\n10\n1\n20\n2\n30\n3.5\n11\n1\n21\n8\n31\n3.5\n", dxf);
            // The beam on "02. Nivel 2" is left out of the N01 output.
            Assert.Equal(2, Lines(dxf));
            // A null level key keeps all three beams.
            Assert.Equal(3, Lines(StructuralDxfService.GenerateStructuralDxf(null, analysis, null)));
        }
    }
}
