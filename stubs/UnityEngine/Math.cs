// Stand-in for UnityEngine's value types and static helpers: Vector3, Quaternion, Color, Rect,
// Mathf, Random, Time and Screen. Plain arithmetic, not Unity.
namespace UnityEngine;

public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => default; public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0); public static Vector3 forward => new(0, 0, 1);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float k) => new(a.x * k, a.y * k, a.z * k);
    public float magnitude => MathF.Sqrt(Dot(this, this));
    public Vector3 normalized => magnitude > 1e-5f ? this * (1 / magnitude) : zero;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
}

public struct Quaternion {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
    public static Quaternion AngleAxis(float degrees, Vector3 axis) { var half = degrees * MathF.PI / 360; var s = MathF.Sin(half); axis = axis.normalized; return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(half)); }
    /// <summary>Yaw about the world up axis, then pitch, so that forward maps onto the given direction.</summary>
    public static Quaternion LookRotation(Vector3 forward) {
        var f = forward.normalized;
        return AngleAxis(MathF.Atan2(f.x, f.z) * 180 / MathF.PI, Vector3.up) * AngleAxis(-MathF.Asin(Math.Clamp(f.y, -1, 1)) * 180 / MathF.PI, new Vector3(1, 0, 0));
    }
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v) { var p = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q); return new(p.x, p.y, p.z); }
}

public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
}

public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public static class Mathf {
    public const float PI = MathF.PI;
    public static float Sin(float value) => MathF.Sin(value);
    public static float Cos(float value) => MathF.Cos(value);
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float Clamp01(float value) => Math.Clamp(value, 0, 1);
    public static int FloorToInt(float value) => (int)MathF.Floor(value);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
}

public static class Random {
    static readonly System.Random source = new();
    /// <summary>The upper bound is excluded, as for the engine's integer range.</summary>
    public static int Range(int min, int max) => source.Next(min, max);
    /// <summary>
    /// The float range here excludes max apart from rounding, unlike Unity, whose float
    /// Random.Range includes both ends.
    /// </summary>
    public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
}

/// <summary>One simulated clock per peer; the example steps it a frame at a time.</summary>
public static class Time {
    static double now;
    /// <summary>
    /// All four clock readings return the one stepped value, so no time scale or pause separates
    /// game time from real time as it does in Unity.
    /// </summary>
    public static float time => (float)now;
    public static float unscaledTime => (float)now;
    public static float realtimeSinceStartup => (float)now;
    public static double realtimeSinceStartupAsDouble => now;
    internal static void Advance(float seconds) => now += seconds;
}

/// <summary>
/// The screen is fixed at 1920 by 1080, unlike Unity, which reports the real window size.
/// </summary>
public static class Screen { public static int width => 1920; public static int height => 1080; }
