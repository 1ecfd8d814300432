// Stand-in for Civil 3D's / AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): points, vectors and matrices with real maths.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] xyz) : this(xyz[0], xyz[1], xyz[2]) { }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double[] ToArray() => new[] { X, Y, Z };
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point3d Add(Vector3d v) => new Point3d(X + v.X, Y + v.Y, Z + v.Z);
        public Point3d MultiplyBy(double factor) => new Point3d(X * factor, Y * factor, Z * factor);
        public Point3d TransformBy(Matrix3d m) => new Point3d(m.Transform(ToArray(), 1));

        public static Point3d operator +(Point3d p, Vector3d v) => p.Add(v);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => (a - b).Length < 1e-10;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        /// <summary>
        /// AutoCAD writes a point or vector as "(x,y,z)" at full precision; this stub writes the
        /// coordinates separated by spaces, with at most three decimals, so text compared with
        /// AutoCAD's output will differ.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:0.###} {1:0.###} {2:0.###}", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double LengthSqrd => DotProduct(this);
        public double Length => Math.Sqrt(LengthSqrd);

        public double[] ToArray() => new[] { X, Y, Z };
        public Vector3d GetNormal() => MultiplyBy(1 / Length);
        public Vector3d MultiplyBy(double factor) => new Vector3d(X * factor, Y * factor, Z * factor);
        public Vector3d Add(Vector3d v) => new Vector3d(X + v.X, Y + v.Y, Z + v.Z);
        public Vector3d Subtract(Vector3d v) => Add(v.MultiplyBy(-1));
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3d TransformBy(Matrix3d m)
        {
            var xyz = m.Transform(ToArray(), 0);
            return new Vector3d(xyz[0], xyz[1], xyz[2]);
        }

        public override string ToString() => new Point3d(X, Y, Z).ToString();
    }

    // A 4x4 matrix, its 16 values row by row.
    public struct Matrix3d
    {
        private readonly double[] values;

        public Matrix3d(double[] values)
        {
            if (values.Length != 16) throw new ArgumentException("A Matrix3d takes 16 values");
            this.values = (double[])values.Clone();
        }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        public static Matrix3d Scaling(double scale, Point3d center) =>
            new Matrix3d(new double[] { scale, 0, 0, center.X * (1 - scale), 0, scale, 0, center.Y * (1 - scale), 0, 0, scale, center.Z * (1 - scale), 0, 0, 0, 1 });

        /// <summary>
        /// A default Matrix3d has no array and acts as the identity here, while AutoCAD's default
        /// Matrix3d is all zeros.
        /// </summary>
        public double[] ToArray() => (double[])(values ?? Identity.values).Clone();

        internal double[] Transform(double[] xyz, double w)
        {
            var m = ToArray();
            var result = new double[3];
            for (var row = 0; row < 3; row++)
            {
                result[row] = m[row * 4] * xyz[0] + m[row * 4 + 1] * xyz[1] + m[row * 4 + 2] * xyz[2] + m[row * 4 + 3] * w;
            }
            return result;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] left = a.ToArray(), right = b.ToArray(), product = new double[16];
            for (var row = 0; row < 4; row++)
                for (var col = 0; col < 4; col++)
                    for (var k = 0; k < 4; k++)
                        product[row * 4 + col] += left[row * 4 + k] * right[k * 4 + col];
            return new Matrix3d(product);
        }

        // Gauss-Jordan elimination with partial pivoting.
        public Matrix3d Inverse()
        {
            var m = ToArray();
            var inverse = Identity.ToArray();
            for (var col = 0; col < 4; col++)
            {
                var pivot = col;
                for (var row = col + 1; row < 4; row++)
                    if (Math.Abs(m[row * 4 + col]) > Math.Abs(m[pivot * 4 + col])) pivot = row;
                if (Math.Abs(m[pivot * 4 + col]) < 1e-12) throw new ArithmeticException("The matrix is singular");
                for (var k = 0; k < 4; k++)
                {
                    Swap(m, col * 4 + k, pivot * 4 + k);
                    Swap(inverse, col * 4 + k, pivot * 4 + k);
                }
                var divisor = m[col * 4 + col];
                for (var k = 0; k < 4; k++)
                {
                    m[col * 4 + k] /= divisor;
                    inverse[col * 4 + k] /= divisor;
                }
                for (var row = 0; row < 4; row++)
                {
                    var factor = m[row * 4 + col];
                    if (row == col || factor == 0) continue;
                    for (var k = 0; k < 4; k++)
                    {
                        m[row * 4 + k] -= factor * m[col * 4 + k];
                        inverse[row * 4 + k] -= factor * inverse[col * 4 + k];
                    }
                }
            }
            return new Matrix3d(inverse);
        }

        private static void Swap(double[] values, int i, int j)
        {
            var value = values[i];
            values[i] = values[j];
            values[j] = value;
        }
    }

    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(IEnumerable<Point3d> points) : base(points) { }
    }
}
