using System;
using System.Collections.Generic;
using MathNet.Spatial.Euclidean;

namespace Models.Aggregate
{
    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }

        public static Point operator -(Point a, Point b)
        {
            return new Point { X = a.X - b.X, Y = a.Y - b.Y };
        }

        /// <summary>
        /// True when other lies within tolerance of this point in both X and Y.
        /// </summary>
        public bool Equals(Point other, double tolerance)
        {
            return other != null && Math.Abs(X - other.X) <= tolerance && Math.Abs(Y - other.Y) <= tolerance;
        }

        public Point2D ToPoints2D()
        {
            return new Point2D(X, Y);
        }
    }

    /// <summary>
    /// Nodes in the given order, without a closing duplicate.
    /// </summary>
    public class Polygon
    {
        public Polygon(List<Point> nodes)
        {
            Nodes = nodes;
        }

        public List<Point> Nodes { get; }
    }

    public class Segment2D
    {
        public Point Start { get; set; }
        public Point End { get; set; }
    }
}
