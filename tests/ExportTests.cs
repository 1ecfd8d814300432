/*
 * Runs whole exports through Civil3DInteractionManager.ExportToFile on drawings opened in the test
 * host and checks the scene that gets written. xUnit builds a new instance for each test, so every
 * test gets fresh fields and its own temporary output file, which Dispose removes. Export reads
 * that file back into BIMDataExporter.Scene, which works because the stub exporter serializes
 * exactly that class. Children then walks the parent ids to find the nodes under a named node. The
 * tests read the results right after the call, so they rely on the export having finished and
 * called back by then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using Plugin.dataStructures;
using PluginResources.dataStructures;
using PluginResources.Utility;
using repoInterface;
using RepoFileExporter;
using Xunit;
using Exception = System.Exception;

namespace Plugin.Tests
{
    public class ExportTests : IDisposable
    {
        private readonly Civil3DInteractionManager palettesManager = new Civil3DInteractionManager();
        /// <summary>
        /// Path.GetTempFileName already creates an empty file, which the cancel test relies on to
        /// show that nothing was written. Single tests change Units before exporting.
        /// </summary>
        private readonly ExportOptions options = new ExportOptions { FilePath = Path.GetTempFileName(), LevelOfDetail = LevelOfDetail.HIGH, Units = Units.METRES };
        private readonly List<float> progress = new List<float>();
        /// <summary>
        /// Both are set only by the completion callback; Export fails at once if error is not null.
        /// </summary>
        private ExportResults results;
        private Exception error;

        public void Dispose() => File.Delete(options.FilePath);

        private BIMDataExporter.Scene Export()
        {
            palettesManager.ExportToFile(options, progress.Add, message => { }, (r, e) => { results = r; error = e; });
            Assert.Null(error);
            // Deserializing gives new objects, so nodes, materials and geometries can only be
            // matched through their indices.
            return JsonConvert.DeserializeObject<BIMDataExporter.Scene>(File.ReadAllText(options.FilePath));
        }

        /// <summary>
        /// Single throws unless exactly one node has that name, so the parent names used here must
        /// be unique. Children come back in node order, which is the order the exporter added them.
        /// </summary>
        private static BIMDataExporter.Node[] Children(BIMDataExporter.Scene scene, string parent) =>
            scene.nodes.Where(n => n.parent == scene.nodes.Single(p => p.name == parent).id).ToArray();

        [Fact]
        public void ExportToFile_WritesLayersEntitiesAndBlocksUnderTheRootNode()
        {
            Host.OpenSample();
            options.Units = Units.MILLIMETRES;

            var scene = Export();

            var root = scene.nodes[0];
            // The root has no parent (-1), and its first matrix entry carries the unit scale: 1000
            // when exporting in millimetres.
            Assert.Equal(new[] { -1, 1000 }, new[] { root.parent, (int)root.matrix[0] });
            // The root's children are expected to be the three layers, in this order.
            Assert.Equal(new[] { "0", "Roads", "Structures" }, Children(scene, root.name).Select(n => n.name));
            var roads = Children(scene, "Roads");
            Assert.Equal(4, roads.Length);
            var line = scene.geometries[roads[0].geometry];
            // The first road is a line from (0,0,0) to (40,0,0): six coordinates for two points.
            Assert.Equal(new List<double> { 0, 0, 0, 40, 0, 0 }, line.vertices);
            // Colour bytes are scaled to 0..1 and get alpha 1, so 200 becomes 200/255, about
            // 0.784.
            Assert.Equal(new List<float> { 200 / 255f, 40 / 255f, 40 / 255f, 1 }, scene.materials[line.materialId].diffuse);
            // Metadata comes back as strings, so the length 40 is compared as "40".
            Assert.Equal("40", roads[0].metadata["Length"]);
            // The second road has four points of three coordinates each.
            Assert.Equal(4 * 3, scene.geometries[roads[1].geometry].vertices.Count);
            Assert.Equal(new[] { "lines", "triangles", "triangles" }, Children(scene, "Structures").Take(3).Select(n => scene.geometries[n.geometry].type));
            // The nodes other than the root that carry a matrix are expected to have fourth matrix
            // entries of 5, 5, 35 and 35.
            var lamps = scene.nodes.Where(n => n.matrix != null && n.parent != -1).ToArray();
            Assert.Equal(new double[] { 5, 5, 35, 35 }, lamps.Select(n => n.matrix[3]));
            // The sample's single DBText entity is listed as unsupported, and only 9 of the 13
            // entities are processed.
            Assert.Single(results.UnsupportedTypes["DBText"]);
            Assert.Equal(13, results.TotalEntities);
            Assert.Equal(9, results.ProcessedEntities);
            // OrderBy is stable, so this holds only if no progress report is lower than the one
            // before it.
            Assert.Equal(progress.OrderBy(p => p), progress);
        }

        [Fact]
        public void CancelExport_DuringAnExport_EndsIt()
        {
            Host.OpenSample();

            // Cancelling inside the first progress report must stop the export before anything
            // reaches the file; only the error is recorded.
            palettesManager.ExportToFile(options, p => palettesManager.CancelExport(), message => { }, (r, e) => error = e);

            Assert.Equal("Exporting was cancelled by the user", error.Message);
            // FileInfo.Length needs the file to exist, so this shows the cancelled export neither
            // wrote to the temp file nor deleted it.
            Assert.Equal(0, new FileInfo(options.FilePath).Length);
        }

        [Fact]
        public void Materials_ComeFromTheLayerTheInsertOrTheEntitysMaterial()
        {
            // Layer L is red; block B holds one line; then an insert of B, a box and another line,
            // all on L.
            var document = Host.Open("layer L 255 0 0", "block B", "line L 0 0 0 1 0 0", "end", "insert L B 0 0 0", "box L 0 0 0 1 1 1", "line L 0 0 0 0 1 0");
            var db = document.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var insert = Host.ModelSpace<BlockReference>(document).Single();
                insert.Color = Color.FromRgb(0, 0, 255);
                var block = (BlockTableRecord)tr.GetObject(insert.BlockTableRecord, OpenMode.ForRead);
                ((Entity)tr.GetObject(block.Single(), OpenMode.ForRead)).Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                // Opacity 0.25 is expected as transparency 0.75, and reflectivity 0.5 as shininess
                // 0.5.
                var material = new Material
                {
                    Name = "Concrete",
                    Diffuse = new MaterialDiffuseComponent(new MaterialColor(new EntityColor(0, 255, 0))),
                    Specular = new MaterialSpecularComponent(new MaterialColor(new EntityColor(0, 0, 0))),
                    Ambient = new MaterialColor(new EntityColor(255, 255, 255)),
                    Opacity = new MaterialOpacityComponent(0.25),
                    Reflectivity = 0.5
                };
                ((DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite)).SetAt(material.Name, material);
                // Only the box gets the Concrete material; the free line is coloured blue directly
                // on the next line.
                Host.ModelSpace<Solid3d>(document).Single().MaterialId = material.ObjectId;
                Host.ModelSpace<Line>(document).Single().Color = Color.FromRgb(0, 0, 255);
            }

            var scene = Export();

            // The children of L are the insert, the box and the line, in drawing order; each is
            // mapped to the material its geometry points to.
            var materials = Children(scene, "L").Select(n => scene.materials[scene.geometries[n.geometry].materialId]).ToArray();
            Assert.Equal(new List<float> { 0, 0, 1, 1 }, materials[0].diffuse);
            Assert.Equal(new List<float> { 0, 1, 0, 1 }, materials[1].diffuse);
            Assert.Equal(new List<float> { 1, 1, 1, 1 }, materials[1].ambient);
            Assert.Equal(new[] { 0.75f, 0.5f }, new[] { materials[1].transparency, materials[1].shininess });
            // Same holds because both come from one list element: the blue of the insert and the
            // blue of the line share one material. With the green one, that makes two materials,
            // and the layer's red is never stored.
            Assert.Same(materials[0], materials[2]);
            Assert.Equal(2, scene.materials.Count);
        }

        [Fact]
        public void ShortCurves_AreInterpolatedWithTheFallbackNumberOfPoints()
        {
            Host.Open("layer L 255 0 0", "line L 0 0 0 10000 0 0", "circle L 0 0 0 0.1");

            var scene = Export();

            Assert.Equal(301 * 3, scene.geometries[Children(scene, "L")[1].geometry].vertices.Count);
        }
    }
}
