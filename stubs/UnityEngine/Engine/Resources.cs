// Stand-in for the Unity engine (Resources, ResourceRequest, TextAsset).
//
// Resource files ship in one folder (EngineHost.ResourcesPath, default <dataPath>/Resources) that stands for all of
// the project's Resources folders. Resources.Load("A/B") looks, in this order, at:
//   1. an asset the host registered under "A/B" (EngineHost.RegisterResource: prefabs and objects built in code);
//   2. the file <root>/A/B.<ext>, read according to the requested type:
//      - a ScriptableObject type: A/B.json (or .asset holding JSON), applied to CreateInstance<T>() with
//        JsonUtility.FromJsonOverwrite (fields of asset types may name another resource path as a string);
//      - TextAsset: any file, its bytes (text = UTF-8);
//      - Shader: A/B.shader, named by its `Shader "Name"` line;
//      - InputActionAsset: A/B.inputactions (Unity's JSON form);
//      - Texture2D/Sprite: A/B.png (size from the header; .jpg/.tga/.exr give 1x1); Cubemap: A/B.exr; Font: A/B.ttf;
//      - Material: A/B.mat holding {"shader": "Shader/Name"}; ShaderVariantCollection: A/B.shadervariants;
//      - AudioClip: A/B.wav/.ogg/.mp3 (WAV length from the header);
//      - types other parts register with Resources.RegisterLoader (e.g. InputActionAsset from .inputactions,
//        VisualTreeAsset from .uxml).
// Loaded assets are cached: the same path and type give the same object until UnloadAsset.
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class Resources
    {
        internal static string s_Root;
        static readonly Dictionary<string, Object> s_Registered = new Dictionary<string, Object>(StringComparer.Ordinal);
        static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();
        static readonly List<(Type type, string ext, Func<string, Type, Object> load)> s_Loaders = new List<(Type, string, Func<string, Type, Object>)>();

        static string Root => EngineHost.ResourcesPath;
        internal static void Register(string path, Object asset) { lock (s_Cache) s_Registered[Normalize(path)] = asset; }
        static string Normalize(string path) => path.Replace('\\', '/').Trim('/');

        /// <summary>Lets another part read its own asset type from files with this extension (".uxml", ...).</summary>
        public static void RegisterLoader(Type assetType, string extension, Func<string, Type, Object> load)
        {
            lock (s_Cache) s_Loaders.Insert(0, (assetType, extension.StartsWith('.') ? extension : "." + extension, load));
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            path = Normalize(path);
            lock (s_Cache)
            {
                if (s_Registered.TryGetValue(path, out var reg) && reg != null && systemTypeInstance.IsInstanceOfType(reg)) return reg;
                if (s_Cache.TryGetValue((path, systemTypeInstance), out var cached) && cached != null) return cached;
            }
            Object asset = null;
            try { asset = LoadFile(path, systemTypeInstance); }
            catch (Exception e) { Debug.LogException(e); }
            if (asset != null) lock (s_Cache) s_Cache[(path, systemTypeInstance)] = asset;
            return asset;
        }

        static Object LoadFile(string path, Type type)
        {
            string full = Path.Combine(Root, path);
            string dir = Path.GetDirectoryName(full)!, file = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            var files = Directory.GetFiles(dir, file + ".*").Where(f => Path.GetFileName(f).StartsWith(file + ".", StringComparison.Ordinal))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            if (files.Length == 0) return null;
            string Find(params string[] exts) => files.FirstOrDefault(f => exts.Any(e => f.EndsWith(e, StringComparison.OrdinalIgnoreCase)));

            foreach (var (lt, ext, load) in s_Loaders.ToArray())
            {
                if (!type.IsAssignableFrom(lt) && !lt.IsAssignableFrom(type)) continue;
                if (type == typeof(Object) && lt != typeof(Object) && Find(ext) == null) continue;
                var f = Find(ext);
                if (f != null) { var o = load(f, type); if (o != null) return Named(o, file); }
            }
            if (type == typeof(InputSystem.InputActionAsset))
            {
                var f = Find(".inputactions", ".json");
                if (f == null) return null;
                var asset = InputSystem.InputActionAsset.FromJson(File.ReadAllText(f));
                asset.name = file;
                return asset;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract && type != typeof(ScriptableObject))
            {
                var f = Find(".json", ".asset");
                if (f == null) return null;
                var so = ScriptableObject.CreateInstance(type);
                so.name = file;
                JsonUtility.FromJsonOverwrite(File.ReadAllText(f), so);
                return so;
            }
            if (type == typeof(Shader) || (type == typeof(Object) && Find(".shader") != null))
            {
                var f = Find(".shader");
                if (f == null) return null;
                var m = Regex.Match(File.ReadAllText(f), "Shader\\s+\"([^\"]+)\"");
                return Shader.Find(m.Success ? m.Groups[1].Value : file);
            }
            if (type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(Sprite))
            {
                var f = Find(".png", ".jpg", ".tga", ".exr");
                if (f == null) return null;
                var b = File.ReadAllBytes(f);
                bool png = f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && b.Length > 24;
                int w = png ? (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19] : 1;
                int h = png ? (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23] : 1;
                // Only the width and height come from the file, and the pixels are never read,
                // whereas a texture loaded in Unity holds the image itself.
                var tex = new Texture2D(w, h) { name = file };
                // The Sprite wraps a new Texture2D of its own, and the cache is keyed by path and
                // type. Load<Sprite> and Load<Texture2D> on one path therefore give different
                // texture objects, while in Unity the sprite's texture is the loaded texture
                // asset.
                return type == typeof(Sprite) ? Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f)) : tex;
            }
            if (type == typeof(Cubemap))
                return Find(".exr", ".png", ".cubemap") is string cf ? new Cubemap(1, TextureFormat.RGBAHalf, false) { name = file } : null;
            if (type == typeof(Material))
            {
                var f = Find(".mat");
                if (f == null) return null;
                var m = Regex.Match(File.ReadAllText(f), "\"shader\"\\s*:\\s*\"([^\"]+)\"");
                return new Material(Shader.Find(m.Success ? m.Groups[1].Value : "Universal Render Pipeline/Unlit")) { name = file };
            }
            if (type == typeof(Font))
                return Find(".ttf", ".otf") != null ? new Font(file) : null;
            if (type == typeof(ShaderVariantCollection))
                return Find(".shadervariants") is string sv ? new ShaderVariantCollection { name = file, shaderCount = Regex.Matches(File.ReadAllText(sv), "shader:").Count } : null;
            if (type == typeof(AudioClip))
            {
                var f = Find(".wav", ".ogg", ".mp3");
                if (f == null) return null;
                float length = 0f;
                var b = File.ReadAllBytes(f);
                if (f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) && b.Length > 44)
                {
                    int channels = BitConverter.ToInt16(b, 22), rate = BitConverter.ToInt32(b, 24), bits = BitConverter.ToInt16(b, 34);
                    if (channels > 0 && rate > 0 && bits > 0) length = (b.Length - 44) / (float)(channels * rate * bits / 8);
                }
                return AudioClip.Create(file, 0, 1, 44100, false, length);
            }
            // An untyped Load also reaches here for images, audio and materials. It returns the
            // bytes of the first matching file in ordinal name order as a TextAsset: with A.json
            // and A.png both present, that is A.json. Unity returns the imported asset instead,
            // such as a Texture2D for a .png.
            if (type == typeof(TextAsset) || type == typeof(Object))
                return new TextAsset(File.ReadAllBytes(files[0])) { name = file };
            return null;
        }
        static Object Named(Object o, string name) { if (string.IsNullOrEmpty(o.name)) o.name = name; return o; }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type type)
        {
            path = Normalize(path);
            var result = new List<Object>();
            lock (s_Cache)
                result.AddRange(s_Registered.Where(kv => (path.Length == 0 || kv.Key.StartsWith(path + "/")) && type.IsInstanceOfType(kv.Value)).Select(kv => kv.Value));
            string dir = Path.Combine(Root, path);
            if (Directory.Exists(dir))
                foreach (var name in Directory.GetFiles(dir).Select(Path.GetFileName).Select(n => n!.Split('.')[0]).Distinct())
                {
                    var o = Load(path.Length == 0 ? name : path + "/" + name, type);
                    if (o != null && !result.Contains(o)) result.Add(o);
                }
            return result.ToArray();
        }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            // Unlike Unity, which loads in the background and reports isDone as false until the
            // load finishes, this stub loads synchronously and completes the request before
            // returning it.
            var r = new ResourceRequest { asset = Load(path, type) };
            r.Complete();
            return r;
        }
        public static void UnloadAsset(Object assetToUnload)
        {
            lock (s_Cache)
                foreach (var key in s_Cache.Where(kv => kv.Value == assetToUnload).Select(kv => kv.Key).ToArray()) s_Cache.Remove(key);
        }
        /// <summary>
        /// Unlike Unity, which frees assets that nothing references, this stub frees nothing and
        /// returns an operation that is already complete; cached assets stay until UnloadAsset.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindObjects<T>(true).ToArray();
        /// <summary>
        /// Unlike Unity, which loads from the engine's built-in resources, this stub treats the
        /// path as an ordinary Resources.Load under the project resources folder.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(path);
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) => m_Bytes = Encoding.UTF8.GetBytes(text ?? "");
        internal TextAsset(byte[] bytes) => m_Bytes = bytes;
        public string text
        {
            get
            {
                int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
            }
        }
        public byte[] bytes => m_Bytes;
        public long dataSize => m_Bytes.Length;
        public override string ToString() => text;
    }
}
