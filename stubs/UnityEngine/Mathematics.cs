// Stand-in for Unity.Mathematics: the vector types and math functions that DorlaVan's jobs use, with real math.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float3
    {
        public float x, y, z;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static implicit operator float3(Vector3 v) { return new float3(v.x, v.y, v.z); }
        public static implicit operator Vector3(float3 v) { return new Vector3(v.x, v.y, v.z); }

        public override string ToString() { return "float3(" + x + "f, " + y + "f, " + z + "f)"; }
    }

    [Serializable]
    public struct float4
    {
        public float x, y, z, w;

        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float3 xyz, float w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }

        public float3 xyz { get { return new float3(x, y, z); } set { x = value.x; y = value.y; z = value.z; } }

        public static implicit operator float4(Vector4 v) { return new float4(v.x, v.y, v.z, v.w); }
        public static implicit operator Vector4(float4 v) { return new Vector4(v.x, v.y, v.z, v.w); }

        public override string ToString() { return "float4(" + x + "f, " + y + "f, " + z + "f, " + w + "f)"; }
    }

    public static class math
    {
        public static int min(int x, int y) { return x < y ? x : y; }

        /// <summary>The bits of a float read as an int.</summary>
        public static int asint(float x) { return BitConverter.SingleToInt32Bits(x); }

        /// <summary>The bits of an int read as a float.</summary>
        public static float asfloat(int x) { return BitConverter.Int32BitsToSingle(x); }
    }
}
