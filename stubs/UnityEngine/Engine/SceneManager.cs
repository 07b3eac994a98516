// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes are not files here. Loading a scene by
// name runs the set-up the host registered for it (EngineHost.RegisterScene), then sends Awake/OnEnable to what
// it made and fires the scene events.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum LocalPhysicsMode { None, Physics2D, Physics3D }
    public enum UnloadSceneOptions { None, UnloadAllEmbeddedSceneObjects }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; localPhysicsMode = LocalPhysicsMode.None; }
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) => m_Handle = handle;
        SceneManager.SceneData Data => SceneManager.DataOf(m_Handle);
        public int handle => m_Handle;
        public string name => Data?.Name;
        public string path => Data?.Path;
        public int buildIndex => Data?.BuildIndex ?? -1;
        public bool isLoaded => Data?.Loaded ?? false;
        public bool isDirty => false;
        public bool isSubScene => false;
        public bool IsValid() => Data != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return Engine.s_GameObjects.Where(g => !g.m_Destroyed && !g.m_IsAsset && g.transform.m_Parent == null && g.m_SceneHandle == h).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public int Handle; public string Name, Path; public int BuildIndex; public bool Loaded; }
        internal const int DontDestroyOnLoadHandle = -1;
        static readonly List<SceneData> s_Scenes = new List<SceneData>
        {
            new SceneData { Handle = 1, Name = "Untitled", Path = "", BuildIndex = -1, Loaded = true },
        };
        static readonly SceneData s_DontDestroy = new SceneData { Handle = DontDestroyOnLoadHandle, Name = "DontDestroyOnLoad", Path = "", BuildIndex = -1, Loaded = true };
        static int s_NextHandle = 2;
        internal static int ActiveHandle = 1;
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> s_PendingLoads = new List<(string, LoadSceneMode, AsyncOperation)>();
        static bool s_FirstLoadDone;

        internal static SceneData DataOf(int handle) => handle == DontDestroyOnLoadHandle ? s_DontDestroy : s_Scenes.FirstOrDefault(s => s.Handle == handle && s.Loaded);
        internal static Scene SceneOf(GameObject go) => new Scene(go.m_IsAsset ? 0 : go.transform.root.gameObject.m_SceneHandle);

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => s_Scenes.Count(s => s.Loaded);
        public static int loadedSceneCount => sceneCount;
        public static int sceneCountInBuildSettings => EngineHost.s_SceneSetups.Count;
        public static Scene GetActiveScene() => new Scene(ActiveHandle);
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || scene.m_Handle == DontDestroyOnLoadHandle) return false;
            if (scene.m_Handle == ActiveHandle) return true;
            var old = GetActiveScene();
            ActiveHandle = scene.m_Handle;
            Raise(() => activeSceneChanged?.Invoke(old, scene));
            return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(s_Scenes.Where(s => s.Loaded).ElementAt(index).Handle);
        public static Scene GetSceneByName(string name) => new Scene(s_Scenes.FirstOrDefault(s => s.Loaded && (s.Name == name || s.Path == name))?.Handle ?? 0);
        public static Scene GetSceneByPath(string path) => GetSceneByName(path);
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(s_Scenes.FirstOrDefault(s => s.Loaded && s.BuildIndex == buildIndex)?.Handle ?? 0);
        public static Scene CreateScene(string name)
        {
            var data = new SceneData { Handle = s_NextHandle++, Name = name, Path = "", BuildIndex = -1, Loaded = true };
            s_Scenes.Add(data);
            return new Scene(data.Handle);
        }

        // Both forms load at the start of the next frame, as Unity does.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Queue(sceneName, mode);
        public static void LoadScene(int buildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Queue(EngineHost.SceneNameAt(buildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => Queue(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Queue(sceneName, mode);
        /// <summary>
        /// Only the load mode is passed on and the local physics mode is dropped, so no separate
        /// physics scene is made, unlike Unity, which creates one for Physics2D or Physics3D.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => Queue(sceneName, parameters.loadSceneMode);
        public static AsyncOperation LoadSceneAsync(int buildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Queue(EngineHost.SceneNameAt(buildIndex), mode);

        static AsyncOperation Queue(string name, LoadSceneMode mode)
        {
            if (name == null || !EngineHost.s_SceneSetups.ContainsKey(name))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var op = new AsyncOperation();
            s_PendingLoads.Add((name, mode, op));
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int buildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(buildIndex));
        /// <summary>
        /// Unloads at once and returns an operation that is already complete, where Unity unloads
        /// over later frames. The options argument is ignored. Unity refuses to unload the last
        /// loaded scene and returns null, but this stub unloads it anyway.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options = UnloadSceneOptions.None)
        {
            if (!scene.IsValid() || scene.m_Handle == DontDestroyOnLoadHandle) return null;
            var op = new AsyncOperation();
            Unload(DataOf(scene.m_Handle));
            op.Complete();
            return op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid() || go.transform.m_Parent != null) return;
            go.m_SceneHandle = scene.m_Handle;
        }

        // ---- driven by the player loop ----
        internal static void ProcessPendingLoads()
        {
            while (s_PendingLoads.Count > 0)
            {
                var (name, mode, op) = s_PendingLoads[0];
                s_PendingLoads.RemoveAt(0);
                Load(name, mode);
                op.Complete();
            }
        }

        static void Unload(SceneData data)
        {
            if (data == null || !data.Loaded) return;
            foreach (var root in new Scene(data.Handle).GetRootGameObjects()) Engine.DestroyNow(root);
            data.Loaded = false;
            s_Scenes.Remove(data);
            Raise(() => sceneUnloaded?.Invoke(new Scene(data.Handle)));
            if (ActiveHandle == data.Handle)
            {
                var next = s_Scenes.FirstOrDefault(s => s.Loaded);
                if (next != null) SetActiveScene(new Scene(next.Handle));
            }
        }

        internal static void Load(string name, LoadSceneMode mode)
        {
            // The path is always built as Assets/Scenes/<name>.unity, where Unity reports the real
            // location of the scene asset. A name missing from the host's scene order gets build
            // index -1.
            var data = new SceneData
            {
                Handle = s_NextHandle++, Name = name, Path = "Assets/Scenes/" + name + ".unity",
                BuildIndex = EngineHost.s_SceneOrder.IndexOf(name), Loaded = true,
            };
            if (mode == LoadSceneMode.Single)
            {
                var old = s_Scenes.Where(s => s.Loaded).ToList();
                s_Scenes.Add(data);
                var previous = GetActiveScene();
                ActiveHandle = data.Handle;
                foreach (var s in old) Unload(s);
                Time.s_LevelLoadTime = Time.s_Time;
                Raise(() => activeSceneChanged?.Invoke(previous, new Scene(data.Handle)));
            }
            else s_Scenes.Add(data);

            int saved = ActiveHandle;
            ActiveHandle = data.Handle;
            Engine.BeginDefer();
            try { EngineHost.s_SceneSetups[name](); }
            catch (Exception e) { Debug.LogException(e); }
            finally
            {
                if (mode == LoadSceneMode.Additive) ActiveHandle = saved;
                Engine.EndDefer();
            }
            Raise(() => sceneLoaded?.Invoke(new Scene(data.Handle), mode));
            if (!s_FirstLoadDone)
            {
                s_FirstLoadDone = true;
                EngineHost.RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
            }
        }

        static void Raise(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
    }
}
