/*
 * Stand-in for the Unity engine's value types (UnityEngine: Vector2/3/4, Quaternion, Matrix4x4,
 * Bounds, BoneWeight, Mathf). They compute for real; System.Numerics does the work. Matrix4x4
 * keeps Unity's column-vector convention and stores the transpose as a System.Numerics matrix.
 */
using System;
using N = System.Numerics;

namespace UnityEngine {
    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 down { get { return new Vector3(0, -1, 0); } }
        public static Vector3 right { get { return new Vector3(1, 0, 0); } }
        public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        public static implicit operator Vector4(Vector3 v) { return new Vector4(v.x, v.y, v.z, 0); }
        internal N.Vector3 Num { get { return new N.Vector3(x, y, z); } }
        internal static Vector3 From(N.Vector3 v) { return new Vector3(v.X, v.Y, v.Z); }
        /// <summary>
        /// Three decimals are shown; Unity's default shows fewer.
        /// </summary>
        public override string ToString() { return string.Format("({0:F3}, {1:F3}, {2:F3})", x, y, z); }
    }

    public struct Vector4 {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector3(Vector4 v) { return new Vector3(v.x, v.y, v.z); }
    }

    public struct Quaternion {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }
        internal N.Quaternion Num { get { return new N.Quaternion(x, y, z, w); } }
        internal static Quaternion From(N.Quaternion q) { return new Quaternion(q.X, q.Y, q.Z, q.W); }
        public static Quaternion operator *(Quaternion a, Quaternion b) { return From(a.Num * b.Num); }
        public static Vector3 operator *(Quaternion q, Vector3 v) { return Vector3.From(N.Vector3.Transform(v.Num, q.Num)); }
        public static float Dot(Quaternion a, Quaternion b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }
        public static Quaternion Inverse(Quaternion q) { return From(N.Quaternion.Inverse(q.Num)); }
        public static Quaternion AngleAxis(float degrees, Vector3 axis) { return From(N.Quaternion.CreateFromAxisAngle(axis.normalized.Num, degrees * Mathf.Deg2Rad)); }
        /// <summary>Unity's order: about z, then x, then y.</summary>
        public static Quaternion Euler(Vector3 degrees) { return AngleAxis(degrees.y, Vector3.up) * AngleAxis(degrees.x, Vector3.right) * AngleAxis(degrees.z, Vector3.forward); }
        public static float Angle(Quaternion a, Quaternion b) {
            float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return dot > 0.999999f ? 0f : (float)(Math.Acos(dot) * 2 * Mathf.Rad2Deg);
        }
        public static Quaternion FromToRotation(Vector3 from, Vector3 to) {
            Vector3 a = from.normalized, b = to.normalized; float c = Vector3.Dot(a, b);
            if (c < -0.999999f) {
                var axis = Vector3.Cross(Math.Abs(a.x) < 0.8f ? Vector3.right : Vector3.up, a).normalized;
                return new Quaternion(axis.x, axis.y, axis.z, 0);
            }
            var v = Vector3.Cross(a, b);
            return From(N.Quaternion.Normalize(new N.Quaternion(v.x, v.y, v.z, 1 + c)));
        }
        public override string ToString() { return string.Format("({0:F3}, {1:F3}, {2:F3}, {3:F3})", x, y, z, w); }
    }

    public struct Matrix4x4 {
        /// <summary>The transpose of this matrix, in System.Numerics' row-vector convention.</summary>
        internal N.Matrix4x4 t;
        internal Matrix4x4(N.Matrix4x4 transposed) { t = transposed; }
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) {
            return new Matrix4x4(N.Matrix4x4.CreateScale(scale.Num) * N.Matrix4x4.CreateFromQuaternion(rotation.Num) * N.Matrix4x4.CreateTranslation(position.Num));
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) { return new Matrix4x4(b.t * a.t); }
        public Matrix4x4 inverse { get { N.Matrix4x4 r; N.Matrix4x4.Invert(t, out r); return new Matrix4x4(r); } }
        public float determinant { get { return t.GetDeterminant(); } }
        public Vector4 GetColumn(int i) {
            switch (i) {
                case 0: return new Vector4(t.M11, t.M12, t.M13, t.M14);
                case 1: return new Vector4(t.M21, t.M22, t.M23, t.M24);
                case 2: return new Vector4(t.M31, t.M32, t.M33, t.M34);
                case 3: return new Vector4(t.M41, t.M42, t.M43, t.M44);
                default: throw new IndexOutOfRangeException();
            }
        }
        /// <summary>
        /// Unlike Unity's MultiplyPoint, there is no divide by w: the point is transformed as by
        /// MultiplyPoint3x4, which gives the same result only for matrices with no projective part,
        /// such as those from TRS.
        /// </summary>
        public Vector3 MultiplyPoint(Vector3 p) { return Vector3.From(N.Vector3.Transform(p.Num, t)); }
        public Vector3 MultiplyVector(Vector3 v) { return Vector3.From(N.Vector3.TransformNormal(v.Num, t)); }
    }

    public struct Bounds {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public void Expand(float amount) { size += new Vector3(amount, amount, amount); }
    }

    public struct BoneWeight {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public static class Mathf {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0, 1); }
    }
}
