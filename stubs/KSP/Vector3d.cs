// Stands in for the game's double-precision vector Vector3d.
using System;
using System.Globalization;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3d zero => new Vector3d(0, 0, 0);
    public static Vector3d one => new Vector3d(1, 1, 1);
    public static Vector3d up => new Vector3d(0, 1, 0);
    public static Vector3d right => new Vector3d(1, 0, 0);
    public static Vector3d forward => new Vector3d(0, 0, 1);

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public Vector3d normalized { get { double m = magnitude; return m > 1e-15 ? this / m : zero; } }
    public void Normalize() { this = normalized; }

    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3d Lerp(Vector3d a, Vector3d b, double t) { t = t < 0 ? 0 : t > 1 ? 1 : t; return a + (b - a) * t; }
    public static double Distance(Vector3d a, Vector3d b) => (a - b).magnitude;

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator +(Vector3d a, Vector3 b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3 b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator +(Vector3 a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3 a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(double d, Vector3d a) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3d a, Vector3d b) => a.x == b.x && a.y == b.y && a.z == b.z;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
    public override bool Equals(object o) => o is Vector3d v && v == this;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);

    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "[{0:F3}, {1:F3}, {2:F3}]", x, y, z);
}
