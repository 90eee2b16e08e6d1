// Stand-in for the AutoCAD host: plain geometry values.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Point3d TransformBy(Matrix3d m)
        {
            return new Point3d(
                m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3],
                m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3],
                m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);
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

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public Vector3d GetNormal()
        {
            double length = Length;
            return length == 0 ? this : new Vector3d(X / length, Y / length, Z / length);
        }

        /// <summary>The angle in radians, from 0 to pi.</summary>
        public double GetAngleTo(Vector3d other)
        {
            double cos = (X * other.X + Y * other.Y + Z * other.Z) / (Length * other.Length);
            return Math.Acos(Math.Max(-1, Math.Min(1, cos)));
        }
    }

    /// <summary>A 4x4 affine transformation, row-major.</summary>
    public struct Matrix3d
    {
        private readonly double[] values;

        private Matrix3d(double[] values)
        {
            this.values = values;
        }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        /// <summary>
        /// A default Matrix3d, with no values array, reads as the identity in this stub, unlike
        /// AutoCAD, where a default Matrix3d holds all zeros.
        /// </summary>
        public double this[int row, int column] => values == null ? (row == column ? 1 : 0) : values[row * 4 + column];
    }
}
