// Replacement for the vendor's alsaTor data types (repoInterface): units, clipping planes, viewpoints and ticket views.
// Axes are alsaTor's: y up.
using System.Collections.Generic;

namespace repoInterface
{
    public enum Units { UNDEFINED, MILLIMETRES, CENTIMETRES, DECIMETRES, METRES, FEET }

    // A clipping plane: normal . p + distance = 0; clipDirection tells which side is clipped.
    public class Clip
    {
        public List<double> normal;
        public double distance;
        public int clipDirection;
    }

    public class Viewpoint
    {
        public List<double> position;
        public List<double> up;
        public List<double> view_dir;
        public List<double> right;
        public bool IsPerspective;
        public double orthographicSize;
        public List<Clip> clippingPlanes;
    }

    public class RepoController
    {
        public enum HostSoftware { REVIT, NAVISWORKS, C3D }
    }
}

namespace repoInterface.dataTypes.customTickets
{
    public class Camera
    {
        public string type;
        public List<double> position;
        public List<double> forward;
        public List<double> up;
        public double size;

        public bool IsPerspective() => type == "perspective";
    }

    // The view saved with a ticket.
    public class View
    {
        public Camera camera;
        public List<Clip> clippingPlanes;

        public bool IsValid() => camera?.position?.Count == 3 && camera.forward?.Count == 3 && camera.up?.Count == 3;
        public bool AreClippingPlanesValid() => clippingPlanes?.Count > 0;
    }
}
