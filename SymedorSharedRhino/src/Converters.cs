/*
 * Converts between Rhino geometry and the application's plan, formwork, volume and mesh models, in
 * both directions. Frame, floor and formwork plans keep shared point collections, and elements
 * refer to them by key, so most methods look those keys up, place the points at Z = 0 and close
 * each contour by repeating its first vertex. Going the other way, Rhino curves are turned into
 * polylines and their vertices are copied into 2D or 3D points, segments and polygons. Panel and
 * unit contours become capped extrusions through GenerateExtrusion, which turns a direction vector
 * into a signed height measured against the contour's own plane. The class holds no fields, and
 * its methods keep no state between calls.
 */
using MathNet.Spatial.Euclidean;
using Models.Aggregate;
using Models.Architecture.Common;
using Models.FloorPlan;
using Models.FormWork;
using Models.FramePlan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Platform.Nemesis.DAL.Models;
using Rhino.DocObjects;
using Rhino.Geometry;
using SpatialUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using Symedor.Shared;
using Rhino;
using Point = Models.Aggregate.Point;
using Vector3d = Rhino.Geometry.Vector3d;
using Line = Rhino.Geometry.Line;
using Plane = Rhino.Geometry.Plane;
using MathNet.Spatial;
using Line2D = MathNet.Spatial.Euclidean.Line2D;
using Line3D = SpatialUtils.MathNet.Spatial.Euclidean.Line3D;
using Point2D = MathNet.Spatial.Euclidean.Point2D;
using Points3D = MathNet.Spatial.Euclidean.Point3D;
using Symedor.Shared.Models;
using Point2DDB = Platform.Nemesis.DAL.Models.Point2DDB;
using Point3DDB = Platform.Nemesis.DAL.Models.Point3DDB;


namespace Symedor.SharedRhino
{
    public static partial class Converters
    {
        /// <summary>
        /// Each Line3D becomes a Rhino Line with its Z kept, and pts gathers a vertex chain along
        /// the way. The first line adds its start point and every line adds its end point, so the
        /// connected lines A-B, B-C and C-D give the points A, B, C and D.
        /// </summary>
        public static (List<Line> lines, List<Point3d> pts) GetLinesAsLines(List<Line3D> lines)
        {
            var souroundingBeamsLines = new List<Line>();
            var pts = new List<Point3d>();
            foreach (var lineTmp in lines)
            {
                var startPoint = lineTmp.StartPoint;
                var endPoint = lineTmp.EndPoint;
                var spt = new Point3d(startPoint.X, startPoint.Y, startPoint.Z);
                var ept = new Point3d(endPoint.X, endPoint.Y, endPoint.Z);
                // This checks for the first line by comparing it with lines.First(), not by
                // position in the loop.
                if (lineTmp == lines.First())
                {
                    pts.Add(spt);
                }
                pts.Add(ept);
                souroundingBeamsLines.Add(new Line(spt, ept));
            }

            return (souroundingBeamsLines, pts);
        }
        /// <summary>
        /// Beam StartPoint and EndPoint are keys into framePlan.Points. Elevation is dropped, so
        /// each line lies flat at Z = 0.
        /// </summary>
        public static List<Line> GetBeamsAsLines(FramePlan framePlan, List<Beam> beams)
        {
            var souroundingBeamsLines = new List<Line>();
            foreach (var beamTmp in beams)
            {
                var startPoint = framePlan.Points[beamTmp.StartPoint];
                var endPoint = framePlan.Points[beamTmp.EndPoint];
                var spt = new Point3d(startPoint.X, startPoint.Y, 0.0);
                var ept = new Point3d(endPoint.X, endPoint.Y, 0.0);
                souroundingBeamsLines.Add(new Line(spt, ept));
            }

            return souroundingBeamsLines;
        }

        /// <summary>
        /// Each wall's Polyline holds keys into framePlan.Points. The returned polyline is closed
        /// by adding the first point again, so a wall with four corners gives five vertices.
        /// </summary>
        public static List<Polyline> GetWallsAsLines(FramePlan framePlan, List<Wall> walls)
        {
            var souroundingWalls = new List<Polyline>();
            foreach (var wall in walls)
            {
                var wallPolyline = new Polyline();
                foreach (var wpoit in wall.Polyline)
                {
                    var pt = framePlan.Points[wpoit];
                    wallPolyline.Add(new Point3d(pt.X, pt.Y, 0.0));
                }

                wallPolyline.Add(wallPolyline.First());
                souroundingWalls.Add(wallPolyline);
            }

            return souroundingWalls;
        }

