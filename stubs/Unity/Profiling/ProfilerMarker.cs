// Stand-in for the Unity profiler: ProfilerMarker (named marker, nothing is sampled), since the engine cannot run here.
namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { this.name = name; }
        public string name { get; }
    }
}
