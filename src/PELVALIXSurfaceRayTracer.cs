/*
 * Runs vehicle surface raycasts as a chain of jobs over persistent command and hit buffers that
 * are reused between frames. PrepareRayTrace must run first, so that both buffers hold at least as
 * many elements as any later BatchedRayTrace length. BatchedRayTrace fills raycast commands from
 * the input arrays, runs them with Unity's batched raycast, and turns each raw hit into a
 * RaycastResult. It then hands the results and hits to PELVALIXSurfaceManager for more jobs.
 */
using System;
using PelvaLix;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Profiling;

public sealed class PELVALIXSurfaceRayTracer : IRayTracer, IDisposable
{
    private NativeArray<RaycastCommand> m_commands;

    private NativeArray<RaycastHit> m_hits;

    public JobHandle PrepareRayTrace(NativeArray<int> carUserData, NativeArray<int> carRaysStart, NativeArray<int> carRaysCount, int length, int maxRays, JobHandle depends)
    {
        // The buffers only grow and are never shrunk, so one large maxRays keeps its memory until
        // Dispose; the other arguments are not used, and the dependency is returned unchanged.
        this.CreateOrResizeIfNeeded(ref this.m_commands, maxRays);
        this.CreateOrResizeIfNeeded(ref this.m_hits, maxRays);
        return depends;
    }

    public JobHandle BatchedRayTrace(
        NativeArray<Vector3> origins,
        NativeArray<Vector3> directions,
        NativeArray<float> maxDistances,
        NativeArray<RaycastResult> results,
        int length,
        LayerMask layerMask,
        JobHandle depends)
    {
        // These views start at the same memory as the persistent buffers, so length must not
        // exceed maxRays from the last PrepareRayTrace call.
        NativeArray<RaycastCommand> commands = this.GetSubArray(this.m_commands, length);
        NativeArray<RaycastHit> hits = this.GetSubArray(this.m_hits, length);
        depends = new SetCommandsJob
        {
            layerMask = layerMask,
            origins = origins,
            directions = directions,
            maxDistances = maxDistances,
            commands = commands
        }.Schedule(length, 4, depends);
        // Each command was built with a max hit count of 1, so hits gets one entry per ray, at the
        // same index as its command.
        depends = RaycastCommand.ScheduleBatch(commands, hits, 4, depends);
        depends = new GetResultsJob
        {
            hits = hits.Slice().SliceConvert<ExposedHit>(),
            results = results
        }.Schedule(length, 4, depends);
        depends = PELVALIXSurfaceManager.ScheduleJobs(results, hits, length, 4, depends);
        return depends;
    }

    /// <summary>
    /// The returned view does not own its memory because of Allocator.Invalid, so it must not be
    /// disposed, and it is only valid until the source buffer is resized or disposed. Length is not
    /// checked against the source.
    /// </summary>
    private unsafe NativeArray<T> GetSubArray<T>(NativeArray<T> array, int length) where T : struct
    {
        return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(array.GetUnsafePtr(), length, Allocator.Invalid);
    }

    private void CreateOrResizeIfNeeded<T>(ref NativeArray<T> array, int length) where T : struct
    {
        if (!array.IsCreated || array.Length < length)
        {
            if (array.IsCreated)
            {
                array.Dispose();
            }
            // New memory is left uninitialized, which is fine because SetCommandsJob writes every
            // index up to length before any reads.
            array = new NativeArray<T>(length, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        }
    }

    public void Dispose()
    {
        if (this.m_commands.IsCreated)
        {
            this.m_commands.Dispose();
        }
        if (this.m_hits.IsCreated)
        {
            this.m_hits.Dispose();
        }
    }

    [BurstCompile]
    private struct SetCommandsJob : IJobParallelFor
    {
        [ReadOnly]
        public int layerMask;

        [ReadOnly]
        [NativeDisableContainerSafetyRestriction]
        public NativeArray<Vector3> origins;

        [ReadOnly]
        [NativeDisableContainerSafetyRestriction]
        public NativeArray<Vector3> directions;

        [ReadOnly]
        [NativeDisableContainerSafetyRestriction]
        public NativeArray<float> maxDistances;

        [WriteOnly]
        public NativeArray<RaycastCommand> commands;

        public void Execute(int index)
        {
            // The final argument 1 is the max hit count for this ray.
            this.commands[index] = new RaycastCommand(this.origins[index], this.directions[index], this.maxDistances[index], this.layerMask, 1);
        }
    }

    [BurstCompile]
    private struct GetResultsJob : IJobParallelFor
    {
        [ReadOnly]
        public NativeSlice<ExposedHit> hits;

        [WriteOnly]
        [NativeDisableContainerSafetyRestriction]
        public NativeArray<RaycastResult> results;

        public void Execute(int index)
        {
            this.results[index] = new RaycastResult
            {
                target = this.hits[index].point,
                normal = this.hits[index].normal,
                material = NativeMaterial.Null,
                dummy = IntPtr.Zero,
                userdata = this.hits[index].colliderID,
                noHit = math.select(1, 0, this.hits[index].colliderID != 0)
            };
        }
    }

    /// <summary>
    /// Reads the bytes of a RaycastHit directly through SliceConvert, so its size and field order
    /// must match RaycastHit exactly, or every field read in GetResultsJob comes from the wrong
    /// bytes.
    /// </summary>
    private struct ExposedHit
    {
        public Vector3 point;

        public Vector3 normal;

        public int faceID;

        public float distance;

        public Vector2 uv;

        public int colliderID;
    }
}
