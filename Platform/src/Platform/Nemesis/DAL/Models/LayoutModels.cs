namespace Platform.Nemesis.DAL.Models
{
    /// <summary>
    /// A local frame: translation, rotation about world Z (Rotation.Z, radians) and a mirror in X
    /// or Y. A null part means none.
    /// </summary>
    public interface ILocalCS
    {
        Point3DDB? Position { get; }
        Rotation3DDB? Rotation { get; }
        FlipObject? Flip { get; }
    }

    public class Point3DDB
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>
        /// True when every coordinate of other lies within tolerance of this one.
        /// </summary>
        public bool Equals(Point3DDB other, double tolerance)
        {
            return other != null && Math.Abs(X - other.X) <= tolerance && Math.Abs(Y - other.Y) <= tolerance
                && Math.Abs(Z - other.Z) <= tolerance;
        }
    }

    public class Point2DDB
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// Euler angles in radians.
    /// </summary>
    public class Rotation3DDB
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class FlipObject
    {
        public bool X { get; set; }
        public bool Y { get; set; }
    }

    public class Building : ILocalCS
    {
        public Guid Uuid { get; set; }
        public string? Name { get; set; }
        public Point3DDB? Position { get; set; }
        public Rotation3DDB? Rotation { get; set; }
        public FlipObject? Flip { get; set; }
        public Dictionary<string, object>? UserData { get; set; }
        public List<Block> Blocks { get; set; } = new List<Block>();
        public List<RawLayoutContainer> LayoutContainers { get; set; } = new List<RawLayoutContainer>();
        public List<RawLayoutPack> LayoutGroups { get; set; } = new List<RawLayoutPack>();
        public List<RawUnit> Units { get; set; } = new List<RawUnit>();
    }

    public class Block : ILocalCS
    {
        public Guid Uuid { get; set; }
        public string? Name { get; set; }
        public Point3DDB? Position { get; set; }
        public Rotation3DDB? Rotation { get; set; }
        public FlipObject? Flip { get; set; }
        public Dictionary<string, object>? UserData { get; set; }
        public List<Floor> Floors { get; set; } = new List<Floor>();

        public string GetId() => Uuid.GetId();
    }

    /// <summary>
    /// UserData may hold "height" (a number) and "layout" (a PositionObject).
    /// </summary>
    public class Floor : ILocalCS
    {
        public Guid Uuid { get; set; }
        public string? Name { get; set; }
        public Point3DDB? Position { get; set; }
        public Rotation3DDB? Rotation { get; set; }
        public FlipObject? Flip { get; set; }
        public float Height { get; set; }
        public RawLayoutContour? Contour { get; set; }
        public Dictionary<string, object> UserData { get; set; } = new Dictionary<string, object>();

        public string GetId() => Uuid.GetId();
    }

    /// <summary>
    /// Contour is the outer loop without a closing duplicate.
    /// </summary>
    public class RawLayoutContour
    {
        public List<Point2DDB> Contour { get; set; } = new List<Point2DDB>();
        public List<List<Point2DDB>>? Holes { get; set; }
    }

    /// <summary>
    /// Places layout variants on floors: block id, then floor id, to layout variant id.
    /// </summary>
    public class RawLayoutContainer : ILocalCS
    {
        public Guid BlockId { get; set; }
        public Guid LayoutId { get; set; }
        public Point3DDB? Position { get; set; }
        public Rotation3DDB? Rotation { get; set; }
        public FlipObject? Flip { get; set; }
        public Dictionary<string, Dictionary<string, string>> BlockToFloorToLayoutVarianMap { get; set; } =
            new Dictionary<string, Dictionary<string, string>>();
    }

    public class RawLayoutPack
    {
        public Guid Uuid { get; set; }
        public List<RawLayoutVariant>? Variants { get; set; }
    }

    public class RawLayoutVariant
    {
        public Guid Uuid { get; set; }
        public string? Name { get; set; }
        public List<RawLayoutUnit> Units { get; set; } = new List<RawLayoutUnit>();

        public string GetId() => Uuid.GetId();
    }

    /// <summary>
    /// A unit placed inside a layout variant.
    /// </summary>
    public class RawLayoutUnit : ILocalCS
    {
        public Guid Uuid { get; set; }
        public Guid SourceUnitId { get; set; }
        public Point3DDB? Position { get; set; }
        public Rotation3DDB? Rotation { get; set; }
        public FlipObject? Flip { get; set; }

        public string GetId() => Uuid.GetId();
    }

    /// <summary>
    /// Contour is an open outline.
    /// </summary>
    public class RawUnit
    {
        public Guid Uuid { get; set; }
        public string? Name { get; set; }
        public List<Point2DDB> Contour { get; set; } = new List<Point2DDB>();

        public string GetId() => Uuid.GetId();
    }

    /// <summary>
    /// The layout variant (by Uuid) placed on a floor, and its placement.
    /// </summary>
    public class PositionObject : ILocalCS
    {
        public Guid Uuid { get; set; }
        public Point3DDB? Position { get; set; }
        public Rotation3DDB? Rotation { get; set; }
        public FlipObject? Flip { get; set; }

        public string GetId() => Uuid.GetId();
    }

    public static class IdExtensions
    {
        /// <summary>
        /// The canonical id text: lowercase "D" format.
        /// </summary>
        public static string GetId(this Guid id) => id.ToString();
    }
}
