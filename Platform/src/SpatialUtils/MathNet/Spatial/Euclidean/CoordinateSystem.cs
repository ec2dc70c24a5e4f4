using Point3D = global::MathNet.Spatial.Euclidean.Point3D;
using Vector3D = global::MathNet.Spatial.Euclidean.Vector3D;

namespace SpatialUtils.MathNet.Spatial.Euclidean
{
    /// <summary>
    /// An origin and three axes; Transform maps local coordinates to global ones.
    /// </summary>
    public class CoordinateSystem
    {
        private readonly Point3D origin;
        private readonly Vector3D xAxis;
        private readonly Vector3D yAxis;
        private readonly Vector3D zAxis;

        public CoordinateSystem(Point3D origin, Vector3D xAxis, Vector3D yAxis, Vector3D zAxis)
        {
            this.origin = origin;
            this.xAxis = xAxis;
            this.yAxis = yAxis;
            this.zAxis = zAxis;
        }

        public Point3D Transform(Point3D p)
        {
            return origin + Rotate(new Vector3D(p.X, p.Y, p.Z));
        }

        /// <summary>
        /// The frame of local expressed in this frame's parent, so that
        /// Transform(local).Transform(p) == Transform(local.Transform(p)).
        /// </summary>
        public CoordinateSystem Transform(CoordinateSystem local)
        {
            return new CoordinateSystem(Transform(local.origin), Rotate(local.xAxis), Rotate(local.yAxis), Rotate(local.zAxis));
        }

        private Vector3D Rotate(Vector3D v)
        {
            return v.X * xAxis + v.Y * yAxis + v.Z * zAxis;
        }
    }
}