        /// <summary>
        /// Builds a closed polyline at Z = 0 from each panel's Contour keys and then passes it
        /// through offset. If offset finds no plane or produces no curve, the unoffset polyline is
        /// added instead.
        /// </summary>
        public static List<Polyline> GetPanelsAsLines(FramePlan framePlan, List<Panel> panels)
        {
            var souroundingPanels = new List<Polyline>();
            foreach (var panel in panels)
            {
                var panelPolyline = new Polyline();
                foreach (var nbody in panel.Contour)
                {
                    var pt = framePlan.Points[nbody];
                    panelPolyline.Add(new Point3d(pt.X, pt.Y, 0.0));
                }
                panelPolyline.Add(panelPolyline.First());
                var offsetPanel = offset(panelPolyline, -0.1); // Set panel polylines bigger
                souroundingPanels.Add(offsetPanel);
            }

            return souroundingPanels;
        }

        /// <summary>
        /// Samples the curve as a polyline and links each vertex to the next with Z kept, so n
        /// vertices give n - 1 lines. A null curve gives an empty list. ConvertToPolygon and
        /// ConvertToLines return null in that case instead.
        /// </summary>
        public static List<Line3D> ConvertTo3DPath(Curve curve)
        {
            var verts = new List<Line3D>();
            if (curve != null)
            {
                // The curve is first converted to a PolylineCurve, and ToPolyline() on that result
                // gives its vertex list.
                var vertices = curve.ToPolyline(0, 0,0, 0).ToPolyline().Select(o=> ConvertToPoint3D(o)).ToList();
                for (var i = 0; i < vertices.Count - 1; i++)
                {
                    verts.Add(new Line3D(vertices[i], vertices[i+1]));
                }
            }
            return verts;
        }

