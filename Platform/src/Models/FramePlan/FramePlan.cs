/*
 * Plain data for a frame plan whose beams, walls, panels and columns name points by index in
 * FramePlan.Points, so removing or reordering points changes every element that refers to them.
 */
using System.Collections.Generic;
using Models.Aggregate;

namespace Models.FramePlan
{
    /// <summary>
    /// The elements below refer to Points by index.
    /// </summary>
    public class FramePlan
    {
        public List<Point> Points { get; set; }
    }

    public class Beam
    {
        public int StartPoint { get; set; }
        public int EndPoint { get; set; }
    }

    public class Wall
    {
        public List<int> Polyline { get; set; }
    }

    public class Panel
    {
        public List<int> Contour { get; set; }
    }

    public class Column
    {
        public int Position { get; set; }
    }
}
