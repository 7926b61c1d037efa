// Stand-in for Unity's profiling API. Memory figures come from the .NET runtime; the recorders
// count what the stand-in itself does (Instantiate, Destroy, Physics.Simulate) in the previous
// frame, and the number of live objects; other markers are not valid here.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => Process.GetCurrentProcess().WorkingSet64;
    }

    public sealed class Recorder
    {
        private static readonly Dictionary<string, Recorder> s_recorders = new Dictionary<string, Recorder>
        {
            { "Instantiate", new Recorder(true) },
            { "Destroy", new Recorder(true) },
            { "Physics.Simulate", new Recorder(true) },
        };

        private readonly bool m_Valid;
        private long m_Count, m_Ticks, m_LastCount, m_LastTicks;

        private Recorder(bool valid) { m_Valid = valid; }

        public static Recorder Get(string samplerName)
            => s_recorders.TryGetValue(samplerName, out Recorder r) ? r : new Recorder(false);

        public bool isValid => m_Valid;
        public bool enabled { get; set; }
        public int sampleBlockCount => (int)m_LastCount;
        public long elapsedNanoseconds => (long)(m_LastTicks * (1e9 / Stopwatch.Frequency));

        /// <summary>A new frame begins: what was counted so far becomes the previous frame's.</summary>
        internal static void NextFrame()
        {
            foreach (Recorder r in s_recorders.Values)
            {
                r.m_LastCount = r.m_Count;
                r.m_LastTicks = r.m_Ticks;
                r.m_Count = r.m_Ticks = 0;
            }
        }

        /// <summary>Counts one call of that marker that began at the start timestamp.</summary>
        internal static void Sample(string name, long start)
        {
            Recorder r = s_recorders[name];
            r.m_Count++;
            r.m_Ticks += Stopwatch.GetTimestamp() - start;
        }
    }
}

namespace Unity.Profiling
{
    public enum ProfilerCategory { Render, Scripts, Memory, Physics, Internal }

    [Flags]
    public enum ProfilerRecorderOptions { None = 0, SumAllSamplesInFrame = 1, WrapAroundWhenCapacityReached = 2, CollectOnlyOnCurrentThread = 4, KeepAliveDuringDomainReload = 8, StartImmediately = 16, Default = 24 }

    public struct ProfilerRecorder : IDisposable
    {
        private bool m_Valid;

        /// <summary>Only the live object count is recorded here ("Object Count").</summary>
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder { m_Valid = category == ProfilerCategory.Memory && statName == "Object Count" };

        public bool Valid => m_Valid;
        public long CurrentValue => m_Valid ? UnityEngine.Player.LiveObjectCount : 0;
        public void Dispose() { m_Valid = false; }
    }
}