        /// <summary>
        /// Does the same as the FramePlan overload, but resolves the contour keys against the
        /// formwork's Points collection.
        /// </summary>
        public static List<Polyline> GetPanelsAsLines(FormWork framePlan, List<HorizontalPanel> panels)
        {
            var souroundingPanels = new List<Polyline>();
            foreach (var panel in panels)
            {
                var panelPolyline = new Polyline();
                foreach (var nbody in panel.Contour)
                {
                    var pt = framePlan.Points[nbody];
                    panelPolyline.Add(new Point3d(pt.X, pt.Y, 0.0));
                }

                panelPolyline.Add(panelPolyline.First());
                var offsetPanel = offset(panelPolyline, -0.1); // Set panel polylines bigger
                souroundingPanels.Add(offsetPanel);
            }

            return souroundingPanels;
        }
        /// <summary>
        /// The panel's Vector sets how far the extrusion goes and whether its height is positive or
        /// negative. The contour keeps its own Z values. A contour with no plane is skipped, so the
        /// result can be shorter than the input list.
        /// </summary>
        public static List<Extrusion> GetPanelsAsSurfaces(List<VerticalPanel> panels)
        {
            var verticalSirfaces = new List<Extrusion>();
            foreach (var panelTmp in panels)
            {
                var vector = new Vector3d(panelTmp.Vector.X, panelTmp.Vector.Y, panelTmp.Vector.Z);
                var panelPolyline = new Polyline();
                foreach (var nbody in panelTmp.Contour)
                {
                    panelPolyline.Add(new Point3d(nbody.X, nbody.Y, nbody.Z));
                }

                panelPolyline.Add(panelPolyline.First());
                var curve = panelPolyline.ToPolylineCurve();
                // TryGetPlane fails when the points do not lie in one plane or are collinear.
                // Extrusion needs a planar profile, so such panels produce nothing.
                if (curve.TryGetPlane(out var plane))
                {
                    var extrusion = GenerateExtrusion(vector, curve, plane);
                    verticalSirfaces.Add(extrusion);
                }
            }

            return verticalSirfaces;
        }
        /// <summary>
        /// Each Brep becomes a volume with a single floor, in the same order as the input.
        /// </summary>
        public static List<Models.QuabeDex.Volume> ConvertToVolumes(List<Brep> surondingBuildings)
        {
            return surondingBuildings.Select(ConvertToVolume).ToList();
        }
        /// <summary>
        /// The floor outline is made from the Brep vertices that lie within 0.01 of the lowest Z.
        /// They keep the order of the Brep's vertex list and are not sorted around the outline. If
        /// the Brep has no vertices, Min throws.
        /// </summary>
        private static Models.QuabeDex.Volume ConvertToVolume(Brep brep)
        {
            var vertices = brep.Vertices;
            var minZ = vertices.Min(p => p.Location.Z);
            var maxZ = vertices.Max(p => p.Location.Z);
            var points = vertices.Where(pt => pt.Location.Z - minZ < 0.01).ToList();

            var volume = new Models.QuabeDex.Volume()
            {
                MaxElevation = maxZ,
                MinElevation = minZ,
                Floors = new List<Models.QuabeDex.Floor>()
                {
                    new Models.QuabeDex.Floor()
                    {
                        // Coordinates are multiplied by 1000 and cast to int, which cuts off the
                        // fraction toward zero. For example, X = 1.2345 becomes 1234 and X =
                        // -0.0007 becomes 0.
                        Points = points.Select(p => new Models.QuabeDex.Point()
                        {
                            Position = new Models.QuabeDex.Position()
                            {
                                X = (int) (p.Location.X * 1000),
                                Y = (int) (p.Location.Y * 1000),
                            }
                        }).ToList(),
                        BaseHeight = minZ,
                        Height = maxZ - minZ
                    }
                }
            };
            // With only one floor, the total Height equals maxZ - minZ.
            volume.Height = volume.Floors.Sum(o => o.Height);

            return volume;
        }
        /// <summary>
        /// Pairs rotations with levels by index. levelsTmp must have at least as many entries as
        /// trsTmp, or the indexer throws.
        /// </summary>
        public static List<Plane> ConvertToPlanes(List<TransferRotation> trsTmp, List<double> levelsTmp)
        {
            var planesTmp = new List<Plane>();
            for (var index = 0; index < trsTmp.Count; index++)
            {
                var plane = ConvertToPlane(trsTmp[index], levelsTmp[index]);
                planesTmp.Add(plane);
            }
            return planesTmp;
        }
        /// <summary>
        /// A null rotation gives Plane.WorldXY at Z = 0, and level is ignored in that case.
        /// Otherwise the origin is lifted to level, and the Z components of both axis vectors are
        /// replaced with 0, so the plane is always horizontal.
        /// </summary>
        public static Plane ConvertToPlane(TransferRotation transferRotation, double level)
        {
            var plane = Plane.WorldXY;
            if (transferRotation != null)
            {
                var point = new Point3d(transferRotation.Origin.X, transferRotation.Origin.Y, level);
                var vx = new Vector3d(transferRotation.VectorX.X, transferRotation.VectorX.Y, 0);
                var vy = new Vector3d(transferRotation.VectorY.X, transferRotation.VectorY.Y, 0);
                plane = new Plane(point, vx, vy);
            }

            return plane;
        }
        /// <summary>
        /// Lays the contour nodes flat at the given level and extrudes them by height. Returns null
        /// when no plane is found, for example with fewer than three distinct non-collinear nodes.
        /// </summary>
        public static Extrusion GetUnit(Polygon contour, float level, float height)
        {
            Extrusion extrusion = null;
            var vector = new Vector3d(0, 0, height);
            var polylinePanel = new Polyline();
            foreach (var nbody in contour.Nodes)
            {
                polylinePanel.Add(new Point3d(nbody.X, nbody.Y, level));
            }
            polylinePanel.Add(polylinePanel.First());
            var curve = polylinePanel.ToPolylineCurve();
            if (curve.TryGetPlane(out var plane))
            {
                extrusion = GenerateExtrusion(vector, curve, plane);
            }
            return extrusion;
        }
        /// <summary>
        /// Extrusion.Create extrudes along the profile plane's normal, so the vector only sets the
        /// distance and the sign. IsParallelTo returns 1 for same direction, -1 for opposite and 0
        /// otherwise. For example, a normal of (0,0,1) with vec (0,0,-3) gives -1, so the height is
        /// -3. A vector that is not parallel still extrudes along the normal by its full length,
        /// with a positive height.
        /// </summary>
        private static Extrusion GenerateExtrusion(Vector3d vec, PolylineCurve curve, Plane plane)
        {
            var direction = plane.ZAxis.IsParallelTo(vec);
            var height = vec.Length;
            if (direction == -1)
            {
                height = -height;
            }
            return Extrusion.Create(curve, height, true);
        }



