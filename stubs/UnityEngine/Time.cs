// Stand-in for Unity's Time: scaled and unscaled clocks advanced once per frame by EngineLoop.
using System.Diagnostics;

namespace UnityEngine
{
    public class Time
    {
        static readonly Stopwatch s_clock = new Stopwatch();
        static double s_virtualRealtime;
        static double s_time;
        static double s_unscaledTime;
        static float s_deltaTime;
        static float s_unscaledDeltaTime;
        static double s_lastRealtime;

        /// <summary>
        /// Sums the scaled frame deltas even inside FixedUpdate, where Unity returns Time.fixedTime
        /// instead.
        /// </summary>
        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        /// <summary>
        /// Always the frame's scaled delta here, even inside FixedUpdate, where Unity returns
        /// Time.fixedDeltaTime.
        /// </summary>
        public static float deltaTime => s_deltaTime;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float timeScale { get; set; } = 1f;
        public static float captureDeltaTime { get; set; }
        public static int frameCount { get; private set; }
        // Unity caps a real-clock frame delta at a third of a second.
        const float MaximumDeltaTime = 1f / 3f;

        // Real time, or frame time when the host fixes the frame delta (deterministic runs).
        public static double realtimeSinceStartupAsDouble => EngineHost.FixedDeltaTime > 0f ? s_virtualRealtime : s_clock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        internal static void Reset()
        {
            s_clock.Restart();
            s_virtualRealtime = 0;
            s_time = 0;
            s_unscaledTime = 0;
            s_deltaTime = 0f;
            s_unscaledDeltaTime = 0f;
            s_lastRealtime = 0;
            timeScale = 1f;
            captureDeltaTime = 0f;
            frameCount = 0;
        }

        internal static void BeginFrame()
        {
            double real = s_clock.Elapsed.TotalSeconds;
            float dt;
            if (captureDeltaTime > 0f)
            {
                dt = captureDeltaTime;
            }
            else if (EngineHost.FixedDeltaTime > 0f)
            {
                dt = EngineHost.FixedDeltaTime;
            }
            else
            {
                dt = (float)System.Math.Min(real - s_lastRealtime, MaximumDeltaTime);
            }
            s_lastRealtime = real;
            s_virtualRealtime += EngineHost.FixedDeltaTime > 0f ? EngineHost.FixedDeltaTime : dt;
            frameCount++;
            s_unscaledDeltaTime = dt;
            s_unscaledTime += dt;
            s_deltaTime = dt * timeScale;
            s_time += s_deltaTime;
        }
    }
}
