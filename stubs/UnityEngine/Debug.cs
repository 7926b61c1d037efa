// Stand-in for UnityEngine.Debug: the log goes to the console.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>The player's stand-in is a debug build.</summary>
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        private static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            string line = type == LogType.Log ? text : "[" + type + "] " + text;
            lock (typeof(Debug)) Console.Out.WriteLine(line);
            // Logs other than exceptions reach listeners with an empty stack trace here, unlike
            // Unity, which passes one.
            Application.RaiseLog(text, type == LogType.Exception ? message.ToString() : "", type);
        }
    }
}
