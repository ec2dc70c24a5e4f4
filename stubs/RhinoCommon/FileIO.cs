// Stand-in for Rhino's host API (RhinoCommon, namespace Rhino.FileIO), written for this project.
// Plain own code: OBJ export of the document's object meshes (with an MTL of their colours) and
// OBJ import of faces as meshes and lines as polyline curves.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class FileReadOptions
    {
        public bool BatchMode { internal get; set; }

        public bool ImportMode { internal get; set; }

        public bool ScaleGeometry { internal get; set; }

        public bool UseScaleGeometry { internal get; set; }
    }

    public class FileObjReadOptions
    {
        public FileObjReadOptions(FileReadOptions readOptions)
        {
            ReadOptions = readOptions ?? new FileReadOptions();
        }

        internal FileReadOptions ReadOptions { get; }
    }

    public class FileWriteOptions
    {
        public bool IncludeBitmapTable { internal get; set; }

        public bool IncludeRenderMeshes { internal get; set; }

        public bool SuppressDialogBoxes { internal get; set; }

        public bool WriteSelectedObjectsOnly { internal get; set; }
    }

    /// <summary>
    /// Write reads only ExportMaterialDefinitions, MapZtoY, ExportNormals and the wrapped
    /// WriteSelectedObjectsOnly. The other settings are stored but ignored. So, unlike Rhino's
    /// exporter, it always writes meshes and never NURBS, writes no texture coordinates, does not
    /// sort groups and always takes material colours from the display colour.
    /// </summary>
    public class FileObjWriteOptions
    {
        public enum GeometryType
        {
            Nurbs,
            Mesh
        }

        public enum CurveType
        {
            ControlPolygon,
            Polyline
        }

        public FileObjWriteOptions(FileWriteOptions writeOptions)
        {
            WriteOptions = writeOptions ?? new FileWriteOptions();
        }

        internal FileWriteOptions WriteOptions { get; }

        public GeometryType ObjectType { internal get; set; } = GeometryType.Mesh;

        public CurveType TrimCurveType { internal get; set; } = CurveType.Polyline;

        public bool ExportMaterialDefinitions { internal get; set; }

        public bool UseDisplayColorForMaterial { internal get; set; }

        public bool MapZtoY { internal get; set; }

        public bool SortObjGroups { internal get; set; }

        public bool ExportTcs { internal get; set; }

        public bool ExportNormals { internal get; set; }

        public bool ExportOpenMeshes { internal get; set; }

        public bool UseRenderMeshes { internal get; set; }
    }

    public static class FileObj
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Writes the meshes of the (selected) meshable objects, one o/g group per object in the
        /// order added, and an .mtl beside it with one material per object colour when asked.
        /// Returns false, writing nothing, when there is no mesh to write.
        /// </summary>
        public static bool Write(string filename, RhinoDoc doc, FileObjWriteOptions options)
        {
            if (doc == null || string.IsNullOrEmpty(filename))
            {
                return false;
            }
            options = options ?? new FileObjWriteOptions(null);
            // Each object is meshed again from its geometry here. Meshes cached by CreateMeshes
            // and the UseRenderMeshes setting play no part, unlike Rhino's exporter, which can use
            // the render meshes.
            var items = doc.Objects.InOrder
                .Where(o => (!options.WriteOptions.WriteSelectedObjectsOnly || o.IsSelected) && o.IsMeshable(MeshType.Render))
                .Select(o => (obj: o, mesh: Mesh.CreateFrom(o.Geometry)))
                .Where(p => p.mesh != null)
                .ToList();
            if (items.Count == 0)
            {
                RhinoApp.WriteLine("No meshes to export.");
                return false;
            }

            var materials = new List<Color>();
            foreach (var item in items)
            {
                var color = item.obj.Attributes.DisplayColor;
                if (!materials.Any(c => c.ToArgb() == color.ToArgb()))
                {
                    materials.Add(color);
                }
            }

            var obj = new StringBuilder();
            obj.AppendLine($"# OBJ written by the Rhino stand-in: {items.Count} object(s)");
            string mtlPath = Path.ChangeExtension(filename, ".mtl");
            if (options.ExportMaterialDefinitions)
            {
                obj.AppendLine("mtllib " + Path.GetFileName(mtlPath));
            }
            int vertexBase = 1;
            foreach (var (rhinoObject, mesh) in items)
            {
                string name = GroupName(rhinoObject);
                obj.AppendLine("o " + name);
                obj.AppendLine("g " + name);
                if (options.ExportMaterialDefinitions)
                {
                    obj.AppendLine("usemtl " + MaterialName(rhinoObject.Attributes.DisplayColor));
                }
                var vertices = mesh.Vertices.ToList();
                var faces = mesh.Faces.ToList();
                foreach (var p in vertices)
                {
                    float x = p.X, y = options.MapZtoY ? p.Z : p.Y, z = options.MapZtoY ? -p.Y : p.Z;
                    obj.AppendLine("v " + x.ToString("R", Inv) + " " + y.ToString("R", Inv) + " " + z.ToString("R", Inv));
                }
                if (options.ExportNormals)
                {
                    var points = vertices.Select(p => new Vector3d(p.X, p.Y, p.Z)).ToList();
                    foreach (var n in VertexNormals(points, faces))
                    {
                        double x = n.X, y = options.MapZtoY ? n.Z : n.Y, z = options.MapZtoY ? -n.Y : n.Z;
                        obj.AppendLine(string.Format(Inv, "vn {0:0.######} {1:0.######} {2:0.######}", x, y, z));
                    }
                }
                foreach (var f in faces)
                {
                    var corners = f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };
                    obj.Append('f');
                    foreach (int c in corners)
                    {
                        int index = vertexBase + c;
                        obj.Append(options.ExportNormals ? $" {index}//{index}" : $" {index}");
                    }
                    obj.AppendLine();
                }
                vertexBase += vertices.Count;
            }
            File.WriteAllText(filename, obj.ToString(), new UTF8Encoding(false));

            if (options.ExportMaterialDefinitions)
            {
                var mtl = new StringBuilder("# MTL written by the Rhino stand-in\n");
                foreach (var color in materials)
                {
                    string kd = string.Format(Inv, "{0:0.####} {1:0.####} {2:0.####}", color.R / 255.0, color.G / 255.0, color.B / 255.0);
                    mtl.Append("\nnewmtl ").Append(MaterialName(color)).Append('\n')
                        .Append("Ka 0 0 0\n")
                        .Append("Kd ").Append(kd).Append('\n')
                        .Append("Ks 0 0 0\n")
                        .Append("d ").Append((color.A / 255.0).ToString("0.####", Inv)).Append('\n')
                        .Append("illum 1\n");
                }
                File.WriteAllText(mtlPath, mtl.ToString(), new UTF8Encoding(false));
            }
            return true;
        }

        private static string GroupName(RhinoObject o)
        {
            string name = string.IsNullOrWhiteSpace(o.Name) ? o.Id.ToString() : o.Name.Trim();
            return string.Join("_", name.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string MaterialName(Color c)
        {
            return $"Material_{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        /// <summary>Per vertex: the normalised sum of the (area-weighted) normals of its faces.</summary>
        private static List<Vector3d> VertexNormals(List<Vector3d> v, List<MeshFace> faces)
        {
            var sums = v.Select(_ => new double[3]).ToList();
            foreach (var f in faces)
            {
                // Cross product of the diagonals: twice the area for a quad, and for a triangle (D == C)
                // the cross product of two sides.
                var d1 = f.IsTriangle ? Minus(v[f.B], v[f.A]) : Minus(v[f.C], v[f.A]);
                var d2 = f.IsTriangle ? Minus(v[f.C], v[f.A]) : Minus(v[f.D], v[f.B]);
                double nx = d1[1] * d2[2] - d1[2] * d2[1];
                double ny = d1[2] * d2[0] - d1[0] * d2[2];
                double nz = d1[0] * d2[1] - d1[1] * d2[0];
                foreach (int c in f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D })
                {
                    sums[c][0] += nx;
                    sums[c][1] += ny;
                    sums[c][2] += nz;
                }
            }
            return sums.Select(s =>
            {
                double length = Math.Sqrt(s[0] * s[0] + s[1] * s[1] + s[2] * s[2]);
                return length > 0 ? new Vector3d(s[0] / length, s[1] / length, s[2] / length) : new Vector3d(0, 0, 1);
            }).ToList();
        }

        private static double[] Minus(Vector3d a, Vector3d b)
        {
            return new[] { a.X - b.X, a.Y - b.Y, a.Z - b.Z };
        }

        /// <summary>
        /// Imports the OBJ into the document: the faces of each o/g group become one mesh object named
        /// after the group, each l line a polyline curve. False when the file cannot be read.
        /// </summary>
        public static bool Read(string filename, RhinoDoc doc, FileObjReadOptions options)
        {
            // The options argument is never read, so settings such as geometry scaling have no
            // effect here. Rhino's OBJ importer applies them.
            if (doc == null || !File.Exists(filename))
            {
                return false;
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(filename);
            }
            catch (IOException)
            {
                return false;
            }

            var points = new List<Point3d>();
            string group = Path.GetFileNameWithoutExtension(filename);
            // The group's mesh object is added at its first face, so objects keep the file's order.
            Mesh mesh = null;
            Dictionary<int, int> local = null;
            int meshes = 0, curves = 0;

            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n];
                int hash = line.IndexOf('#');
                if (hash >= 0)
                {
                    line = line.Substring(0, hash);
                }
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                try
                {
                    // Only v, o, g, f and l records are used. The vt, vn, usemtl and mtllib lines
                    // match no case, so imported meshes carry no texture coordinates, normals or
                    // materials, all of which Rhino's importer reads.
                    switch (parts[0])
                    {
                        case "v":
                            points.Add(new Point3d(Number(parts[1]), Number(parts[2]), Number(parts[3])));
                            break;
                        case "o":
                        case "g":
                            mesh = null;
                            group = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : "default";
                            break;
                        case "f":
                            var globals = parts.Skip(1).Select(t => Index(t, points.Count)).ToList();
                            if (globals.Count < 3)
                            {
                                throw new FormatException();
                            }
                            if (mesh == null)
                            {
                                mesh = new Mesh();
                                local = new Dictionary<int, int>();
                                doc.Objects.Add(mesh, new ObjectAttributes { Name = group });
                                meshes++;
                            }
                            var corners = new List<int>();
                            foreach (int global in globals)
                            {
                                if (!local.TryGetValue(global, out int index))
                                {
                                    index = local.Count;
                                    local[global] = index;
                                    mesh.AddVertex(points[global].X, points[global].Y, points[global].Z);
                                }
                                corners.Add(index);
                            }
                            if (corners.Count == 4)
                            {
                                mesh.AddFace(corners[0], corners[1], corners[2], corners[3]);
                            }
                            else
                            {
                                for (int i = 1; i + 1 < corners.Count; i++)
                                {
                                    mesh.AddFace(corners[0], corners[i], corners[i + 1], corners[i + 1]);
                                }
                            }
                            break;
                        case "l":
                            var vertices = parts.Skip(1).Select(t => points[Index(t, points.Count)]).ToList();
                            if (vertices.Count >= 2)
                            {
                                doc.Objects.Add(new PolylineCurve(vertices), new ObjectAttributes { Name = group });
                                curves++;
                            }
                            break;
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentOutOfRangeException)
                {
                    RhinoApp.WriteLine("OBJ line {0} skipped: {1}", n + 1, lines[n].Trim());
                }
            }
            RhinoApp.WriteLine("Imported {0} mesh(es) and {1} curve(s) from {2}.", meshes, curves, Path.GetFileName(filename));
            return true;
        }

        private static double Number(string s)
        {
            return double.Parse(s, NumberStyles.Float, Inv);
        }

        /// <summary>0-based vertex index of an OBJ face/line token ("7", "7/1", "7//2", "-1").</summary>
        private static int Index(string token, int count)
        {
            int slash = token.IndexOf('/');
            int i = int.Parse(slash >= 0 ? token.Substring(0, slash) : token, NumberStyles.Integer, Inv);
            int index = i < 0 ? count + i : i - 1;
            if (index < 0 || index >= count)
            {
                throw new IndexOutOfRangeException();
            }
            return index;
        }
    }
}
