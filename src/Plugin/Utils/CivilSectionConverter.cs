/*
 * Turns a list of repository clip planes into an AutoCAD volume Section and back again. Convert
 * groups the planes into pairs of parallel faces. It clears the partner of any flipped face and
 * fills missing faces from the bounding box vertices. It then intersects the three pairs to find
 * the box corners and builds the Section on the mid-plane between the first pair. The reverse
 * methods read a Section's boundary and heights and emit six planes for a volume section or one
 * plane for a plane section, with all geometric tests sharing the tolerance fpiCompThresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.dataStructures;
using repoInterface;
using Section = Autodesk.AutoCAD.DatabaseServices.Section;
using Civil_Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using Civil_Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;

namespace Plugin.Utils
{
    class CivilSectionConverter
    {
        /// <summary>
        /// Absolute tolerance for the parallel, orthogonal, on-plane and snap-to-integer tests; it
        /// is compared against raw cross and dot products, so it is not scaled by vector length.
        /// </summary>
        private static double fpiCompThresh = 0.000010;

        /// <summary>
        /// Two planes with parallel or anti-parallel normals bounding one axis of the box; pos and
        /// neg are only slots, and either may be null until FillMissingFaces runs.
        /// </summary>
        class FacePair
        {
            public ClippingPlane pos { get; set; }
            public ClippingPlane neg { get; set; }
        }

        /// <summary>
        /// Every clip is tagged DalreDex, so GetFarthestPntFromPlane later limits its vertex search
        /// to the side its ClipDir selects. The face list is padded to three pairs only when at
        /// least one clip is given, and GetCivilSectionFromPlanes reads pairs 0 to 2.
        /// </summary>
        internal static Section Convert(List<Clip> repoClips, BoundingBox bbox)
        {
            var clippingPlanes = new List<ClippingPlane>();

            foreach (var repoClip in repoClips)
            {
                var normalAcDbVector = repoClip.normal.RepoApiToCivilVector();
                var clippingPlane = new ClippingPlane(normalAcDbVector.X, normalAcDbVector.Y, normalAcDbVector.Z, repoClip.distance,
                    repoClip.clipDirection, ClippingPlane.Source.DalreDex);

                clippingPlanes.Add(clippingPlane);
            }

            // MapPlanesToFaces empties clippingPlanes as it pairs them, so the list holds nothing
            // after this call.
            var faces = MapPlanesToFaces(clippingPlanes);
            AdaptFlippedFaces(faces);
            FillMissingFaces(faces, bbox);
            return GetCivilSectionFromPlanes(faces);
        }

        //Convert face pairs where the clip dir is negative to face pair where clip dir is positive
        static void AdaptFlippedFaces(List<FacePair> faces)
        {
            foreach (var facePair in faces)
            {
                var posFlipped = facePair.pos != null && facePair.pos.ClipDir > 0;
                var negFlipped = facePair.neg != null && facePair.neg.ClipDir > 0;

                // With both planes flipped, each would clear the other and leave the axis with no
                // face, so this case is rejected.
                if (posFlipped && negFlipped)
                {
                    throw new Exception("Clip dir on two planes on the same axis are flipped");
                }

                // Clearing the partner of a flipped plane lets FillMissingFaces rebuild it through
                // the bounding box vertex farthest from the kept plane.
                facePair.pos = negFlipped ? null : facePair.pos;
                facePair.neg = posFlipped ? null : facePair.neg;
            }
        }

        /// <summary>
        /// Completes each half-filled pair with a parallel plane through the farthest bounding box
        /// vertex. If fewer than three pairs are then complete, it turns each empty pair into one
        /// orthogonal to the complete pairs. All changes are made in place.
        /// </summary>
        static void FillMissingFaces(List<FacePair> faces, BoundingBox bbox)
        {
            var standardNormals = new[]
            {
                new Civil_Vector3d(1, 0, 0),
                new Civil_Vector3d(0, 1, 0),
                new Civil_Vector3d(0, 0, 1),
            };

            var orthogonalFaces = new List<FacePair>();

            foreach (var facePair in faces)
            {
                if (facePair.pos != null && facePair.neg == null)
                    facePair.neg = GenOppParrPlane(facePair.pos, bbox);
                else if (facePair.pos == null && facePair.neg != null)
                    facePair.pos = GenOppParrPlane(facePair.neg, bbox);

                if (facePair.pos != null && facePair.neg != null)
                {
                    orthogonalFaces.Add(facePair);
                }
            }

            // The second branch runs only after the first, because adding the first generated pair
            // raises the count to two; with no complete pair at all, empty pairs stay empty.
            if (orthogonalFaces.Count != 3)
            {

                foreach (var facePair in faces)
                {
                    if (facePair.pos != null || facePair.neg != null) continue;

                    if (orthogonalFaces.Count == 1)
                    {
                        // Picks the first standard axis not parallel to the existing normal: for a
                        // normal along X, the loop moves upDir to Y and stops, and the new pair's
                        // normal becomes X × Y = Z.
                        var upDir = standardNormals[0];

                        for (var i = 1; i < standardNormals.Length; ++i)
                        {
                            if (!AreVec3sParallel(orthogonalFaces[0].pos.Normal, upDir))
                                break;

                            upDir = standardNormals[i];
                        }

                        facePair.neg = GenAdjOrthPlane(orthogonalFaces[0].pos, orthogonalFaces[0].neg, bbox, upDir);
                        facePair.pos = GenOppParrPlane(facePair.neg, bbox);

                        orthogonalFaces.Add(facePair);

                    }
                    else if (orthogonalFaces.Count > 1)
                    {
                        // Using the second pair's normal as up direction makes the third normal
                        // the first normal crossed with the in-plane part of the second, so it is
                        // orthogonal to both.
                        facePair.neg = GenAdjOrthPlane(orthogonalFaces[0].pos, orthogonalFaces[0].neg, bbox, orthogonalFaces[1].pos.Normal);
                        facePair.pos = GenOppParrPlane(facePair.neg, bbox);

                        orthogonalFaces.Add(facePair);
                    }
                }
            }
        }

        /// <summary>
        /// Consumes planesArr one pair at a time. Empty input gives an empty list; otherwise the
        /// result is padded with empty pairs up to three, and more than three pairs are kept if the
        /// planes point in more than three directions.
        /// </summary>
        private static List<FacePair> MapPlanesToFaces(List<ClippingPlane> planesArr)
        {
            var facePairs = new List<FacePair>();

            if (planesArr.Count > 0)
            {
                while (planesArr.Count > 0)
                    CreateFacePair(facePairs, planesArr);

                while (facePairs.Count < 3)
                    facePairs.Add(new FacePair()
                    {
                        pos = null,
                        neg = null
                    });
            }

            return facePairs;
        }

        /// <summary>
        /// Pairs the first plane with the first later plane whose normal is parallel or
        /// anti-parallel, placing the first plane in pos whatever its direction; a plane with no
        /// partner becomes a pair with neg null.
        /// </summary>
        private static void CreateFacePair(List<FacePair> fPairs, List<ClippingPlane> planesArr)
        {
            if (planesArr.Count == 0) return;

            var staticPlane = planesArr[0];
            var pairFound = false;

            for (var i = 1; i < planesArr.Count; ++i)
            {
                if (AreVec3sParallel(staticPlane.Normal, planesArr[i].Normal))
                {
                    fPairs.Add(new FacePair()
                    {
                        pos = staticPlane,
                        neg = planesArr[i]
                    });

                    // Removing index 0 first shifts the partner down one slot, hence i - 1: for
                    // [A, B, C] with C matching A, i is 2, and once A is gone C sits at index 1.
                    planesArr.RemoveAt(0);
                    planesArr.RemoveAt(i - 1);

                    pairFound = true;
                    break;
                }
            }

            if (!pairFound)
            {
                fPairs.Add(new FacePair()
                {
                    pos = staticPlane,
                    neg = null,
                });
                planesArr.RemoveAt(0);
            }
        }

        /// <summary>
        /// Intersects one plane from each pair to get four corners on pair 0's pos face and the
        /// matching four on its neg face. Both lists walk pairs 1 and 2 in the same order (neg/pos,
        /// pos/pos, pos/neg, neg/neg), so the corners form a loop around the face.
        /// </summary>
        private static Section GetCivilSectionFromPlanes(List<FacePair> planePairs)
        {
            var pnt0Arr = new List<Civil_Point3d>();
            var pnt1Arr = new List<Civil_Point3d>();

            pnt0Arr.Add(GetPointFromPlanes(planePairs[0].pos, planePairs[1].neg, planePairs[2].pos));
            pnt0Arr.Add(GetPointFromPlanes(planePairs[0].pos, planePairs[1].pos, planePairs[2].pos));
            pnt0Arr.Add(GetPointFromPlanes(planePairs[0].pos, planePairs[1].pos, planePairs[2].neg));
            pnt0Arr.Add(GetPointFromPlanes(planePairs[0].pos, planePairs[1].neg, planePairs[2].neg));

            pnt1Arr.Add(GetPointFromPlanes(planePairs[0].neg, planePairs[1].neg, planePairs[2].pos));
            pnt1Arr.Add(GetPointFromPlanes(planePairs[0].neg, planePairs[1].pos, planePairs[2].pos));
            pnt1Arr.Add(GetPointFromPlanes(planePairs[0].neg, planePairs[1].pos, planePairs[2].neg));
            pnt1Arr.Add(GetPointFromPlanes(planePairs[0].neg, planePairs[1].neg, planePairs[2].neg));

            var boundaryPoints = new List<Civil_Point3d>();
            var maxHeightAbv = 0.0;
            var maxHeightBel = 0.0;

            // Each boundary point is the midpoint of a pos/neg corner pair, so the boundary lies
            // halfway between pair 0's faces; corners (0,0,4) and (0,0,0) give boundary point
            // (0,0,2) and a half-length of 2.
            for (var i = 0; i < pnt0Arr.Count; ++i)
            {
                var pnt0 = pnt0Arr[i];
                var pnt1 = pnt1Arr[i];

                var heightVec = pnt0 - pnt1;
                var halfVec = heightVec.MultiplyBy(0.50);

                var bndryPoint = pnt1.Add(halfVec);

                boundaryPoints.Add(bndryPoint);

                // Both heights are overwritten on each pass, so the values passed on come from the
                // fourth corner pair.
                maxHeightBel = halfVec.Length;
                maxHeightAbv = halfVec.Length;
            }

            // The up direction is the cross product of two consecutive boundary edges, the normal
            // of the mid-plane along pair 0's axis. Its sign follows the corner winding, and its
            // length depends on the edge lengths.
            return GenerateSection((boundaryPoints[1] - boundaryPoints[0]).CrossProduct(boundaryPoints[2] - boundaryPoints[1]), boundaryPoints, maxHeightAbv, maxHeightBel);
        }

        /// <summary>
        /// Builds the missing partner of a face: a plane with the same normal through the bounding
        /// box vertex farthest from the given plane, so the pair spans the box along that axis.
        /// </summary>
        private static ClippingPlane GenOppParrPlane(ClippingPlane plane, BoundingBox bbox)
        {
            var farPnt = GetFarthestPntFromPlane(bbox.Vertices, plane);
            return GetPlaneFromPntAndNorm(farPnt, plane.Normal);
        }

        /// <summary>
        /// The new normal is plane's normal crossed with upDir's in-plane component, so it is
        /// orthogonal to both. A reference plane with that normal goes through the midpoint of the
        /// two planes' Center values, and the result passes through the box vertex farthest from
        /// it.
        /// </summary>
        private static ClippingPlane GenAdjOrthPlane(ClippingPlane plane, ClippingPlane oppParPlane, BoundingBox bbox, Civil_Vector3d upDir)
        {
            var projVec = GetProjVecOnPlane(upDir, plane);
            var normVec = plane.Normal;
            var vecFromPlanes = normVec.CrossProduct(projVec);
            var centBetPlanes = oppParPlane.Center;
            var sectPntVec = centBetPlanes.Subtract(plane.Center);
            centBetPlanes = plane.Center;
            centBetPlanes = centBetPlanes.Add(sectPntVec.MultiplyBy(0.50));
            // This reference plane is tagged Generated, so the farthest-vertex search below weighs
            // vertices on both sides.
            var vecToPntPlane = GetPlaneFromPntAndNorm(new Civil_Point3d(centBetPlanes.ToArray()), vecFromPlanes);
            var farPnt = GetFarthestPntFromPlane(bbox.Vertices, vecToPntPlane);
            return GetPlaneFromPntAndNorm(farPnt, vecFromPlanes);
        }

        /// <summary>
        /// Snaps the up direction to exact 0 and ±1 components before use. The Section is created
        /// from the first two points, and boundary entries 2 and 3 are assigned afterwards, so
        /// scnPnts must hold at least four points in loop order.
        /// </summary>
        private static Section GenerateSection(Civil_Vector3d scnUpDir, List<Civil_Point3d> scnPnts, double heightAbv, double heightBel)
        {
            var fixColUpDir = SanitizeVector3d(scnUpDir);

            var scnSectPnts = new Autodesk.AutoCAD.Geometry.Point3dCollection();

            scnSectPnts.Add(scnPnts[0]);
            scnSectPnts.Add(scnPnts[1]);

            var civil3DSection = new Section(scnSectPnts, fixColUpDir)
            {
                State = Autodesk.AutoCAD.DatabaseServices.SectionState.Volume,
                Boundary =
                {
                    [2] = scnPnts[2],
                    [3] = scnPnts[3],
                }
            };
            
            civil3DSection.SetHeight(Autodesk.AutoCAD.DatabaseServices.SectionHeight.HeightAboveSectionLine, heightAbv);
            civil3DSection.SetHeight(Autodesk.AutoCAD.DatabaseServices.SectionHeight.HeightBelowSectionLine, heightBel);

            return civil3DSection;
        }

        /// <summary>
        /// Offsets each of the four boundary points along VerticalDirection, up by TopPlane and
        /// down by BottomPlane. This gives the top ring as Item1 and the bottom ring as Item2, both
        /// in boundary order.
        /// </summary>
        private static Tuple<List<Civil_Point3d>, List<Civil_Point3d>> GetPointsFromSection(Section section)
        {
            var vertDir = section.VerticalDirection;

            var abvSctns = new List<Civil_Point3d>();
            var belSctns = new List<Civil_Point3d>();

            for (var i = 0; i < 4; ++i)
            {
                var abvPnt = section.Boundary[i] + vertDir.MultiplyBy(section.TopPlane);
                var belPnt = section.Boundary[i] + vertDir.MultiplyBy(-section.BottomPlane);

                abvSctns.Add(abvPnt);
                belSctns.Add(belPnt);
            }

            return new Tuple<List<Civil_Point3d>, List<Civil_Point3d>>(abvSctns, belSctns);
        }

        /// <summary>
        /// Describes a unit cube: a 1 by 1 square at z 0.5 extended 0.5 above and below, spanning z
        /// from 0 to 1.
        /// </summary>
        private static Section GenerateDefaultSection()
        {
            var upDir = new Civil_Vector3d(0, 0, 1);
            var scnPnts = new List<Civil_Point3d> { new Civil_Point3d(1.0, 0, 0.5), new Civil_Point3d(1.0, 1.0, 0.5), new Civil_Point3d(0, 1.0, 0.5), new Civil_Point3d(0, 0, 0.5) };
            var hghtsAbvBel = 0.50;

            return GenerateSection(upDir, scnPnts, hghtsAbvBel, hghtsAbvBel);
        }

        /// <summary>
        /// Accepts the section only if boundary point 3 lies on the plane through points 0, 1 and 2
        /// and VerticalDirection is parallel to that plane's normal. It then emits three opposite
        /// pairs: two along edge 1–2, two along edge 0–1, and a top/bottom pair at corner 1, each
        /// normal pointing toward its partner face.
        /// </summary>
        internal static List<Clip> GetRepoClipsFromVolumeSection(Section section)
        {
            var sectionBoundary = section.Boundary;

            var vtrXAxs = sectionBoundary[1] - sectionBoundary[0];
            var vtrYAxs = sectionBoundary[2] - sectionBoundary[0];

            var sctnVec = vtrXAxs.CrossProduct(vtrYAxs).GetNormal();

            var clipPlane1 = GetPlaneFromPntAndNorm(sectionBoundary[0], sctnVec);
            var isPointOnPlane = Math.Abs(GetDistOfPntFromPlane(sectionBoundary[3], clipPlane1)) < fpiCompThresh;
            var are2Vec3sAlignedInSameDir = AreVec3sParallel(sctnVec, section.VerticalDirection);

            if (isPointOnPlane && are2Vec3sAlignedInSameDir)
            {
                var sectionPoints = GetPointsFromSection(section);

                var topPnts = sectionPoints.Item1;
                var bottomPnts = sectionPoints.Item2;

                var clipPlanes = new List<ClippingPlane>
                {
                    GetPlaneFromPntAndNorm(topPnts[2], topPnts[1] - topPnts[2]),
                    GetPlaneFromPntAndNorm(topPnts[1], topPnts[2] - topPnts[1]),
                    GetPlaneFromPntAndNorm(topPnts[1], topPnts[0] - topPnts[1]),
                    GetPlaneFromPntAndNorm(topPnts[0], topPnts[1] - topPnts[0]),
                    GetPlaneFromPntAndNorm(topPnts[1], bottomPnts[1] - topPnts[1]),
                    GetPlaneFromPntAndNorm(bottomPnts[1], topPnts[1] - bottomPnts[1])
                };

                return clipPlanes.ConvertAll(p => p.GetRepoPlane(-1));
            }

            throw new Exception("The active section plane is not planar. All the section points need to lie on the same plane before the section is applied to the ticket");
        }
        
        /// <summary>
        /// Uses only the first two boundary points as the section line. The clip plane contains
        /// that line and VerticalDirection, and its direction depends on the viewing side. Line
        /// (1,0,0) with vertical (0,0,1) gives normal (0,-1,0); viewing direction (0,1,0) puts the
        /// test point at distance -1, so clipDirection is 1.
        /// </summary>
        internal static List<Clip> GetRepoClipsFromPlaneSection(Section section)
        {
            var sectionBoundary = new List<Civil_Point3d>{ section.Boundary[0], section.Boundary[1] };

            var scnVector = sectionBoundary[1] - sectionBoundary[0];

            if (AreVec3sOrthogonal(scnVector, section.VerticalDirection))
            {
                var clipPlanes = new List<Clip>();
                
                var clipPlaneNormVec = scnVector.CrossProduct(section.VerticalDirection).GetNormal();
                var clipPlane = GetPlaneFromPntAndNorm(sectionBoundary[0], clipPlaneNormVec);
                
                var scnUpVecOffsetPnt = section.ViewingDirection.GetNormal();
                var upVecPoint = new Civil_Point3d(sectionBoundary[0].ToArray()) + scnUpVecOffsetPnt;

                var clipDirection = GetDistOfPntFromPlane(upVecPoint, clipPlane) < 0 ? 1 : -1;
                
                clipPlanes.Add(clipPlane.GetRepoPlane(clipDirection));
                return clipPlanes;
            }

            throw new Exception("Section plane is not planar, points need to be orthogonal to section updirection");
        }

        /// <summary>
        /// Solves the system of the three plane equations through the inverse of a Matrix3d whose
        /// fourth row and column are identity; TransformBy on a vector ignores translation. Planes
        /// x = 1, y = 2, z = 3 (D = -1, -2, -3) give (1, 2, 3). Parallel normals leave no single
        /// intersection point.
        /// </summary>
        private static Civil_Point3d GetPointFromPlanes(ClippingPlane plane1, ClippingPlane plane2, ClippingPlane plane3)
        {
            var planeArray1 = new[,] { { plane1.A, plane1.B, plane1.C, 0 }, { plane2.A, plane2.B, plane2.C, 0 }, { plane3.A, plane3.B, plane3.C, 0 }, { 0, 0, 0, 1 } };

            var matrix = new Autodesk.AutoCAD.Geometry.Matrix3d(planeArray1.OfType<double>().ToArray());
            var inverseMatrix = matrix.Inverse();

            var DABCVector = new Civil_Vector3d(-plane1.D, -plane2.D, -plane3.D);
            var pointVector = DABCVector.TransformBy(inverseMatrix);

            return new Civil_Point3d(pointVector.ToArray());
        }

        /// <summary>
        /// For DalreDex planes only negative-side vertices are kept when ClipDir is zero or more,
        /// and positive-side ones otherwise; Generated planes keep all. The largest absolute
        /// distance wins, and First throws if no vertex remains.
        /// </summary>
        private static Civil_Point3d GetFarthestPntFromPlane(List<Civil_Point3d> points, ClippingPlane plane)
        {
            var pntDists = points.ConvertAll(vert => new Tuple<Civil_Point3d, double>(vert, GetDistOfPntFromPlane(vert, plane)));

            if (plane.Src == ClippingPlane.Source.DalreDex)
            {
                pntDists = pntDists.Where(pair => plane.ClipDir >= 0 ? pair.Item2 < 0 : pair.Item2 > 0).ToList();
            }

            return pntDists.OrderByDescending(val => Math.Abs(val.Item2)).First().Item1;
        }

        /// <summary>
        /// Removes the component of vec along the normal, leaving its in-plane part: (1,1,0)
        /// against normal (1,0,0) gives (0,1,0). The normal need not be unit length, since
        /// LengthSqrd divides it out.
        /// </summary>
        private static Civil_Vector3d GetProjVecOnPlane(Civil_Vector3d vec, ClippingPlane plane)
        {
            var u = vec;
            var v = plane.Normal;
            var proj_v_u = v.MultiplyBy((u.DotProduct(v) / v.LengthSqrd));
            var perp_v_u = u.Subtract(proj_v_u);

            return perp_v_u;
        }

        /// <summary>
        /// Signed value of Ax + By + Cz + D, whose sign gives the side; it is the true distance
        /// only when (A, B, C) has unit length, as GetPlaneFromPntAndNorm ensures.
        /// </summary>
        private static double GetDistOfPntFromPlane(Civil_Point3d pnt, ClippingPlane plane)
        {
            return (plane.A * pnt.X) + (plane.B * pnt.Y) + (plane.C * pnt.Z) + plane.D;
        }

        /// <summary>
        /// Normalizes the normal and sets D = -(n·p) so the point lies on the plane: point (0,0,5)
        /// with normal (0,0,2) gives n (0,0,1) and D -5. Result has ClipDir -1 and Source
        /// Generated.
        /// </summary>
        private static ClippingPlane GetPlaneFromPntAndNorm(Civil_Point3d point, Civil_Vector3d normal)
        {
            var normVec = normal.GetNormal();
            return new ClippingPlane(normVec.X, normVec.Y, normVec.Z, (normVec.X * point.X + normVec.Y * point.Y + normVec.Z * point.Z) * -1, -1, ClippingPlane.Source.Generated);
        }

        /// <summary>
        /// Also true for anti-parallel vectors and for a zero vector; since the raw cross length is
        /// tested, longer vectors must be closer in angle to pass.
        /// </summary>
        private static bool AreVec3sParallel(Civil_Vector3d vec1, Civil_Vector3d vec2)
        {
            return vec1.CrossProduct(vec2).Length < fpiCompThresh;
        }

        private static bool AreVec3sOrthogonal(Civil_Vector3d vec1, Civil_Vector3d vec2)
        {
            return Math.Abs(vec1.DotProduct(vec2)) < fpiCompThresh;
        }

        /// <summary>
        /// Rounds val to the nearest integer when its magnitude lies within fpiCompThresh of cls,
        /// so -0.999996 with cls 1 becomes -1; other values pass through unchanged.
        /// </summary>
        private static double SanitizeVal(double val, double cls)
        {
            if (Math.Abs(cls - Math.Abs(val)) < fpiCompThresh)
            {
                return Math.Round(val);
            }

            return val;
        }

        /// <summary>
        /// The first pass snaps near-zero components to 0 and the second snaps near-±1 components
        /// to ±1; the vector is not normalized first.
        /// </summary>
        private static Civil_Vector3d SanitizeVector3d(Civil_Vector3d v)
        {
            var sanitized0 = SanitizeVal(v.X, 0);
            var sanitized1 = SanitizeVal(v.Y, 0);
            var sanitized2 = SanitizeVal(v.Z, 0);

            var sanitized0Reclassed = SanitizeVal(sanitized0, 1);
            var sanitized1Reclassed = SanitizeVal(sanitized1, 1);
            var sanitized2Reclassed = SanitizeVal(sanitized2, 1);

            return new Civil_Vector3d(sanitized0Reclassed, sanitized1Reclassed, sanitized2Reclassed);
        }
    }
}
