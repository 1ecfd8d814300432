using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using RepoFileExporter.dataStructures;
using PluginResources.dataStructures;
using PluginResources.Utility;
using Autodesk.AutoCAD.Colors;
using Plugin.dataStructures;
using static Plugin.Utils.Extensions;

namespace Plugin.Exporter
{
    class GeometryCollector
    {
        private readonly ExportOptions exportOptions;
        private readonly float interpolationDistance;
        internal GeometryCollector(ExportOptions exportOptions, BoundingBox drawingBb)
        {
            this.exportOptions = exportOptions;
            this.interpolationDistance = (float)drawingBb.Diagonal / GeometryCollector.modelSubDivisionCount;
        }

        internal Geometry GetGeometryFromEntity(Entity entity, Transaction tr, int materialId)
        {
            switch (entity)
            {
                case Line line:
                    return GetGeometryFromLine(line, materialId);
                case Polyline polyline:
                    return GetGeometryFromCurvePoints(polyline, materialId);
                case Curve curve:
                    return GetGeometryFromCurveInterpolated(curve, materialId);
                case PolyFaceMesh mesh:
                    return GetGeometryFromMesh(mesh, materialId);
                default:
                    try
                    {
                        return GetGeometryFromOther(entity, materialId);
                    }
                    catch (Autodesk.AutoCAD.DatabaseServices.Exception)
                    {
                        return null; // no geometry, e.g. a text
                    }
            }
        }

        private MeshFaceterData GetMeshFaceterDataForLOD()
        {
            var meshFaceterData = GetDefaultMeshFaceterData();
            meshFaceterData.FaceterDevNormal = 80;

            switch (exportOptions.LevelOfDetail)
            {
                case LevelOfDetail.LOW:
                    meshFaceterData.FaceterDevSurface = 100;
                    break;
                case LevelOfDetail.MEDIUM:
                    meshFaceterData.FaceterDevSurface = 20;
                    break;
                case LevelOfDetail.HIGH:
                    meshFaceterData.FaceterDevSurface = 10;
                    break;
                case LevelOfDetail.VERY_HIGH:
                    meshFaceterData.FaceterDevSurface = 1;
                    break;
                case LevelOfDetail.CUSTOM:
                    meshFaceterData.FaceterDevNormal = 40;
                    meshFaceterData.FaceterDevSurface = 1;
                    break;
                case LevelOfDetail.MAXIMUM:
                    meshFaceterData.FaceterDevNormal = 10;
                    meshFaceterData.FaceterDevSurface = 1;
                    break;

                default:
                    break;
            }
            return meshFaceterData;
        }

        private MeshFaceterData GetDefaultMeshFaceterData()
        {
            return new MeshFaceterData()
            {
                FaceterMeshType = 2,
                FaceterDevSurface = 0.001,
                FaceterGridRatio = 0,
                FaceterMaxEdgeLength = 0,
                FaceterMaxGrid = 0,
                FaceterMinUGrid = 0,
                FaceterMinVGrid = 0,
                FaceterDevNormal = 40,
            };
        }

        private void UpdateMeshDataFromFace(Face face, ref List<double> vertices, ref List<uint> indices, ref uint lastVertexId)
        {
            if (face.IsTriangle())
            {
                vertices.AddRange(face.GetVerticesArray(true));
                indices.Add(lastVertexId);
                indices.Add(lastVertexId + 1);
                indices.Add(lastVertexId + 2);
                lastVertexId += 3;
                return;
            }

            //assume quad otherwise
            vertices.AddRange(face.GetVerticesArray(false));
            indices.Add(lastVertexId);
            indices.Add(lastVertexId + 1);
            indices.Add(lastVertexId + 2);
            indices.Add(lastVertexId);
            indices.Add(lastVertexId + 2);
            indices.Add(lastVertexId + 3);
            lastVertexId += 4;
        }

