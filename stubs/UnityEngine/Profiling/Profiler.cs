// Stand-in for Unity's Profiler: memory figures from the .NET runtime.
namespace UnityEngine.Profiling
{
    public sealed class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => System.GC.GetTotalMemory(false);
    }
}
