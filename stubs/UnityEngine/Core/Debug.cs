// Stand-in for UnityEngine.Debug and Application (engine not available here): log lines go to the console and to logMessageReceived.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Each Debug call prints a line to the console and then raises Application.logMessageReceived;
    /// unlike Unity, LogType here has no Assert value.
    /// </summary>
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static readonly object _lock = new object();
        static void Write(LogType type, string msg, string trace)
        {
            string line = type == LogType.Log ? msg : type == LogType.Warning ? "[Warning] " + msg : "[" + type + "] " + msg;
            lock (_lock) Console.WriteLine(line);
            Application.Raise(msg, trace, type);
        }
        static string Str(object message) { return message == null ? "Null" : message.ToString(); }
        public static void Log(object message) { Write(LogType.Log, Str(message), ""); }
        public static void LogWarning(object message) { Write(LogType.Warning, Str(message), ""); }
        public static void LogError(object message) { Write(LogType.Error, Str(message), ""); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? ""); }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string msg, string trace, LogType type)
        {
            logMessageReceived?.Invoke(msg, trace, type);
        }
    }
}
