/*
 * Plain data for volumes built from stacked floors; each floor is an outline of points with a base
 * height and a height, and each point wraps an integer X and Y.
 */
using System.Collections.Generic;

namespace Models.QuabeDex
{
    public class Volume
    {
        public double MinElevation { get; set; }
        public double MaxElevation { get; set; }
        public List<Floor> Floors { get; set; }
        public double Height { get; set; }
    }

    public class Floor
    {
        public List<Point> Points { get; set; }
        public double BaseHeight { get; set; }
        public double Height { get; set; }
    }

    public class Point
    {
        /// <summary>
        /// A point holds no height; vertical placement lives on its floor.
        /// </summary>
        public Position Position { get; set; }
    }

    /// <summary>
    /// Coordinates in whole millimetres.
    /// </summary>
    public class Position
    {
        public int X { get; set; }
        public int Y { get; set; }
    }
}