        /// <summary>
        /// A corner panel is two flat contours, each with its own vector, so it gives up to two
        /// extrusions. Each half is skipped on its own when it has no plane.
        /// </summary>
        public static List<Extrusion> GetPanelsAsSurfaces(List<CornerVerticalPanel> panels)
        {
            var verticalSirfaces = new List<Extrusion>();
            foreach (var panelTmp in panels)
            {
                var vector = new Vector3d(panelTmp.Vector1.X, panelTmp.Vector1.Y, panelTmp.Vector1.Z);
                var panelPolyline = new Polyline();
                foreach (var nbody in panelTmp.Contour1)
                {
                    panelPolyline.Add(new Point3d(nbody.X, nbody.Y, nbody.Z));
                }

                panelPolyline.Add(panelPolyline.First());
                var curve = panelPolyline.ToPolylineCurve();
                if (curve.TryGetPlane(out var plane))
                {
                    var extrusion = GenerateExtrusion(vector, curve, plane);
                    verticalSirfaces.Add(extrusion);
                }

                // vector, panelPolyline and curve are reused here. plane is overwritten by the
                // second TryGetPlane call.
                vector = new Vector3d(panelTmp.Vector2.X, panelTmp.Vector2.Y, panelTmp.Vector2.Z);
                panelPolyline = new Polyline();
                foreach (var nbody in panelTmp.Contour2)
                {
                    panelPolyline.Add(new Point3d(nbody.X, nbody.Y, nbody.Z));
                }

                panelPolyline.Add(panelPolyline.First());
                curve = panelPolyline.ToPolylineCurve();
                if (curve.TryGetPlane(out plane))
                {
                    var extrusion = GenerateExtrusion(vector, curve, plane);
                    verticalSirfaces.Add(extrusion);
                }
            }

            return verticalSirfaces;
        }

        /// <summary>
        /// Gives one point at Z = 0 for each column, found by looking up column.Position in
        /// framePlan.Points.
        /// </summary>
        public static List<Point3d> GetColumnsAsPoints(FramePlan framePlan, List<Column> columns)
        {
            var souroundingColumns = new List<Point3d>();
            foreach (var column in columns)
            {
                var pt = framePlan.Points[column.Position];
                souroundingColumns.Add(new Point3d(pt.X, pt.Y, 0));
            }

            return souroundingColumns;
        }

        /// <summary>
        /// Returns null for a null curve. A closed curve repeats its start as its last vertex, so
        /// that duplicate is removed when the two match within 0.001, leaving each corner once in
        /// the Polygon.
        /// </summary>
        public static Polygon ConvertToPolygon(Curve curve)
        {
            if (curve == null) return null;
            var vertices = curve.ToPolyline(0, 0,0, 0).ToPolyline().Select(ConvertToPoint).ToList();
            if (vertices.First().Equals(vertices.Last(), 0.001))
            {
                vertices.Remove(vertices.Last());
            }
            return new Polygon(vertices);
        }
        /// <summary>
        /// Removes the closing duplicate, as ConvertToPolygon does, and then links consecutive
        /// vertices. A closed square sampled as A,B,C,D,A becomes A,B,C,D, which gives A-B, B-C and
        /// C-D.
        /// </summary>
        public static List<Line2D> ConvertToLines(Curve curve)
        {
            if (curve == null) return null;
            var vertices = curve.ToPolyline(0, 0, 0,0).ToPolyline().Select(ConvertToPoint).ToList();
            if (vertices.First().Equals(vertices.Last(), 0.001))
            {
                vertices.Remove(vertices.Last());
            }

            var lines = new List<Line2D>();
            for (var i = 0; i < vertices.Count - 1; i++)
            {
                var start = vertices[i];
                var end = vertices[i + 1];
                var segment = new Line2D(start.ToPoints2D(), end.ToPoints2D());
                lines.Add(segment);
            }

            return lines;
        }

        /// <summary>
        /// Null curves are skipped. Unlike ConvertToLines, the closing vertex is kept, so a closed
        /// curve A,B,C,A gives A-B, B-C and C-A. Z is dropped by ConvertToPoint.
        /// </summary>
        public static List<Segment2D> ConvertToSegment2D(List<Curve> walls)
        {
            var segments = new List<Segment2D>();
            foreach (var wall in walls)
            {
                if (wall != null)
                {
                    var vertices = wall.ToPolyline(0,0, 0, 0).ToPolyline().Select(o => ConvertToPoint(o)).ToList();
                    for (var i = 0; i < vertices.Count - 1; i++)
                    {
                        segments.Add(new Segment2D() { Start = vertices[i], End = vertices[i + 1] });
                    }
                }
            }
            return segments;
        }

