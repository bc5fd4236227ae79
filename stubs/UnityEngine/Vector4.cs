// Stand-in for Unity's Vector4: four floats (clip planes, material vectors).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Has no arithmetic operators or ==, both of which Unity's Vector4 provides.
    /// </summary>
    public struct Vector4 : IEquatable<Vector4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public bool Equals(Vector4 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object obj) => obj is Vector4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"({Format.F(x)}, {Format.F(y)}, {Format.F(z)}, {Format.F(w)})";
    }
}
