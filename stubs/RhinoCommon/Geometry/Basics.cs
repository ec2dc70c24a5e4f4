// Stand-in for the host's (Rhino's) geometry API, written for this project's tests and runs:
// points, vectors, lines, planes, polylines and 4x4 transforms. Plain code; every result is
// computed from the input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// The setters are private, so a point changes only through the constructor or Transform.
        /// RhinoCommon's Point3d lets callers set X, Y and Z directly.
        /// </summary>
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public static Vector3d operator -(Point3d a, Point3d b)
        {
            return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public void Transform(Transform xform)
        {
            this = xform.Apply(this);
        }

        internal Point3d Plus(Vector3d v) => new Point3d(X + v.X, Y + v.Y, Z + v.Z);

        // Exact identity of a point (-0 and +0 made equal), used to match shared corners.
        internal (double, double, double) Key => (X + 0.0, Y + 0.0, Z + 0.0);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
        }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// These coordinates are read-only. RhinoCommon's Vector3d has public setters for X, Y and
        /// Z.
        /// </summary>
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        // +1 same direction, -1 opposite, 0 otherwise, within one degree.
        public int IsParallelTo(Vector3d other)
        {
            var lengths = Length * other.Length;
            if (lengths <= 0)
            {
                return 0;
            }

            var cos = Dot(other) / lengths;
            var limit = Math.Cos(Math.PI / 180.0);
            return cos >= limit ? 1 : cos <= -limit ? -1 : 0;
        }

        // Angle in [0, pi]; 0 when either vector has no length.
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (a.Length <= 0 || b.Length <= 0)
            {
                return 0;
            }

            return Math.Atan2(a.Cross(b).Length, a.Dot(b));
        }

        internal double Dot(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;

        internal Vector3d Cross(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        internal Vector3d Times(double f) => new Vector3d(X * f, Y * f, Z * f);

        internal Vector3d Plus(Vector3d v) => new Vector3d(X + v.X, Y + v.Y, Z + v.Z);

        internal Vector3d Unit()
        {
            var length = Length;
            return length > 0 ? Times(1.0 / length) : this;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
        }
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to)
        {
            From = from;
            To = to;
        }

        /// <summary>
        /// From is internal and read-only here. In RhinoCommon both From and To are public and
        /// settable.
        /// </summary>
        internal Point3d From { get; }
        public Point3d To { get; }

        public override string ToString() => From + " " + To;
    }

    public class Polyline : IEnumerable<Point3d>
    {
        internal readonly List<Point3d> Points;

        public Polyline()
        {
            Points = new List<Point3d>();
        }

        public Polyline(IEnumerable<Point3d> collection)
        {
            Points = new List<Point3d>(collection);
        }

        public void Add(Point3d point) => Points.Add(point);

        public PolylineCurve ToPolylineCurve() => new PolylineCurve(Points);

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(Points);

        public IEnumerator<Point3d> GetEnumerator() => Points.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => string.Join(" ", Points);
    }

    public struct Plane
    {
        // Spanned by the two directions: X along the first, Z = X x second, Y = Z x X.
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            var x = xDirection.Unit();
            var z = x.Cross(yDirection).Unit();
            Origin = origin;
            XAxis = x;
            YAxis = z.Cross(x);
            ZAxis = z;
        }

        public Plane(Point3d origin, Vector3d normal)
        {
            var z = normal.Unit();
            var helper = Math.Abs(z.X) < 0.9 ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0);
            var x = helper.Plus(z.Times(-helper.Dot(z))).Unit();
            Origin = origin;
            XAxis = x;
            YAxis = z.Cross(x);
            ZAxis = z;
        }

        internal Plane(Point3d origin, Vector3d x, Vector3d y, Vector3d z)
        {
            Origin = origin;
            XAxis = x;
            YAxis = y;
            ZAxis = z;
        }

        public static Plane WorldXY => new Plane(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));

        /// <summary>
        /// Origin, XAxis and YAxis are internal and read-only here. RhinoCommon exposes them
        /// publicly with setters.
        /// </summary>
        internal Point3d Origin { get; }
        internal Vector3d XAxis { get; }
        internal Vector3d YAxis { get; }
        public Vector3d ZAxis { get; }
        public Vector3d Normal => ZAxis;
    }

    public enum TransformRigidType
    {
        RigidReversing = -1,
        NotRigid = 0,
        Rigid = 1
    }

    // 4x4 matrix, row-major; applied to column vectors, so (a * b)(p) = a(b(p)).
    public struct Transform
    {
        private readonly double[] m;

        private Transform(double[] values)
        {
            m = values;
        }

        internal bool IsSet => m != null;

        internal double this[int row, int column] => m == null ? 0 : m[row * 4 + column];

        /// <summary>
        /// Only five entries are exposed, all read-only. RhinoCommon's Transform offers all
        /// sixteen, M00 to M33, and lets callers set each of them.
        /// </summary>
        public double M00 => this[0, 0];
        public double M10 => this[1, 0];
        public double M20 => this[2, 0];
        public double M21 => this[2, 1];
        public double M22 => this[2, 2];

        public static Transform Identity => Affine(Diag(1, 1, 1), new Vector3d(0, 0, 0));

        public static Transform Translation(Vector3d motion) => Affine(Diag(1, 1, 1), motion);

        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            var f = scaleFactor;
            return Affine(Diag(f, f, f), (anchor - Point3d.Origin).Times(1 - f));
        }

        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var diagonal = Affine(Diag(xScaleFactor, yScaleFactor, zScaleFactor), new Vector3d(0, 0, 0));
            return Frame(plane) * diagonal * FrameInverse(plane);
        }

        // Right-handed rotation about the axis through the centre.
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var k = rotationAxis.Unit();
            if (k.Length == 0)
            {
                return Identity;
            }

            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            double x = k.X, y = k.Y, z = k.Z;
            var r = new double[,]
            {
                { t * x * x + c, t * x * y - s * z, t * x * z + s * y },
                { t * x * y + s * z, t * y * y + c, t * y * z - s * x },
                { t * x * z - s * y, t * y * z + s * x, t * z * z + c }
            };
            var centre = rotationCenter - Point3d.Origin;
            return Affine(r, centre.Plus(Mul(r, centre).Times(-1)));
        }

        // Reflection in the plane: p - 2((p - O).n)n.
        public static Transform Mirror(Plane mirrorPlane)
        {
            var n = mirrorPlane.ZAxis.Unit();
            var l = new double[3, 3];
            var nv = new[] { n.X, n.Y, n.Z };
            for (var i = 0; i < 3; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    l[i, j] = (i == j ? 1 : 0) - 2 * nv[i] * nv[j];
                }
            }

            return Affine(l, n.Times(2 * (mirrorPlane.Origin - Point3d.Origin).Dot(n)));
        }

        // Maps plane0 coordinates to the same coordinates in plane1.
        public static Transform PlaneToPlane(Plane plane0, Plane plane1) => Frame(plane1) * FrameInverse(plane0);

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new double[16];
            for (var i = 0; i < 4; i++)
            {
                for (var j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (var k = 0; k < 4; k++)
                    {
                        sum += a[i, k] * b[k, j];
                    }

                    r[i * 4 + j] = sum;
                }
            }

            return new Transform(r);
        }

        public bool IsAffine => m != null && m[12] == 0 && m[13] == 0 && m[14] == 0 && m[15] == 1;

        public TransformRigidType IsRigid(double tolerance)
        {
            if (!IsAffine)
            {
                return TransformRigidType.NotRigid;
            }

            var l = Linear();
            for (var i = 0; i < 3; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    var dot = l[0, i] * l[0, j] + l[1, i] * l[1, j] + l[2, i] * l[2, j];
                    if (Math.Abs(dot - (i == j ? 1 : 0)) > tolerance)
                    {
                        return TransformRigidType.NotRigid;
                    }
                }
            }

            return Det(l) > 0 ? TransformRigidType.Rigid : TransformRigidType.RigidReversing;
        }

        // Linear part L = rotation * ortho * diag(diagonal) * ortho^T (polar decomposition, then
        // the eigenvectors of the symmetric factor). A mirror leaves the rotation reversing.
        public bool DecomposeAffine(out Vector3d translation, out Transform rotation, out Transform ortho, out Vector3d diagonal)
        {
            translation = new Vector3d(this[0, 3], this[1, 3], this[2, 3]);
            rotation = Identity;
            ortho = Identity;
            diagonal = new Vector3d(0, 0, 0);
            var l = Linear();
            if (!IsAffine || Math.Abs(Det(l)) < 1e-15)
            {
                return false;
            }

            var r = (double[,])l.Clone();
            for (var iteration = 0; iteration < 100; iteration++)
            {
                var inverse = Inverse(r);
                double change = 0;
                for (var i = 0; i < 3; i++)
                {
                    for (var j = 0; j < 3; j++)
                    {
                        var next = 0.5 * (r[i, j] + inverse[j, i]);
                        change = Math.Max(change, Math.Abs(next - r[i, j]));
                        r[i, j] = next;
                    }
                }

                if (change < 1e-15)
                {
                    break;
                }
            }

            var s = new double[3, 3];
            for (var i = 0; i < 3; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    s[i, j] = r[0, i] * l[0, j] + r[1, i] * l[1, j] + r[2, i] * l[2, j];
                }
            }

            var v = Diag(1, 1, 1);
            Jacobi(s, v);
            rotation = Affine(r, new Vector3d(0, 0, 0));
            ortho = Affine(v, new Vector3d(0, 0, 0));
            diagonal = new Vector3d(s[0, 0], s[1, 1], s[2, 2]);
            return true;
        }

        // Angles of Rz(a) * Ry(b) * Rz(c) for the linear part; a rotation about Z by t gives
        // (t, 0, 0). Returns false when the linear part is not a proper rotation.
        public bool GetEulerZYZ(out double alpha, out double beta, out double gamma)
        {
            var r = Linear();
            beta = Math.Acos(Math.Max(-1, Math.Min(1, r[2, 2])));
            if (Math.Sqrt(r[0, 2] * r[0, 2] + r[1, 2] * r[1, 2]) > 1e-12)
            {
                alpha = Math.Atan2(r[1, 2], r[0, 2]);
                gamma = Math.Atan2(r[2, 1], -r[2, 0]);
            }
            else
            {
                alpha = r[2, 2] > 0 ? Math.Atan2(r[1, 0], r[0, 0]) : Math.Atan2(-r[0, 1], r[1, 1]);
                gamma = 0;
            }

            return IsRigid(1e-6) == TransformRigidType.Rigid;
        }

        internal Point3d Apply(Point3d p)
        {
            var x = this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3];
            var y = this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3];
            var z = this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3];
            var w = this[3, 0] * p.X + this[3, 1] * p.Y + this[3, 2] * p.Z + this[3, 3];
            return w != 0 && w != 1 ? new Point3d(x / w, y / w, z / w) : new Point3d(x, y, z);
        }

        // True when the linear part flips orientation (a mirror), so loops must be reversed.
        internal bool Reverses => Det(Linear()) < 0;

        private double[,] Linear()
        {
            var l = new double[3, 3];
            for (var i = 0; i < 3; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    l[i, j] = this[i, j];
                }
            }

            return l;
        }

        private static double[,] Diag(double x, double y, double z) => new double[,] { { x, 0, 0 }, { 0, y, 0 }, { 0, 0, z } };

        private static Transform Affine(double[,] l, Vector3d t)
        {
            return new Transform(new[]
            {
                l[0, 0], l[0, 1], l[0, 2], t.X,
                l[1, 0], l[1, 1], l[1, 2], t.Y,
                l[2, 0], l[2, 1], l[2, 2], t.Z,
                0, 0, 0, 1
            });
        }

        private static Transform Frame(Plane p)
        {
            var l = new double[,]
            {
                { p.XAxis.X, p.YAxis.X, p.ZAxis.X },
                { p.XAxis.Y, p.YAxis.Y, p.ZAxis.Y },
                { p.XAxis.Z, p.YAxis.Z, p.ZAxis.Z }
            };
            return Affine(l, p.Origin - Point3d.Origin);
        }

        private static Transform FrameInverse(Plane p)
        {
            var l = new double[,]
            {
                { p.XAxis.X, p.XAxis.Y, p.XAxis.Z },
                { p.YAxis.X, p.YAxis.Y, p.YAxis.Z },
                { p.ZAxis.X, p.ZAxis.Y, p.ZAxis.Z }
            };
            return Affine(l, Mul(l, p.Origin - Point3d.Origin).Times(-1));
        }

        private static Vector3d Mul(double[,] l, Vector3d v)
        {
            return new Vector3d(
                l[0, 0] * v.X + l[0, 1] * v.Y + l[0, 2] * v.Z,
                l[1, 0] * v.X + l[1, 1] * v.Y + l[1, 2] * v.Z,
                l[2, 0] * v.X + l[2, 1] * v.Y + l[2, 2] * v.Z);
        }

        private static double Det(double[,] a)
        {
            return a[0, 0] * (a[1, 1] * a[2, 2] - a[1, 2] * a[2, 1])
                 - a[0, 1] * (a[1, 0] * a[2, 2] - a[1, 2] * a[2, 0])
                 + a[0, 2] * (a[1, 0] * a[2, 1] - a[1, 1] * a[2, 0]);
        }

        private static double[,] Inverse(double[,] a)
        {
            var d = Det(a);
            var r = new double[3, 3];
            for (var i = 0; i < 3; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    // cofactor of a[j, i] over the determinant
                    int r0 = (j + 1) % 3, r1 = (j + 2) % 3, c0 = (i + 1) % 3, c1 = (i + 2) % 3;
                    r[i, j] = (a[r0, c0] * a[r1, c1] - a[r0, c1] * a[r1, c0]) / d;
                }
            }

            return r;
        }

        // Diagonalises the symmetric s in place (cyclic Jacobi); v collects the eigenvectors.
        private static void Jacobi(double[,] s, double[,] v)
        {
            for (var sweep = 0; sweep < 50; sweep++)
            {
                var off = s[0, 1] * s[0, 1] + s[0, 2] * s[0, 2] + s[1, 2] * s[1, 2];
                if (off < 1e-30)
                {
                    return;
                }

                foreach (var (p, q) in new[] { (0, 1), (0, 2), (1, 2) })
                {
                    if (s[p, q] == 0)
                    {
                        continue;
                    }

                    var theta = (s[q, q] - s[p, p]) / (2 * s[p, q]);
                    var t = (theta >= 0 ? 1 : -1) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    var c = 1 / Math.Sqrt(t * t + 1);
                    var sn = t * c;
                    for (var k = 0; k < 3; k++)
                    {
                        double kp = s[k, p], kq = s[k, q];
                        s[k, p] = c * kp - sn * kq;
                        s[k, q] = sn * kp + c * kq;
                    }

                    for (var k = 0; k < 3; k++)
                    {
                        double pk = s[p, k], qk = s[q, k];
                        s[p, k] = c * pk - sn * qk;
                        s[q, k] = sn * pk + c * qk;
                    }

                    for (var k = 0; k < 3; k++)
                    {
                        double kp = v[k, p], kq = v[k, q];
                        v[k, p] = c * kp - sn * kq;
                        v[k, q] = sn * kp + c * kq;
                    }
                }
            }
        }
    }
}
