// Stand-in for the Unity engine (SystemInfo, QualitySettings, RenderSettings, Graphics, GL, GUI, DynamicGI, LayerMask,
// FrameTiming, Physics-free helpers): plain values; Graphics calls draw nothing.
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Engine settings are plain static properties with fixed defaults that a host may overwrite.
    /// SystemInfo's format checks accept every format. Graphics and GL calls draw nothing, and
    /// CopyTexture only bumps the destination's update count. GUI records the labels and buttons of
    /// each pass as text. Layer names come from a list that Define can grow, and frame timings are
    /// derived from Time.
    /// </summary>
    public enum OperatingSystemFamily { Other, MacOSX, Windows, Linux }
    public enum DeviceType { Unknown, Handheld, Console, Desktop }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
        public static string graphicsDeviceName { get; set; } = "Null Device (stand-in)";
        public static string graphicsDeviceVendor { get; set; } = "None";
        public static int graphicsDeviceID { get; set; }
        public static int graphicsDeviceVendorID { get; set; }
        public static string graphicsDeviceVersion { get; set; } = "NULL 1.0";
        public static int graphicsMemorySize { get; set; } = 1024;
        public static int graphicsShaderLevel { get; set; } = 50;
        public static bool graphicsUVStartsAtTop => false;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public static OperatingSystemFamily operatingSystemFamily =>
            OperatingSystem.IsWindows() ? OperatingSystemFamily.Windows : OperatingSystem.IsMacOS() ? OperatingSystemFamily.MacOSX : OperatingSystem.IsLinux() ? OperatingSystemFamily.Linux : OperatingSystemFamily.Other;
        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static string deviceModel => "stand-in";
        public static string deviceName => Environment.MachineName;
        /// <summary>
        /// A fixed value, the same on every machine, unlike Unity's per-device identifier.
        /// </summary>
        public static string deviceUniqueIdentifier => "00000000";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static int maxTextureSize { get; set; } = 16384;
        public static bool supports3DTextures { get; set; } = true;
        public static bool supports3DRenderTextures { get; set; } = true;
        public static bool supports2DArrayTextures { get; set; } = true;
        public static bool supportsComputeShaders { get; set; } = true;
        public static bool supportsAsyncCompute { get; set; }
        public static bool supportsAsyncGPUReadback { get; set; } = true;
        public static bool supportsGraphicsFence { get; set; } = true;
        public static bool supportsGpuRecorder { get; set; }
        public static bool supportsInstancing { get; set; } = true;
        public static bool supportsMotionVectors { get; set; } = true;
        public static int supportedRenderTargetCount { get; set; } = 8;
        public static CopyTextureSupport copyTextureSupport { get; set; } = CopyTextureSupport.Basic | CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
        /// <summary>
        /// Every format check and the compatible-format lookup accept any input here, unlike Unity,
        /// where the answer depends on the graphics device.
        /// </summary>
        public static bool IsFormatSupported(GraphicsFormat format, GraphicsFormatUsage usage) => true;
        public static bool IsFormatSupported(GraphicsFormat format, FormatUsage usage) => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public static bool SupportsTextureFormat(TextureFormat format) => true;
        public static int GetRenderTextureSupportedMSAASampleCount(RenderTextureDescriptor desc) => Math.Max(1, desc.msaaSamples);
        public static GraphicsFormat GetCompatibleFormat(GraphicsFormat format, GraphicsFormatUsage usage) => format;
        public static GraphicsFormat GetGraphicsFormat(DefaultFormat format) => GraphicsFormat.R8G8B8A8_UNorm;
    }
    public enum DefaultFormat { LDR, HDR, DepthStencil, Shadow, Video }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int antiAliasing { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
        public static RenderPipelineAsset renderPipeline { get; set; }
        /// <summary>
        /// The quality level is always 0 and SetQualityLevel ignores its index, so no preset ever
        /// changes the other settings.
        /// </summary>
        public static int GetQualityLevel() => 0;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { }
        public static string[] names => new[] { "Default" };
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static float ambientIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Texture customReflectionTexture { get; set; }
    }

    public static class DynamicGI
    {
        public static int updateCount { get; private set; }
        /// <summary>
        /// Only counts calls; no environment lighting is computed.
        /// </summary>
        public static void UpdateEnvironment() => updateCount++;
    }

    public static class Graphics
    {
        public static RenderBuffer activeColorBuffer => default;
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, bool useLightProbes = true) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor, LightProbeUsage lightProbeUsage, LightProbeProxyVolume lightProbeProxyVolume) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = -1, MaterialPropertyBlock properties = null) { }
        public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, int vertexCount, int instanceCount = 1, Camera camera = null, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0) { }
        /// <summary>
        /// No texels are copied by any overload; only the destination's update count rises, where
        /// the destination is not null.
        /// </summary>
        public static void CopyTexture(Texture src, Texture dst) => dst?.IncrementUpdateCount();
        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement) => dst?.IncrementUpdateCount();
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) => dst?.IncrementUpdateCount();
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY) => dst?.IncrementUpdateCount();
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        public static void Blit(Texture source, Material mat, int pass = -1) { }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
        public static void ExecuteCommandBufferAsync(CommandBuffer buffer, ComputeQueueType queueType) { }
        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;
        public static GraphicsFence CreateGraphicsFence(GraphicsFenceType fenceType, SynchronisationStageFlags stage) => default;
        public static void WaitOnAsyncGraphicsFence(GraphicsFence fence) { }
    }
    public struct RenderBuffer { }
    public sealed class LightProbeProxyVolume : Behaviour { }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
        public static bool invertCulling { get; set; }
        /// <summary>
        /// The matrix comes back unchanged, unlike Unity, which adjusts depth range and flipping to
        /// suit the graphics API.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
        public static void Flush() { }
        public static void IssuePluginEvent(IntPtr callback, int eventID) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
    }

    // Immediate-mode GUI: the player loop runs OnGUI once a frame; what a pass draws (label texts, buttons as "[caption]",
    // in order) is the text view's OnGUI part (UiHost.ScreenText); UiHost.Click(caption) presses a button in the next pass.
    // The matrix and colours change nothing shown.
    public static class GUI
    {
        static List<string> s_Drawing = new List<string>();
        internal static List<string> s_Shown = new List<string>(); // the last pass
        static readonly List<string> s_Pressed = new List<string>();
        internal static void BeginPass() => s_Drawing = new List<string>();
        internal static void EndPass() { s_Shown = s_Drawing; s_Pressed.Clear(); }
        /// <summary>Presses the button with this caption in the next pass; false if the last pass drew none.</summary>
        internal static bool Press(string caption)
        {
            // A caption queued twice presses two buttons, but a caption drawn twice in one pass
            // with one press queued returns true only for the first, because Button removes one
            // queued entry per call.
            if (!s_Shown.Contains("[" + caption + "]")) return false;
            s_Pressed.Add(caption);
            return true;
        }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new GUISkin();
        /// <summary>
        /// Blank or whitespace-only labels are not recorded in the pass text.
        /// </summary>
        public static void Label(Rect position, string text) { if (!string.IsNullOrWhiteSpace(text)) s_Drawing.Add(text); }
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, text);
        public static void Label(Rect position, GUIContent content) => Label(position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content?.text);
        public static bool Button(Rect position, string text)
        {
            s_Drawing.Add("[" + text + "]");
            return s_Pressed.Remove(text);
        }
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, text);
        public static bool Button(Rect position, GUIContent content) => Button(position, content?.text);
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true, float imageAspect = 0f) { }
        /// <summary>
        /// The text field, toggle and slider hand back the value passed in, so user input can never
        /// change them, unlike Unity.
        /// </summary>
        public static string TextField(Rect position, string text) => text;
        public static bool Toggle(Rect position, bool value, string text) => value;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
    }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public class GUIContent
    {
        public string text { get; set; }
        public Texture image { get; set; }
        public string tooltip { get; set; }
        public GUIContent() { }
        public GUIContent(string text) => this.text = text;
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public static GUIContent none => new GUIContent("");
    }
    public class GUIStyleState { public Color textColor { get; set; } = Color.white; public Texture2D background { get; set; } }
    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; normal = new GUIStyleState { textColor = other.normal.textColor }; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        /// <summary>
        /// A rough estimate instead of glyph measurement: "Hello" at fontSize 20 gives 5 × 20 × 0.6
        /// = 60 wide and 24 high; a fontSize of 0 counts as 1.
        /// </summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2((content?.text?.Length ?? 0) * Math.Max(1, fontSize) * 0.6f, Math.Max(1, fontSize) * 1.2f);
        public float CalcHeight(GUIContent content, float width) => CalcSize(content).y;
        public static GUIStyle none => new GUIStyle();
    }
    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public Font font { get; set; }
    }
    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) => this.name = name;
        public int fontSize { get; set; } = 16;
        public bool dynamic => true;
        public int lineHeight => (int)(fontSize * 1.2f);
        public string[] fontNames { get; set; } = Array.Empty<string>();
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.FirstOrDefault() ?? "") { fontSize = size };
        public static string[] GetOSInstalledFontNames() => Array.Empty<string>();
        public static string[] GetPathsToOSFonts() => Array.Empty<string>();
        public bool HasCharacter(char c) => true;
    }

    [Serializable]
    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        // Builtin layers plus the ones a host adds with LayerMask.Define.
        static readonly List<string> s_Names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static void Define(int layer, string name) { while (s_Names.Count <= layer) s_Names.Add(""); s_Names[layer] = name; }
        public static int NameToLayer(string layerName) => s_Names.IndexOf(layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < s_Names.Count ? s_Names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public struct FrameTiming
    {
        public ulong frameStartTimestamp;
        public ulong firstSubmitTimestamp;
        public double cpuFrameTime;
        public double cpuMainThreadFrameTime;
        public double cpuMainThreadPresentWaitTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
        public float heightScale, widthScale;
        public uint syncInterval;
    }
    // Frame timings come from the player loop's clock (no GPU time).
    public static class FrameTimingManager
    {
        public static bool IsFeatureEnabled() => true;
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            // At most one entry is filled, whatever numFrames asks for, and the GPU and
            // render-thread times are 0. A frame of 1/60 s gives cpuFrameTime ≈ 16.67 ms, and the
            // timestamp is in microseconds to match the 1,000,000 tick frequency.
            if (timings == null || timings.Length == 0 || numFrames == 0 || Time.frameCount == 0) return 0;
            double ms = Time.unscaledDeltaTime * 1000.0;
            timings[0] = new FrameTiming
            {
                frameStartTimestamp = (ulong)(Time.realtimeSinceStartupAsDouble * 1e6), cpuFrameTime = ms, cpuMainThreadFrameTime = ms,
                cpuRenderThreadFrameTime = 0, gpuFrameTime = 0, heightScale = 1, widthScale = 1, syncInterval = 1,
            };
            return 1;
        }
        public static ulong GetCpuTimerFrequency() => 1_000_000;
        public static ulong GetGpuTimerFrequency() => 1_000_000;
        /// <summary>
        /// A fixed 60 regardless of the display or vSyncCount.
        /// </summary>
        public static float GetVSyncsPerSecond() => 60f;
    }
}
