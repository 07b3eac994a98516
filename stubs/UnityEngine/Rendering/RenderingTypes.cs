// Stand-in for the Unity engine (UnityEngine.Rendering): command buffers, GPU readback, pipeline hooks and the enums
// scripts name. Commands are accepted and dropped (nothing draws); readbacks complete at once with zeroed data.
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum GraphicsDeviceType { OpenGLES2 = 8, Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Switch = 22, WebGPU = 25 }
    public enum BuiltinRenderTextureType { None = 0, CameraTarget = -1, CurrentActive = 1, Depth = 3, DepthNormals = 4, MotionVectors = 10 }
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
    public enum GraphicsFenceType { AsyncQueueSynchronisation, CPUSynchronisation }
    [Flags] public enum SynchronisationStageFlags { VertexProcessing = 1, PixelProcessing = 2, ComputeProcessing = 4, AllGPUOperations = 7 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    [Flags] public enum ClearFlag { None = 0, Color = 1, Depth = 2, Stencil = 4, DepthStencil = 6, ColorStencil = 5, All = 7 }
    public enum RenderTextureSubElement { Color, Depth, Stencil, Default }
    public enum RenderBufferLoadAction { Load, Clear, DontCare }
    public enum RenderBufferStoreAction { Store, Resolve, StoreAndResolve, DontCare }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeForwardOpaque = 4, AfterForwardOpaque = 5, BeforeSkybox = 10, AfterSkybox = 11, BeforeImageEffects = 12, AfterEverything = 18 }
    public enum OpaqueSortMode { Default, FrontToBack, NoDistanceSort }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
    }
    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0; firstVertex = 0; vertexCount = 0; bounds = default; }
    }
    public readonly struct LocalKeyword
    {
        public string name { get; }
        public LocalKeyword(Shader shader, string name) => this.name = name;
    }
    public struct ScriptableCullingParameters { }

    public struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        readonly object m_Target; readonly int m_Id; readonly BuiltinRenderTextureType m_Type;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { m_Type = type; m_Id = 0; m_Target = null; }
        public RenderTargetIdentifier(int nameID) { m_Id = nameID; m_Type = BuiltinRenderTextureType.None; m_Target = null; }
        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }
        public RenderTargetIdentifier(Texture tex) { m_Target = tex; m_Id = 0; m_Type = BuiltinRenderTextureType.None; }
        /// <summary>
        /// mipLevel, face and depthSlice are dropped, so the result equals rt. Unity encodes them
        /// in the identifier.
        /// </summary>
        public RenderTargetIdentifier(RenderTargetIdentifier rt, int mipLevel, CubemapFace face = CubemapFace.Unknown, int depthSlice = 0) => this = rt;
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RTHandle handle) => handle == null ? default : new RenderTargetIdentifier(handle.rt);
        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) => a.Equals(b);
        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !a.Equals(b);
        public bool Equals(RenderTargetIdentifier o) => ReferenceEquals(m_Target, o.m_Target) && m_Id == o.m_Id && m_Type == o.m_Type;
        public override bool Equals(object o) => o is RenderTargetIdentifier r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(m_Target, m_Id, m_Type);
    }

    public struct GraphicsFence
    {
        /// <summary>
        /// A fence here has always passed.
        /// </summary>
        public bool passed => true;
    }

    // Commands are recorded by name only (sizeInBytes grows) and never executed.
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public int sizeInBytes { get; private set; }
        /// <summary>
        /// Each recorded command adds a fixed 16 bytes, whatever its arguments.
        /// </summary>
        void Rec() => sizeInBytes += 16;
        public CommandBuffer() { }
        public void Clear() => sizeInBytes = 0;
        public void Release() { }
        public void Dispose() { }
        public void BeginSample(string name) => Rec();
        public void EndSample(string name) => Rec();
        public void BeginSample(Profiling.CustomSampler sampler) => Rec();
        public void EndSample(Profiling.CustomSampler sampler) => Rec();
        public void SetRenderTarget(RenderTargetIdentifier rt) => Rec();
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) => Rec();
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth, int mipLevel, CubemapFace cubemapFace, int depthSlice) => Rec();
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel) => Rec();
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace) => Rec();
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace, int depthSlice) => Rec();
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => Rec();
        public void SetRenderTarget(RenderTargetIdentifier rt, RenderBufferLoadAction load, RenderBufferStoreAction store) => Rec();
        public void SetViewport(Rect pixelRect) => Rec();
        public void EnableScissorRect(Rect scissor) => Rec();
        public void DisableScissorRect() => Rec();
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) => Rec();
        public void ClearRenderTarget(RTClearFlags clearFlags, Color backgroundColor, float depth = 1f, uint stencil = 0) => Rec();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) => Rec();
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) => Rec();
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => Rec();
        public void Blit(Texture source, RenderTargetIdentifier dest) => Rec();
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Rec();
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass = -1) => Rec();
        public void CopyTexture(RenderTargetIdentifier src, RenderTargetIdentifier dst) => Rec();
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, RenderTargetIdentifier dst, int dstElement) => Rec();
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, int srcMip, RenderTargetIdentifier dst, int dstElement, int dstMip) => Rec();
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            RenderTargetIdentifier dst, int dstElement, int dstMip, int dstX, int dstY) => Rec();
        public void GenerateMips(RenderTargetIdentifier rt) => Rec();
        public void GenerateMips(RenderTexture rt) => Rec();
        /// <summary>
        /// The texture setters only count the command and change no global state, unlike the
        /// vector, float, integer, matrix and color setters below.
        /// </summary>
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => Rec();
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Rec();
        /// <summary>
        /// Global values are applied at once while recording, even if the buffer never runs,
        /// whereas Unity applies them only when the buffer executes.
        /// </summary>
        public void SetGlobalVector(string name, Vector4 value) { Rec(); Shader.SetGlobalVector(name, value); }
        public void SetGlobalVector(int nameID, Vector4 value) { Rec(); Shader.SetGlobalVector(nameID, value); }
        public void SetGlobalFloat(int nameID, float value) { Rec(); Shader.SetGlobalFloat(nameID, value); }
        public void SetGlobalFloat(string name, float value) { Rec(); Shader.SetGlobalFloat(name, value); }
        public void SetGlobalInteger(int nameID, int value) { Rec(); Shader.SetGlobalInteger(nameID, value); }
        public void SetGlobalInteger(string name, int value) { Rec(); Shader.SetGlobalInteger(name, value); }
        public void SetGlobalInt(int nameID, int value) { Rec(); Shader.SetGlobalInt(nameID, value); }
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) { Rec(); Shader.SetGlobalMatrix(nameID, value); }
        public void SetGlobalColor(int nameID, Color value) { Rec(); Shader.SetGlobalColor(nameID, value); }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Rec();
        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc, FilterMode filter = FilterMode.Point) => Rec();
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer = 0, FilterMode filter = FilterMode.Point) => Rec();
        public void ReleaseTemporaryRT(int nameID) => Rec();
        public GraphicsFence CreateGraphicsFence(GraphicsFenceType fenceType, SynchronisationStageFlags stage) { Rec(); return default; }
        public GraphicsFence CreateAsyncGraphicsFence(SynchronisationStageFlags stage = SynchronisationStageFlags.PixelProcessing) { Rec(); return default; }
        public void WaitOnAsyncGraphicsFence(GraphicsFence fence) => Rec();
        /// <summary>
        /// The callback runs right away, during recording, with a finished request. Unity calls it
        /// only after the GPU has executed the buffer.
        /// </summary>
        public void RequestAsyncReadback(Texture src, Action<AsyncGPUReadbackRequest> callback) { Rec(); callback?.Invoke(AsyncGPUReadback.Request(src)); }
        public void RequestAsyncReadback(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback) { Rec(); callback?.Invoke(AsyncGPUReadback.Request(src, mipIndex)); }
        public void RequestAsyncReadback(Texture src, int mipIndex, GraphicsFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) { Rec(); callback?.Invoke(AsyncGPUReadback.Request(src, mipIndex, dstFormat)); }
        public void RequestAsyncReadback(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, Action<AsyncGPUReadbackRequest> callback)
        { Rec(); callback?.Invoke(AsyncGPUReadback.Request(src, mipIndex, x, width, y, height, z, depth)); }
        public void RequestAsyncReadback(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, GraphicsFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        { Rec(); callback?.Invoke(AsyncGPUReadback.Request(src, mipIndex, x, width, y, height, z, depth, dstFormat)); }
        /// <summary>
        /// output is never written here, while Unity fills it with the read-back data.
        /// </summary>
        public void RequestAsyncReadbackIntoNativeArray<T>(ref NativeArray<T> output, Texture src, Action<AsyncGPUReadbackRequest> callback) where T : struct
        { Rec(); callback?.Invoke(AsyncGPUReadback.RequestIntoNativeArray(ref output, src)); }
        public void RequestAsyncReadbackIntoNativeArray<T>(ref NativeArray<T> output, Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback) where T : struct
        { Rec(); callback?.Invoke(AsyncGPUReadback.RequestIntoNativeArray(ref output, src, mipIndex)); }
        public void RequestAsyncReadbackIntoNativeArray<T>(ref NativeArray<T> output, Texture src, int mipIndex, GraphicsFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) where T : struct
        { Rec(); callback?.Invoke(AsyncGPUReadback.RequestIntoNativeArray(ref output, src, mipIndex, dstFormat)); }
        public void RequestAsyncReadbackIntoNativeArray<T>(ref NativeArray<T> output, Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, GraphicsFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) where T : struct
        { Rec(); callback?.Invoke(AsyncGPUReadback.RequestIntoNativeArray(ref output, src, mipIndex, x, width, y, height, z, depth, dstFormat)); }
        public void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data) => Rec();
        public void IssuePluginEvent(IntPtr callback, int eventID) => Rec();
        public void DispatchCompute(ComputeShader shader, int kernel, int x, int y, int z) => Rec();
        /// <summary>
        /// Unlike the other commands, this one adds nothing to sizeInBytes.
        /// </summary>
        public void SetExecutionFlags(CommandBufferExecutionFlags flags) { }
    }
    [Flags] public enum RTClearFlags { None = 0, Color = 1, Depth = 2, Stencil = 4, All = 7 }
    [Flags] public enum CommandBufferExecutionFlags { None = 0, AsyncCompute = 2 }

    public static class CommandBufferPool
    {
        public static CommandBuffer Get() => new CommandBuffer();
        public static CommandBuffer Get(string name) => new CommandBuffer { name = name };
        /// <summary>
        /// Get always builds a new buffer and Release only clears it, so nothing is pooled or
        /// reused.
        /// </summary>
        public static void Release(CommandBuffer buffer) => buffer?.Clear();
    }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] m_Data;
        public bool done => true;
        public bool hasError { get; internal set; }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public int depth { get; internal set; }
        public int layerCount => Math.Max(1, depth);
        public int layerDataSize { get; internal set; }
        public bool forcePlayerLoopUpdate { get; set; }
        public void Update() { }
        public void WaitForCompletion() { }
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
            // The array is zeroed and the layer argument is ignored. Its length is the stored
            // bytes divided by the element size and by the layer count; for example, a 4×2 request
            // in R8G8B8A8_UNorm stores 32 bytes, so GetData<Color32> gives 8 elements.
            var arr = new T[(m_Data?.Length ?? 0) / Math.Max(1, size) / layerCount];
            return new NativeArray<T>(arr, Allocator.None);
        }
    }

    public static class AsyncGPUReadback
    {
        static AsyncGPUReadbackRequest Make(int w, int h, int d, GraphicsFormat f)
        {
            // mipIndex and the x/y/z offsets are ignored, so a texture request always uses the
            // full base size. A format of None is sized as R8G8B8A8_UNorm.
            int bytes = w * h * (int)GraphicsFormatUtility.GetBlockSize(f == GraphicsFormat.None ? GraphicsFormat.R8G8B8A8_UNorm : f);
            return new AsyncGPUReadbackRequest { width = w, height = h, depth = Math.Max(1, d), layerDataSize = bytes, m_Data = new byte[bytes * Math.Max(1, d)] };
        }
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
            => Done(Make(src?.width ?? 0, src?.height ?? 0, 1, src?.graphicsFormat ?? GraphicsFormat.None), callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, GraphicsFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
            => Done(Make(src?.width ?? 0, src?.height ?? 0, 1, dstFormat), callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, Action<AsyncGPUReadbackRequest> callback = null)
            => Done(Make(width, height, depth, src?.graphicsFormat ?? GraphicsFormat.None), callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, GraphicsFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
            => Done(Make(width, height, depth, dstFormat), callback);
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
            => Done(new AsyncGPUReadbackRequest { width = src.count * src.stride, height = 1, depth = 1, m_Data = new byte[src.count * src.stride] }, callback);
        public static AsyncGPUReadbackRequest RequestIntoNativeArray<T>(ref NativeArray<T> output, Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null) where T : struct
            => Done(Make(src?.width ?? 0, src?.height ?? 0, 1, src?.graphicsFormat ?? GraphicsFormat.None), callback);
        public static AsyncGPUReadbackRequest RequestIntoNativeArray<T>(ref NativeArray<T> output, Texture src, int mipIndex, GraphicsFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null) where T : struct
            => Done(Make(src?.width ?? 0, src?.height ?? 0, 1, dstFormat), callback);
        public static AsyncGPUReadbackRequest RequestIntoNativeArray<T>(ref NativeArray<T> output, Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, GraphicsFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null) where T : struct
            => Done(Make(width, height, depth, dstFormat), callback);
        static AsyncGPUReadbackRequest Done(AsyncGPUReadbackRequest r, Action<AsyncGPUReadbackRequest> cb) { cb?.Invoke(r); return r; }
        public static void WaitAllRequests() { }
    }

    public struct ScriptableRenderContext
    {
        /// <summary>
        /// Executing does nothing: recorded draws are lost, and global values were already set
        /// during recording.
        /// </summary>
        public void ExecuteCommandBuffer(CommandBuffer cb) { }
        public void ExecuteCommandBufferAsync(CommandBuffer cb, ComputeQueueType queueType) { }
        public void Submit() { }
        public void DrawSkybox(Camera camera) { }
    }
    public enum ComputeQueueType { Default, Background, Urgent }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// No code in this class raises these events, and C# allows only the class itself to raise
        /// them, so handlers are never called.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static RenderPipeline currentPipeline { get; internal set; }
    }

    // The project's pipeline (URP) takes a single-camera request into a render texture; it is accepted and rendered
    // as every frame here is: nothing is drawn into the texture.
    public abstract class RenderPipeline
    {
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data)
            => camera != null && data is Universal.UniversalRenderPipeline.SingleCameraRequest;
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            if (!SupportsRenderRequest(camera, data) || (data as Universal.UniversalRenderPipeline.SingleCameraRequest).destination == null)
                Debug.LogError("RenderPipeline.SubmitRenderRequest: the render request is not supported or has no destination");
        }
    }
    public abstract class RenderPipelineAsset : ScriptableObject
    {
        public virtual Type pipelineType => null;
    }
    public interface IRenderPipelineGraphicsSettings { }
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        static readonly Dictionary<Type, object> s_Settings = new Dictionary<Type, object>();
        public static T GetRenderPipelineSettings<T>() where T : class, IRenderPipelineGraphicsSettings
        {
            // The first request creates an instance, using a non-public constructor if needed, and
            // caches it per type; Unity returns the settings of the active pipeline.
            if (!s_Settings.TryGetValue(typeof(T), out var s)) s_Settings[typeof(T)] = s = Activator.CreateInstance(typeof(T), true);
            return (T)s;
        }
        public static bool TryGetRenderPipelineSettings<T>(out T settings) where T : class, IRenderPipelineGraphicsSettings
        { settings = GetRenderPipelineSettings<T>(); return true; }
    }

    public class Volume : MonoBehaviour
    {
        public float weight = 1f;
        public float priority;
        public bool isGlobal = true;
        public float blendDistance;
    }

    public class RTHandle
    {
        public RenderTexture rt { get; internal set; }
        public string name => rt?.name;
        public Vector2Int referenceSize => new Vector2Int(rt?.width ?? 0, rt?.height ?? 0);
        public RenderTargetIdentifier nameID => new RenderTargetIdentifier(rt);
        public void Release() { rt?.Release(); rt = null; }
        public static implicit operator RenderTexture(RTHandle handle) => handle?.rt;
        public static implicit operator Texture(RTHandle handle) => handle?.rt;
    }
    public static class RTHandles
    {
        public static RTHandle Alloc(RenderTexture tex) => new RTHandle { rt = tex };
        public static RTHandle Alloc(Texture tex) => new RTHandle { rt = tex as RenderTexture };
        /// <summary>
        /// The identifier is dropped, so the handle has no rt and converts to a default identifier,
        /// unlike Unity, which wraps the identifier.
        /// </summary>
        public static RTHandle Alloc(RenderTargetIdentifier id) => new RTHandle();
        public static RTHandle Alloc(RenderTargetIdentifier id, string name) => new RTHandle();
        /// <summary>
        /// Only size, slices, depth bits, color format, dimension, mip use, random write, filter,
        /// wrap and name are kept; MSAA, aniso, mip bias, memoryless and the other flags are
        /// ignored.
        /// </summary>
        public static RTHandle Alloc(int width, int height, int slices = 1, DepthBits depthBufferBits = DepthBits.None, GraphicsFormat colorFormat = GraphicsFormat.R8G8B8A8_SRGB,
            FilterMode filterMode = FilterMode.Point, TextureWrapMode wrapMode = TextureWrapMode.Repeat, TextureDimension dimension = TextureDimension.Tex2D,
            bool enableRandomWrite = false, bool useMipMap = false, bool autoGenerateMips = true, bool isShadowMap = false, int anisoLevel = 1, float mipMapBias = 0f,
            MSAASamples msaaSamples = MSAASamples.None, bool bindTextureMS = false, bool useDynamicScale = false, RenderTextureMemoryless memoryless = RenderTextureMemoryless.None, string name = "")
            => new RTHandle { rt = new RenderTexture(new RenderTextureDescriptor(width, height, colorFormat, (int)depthBufferBits) { dimension = dimension, volumeDepth = slices, useMipMap = useMipMap, enableRandomWrite = enableRandomWrite }) { name = name, filterMode = filterMode, wrapMode = wrapMode } };
        public static RTHandle Alloc(in RenderTextureDescriptor desc, FilterMode filterMode = FilterMode.Point, TextureWrapMode wrapMode = TextureWrapMode.Repeat, bool isShadowMap = false, int anisoLevel = 1, float mipMapBias = 0f, string name = "")
            => new RTHandle { rt = new RenderTexture(desc) { name = name, filterMode = filterMode, wrapMode = wrapMode } };
        public static void Release(RTHandle handle) => handle?.Release();
    }
    public enum DepthBits { None = 0, Depth8 = 8, Depth16 = 16, Depth24 = 24, Depth32 = 32 }
    public enum MSAASamples { None = 1, MSAA2x = 2, MSAA4x = 4, MSAA8x = 8 }

    public static class CoreUtils
    {
        public static Material CreateEngineMaterial(string shaderPath) => CreateEngineMaterial(Shader.Find(shaderPath));
        public static Material CreateEngineMaterial(Shader shader) => shader == null ? null : new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        public static void Destroy(Object obj) { if (obj != null) Object.Destroy(obj); }
        /// <summary>
        /// clearFlag, mip, face and slice are dropped, so no clear is recorded, whereas Unity also
        /// clears by clearFlag.
        /// </summary>
        public static void SetRenderTarget(CommandBuffer cmd, RenderTargetIdentifier buffer, ClearFlag clearFlag = ClearFlag.None, int miplevel = 0, CubemapFace cubemapFace = CubemapFace.Unknown, int depthSlice = -1) => cmd.SetRenderTarget(buffer);
        public static void SetRenderTarget(CommandBuffer cmd, RTHandle buffer, ClearFlag clearFlag = ClearFlag.None, int miplevel = 0, CubemapFace cubemapFace = CubemapFace.Unknown, int depthSlice = -1) => cmd.SetRenderTarget(buffer);
        public static void SetRenderTarget(CommandBuffer cmd, RTHandle colorBuffer, RTHandle depthBuffer, ClearFlag clearFlag = ClearFlag.None, int miplevel = 0, CubemapFace cubemapFace = CubemapFace.Unknown, int depthSlice = -1) => cmd.SetRenderTarget(colorBuffer, depthBuffer);
        public static void SetRenderTarget(CommandBuffer cmd, RTHandle buffer, ClearFlag clearFlag, Color clearColor, int miplevel = 0, CubemapFace cubemapFace = CubemapFace.Unknown, int depthSlice = -1) => cmd.SetRenderTarget(buffer);
    }

    public static class Blitter
    {
        /// <summary>
        /// The Blitter methods do nothing at all, not even adding to the buffer's sizeInBytes.
        /// </summary>
        public static void BlitCameraTexture(CommandBuffer cmd, RTHandle source, RTHandle destination) { }
        public static void BlitCameraTexture(CommandBuffer cmd, RTHandle source, RTHandle destination, Material material, int pass) { }
        public static void BlitCameraTexture(CommandBuffer cmd, RTHandle source, RTHandle destination, float mipLevel = 0f, bool bilinear = false) { }
        public static void BlitTexture(CommandBuffer cmd, RTHandle source, Vector4 scaleBias, Material material, int pass) { }
    }

    // URP 17's per-frame data container.
    public abstract class ContextItem { public abstract void Reset(); }
    public class ContextContainer : IDisposable
    {
        readonly Dictionary<Type, ContextItem> m_Items = new Dictionary<Type, ContextItem>();
        public T Get<T>() where T : ContextItem, new() => m_Items.TryGetValue(typeof(T), out var i) ? (T)i : throw new InvalidOperationException($"Type {typeof(T).FullName} has not been created yet.");
        public T GetOrCreate<T>() where T : ContextItem, new() { if (!m_Items.TryGetValue(typeof(T), out var i)) m_Items[typeof(T)] = i = new T(); return (T)i; }
        public T Create<T>() where T : ContextItem, new() { var i = new T(); m_Items[typeof(T)] = i; return i; }
        public bool Contains<T>() where T : ContextItem, new() => m_Items.ContainsKey(typeof(T));
        public void Dispose() { foreach (var i in m_Items.Values) i.Reset(); m_Items.Clear(); }
    }
}

namespace UnityEngine
{
    public sealed class ComputeShader : Object
    {
        /// <summary>
        /// Every kernel name resolves to index 0 and counts as present; the setters and Dispatch do
        /// nothing.
        /// </summary>
        public int FindKernel(string name) => 0;
        public bool HasKernel(string name) => true;
        public void SetFloat(string name, float val) { }
        public void SetInt(string name, int val) { }
        public void SetVector(string name, Vector4 val) { }
        public void SetTexture(int kernelIndex, string name, Texture texture) { }
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { }
        public void Dispatch(int kernelIndex, int x, int y, int z) { }
    }
}
