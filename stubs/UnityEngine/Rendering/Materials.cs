// Stand-in for the Unity engine (Shader, Material, MaterialPropertyBlock, ShaderVariantCollection, ComputeBuffer):
// property values are kept by name/id and read back; no GPU.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_ByName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();
        static readonly HashSet<string> s_GlobalKeywords = new HashSet<string>();

        /// <summary>Names Shader.Find returns null for (a host can mark a shader as missing from the build).</summary>
        public static readonly HashSet<string> Missing = new HashSet<string>();

        /// <summary>
        /// Any name not in Missing yields a shader, created on first request and reused afterwards;
        /// Unity gives null for a name that no shader has.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name) || Missing.Contains(name)) return null;
            lock (s_ByName)
            {
                if (!s_ByName.TryGetValue(name, out var s)) s_ByName[name] = s = new Shader { name = name };
                return s;
            }
        }
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }
        public bool isSupported => true;
        public int renderQueue => 2000;
        public int passCount => 1;
        public int maximumLOD { get; set; } = -1;
        /// <summary>
        /// No shader declares properties here, so this gives -1 and GetPropertyCount gives 0, where
        /// Unity reports the shader's declared properties.
        /// </summary>
        public int FindPropertyIndex(string propertyName) => -1;
        public int GetPropertyCount() => 0;

        public static void SetGlobalFloat(string name, float value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int id, float value) => s_Globals[id] = value;
        public static void SetGlobalInt(string name, int value) => s_Globals[PropertyToID(name)] = (float)value;
        public static void SetGlobalInt(int id, int value) => s_Globals[id] = (float)value;
        public static void SetGlobalInteger(int id, int value) => s_Globals[id] = (float)value;
        public static void SetGlobalInteger(string name, int value) => s_Globals[PropertyToID(name)] = (float)value;
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int id, Vector4 value) => s_Globals[id] = value;
        public static void SetGlobalColor(string name, Color value) => s_Globals[PropertyToID(name)] = (Vector4)value;
        public static void SetGlobalColor(int id, Color value) => s_Globals[id] = (Vector4)value;
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalMatrix(int id, Matrix4x4 value) => s_Globals[id] = value;
        public static void SetGlobalTexture(string name, Texture value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int id, Texture value) => s_Globals[id] = value;
        public static void SetGlobalVectorArray(int id, Vector4[] values) => s_Globals[id] = values;
        public static void SetGlobalFloatArray(int id, float[] values) => s_Globals[id] = values;
        public static void SetGlobalBuffer(int id, ComputeBuffer value) => s_Globals[id] = value;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int id) => s_Globals.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public static int GetGlobalInt(int id) => (int)GetGlobalFloat(id);
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int id) => s_Globals.TryGetValue(id, out var v) && v is Vector4 f ? f : Vector4.zero;
        public static Color GetGlobalColor(int id) => GetGlobalVector(id);
        public static Texture GetGlobalTexture(int id) => s_Globals.TryGetValue(id, out var v) ? v as Texture : null;
        public static void EnableKeyword(string keyword) => s_GlobalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => s_GlobalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => s_GlobalKeywords.Contains(keyword);
        public static void WarmupAllShaders() { }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        int m_RenderQueue = -1;

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader; name = source.name; m_RenderQueue = source.m_RenderQueue;
            foreach (var kv in source.m_Values) m_Values[kv.Key] = kv.Value;
            m_Keywords.UnionWith(source.m_Keywords);
        }
        public Shader shader { get; set; }
        public int renderQueue { get => m_RenderQueue < 0 ? shader?.renderQueue ?? 2000 : m_RenderQueue; set => m_RenderQueue = value; }
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set { m_Keywords.Clear(); if (value != null) m_Keywords.UnionWith(value); } }
        public int passCount => 1;
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Stored apart from SetTextureScale and SetTextureOffset values, whereas in Unity
        /// mainTextureScale and mainTextureOffset read and write the _MainTex scale and offset.
        /// </summary>
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }

        // A property "exists" once anything set it (the shader's declared properties are not known here).
        public bool HasProperty(string name) => m_Values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int id) => m_Values.ContainsKey(id);
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasFloat(int id) => HasProperty(id);
        public bool HasColor(string name) => HasProperty(name);
        public bool HasVector(string name) => HasProperty(name);
        public bool HasVector(int id) => HasProperty(id);
        public bool HasTexture(string name) => HasProperty(name);
        public bool HasTexture(int id) => HasProperty(id);
        public bool HasInteger(int id) => HasProperty(id);
        public bool HasInt(int id) => HasProperty(id);
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void SetKeyword(LocalKeyword keyword, bool value) { if (value) EnableKeyword(keyword.name); else DisableKeyword(keyword.name); }
        /// <summary>
        /// Always -1, and SetPass always gives true without activating anything; Unity finds named
        /// passes.
        /// </summary>
        public int FindPass(string passName) => -1;
        public bool SetPass(int pass) => true;
        public void CopyPropertiesFromMaterial(Material mat) { foreach (var kv in mat.m_Values) m_Values[kv.Key] = kv.Value; }

        T Get<T>(int id, T fallback) => m_Values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public void SetFloat(string name, float value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => m_Values[id] = value;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(id, value);
        public void SetInteger(string name, int value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetInteger(int id, int value) => m_Values[id] = value;
        public void SetColor(string name, Color value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => m_Values[id] = value;
        public void SetVector(string name, Vector4 value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetVector(int id, Vector4 value) => m_Values[id] = value;
        public void SetMatrix(string name, Matrix4x4 value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int id, Matrix4x4 value) => m_Values[id] = value;
        public void SetTexture(string name, Texture value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => m_Values[id] = value;
        /// <summary>
        /// The sub-element argument is ignored; the texture is stored like a plain one.
        /// </summary>
        public void SetTexture(int id, RenderTexture value, RenderTextureSubElement element) => m_Values[id] = value;
        /// <summary>
        /// Array setters on Material keep the caller's array, so later changes to it show up in
        /// reads; Unity copies the values.
        /// </summary>
        public void SetFloatArray(string name, float[] values) => m_Values[Shader.PropertyToID(name)] = values;
        public void SetFloatArray(int id, float[] values) => m_Values[id] = values;
        public void SetVectorArray(string name, Vector4[] values) => m_Values[Shader.PropertyToID(name)] = values;
        public void SetVectorArray(int id, Vector4[] values) => m_Values[id] = values;
        public void SetVectorArray(int id, List<Vector4> values) => m_Values[id] = values.ToArray();
        public void SetMatrixArray(int id, Matrix4x4[] values) => m_Values[id] = values;
        public void SetBuffer(int id, ComputeBuffer value) => m_Values[id] = value;
        public void SetBuffer(string name, ComputeBuffer value) => m_Values[Shader.PropertyToID(name)] = value;
        /// <summary>
        /// Scale and offset go to separate entries under derived names that no getter here reads.
        /// </summary>
        public void SetTextureScale(string name, Vector2 value) => m_Values[Shader.PropertyToID(name + "_ST_scale")] = (Vector4)value;
        public void SetTextureOffset(string name, Vector2 value) => m_Values[Shader.PropertyToID(name + "_ST_offset")] = (Vector4)value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => m_Values.TryGetValue(id, out var v) ? v switch { float f => f, int i => i, _ => 0f } : 0f;
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int id) => (int)GetFloat(id);
        public int GetInteger(string name) => GetInteger(Shader.PropertyToID(name));
        public int GetInteger(int id) => m_Values.TryGetValue(id, out var v) ? v switch { int i => i, float f => (int)f, _ => 0 } : 0;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => m_Values.TryGetValue(id, out var v) ? v switch { Color c => c, Vector4 w => (Color)w, _ => default } : default;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => m_Values.TryGetValue(id, out var v) ? v switch { Vector4 w => w, Color c => (Vector4)c, _ => default } : default;
        public Matrix4x4 GetMatrix(int id) => Get(id, Matrix4x4.identity);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => Get<Texture>(id, null);
        public float[] GetFloatArray(int id) => Get<float[]>(id, null);
        public Vector4[] GetVectorArray(int id) => Get<Vector4[]>(id, null);
    }

    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();
        public bool isEmpty => m_Values.Count == 0;
        public void Clear() => m_Values.Clear();
        public void SetFloat(string name, float value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => m_Values[id] = value;
        public void SetInt(int id, int value) => m_Values[id] = (float)value;
        public void SetInt(string name, int value) => m_Values[Shader.PropertyToID(name)] = (float)value;
        public void SetInteger(int id, int value) => m_Values[id] = value;
        public void SetInteger(string name, int value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetColor(string name, Color value) => m_Values[Shader.PropertyToID(name)] = (Vector4)value;
        public void SetColor(int id, Color value) => m_Values[id] = (Vector4)value;
        public void SetVector(string name, Vector4 value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetVector(int id, Vector4 value) => m_Values[id] = value;
        public void SetMatrix(int id, Matrix4x4 value) => m_Values[id] = value;
        public void SetMatrix(string name, Matrix4x4 value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => m_Values[id] = value;
        public void SetBuffer(int id, ComputeBuffer value) => m_Values[id] = value;
        public void SetBuffer(string name, ComputeBuffer value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetFloatArray(int id, float[] values) => m_Values[id] = (float[])values.Clone();
        public void SetFloatArray(string name, float[] values) => SetFloatArray(Shader.PropertyToID(name), values);
        public void SetFloatArray(int id, List<float> values) => m_Values[id] = values.ToArray();
        public void SetVectorArray(int id, Vector4[] values) => m_Values[id] = (Vector4[])values.Clone();
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int id, List<Vector4> values) => m_Values[id] = values.ToArray();
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => m_Values.TryGetValue(id, out var v) ? v switch { float f => f, int i => i, _ => 0f } : 0f;
        public int GetInt(int id) => (int)GetFloat(id);
        public int GetInteger(int id) => m_Values.TryGetValue(id, out var v) ? v switch { int i => i, float f => (int)f, _ => 0 } : 0;
        public int GetInteger(string name) => GetInteger(Shader.PropertyToID(name));
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => m_Values.TryGetValue(id, out var v) && v is Vector4 w ? w : default;
        public Color GetColor(int id) => GetVector(id);
        public Matrix4x4 GetMatrix(int id) => m_Values.TryGetValue(id, out var v) && v is Matrix4x4 m ? m : Matrix4x4.identity;
        public Texture GetTexture(int id) => m_Values.TryGetValue(id, out var v) ? v as Texture : null;
        public float[] GetFloatArray(int id) => m_Values.TryGetValue(id, out var v) ? v as float[] : null;
        public Vector4[] GetVectorArray(int id) => m_Values.TryGetValue(id, out var v) ? v as Vector4[] : null;
        public bool HasProperty(int id) => m_Values.ContainsKey(id);
        public bool HasFloat(int id) => m_Values.ContainsKey(id);
        public bool HasVector(int id) => m_Values.ContainsKey(id);
        internal void CopyTo(MaterialPropertyBlock other) { other.m_Values.Clear(); foreach (var kv in m_Values) other.m_Values[kv.Key] = kv.Value; }
    }

    public sealed class ShaderVariantCollection : Object
    {
        public int shaderCount { get; set; }
        public int variantCount { get; set; }
        public bool isWarmedUp { get; private set; }
        /// <summary>
        /// Only sets the flag; no shader variants are compiled.
        /// </summary>
        public void WarmUp() => isWarmedUp = true;
    }

    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, IndirectArguments = 256 }
    public enum ComputeBufferMode { Immutable, Dynamic, SubUpdates = 4 }

    public sealed class ComputeBuffer : IDisposable
    {
        Array m_Data;
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }
        /// <summary>
        /// Stays true after Release whenever count is above zero; Unity's IsValid gives false once
        /// the buffer is released.
        /// </summary>
        public bool IsValid() => m_Data != null || count > 0;
        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }
        /// <summary>
        /// The buffer type is ignored, and so is the mode in the next constructor.
        /// </summary>
        public ComputeBuffer(int count, int stride, ComputeBufferType type) { this.count = count; this.stride = stride; }
        public ComputeBuffer(int count, int stride, ComputeBufferType type, ComputeBufferMode usage) : this(count, stride, type) { }
        public void SetData(Array data) => m_Data = (Array)data.Clone();
        public void SetData<T>(List<T> data) where T : struct => m_Data = data.ToArray();
        public void SetData<T>(Unity.Collections.NativeArray<T> data) where T : struct => m_Data = data.ToArray();
        /// <summary>
        /// The start indices and count are ignored: the whole array is cloned and replaces the
        /// stored data, where Unity copies count elements between the given offsets.
        /// </summary>
        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) => m_Data = (Array)data.Clone();
        public void GetData(Array data) { if (m_Data != null) Array.Copy(m_Data, data, Math.Min(m_Data.Length, data.Length)); }
        public void Release() => m_Data = null;
        public void Dispose() => Release();
    }
}