        private Geometry GetGeometryFromMesh(Entity mesh, int materialId)
        {
            var vertices = new List<double>();
            var indices = new List<uint>();
            using (var subEntityCollection = new DBObjectCollection())
            {
                mesh.Explode(subEntityCollection);
                uint lastVertexId = 0;
                foreach (Face face in subEntityCollection)
                {
                    UpdateMeshDataFromFace(face, ref vertices, ref indices, ref lastVertexId);
                    face.Dispose();
                }
            }
            return Geometry.CreateTriangulatedGeometry(vertices, indices, null, null, materialId);
        }

        private Geometry GetGeometryFromLine(Line line, int materialId)
        {
            var vertices = new List<double>();
            var indices = new List<uint>();
            vertices.AddRange(line.StartPoint.Point3dToDoubleList());
            vertices.AddRange(line.EndPoint.Point3dToDoubleList());
            indices.Add(0);
            indices.Add(1);
            return Geometry.CreateLineGeometry(vertices, indices, materialId);
        }

        private Geometry GetGeometryFromCurvePoints(Curve curve, int materialId)
        {
            var vertices = new List<double>();
            var indices = new List<uint>();
            for (var param = curve.StartParam; param <= curve.EndParam; param++)
            {
                var curvePoint = curve.GetPointAtParameter(param);
                vertices.AddRange(curvePoint.Point3dToDoubleList());
                uint vNo = (uint)vertices.Count / 3;
                if (vNo > 1)
                {
                    indices.Add(vNo - 2);
                    indices.Add(vNo - 1);
                }
            }
            return Geometry.CreateLineGeometry(vertices, indices, materialId);
        }

        private Geometry GetGeometryFromCurveInterpolated(Curve curve, int materialId)
        {
            var vertices = new List<double>();
            var indices = new List<uint>();

            double startDistAtParam = curve.GetDistanceAtParameter(curve.StartParam);
            double curveLength = curve.GetDistanceAtParameter(curve.EndParam) - startDistAtParam; //difference between end and start distance at params is equivalent to the curve length

            bool useFallbackStepSize = curveLength <= interpolationDistance;
            int noOfPoints = useFallbackStepSize ? interpolationFallbackNoOfPoints : (int)(curveLength / interpolationDistance);
            double distance = useFallbackStepSize ? curveLength / interpolationFallbackNoOfPoints : interpolationDistance;
            uint vNo = 0;
            for (double i = 0; i < noOfPoints; i++)
            {
                var curvePoint = curve.GetPointAtDist(distance * i);
                vNo++;
                vertices.AddRange(curvePoint.Point3dToDoubleList());
                if (vNo > 1)
                {
                    indices.Add(vNo - 2);
                    indices.Add(vNo - 1);
                }
            }
            //add end point
            vertices.AddRange(curve.EndPoint.Point3dToDoubleList());
            vNo++;
            indices.Add(vNo - 2);
            indices.Add(vNo - 1);

            return Geometry.CreateLineGeometry(vertices, indices, materialId);
        }

        private Geometry GetGeometryFromOther(Entity otherEntity, int materialId)
        {
            var meshFaceterData = GetMeshFaceterDataForLOD();
            var meshDataCollection = SubDMesh.GetObjectMesh(otherEntity, meshFaceterData);

            var vertices = new List<double>();
            var indices = new List<uint>();

            for (int i = 0; i < meshDataCollection.FaceArray.Count; i += 4)
            {
                int n = meshDataCollection.FaceArray[i + 1];
                int n2 = meshDataCollection.FaceArray[i + 2];
                int n3 = meshDataCollection.FaceArray[i + 3];
                var v1 = meshDataCollection.VertexArray[n];
                var v2 = meshDataCollection.VertexArray[n2];
                var v3 = meshDataCollection.VertexArray[n3];
                vertices.AddRange(new double[] { v1.X, v1.Y, v1.Z });
                vertices.AddRange(new double[] { v2.X, v2.Y, v2.Z });
                vertices.AddRange(new double[] { v3.X, v3.Y, v3.Z });
                var index = (uint)indices.Count;
                indices.Add(index);
                indices.Add(index + 1);
                indices.Add(index + 2);
            }

            return Geometry.CreateTriangulatedGeometry(vertices, indices, null, null, materialId);
        }

        private static readonly int modelSubDivisionCount = 10000;
        private static readonly int interpolationFallbackNoOfPoints = 300;
    }
}
