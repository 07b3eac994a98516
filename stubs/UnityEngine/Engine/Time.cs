// Stand-in for the Unity engine (Time): frame times that the player loop advances once a frame.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        internal static double s_Time, s_UnscaledTime, s_LevelLoadTime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime, s_FixedTime;
        internal static int s_FrameCount;

        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float deltaTime => s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        /// <summary>
        /// This returns the raw deltaTime, unlike Unity, which smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => s_DeltaTime;
        public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoadTime);
        public static double timeSinceLevelLoadAsDouble => s_Time - s_LevelLoadTime;
        public static float fixedTime => s_FixedTime;
        /// <summary>
        /// This returns the scaled fixedTime, where Unity keeps a separate unscaled clock.
        /// </summary>
        public static float fixedUnscaledTime => s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => s_FrameCount;
        public static int captureFramerate { get; set; }
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;
        public static bool inFixedTimeStep => false;

        internal static void Advance(float unscaledDelta)
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = unscaledDelta;
            s_UnscaledTime += unscaledDelta;
            s_DeltaTime = MathF.Min(unscaledDelta, maximumDeltaTime) * timeScale;
            s_Time += s_DeltaTime;
        }
    }
}