        /// <summary>
        /// Keeps only X and Y, so the Z coordinate is lost.
        /// </summary>
        public static Point ConvertToPoint(Point3d point3d)
        {
            return new Point
            {
                X = point3d.X,
                Y = point3d.Y
            };
        }
        public static Points3D ConvertToPoint3D(Point3d point3d)
        {
            return new Points3D(point3d.X, point3d.Y, point3d.Z);
        }
        public static Point2D ConvertToPoint2D(Point3d point3d)
        {
            return new Point2D(point3d.X, point3d.Y);
        }
        /// <summary>
        /// Offsets the polyline in its own plane with tolerance 0.001 and no corner fill, and
        /// converts only the first resulting curve back to a polyline. If the polyline has no
        /// plane, or the offset returns null or an empty array, the input is returned unchanged.
        /// The side the offset goes to depends on the plane's normal, which follows the contour's
        /// winding.
        /// </summary>
        public static Polyline offset(Polyline curve, double offset)
        {
            var nurbCurve = new NurbsCurve(curve.ToNurbsCurve());
            if (nurbCurve.TryGetPlane(out var plan))
            {
                var result = nurbCurve.Offset(plan, offset, 0.001, CurveOffsetCornerStyle.None);
                if (result != null && result.Count() > 0)
                {
                    curve = result[0].ToPolyline(0,0,0, 0).ToPolyline();
                }
            }
            return curve;
        }

        /// <summary>
        /// Places the polygon nodes at Z = 0 and closes the result by repeating the first node.
        /// </summary>
        public static Polyline GetBlockContourAsLines(Models.Aggregate.Polygon fp)
        {
            var panels = new Polyline();
            foreach (var point in fp.Nodes)
            {
                panels.Add(new Point3d(point.X, point.Y, 0));
            }
            panels.Add(panels.First());
            return panels;
        }

        /// <summary>
        /// Copies X and Y at the new level and always adds the first point again at the end. An
        /// input that is already closed therefore ends with its start point twice.
        /// </summary>
        public static Polyline MovePolylineToLevel(Polyline pl, double level)
        {
            var polyLine = new Polyline();
            foreach (var nbody in pl)
            {
                polyLine.Add(new Point3d(nbody.X, nbody.Y, level));
            }
            polyLine.Add(polyLine.First());
            return polyLine;
        }

        /// <summary>
        /// room.Contour holds keys into floorPlan.Segments, and each segment's Start and End are
        /// keys into floorPlan.Points. The segments become Line2D values, and Contour produces the
        /// vertex sequence, which is then placed at Z = 0 and closed.
        /// </summary>
        public static List<Polyline> ConvertToPolylines(FloorPlanModel floorPlan, List<Room> rooms)
        {
            var polylines = new List<Polyline>();
            foreach (var room in rooms)
            {
                var polyline = new Polyline();
                var vertices = new Contour(
                        room.Contour
                            .Select(e => floorPlan.Segments[e])
                            .Select(e => new
                            {
                                Start = floorPlan.Points[e.Start],
                                End = floorPlan.Points[e.End]
                            })
                            .Select(e => new Line2D(e.Start.ToPoints2D(), e.End.ToPoints2D())).ToList()
                        ).Points;
                foreach (var nbody in vertices)
                {
                    polyline.Add(new Point3d(nbody.X, nbody.Y, 0));
                }

                polyline.Add(polyline.First());
                polylines.Add(polyline);
            }

            return polylines;
        }

        /// <summary>
        /// Each contour's Points are placed at Z = 0 and closed by repeating the first point.
        /// </summary>
        public static List<Polyline> ConvertToPolylines(List<Contour> contours)
        {
            var polylines = new List<Polyline>();
            foreach (var contour in contours)
            {
                var polyline = new Polyline();
                foreach (var nbody in contour.Points)
                {
                    polyline.Add(new Point3d(nbody.X, nbody.Y, 0));
                }

                polyline.Add(polyline.First());
                polylines.Add(polyline);
            }

            return polylines;
        }

