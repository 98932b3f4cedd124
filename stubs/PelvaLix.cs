// Stand-in for the vehicle simulator (namespace PelvaLix), a native program that can't be had here:
// the ray tracer it casts wheel rays with, the result of one ray, and the material component whose
// parameters it reads.
using System;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace PelvaLix
{
    public enum SurfaceType
    {
        Default
    }

    /// <summary>
    /// A material's parameters as the simulator takes them; Null carries none.
    /// </summary>
    public struct NativeMaterial
    {
        public static readonly NativeMaterial Null = default;

        public SurfaceType surfaceType;
        public float friction;
        public float rollFriction;
        public float bumpMin;
        public float bumpMax;
        public float bumpScale;
        public float bump2Min;
        public float bump2Max;
        public float bump2Scale;
    }

    public struct RaycastResult
    {
        public Vector3 target;
        public Vector3 normal;
        public NativeMaterial material;
        public IntPtr dummy;
        public int userdata;
        public int noHit;
    }

    public interface IRayTracer
    {
        JobHandle PrepareRayTrace(NativeArray<int> carUserData, NativeArray<int> carRaysStart, NativeArray<int> carRaysCount, int length, int maxRays, JobHandle depends);

        JobHandle BatchedRayTrace(NativeArray<Vector3> origins, NativeArray<Vector3> directions, NativeArray<float> maxDistances, NativeArray<RaycastResult> results, int length, LayerMask layerMask, JobHandle depends);
    }

    public static class Simulator
    {
        /// <summary>
        /// The tracer that the simulator casts its wheel rays with.
        /// </summary>
        public static IRayTracer defaultRayTracer { get; private set; }

        public static void SetDefaultRayTracer<T>() where T : IRayTracer, new()
        {
            defaultRayTracer = new T();
        }
    }

    public class Material : MonoBehaviour
    {
        private NativeMaterial m_native;

        public int userData;

        public void SetParameters(SurfaceType surfaceType, float friction, float rollFriction, float bumpMin, float bumpMax, float bumpScale, float bump2Min, float bump2Max, float bump2Scale)
        {
            m_native = new NativeMaterial
            {
                surfaceType = surfaceType,
                friction = friction,
                rollFriction = rollFriction,
                bumpMin = bumpMin,
                bumpMax = bumpMax,
                bumpScale = bumpScale,
                bump2Min = bump2Min,
                bump2Max = bump2Max,
                bump2Scale = bump2Scale
            };
        }

        public NativeMaterial GetNative()
        {
            return m_native;
        }
    }
}
