// Stand-in for the host's (Rhino's) geometry API, written for this project's tests and runs:
// the geometry base class and curves, which are all polylines (an ordered point list).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        internal GeometryBase()
        {
        }

        public bool Transform(Transform xform)
        {
            if (!xform.IsSet)
            {
                return false;
            }

            ApplyTransform(xform);
            return true;
        }

        internal abstract void ApplyTransform(Transform xform);

        // An independent copy.
        internal abstract GeometryBase Duplicate();
    }

    public enum CurveOffsetCornerStyle
    {
        None
    }

    public abstract class Curve : GeometryBase
    {
        internal readonly List<Point3d> Points;

        internal Curve(IEnumerable<Point3d> points)
        {
            Points = new List<Point3d>(points);
        }

        // Closed when the last point repeats the first.
        internal bool IsClosed => Points.Count > 2 && (Points[0] - Points[Points.Count - 1]).Length <= 1e-9;

        // The vertices without the closing repeat and without consecutive duplicates.
        internal List<Point3d> Loop() => Geo.Clean(Points);

        // The tolerances are ignored: a polyline is its own exact polyline.
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            return new PolylineCurve(Points);
        }

        // Plane through the first point; normal by Newell's method, so a closed curve runs
        // counterclockwise about it (right-hand rule).
        public bool TryGetPlane(out Plane plane)
        {
            plane = default(Plane);
            var loop = Loop();
            if (loop.Count < 3)
            {
                return false;
            }

            var size = Geo.Size(loop);
            var normal = Geo.Newell(loop);
            if (!IsClosed && normal.Length <= 1e-10 * size * size)
            {
                // An open curve: any two non-parallel chords from the start span the plane.
                normal = loop.Skip(2).Select(p => (loop[1] - loop[0]).Cross(p - loop[0]))
                    .OrderByDescending(v => v.Length).First();
            }

            if (normal.Length <= 1e-10 * size * size)
            {
                return false;
            }

            var z = normal.Unit();
            if (loop.Any(p => Math.Abs((p - loop[0]).Dot(z)) > 1e-6 * (1 + size)))
            {
                return false;
            }

            var d = loop[1] - loop[0];
            var x = d.Plus(z.Times(-d.Dot(z))).Unit();
            plane = new Plane(loop[0], x, z.Cross(x), z);
            return true;
        }

        public bool Reverse()
        {
            Points.Reverse();
            return true;
        }

        // Moves every edge by distance toward plane normal x edge direction (to the left seen
        // from the normal) and joins consecutive offset edges at their intersection (miter).
        // With the curve's own TryGetPlane plane a closed curve is counterclockwise, so a
        // positive distance shrinks it and a negative one enlarges it.
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            var n = plane.ZAxis.Unit();
            var pts = Loop();
            var closed = IsClosed;
            if (n.Length == 0 || pts.Count < (closed ? 3 : 2))
            {
                return null;
            }

            var count = pts.Count;
            var edges = closed ? count : count - 1;
            var dirs = new Vector3d[edges];
            for (var i = 0; i < edges; i++)
            {
                var d = pts[(i + 1) % count] - pts[i];
                dirs[i] = d.Plus(n.Times(-d.Dot(n))).Unit();
                if (dirs[i].Length == 0)
                {
                    return null;
                }
            }

            Point3d Moved(int vertex, int edge) => pts[vertex].Plus(n.Cross(dirs[edge]).Times(distance));

            var result = new List<Point3d>();
            for (var i = 0; i < count; i++)
            {
                if (!closed && (i == 0 || i == count - 1))
                {
                    result.Add(Moved(i, i == 0 ? 0 : edges - 1));
                    continue;
                }

                var prev = (i - 1 + edges) % edges;
                var a = Moved(i, prev);
                var b = Moved(i, i);
                var denominator = dirs[prev].Cross(dirs[i]).Dot(n);
                result.Add(Math.Abs(denominator) < 1e-12
                    ? b
                    : a.Plus(dirs[prev].Times((b - a).Cross(dirs[i]).Dot(n) / denominator)));
            }

            if (closed)
            {
                result.Add(result[0]);
            }

            return new Curve[] { new PolylineCurve(result) };
        }

        internal override void ApplyTransform(Transform xform)
        {
            for (var i = 0; i < Points.Count; i++)
            {
                Points[i] = xform.Apply(Points[i]);
            }
        }
    }

    public class PolylineCurve : Curve
    {
        internal PolylineCurve(IEnumerable<Point3d> points) : base(points)
        {
        }

        public Polyline ToPolyline() => new Polyline(Points);

        internal override GeometryBase Duplicate() => new PolylineCurve(Points);
    }

    // A degree-1 curve: its control points are the polyline's vertices.
    public class NurbsCurve : Curve
    {
        public NurbsCurve(NurbsCurve other) : base(other.Points)
        {
        }

        internal NurbsCurve(IEnumerable<Point3d> points) : base(points)
        {
        }

        internal override GeometryBase Duplicate() => new NurbsCurve(this);
    }

    // Polygon helpers shared by curves, breps and meshes.
    internal static class Geo
    {
        // Drops consecutive duplicates and the closing repeat.
        internal static List<Point3d> Clean(IEnumerable<Point3d> points)
        {
            var result = new List<Point3d>();
            foreach (var p in points)
            {
                if (result.Count == 0 || !result[result.Count - 1].Key.Equals(p.Key))
                {
                    result.Add(p);
                }
            }

            while (result.Count > 1 && (result[0] - result[result.Count - 1]).Length <= 1e-9)
            {
                result.RemoveAt(result.Count - 1);
            }

            return result;
        }

        // Twice the area vector of the closed polygon; the right-hand normal of its order.
        internal static Vector3d Newell(IList<Point3d> loop)
        {
            double x = 0, y = 0, z = 0;
            for (var i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }

            return new Vector3d(x, y, z);
        }

        internal static double Size(IList<Point3d> points)
        {
            double size = 0;
            foreach (var p in points)
            {
                size = Math.Max(size, (p - points[0]).Length);
            }

            return size;
        }

        // Ear clipping of a planar loop seen from the normal; triangles as index triples.
        internal static List<int[]> Triangulate(IList<Point3d> pts, Vector3d normal)
        {
            var triangles = new List<int[]>();
            var left = Enumerable.Range(0, pts.Count).ToList();
            while (left.Count > 3)
            {
                var clipped = false;
                for (var i = 0; i < left.Count && !clipped; i++)
                {
                    int a = left[(i + left.Count - 1) % left.Count], b = left[i], c = left[(i + 1) % left.Count];
                    if ((pts[b] - pts[a]).Cross(pts[c] - pts[b]).Dot(normal) <= 0
                        || left.Any(k => k != a && k != b && k != c && Inside(pts[k], pts[a], pts[b], pts[c], normal)))
                    {
                        continue;
                    }

                    triangles.Add(new[] { a, b, c });
                    left.RemoveAt(i);
                    clipped = true;
                }

                if (!clipped)
                {
                    break;
                }
            }

            // What is left (a triangle, or a loop with no ear) is fanned.
            for (var i = 1; i + 1 < left.Count; i++)
            {
                triangles.Add(new[] { left[0], left[i], left[i + 1] });
            }

            return triangles;
        }

        private static bool Inside(Point3d p, Point3d a, Point3d b, Point3d c, Vector3d n)
        {
            if (p.Key.Equals(a.Key) || p.Key.Equals(b.Key) || p.Key.Equals(c.Key))
            {
                return false;
            }

            return (b - a).Cross(p - a).Dot(n) >= 0 && (c - b).Cross(p - b).Dot(n) >= 0 && (a - c).Cross(p - c).Dot(n) >= 0;
        }
    }
}
