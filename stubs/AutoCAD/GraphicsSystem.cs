// Stand-in for Civil 3D's / AutoCAD's .NET API (Autodesk.AutoCAD.GraphicsSystem): the camera of a viewport.
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsSystem
{
    public enum Projection { Parallel, Perspective }

    public class View
    {
        public Point3d Position { get; private set; }
        public Point3d Target { get; private set; }
        public Vector3d UpVector { get; private set; }
        public double FieldWidth { get; private set; }
        public double FieldHeight { get; private set; }
        public bool IsPerspective { get; private set; }

        public void SetView(Point3d position, Point3d target, Vector3d upVector, double fieldWidth, double fieldHeight, Projection projection)
        {
            Position = position;
            Target = target;
            UpVector = upVector;
            FieldWidth = fieldWidth;
            FieldHeight = fieldHeight;
            IsPerspective = projection == Projection.Perspective;
        }

        internal void CopyFrom(View other) =>
            SetView(other.Position, other.Target, other.UpVector, other.FieldWidth, other.FieldHeight, other.IsPerspective ? Projection.Perspective : Projection.Parallel);
    }

    public class Manager
    {
        private readonly Document document;
        internal Manager(Document document) { this.document = document; }

        // There is no 3D graphics view while the current visual style is 2D Wireframe.
        public View GetCurrent3dAcGsView(int viewportNumber)
        {
            var visualStyles = (DBDictionary)document.Database.VisualStyleDictionaryId.Target;
            if (document.CurrentView.VisualStyleId == visualStyles.GetAt("2dWireframe")) return null;
            // viewportNumber is ignored here, whereas AutoCAD uses it to pick the viewport's view.
            var view = new View();
            view.CopyFrom(document.CurrentView);
            return view;
        }

        // The document then shows the view's camera.
        public bool SetViewportFromView(int viewportNumber, View view, bool setViewport, bool graphicsUpdate, bool fromFitView)
        {
            // viewportNumber and the three flags are ignored and true is always returned, whereas
            // AutoCAD applies the view to the numbered viewport.
            document.CurrentView.CopyFrom(view);
            return true;
        }
    }
}
