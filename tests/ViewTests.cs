/*
 * Tests the round trip between Civil 3D views and alsaTor viewpoints. SaveViewPoint turns the
 * current view and its section into a Viewpoint in the asked units and alsaTor axes. MoveViewpoint
 * sets the view back in the drawing's units and replaces its own live section, and
 * CivilSectionConverter builds a section box from clips. A Civil point (x, y, z) becomes alsaTor
 * (x, z, -y), as the last test pins down, which is the key to the expected numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Plugin.dataStructures;
using Plugin.Utils;
using repoInterface;
using repoInterface.dataTypes.customTickets;
using Xunit;
using Exception = System.Exception;

namespace Plugin.Tests
{
    public class ViewTests
    {
        /// <summary>
        /// A metres drawing with a 10 by 20 by 30 box, shared by the tests that need some geometry.
        /// </summary>
        private static readonly string[] Drawing = { "units Meters", "layer L 255 0 0", "box L 0 0 0 10 20 30" };
        private readonly Civil3DInteractionManager palettesManager = new Civil3DInteractionManager();

        /// <summary>
        /// Returns null if the callback has not run by the time SaveViewPoint returns.
        /// </summary>
        private Viewpoint SaveView(Units units = Units.METRES)
        {
            Viewpoint saved = null;
            palettesManager.SaveViewPoint(units, viewpoint => saved = viewpoint);
            return saved;
        }

        /// <summary>
        /// In these tests direction -1 keeps the side where normal·p + distance is positive: normal
        /// (1,0,0) with distance -5 keeps x ≥ 5.
        /// </summary>
        private static Clip Clip(double x, double y, double z, double distance, int direction) =>
            new Clip { normal = new List<double> { x, y, z }, distance = distance, clipDirection = direction };

        private static void AssertBounds(Entity entity, Point3d min, Point3d max)
        {
            // Bounds.Value throws if the entity has no bounds.
            Assert.Equal(min, entity.Bounds.Value.MinPoint);
            Assert.Equal(max, entity.Bounds.Value.MaxPoint);
        }

        [Fact]
        public void SaveViewPoint_VolumeSection_GivesSixClipsThatMoveViewpointTurnsBackIntoTheSameBox()
        {
            var document = Host.Open(Drawing.Concat(new[] { "section volume 1 2 3 6 2 3 6 9 3 1 9 3 0 0 1 4 2", "view parallel 5 5 100 5 5 0 0 1 0 40 40" }).ToArray());
            var original = Host.ModelSpace<Section>(document).Single();

            var saved = SaveView(Units.MILLIMETRES);
            // The camera at (5,5,100) m becomes (5000,5000,100000) mm, and then (x, z, -y) =
            // (5000,100000,-5000).
            Assert.Equal(new List<double> { 5000, 100000, -5000 }, saved.position);
            // Looking along civil -z gives alsaTor (0,-1,0).
            Assert.Equal(new List<double> { 0, -1, 0 }, saved.view_dir);
            Assert.Equal(6, saved.clippingPlanes.Count);
            // The face at x = 1 m: with normal (1,0,0), 1000 + (-1000) = 0 in millimetres.
            Assert.Equal(-1000, saved.clippingPlanes.Single(c => c.normal[0] == 1).distance);
            // The 40 m view width is saved as 40000 mm.
            Assert.Equal(40000, saved.orthographicSize);

            palettesManager.MoveViewpoint(new View { camera = new Camera { type = "orthographic", position = saved.position, forward = saved.view_dir, up = saved.up, size = saved.orthographicSize }, clippingPlanes = saved.clippingPlanes }, Units.MILLIMETRES);
            // Converted back from millimetres, the view width is 40 again in the drawing's metres.
            Assert.Equal(40, document.Editor.GetCurrentView().FieldWidth);
            // The user's own section stays; the view brings a new live section with the same box.
            var moved = Host.ModelSpace<Section>(document).Single(s => s != original);
            Assert.True(moved.IsLiveSectionEnabled);
            AssertBounds(moved, new Point3d(1, 2, 1), new Point3d(6, 9, 7));
        }

        [Fact]
        public void SaveViewPoint_PlaneSection_GivesOneClipOnItsViewingSide()
        {
            var document = Host.Open(Drawing.Concat(new[] { "section plane 0 0 0 10 0 0 0 0 1" }).ToArray());
            var section = Host.ModelSpace<Section>(document).Single();

            // The alsaTor normal (0,0,1) is civil (0,-1,0), which fits the section line along
            // civil x at y = 0.
            var clip = SaveView().clippingPlanes.Single();
            Assert.Equal(new List<double> { 0, 0, 1 }, clip.normal);
            Assert.Equal(-1, clip.clipDirection);

            // Turning the section's viewing direction to +y flips the clip direction from -1 to 1.
            section.ViewingDirection = new Vector3d(0, 1, 0);
            Assert.Equal(1, SaveView().clippingPlanes.Single().clipDirection);
        }

        [Theory]
        [InlineData("section plane 0 0 0 10 0 0 0 0 1", "section plane 0 5 0 10 5 0 0 0 1", "Too many section planes")]
        [InlineData("section volume 0 0 0 5 0 0 5 5 1 0 5 0 0 0 1 1 1", null, "not planar")]
        [InlineData("section plane 0 0 0 10 0 0 1 0 1", null, "not planar")]
        public void SaveViewPoint_UnsupportedSections_EndInTheirMessage(string section, string otherSection, string message)
        {
            // A null second section becomes an empty drawing line.
            Host.Open(Drawing.Concat(new[] { section, otherSection ?? "" }).ToArray());

            // Assert.Throws needs exactly System.Exception, so a derived exception type would fail
            // these cases.
            var error = Assert.Throws<Exception>(() => SaveView());
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void MoveViewpoint_SetsTheCameraInTheDrawingsUnitsAndReplacesItsLiveSection()
        {
            // The drawing is in millimetres while the view below is given in metres.
            var document = Host.Open("units Millimeters", "layer L 255 0 0", "box L 0 0 0 10000 20000 30000");
            var view = new View
            {
                camera = new Camera { type = "perspective", position = new List<double> { 1, 2, 3 }, forward = new List<double> { 0, 0, -1 }, up = new List<double> { 0, 1, 0 }, size = 5 },
                clippingPlanes = new List<Clip> { Clip(1, 0, 0, -2, -1), Clip(-1, 0, 0, 8, -1) }
            };

            palettesManager.MoveViewpoint(view, Units.METRES);
            var first = Host.ModelSpace<Section>(document).Single();
            // A second move to the same view has to erase the live section made by the first.
            palettesManager.MoveViewpoint(view, Units.METRES);

            var current = document.Editor.GetCurrentView();
            Assert.True(current.IsPerspective);
            // The alsaTor point (1,2,3) m is civil (1,-3,2), times 1000 for millimetres.
            Assert.Equal(new Point3d(1000, -3000, 2000), current.Position);
            // The alsaTor up (0,1,0) is civil (0,0,1).
            Assert.Equal(new Vector3d(0, 0, 1), current.UpVector);
            Assert.True(first.IsErased);
            // The user deletes the live section, then moves to the view again.
            Host.ModelSpace<Section>(document).Single().Erase(true);
            palettesManager.MoveViewpoint(view, Units.METRES);
            // The clips keep x from 2 m to 8 m, that is 2000 to 8000 mm, while y and z span the
            // drawing's box. The section is rebuilt even though the user erased the previous one.
            AssertBounds(Host.ModelSpace<Section>(document).Single(), new Point3d(2000, 0, 0), new Point3d(8000, 20000, 30000));
        }

        [Fact]
        public void GetScreenshot_SavesTheWindowAsAPng()
        {
            Host.Open(Drawing);
            string path = null;

            // The callback receives the path of the saved image.
            palettesManager.GetScreenshot(p => path = p);

            // Image.FromFile keeps the file locked until the image is disposed, so the delete
            // comes after the using block.
            using (var image = Image.FromFile(path))
            {
                Assert.Equal(new Size(1280, 720), image.Size);
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, image.RawFormat);
            }
            File.Delete(path);
        }

        [Fact]
        public void SectionConverter_FillsMissingPlanesFromTheBoxOnTheKeptSide()
        {
            var box = new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 10, 10));

            // One clip keeps x ≥ 5; the other five faces are taken from the box.
            AssertBounds(CivilSectionConverter.Convert(new List<Clip> { Clip(1, 0, 0, -5, -1) }, box), new Point3d(5, 0, 0), new Point3d(10, 10, 10));
            // alsaTor y = 2 and y = 8 are civil z = 2 and z = 8, while x and y keep the box's
            // 0..10.
            AssertBounds(CivilSectionConverter.Convert(new List<Clip> { Clip(0, 1, 0, -2, -1), Clip(0, -1, 0, 8, -1) }, box), new Point3d(0, 0, 2), new Point3d(10, 10, 8));
            // With direction 1, each clip keeps its other side, x < 2 and x > 8, and the converter
            // is expected to throw with "flipped" in its message.
            var error = Assert.Throws<Exception>(() => CivilSectionConverter.Convert(new List<Clip> { Clip(1, 0, 0, -2, 1), Clip(-1, 0, 0, 8, 1) }, box));
            Assert.Contains("flipped", error.Message);
        }

        [Fact]
        public void Conversions_BetweenCivilAndAlsaTor_GoBothWays()
        {
            foreach (Units units in Enum.GetValues(typeof(Units)))
            {
                // Every alsaTor unit survives a round trip through the AutoCAD units.
                Assert.Equal(units, units.ToAutocadUnits().ToRepoUnits());
            }
            // Inches have no alsaTor unit, so they become UNDEFINED.
            Assert.Equal(Units.UNDEFINED, UnitsValue.Inches.ToRepoUnits());

            var point = new Point3d(1, 2, 3);
            // (x, y, z) becomes (x, z, -y).
            Assert.Equal(new List<double> { 1, 3, -2 }, point.CivilToRepoApiPoint());
            Assert.Equal(point, point.CivilToRepoApiPoint().RepoApiToCivilPoint());
            Assert.Equal(new Vector3d(1, -3, 2).ToArray(), new List<double> { 1, 2, 3 }.RepoApiToCivilVector().ToArray());
            Assert.Equal(new List<double> { 1, 3, -2 }, new Vector3d(1, 2, 3).CivilToRepoApiVector());
            Assert.Equal(new Point3d(1000, 2000, 3000), point.ConvertToUnits(UnitsValue.Meters, UnitsValue.Millimeters));
            // An undefined source unit leaves the point unscaled.
            Assert.Equal(point, point.ConvertToUnits(UnitsValue.Undefined, UnitsValue.Millimeters));
        }
    }
}
