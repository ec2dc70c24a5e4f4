using System.Collections.Generic;
using MathNet.Spatial.Euclidean;

namespace SpatialUtils
{
    /// <summary>
    /// Chains segments given in any order and direction into one loop, matching endpoints within
    /// 1e-6.
    /// </summary>
    public class Contour
    {
        private const double Tolerance = 1e-6;

        public Contour(List<Line2D> segments)
        {
            Points = new List<Point2D>();
            if (segments.Count == 0)
            {
                return;
            }
            var rest = new List<Line2D>(segments);
            Points.Add(rest[0].StartPoint);
            var current = rest[0].EndPoint;
            rest.RemoveAt(0);
            while (!current.Equals(Points[0], Tolerance))
            {
                Points.Add(current);
                var index = rest.FindIndex(s => s.StartPoint.Equals(current, Tolerance) || s.EndPoint.Equals(current, Tolerance));
                if (index < 0)
                {
                    break;
                }
                var next = rest[index];
                rest.RemoveAt(index);
                current = next.StartPoint.Equals(current, Tolerance) ? next.EndPoint : next.StartPoint;
            }
        }

        /// <summary>
        /// The loop's vertices in order, each once, without repeating the first.
        /// </summary>
        public List<Point2D> Points { get; }
    }
}
