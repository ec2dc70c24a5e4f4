using System.Collections.Generic;
using MathNet.Spatial.Euclidean;
using Models.Aggregate;

namespace Models.FormWork
{
    public class FormWork
    {
        public List<Point> Points { get; set; }
    }

    /// <summary>
    /// Contour holds indices into FormWork.Points.
    /// </summary>
    public class HorizontalPanel
    {
        public List<int> Contour { get; set; }
    }

    /// <summary>
    /// An open planar contour extruded along Vector, whose length is the extrusion length.
    /// </summary>
    public class VerticalPanel
    {
        public Vector3D Vector { get; set; }
        public List<Point3D> Contour { get; set; }
    }

    public class CornerVerticalPanel
    {
        public Vector3D Vector1 { get; set; }
        public Vector3D Vector2 { get; set; }
        public List<Point3D> Contour1 { get; set; }
        public List<Point3D> Contour2 { get; set; }
    }
}
