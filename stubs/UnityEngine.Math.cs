// Stand-in for the Unity engine's maths types (UnityEngine): Vector2, Vector3, Quaternion, Mathf, Color, Random. Not the real engine.
using System;
using System.Globalization;
using NMatrix = System.Numerics.Matrix4x4;
using NQuaternion = System.Numerics.Quaternion;
using NVector3 = System.Numerics.Vector3;

namespace UnityEngine;

/// <summary>
/// Provides vector, quaternion and colour maths on plain float fields. Quaternion products,
/// rotation of points, Euler angles, inversion and slerp convert to System.Numerics and back on
/// each call. Vector3 and Quaternion equality operators use tolerances (squared distance under
/// 1e-10, dot above 0.999999), while Equals and hashing compare the exact fields. LookRotation
/// falls back to FromToRotation from forward when up is parallel to forward. Vector3.Lerp,
/// Color.Lerp, Mathf.Lerp and Slerp clamp t to 0..1, and Random draws from one shared
/// System.Random.
/// </summary>
public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public float magnitude => MathF.Sqrt(x * x + y * y);
}

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);
    public static Vector3 right => new Vector3(1f, 0f, 0f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);

    public Vector3 normalized
    {
        get
        {
            float m = magnitude;
            return m > 1e-5f ? this / m : zero;
        }
    }

    public void Normalize() => this = normalized;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

    public override bool Equals(object other) => other is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
    public override int GetHashCode() => HashCode.Combine(x, y, z);

    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static Vector3 Cross(Vector3 a, Vector3 b) =>
        new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
    {
        float sqr = planeNormal.sqrMagnitude;
        if (sqr < float.Epsilon)
            return vector;
        return vector - planeNormal * (Dot(vector, planeNormal) / sqr);
    }

    public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
    {
        t = Mathf.Clamp01(t);
        return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

    public override string ToString() => ToString("F2");

    public string ToString(string format)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        return "(" + x.ToString(format, c) + ", " + y.ToString(format, c) + ", " + z.ToString(format, c) + ")";
    }

    internal NVector3 ToNumerics() => new NVector3(x, y, z);
    internal static Vector3 FromNumerics(NVector3 v) => new Vector3(v.X, v.Y, v.Z);
}

public struct Quaternion
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    internal NQuaternion ToNumerics() => new NQuaternion(x, y, z, w);
    internal static Quaternion FromNumerics(NQuaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);

    public static Quaternion operator *(Quaternion a, Quaternion b) => FromNumerics(a.ToNumerics() * b.ToNumerics());

    public static Vector3 operator *(Quaternion rotation, Vector3 point) =>
        Vector3.FromNumerics(NVector3.Transform(point.ToNumerics(), rotation.ToNumerics()));

    public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

    public override bool Equals(object other) =>
        other is Quaternion q && x.Equals(q.x) && y.Equals(q.y) && z.Equals(q.z) && w.Equals(q.w);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);

    private static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

    public static Quaternion Euler(float x, float y, float z)
    {
        const float d = MathF.PI / 180f;
        return FromNumerics(NQuaternion.CreateFromYawPitchRoll(y * d, x * d, z * d));
    }

    public static Quaternion Inverse(Quaternion rotation) => FromNumerics(NQuaternion.Inverse(rotation.ToNumerics()));

    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        Vector3 zAxis = forward.normalized;
        if (zAxis.sqrMagnitude < 0.5f)
            return identity;
        Vector3 xAxis = Vector3.Cross(up, zAxis).normalized;
        if (xAxis.sqrMagnitude < 0.5f)
            return FromToRotation(Vector3.forward, zAxis);
        Vector3 yAxis = Vector3.Cross(zAxis, xAxis);
        var m = new NMatrix(
            xAxis.x, xAxis.y, xAxis.z, 0f,
            yAxis.x, yAxis.y, yAxis.z, 0f,
            zAxis.x, zAxis.y, zAxis.z, 0f,
            0f, 0f, 0f, 1f);
        return FromNumerics(NQuaternion.Normalize(NQuaternion.CreateFromRotationMatrix(m)));
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) =>
        FromNumerics(NQuaternion.Slerp(a.ToNumerics(), b.ToNumerics(), Mathf.Clamp01(t)));

    public static float Angle(Quaternion a, Quaternion b)
    {
        float dot = MathF.Min(MathF.Abs(Dot(a, b)), 1f);
        return dot > 0.999999f ? 0f : MathF.Acos(dot) * 2f * (180f / MathF.PI);
    }

    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
    {
        float angle = Angle(from, to);
        if (angle <= maxDegreesDelta || angle == 0f)
            return to;
        return FromNumerics(NQuaternion.Slerp(from.ToNumerics(), to.ToNumerics(), maxDegreesDelta / angle));
    }

    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
        Vector3 f = fromDirection.normalized;
        Vector3 t = toDirection.normalized;
        if (f.sqrMagnitude < 0.5f || t.sqrMagnitude < 0.5f)
            return identity;
        float d = Vector3.Dot(f, t);
        if (d >= 1f - 1e-6f)
            return identity;
        if (d <= -1f + 1e-6f)
        {
            Vector3 axis = Vector3.Cross(f, Vector3.right);
            if (axis.sqrMagnitude < 1e-6f)
                axis = Vector3.Cross(f, Vector3.up);
            axis = axis.normalized;
            return new Quaternion(axis.x, axis.y, axis.z, 0f);
        }
        Vector3 c = Vector3.Cross(f, t);
        return FromNumerics(NQuaternion.Normalize(new NQuaternion(c.x, c.y, c.z, 1f + d)));
    }
}

public static class Mathf
{
    public const float PI = MathF.PI;

    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;

    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);

    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

    public static float Abs(float f) => MathF.Abs(f);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Exp(float power) => MathF.Exp(power);
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);
}

public struct Color
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b) : this(r, g, b, 1f) { }

    public Color(float r, float g, float b, float a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color white => new Color(1f, 1f, 1f, 1f);

    public static Color Lerp(Color a, Color b, float t)
    {
        t = Mathf.Clamp01(t);
        return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }
}

public static class Random
{
    private static readonly System.Random rng = new System.Random();

    public static int Range(int minInclusive, int maxExclusive) =>
        maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);

    public static float Range(float minInclusive, float maxInclusive)
    {
        const int steps = 1 << 24;
        float t = rng.Next(0, steps + 1) / (float)steps;
        return minInclusive + (maxInclusive - minInclusive) * t;
    }
}
