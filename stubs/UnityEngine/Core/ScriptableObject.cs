// Stand-in for the Unity engine (ScriptableObject): data assets created in code or read by Resources.Load.
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Engine.Invoke(so, "Awake");
            Engine.Invoke(so, "OnEnable");
            return so;
        }
        public static ScriptableObject CreateInstance(string className)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetTypes().FirstOrDefault(t => t.Name == className || t.FullName == className))
                .FirstOrDefault(t => t != null);
            // An unknown class name gives null silently in this stub; Unity also logs a message.
            return type == null ? null : CreateInstance(type);
        }
        public void SetDirty() { }
    }
}
