// Stand-in for the Unity engine (UnityEngine): vectors, rotations, matrices, colours and boxes. The
// math is handed on to System.Numerics; Unity's matrices act on column vectors, System.Numerics'
// on row vectors, so a Matrix4x4 here holds the transpose of Unity's.
using System;
using System.Globalization;
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        internal Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }
        internal N.Vector3 Num => new N.Vector3(x, y, z);

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float magnitude => Num.Length();
        public float sqrMagnitude => Num.LengthSquared();
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.Num + b.Num);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.Num - b.Num);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.Num);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.Num * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.Num * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.Num / d);
        // Unity compares vectors approximately.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && Num.Equals(v.Num);
        public override int GetHashCode() => Num.GetHashCode();
        /// <summary>
        /// Three decimals, where Unity's Vector3.ToString gives two.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3})", x, y, z);

        public static float Dot(Vector3 a, Vector3 b) => N.Vector3.Dot(a.Num, b.Num);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(N.Vector3.Cross(a.Num, b.Num));
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.Num * b.Num);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(N.Vector3.Min(a.Num, b.Num));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(N.Vector3.Max(a.Num, b.Num));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => new Vector3(N.Vector3.Lerp(a.Num, b.Num, Mathf.Clamp01(t)));

        /// <summary>In degrees; 0 when either vector is (almost) zero.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return d < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 d = target - current;
            float m = d.magnitude;
            return m <= maxDistanceDelta || m == 0f ? target : current + d / m * maxDistanceDelta;
        }

        /// <summary>Turns current toward target by at most maxRadiansDelta, and changes its length
        /// by at most maxMagnitudeDelta.</summary>
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float from = current.magnitude, to = target.magnitude;
            if (from < 1e-6f || to < 1e-6f) return MoveTowards(current, target, maxMagnitudeDelta);
            float angle = Angle(current, target) * Mathf.Deg2Rad;
            Vector3 axis = Cross(current, target);
            if (axis.sqrMagnitude < 1e-12f) axis = Perpendicular(current);
            Vector3 dir = angle <= maxRadiansDelta ? target / to
                : Quaternion.AngleAxis(maxRadiansDelta * Mathf.Rad2Deg, axis) * (current / from);
            return dir * Mathf.MoveTowards(from, to, maxMagnitudeDelta);
        }

        internal static Vector3 Perpendicular(Vector3 v)
        {
            Vector3 c = Cross(v, right);
            return c.sqrMagnitude > 1e-8f ? c : Cross(v, up);
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        internal Quaternion(N.Quaternion q) : this(q.X, q.Y, q.Z, q.W) { }
        internal N.Quaternion Num => new N.Quaternion(x, y, z, w);

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.Num * b.Num);
        public static Vector3 operator *(Quaternion q, Vector3 v) => new Vector3(N.Vector3.Transform(v.Num, q.Num));

        public static Quaternion Inverse(Quaternion q) => new Quaternion(N.Quaternion.Inverse(q.Num));

        /// <summary>Degrees, turning about z, then x, then y.</summary>
        public static Quaternion Euler(Vector3 euler) => new Quaternion(N.Quaternion.CreateFromYawPitchRoll(
            euler.y * Mathf.Deg2Rad, euler.x * Mathf.Deg2Rad, euler.z * Mathf.Deg2Rad));

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
            => new Quaternion(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.Num), degrees * Mathf.Deg2Rad));

        /// <summary>The angle in degrees between two rotations.</summary>
        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(N.Quaternion.Dot(a.Num, b.Num)), 1f);
            return dot > 0.999999f ? 0f : 2f * (float)Math.Acos(dot) * Mathf.Rad2Deg;
        }

        /// <summary>The shortest turn that takes the direction from to the direction to.</summary>
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            N.Vector3 f = N.Vector3.Normalize(from.Num), t = N.Vector3.Normalize(to.Num);
            float dot = N.Vector3.Dot(f, t);
            if (dot < -0.999999f) return AngleAxis(180f, Vector3.Perpendicular(from));
            return new Quaternion(N.Quaternion.Normalize(new N.Quaternion(N.Vector3.Cross(f, t), 1f + dot)));
        }
    }

    public struct Matrix4x4
    {
        private readonly N.Matrix4x4 m;

        private Matrix4x4(N.Matrix4x4 m) { this.m = m; }

        public static Matrix4x4 identity => new Matrix4x4(N.Matrix4x4.Identity);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4(
            N.Matrix4x4.CreateScale(s.Num) * N.Matrix4x4.CreateFromQuaternion(q.Num) * N.Matrix4x4.CreateTranslation(pos.Num));

        public static Matrix4x4 Scale(Vector3 s) => new Matrix4x4(N.Matrix4x4.CreateScale(s.Num));

        /// <summary>a * b applies b first, then a.</summary>
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b.m * a.m);

        public Matrix4x4 inverse => new Matrix4x4(N.Matrix4x4.Invert(m, out N.Matrix4x4 i) ? i : default);

        public Vector3 MultiplyPoint3x4(Vector3 point) => new Vector3(N.Vector3.Transform(point.Num, m));

        public Vector4 GetColumn(int index)
        {
            switch (index)
            {
                case 0: return new Vector4(m.M11, m.M12, m.M13, m.M14);
                case 1: return new Vector4(m.M21, m.M22, m.M23, m.M24);
                case 2: return new Vector4(m.M31, m.M32, m.M33, m.M34);
                case 3: return new Vector4(m.M41, m.M42, m.M43, m.M44);
                default: throw new IndexOutOfRangeException("Invalid column index!");
            }
        }

        public Quaternion rotation => N.Matrix4x4.Decompose(m, out _, out N.Quaternion r, out _) ? new Quaternion(r) : Quaternion.identity;

        public Vector3 lossyScale => N.Matrix4x4.Decompose(m, out N.Vector3 s, out _, out _) ? new Vector3(s) : Vector3.zero;
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            return Lerp(from, to, 3f * t * t - 2f * t * t * t);
        }

        /// <summary>Never passes target.</summary>
        public static float MoveTowards(float current, float target, float maxDelta)
            => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    /// <summary>An axis-aligned box.</summary>
    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        /// <summary>The squared distance from point to the box; 0 inside it.</summary>
        public float SqrDistance(Vector3 point) => (Vector3.Min(Vector3.Max(point, min), max) - point).sqrMagnitude;
    }
}
