/*
 * Stores a plane given as A, B, C, D coefficients with a normalized normal, and turns it into the
 * repo's Clip type with the normal converted to repo axes.
 */
using Autodesk.AutoCAD.Geometry;
using repoInterface;
using Plugin.Utils;

namespace Plugin.dataStructures
{
    internal class ClippingPlane
    {
        /// <summary>
        /// Records where the plane came from; the constructor defaults to Generated.
        /// </summary>
        public enum Source
        {
            Generated,
            DalreDex
        }

        Source src;
        int clipDir;
        Vector3d normal;
        Vector3d center;
        double d;

        public ClippingPlane(double A, double B, double C, double D, int clipDir = -1, Source source = Source.Generated)
        {
            Vector3d normal = new Vector3d(A, B, C).GetNormal();
            // For a unit (A,B,C), -D·normal is the plane point nearest the origin: (0,0,1,-3)
            // gives center (0,0,3) on the plane z=3. D is stored unscaled.
            Vector3d center = normal.MultiplyBy(-D);

            this.d = D;
            this.normal = normal;
            this.center = center;
            src = source;
            this.clipDir = clipDir;
        }

        public Clip GetRepoPlane(int clipDir = -1)
        {
            var plane = new Clip();
            plane.clipDirection = clipDir;
            plane.distance = d;
            plane.normal = normal.CivilToRepoApiVector();
            return plane;
        }

        public Source Src { get { return src; } }

        public int ClipDir { get { return clipDir; } }

        public Vector3d Normal { get { return normal; } }
        public Vector3d Center { get { return center; } }

        /// <summary>
        /// A, B and C return the normalized components, not the values that were passed in.
        /// </summary>
        public double A { get { return normal.X; } }
        public double B { get { return normal.Y; } }
        public double C { get { return normal.Z; } }

        public double D { get { return d; } }
    }
}
