// Stand-in for UnityEngine.Time (engine not available here): simulated clocks advanced by UnityEngine.Host.Step.
namespace UnityEngine
{
    public static class Time
    {
        static float s_time, s_deltaTime, s_unscaledTime, s_unscaledDeltaTime, s_fixedTime, s_realtime;
        static float s_timeScale = 1f, s_fixedDeltaTime = 0.02f, s_maxDelta = 1f / 3f;
        static int s_frameCount;

        public static float time { get { return s_time; } }
        public static float deltaTime { get { return s_deltaTime; } }
        public static float unscaledTime { get { return s_unscaledTime; } }
        public static float unscaledDeltaTime { get { return s_unscaledDeltaTime; } }
        public static float fixedDeltaTime { get { return s_fixedDeltaTime; } }
        public static float timeScale { get { return s_timeScale; } }
        public static float realtimeSinceStartup { get { return s_realtime; } }
        public static int frameCount { get { return s_frameCount; } }

        internal static void BeginFrame(float dt)
        {
            s_unscaledDeltaTime = dt;
            s_unscaledTime += dt;
            s_realtime += dt;
            s_deltaTime = System.Math.Min(dt, s_maxDelta) * s_timeScale;
            s_time += s_deltaTime;
            s_frameCount++;
        }
        internal static void EnterFixed(float fdt) { s_fixedTime += fdt; s_deltaTime = fdt; s_time = s_fixedTime; }
        internal static void LeaveFixed(float frameDelta, float frameTime) { s_deltaTime = frameDelta; s_time = frameTime; }
        internal static void ResetAll()
        {
            s_time = s_deltaTime = s_unscaledTime = s_unscaledDeltaTime = s_fixedTime = 0f;
            s_timeScale = 1f; s_fixedDeltaTime = 0.02f; s_maxDelta = 1f / 3f; s_frameCount = 0;
        }
    }
}
