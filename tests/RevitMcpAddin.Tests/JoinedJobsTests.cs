/*
 * Exercises REST routes that change the model — walls, structure, materials, CAD and workset
 * organisation, curtain-wall subcontract import, 2D details and detail families — by posting JSON
 * and then reading the document directly. Unique text from AddinFixture.Tag() goes into comments,
 * codes and names so a test can find its own element among those other tests leave in the shared
 * document. Setup no route provides (levels, a curtain wall, a family instance) runs on the Revit
 * thread inside a transaction before the route is called. Lengths are sent in metres or
 * millimetres and compared in Revit's internal feet.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;

namespace RevitMcpAddin.Tests
{
    // Rutas REST cuyo código se unió a nombres que faltaban (GAPS §1, §3): cada prueba cambia el modelo por HTTP y lo vuelve a leer.
    [Collection("Addin")]
    public class JoinedJobsTests
    {
        /// <summary>
        /// Shared fixture injected by xUnit through the "Addin" collection.
        /// </summary>
        private readonly AddinFixture f;
        public JoinedJobsTests(AddinFixture fixture) { f = fixture; }

        /// <summary>
        /// Name of the workset holding an element, read from the document's workset table; used to
        /// check where the organize routes moved things.
        /// </summary>
        private string WorksetName(Element e) => f.Doc.GetWorksetTable().GetWorkset(e.WorksetId).Name;

        [Fact]
        public async Task CreateWalls_CreatesWallWithComment()
        {
            string comment = "H3a muro " + AddinFixture.Tag();
            // Start and end are metres apart along x: 104 − 100 = 4 m.
            var r = await f.Post("/create_walls", new { walls = new[] { new { start = new { x = 100.0, y = 200.0 }, end = new { x = 104.0, y = 200.0 }, height = 3.1, comments = comment } } });
            Assert.Equal("success", (string)r["status"]);
            // Single also proves the route created exactly one wall with this comment.
            var wall = f.All<Wall>().Single(w => w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() == comment);
            // 4 m in feet: 4 / 0.3048 ≈ 13.123, compared to 3 decimals.
            Assert.Equal(4.0 / 0.3048, ((LocationCurve)wall.Location).Curve.Length, 3);

            // Un nivel cuyo nombre contiene el pedido y va antes no le gana al nombre exacto.
            string lv = "H3a N" + AddinFixture.Tag();
            ElementId exact = null;
            await f.RunOnRevitThread(app =>
            {
                using var t = new Transaction(app.ActiveUIDocument.Document, "H3a niveles");
                t.Start();
                // Created first, this level's name contains lv as a prefix, so a substring match
                // that takes the first hit would land on it.
                Level.Create(app.ActiveUIDocument.Document, 900).Name = lv + "0";
                // The id of the exact-name level is kept for the comparison below.
                var l = Level.Create(app.ActiveUIDocument.Document, 910); l.Name = lv; exact = l.Id;
                t.Commit();
            });
            await f.Post("/create_walls", new { walls = new[] { new { start = new { x = 100.0, y = 210.0 }, end = new { x = 104.0, y = 210.0 }, levelName = lv, comments = comment + "-N" } } });
            Assert.Equal(exact, f.All<Wall>().Single(w => w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() == comment + "-N").LevelId);
        }

        [Fact]
        public async Task CreateStructure_PlacesColumnAndBeam()
        {
            string code = "H3a-" + AddinFixture.Tag();
            var r = await f.Post("/create_structure", new
            {
                columns = new[] { new { location = new { x = 51.0, y = 61.0 }, masterformatCode = code } },
                beams = new[] { new { start = new { x = 51.0, y = 61.0 }, end = new { x = 57.0, y = 61.0 }, masterformatCode = code } }
            });
            Assert.Equal(1, (int)r["columnsCreated"]);
            Assert.Equal(1, (int)r["beamsCreated"]);
            // The code is read from "Clave MasterFormat" when the family has it, otherwise from
            // the Uniformat code parameter.
            var placed = f.All<FamilyInstance>().Where(fi => (fi.LookupParameter("Clave MasterFormat") ?? fi.get_Parameter(BuiltInParameter.UNIFORMAT_CODE))?.AsString() == code).ToList();
            // The column must sit at 51,61 m converted to feet; Z is taken from the column itself
            // so only the plan position is compared.
            Assert.Contains(placed, fi => fi.Category.BuiltInCategory == BuiltInCategory.OST_StructuralColumns && ((LocationPoint)fi.Location).Point.DistanceTo(new XYZ(51 / 0.3048, 61 / 0.3048, ((LocationPoint)fi.Location).Point.Z)) < 1e-6);
            Assert.Contains(placed, fi => fi.Category.BuiltInCategory == BuiltInCategory.OST_StructuralFraming);
        }

        [Fact]
        public async Task CreateMaterialsMasterFormat_CreatesMaterial()
        {
            string name = "H3a Material " + AddinFixture.Tag();
            var r = await f.Post("/create_materials_masterformat", new { materials = new[] { new { name, masterformatCode = "03 30 00", description = "Concreto H3a", color = new { r = 10, g = 20, b = 30 } } } });
            Assert.Equal(1, (int)r["createdCount"]);
            var mat = f.All<Material>().Single(m => m.Name == name);
            // The green channel of the requested colour, 20.
            Assert.Equal((byte)20, mat.Color.Green);
            Assert.Equal("Concreto H3a", mat.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsString());

            // El mismo nombre nuevo dos veces en un lote: se crea una vez y la segunda lo actualiza.
            string twice = "H3a Material " + AddinFixture.Tag();
            r = await f.Post("/create_materials_masterformat", new { materials = new[] { new { name = twice, description = "Uno" }, new { name = twice, description = "Dos" } } });
            // The duplicate name counts once as created and once as updated.
            Assert.Equal((1, 1), ((int)r["createdCount"], (int)r["updatedCount"]));
            Assert.Equal("Dos", f.All<Material>().Single(m => m.Name == twice).get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsString());
        }

        [Fact]
        public async Task OrganizeCads_MovesImportedCadTo00Cad()
        {
            // A unique file name per run keeps runs from colliding in the temp folder.
            string dxf = Path.Combine(Path.GetTempPath(), "h3a-" + AddinFixture.Tag() + ".dxf");
            // Writes a minimal DXF text with one LINE entity.
            File.WriteAllText(dxf, "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\nH3A\n10\n0\n20\n0\n11\n1\n21\n0\n0\nENDSEC\n0\nEOF\n");
            // Imports the DXF into a new drafting view; the returned viewId identifies the
            // resulting import below.
            var d = await f.Post("/create_2d_detail", new { viewName = "H3a CAD " + AddinFixture.Tag(), viewType = "Drafting", dxfPath = dxf });
            Assert.True((bool)d["cadImported"]);
            var r = await f.Post("/organize_cads", new { });
            Assert.Equal("success", (string)r["status"]);
            // OwnerViewId ties the ImportInstance to the view the detail route just created.
            var cad = f.All<ImportInstance>().Single(c => c.OwnerViewId.Value.ToString() == (string)d["viewId"]);
            Assert.Equal("00 CAD", WorksetName(cad));
        }

        [Fact]
        public async Task OrganizeWorksets_SeparatesCurtainWallSupportAndLinkByDiscipline()
        {
            ElementId wallId = null, supportId = null;
            await f.RunOnRevitThread(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var level = f.All<Level>().First();
                using var t = new Transaction(doc, "H3a muro cortina y soporte");
                t.Start();
                // Needs a curtain wall type in the document, since First throws without one; 10 ft
                // high, no offset, not flipped, not structural.
                wallId = Wall.Create(doc, Line.CreateBound(new XYZ(300, 0, 0), new XYZ(310, 0, 0)), f.All<WallType>().First(w => w.Kind == WallKind.Curtain).Id, level.Id, 10, 0, false, false).Id;
                // Needs a family symbol named "Soporte Plafón" already loaded, again through
                // First.
                supportId = doc.Create.NewFamilyInstance(new XYZ(300, 5, 9), f.All<FamilySymbol>().First(s => s.FamilyName == "Soporte Plafón"), level, StructuralType.NonStructural).Id;
                t.Commit();
            });
            // This route is called with GET.
            var r = await f.Get("/organize_worksets");
            Assert.Equal("success", (string)r["status"]);
            Assert.Equal("11 Cancelería", WorksetName(f.Doc.GetElement(wallId)));
            Assert.Equal("12 Soportes Plafón", WorksetName(f.Doc.GetElement(supportId)));
            // A link already in the document must land in the structural-link workset.
            Assert.Equal("00 RVT EST", WorksetName(f.All<RevitLinkInstance>().Single(l => l.Name == "Torre_EST_R01.rvt")));
        }

        [Fact]
        public async Task AssignConcreteMaterial_SetsMaterialOnNewBeam()
        {
            string code = "H3a-viga-" + AddinFixture.Tag(), name = "H3a concreto " + AddinFixture.Tag();
            // Creates a beam first so the material route has a new beam carrying this code to act
            // on.
            await f.Post("/create_structure", new { beams = new[] { new { start = new { x = 80.0, y = 10.0 }, end = new { x = 86.0, y = 10.0 }, masterformatCode = code } } });
            var r = await f.Post("/assign_concrete_material", new { materialName = name, autoJoin = false });
            Assert.Equal("success", (string)r["status"]);
            var mat = f.All<Material>().Single(m => m.Name == name);
            var beam = f.All<FamilyInstance>().Single(fi => (fi.LookupParameter("Clave MasterFormat") ?? fi.get_Parameter(BuiltInParameter.UNIFORMAT_CODE))?.AsString() == code);
            // The beam's structural material must now be the material the route created under the
            // requested name.
            Assert.Equal(mat.Id, beam.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM).AsElementId());
        }

        [Fact]
        public async Task ImportCurtainWallSubcontract_InsertsTwoPanelsAndSchedule()
        {
            string mark = "H3A-" + AddinFixture.Tag(), glass = "H3a vidrio " + AddinFixture.Tag();
            // qty 2 yields two instances, marked with the item mark plus -01 and -02.
            var r = await f.Post("/import_curtain_wall_subcontract", new { projectCode = "H3A", items = new[] { new { mark, qty = 2, widthMm = 1500.0, heightMm = 2500.0, xM = 30.0, yM = 40.0, glassName = glass } } });
            Assert.Equal(2, (int)r["createdInstances"]);
            var marks = f.All<DirectShape>().Select(s => s.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()).ToList();
            Assert.Contains(mark + "-01", marks);
            Assert.Contains(mark + "-02", marks);
            // Exactly one material with the glass name, even though two instances use it.
            Assert.Single(f.All<Material>(), m => m.Name == glass);
            Assert.Contains(f.All<ViewSchedule>(), s => s.Name == "SUBCONTRATO - MUROS CORTINA (WEB)");

            // Dos ítems del mismo sistema y tamaño con otro módulo y precio no comparten tipo: el primero conserva su costo.
            string m1 = "H3A-" + AddinFixture.Tag(), m2 = "H3A-" + AddinFixture.Tag();
            // Two items that differ only in module width and rate.
            await f.Post("/import_curtain_wall_subcontract", new { items = new[] { new { mark = m1, moduleWidthMm = 1300.0, rateM2Mxn = 5000.0 }, new { mark = m2, moduleWidthMm = 650.0, rateM2Mxn = 6000.0 } } });
            Func<string, Element> typeOf = m => f.Doc.GetElement(f.All<DirectShape>().Single(s => s.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() == m).GetTypeId());
            // Expected cost = area rounded to 3 decimals times the rate: 2.6 × 2.97 = 7.722 m², ×
            // 5000 = 38 610, compared to 2 decimals.
            Assert.Equal(Math.Round(2.6 * 2.97, 3) * 5000.0, typeOf(m1).get_Parameter(BuiltInParameter.ALL_MODEL_COST).AsDouble(), 2);
            Assert.NotEqual(typeOf(m1).Id, typeOf(m2).Id);
        }

        [Fact]
        public async Task Create2dDetail_DrawsLinesAndTextInNewDraftingView()
        {
            string viewName = "H3a Detalle " + AddinFixture.Tag();
            var r = await f.Post("/create_2d_detail", new
            {
                viewName, viewType = "Drafting", unit = "m",
                lines = new[] { new { start = new[] { 0.0, 0.0 }, end = new[] { 1.0, 0.0 } }, new { start = new[] { 1.0, 0.0 }, end = new[] { 1.0, 2.0 } } },
                texts = new[] { new { text = "H3a nota", position = new[] { 0.5, 0.5 } } }
            });
            Assert.Equal(2, (int)r["linesCreated"]);
            var view = f.All<ViewDrafting>().Single(v => v.Name == viewName);
            // Counts curve elements owned by or visible in the new view: the two requested lines.
            Assert.Equal(2, new FilteredElementCollector(f.Doc, view.Id).OfClass(typeof(CurveElement)).Count());
            Assert.Single(new FilteredElementCollector(f.Doc, view.Id).OfClass(typeof(TextNote)));
        }

        [Fact]
        public async Task CreateDetailItemFamily_SavesAndLoadsFamilyWithThreeTypes()
        {
            // Makes sure a file exists at that Spanish metric detail-item template path before the
            // call.
            File.WriteAllText(@"C:\ProgramData\Autodesk\RVT 2026\Family Templates\Spanish\Elemento de detalle métrico.rft", "{}");
            string familyName = "H3A_DET_" + AddinFixture.Tag(), outputDir = Path.Combine(Path.GetTempPath(), "h3a-familias");
            var r = await f.Post("/create_detail_item_family", new { familyName, outputDir });
            Assert.Equal("success", (string)r["status"]);
            // The family is saved as an .rfa in outputDir and must also appear loaded in the
            // document.
            Assert.True(File.Exists(Path.Combine(outputDir, familyName + ".rfa")));
            var family = f.All<Family>().Single(x => x.Name == familyName);
            var types = family.GetFamilySymbolIds().Select(id => f.Doc.GetElement(id).Name).ToList();
            Assert.Equal(3, types.Count);
            Assert.Contains("REG-80x80 Rejilla Irving", types);
        }
    }
}