        /// <summary>
        /// Start and End of each segment are keys into floorPlan.Points. The resulting lines lie
        /// flat at Z = 0.
        /// </summary>
        public static List<Line> ConvertToSegments(FloorPlanModel floorPlan, List<Segment> segments)
        {
            var souroundingSegments = new List<Line>();
            foreach (var wallTmp in segments)
            {
                var startPoint = floorPlan.Points[wallTmp.Start];
                var endPoint = floorPlan.Points[wallTmp.End];
                var spt = new Point3d(startPoint.X, startPoint.Y, 0.0);
                var ept = new Point3d(endPoint.X, endPoint.Y, 0.0);
                souroundingSegments.Add(new Line(spt, ept));
            }

            return souroundingSegments;
        }
        /// <summary>
        /// Every line is placed at the same height minZ, without rotation or translation.
        /// </summary>
        public static List<Line> ConvertToLines(List<Line2D> lines, double minZ = 0.0)
        {
            var souroundingLines = new List<Line>();
            foreach (var line2D in lines)
            {
                var start = new Point3d(line2D.StartPoint.X, line2D.StartPoint.Y, minZ);
                var end = new Point3d(line2D.EndPoint.X, line2D.EndPoint.Y, minZ);
                souroundingLines.Add(new Line(start, end));
            }

            return souroundingLines;
        }
        /// <summary>
        /// Each 2D point is first lifted to minZ on world XY and then mapped onto the plane. Plane
        /// X and Y become the plane's axes, and minZ becomes an offset along the plane's normal.
        /// </summary>
        public static List<Line> ConvertToLines(List<Line2D> lines, Plane plane, double minZ = 0.0)
        {
            var souroundingLines = new List<Line>();
            foreach (var line2D in lines)
            {
                var start = ConvertPointByPlane(plane, line2D.StartPoint, minZ);
                var end = ConvertPointByPlane(plane, line2D.EndPoint, minZ);
                souroundingLines.Add(new Line(start, end));
            }

            return souroundingLines;
        }
        /// <summary>
        /// PlaneToPlane maps world XY onto the plane. For example, with its origin at (10,0,3) and
        /// X axis along world Y, the point (1,0) at z = 0 becomes (10,1,3). The matrix is rebuilt
        /// for every point.
        /// </summary>
        private static Point3d ConvertPointByPlane(Plane plane, Point2D point, double z)
        {
            var matrix = Transform.PlaneToPlane(Plane.WorldXY, plane);
            var start = new Point3d(point.X, point.Y, z);
            start.Transform(matrix);
            return start;
        }
        
        /// <summary>
        /// Vertex coordinates are multiplied by scaleFactor, and face indices keep their values, so
        /// they still refer to the same vertices.
        /// </summary>
        public static SymedorMesh ConvertToSymedorMesh(Rhino.Geometry.Mesh mesh, double scaleFactor)
        {
           return new SymedorMesh()
            {
                Vertices = mesh.Vertices.Select(o => new Points3D(
                    scaleFactor * o.X,
                    scaleFactor * o.Y,
                    scaleFactor * o.Z)).ToList(),
                Faces = mesh.Faces.Select(o =>
                {
                    // A Rhino triangle face stores its third vertex again as D. A quad is split
                    // along its A-C diagonal into A,B,C and A,C,D, so the face list has only
                    // triangles.
                    if (o.IsTriangle)
                    {
                        return new List<List<int>>() { new List<int>() { o.A, o.B, o.C } };
                    }
                    return new List<List<int>>() { new List<int>() { o.A, o.B, o.C }, new List<int>() { o.A, o.C, o.D } };
                })
               .SelectMany(o => o)
               .ToList()
            };
        }
        /// <summary>
        /// An extension-method form with no scaling. It gives the same result as the overload above
        /// called with scaleFactor 1.
        /// </summary>
        public static SymedorMesh ConvertToSymedorMesh(this Rhino.Geometry.Mesh mesh)
        {
            return new SymedorMesh()
            {
                Vertices = mesh.Vertices.Select(o => new Points3D(
                    o.X,
                    o.Y,
                    o.Z)).ToList(),
                Faces = mesh.Faces.Select(o =>
                {
                    // Triangles stay as they are, and quads are split into A,B,C and A,C,D as in
                    // the scaled overload.
                    if (o.IsTriangle)
                    {
                        return new List<List<int>>() { new List<int>() { o.A, o.B, o.C } };
                    }
                    return new List<List<int>>() { new List<int>() { o.A, o.B, o.C }, new List<int>() { o.A, o.C, o.D } };
                })
               .SelectMany(o => o)
               .ToList()
            };
        }
    }
}
