// A plain stand-in of the Unity engine's profiling and native collections.
namespace Unity.Profiling
{
    public struct ProfilerRecorder { }
    public struct ProfilerCategory { }
}
namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct { }
}
namespace UnityEngine.Profiling { public static class Profiler { } }
namespace UnityEngine.Playables { public enum PlayState { Paused, Playing } }
