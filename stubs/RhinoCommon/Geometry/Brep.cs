// Stand-in for the host's (Rhino's) geometry API, written for this project's tests and runs:
// extrusions of closed planar polylines, and breps as lists of planar polygon faces whose
// right-hand normals point outward.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Imitates RhinoCommon's extrusion and brep classes with plain polygons: an Extrusion keeps a
    /// cleaned closed profile and a path vector, and ToBrep turns it into a Brep whose faces are
    /// corner loops wound so that their right-hand normals point outward. Brep works out its
    /// vertices and edges on each read by removing repeated corner keys. MergeCoplanarFaces groups
    /// faces that meet along opposite-running shared sides using a union-find, then replaces each
    /// group with its chained outline. Transforms rewrite the stored points in place, except that
    /// an instance reference only composes its matrix.
    /// </summary>
    public class Extrusion : GeometryBase
    {
        private readonly List<Point3d> profile;
        private Vector3d path;
        private readonly bool capped;

        private Extrusion(List<Point3d> profile, Vector3d path, bool capped)
        {
            this.profile = profile;
            this.path = path;
            this.capped = capped;
        }

        // Along the curve's TryGetPlane normal; a negative height goes the other way.
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.IsClosed || height == 0 || !planarCurve.TryGetPlane(out var plane))
            {
                return null;
            }

            return new Extrusion(planarCurve.Loop(), plane.ZAxis.Times(height), cap);
        }

        // Faces: bottom, top (when capped), then one side quad per profile edge.
        public Brep ToBrep()
        {
            var bottom = new List<Point3d>(profile);
            if (Geo.Newell(bottom).Dot(path) < 0)
            {
                bottom.Reverse();
            }

            var top = bottom.Select(p => p.Plus(path)).ToList();
            var faces = new List<List<Point3d>>();
            if (capped)
            {
                faces.Add(Enumerable.Reverse(bottom).ToList());
                faces.Add(top);
            }

            for (var i = 0; i < bottom.Count; i++)
            {
                var j = (i + 1) % bottom.Count;
                faces.Add(new List<Point3d> { bottom[i], bottom[j], top[j], top[i] });
            }

            return new Brep(faces);
        }

        internal override void ApplyTransform(Transform xform)
        {
            var end = xform.Apply(profile[0].Plus(path));
            for (var i = 0; i < profile.Count; i++)
            {
                profile[i] = xform.Apply(profile[i]);
            }

            path = end - profile[0];
        }

        internal override GeometryBase Duplicate() => new Extrusion(new List<Point3d>(profile), path, capped);
    }

    public class Brep : GeometryBase
    {
        private List<BrepFace> faces;

        internal Brep(IEnumerable<List<Point3d>> loops)
        {
            faces = loops.Select(l => new BrepFace(l)).ToList();
        }

        // Each distinct corner once, in face order.
        public IReadOnlyList<BrepVertex> Vertices
        {
            get
            {
                var seen = new HashSet<(double, double, double)>();
                return faces.SelectMany(f => f.Loop).Where(p => seen.Add(p.Key)).Select(p => new BrepVertex(p)).ToList();
            }
        }

        public IReadOnlyList<BrepFace> Faces => faces.AsReadOnly();

        // Each undirected edge once, in face order.
        public IReadOnlyList<BrepEdge> Edges
        {
            get
            {
                var seen = new HashSet<((double, double, double), (double, double, double))>();
                var edges = new List<BrepEdge>();
                foreach (var (a, b) in faces.SelectMany(f => f.Sides()))
                {
                    if (seen.Add(Comparer<(double, double, double)>.Default.Compare(a.Key, b.Key) <= 0 ? (a.Key, b.Key) : (b.Key, a.Key)))
                    {
                        edges.Add(new BrepEdge(a, b));
                    }
                }

                return edges;
            }
        }

        // A Brep as is, an Extrusion as its brep, otherwise null.
        public static Brep TryConvertBrep(GeometryBase geometry)
        {
            // Only a Brep or an Extrusion gives a result here, whereas RhinoCommon also converts
            // other geometry, such as surfaces, to breps.
            return geometry as Brep ?? (geometry as Extrusion)?.ToBrep();
        }

        // One face per mesh face, in the mesh's winding.
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
        {
            // trimmedTriangles is never read: every valid triangle or quad becomes one planar
            // polygon face, whereas RhinoCommon uses it to choose whether triangles become trimmed
            // planes.
            if (mesh == null)
            {
                return null;
            }

            var loops = new List<List<Point3d>>();
            foreach (var f in mesh.FaceList)
            {
                var corners = f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };
                if (corners.Any(i => i < 0 || i >= mesh.VertexList.Count))
                {
                    continue;
                }

                var loop = Geo.Clean(corners.Select(i => mesh.VertexList[i].ToPoint3d()));
                if (loop.Count >= 3 && Geo.Newell(loop).Length > 0)
                {
                    loops.Add(loop);
                }
            }

            return loops.Count == 0 ? null : new Brep(loops);
        }

        // Joins faces that share an edge (run in opposite directions) and lie in one plane within
        // the tolerance; the joined face's loop is the chained outline with collinear corners
        // removed. A group whose outline is not a single loop (a hole) stays as it was.
        public bool MergeCoplanarFaces(double tolerance)
        {
            var count = faces.Count;
            var normals = faces.Select(f => Geo.Newell(f.Loop).Unit()).ToList();
            var parent = Enumerable.Range(0, count).ToArray();
            int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
            bool Coplanar(int f, int g) => normals[f].IsParallelTo(normals[g]) == 1
                && faces[g].Loop.All(p => Math.Abs((p - faces[f].Loop[0]).Dot(normals[f])) <= tolerance)
                && faces[f].Loop.All(p => Math.Abs((p - faces[g].Loop[0]).Dot(normals[g])) <= tolerance);

            var owner = new Dictionary<((double, double, double), (double, double, double)), int>();
            for (var f = 0; f < count; f++)
            {
                foreach (var (a, b) in faces[f].Sides())
                {
                    if (owner.TryGetValue((b.Key, a.Key), out var g) && Find(g) != Find(f) && Coplanar(f, g))
                    {
                        parent[Find(f)] = Find(g);
                    }

                    owner[(a.Key, b.Key)] = f;
                }
            }

            var merged = new Dictionary<int, List<Point3d>>();
            foreach (var group in Enumerable.Range(0, count).GroupBy(Find).Where(g => g.Count() > 1))
            {
                var loop = Outline(group.SelectMany(f => faces[f].Sides()).ToList(), tolerance);
                if (loop != null)
                {
                    merged[group.Key] = loop;
                }
            }

            if (merged.Count == 0)
            {
                return false;
            }

            var result = new List<BrepFace>();
            for (var f = 0; f < count; f++)
            {
                var root = Find(f);
                if (!merged.ContainsKey(root))
                {
                    result.Add(faces[f]);
                }
                else if (merged[root] != null)
                {
                    result.Add(new BrepFace(merged[root]));
                    merged[root] = null;
                }
            }

            faces = result;
            return true;
        }

        // The edges that no other edge runs back along, chained into one loop; null otherwise.
        private static List<Point3d> Outline(List<(Point3d a, Point3d b)> sides, double tolerance)
        {
            var all = new HashSet<((double, double, double), (double, double, double))>(sides.Select(s => (s.a.Key, s.b.Key)));
            var boundary = sides.Where(s => !all.Contains((s.b.Key, s.a.Key))).ToList();
            var next = new Dictionary<(double, double, double), (Point3d a, Point3d b)>();
            foreach (var s in boundary)
            {
                if (next.ContainsKey(s.a.Key))
                {
                    return null;
                }

                next[s.a.Key] = s;
            }

            var loop = new List<Point3d>();
            var current = boundary.FirstOrDefault();
            var closed = false;
            while (!closed && boundary.Count > 0 && loop.Count < boundary.Count)
            {
                loop.Add(current.a);
                if (!next.TryGetValue(current.b.Key, out current))
                {
                    break;
                }

                closed = current.a.Key.Equals(loop[0].Key);
            }

            if (!closed || loop.Count != boundary.Count || loop.Count < 3)
            {
                return null;
            }

            for (var i = 0; i < loop.Count && loop.Count > 3;)
            {
                var before = loop[(i + loop.Count - 1) % loop.Count];
                var after = loop[(i + 1) % loop.Count];
                var chord = after - before;
                var offLine = chord.Length > 0 ? (loop[i] - before).Cross(chord).Length / chord.Length : 0;
                if (offLine <= tolerance && (loop[i] - before).Dot(after - loop[i]) > 0)
                {
                    loop.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }

            return loop;
        }

        internal override void ApplyTransform(Transform xform)
        {
            foreach (var face in faces)
            {
                for (var i = 0; i < face.Loop.Count; i++)
                {
                    face.Loop[i] = xform.Apply(face.Loop[i]);
                }

                // A mirror would turn the normals inward: reverse the loops to keep them outward.
                if (xform.Reverses)
                {
                    face.Loop.Reverse();
                }
            }
        }

        internal override GeometryBase Duplicate() => new Brep(faces.Select(f => new List<Point3d>(f.Loop)));
    }

    public class BrepVertex
    {
        internal BrepVertex(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; }
    }

    public class BrepFace
    {
        // Outer loop corners, first not repeated, counterclockwise about the outward normal.
        internal readonly List<Point3d> Loop;

        internal BrepFace(List<Point3d> loop)
        {
            Loop = loop;
        }

        // The face is planar: the same unit normal everywhere.
        public Vector3d NormalAt(double u, double v) => Geo.Newell(Loop).Unit();

        public BrepLoop OuterLoop => new BrepLoop(Loop);

        internal IEnumerable<(Point3d a, Point3d b)> Sides()
        {
            return Loop.Select((p, i) => (p, Loop[(i + 1) % Loop.Count]));
        }
    }

    public class BrepLoop
    {
        private readonly List<Point3d> corners;

        internal BrepLoop(List<Point3d> corners)
        {
            this.corners = corners;
        }

        // Closed: the first corner is repeated at the end.
        public Curve To3dCurve() => new PolylineCurve(corners.Concat(corners.Take(1)));
    }

    public class BrepEdge
    {
        private readonly Point3d from;
        private readonly Point3d to;

        internal BrepEdge(Point3d from, Point3d to)
        {
            this.from = from;
            this.to = to;
        }

        public Curve EdgeCurve => new PolylineCurve(new[] { from, to });
    }

    // A block reference placed inside another block definition.
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceParentIdefId, Transform transform)
        {
            ParentIdefId = instanceParentIdefId;
            Xform = transform;
        }

        internal Guid ParentIdefId { get; }
        internal Transform Xform { get; private set; }

        internal override void ApplyTransform(Transform xform)
        {
            Xform = xform * Xform;
        }

        internal override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform);
    }
}
