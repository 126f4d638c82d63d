// Stand-in for UnityEngine.Time (engine not available here): simulated clocks advanced by UnityEngine.Host.Step.
namespace UnityEngine
{
    public static class Time
    {
        static float _time, _deltaTime, _unscaledTime, _unscaledDeltaTime, _fixedTime, _realtime;
        static float _timeScale = 1f, _fixedDeltaTime = 0.02f, _maxDelta = 1f / 3f;
        static int _frameCount;

        public static float time { get { return _time; } }
        public static float deltaTime { get { return _deltaTime; } }
        public static float unscaledTime { get { return _unscaledTime; } }
        public static float unscaledDeltaTime { get { return _unscaledDeltaTime; } }
        public static float fixedDeltaTime { get { return _fixedDeltaTime; } }
        /// <summary>
        /// Read-only here, as is fixedDeltaTime, unlike Unity where scripts set both.
        /// </summary>
        public static float timeScale { get { return _timeScale; } }
        /// <summary>
        /// Sums the simulated frame steps, not wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get { return _realtime; } }
        public static int frameCount { get { return _frameCount; } }

        internal static void BeginFrame(float dt)
        {
            _unscaledDeltaTime = dt;
            _unscaledTime += dt;
            _realtime += dt;
            _deltaTime = System.Math.Min(dt, _maxDelta) * _timeScale;
            _time += _deltaTime;
            _frameCount++;
        }
        internal static void EnterFixed(float fdt) { _fixedTime += fdt; _deltaTime = fdt; _time = _fixedTime; }
        internal static void LeaveFixed(float frameDelta, float frameTime) { _deltaTime = frameDelta; _time = frameTime; }
        internal static void ResetAll()
        {
            _time = _deltaTime = _unscaledTime = _unscaledDeltaTime = _fixedTime = 0f;
            _timeScale = 1f; _fixedDeltaTime = 0.02f; _maxDelta = 1f / 3f; _frameCount = 0;
        }
    }
}
