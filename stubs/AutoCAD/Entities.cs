// Stand-in for Civil 3D's / AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): the entities that a drawing holds,
// with real geometry (curve parameters and distances, bounds, explode, facets), materials and the section object.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }

        internal static Extents3d? Of(IEnumerable<Point3d> points)
        {
            var all = points.ToList();
            if (all.Count == 0) return null;
            return new Extents3d(new Point3d(all.Min(p => p.X), all.Min(p => p.Y), all.Min(p => p.Z)),
                new Point3d(all.Max(p => p.X), all.Max(p => p.Y), all.Max(p => p.Z)));
        }
    }

    public abstract class Entity : DBObject
    {
        public bool Visible { get; set; } = true;
        public ObjectId LayerId { get; set; }
        public ObjectId MaterialId { get; set; }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public string BlockName { get; internal set; }
        public Extents3d? Bounds => Extents3d.Of(BoundingPoints);

        public virtual void Explode(DBObjectCollection entitySet) => throw new Exception("eNotApplicable");

        internal abstract string DxfName { get; }
        internal abstract IEnumerable<Point3d> BoundingPoints { get; }
        // The triangles that SubDMesh.GetObjectMesh facets the entity into; null where it can't be faceted.
        internal virtual IEnumerable<Point3d[]> Facets => null;
    }

    public abstract class Curve : Entity
    {
        public double StartParam => 0;
        public abstract double EndParam { get; }
        public virtual Point3d StartPoint => GetPointAtParameter(StartParam);
        public virtual Point3d EndPoint => GetPointAtParameter(EndParam);

        public abstract Point3d GetPointAtParameter(double param);
        public abstract double GetDistanceAtParameter(double param);
        public abstract double GetParameterAtDistance(double dist);
        public Point3d GetPointAtDist(double dist) => GetPointAtParameter(GetParameterAtDistance(dist));
    }

    // Its parameter is the distance from the start point.
    public class Line : Curve
    {
        private readonly Point3d start, end;
        public Line(Point3d startPoint, Point3d endPoint) { start = startPoint; end = endPoint; }

        public override Point3d StartPoint => start;
        public override Point3d EndPoint => end;
        public double Length => (end - start).Length;
        public override double EndParam => Length;
        public override Point3d GetPointAtParameter(double param) => start + (end - start).MultiplyBy(param / Length);
        public override double GetDistanceAtParameter(double param) => param;
        public override double GetParameterAtDistance(double dist) => dist;
        internal override string DxfName => "LINE";
        internal override IEnumerable<Point3d> BoundingPoints => new[] { start, end };
    }

    // Its parameter counts the vertices: between two whole numbers it runs along a straight segment.
    public class Polyline : Curve
    {
        private readonly List<Point3d> vertices;
        /// <summary>
        /// AutoCAD's Polyline has no constructor that takes points: vertices are added with
        /// AddVertexAt as 2D points at one elevation. This stub takes its vertices here and keeps
        /// each one's own Z.
        /// </summary>
        public Polyline(IEnumerable<Point3d> vertices) { this.vertices = vertices.ToList(); }

        public override double EndParam => vertices.Count - 1;

        public override Point3d GetPointAtParameter(double param)
        {
            var segment = Math.Min((int)param, vertices.Count - 2);
            return vertices[segment] + (vertices[segment + 1] - vertices[segment]).MultiplyBy(param - segment);
        }

        public override double GetDistanceAtParameter(double param)
        {
            var segment = Math.Min((int)param, vertices.Count - 2);
            return Enumerable.Range(0, segment).Sum(SegmentLength) + SegmentLength(segment) * (param - segment);
        }

        public override double GetParameterAtDistance(double dist)
        {
            var segment = 0;
            for (; segment < vertices.Count - 2 && dist > SegmentLength(segment); segment++)
            {
                dist -= SegmentLength(segment);
            }
            return segment + dist / SegmentLength(segment);
        }

        private double SegmentLength(int segment) => (vertices[segment + 1] - vertices[segment]).Length;
        internal override string DxfName => "LWPOLYLINE";
        internal override IEnumerable<Point3d> BoundingPoints => vertices;
    }

    // A circle in a plane parallel to XY; its parameter is the angle from the X axis.
    public class Circle : Curve
    {
        /// <summary>
        /// AutoCAD's Circle constructor also takes a normal vector, so a circle can lie in any
        /// plane. This stub has no normal and always lies parallel to XY.
        /// </summary>
        public Circle(Point3d center, double radius) { Center = center; Radius = radius; }

        public Point3d Center { get; }
        public double Radius { get; }
        public override double EndParam => 2 * Math.PI;
        public override Point3d GetPointAtParameter(double param) => Center + new Vector3d(Radius * Math.Cos(param), Radius * Math.Sin(param), 0);
        public override double GetDistanceAtParameter(double param) => param * Radius;
        public override double GetParameterAtDistance(double dist) => dist / Radius;
        internal override string DxfName => "CIRCLE";
        internal override IEnumerable<Point3d> BoundingPoints => new[] { Center + new Vector3d(-Radius, -Radius, 0), Center + new Vector3d(Radius, Radius, 0) };
    }

    // A 3D face of four corners; a triangle repeats its third corner.
    public class Face : Entity
    {
        private readonly Point3d[] corners;
        public Face(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4) { corners = new[] { corner1, corner2, corner3, corner4 }; }

        public Point3d GetVertexAt(short index) => corners[index];
        internal override string DxfName => "3DFACE";
        internal override IEnumerable<Point3d> BoundingPoints => corners;

        internal override IEnumerable<Point3d[]> Facets => corners[2] == corners[3]
            ? new[] { new[] { corners[0], corners[1], corners[2] } }
            : new[] { new[] { corners[0], corners[1], corners[2] }, new[] { corners[0], corners[2], corners[3] } };

        internal Face Copy() => new Face(corners[0], corners[1], corners[2], corners[3]);
    }

    // A polyface mesh: it explodes into its faces.
    public class PolyFaceMesh : Entity
    {
        private readonly List<Face> faces;
        /// <summary>
        /// AutoCAD builds a PolyFaceMesh empty and then appends vertex and face records. This stub
        /// takes finished faces in its constructor.
        /// </summary>
        public PolyFaceMesh(IEnumerable<Face> faces) { this.faces = faces.ToList(); }

        public override void Explode(DBObjectCollection entitySet) => entitySet.AddRange(faces.Select(face => face.Copy()));
        internal override string DxfName => "POLYLINE";
        internal override IEnumerable<Point3d> BoundingPoints => faces.SelectMany(face => face.BoundingPoints);
    }

    // A body: it explodes into its faces.
    public class Body : PolyFaceMesh
    {
        public Body(IEnumerable<Face> faces) : base(faces) { }
        internal override string DxfName => "BODY";
    }

    // A 3D solid; the stand-in holds boxes only.
    public class Solid3d : Entity
    {
        private readonly Point3d min, max;
        /// <summary>
        /// AutoCAD creates a Solid3d empty and shapes it with calls such as CreateBox. This stub's
        /// constructor takes the two box corners directly.
        /// </summary>
        public Solid3d(Point3d minCorner, Point3d maxCorner) { min = minCorner; max = maxCorner; }

        internal override string DxfName => "3DSOLID";
        internal override IEnumerable<Point3d> BoundingPoints => new[] { min, max };

        internal override IEnumerable<Point3d[]> Facets
        {
            get
            {
                Func<int, Point3d> corner = i => new Point3d((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
                var quads = new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
                return quads.SelectMany(q => new[] { new[] { corner(q[0]), corner(q[1]), corner(q[2]) }, new[] { corner(q[0]), corner(q[2]), corner(q[3]) } });
            }
        }
    }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public string TextString { get; set; }
        internal override string DxfName => "TEXT";
        /// <summary>
        /// AutoCAD's DBText bounds cover the extent of the text. In this stub they are only the
        /// position, which gives zero-size bounds.
        /// </summary>
        internal override IEnumerable<Point3d> BoundingPoints => new[] { Position };
    }

    // An insert of a block: its transform moves the block's origin to the insert's position.
    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }

        public Point3d Position { get; }
        public ObjectId BlockTableRecord { get; }
        public Matrix3d BlockTransform => Matrix3d.Displacement(Position.GetAsVector());
        public string Name => ((BlockTableRecord)BlockTableRecord.Target).Name;
        internal override string DxfName => "INSERT";

        internal override IEnumerable<Point3d> BoundingPoints =>
            ((BlockTableRecord)BlockTableRecord.Target).SelectMany(id => ((Entity)id.Target).BoundingPoints).Select(p => p.TransformBy(BlockTransform));
    }

    public enum SectionState { Plane = 1, Boundary = 2, Volume = 4 }

    public enum SectionHeight { HeightAboveSectionLine = 1, HeightBelowSectionLine = 2 }

    // A section object: a section line (the first two boundary points) and, as a volume, a four-point boundary
    // extended by a height above and below it along the vertical direction.
    public class Section : Entity
    {
        private SectionState state = SectionState.Plane;

        public Section(Point3dCollection pts, Vector3d verticalDir)
        {
            Boundary = new Point3dCollection(pts);
            VerticalDirection = verticalDir.GetNormal();
            ViewingDirection = (pts[1] - pts[0]).CrossProduct(verticalDir).GetNormal();
        }

        public Point3dCollection Boundary { get; }
        public Vector3d VerticalDirection { get; }
        public Vector3d ViewingDirection { get; set; }
        public double TopPlane { get; set; }
        public double BottomPlane { get; set; }
        public bool IsLiveSectionEnabled { get; set; }

        // A volume starts as the square on the section line, on its viewing side.
        public SectionState State
        {
            get => state;
            set
            {
                state = value;
                if (value == SectionState.Volume && Boundary.Count == 2)
                {
                    var side = ViewingDirection.MultiplyBy((Boundary[1] - Boundary[0]).Length);
                    Boundary.Add(Boundary[1] + side);
                    Boundary.Add(Boundary[0] + side);
                }
            }
        }

        public void SetHeight(SectionHeight heightType, double height)
        {
            if (heightType == SectionHeight.HeightAboveSectionLine) TopPlane = height;
            else BottomPlane = height;
        }

        internal override string DxfName => "SECTIONOBJECT";
        internal override IEnumerable<Point3d> BoundingPoints =>
            Boundary.SelectMany(p => new[] { p + VerticalDirection.MultiplyBy(TopPlane), p + VerticalDirection.MultiplyBy(-BottomPlane) });
    }

    public class MeshFaceterData
    {
        public int FaceterMeshType { get; set; }
        public double FaceterDevSurface { get; set; }
        public double FaceterDevNormal { get; set; }
        public double FaceterGridRatio { get; set; }
        public double FaceterMaxEdgeLength { get; set; }
        public int FaceterMaxGrid { get; set; }
        public int FaceterMinUGrid { get; set; }
        public int FaceterMinVGrid { get; set; }
    }

    // FaceArray holds, for each face, its number of vertices and then their indices in VertexArray.
    public class MeshDataCollection
    {
        public Point3dCollection VertexArray { get; } = new Point3dCollection();
        public List<int> FaceArray { get; } = new List<int>();
    }

    public static class SubDMesh
    {
        // Facets a solid or a face into triangles; the stand-in's entities are flat, so the faceter settings change nothing.
        public static MeshDataCollection GetObjectMesh(Entity entity, MeshFaceterData faceterData)
        {
            var facets = entity.Facets ?? throw new Exception("eNotApplicable");
            var mesh = new MeshDataCollection();
            foreach (var triangle in facets)
            {
                mesh.FaceArray.Add(3);
                foreach (var point in triangle)
                {
                    mesh.FaceArray.Add(mesh.VertexArray.Count);
                    mesh.VertexArray.Add(point);
                }
            }
            return mesh;
        }
    }

    public class MaterialColor
    {
        public MaterialColor(EntityColor color) { Color = color; }
        public EntityColor Color { get; }
    }

    public class MaterialDiffuseComponent
    {
        public MaterialDiffuseComponent(MaterialColor color) { Color = color; }
        public MaterialColor Color { get; }
    }

    public class MaterialSpecularComponent : MaterialDiffuseComponent
    {
        public MaterialSpecularComponent(MaterialColor color) : base(color) { }
    }

    public class MaterialOpacityComponent
    {
        public MaterialOpacityComponent(double percentage) { Percentage = percentage; }
        public double Percentage { get; }
    }

    public class Material : DBObject
    {
        public string Name { get; set; }
        public MaterialDiffuseComponent Diffuse { get; set; }
        public MaterialSpecularComponent Specular { get; set; }
        public MaterialColor Ambient { get; set; }
        public MaterialOpacityComponent Opacity { get; set; }
        public double Reflectivity { get; set; }
    }
}
