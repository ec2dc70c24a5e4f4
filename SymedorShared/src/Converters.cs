/*
 * Splits a URL's path into its last two segments, turns coordinate arrays into points and
 * polygons, and finds the smallest-area rectangle around a point set. It finds that rectangle by
 * building the convex hull with MakeConvexHull, then passing each hull edge's direction to MakeBox
 * and keeping the tightest one as a Frame. ToLocall and ToGlobal convert between world coordinates
 * and a Frame's rotated axes. TransformPoint2D maps a point's basis coordinates to world
 * coordinates with a MathNet matrix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Models.Aggregate;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;

namespace Symedor.Shared
{
    public static class Converters
    {
        public static (string, string) ParseUrl(string optionUrl)
        {
            try
            {
                Uri uri = new Uri(optionUrl);
                if (uri == null || !uri.IsWellFormedOriginalString() || uri.Segments.Count() < 4)
                {
                    return (string.Empty, string.Empty);
                }
                return (uri.Segments[uri.Segments.Length - 2].TrimEnd('/'), uri.Segments[uri.Segments.Length - 1].TrimEnd('/'));
            }
            catch
            {
                return (string.Empty, string.Empty);
            }
        }
        /// <summary>
        /// A null list gives null, while an empty list makes First throw. If the last point repeats
        /// the first within 0.001, it is dropped, so a ring closed explicitly and one left open
        /// give the same polygon.
        /// </summary>
        public static Polygon ConvertToPolygon(List<double[]> points)
        {
            if (points is null)
            {
                return null;
            }
            List<Point> point = points.Select(ConvertToPoint).ToList();
            if (point.First().Equals(point.Last(), 0.001))
            {
                point.Remove(point.Last());
            }
            return new Polygon(point);
        }

        /// <summary>
        /// Only the first two entries are read, and an array shorter than two throws.
        /// </summary>
        internal static Point ConvertToPoint(double[] point)
        {
            return new Point { X = point[0], Y = point[1] };
        }

        /// <summary>
        /// Projects each hull point, taken relative to origin, onto ox and onto its left
        /// perpendicular (-ox.Y, ox.X), and returns the smallest and largest coordinates on each
        /// axis. For example, with ox = (0, 1) and q = (2, 3), projX is 3 and projY is -2. The
        /// results are true distances only when ox has unit length.
        /// </summary>
        internal static (Point min, Point max) MakeBox(Point origin, Point ox, List<Point> hull)
        {
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (Point p in hull)
            {
                var q = p - origin;
                var projX = ox.X * q.X + ox.Y * q.Y;
                var projY = -ox.Y * q.X + ox.X * q.Y;
                minX = Math.Min(minX, projX);
                minY = Math.Min(minY, projY);
                maxX = Math.Max(maxX, projX);
                maxY = Math.Max(maxY, projY);
            }
            return (new Point { X = minX, Y = minY }, new Point { X = maxX, Y = maxY });
        }
        /// <summary>
        /// Each non-degenerate hull edge in turn becomes the local x axis. The hull's extent along
        /// that axis gives a candidate area, and the smallest candidate wins. For the square (0,0),
        /// (2,0), (2,2), (0,2), the first edge gives unit (1, 0), a min of (0, 0), a max of (2, 2),
        /// area 4 and origin (0, 0). The result is null when the hull is empty or every edge has
        /// zero length.
        /// </summary>
        internal static Frame MakeFrame(List<Point> points)
        {
            var hull = MakeConvexHull(points);
            var count = hull.Count;
            Frame box = null;
            double boxArea = double.MaxValue;
            for (int i = 0; i < hull.Count; i++)
            {
                var p1 = hull[i];
                var p2 = hull[(i + 1) % count];
                var edge = new Point
                {
                    X = p2.X - p1.X,
                    Y = p2.Y - p1.Y
                };
                var len = Math.Sqrt(edge.X * edge.X + edge.Y * edge.Y);
                if (len > 0)
                {
                    var unit = new Point { X = edge.X / len, Y = edge.Y / len };
                    var minMax = MakeBox(p1, unit, hull);
                    var area = (minMax.max.X - minMax.min.X) * (minMax.max.Y - minMax.min.Y);
                    if (area < boxArea)
                    {
                        // Rotates the local min corner back by the edge direction and adds p1,
                        // which puts the frame's origin at the rectangle's world-space corner.
                        var originLocal = minMax.min;
                        var origin = new Point
                        {
                            X = p1.X + originLocal.X * unit.X - originLocal.Y * unit.Y,
                            Y = p1.Y + originLocal.X * unit.Y + originLocal.Y * unit.X
                        };
                        box = new Frame { Origin = origin, Ox = unit };
                        boxArea = area;
                    }
                }
            }
            return box;
        }
        /// <summary>
        /// Fewer than four points come back as the same list, not a copy, with no hull test.
        /// Otherwise the points are sorted by X, and P1 and P2 are the extreme points. LH gathers
        /// points strictly clockwise of P1→P2 (above the line) and UH those counterclockwise (below
        /// it). The last sorted point always goes into both. The while loops drop points that make
        /// no strict turn, so collinear points are removed. For (0,0), (1,1), (2,0), (1,-1), the
        /// result is (0,0), (1,1), (2,0), (1,-1), which is clockwise.
        /// </summary>
        internal static List<Point> MakeConvexHull(List<Point> points)
        {
            var len = points.Count;
            if (len < 4)
            {
                return points;
            }
            var S = points.OrderBy(p => p.X).ToList();
            Point P1 = S.First(), P2 = S.Last();
            List<Point> LH = new List<Point>();
            List<Point> UH = new List<Point>();
            LH.Add(P1);
            UH.Add(P1);
            for (int i = 0; i < len; i++)
            {
                if (i == len - 1 || CW(P1, S[i], P2))
                {
                    while (2 <= LH.Count && !CW(LH[LH.Count - 2], LH[LH.Count - 1], S[i]))
                    {
                        LH.RemoveAt(LH.Count - 1);
                    }
                    LH.Add(S[i]);
                }
                if (i == len - 1 || CCW(P1, S[i], P2))
                {
                    while (2 <= UH.Count && !CCW(UH[UH.Count - 2], UH[UH.Count - 1], S[i]))
                    {
                        UH.RemoveAt(UH.Count - 1);
                    }
                    UH.Add(S[i]);
                }
            }
            // Appends UH in reverse, skipping its first and last entries, because P1 and P2 are
            // already in LH.
            for (int i = UH.Count - 2; 0 < i; i--)
            {
                LH.Add(UH[i]);
            }
            return LH;
        }

        /// <summary>
        /// Half the 2D cross product of b−a and c−a. For (0,0), (1,0), (0,1) it gives 0.5, and it
        /// is positive when the points turn counterclockwise.
        /// </summary>
        internal static double FindTriangleSignedArea(Point a, Point b, Point c)
        {
            return ((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2.0;
        }

        internal static bool CCW(Point a, Point b, Point c)
        {
            return FindTriangleSignedArea(a, b, c) > 0;
        }

        internal static bool CW(Point a, Point b, Point c)
        {
            return FindTriangleSignedArea(a, b, c) < 0;
        }
        /// <summary>
        /// Inverse of ToGlobal when Ox is a unit vector. For Origin (1,1), Ox (0,1) and point
        /// (1,3), p is (0,2) and the result is (2,0).
        /// </summary>
        internal static Point ToLocall(Point point, Frame frame)
        {
            var p = new Point
            {
                X = point.X - frame.Origin.X,
                Y = point.Y - frame.Origin.Y
            };
            return new Point
            {
                X = p.X * frame.Ox.X + p.Y * frame.Ox.Y,
                Y = -p.X * frame.Ox.Y + p.Y * frame.Ox.X
            };
        }
        internal static Point ToGlobal(Point point, Frame frame)
        {
            return new Point
            {
                X = frame.Origin.X + point.X * frame.Ox.X - point.Y * frame.Ox.Y,
                Y = frame.Origin.Y + point.X * frame.Ox.Y + point.Y * frame.Ox.X
            };
        }

        /// <summary>
        /// Origin is the world position of local (0,0), and Ox is the local x direction. Local y is
        /// Ox rotated a quarter turn counterclockwise, so both conversions assume Ox has unit
        /// length.
        /// </summary>
        public class Frame
        {
            public Point Origin { get; set; }
            public Point Ox { get; set; }
        }

        /// <summary>
        /// axisX and axisY act as matrix columns, so the result is point.X·axisX + point.Y·axisY +
        /// origin. For example, axes (0,1) and (-1,0) map (2,3) to (-3,2) before the origin is
        /// added. The axes need not be orthogonal.
        /// </summary>
        public static Point2D TransformPoint2D(Point2D point, Point2D axisX, Point2D axisY, Point2D origin)
        {
            return TransformVector2D(point, axisX, axisY) + origin.ToVector2D();
        }

        private static Point2D TransformVector2D(Point2D point, Point2D axisX, Point2D axisY)
        {
            var axisVectorX = new Vector2D(axisX.X, axisX.Y);
            var axisVectorY = new Vector2D(axisY.X, axisY.Y);
            var denseAxisVector = Matrix<double>.Build.DenseOfColumnVectors(axisVectorX.ToVector(), axisVectorY.ToVector());

            var vectorPoint = Vector<double>.Build.DenseOfArray(new double[] { point.X, point.Y });
            Vector<double> resVector = denseAxisVector.Multiply(vectorPoint);

            return new Point2D(resVector[0], resVector[1]);
        }
    }
}
