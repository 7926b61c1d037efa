// Stand-in for UnityEngine.Time: the clocks that the player loop (Player.cs) advances each frame.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        internal static float s_time, s_deltaTime, s_unscaledTime, s_unscaledDeltaTime, s_fixedTime;
        internal static int s_frameCount;
        internal static bool s_inFixedStep;

        /// <summary>Game time; inside FixedUpdate it is the fixed step's time.</summary>
        public static float time => s_inFixedStep ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixedStep ? fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => s_frameCount;
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
    }
}
