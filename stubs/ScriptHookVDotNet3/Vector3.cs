// Stand-in for the script host's GTA.Math.Vector3: a plain 3-component vector with the members src/ calls.
using System;

namespace GTA.Math
{
    /// <summary>
    /// A mutable three-float value type: length, distances and the dot product use the plain
    /// Euclidean formulas, a zero vector normalizes to zero, and equality compares the three
    /// components exactly.
    /// </summary>
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero => new Vector3(0, 0, 0);

        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
        public float LengthSquared() => X * X + Y * Y + Z * Z;

        public Vector3 Normalized
        {
            get { float l = Length(); return l > 0 ? new Vector3(X / l, Y / l, Z / l) : Zero; }
        }

        public void Normalize() { this = Normalized; }

        public float DistanceTo(Vector3 other) => (this - other).Length();
        public float DistanceTo2D(Vector3 other) => new Vector3(X - other.X, Y - other.Y, 0).Length();
        public float DistanceToSquared(Vector3 other) => (this - other).LengthSquared();

        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static float Distance(Vector3 a, Vector3 b) => a.DistanceTo(b);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(float s, Vector3 a) => a * s;
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector3 v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        public override string ToString() => $"X:{X:F1} Y:{Y:F1} Z:{Z:F1}";
    }
}
