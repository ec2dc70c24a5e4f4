// Stand-in for the host's (Rhino's) geometry API, written for this project's tests and runs:
// meshes of float vertices with triangle and quad faces.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3f
    {
        /// <summary>
        /// Internal here, so only this stub can build points; Rhino's Point3f has a public
        /// constructor and settable coordinates.
        /// </summary>
        internal Point3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        internal Point3d ToPoint3d() => new Point3d(X, Y, Z);
    }

    // Vertex indices; a triangle has C == D.
    public struct MeshFace
    {
        /// <summary>
        /// Internal here; Rhino's MeshFace has public constructors, including a three-index one for
        /// triangles.
        /// </summary>
        internal MeshFace(int a, int b, int c, int d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public int A { get; }
        public int B { get; }
        public int C { get; }
        public int D { get; }
        public bool IsTriangle => C == D;

        internal int[] Corners => IsTriangle ? new[] { A, B, C } : new[] { A, B, C, D };
    }

    public enum MeshType
    {
        /// <summary>
        /// Only Render exists here; Rhino's MeshType also has Default, Analysis, Preview and Any.
        /// </summary>
        Render
    }

    public class MeshingParameters
    {
        /// <summary>
        /// Private here, so QualityRenderMesh is the only way to get an instance; Rhino's
        /// MeshingParameters has public constructors and adjustable settings.
        /// </summary>
        private MeshingParameters()
        {
        }

        public static MeshingParameters QualityRenderMesh => new MeshingParameters();
    }

    public class MeshFaceNormalList
    {
        private readonly Mesh mesh;

        // One unit normal per face (right-hand rule over its corners), once computed.
        internal readonly List<Vector3d> Normals = new List<Vector3d>();

        internal MeshFaceNormalList(Mesh mesh)
        {
            this.mesh = mesh;
        }

        public bool ComputeFaceNormals()
        {
            Normals.Clear();
            Normals.AddRange(mesh.FaceList.Select(f => Geo.Newell(
                f.Corners.Where(i => i >= 0 && i < mesh.VertexList.Count).Select(i => mesh.VertexList[i].ToPoint3d()).ToList()).Unit()));
            return true;
        }
    }

    public class Mesh : GeometryBase
    {
        internal readonly List<Point3f> VertexList = new List<Point3f>();
        internal readonly List<MeshFace> FaceList = new List<MeshFace>();

        /// <summary>
        /// Internal here; in Rhino, new Mesh() is public and meshes are built through the Vertices
        /// and Faces lists, which are read-only in this stub.
        /// </summary>
        internal Mesh()
        {
            FaceNormals = new MeshFaceNormalList(this);
        }

        public IReadOnlyList<Point3f> Vertices => VertexList.AsReadOnly();

        public IReadOnlyList<MeshFace> Faces => FaceList.AsReadOnly();

        public MeshFaceNormalList FaceNormals { get; }

        internal void AddVertex(double x, double y, double z) => VertexList.Add(new Point3f((float)x, (float)y, (float)z));

        // d == c for a triangle.
        internal void AddFace(int a, int b, int c, int d) => FaceList.Add(new MeshFace(a, b, c, d));

        // Drops faces with bad or repeated indices (a quad with one repeat becomes a triangle) and
        // vertices no face uses, renumbering the rest in order.
        public bool Compact()
        {
            var kept = new List<int[]>();
            foreach (var f in FaceList)
            {
                var corners = f.Corners.Where((v, i) => v != f.Corners[(i + 1) % f.Corners.Length]).ToArray();
                if (corners.Length >= 3 && corners.Distinct().Count() == corners.Length && corners.All(i => i >= 0 && i < VertexList.Count))
                {
                    kept.Add(corners);
                }
            }

            var used = kept.SelectMany(c => c).Distinct().OrderBy(i => i).ToList();
            var index = new Dictionary<int, int>();
            for (var i = 0; i < used.Count; i++)
            {
                index[used[i]] = i;
            }

            var vertices = used.Select(i => VertexList[i]).ToList();
            VertexList.Clear();
            VertexList.AddRange(vertices);
            FaceList.Clear();
            foreach (var c in kept)
            {
                AddFace(index[c[0]], index[c[1]], index[c[2]], index[c[c.Length - 1]]);
            }

            if (FaceNormals.Normals.Count > 0)
            {
                FaceNormals.ComputeFaceNormals();
            }

            return true;
        }

        // A new mesh of a Mesh (copy), a Brep or an Extrusion (a triangle or a convex quad per
        // face, larger faces ear-clipped); null for anything else.
        internal static Mesh CreateFrom(GeometryBase geometry)
        {
            if (geometry is Mesh mesh)
            {
                return (Mesh)mesh.Duplicate();
            }

            var brep = geometry is Extrusion extrusion ? extrusion.ToBrep() : geometry as Brep;
            if (brep == null)
            {
                return null;
            }

            var result = new Mesh();
            var index = new Dictionary<(double, double, double), int>();
            int Vertex(Point3d p)
            {
                if (!index.TryGetValue(p.Key, out var i))
                {
                    i = index[p.Key] = result.VertexList.Count;
                    result.AddVertex(p.X, p.Y, p.Z);
                }

                return i;
            }

            foreach (var face in brep.Faces)
            {
                var loop = face.Loop;
                var normal = Geo.Newell(loop);
                var convexQuad = loop.Count == 4 && Enumerable.Range(0, 4).All(i =>
                    (loop[(i + 1) % 4] - loop[i]).Cross(loop[(i + 2) % 4] - loop[(i + 1) % 4]).Dot(normal) > 0);
                if (convexQuad)
                {
                    result.AddFace(Vertex(loop[0]), Vertex(loop[1]), Vertex(loop[2]), Vertex(loop[3]));
                    continue;
                }

                foreach (var t in Geo.Triangulate(loop, normal))
                {
                    var c = Vertex(loop[t[2]]);
                    result.AddFace(Vertex(loop[t[0]]), Vertex(loop[t[1]]), c, c);
                }
            }

            return result;
        }

        internal override void ApplyTransform(Transform xform)
        {
            for (var i = 0; i < VertexList.Count; i++)
            {
                var p = xform.Apply(VertexList[i].ToPoint3d());
                VertexList[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            }

            // A mirror would turn the faces inside out: reverse their winding.
            if (xform.Reverses)
            {
                for (var i = 0; i < FaceList.Count; i++)
                {
                    var f = FaceList[i];
                    FaceList[i] = f.IsTriangle ? new MeshFace(f.A, f.C, f.B, f.B) : new MeshFace(f.A, f.D, f.C, f.B);
                }
            }

            if (FaceNormals.Normals.Count > 0)
            {
                FaceNormals.ComputeFaceNormals();
            }
        }

        internal override GeometryBase Duplicate()
        {
            var copy = new Mesh();
            copy.VertexList.AddRange(VertexList);
            copy.FaceList.AddRange(FaceList);
            copy.FaceNormals.Normals.AddRange(FaceNormals.Normals);
            return copy;
        }
    }
}
