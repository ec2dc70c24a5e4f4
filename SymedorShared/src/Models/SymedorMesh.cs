/*
 * Mesh data holder; FileUtils.WriteJson serializes lists of these meshes.
 */
using System.Collections.Generic;
using MathNet.Spatial.Euclidean;

namespace Symedor.Shared.Models
{
    public class SymedorMesh
    {
        public List<Point3D> Vertices { get; set; }
        public List<List<int>> Faces { get; set; }
    }
}
