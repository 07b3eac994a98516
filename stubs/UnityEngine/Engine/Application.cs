// Stand-in for the Unity engine (Application, RuntimePlatform, SystemLanguage): paths and platform the host sets,
// Quit, and the application events.
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20,
        PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32, GameCoreXboxSeries = 36, GameCoreXboxOne = 37, PS5 = 38,
        LinuxServer = 43, WindowsServer = 44, OSXServer = 45,
    }
    public enum SystemLanguage { English = 10, Russian = 30, Unknown = 42 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum ThreadPriority { Low, BelowNormal, Normal, High = 4 }

    public static class Application
    {
        internal static string s_DataPath = Path.Combine(AppContext.BaseDirectory, "Data");
        internal static string s_PersistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALRALOR");
        internal static string s_StreamingAssetsPath;
        internal static string s_TemporaryCachePath = Path.Combine(Path.GetTempPath(), "ALRALOR");
        internal static RuntimePlatform s_Platform =
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        internal static bool s_Focused = true, s_QuitRequested;

        public static string dataPath => s_DataPath;
        public static string persistentDataPath => s_PersistentDataPath;
        public static string streamingAssetsPath => s_StreamingAssetsPath ?? Path.Combine(s_DataPath, "StreamingAssets");
        public static string temporaryCachePath => s_TemporaryCachePath;
        /// <summary>
        /// Always an empty string here; Unity returns the path of the player log file on platforms
        /// that write one.
        /// </summary>
        public static string consoleLogPath => "";
        public static RuntimePlatform platform => s_Platform;
        public static bool isEditor => s_Platform is RuntimePlatform.WindowsEditor or RuntimePlatform.OSXEditor or RuntimePlatform.LinuxEditor;
        public static bool isMobilePlatform => s_Platform is RuntimePlatform.Android or RuntimePlatform.IPhonePlayer;
        public static bool isConsolePlatform => false;
        public static bool isPlaying => true;
        public static bool isFocused => s_Focused;
        public static bool isBatchMode => false;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "0.1.0";
        public static string productName { get; set; } = "ALRALOR";
        public static string companyName { get; set; } = "ALRALOR";
        public static string identifier { get; set; } = "com.alralor.client";
        public static string unityVersion => "6000.0.0f1 (stand-in)";
        public static string buildGUID { get; set; } = "00000000000000000000000000000000";
        public static string absoluteURL { get; set; } = "";
        public static bool genuine => true;
        public static bool genuineCheckAvailable => false;
        /// <summary>
        /// Defaults to English and can be set; Unity's systemLanguage is read-only and comes from
        /// the operating system.
        /// </summary>
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;

        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event Action lowMemory;
        public static event UnityEngine.Events.UnityAction onBeforeRender;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        public static void Quit() => Quit(0);
        /// <summary>
        /// Here Quit only stores the exit code and sets s_QuitRequested, and does nothing else,
        /// while Unity's Quit shuts the player down. The first wantsToQuit handler that returns
        /// false cancels it, and the handlers after it are not called.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            ExitCode = exitCode;
            s_QuitRequested = true;
        }
        public static int ExitCode { get; private set; }
        /// <summary>
        /// Only logs the URL; Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("[Application.OpenURL] " + url);
        public static bool CanStreamedLevelBeLoaded(string levelName) => EngineHost.s_SceneSetups.ContainsKey(levelName);

        internal static void RaiseQuitting() { try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
        internal static void RaiseFocus(bool f) { try { focusChanged?.Invoke(f); } catch (Exception e) { Debug.LogException(e); } }
        [ThreadStatic] static bool t_InLog;
        internal static void RaiseLog(string message, string stack, LogType type)
        {
            if (t_InLog) return;
            t_InLog = true;
            try { logMessageReceived?.Invoke(message, stack, type); logMessageReceivedThreaded?.Invoke(message, stack, type); }
            catch { }
            finally { t_InLog = false; }
        }
    }
}
