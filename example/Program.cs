// The example: it plays Civil 3D's part. It opens a drawing, loads the plug-in, does one user action through the
// Civil3DInteractionManager that Initialize hands to the palettes, prints what came back, and unloads the plug-in.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Exception = System.Exception;
using Plugin;
using PluginResources.dataStructures;
using PluginResources.Utility;
using repoInterface;

namespace Civil3DHost
{
    /// <summary>
    /// Plays the host from the command line. It builds the drawing, starts the plug-in, runs one
    /// action against the plug-in's interaction manager and maps the outcome to an exit code.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "usage: Civil3DHost <drawing file> units | saveview [units] | goto <view file> [units] | screenshot | export <file> [level of detail] [units]";

        /// <summary>
        /// Exit codes: 2 when fewer than two arguments are given, 1 when the action reports failure
        /// or anything throws, and 0 otherwise. Terminate runs in finally on every path past the
        /// argument check.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            var plugin = new Civil3DPlugin();
            try
            {
                // The drawing is active before Initialize runs. Setting MdiActiveDocument raises
                // the activation events along the way.
                Application.DocumentManager.MdiActiveDocument = Drawing.Open(File.ReadAllLines(args[0]));
                plugin.Initialize();
                // The palettes get the interaction manager that Initialize made.
                var palettesManager = (IProgramInteractionManager)typeof(Civil3DPlugin).GetField("cim", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
                // A false from Run gives exit code 1. Run has already printed its own reason, such
                // as the usage text or an export error.
                return Run(palettesManager, args) ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: " + e.Message);
                return 1;
            }
            finally
            {
                plugin.Terminate();
            }
        }

        /// <summary>
        /// Reads an optional enum argument by position, case-insensitively, falling back to the
        /// default when the argument is absent. For example, "saveview metres" gives Units.METRES,
        /// and a name that does not parse throws ArgumentException, which Main reports as an error.
        /// </summary>
        private static T Argument<T>(string[] args, int index, T otherwise) =>
            args.Length > index ? (T)Enum.Parse(typeof(T), args[index], true) : otherwise;

        /// <summary>
        /// Prints at most six decimals, with trailing zeros dropped and an invariant decimal point:
        /// 2.0 gives "2" and 0.1234567 gives "0.123457".
        /// </summary>
        private static string Xyz(IEnumerable<double> values) => string.Join(" ", values.Select(v => v.ToString("0.######", CultureInfo.InvariantCulture)));

        private static bool Run(IProgramInteractionManager palettesManager, string[] args)
        {
            // Main guarantees args[1] exists. "goto" and "export" read args[2] unchecked, so a
            // missing file argument throws out to Main's catch.
            switch (args[1])
            {
                case "units":
                    Console.WriteLine("units " + palettesManager.GetProjectUnits());
                    return true;
                case "saveview":
                    palettesManager.SaveViewPoint(Argument(args, 2, Units.METRES), viewpoint =>
                    {
                        // Prints the same "camera" and "clip" line formats that Drawing.ReadView
                        // reads, so a saved view can be written to a file and fed back through
                        // "goto".
                        Console.WriteLine($"camera {(viewpoint.IsPerspective ? "perspective" : "orthographic")} {Xyz(viewpoint.position)} {Xyz(viewpoint.view_dir)} {Xyz(viewpoint.up)} {Xyz(new[] { viewpoint.orthographicSize })}");
                        // A null clip list prints no "clip" lines.
                        foreach (var clip in viewpoint.clippingPlanes ?? new List<Clip>())
                        {
                            Console.WriteLine($"clip {Xyz(clip.normal)} {Xyz(new[] { clip.distance, clip.clipDirection })}");
                        }
                    });
                    return true;
                case "goto":
                    // The view file's units default to METRES unless a fourth argument names
                    // others.
                    palettesManager.MoveViewpoint(Drawing.ReadView(File.ReadAllLines(args[2])), Argument(args, 3, Units.METRES));
                    PrintView();
                    return true;
                case "screenshot":
                    palettesManager.GetScreenshot(path =>
                    {
                        // The image is opened only to report its size, and disposing it releases
                        // the file that GDI+ holds open while a Bitmap lives.
                        using (var image = new Bitmap(path))
                        {
                            Console.WriteLine($"screenshot {path} {image.Width}x{image.Height}");
                        }
                    });
                    return true;
                case "export":
                    return Export(palettesManager, args);
                default:
                    // An unknown action prints the usage text and fails with exit code 1.
                    Console.Error.WriteLine(Usage);
                    return false;
            }
        }

        // What the drawing now shows, and the live section, if any.
        private static void PrintView()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            var view = document.Editor.GetCurrentView();
            Console.WriteLine($"view {(view.IsPerspective ? "perspective" : "parallel")} position {view.Position} target {view.Target} up {view.UpVector} field {Xyz(new[] { view.FieldWidth, view.FieldHeight })}");
            // Selects section objects by their DXF name. An empty selection can come back with a
            // null Value, which is why the loop falls back to an empty array.
            var sections = document.Editor.SelectAll(new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "SECTIONOBJECT") }));
            foreach (var id in sections.Value?.GetObjectIds() ?? new ObjectId[0])
            {
                // Each section is read in its own transaction, which is disposed without a commit
                // because nothing is changed.
                using (var tr = document.Database.TransactionManager.StartTransaction())
                {
                    var section = (Section)tr.GetObject(id, OpenMode.ForRead);
                    Console.WriteLine($"section {section.State} live {section.IsLiveSectionEnabled} boundary {string.Join(", ", section.Boundary)} vertical {section.VerticalDirection} above {Xyz(new[] { section.TopPlane })} below {Xyz(new[] { section.BottomPlane })}");
                }
            }
        }

        private static bool Export(IProgramInteractionManager palettesManager, string[] args)
        {
            var options = new ExportOptions
            {
                FilePath = args[2],
                LevelOfDetail = Argument(args, 3, LevelOfDetail.MEDIUM),
                Units = Argument(args, 4, palettesManager.GetProjectUnits())
            };
            // Set only by the completion callback when it sees no error, and returned as soon as
            // ExportToFile returns.
            var exported = false;
            palettesManager.ExportToFile(options,
                progress => Console.Write($"progress {progress:P0}: "),
                Console.WriteLine,
                (results, error) =>
                {
                    // On an error the callback prints it and leaves exported false, so the export
                    // exits with code 1.
                    if (error != null)
                    {
                        Console.Error.WriteLine("error: " + error.Message);
                        return;
                    }
                    exported = true;
                    Console.WriteLine($"exported {options.FilePath}: {results.ProcessedEntities} of {results.TotalEntities} entities");
                    foreach (var unsupported in results.UnsupportedTypes)
                    {
                        Console.WriteLine($"unsupported {unsupported.Key}: {string.Join(" ", unsupported.Value)}");
                    }
                });
            return exported;
        }
    }
}
