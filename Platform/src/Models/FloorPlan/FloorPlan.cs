using System.Collections.Generic;
using Models.Aggregate;

namespace Models.FloorPlan
{
    public class FloorPlanModel
    {
        public List<Segment> Segments { get; set; }
        public List<Point> Points { get; set; }
    }

    /// <summary>
    /// Contour holds indices into FloorPlanModel.Segments, in any order and direction.
    /// </summary>
    public class Room
    {
        public List<int> Contour { get; set; }
    }

    /// <summary>
    /// Start and End are indices into FloorPlanModel.Points.
    /// </summary>
    public class Segment
    {
        public int Start { get; set; }
        public int End { get; set; }
    }
}
