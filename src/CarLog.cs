/*
 * Mirrors each message to the Unity console, with a tag, and also appends it to a text file once
 * Init has set a path; warnings and errors get a prefix in the file.
 */
using System.IO;

namespace HorizonCar
{
    public static class CarLog
    {
        static string _path;
        static readonly object _lock = new object();
        public static void Init(string pluginDir)
        {
            _path = Path.Combine(pluginDir, "horizon_car_log.txt");
            // Removing the old file gives each run a fresh log. File failures here and in the
            // writers are caught and dropped, and the lock serialises appends from concurrent
            // callers.
            try { if (File.Exists(_path)) File.Delete(_path); } catch { }
            Log("=== Horizon Drive Car mod log started ===");
        }
        public static void Log(string msg)
        {
            UnityEngine.Debug.Log("[HZD-Car] " + msg);
            if (_path == null) return;
            try { lock (_lock) File.AppendAllText(_path, msg + "\n"); } catch { }
        }
        public static void Warn(string msg)
        {
            UnityEngine.Debug.LogWarning("[HZD-Car] " + msg);
            if (_path == null) return;
            try { lock (_lock) File.AppendAllText(_path, "WARN " + msg + "\n"); } catch { }
        }
        public static void Error(string msg)
        {
            UnityEngine.Debug.LogError("[HZD-Car] " + msg);
            if (_path == null) return;
            try { lock (_lock) File.AppendAllText(_path, "ERROR " + msg + "\n"); } catch { }
        }
    }
}
