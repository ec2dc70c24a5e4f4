/*
 * Extension helpers on MathNet types: Move shifts a 2D point by a vector, and GetCS turns a Revit
 * OriginDefinition into a frame with world axes, so its Transform only translates.
 */
using MathNet.Spatial.Euclidean;
using Models.Externals.Revit;
using CoordinateSystem = SpatialUtils.MathNet.Spatial.Euclidean.CoordinateSystem;

namespace SpatialUtils
{
    public static class SpatialExtensions
    {
        public static Point2D Move(this Point2D point, Vector2D vector)
        {
            return point + vector;
        }

        /// <summary>
        /// The frame at Origin with the world axes.
        /// </summary>
        public static CoordinateSystem GetCS(this OriginDefinition definition)
        {
            // The float coordinates widen to double; a null definition or Origin throws.
            var origin = new Point3D(definition.Origin.X, definition.Origin.Y, definition.Origin.Z);
            return new CoordinateSystem(origin, new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, 1));
        }
    }
}
