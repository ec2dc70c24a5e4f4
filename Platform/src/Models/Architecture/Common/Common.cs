namespace Models.Architecture.Common
{
    public class Position
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    /// <summary>
    /// A planar frame; only the X and Y of its parts are used.
    /// </summary>
    public class TransferRotation
    {
        public Position Origin { get; set; }
        public Position VectorX { get; set; }
        public Position VectorY { get; set; }
    }
}
