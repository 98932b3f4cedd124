// Stand-in for Unity's Mathematics package (Unity.Mathematics), which no registry serves: the
// vector and matrix types and the math calls that src/ makes.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float3 operator +(float3 a, float3 b)
        {
            return new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static float3 operator -(float3 a, float3 b)
        {
            return new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static float3 operator *(float3 a, float3 b)
        {
            return new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        public static float3 operator *(float3 a, float b)
        {
            return new float3(a.x * b, a.y * b, a.z * b);
        }

        public static implicit operator float3(Vector3 v)
        {
            return new float3(v.x, v.y, v.z);
        }

        public static implicit operator Vector3(float3 v)
        {
            return new Vector3(v.x, v.y, v.z);
        }
    }

    public struct float4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float3 xyz
        {
            get { return new float3(x, y, z); }
        }
    }

    public struct float3x2
    {
        public float3 c0;
        public float3 c1;

        public float3x2(float3 c0, float3 c1)
        {
            this.c0 = c0;
            this.c1 = c1;
        }
    }

    /// <summary>
    /// Four columns; c3 holds the translation.
    /// </summary>
    public struct float4x4
    {
        public float4 c0;
        public float4 c1;
        public float4 c2;
        public float4 c3;

        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
            this.c3 = c3;
        }

        public static implicit operator float4x4(Matrix4x4 m)
        {
            // Only the translation column is taken from the matrix here, and rotation and scale
            // become identity. Unity's conversion copies all sixteen entries.
            return new float4x4(new float4(1f, 0f, 0f, 0f), new float4(0f, 1f, 0f, 0f), new float4(0f, 0f, 1f, 0f), new float4(m.m03, m.m13, m.m23, 1f));
        }
    }

    public static class math
    {
        public const float FLT_MIN_NORMAL = 1.175494351e-38F;

        public static float3 float3(float x, float y, float z)
        {
            return new float3(x, y, z);
        }

        public static float3 float3(float v)
        {
            return new float3(v, v, v);
        }

        public static float3x2 float3x2(float3 c0, float3 c1)
        {
            return new float3x2(c0, c1);
        }

        public static float3 up()
        {
            return new float3(0f, 1f, 0f);
        }

        public static float abs(float x)
        {
            return Math.Abs(x);
        }

        public static float rcp(float x)
        {
            return 1f / x;
        }

        /// <summary>
        /// Returns b when c is true, else a.
        /// </summary>
        public static int select(int a, int b, bool c)
        {
            return c ? b : a;
        }

        public static float select(float a, float b, bool c)
        {
            return c ? b : a;
        }

        public static float dot(float3 x, float3 y)
        {
            return x.x * y.x + x.y * y.y + x.z * y.z;
        }

        public static float3 cross(float3 x, float3 y)
        {
            return new float3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);
        }

        public static float distance(float3 x, float3 y)
        {
            var d = x - y;
            return MathF.Sqrt(dot(d, d));
        }

        public static float3 normalize(float3 x)
        {
            return x * (1f / MathF.Sqrt(dot(x, x)));
        }

        public static float3 normalizesafe(float3 x, float3 defaultvalue)
        {
            var lengthSquared = dot(x, x);
            return lengthSquared > FLT_MIN_NORMAL ? x * (1f / MathF.Sqrt(lengthSquared)) : defaultvalue;
        }

        public static float3 rotate(float4x4 a, float3 b)
        {
            return a.c0.xyz * b.x + a.c1.xyz * b.y + a.c2.xyz * b.z;
        }

        public static float3 transform(float4x4 a, float3 b)
        {
            return rotate(a, b) + a.c3.xyz;
        }
    }
}
