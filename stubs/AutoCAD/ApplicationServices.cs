// Stand-in for Civil 3D's / AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices and .Core): the host's documents,
// their activation, system variables and the preview image. Civil 3D itself is not rebuilt: a console plays the host.
using System;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsSystem;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        // Null while the start page is shown.
        public Document Document { get; }
    }

    public class DocumentCollection
    {
        private Document active;

        public event EventHandler<DocumentCollectionEventArgs> DocumentToBeActivated;
        public event EventHandler<DocumentCollectionEventArgs> DocumentActivated;

        // Setting it activates a document, or the start page with null.
        public Document MdiActiveDocument
        {
            get => active;
            set
            {
                DocumentToBeActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
                active = value;
                DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        // Opens a new, empty drawing.
        public Document Add() => new Document();
    }

    public class Document
    {
        internal Document()
        {
            Editor = new Editor(this);
            GraphicsManager = new Manager(this);
            var visualStyles = (DBDictionary)Database.VisualStyleDictionaryId.Target;
            CurrentView = new ViewTableRecord { VisualStyleId = visualStyles.GetAt("2dWireframe") };
            CurrentView.SetView(new Point3d(0, 0, 100), new Point3d(), new Vector3d(0, 1, 0), 100, 100, Projection.Parallel);
        }

        public Database Database { get; } = new Database();
        public Editor Editor { get; }
        public Manager GraphicsManager { get; }
        public Windows.Window Window { get; } = new Windows.Window();
        // What the document shows: the camera and the visual style.
        internal ViewTableRecord CurrentView { get; }

        public IDisposable LockDocument() => new DocumentLock();

        private class DocumentLock : IDisposable
        {
            public void Dispose() { }
        }
    }

    public static class DocumentExtension
    {
        // The renderer is not rebuilt: the preview is a blank image of the asked size.
        public static Bitmap CapturePreviewImage(this Document document, uint width, uint height) => new Bitmap((int)width, (int)height);
    }

    public class SystemVariableChangingEventArgs : EventArgs
    {
        public SystemVariableChangingEventArgs(string name) { Name = name; }
        public string Name { get; }
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> systemVariables = new Dictionary<string, object> { ["CVPORT"] = 2, ["WSCURRENT"] = "Civil 3D" };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Version Version { get; } = new Version(25, 0);

        public static event EventHandler<SystemVariableChangingEventArgs> SystemVariableChanging;
        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;

        // INSUNITS is the active drawing's units; the others are the host's.
        public static object GetSystemVariable(string name) =>
            name == "INSUNITS" ? (short)DocumentManager.MdiActiveDocument.Database.Insunits : systemVariables[name];

        public static void SetSystemVariable(string name, object value)
        {
            SystemVariableChanging?.Invoke(null, new SystemVariableChangingEventArgs(name));
            if (name == "INSUNITS") DocumentManager.MdiActiveDocument.Database.Insunits = (UnitsValue)Convert.ToInt32(value);
            else systemVariables[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }
    }
}
