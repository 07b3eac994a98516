// Stand-in for the Unity engine: the part Unity's native player does. A host program (not Unity) calls this:
//   EngineHost.SetPaths(...), EngineHost.Screen(w, h), EngineHost.Platform = ...   - environment
//   EngineHost.RegisterScene("Name", () => { new GameObject(...).AddComponent<...>(); ... })  - scene contents
//   EngineHost.RegisterResource("Path/In/Resources", obj)   - assets made in code (prefabs, configs)
//   EngineHost.Boot(clientAssembly)     - runs [RuntimeInitializeOnLoadMethod] hooks up to BeforeSceneLoad
//   SceneManagement.SceneManager.LoadScene("Name")
//   while (EngineHost.RunFrame(1f / 60f)) { ... }   - one player-loop frame; false once Application.Quit ran
//   EngineHost.Shutdown()
// Input is set through UnityEngine.InputSystem.InputHost (Input/InputHost.cs).
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly Dictionary<string, Action> s_SceneSetups = new Dictionary<string, Action>();
        internal static readonly List<string> s_SceneOrder = new List<string>();
        static Assembly[] s_Assemblies;
        static readonly HashSet<RuntimeInitializeLoadType> s_InitializersRun = new HashSet<RuntimeInitializeLoadType>();
        static bool s_Booted, s_ShutDown;

        /// <summary>Where Debug.Log* writes (default: standard error, so that standard output stays the host's).</summary>
        public static TextWriter LogWriter { get; set; } = Console.Error;
        /// <summary>Lowest level written: Log (all), Warning, Error.</summary>
        public static LogType MinimumLogLevel { get; set; } = LogType.Log;

        /// <summary>Application.dataPath, persistentDataPath, streamingAssetsPath (null keeps the current value).</summary>
        public static void SetPaths(string dataPath = null, string persistentDataPath = null, string streamingAssetsPath = null, string temporaryCachePath = null)
        {
            if (dataPath != null) Application.s_DataPath = dataPath;
            if (persistentDataPath != null) { Application.s_PersistentDataPath = persistentDataPath; Directory.CreateDirectory(persistentDataPath); }
            if (streamingAssetsPath != null) Application.s_StreamingAssetsPath = streamingAssetsPath;
            if (temporaryCachePath != null) Application.s_TemporaryCachePath = temporaryCachePath;
        }
        /// <summary>Folder that stands for the project's Resources folders (default: dataPath/Resources).</summary>
        public static string ResourcesPath { get => Resources.s_Root ?? Path.Combine(Application.dataPath, "Resources"); set => Resources.s_Root = value; }
        public static RuntimePlatform Platform { get => Application.s_Platform; set => Application.s_Platform = value; }
        public static void SetScreen(int width, int height, float dpi = 96f) => UnityEngine.Screen.Set(width, height, dpi);
        public static void SetFocus(bool focused)
        {
            if (Application.s_Focused == focused) return;
            Application.s_Focused = focused;
            Application.RaiseFocus(focused);
            Engine.Broadcast("OnApplicationFocus", focused);
        }

        /// <summary>Registers what loading scene <paramref name="name"/> makes (build index = registration order).</summary>
        public static void RegisterScene(string name, Action setup)
        {
            if (!s_SceneSetups.ContainsKey(name)) s_SceneOrder.Add(name);
            s_SceneSetups[name] = setup;
        }
        internal static string SceneNameAt(int index) => index >= 0 && index < s_SceneOrder.Count ? s_SceneOrder[index] : null;

        /// <summary>Makes an asset that Resources.Load returns for <paramref name="path"/> (e.g. a prefab built in code).</summary>
        public static void RegisterResource(string path, Object asset) => Resources.Register(path, asset);

        /// <summary>
        /// Turns a GameObject tree into a prefab-like asset: it gets no messages and is not found by Find*, and
        /// Instantiate makes live copies. Build it with the root inactive (SetActive(false) first), so that no
        /// Awake runs while its fields are being set; it is marked active again here.
        /// </summary>
        public static GameObject MakePrefab(GameObject root)
        {
            root.m_IsAsset = true;
            root.m_ActiveSelf = true;
            return root;
        }

        /// <summary>Objects made inside <paramref name="build"/> get Awake/OnEnable only after it returns (as in a scene load).</summary>
        public static void Build(Action build)
        {
            Engine.BeginDefer();
            try { build(); } finally { Engine.EndDefer(); }
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] hooks up to BeforeSceneLoad, from the given assemblies
        /// (default: every loaded assembly that references this one). AfterSceneLoad hooks run after the first scene load.</summary>
        public static void Boot(params Assembly[] assemblies)
        {
            if (s_Booted) return;
            s_Booted = true;
            s_Assemblies = assemblies != null && assemblies.Length > 0 ? assemblies : null;
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
        }
        internal static void RunInitializers(RuntimeInitializeLoadType type)
        {
            if (!s_InitializersRun.Add(type)) return;
            var self = typeof(EngineHost).Assembly;
            var assemblies = s_Assemblies != null ? s_Assemblies.Prepend(self).Distinct().ToArray() : AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == self || a.GetReferencedAssemblies().Any(r => r.Name == self.GetName().Name)).ToArray();
            foreach (var asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr == null || attr.loadType != type || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
            }
        }

        /// <summary>Called after LateUpdate each frame: the slot where Unity renders (UI layout, canvases).</summary>
        public static event Action LateFrame;
        /// <summary>Called at the start of each frame, before input is latched and scripts run.</summary>
        public static event Action FrameStarting;
        internal static void RaiseLateFrame() { try { LateFrame?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }

        public static bool QuitRequested => Application.s_QuitRequested;
        public static bool IsRunning => !s_ShutDown;

        /// <summary>One frame of the player loop: time, input, scene loads, Start, FixedUpdate, Update, Invoke,
        /// coroutines, LateUpdate, end of frame, destroys. Returns false once the application has quit.</summary>
        public static bool RunFrame(float deltaTime)
        {
            if (s_ShutDown) return false;
            if (!s_Booted) Boot();
            Time.Advance(deltaTime);
            try { FrameStarting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            InputSystem.InputRuntime.Update();
            SceneManagement.SceneManager.ProcessPendingLoads();
            Engine.RunFrame();
            if (Application.s_QuitRequested) { Shutdown(); return false; }
            return true;
        }

        /// <summary>Quits as Unity does: OnApplicationQuit, Application.quitting, then every object is destroyed.</summary>
        public static void Shutdown()
        {
            if (s_ShutDown) return;
            s_ShutDown = true;
            Engine.Broadcast("OnApplicationQuit", null);
            Application.RaiseQuitting();
            foreach (var go in Engine.s_GameObjects.Where(g => g.transform.m_Parent == null).ToArray()) Engine.DestroyNow(go);
            PlayerPrefs.Save();
        }
    }
}
