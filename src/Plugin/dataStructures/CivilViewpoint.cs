/*
 * Holds a camera position, target and up vector; the field width and height are left at zero
 * unless set after construction.
 */
using Autodesk.AutoCAD.Geometry;

namespace Plugin.dataStructures
{
    class CivilViewpoint
    {
        public Point3d position;
        public Point3d target;
        public Vector3d upVector;
        public double fieldWidth;
        public double fieldHeight;

        public CivilViewpoint(Point3d position, Point3d target, Vector3d upVector)
        {
            this.position = position;
            this.target = target;
            this.upVector = upVector;
        }
    }
}
