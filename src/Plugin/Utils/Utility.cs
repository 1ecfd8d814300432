/*
 * Extension helpers that translate values between the host drawing and the repository API:
 * coordinates with swapped axes, unit enums, mesh face vertices, normalised colours, unit scaling,
 * entity labels and a numeric type test. Each method is self-contained; the shared rule is that
 * repository Y maps to host Z and repository Z to negated host Y, applied symmetrically in both
 * directions.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PluginResources.resources;
using repoInterface;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plugin.Utils
{
    static class Extensions
    {
        #region Geometry Conversions

        internal static List<double> Matrix3dToDoubleList(this Matrix3d civilTransform)
        {
            return new List<double>(civilTransform.ToArray());
        }

        internal static List<double> Point3dToDoubleList(this Point3d point)
        {
            return new List<double> { point.X, point.Y, point.Z };
        }

        /// <summary>
        /// Repository to host: (x, y, z) becomes (x, -z, y); e.g. [1, 2, 3] gives (1, -3, 2). The
        /// list must hold at least three values.
        /// </summary>
        internal static Vector3d RepoApiToCivilVector(this List<double> doublesVector)
        {
            return new Vector3d(doublesVector[0], -doublesVector[2], doublesVector[1]);
        }

        internal static Point3d RepoApiToCivilPoint(this List<double> point)
        {
            return new Point3d(point[0], -point[2], point[1]);
        }

        /// <summary>
        /// Inverse of the repository-to-host mapping: (x, y, z) becomes [x, z, -y], so (1, -3, 2)
        /// returns to [1, 2, 3].
        /// </summary>
        internal static List<double> CivilToRepoApiVector(this Vector3d vector)
        {
            return new List<double> { vector.X, vector.Z, -vector.Y };
        }

        internal static List<double> CivilToRepoApiPoint(this Point3d point)
        {
            return new List<double> { point.X, point.Z, -point.Y };
        }

        #endregion

        #region Units Conversion

        /// <summary>
        /// Unit values with no case here are returned as Undefined rather than raising an error;
        /// ToRepoUnits below pairs up the same five units in the other direction.
        /// </summary>
        internal static UnitsValue ToAutocadUnits(this Units repoUnits)
        {
            UnitsValue newAutocadUnits = UnitsValue.Undefined;

            switch (repoUnits)
            {
                case Units.MILLIMETRES:
                    newAutocadUnits = UnitsValue.Millimeters;
                    break;
                case Units.CENTIMETRES:
                    newAutocadUnits = UnitsValue.Centimeters;
                    break;
                case Units.METRES:
                    newAutocadUnits = UnitsValue.Meters;
                    break;
                case Units.FEET:
                    newAutocadUnits = UnitsValue.Feet;
                    break;
                case Units.DECIMETRES:
                    newAutocadUnits = UnitsValue.Decimeters;
                    break;
            }

            return newAutocadUnits;
        }

        internal static Units ToRepoUnits(this UnitsValue autocadUnits)
        {
            Units newRepoUnits = Units.UNDEFINED;

            switch (autocadUnits)
            {
                case UnitsValue.Centimeters:
                    newRepoUnits = Units.CENTIMETRES;
                    break;
                case UnitsValue.Decimeters:
                    newRepoUnits = Units.DECIMETRES;
                    break;
                case UnitsValue.Meters:
                    newRepoUnits = Units.METRES;
                    break;
                case UnitsValue.Feet:
                    newRepoUnits = Units.FEET;
                    break;
                case UnitsValue.Millimeters:
                    newRepoUnits = Units.MILLIMETRES;
                    break;
            }

            return newRepoUnits;
        }

        #endregion

        #region Mesh Helpers

        /// <summary>
        /// Returns a flat list of coordinates: 9 values for a triangle, 12 for a quad, in vertex
        /// order.
        /// </summary>
        internal static List<double> GetVerticesArray(this Face face, bool? isTri = null)
        {
            var vertices = new List<double>();
            var v1 = face.GetVertexAt(0);
            var v2 = face.GetVertexAt(1);
            var v3 = face.GetVertexAt(2);
            var v4 = face.GetVertexAt(3);

            // Passing isTri skips the vertex comparison; when it is null, IsTriangle decides.
            if (isTri ?? IsTriangle(face))
            {
                vertices.AddRange(v1.Point3dToDoubleList());
                vertices.AddRange(v2.Point3dToDoubleList());
                vertices.AddRange(v3.Point3dToDoubleList());
            }
            else
            {
                vertices.AddRange(v1.Point3dToDoubleList());
                vertices.AddRange(v2.Point3dToDoubleList());
                vertices.AddRange(v3.Point3dToDoubleList());
                vertices.AddRange(v4.Point3dToDoubleList());
            }

            return vertices;
        }

        // Checks if the face is a triangle in Civil 3D
        internal static bool IsTriangle(this Face face)
        {
            // A face counts as a triangle when its third and fourth vertices are the same point,
            // e.g. (0,0,0),(1,0,0),(1,1,0),(1,1,0).
            Point3d v3 = face.GetVertexAt(2);
            Point3d v4 = face.GetVertexAt(3);

            if (!(v3 == v4)) return false;
            else return true;
        }

        #endregion

        #region Colour Conversions

        /// <summary>
        /// Returns RGBA, each channel scaled into the range 0 to 1.
        /// </summary>
        internal static List<float> GetColorList(this Color col)
        {
            return new List<float>
            {
                col.R.ByteToNormalisedColorVal(),
                col.G.ByteToNormalisedColorVal(),
                col.B.ByteToNormalisedColorVal(),
                col.A.ByteToNormalisedColorVal()
            };
        }

        /// <summary>
        /// EntityColor supplies no alpha here, so the fourth channel is always fully opaque.
        /// </summary>
        internal static List<float> GetColorList(this Autodesk.AutoCAD.Colors.EntityColor col)
        {
            return new List<float>
            {
                col.Red.ByteToNormalisedColorVal(),
                col.Green.ByteToNormalisedColorVal(),
                col.Blue.ByteToNormalisedColorVal(),
                1f
            };
        }

        /// <summary>
        /// Divides by 255, so 0 gives 0, 255 gives 1 and 128 gives about 0.502.
        /// </summary>
        private static float ByteToNormalisedColorVal(this byte b)
        {
            return b / 255.0f;
        }

        #endregion

        /// <summary>
        /// Scales the point about the origin by the conversion factor; equal or undefined units
        /// return the point unchanged, e.g. metres to millimetres should turn (1, 2, 0) into (1000,
        /// 2000, 0).
        /// </summary>
        internal static Point3d ConvertToUnits(this Point3d point, UnitsValue originalUnits, UnitsValue targetUnits)
        {
            if (originalUnits == targetUnits || originalUnits == UnitsValue.Undefined || targetUnits == UnitsValue.Undefined) return point;
            var factor = UnitsConverter.GetConversionFactor(originalUnits, targetUnits);
            return point.MultiplyBy(factor);
        }

        /// <summary>
        /// Reuses the point conversion by placing the length on the X axis and reading X back.
        /// </summary>
        internal static double ConvertToUnits(this double length, UnitsValue originalUnits, UnitsValue targetUnits)
        {
            return new Point3d(length, 0, 0).ConvertToUnits(originalUnits, targetUnits).X;
        }

        /// <summary>
        /// Wraps the entity's handle string in square brackets, e.g. a handle "2A" gives "[2A]".
        /// </summary>
        internal static string GetRepoName(this Autodesk.AutoCAD.DatabaseServices.Entity entity)
        {
            return "[" + entity.Handle.ToString() + "]";
        }

        /// <summary>
        /// True only for the eleven boxed numeric types tested here; null, char, bool and strings
        /// of digits give false.
        /// </summary>
        internal static bool IsNumber(this object value)
        {
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }
    }
}
