using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace Plugin.dataStructures
{
    /// <summary>
    /// Box aligned to the axes. Center is the midpoint of min and max; for example, (0,0,0)–(2,4,6)
    /// gives (1,2,3).
    /// </summary>
    class BoundingBox
    {
        private Point3d min;
        private Point3d max;
        private Point3d center;
        private List<Point3d> vertices;
        public BoundingBox(Point3d min, Point3d max)
        {
            this.min = min;
            this.max = max;
            Vector3d diff = new Vector3d(max.X - min.X, max.Y - min.Y, max.Z - min.Z).MultiplyBy(0.5);
            this.center = new Point3d(min.X, min.Y, min.Z).Add(diff);
            // All eight corners, not listed in any edge or traversal order.
            this.vertices = new List<Point3d> {
                new Point3d(min.X, min.Y, min.Z),
                new Point3d(max.X, min.Y, min.Z),
                new Point3d(min.X, max.Y, min.Z),
                new Point3d(min.X, min.Y, max.Z),
                new Point3d(max.X, max.Y, max.Z),
                new Point3d(min.X, max.Y, max.Z),
                new Point3d(max.X, min.Y, max.Z),
                new Point3d(max.X, max.Y, min.Z) };
        }

        public Point3d Min { get { return this.min; } }
        public Point3d Max { get { return this.max; } }
        public Point3d Center { get { return this.center; } }
        public List<Point3d> Vertices { get { return this.vertices; } }
        /// <summary>
        /// Distance from min to max; for (0,0,0)–(2,4,6) this is √56 ≈ 7.48.
        /// </summary>
        public double Diagonal { get { return (this.min - this.max).Length; } }
    }
}
