/*
 * Checks the plug-in's lifetime and its palettes in the test host. Between Initialize and
 * Terminate, the interaction manager reports each change of drawing units through
 * ProjectUnitsChanged. An AutoHidePaletteSet hides while no document is active and remembers its
 * visibility under its id.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Plugin;
using Plugin.dataStructures;
using repoInterface;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plugin.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Initialize_WithoutRibbon_FollowsTheDocumentsUntilTerminate()
        {
            var plugin = new Civil3DPlugin();
            plugin.Initialize();
            var changes = new List<Units>();
            Host.PalettesManager(plugin).ProjectUnitsChanged += (sender, e) => changes.Add(e.Units);

            Host.Open("units Feet");
            plugin.Terminate();
            // This drawing is opened after Terminate, so it must not add METRES to the list.
            Host.Open("units Meters");

            Assert.Equal(new List<Units> { Units.FEET }, changes);
        }

        [Fact]
        public void ProjectUnits_AreTheDrawingsAndTheirChangeIsToldOnce()
        {
            var plugin = new Civil3DPlugin();
            plugin.Initialize();
            var palettesManager = Host.PalettesManager(plugin);
            var changes = new List<Units>();
            palettesManager.ProjectUnitsChanged += (sender, e) => changes.Add(e.Units);
            try
            {
                var document = Host.Open("units Millimeters");
                // Re-activating the unchanged document must not report MILLIMETRES a second time.
                Host.Activate(document);
                // INSUNITS 2 is feet among AutoCAD's unit codes.
                CoreApplication.SetSystemVariable("INSUNITS", 2);
                Host.Activate(document);

                Assert.Equal(Units.FEET, palettesManager.GetProjectUnits());
                Assert.Equal(new List<Units> { Units.MILLIMETRES, Units.FEET }, changes);
            }
            finally
            {
                // Terminate runs even after a failed assertion, so the shared host does not keep a
                // plug-in from this test.
                plugin.Terminate();
            }
        }

        [Fact]
        public void AutoHidePaletteSet_HidesOnTheStartPageAndKeepsItsVisibilityAcrossARestart()
        {
            var document = Host.Open();
            var id = Guid.NewGuid();
            var palette = new AutoHidePaletteSet("Issues", id) { Visible = true };

            // Having no active document stands for the start page.
            Application.DocumentManager.MdiActiveDocument = null;
            Assert.False(palette.Visible);
            Host.Activate(document);
            Assert.True(palette.Visible);

            palette.Dispose();
            // A new set with the same id after Dispose is expected to know that the first set was
            // visible when it closed.
            var restarted = new AutoHidePaletteSet("Issues", id) { Visible = true };
            Assert.True(restarted.WasVisibleBeforeSoftwareClose);
        }
    }
}
