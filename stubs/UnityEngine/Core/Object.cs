// Stand-in for the Unity engine (UnityEngine.Object): identity, name, the "== null" of destroyed objects,
// Destroy/Instantiate/Find. Written from the client's calls; no engine behind it.
using System.Collections;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        internal int m_InstanceID = Interlocked.Increment(ref s_NextId);
        internal bool m_Destroyed;
        string m_Name;

        public virtual string name { get => m_Name ?? ""; set => m_Name = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_Destroyed;
        public override string ToString() => m_Destroyed ? "null" : $"{name} ({GetType().FullName})";

        static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub; Unity refuses with an error to destroy an
        /// asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go == null) return;
            // This stub moves the root of any object's tree to the persistent scene; Unity applies
            // DontDestroyOnLoad only to root objects and logs a warning for others.
            go.transform.root.gameObject.m_SceneHandle = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Clone(original, parent, null, null, instantiateInWorldSpace);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, null, null);
        /// <summary>
        /// Clone's worldSpace default of true is used here, unlike Unity's Instantiate(original,
        /// parent), which keeps the local position as the generic overload above does.
        /// </summary>
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, null, null);

        static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot, bool worldSpace = true)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return Engine.CloneGameObject(go, parent, pos, rot, worldSpace);
            if (original is Component comp)
            {
                var clone = Engine.CloneGameObject(comp.gameObject, parent, pos, rot, worldSpace);
                int index = comp.gameObject.m_Components.IndexOf(comp);
                return clone.m_Components[index];
            }
            return Engine.CloneAsset(original);
        }

        // ---- finding ----
        public static T FindFirstObjectByType<T>() where T : Object => Engine.FindObjects<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object
            => Engine.FindObjects<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindFirstObjectByType<T>(inactive);
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Engine.FindObjects<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindObjects<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.FindObjects<T>(includeInactive).ToArray();
        /// <summary>
        /// sortMode is ignored in this stub; Unity sorts by instance ID when InstanceID is asked
        /// for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.FindObjects<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => Engine.FindObjects<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static Object FindFirstObjectByType(Type type) => Engine.FindObjects<Object>(false).FirstOrDefault(type.IsInstanceOfType);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
            => Engine.FindObjects<Object>(false).Where(type.IsInstanceOfType).ToArray();
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }
}
