// The example's part of Civil 3D: it opens a drawing written as text into the stand-in's document and database,
// and reads a ticket's view file. The formats are in README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsSystem;
using Exception = System.Exception;
using repoInterface;
using TicketView = repoInterface.dataTypes.customTickets.View;

namespace Civil3DHost
{
    /// <summary>
    /// A queue of one line's words that the readers below take from front to back. Each typed
    /// reader consumes as many words as its value needs, so the order of the calls fixes the order
    /// of the fields on a line.
    /// </summary>
    internal class Words
    {
        private readonly Queue<string> words;
        /// <summary>
        /// Everything from the first '#' on is dropped before splitting on spaces and tabs, with
        /// empty entries removed. For example, "line walls 0 0 0 # note" gives the five words line,
        /// walls, 0, 0, 0, and a blank or comment-only line gives none.
        /// </summary>
        internal Words(string line) { words = new Queue<string>(line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)); }

        internal bool Any => words.Count > 0;
        /// <summary>
        /// Running out of words throws FormatException, which ReadLines turns into a message that
        /// carries the line number.
        /// </summary>
        internal string Word() => words.Count > 0 ? words.Dequeue() : throw new FormatException("a value is missing");
        /// <summary>
        /// Takes every remaining word, rejoined with single spaces, so runs of spaces or tabs
        /// inside a text collapse to one. Clearing the queue leaves nothing for the "too many
        /// values" check.
        /// </summary>
        internal string Rest()
        {
            var rest = string.Join(" ", words);
            words.Clear();
            return rest;
        }

