// Stand-in for Unity's job system (Unity.Jobs) and Burst compiler (Unity.Burst). Schedule runs
// every index at once on the calling thread, so a job is done when its handle is returned.
using System;

namespace Unity.Jobs
{
    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public struct JobHandle
    {
        public void Complete()
        {
        }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++)
            {
                jobData.Execute(i);
            }

            return dependsOn;
        }
    }
}

namespace Unity.Burst
{
    /// <summary>
    /// Nothing is compiled with Burst here; a job marked with it runs as plain C#.
    /// </summary>
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class BurstCompileAttribute : Attribute
    {
    }
}
