/*
 * Helpers that play the host for the tests: they open a drawing from text lines or the sample
 * file, make it the active document, reach the plug-in's private interaction manager and list
 * model-space entities. The active document is shared static state, so the assembly attribute
 * turns parallel tests off.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Civil3DHost;
using Plugin;
using Plugin.dataStructures;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests
{
    // Plays Civil 3D's part, as the example does: the host has one active document at a time.
    internal static class Host
    {
        internal static Document Open(params string[] lines) => Activate(Drawing.Open(lines));

        internal static Document OpenSample() => Open(File.ReadAllLines("sample.drawing"));

        /// <summary>
        /// An assignment yields the assigned value, so this returns the document it has just
        /// activated.
        /// </summary>
        internal static Document Activate(Document document) => Application.DocumentManager.MdiActiveDocument = document;

        // The interaction manager that Initialize hands to the palettes.
        internal static Civil3DInteractionManager PalettesManager(Civil3DPlugin plugin) =>
            (Civil3DInteractionManager)typeof(Civil3DPlugin).GetField("cim", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);

        internal static T[] ModelSpace<T>(Document document) where T : Entity
        {
            var db = document.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                // ToArray runs inside the using block, while the transaction that reads the
                // objects is still open; OfType drops entities of other types.
                return modelSpace.Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToArray();
            }
        }
    }
}
