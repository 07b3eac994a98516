// Stand-in for the Unity engine (Debug, LogType, ILogger): log lines go to EngineHost.LogWriter and to
// Application.logMessageReceived.
namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }
    public interface ILogger : ILogHandler
    {
        bool logEnabled { get; set; }
        LogType filterLogType { get; set; }
        void Log(LogType logType, object message);
        void Log(object message);
    }
    sealed class DebugLogger : ILogger
    {
        public bool logEnabled { get; set; } = true;
        /// <summary>
        /// Stored but never read by Write, which filters console output on
        /// EngineHost.MinimumLogLevel instead; Unity's logger skips messages below filterLogType.
        /// </summary>
        public LogType filterLogType { get; set; } = LogType.Log;
        public void Log(LogType logType, object message) => Debug.Write(logType, message?.ToString() ?? "Null", null);
        public void Log(object message) => Log(LogType.Log, message);
        public void LogFormat(LogType logType, Object context, string format, params object[] args) => Debug.Write(logType, string.Format(format, args), context);
        public void LogException(Exception exception, Object context) => Debug.LogException(exception, context);
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new DebugLogger();
        public static bool isDebugBuild { get; set; } = true;
        public static bool developerConsoleVisible { get; set; }

        static int Rank(LogType t) => t switch { LogType.Log => 0, LogType.Warning => 1, _ => 2 };
        /// <summary>
        /// Only LogException passes a stack trace, so log event handlers get an empty one for other
        /// calls, where Unity supplies the caller's stack.
        /// </summary>
        internal static void Write(LogType type, string message, Object context, string stackTrace = "")
        {
            if (!unityLogger.logEnabled) return;
            if (Rank(type) >= Rank(EngineHost.MinimumLogLevel))
            {
                string prefix = type switch { LogType.Log => "", LogType.Warning => "[warning] ", LogType.Exception => "[exception] ", _ => "[error] " };
                lock (EngineHost.LogWriter) EngineHost.LogWriter.WriteLine(prefix + message);
            }
            Application.RaiseLog(message, stackTrace, type);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", null);
        public static void Log(object message, Object context) => Write(LogType.Log, message?.ToString() ?? "Null", context);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args), context);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message?.ToString() ?? "Null", context);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogWarningFormat(Object context, string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), context);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message?.ToString() ?? "Null", context);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogErrorFormat(Object context, string format, params object[] args) => Write(LogType.Error, string.Format(format, args), context);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
            => Write(LogType.Exception, exception?.ToString() ?? "Null exception", context, exception?.StackTrace ?? "");
        public static void LogAssertion(object message) => Write(LogType.Assert, message?.ToString(), null);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message?.ToString(), null); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) Write(LogType.Assert, message?.ToString(), context); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message, null); }
        /// <summary>
        /// Draws nothing here; Unity shows the line in the Scene view, and in the Game view when
        /// gizmos are on.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }
        /// <summary>
        /// Does nothing here; Unity pauses the editor.
        /// </summary>
        public static void Break() { }
        public static void ClearDeveloperConsole() { }
    }
}
