/*
 * Checks the add-in's geometry export and incremental sync endpoints against the fixture model:
 * full and per-level exports, the electrical export, and sync deltas keyed by the model revision
 * counter. The shared fixture model keeps changes from other tests, so each test reads the current
 * revision first and works relative to it. AssertMesh checks mesh shape. Ids accepts both bare ids
 * and element objects, so added, modified and deleted lists can be compared the same way.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitMcpAddin.Tests
{
    // Exportación de geometría y sincronización incremental (issue 6).
    [Collection("Addin")]
    public class GeometrySyncTests
    {
        private readonly AddinFixture _f;
        public GeometrySyncTests(AddinFixture f) { _f = f; }

        /// <summary>
        /// currentRevision rises by one per committed model change, as the move test and the
        /// MaxHistory loop check.
        /// </summary>
        private async Task<long> Revision() => (long)(await _f.Get("/sync_status"))["currentRevision"];

        /// <summary>
        /// Accepts lists of bare ids or of objects with an id field, so any sync or export list can
        /// be compared by id.
        /// </summary>
        private static List<long> Ids(JToken list) => list.Select(t => t.Type == JTokenType.Object ? (long)t["id"] : (long)t).ToList();

        private static void AssertMesh(JToken mesh)
        {
            // Vertices are flat x,y,z triples and indices are flat triangles, so both lengths must
            // be multiples of 3 and every index must be below the vertex count. For example, 12
            // numbers give 4 vertices, so valid indices are 0 to 3.
            var v = mesh["vertices"].Select(x => (double)x).ToList();
            var i = mesh["indices"].Select(x => (int)x).ToList();
            Assert.True(v.Count > 0 && v.Count % 3 == 0 && i.Count > 0 && i.Count % 3 == 0);
            Assert.True(i.All(ix => ix >= 0 && ix < v.Count / 3));
        }

        private async Task<JArray> Levels() => (JArray)(await _f.Get("/get_levels"))["levels"];

        [Fact]
        public async Task ExportAll_ListsModelElementsWithMeshesAndLevels()
        {
            var res = await _f.Get("/export_level_geometry?level=all");
            Assert.Equal("success", (string)res["status"]);
            Assert.True((bool)res["fullSnapshot"]);
            // The export's revision must equal sync_status, so a client can start syncing from it.
            Assert.Equal(await Revision(), (long)res["currentRevision"]);
            // Levels must come in the same order and with the same names as get_levels.
            Assert.Equal((await Levels()).Select(l => (string)l["name"]), res["levels"].Select(l => (string)l["name"]));
            var elements = (JArray)res["elements"];
            Assert.NotEmpty(elements);
            foreach (var e in elements)
            {
                Assert.NotEmpty(e["submeshes"]);
                foreach (var sm in e["submeshes"]) AssertMesh(sm);
            }
            Assert.NotEmpty(res["grids"]);
        }

        [Fact]
        public async Task ExportLevel_PicksElementsNearThatLevel()
        {
            var levels = await Levels();
            // Requires a level with this exact name in the fixture model.
            var low = levels.First(l => (string)l["name"] == "00. Planta Baja");
            // Picks the first level at least 6 m above the low one, the gap that the assertions
            // below depend on.
            var high = levels.First(l => (double)l["elevationM"] >= (double)low["elevationM"] + 6);
            var all = (JArray)(await _f.Get("/export_level_geometry?level=all"))["elements"];
            // Each element's host level comes from the full export.
            List<long> HostedOn(JToken lvl) => all.Where(e => (long)e["levelId"] == (long)lvl["id"]).Select(e => (long)e["id"]).ToList();

            // Level names are URL-escaped because they contain spaces.
            var lowExp = await _f.Get("/export_full_geometry?level=" + System.Uri.EscapeDataString((string)low["name"]));
            var highExp = await _f.Get("/export_full_geometry?level=" + System.Uri.EscapeDataString((string)high["name"]));
            Assert.Equal((string)low["name"], (string)lowExp["level"]["name"]);
            Assert.Equal((string)high["name"], (string)highExp["level"]["name"]);
            var lowWalls = Ids(lowExp["walls"]);
            var highWalls = Ids(highExp["walls"]);
            Assert.NotEmpty(lowWalls);
            foreach (var w in lowExp["walls"]) AssertMesh(w["mesh"]);
            // Cada muro sale en la exportación de su nivel y no en la del otro (6 m o más más arriba).
            var walls = lowWalls.Union(highWalls).ToList();
            // Only walls exported for either level are compared, so hosted elements that are not
            // walls stay out.
            var hostedLow = HostedOn(low).Intersect(walls).ToList();
            var hostedHigh = HostedOn(high).Intersect(walls).ToList();
            Assert.NotEmpty(hostedLow);
            Assert.NotEmpty(hostedHigh);
            Assert.All(hostedLow, id => { Assert.Contains(id, lowWalls); Assert.DoesNotContain(id, highWalls); });
            Assert.All(hostedHigh, id => { Assert.Contains(id, highWalls); Assert.DoesNotContain(id, lowWalls); });

            // The tool call with levelName must resolve the same level as the HTTP route.
            var tool = await _f.CallTool("export_level_geometry", new { levelName = (string)high["name"] });
            Assert.Equal((string)high["name"], (string)tool["level"]["name"]);
        }

        [Fact]
        public async Task ExportElectrical_ListsInstallationsAndReferenceBodies()
        {
            var res = await _f.Get("/export_electrical_geometry");
            Assert.Equal("success", (string)res["status"]);
            // The electrical export lists as many levels as get_levels.
            Assert.Equal((await Levels()).Count, res["levels"].Count());
            var kinds = new[] { "cableTrays", "conduits", "equipment", "lighting" };
            Assert.All(kinds, k => Assert.NotEmpty(res[k]));
            var installations = kinds.SelectMany(k => res[k]).ToList();
            // ghostWalls are the reference bodies, and each carries a mesh just like the
            // installations.
            Assert.NotEmpty(res["ghostWalls"]);
            foreach (var e in installations.Concat(res["ghostWalls"])) AssertMesh(e["mesh"]);
        }

        [Fact]
        public async Task Sync_AfterMove_ListsTheMovedElementWithItsNewGeometry()
        {
            var before = (JArray)(await _f.Get("/export_level_geometry?level=all"))["elements"];
            // Takes the first element that has geometry, so the move can be measured on its
            // vertices.
            var elem = before.First(e => e["submeshes"].Any());
            long elemId = (long)elem["id"];
            // Every third vertex value is an x coordinate; the minimum is the element's smallest x
            // before the move.
            double minX = elem["submeshes"].SelectMany(s => s["vertices"].Where((x, i) => i % 3 == 0)).Min(x => (double)x);

            long r0 = await Revision();
            // dx 250 must shift the exported x by 0.248 to 0.252, so the exported coordinates are
            // a thousandth of dx.
            var mv = await _f.Post("/move_elements", new { elementIds = new[] { elemId }, dx = 250 });
            Assert.Equal(1, (int)mv["moved"]);
            // One move adds exactly one revision.
            Assert.Equal(r0 + 1, await Revision());

            // The move is the only change since r0, so modified must list it while added and
            // deleted stay empty.
            var sync = await _f.Get($"/sync_changes?sinceRevision={r0}");
            Assert.True((bool)sync["isDelta"]);
            Assert.Contains(elemId, Ids(sync["modified"]));
            Assert.Empty(sync["added"]);
            Assert.Empty(sync["deleted"]);
            var mesh = sync["modified"].First(e => (long)e["id"] == elemId)["mesh"];
            AssertMesh(mesh);
            double newMinX = mesh["vertices"].Where((x, i) => i % 3 == 0).Min(x => (double)x);
            Assert.InRange(newMinX - minX, 0.248, 0.252);

            // POST /sync with the revision in the body returns the same delta as the query route.
            var byBody = await _f.Post("/sync", new { revision = r0 });
            Assert.Contains(elemId, Ids(byBody["modified"]));
            // Asking from the newest revision reports upToDate with nothing modified.
            var upToDate = await _f.Get($"/sync_changes?sinceRevision={r0 + 1}");
            Assert.True((bool)upToDate["upToDate"]);
            Assert.Empty(upToDate["modified"]);
        }

        [Fact]
        public async Task Sync_DeltaRules_AddedThenDeletedAndRevisionsOutsideHistory()
        {
            // Añadido y borrado dentro de la ventana: solo figura como borrado.
            long r0 = await Revision();
            // Two levels are added in one request, and one of them is deleted right after.
            await _f.Post("/create_levels", new { levels = new[] { new { name = "GS Temporal", elevation = 80.0 }, new { name = "GS Queda", elevation = 83.0 } } });
            var levels = await Levels();
            long temp = (long)levels.First(l => (string)l["name"] == "GS Temporal")["id"];
            long kept = (long)levels.First(l => (string)l["name"] == "GS Queda")["id"];
            await _f.Post("/delete_elements", new { elementIds = new[] { temp } });
            var sync = await _f.Get($"/sync_changes?sinceRevision={r0}");
            Assert.True((bool)sync["isDelta"]);
            Assert.Contains(kept, Ids(sync["added"]));
            Assert.DoesNotContain(temp, Ids(sync["added"]));
            Assert.DoesNotContain(temp, Ids(sync["modified"]));
            // An element added and then deleted within the window is reported only as deleted.
            Assert.Contains(temp, Ids(sync["deleted"]));

            // Revisiones que el historial no cubre: el modelo completo.
            foreach (long since in new[] { 0L, await Revision() + 100 })
            {
                // Revision 0 and a revision beyond the current one are not in the history, so the
                // whole model is returned.
                var full = await _f.Get($"/sync_changes?sinceRevision={since}");
                Assert.True((bool)full["fullSnapshot"]);
                Assert.False((bool)full["isDelta"]);
                Assert.NotEmpty(full["walls"]);
            }

            // Más cambios que el historial: la revisión de partida queda fuera, la penúltima no.
            long moving = (long)(await _f.Get("/export_level_geometry?level=all"))["elements"][0]["id"];
            long r1 = await Revision();
            await _f.RunOnRevitThread(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                // MaxHistory + 2 separate transactions push r1 out of the history; alternating up
                // and down in z keeps the element within one unit of its start.
                for (int n = 0; n < ModelChangeTracker.MaxHistory + 2; n++)
                {
                    using var tx = new Transaction(doc, "GS mover");
                    tx.Start();
                    ElementTransformUtils.MoveElement(doc, new ElementId(moving), new XYZ(0, 0, n % 2 == 0 ? 1 : -1));
                    tx.Commit();
                }
            });
            long r2 = await Revision();
            // Each committed transaction adds exactly one revision.
            Assert.Equal(r1 + ModelChangeTracker.MaxHistory + 2, r2);
            // r1 has fallen out of the history, so a full snapshot comes back, while r2 - 1 is
            // still covered and yields a delta that includes the moved element.
            Assert.True((bool)(await _f.Get($"/sync_changes?sinceRevision={r1}"))["fullSnapshot"]);
            var last = await _f.Get($"/sync_changes?sinceRevision={r2 - 1}");
            Assert.True((bool)last["isDelta"]);
            Assert.Contains(moving, Ids(last["modified"]));
        }
    }
}
