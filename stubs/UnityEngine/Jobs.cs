// Stand-in for the Unity engine's job system, Burst, collections and mathematics, not the engine:
// a parallel-for job runs Execute for every index when it is scheduled.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] items;
        public NativeArray(int length, Allocator allocator) { items = new T[length]; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Dispose() => items = null;
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }
}

namespace Unity.Jobs
{
    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public struct JobHandle
    {
        public void Complete() { }
    }

    public static class IJobParallelForExtensions
    {
        /// <summary>
        /// Unlike Unity, which queues the job for worker threads and finishes it by Complete, this
        /// stub runs Execute for every index before it returns and ignores the batch count, so the
        /// returned handle's Complete has nothing to wait for.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount) where T : struct, IJobParallelFor
        {
            Parallel.For(0, arrayLength, index => jobData.Execute(index));
            return default;
        }
    }
}

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    public sealed class BurstCompileAttribute : Attribute { }
}

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
    }

    public static class math
    {
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float pow(float x, float y) => MathF.Pow(x, y);
        public static float abs(float x) => MathF.Abs(x);
        public static float max(float x, float y) => x > y ? x : y;
        public static float clamp(float x, float a, float b) => MathF.Max(a, MathF.Min(b, x));
        public static float sign(float x) => x > 0f ? 1f : x < 0f ? -1f : 0f;
        public static float length(float3 v) => MathF.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
    }
}