        /// <summary>
        /// InvariantCulture makes "1.5" read the same on any machine locale; a word that is not a
        /// number throws FormatException.
        /// </summary>
        internal double Number() => double.Parse(Word(), CultureInfo.InvariantCulture);
        /// <summary>
        /// Used for colour channels; a value outside 0 to 255, such as "256" or "-1", throws
        /// OverflowException.
        /// </summary>
        internal byte Byte() => byte.Parse(Word(), CultureInfo.InvariantCulture);
        /// <summary>
        /// ToList forces the lazy Select to run at once, in the order of Range, so the numbers are
        /// taken from the queue in file order.
        /// </summary>
        internal List<double> Numbers(int count) => Enumerable.Range(0, count).Select(i => Number()).ToList();
        /// <summary>
        /// Three numbers in the order x y z.
        /// </summary>
        internal Point3d Point() => new Point3d(Numbers(3).ToArray());
        /// <summary>
        /// A vector is written exactly like a point.
        /// </summary>
        internal Vector3d Vector() => Point().GetAsVector();
        /// <summary>
        /// Matches the enum name case-insensitively, so "volume" gives SectionState.Volume. A name
        /// that is not in the enum throws ArgumentException, while a plain number word parses even
        /// when no member has that value.
        /// </summary>
        internal T Enum<T>() => (T)System.Enum.Parse(typeof(T), Word(), true);
    }

    internal static class Drawing
    {
        // Reads every line, or stops at the first that it can't read with that line's number.
        private static void ReadLines(string[] lines, Action<Words> read)
        {
            // n counts every line, including skipped ones, so the number in an error message
            // matches the line's position in the file.
            for (var n = 0; n < lines.Length; n++)
            {
                var words = new Words(lines[n]);
                if (!words.Any) continue;
                try
                {
                    read(words);
                    // Leftover words mean the line holds more values than its kind takes. For
                    // example, "circle walls 0 0 0 5 6" leaves the word "6".
                    if (words.Any) throw new FormatException("too many values");
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidOperationException)
                {
                    throw new FormatException($"line {n + 1}: cannot read '{lines[n].Trim()}': {e.Message}");
                }
            }
        }

        /// <summary>
        /// Builds the whole drawing in one transaction, reading the lines in order through
        /// ReadLines. A line that fails throws out of the using block before Commit is reached.
        /// </summary>
        internal static Document Open(string[] lines)
        {
            // The new document is not made active here; Program assigns it to MdiActiveDocument
            // after Open returns.
            var document = Application.DocumentManager.Add();
            var db = document.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                var modelSpace = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                // Target for layered entities: model space, except between a "block" line and its
                // "end" line.
                var space = modelSpace;

                ReadLines(lines, words =>
                {
                    // The first word picks the kind. Kinds that take no layer are handled by the
                    // first switch and return. Every other kind falls through to the second
                    // switch, after its layer name has been read.
                    var kind = words.Word();
                    switch (kind)
                    {
                        case "units":
                            db.Insunits = words.Enum<UnitsValue>();
                            return;
                        case "layer":
                            // Format "layer name r g b", for example "layer walls 255 0 0". C#
                            // evaluates arguments left to right, so the three Byte calls read r, g
                            // and b in that order.
                            layers.Add(new LayerTableRecord { Name = words.Word(), Color = Color.FromRgb(words.Byte(), words.Byte(), words.Byte()) });
                            return;
                        case "block":
                            // Later entity lines go into this block until "end". A second "block"
                            // line without an "end" simply switches the target to the new block.
                            space = new BlockTableRecord { Name = words.Word() };
                            blocks.Add(space);
                            return;
                        case "end":
                            space = modelSpace;
                            return;
                        case "section":
                            // Only Volume changes the layout of the line: "section Volume p1 p2 c3
                            // c4 v above below". Any other state reads just "section State p1 p2
                            // v", and the section stays in its default state.
                            var volume = words.Enum<SectionState>() == SectionState.Volume;
                            var sectionLine = new Point3dCollection { words.Point(), words.Point() };
                            // The corners are read before the vertical vector, because the words
                            // are consumed in call order.
                            var corners = volume ? new[] { words.Point(), words.Point() } : null;
                            var section = new Section(sectionLine, words.Vector());
                            if (volume)
                            {
                                // The setter adds two boundary points to a two-point boundary, so
                                // indices 2 and 3 exist and are then overwritten with the corners
                                // from the file.
                                section.State = SectionState.Volume;
                                section.Boundary[2] = corners[0];
                                section.Boundary[3] = corners[1];
                                section.SetHeight(SectionHeight.HeightAboveSectionLine, words.Number());
                                section.SetHeight(SectionHeight.HeightBelowSectionLine, words.Number());
                            }
                            // Sections always go into model space, even between "block" and "end",
                            // and they get no layer.
                            modelSpace.AppendEntity(section);
                            tr.AddNewlyCreatedDBObject(section, true);
                            return;
                        case "view":
                            // Any word other than "perspective" gives a parallel projection.
                            var perspective = words.Word() == "perspective";
                            // The editor hands out a copy of the view, so the change takes effect
                            // only through SetCurrentView.
                            var view = document.Editor.GetCurrentView();
                            view.SetView(words.Point(), words.Point(), words.Vector(), words.Number(), words.Number(), perspective ? Projection.Perspective : Projection.Parallel);
                            document.Editor.SetCurrentView(view);
                            return;
                    }

                    // The layer is looked up before the kind is checked. An unknown kind therefore
                    // fails on this lookup rather than with "unknown kind" when its second word is
                    // not a layer, and the lookup sees only layers added by earlier lines.
                    var layerId = layers[words.Word()];
                    Entity entity;
                    switch (kind)
                    {
                        case "line":
                            entity = new Line(words.Point(), words.Point());
                            break;
                        case "polyline":
                            // A polyline needs at least two points and takes points until the line
                            // ends. For example, "polyline walls 0 0 0 10 0 0 10 5 0" gives three
                            // vertices, while one or two trailing numbers fail with "a value is
                            // missing".
                            var vertices = new List<Point3d> { words.Point(), words.Point() };
                            while (words.Any) vertices.Add(words.Point());
                            entity = new Polyline(vertices);
                            break;
                        case "circle":
                            entity = new Circle(words.Point(), words.Number());
                            break;
                        case "mesh":
                            var faces = new List<Face>();
                            // The do-while reads at least one face, each of four points (12
                            // numbers), so 24 numbers give two faces.
                            do faces.Add(new Face(words.Point(), words.Point(), words.Point(), words.Point())); while (words.Any);
                            entity = new PolyFaceMesh(faces);
                            break;
                        case "box":
                            entity = new Solid3d(words.Point(), words.Point());
                            break;
                        case "text":
                            // The text takes the rest of the line, so it must come last. A '#'
                            // inside it cuts it short, and with no words after the position the
                            // text is empty.
                            entity = new DBText { Position = words.Point(), TextString = words.Rest() };
                            break;
                        case "insert":
                            // The lookup sees only blocks from earlier "block" lines. An insert
                            // may itself sit inside a block, because it goes into the current
                            // space.
                            var blockId = blocks[words.Word()];
                            entity = new BlockReference(words.Point(), blockId);
                            break;
                        default:
                            throw new FormatException("unknown kind");
                    }
                    entity.LayerId = layerId;
                    space.AppendEntity(entity);
                    tr.AddNewlyCreatedDBObject(entity, true);
                });
                // Reached only after every line has been read without error.
                tr.Commit();
            }
            return document;
        }

        // A ticket's view in alsaTor's axes: a camera line and any number of clip lines.
        internal static TicketView ReadView(string[] lines)
        {
            // Starts with an empty clip list, so a file with no "clip" lines gives an empty list
            // rather than null. The camera stays unset without a "camera" line, and a later camera
            // line replaces an earlier one.
            var view = new TicketView { clippingPlanes = new List<Clip>() };
            ReadLines(lines, words =>
            {
                switch (words.Word())
                {
                    case "camera":
                        // Format "camera type px py pz fx fy fz ux uy uz size". The type word is
                        // stored as it is, unchecked.
                        view.camera = new repoInterface.dataTypes.customTickets.Camera
                        {
                            type = words.Word(), position = words.Numbers(3), forward = words.Numbers(3), up = words.Numbers(3), size = words.Number()
                        };
                        break;
                    case "clip":
                        // The cast truncates toward zero, so "1.9" gives 1 and "-0.5" gives 0.
                        view.clippingPlanes.Add(new Clip { normal = words.Numbers(3), distance = words.Number(), clipDirection = (int)words.Number() });
                        break;
                    default:
                        throw new FormatException("unknown kind");
                }
            });
            return view;
        }
    }
}
