/*
 * A value-type 3D segment whose equality and hash use both endpoints in order, so a segment and
 * its reverse count as different keys in a set or dictionary.
 */
using Point3D = global::MathNet.Spatial.Euclidean.Point3D;

namespace SpatialUtils.MathNet.Spatial.Euclidean
{
    /// <summary>
    /// A 3D segment compared by value.
    /// </summary>
    public struct Line3D
    {
        public Line3D(Point3D startPoint, Point3D endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Point3D StartPoint { get; }
        public Point3D EndPoint { get; }

        public static bool operator ==(Line3D left, Line3D right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Line3D left, Line3D right)
        {
            return !left.Equals(right);
        }

        public override bool Equals(object obj)
        {
            // Point3D's == compares coordinates exactly, with no tolerance.
            return obj is Line3D other && StartPoint == other.StartPoint && EndPoint == other.EndPoint;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by 397 makes reversed segments usually hash differently; unchecked
                // lets the product wrap rather than throw.
                return (StartPoint.GetHashCode() * 397) ^ EndPoint.GetHashCode();
            }
        }
    }
}
