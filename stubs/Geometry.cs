// Stand-in for the VectorDraw geometry library: the points, vectors, matrices and boxes that vdRay calls.
// The math is real (4x4 matrices acting on column vectors); only the members vdRay uses are here.
using System;
using System.Collections.Generic;

namespace VectorDraw.Geometry
{
    /// <summary>
    /// A point in 3D space.
    /// </summary>
    public class gPoint
    {
        public double x;
        public double y;
        public double z;

        public gPoint() { }

        public gPoint(double x, double y) : this(x, y, 0.0) { }

        public gPoint(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public gPoint(gPoint p) : this(p.x, p.y, p.z) { }

        public static gPoint operator +(gPoint a, gPoint b)
        {
            return new gPoint(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static gPoint operator *(gPoint a, double factor)
        {
            return new gPoint(a.x * factor, a.y * factor, a.z * factor);
        }

        /// <summary>
        /// True when every coordinate differs from the other point's by no more than equality.
        /// </summary>
        public bool AreEqual(gPoint other, double equality)
        {
            return Math.Abs(this.x - other.x) <= equality && Math.Abs(this.y - other.y) <= equality && Math.Abs(this.z - other.z) <= equality;
        }
    }

    /// <summary>
    /// A direction in 3D space.
    /// </summary>
    public class Vector : gPoint
    {
        public Vector() { }

        public Vector(double x, double y, double z) : base(x, y, z) { }

        public Vector(Vector v) : base(v) { }

        public Vector(gPoint p) : base(p) { }

        /// <summary>
        /// The vector from one point to another.
        /// </summary>
        public Vector(gPoint from, gPoint to) : base(to.x - from.x, to.y - from.y, to.z - from.z) { }

        public void Normalize()
        {
            double length = Math.Sqrt(this.Dot(this));
            if (length == 0.0)
                return;
            this.x /= length;
            this.y /= length;
            this.z /= length;
        }

        public double Dot(Vector v)
        {
            return this.x * v.x + this.y * v.y + this.z * v.z;
        }

        internal Vector Cross(Vector v)
        {
            return new Vector(this.y * v.z - this.z * v.y, this.z * v.x - this.x * v.z, this.x * v.y - this.y * v.x);
        }
    }

    /// <summary>
    /// A list of points.
    /// </summary>
    public class gPoints : List<gPoint>
    {
        public gPoints() { }

        public gPoints(gPoint[] points) : base(points) { }
    }

    /// <summary>
    /// A 4x4 matrix acting on column vectors. Each of the ...Matrix methods appends a transformation after the current one.
    /// </summary>
    public class Matrix
    {
        private double[,] a = new double[4, 4] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };

        public double A00 { get { return this.a[0, 0]; } }
        public double A01 { get { return this.a[0, 1]; } }
        public double A02 { get { return this.a[0, 2]; } }
        public double A10 { get { return this.a[1, 0]; } }
        public double A11 { get { return this.a[1, 1]; } }
        public double A12 { get { return this.a[1, 2]; } }
        public double A20 { get { return this.a[2, 0]; } }
        public double A21 { get { return this.a[2, 1]; } }
        public double A22 { get { return this.a[2, 2]; } }
        public double A30 { get { return this.a[3, 0]; } }
        public double A31 { get { return this.a[3, 1]; } }
        public double A32 { get { return this.a[3, 2]; } }

        internal double this[int row, int column]
        {
            get { return this.a[row, column]; }
        }

        public gPoint Transform(gPoint p)
        {
            return new gPoint(
                this.a[0, 0] * p.x + this.a[0, 1] * p.y + this.a[0, 2] * p.z + this.a[0, 3],
                this.a[1, 0] * p.x + this.a[1, 1] * p.y + this.a[1, 2] * p.z + this.a[1, 3],
                this.a[2, 0] * p.x + this.a[2, 1] * p.y + this.a[2, 2] * p.z + this.a[2, 3]);
        }

        /// <summary>
        /// Rotates and scales the vector in place; the translation is left out.
        /// </summary>
        public void TransformVector(Vector v)
        {
            double x = this.a[0, 0] * v.x + this.a[0, 1] * v.y + this.a[0, 2] * v.z;
            double y = this.a[1, 0] * v.x + this.a[1, 1] * v.y + this.a[1, 2] * v.z;
            double z = this.a[2, 0] * v.x + this.a[2, 1] * v.y + this.a[2, 2] * v.z;
            v.x = x;
            v.y = y;
            v.z = z;
        }

        /// <summary>
        /// Sets this matrix to other * this.
        /// </summary>
        internal void Append(Matrix other)
        {
            double[,] product = new double[4, 4];
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    for (int k = 0; k < 4; k++)
                        product[row, column] += other.a[row, k] * this.a[k, column];
            this.a = product;
        }

        private static Matrix FromRows(double[,] values)
        {
            Matrix m = new Matrix();
            m.a = values;
            return m;
        }

        public Matrix GetInvertion()
        {
            // Gauss-Jordan elimination with partial pivoting.
            double[,] work = (double[,])this.a.Clone();
            Matrix result = new Matrix();
            double[,] inverse = result.a;
            for (int column = 0; column < 4; column++)
            {
                int pivot = column;
                for (int row = column + 1; row < 4; row++)
                    if (Math.Abs(work[row, column]) > Math.Abs(work[pivot, column]))
                        pivot = row;
                for (int k = 0; k < 4; k++)
                {
                    double t = work[column, k]; work[column, k] = work[pivot, k]; work[pivot, k] = t;
                    t = inverse[column, k]; inverse[column, k] = inverse[pivot, k]; inverse[pivot, k] = t;
                }
                double divisor = work[column, column];
                for (int k = 0; k < 4; k++)
                {
                    work[column, k] /= divisor;
                    inverse[column, k] /= divisor;
                }
                for (int row = 0; row < 4; row++)
                {
                    if (row == column)
                        continue;
                    double factor = work[row, column];
                    for (int k = 0; k < 4; k++)
                    {
                        work[row, k] -= factor * work[column, k];
                        inverse[row, k] -= factor * inverse[column, k];
                    }
                }
            }
            return result;
        }

        public void TranslateMatrix(gPoint offset)
        {
            this.Append(FromRows(new double[4, 4] { { 1, 0, 0, offset.x }, { 0, 1, 0, offset.y }, { 0, 0, 1, offset.z }, { 0, 0, 0, 1 } }));
        }

        public void RotateXMatrix(double radians)
        {
            double c = Math.Cos(radians), s = Math.Sin(radians);
            this.Append(FromRows(new double[4, 4] { { 1, 0, 0, 0 }, { 0, c, -s, 0 }, { 0, s, c, 0 }, { 0, 0, 0, 1 } }));
        }

        public void RotateYMatrix(double radians)
        {
            double c = Math.Cos(radians), s = Math.Sin(radians);
            this.Append(FromRows(new double[4, 4] { { c, 0, s, 0 }, { 0, 1, 0, 0 }, { -s, 0, c, 0 }, { 0, 0, 0, 1 } }));
        }

        internal void RotateZMatrix(double radians)
        {
            double c = Math.Cos(radians), s = Math.Sin(radians);
            this.Append(FromRows(new double[4, 4] { { c, -s, 0, 0 }, { s, c, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } }));
        }

        /// <summary>
        /// The x axis that a view along viewDirection has before any twist (the arbitrary axis rule).
        /// </summary>
        private static Vector UntwistedXAxis(Vector viewDirection)
        {
            Vector axis = (Math.Abs(viewDirection.x) < 1.0 / 64.0 && Math.Abs(viewDirection.y) < 1.0 / 64.0) ? new Vector(0, 1, 0).Cross(viewDirection) : new Vector(0, 0, 1).Cross(viewDirection);
            axis.Normalize();
            return axis;
        }

        /// <summary>
        /// Sets this matrix to the world to view rotation that turns viewDirection into +Z, then twists the view about Z.
        /// </summary>
        public void SetToViewDirection(Vector viewDirection, double twist)
        {
            Vector z = new Vector(viewDirection);
            z.Normalize();
            Vector x = UntwistedXAxis(z);
            Vector y = z.Cross(x);
            this.a = new double[4, 4] { { x.x, x.y, x.z, 0 }, { y.x, y.y, y.z, 0 }, { z.x, z.y, z.z, 0 }, { 0, 0, 0, 1 } };
            this.RotateZMatrix(twist);
        }

        /// <summary>
        /// Reads back the view's up direction (world), the view-space z of the world origin and the twist about the view's Z.
        /// </summary>
        public void GetWorldToViewProperties(out Vector up, out double eyeNear, out double eyeFar, out double twist)
        {
            up = new Vector(this.a[1, 0], this.a[1, 1], this.a[1, 2]);
            Vector z = new Vector(this.a[2, 0], this.a[2, 1], this.a[2, 2]);
            Vector x = new Vector(this.a[0, 0], this.a[0, 1], this.a[0, 2]);
            Vector baseX = UntwistedXAxis(z);
            Vector baseY = z.Cross(baseX);
            baseY.Normalize();
            twist = Math.Atan2(x.Dot(baseY), x.Dot(baseX));
            eyeNear = this.a[2, 3];
            eyeFar = this.a[2, 3];
        }
    }

    /// <summary>
    /// An axis aligned box.
    /// </summary>
    public class Box
    {
        public gPoint Min;
        public gPoint Max;

        public Box(Box other) : this(other.Min, other.Max) { }

        public Box(gPoint min, gPoint max)
        {
            this.Min = new gPoint(min);
            this.Max = new gPoint(max);
        }

        public double ZMax
        {
            get { return this.Max.z; }
        }

        /// <summary>
        /// The box of the points; null when there are none.
        /// </summary>
        internal static Box FromPoints(IEnumerable<gPoint> points)
        {
            Box box = null;
            foreach (gPoint p in points)
            {
                if (box == null)
                    box = new Box(p, p);
                else
                {
                    box.Min = new gPoint(Math.Min(box.Min.x, p.x), Math.Min(box.Min.y, p.y), Math.Min(box.Min.z, p.z));
                    box.Max = new gPoint(Math.Max(box.Max.x, p.x), Math.Max(box.Max.y, p.y), Math.Max(box.Max.z, p.z));
                }
            }
            return box;
        }

        /// <summary>
        /// Becomes the box of the eight transformed corners.
        /// </summary>
        public void TransformBy(Matrix m)
        {
            gPoint[] corners = new gPoint[8];
            for (int corner = 0; corner < 8; corner++)
                corners[corner] = m.Transform(new gPoint((corner & 1) == 0 ? this.Min.x : this.Max.x, (corner & 2) == 0 ? this.Min.y : this.Max.y, (corner & 4) == 0 ? this.Min.z : this.Max.z));
            Box result = FromPoints(corners);
            this.Min = result.Min;
            this.Max = result.Max;
        }
    }

    public static class Globals
    {
        public static double DegreesToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        public static double RadiansToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }
    }
}

namespace VectorDraw.Generics
{
    /// <summary>
    /// A typed list.
    /// </summary>
    public class vdArray<T> : List<T>
    {
        public void AddItem(T item)
        {
            this.Add(item);
        }

        public void RemoveAll()
        {
            this.Clear();
        }

        public void InsertAt(int index, T item)
        {
            this.Insert(index, item);
        }
    }
}
