/*
 * A three-component vector stored as doubles, with component-wise arithmetic, dot and cross
 * products, length and normalisation, equality within a fixed tolerance, and a fixed text form.
 */
using System;
using System.Globalization;
using UnityEngine;

// PyValues.cs：OmniBlock Python Vec3 数值向量。
namespace Innovation.OmniBlock
{
    /// <summary>
    /// Vec3 数值向量（值类型）。组件以 double 存储，避免 Int/Float 混用时精度损失。
    /// </summary>
    public struct PyVec3 : IEquatable<PyVec3>
    {
        public double X;
        public double Y;
        public double Z;

        public PyVec3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>
        /// A vector whose length is at most 1e-12 normalises to the zero vector instead of being
        /// divided by a near-zero length.
        /// </summary>
        public PyVec3 Normalized { get { double l = Length; return l <= 1e-12 ? new PyVec3(0, 0, 0) : new PyVec3(X / l, Y / l, Z / l); } }

        public static PyVec3 operator +(PyVec3 a, PyVec3 b) => new PyVec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static PyVec3 operator -(PyVec3 a, PyVec3 b) => new PyVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static PyVec3 operator -(PyVec3 a) => new PyVec3(-a.X, -a.Y, -a.Z);
        public static PyVec3 operator *(PyVec3 a, double k) => new PyVec3(a.X * k, a.Y * k, a.Z * k);
        public static PyVec3 operator *(double k, PyVec3 a) => new PyVec3(a.X * k, a.Y * k, a.Z * k);
        public static PyVec3 operator /(PyVec3 a, double k) => new PyVec3(a.X / k, a.Y / k, a.Z / k);

        public double Dot(PyVec3 other) => X * other.X + Y * other.Y + Z * other.Z;
        /// <summary>
        /// Component formula for the cross product: (1, 0, 0) crossed with (0, 1, 0) gives (0, 0,
        /// 1).
        /// </summary>
        public PyVec3 Cross(PyVec3 other) => new PyVec3(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);

        /// <summary>
        /// Each pair of components only has to differ by less than 1e-9, so (1, 0, 0) equals
        /// (1.0000000001, 0, 0).
        /// </summary>
        public bool Equals(PyVec3 other) => Math.Abs(X - other.X) < 1e-9 && Math.Abs(Y - other.Y) < 1e-9 && Math.Abs(Z - other.Z) < 1e-9;
        public override bool Equals(object obj) => obj is PyVec3 v && Equals(v);
        public override int GetHashCode() => ((X.GetHashCode() * 397) ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode();
        /// <summary>
        /// Each component uses the invariant culture and at most three decimals, with trailing
        /// zeros dropped, so (1, 2.5, 0.12345) prints as vec3(1, 2.5, 0.123).
        /// </summary>
        public override string ToString() => "vec3(" + X.ToString("0.###", CultureInfo.InvariantCulture) + ", " + Y.ToString("0.###", CultureInfo.InvariantCulture) + ", " + Z.ToString("0.###", CultureInfo.InvariantCulture) + ")";
    }
}
