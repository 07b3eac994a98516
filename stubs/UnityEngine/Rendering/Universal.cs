// Stand-in for URP 17 (UnityEngine.Rendering.Universal) and its render graph (UnityEngine.Rendering.RenderGraphModule):
// passes can be made, configured and enqueued; nothing renders, so nothing records or runs them.
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags] public enum AccessFlags { None = 0, Read = 1, Write = 2, Discard = 4, WriteAll = 6, ReadWrite = 3 }

    public struct TextureHandle
    {
        internal RTHandle m_Handle;
        internal TextureDesc m_Desc;
        internal bool m_Valid;
        public static TextureHandle nullHandle => default;
        public bool IsValid() => m_Valid;
        public static implicit operator RTHandle(TextureHandle texture) => texture.m_Handle;
        public static implicit operator RenderTargetIdentifier(TextureHandle texture) => texture.m_Handle;
        public static implicit operator Texture(TextureHandle texture) => texture.m_Handle?.rt;
    }

    public struct TextureDesc
    {
        public int width, height, slices;
        public GraphicsFormat format;
        public GraphicsFormat depthBufferFormat => format;
        public TextureDimension dimension;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public bool clearBuffer, useMipMap, enableRandomWrite;
        public MSAASamples msaaSamples;
        public Color clearColor;
        public string name;
        public TextureDesc(int width, int height, bool dynamicResolution = false, bool xrReady = false) : this() { this.width = width; this.height = height; slices = 1; dimension = TextureDimension.Tex2D; msaaSamples = MSAASamples.None; }
        public TextureDesc(RenderTextureDescriptor input) : this(input.width, input.height)
        {
            format = input.graphicsFormat != GraphicsFormat.None ? input.graphicsFormat : input.depthStencilFormat;
            slices = input.volumeDepth; dimension = input.dimension; useMipMap = input.useMipMap; enableRandomWrite = input.enableRandomWrite;
        }
    }

    public class RasterCommandBuffer
    {
        internal readonly CommandBuffer m_Cmd = new CommandBuffer();
        public string name => m_Cmd.name;
        public void BeginSample(string name) => m_Cmd.BeginSample(name);
        public void EndSample(string name) => m_Cmd.EndSample(name);
        public void BeginSample(Profiling.CustomSampler sampler) => m_Cmd.BeginSample(sampler);
        public void EndSample(Profiling.CustomSampler sampler) => m_Cmd.EndSample(sampler);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
            => m_Cmd.DrawMesh(mesh, matrix, material, submeshIndex, shaderPass, properties);
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null)
            => m_Cmd.DrawProcedural(matrix, material, shaderPass, topology, vertexCount, instanceCount, properties);
        public void SetGlobalVector(int nameID, Vector4 value) => m_Cmd.SetGlobalVector(nameID, value);
        public void SetGlobalFloat(int nameID, float value) => m_Cmd.SetGlobalFloat(nameID, value);
        public void SetViewport(Rect pixelRect) => m_Cmd.SetViewport(pixelRect);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) => m_Cmd.ClearRenderTarget(clearDepth, clearColor, backgroundColor, depth);
    }
    public class RasterGraphContext
    {
        public RasterCommandBuffer cmd { get; } = new RasterCommandBuffer();
    }
    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void AllowPassCulling(bool value);
        void AllowGlobalStateModification(bool value);
        void SetGlobalTextureAfterPass(in TextureHandle input, int propertyId);
    }
    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }
    sealed class RasterBuilder : IRasterRenderGraphBuilder
    {
        public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) { }
        public void AllowPassCulling(bool value) { }
        public void AllowGlobalStateModification(bool value) { }
        public void SetGlobalTextureAfterPass(in TextureHandle input, int propertyId) { }
        public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) { }
        public void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write) { }
        public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new() { }
        public void Dispose() { }
    }

    public class RenderGraph
    {
        public string name { get; }
        public RenderGraph(string name = "RenderGraph") => this.name = name;
        /// <summary>
        /// The builder's methods are all empty in this stub, so attachments, texture uses and the
        /// render function are dropped and the function never runs; URP records the pass and
        /// invokes that function when the graph executes.
        /// </summary>
        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            return new RasterBuilder();
        }
        public TextureHandle ImportTexture(RTHandle rt) => new TextureHandle
        {
            m_Handle = rt, m_Valid = rt != null,
            m_Desc = rt?.rt != null ? new TextureDesc(rt.rt.descriptor) : default,
        };
        /// <summary>
        /// The handle is marked valid but holds no RTHandle, so its RTHandle and Texture
        /// conversions give null here; URP allocates the texture when the graph runs.
        /// </summary>
        public TextureHandle CreateTexture(in TextureDesc desc) => new TextureHandle { m_Desc = desc, m_Valid = true };
        public TextureDesc GetTextureDesc(TextureHandle texture) => texture.m_Desc;
        /// <summary>
        /// Empty in this stub, so no pass is added; URP adds a pass that blits source into
        /// destination.
        /// </summary>
        public void AddBlitPass(TextureHandle source, TextureHandle destination, Vector2 scale, Vector2 offset, int sourceSlice = 0, int destinationSlice = 0,
            int numSlices = 1, int sourceMip = 0, int destinationMip = 0, int numMips = 1,
            Util.RenderGraphUtils.BlitFilterMode filterMode = Util.RenderGraphUtils.BlitFilterMode.ClampBilinear, string passName = "Blit Pass Utility") { }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule.Util
{
    public static class RenderGraphUtils
    {
        public enum BlitFilterMode { ClampNearest, ClampBilinear }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        BeforeRendering = 0, BeforeRenderingShadows = 50, AfterRenderingShadows = 100, BeforeRenderingPrePasses = 150,
        AfterRenderingPrePasses = 200, BeforeRenderingGbuffer = 210, AfterRenderingGbuffer = 220, BeforeRenderingDeferredLights = 230,
        AfterRenderingDeferredLights = 240, BeforeRenderingOpaques = 250, AfterRenderingOpaques = 300, BeforeRenderingSkybox = 350,
        AfterRenderingSkybox = 400, BeforeRenderingTransparents = 450, AfterRenderingTransparents = 500, BeforeRenderingPostProcessing = 550,
        AfterRenderingPostProcessing = 600, AfterRendering = 1000,
    }
    [Flags] public enum ScriptableRenderPassInput { None = 0, Depth = 1, Normal = 2, Color = 4, Motion = 8 }
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }
    public enum CameraRenderType { Base, Overlay }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum HDRColorBufferPrecision { _32Bits, _64Bits }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }
        public bool requiresIntermediateTexture { get; set; }
        public ScriptableRenderPassInput input { get; private set; }
        public RTHandle colorAttachmentHandle { get; private set; }
        public RTHandle depthAttachmentHandle { get; private set; }
        public string passName { get; set; }
        public ProfilingSampler profilingSampler { get; set; }
        public void ConfigureInput(ScriptableRenderPassInput passInput) => input = passInput;
        public void ConfigureTarget(RTHandle colorAttachment) => colorAttachmentHandle = colorAttachment;
        public void ConfigureTarget(RTHandle colorAttachment, RTHandle depthAttachment) { colorAttachmentHandle = colorAttachment; depthAttachmentHandle = depthAttachment; }
        /// <summary>
        /// Both arguments are ignored in this stub; URP keeps the clear flag and color for the
        /// pass.
        /// </summary>
        public void ConfigureClear(ClearFlag clearFlag, Color clearColor) { }
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
        public virtual void OnCameraSetup(CommandBuffer cmd, ref RenderingData renderingData) { }
        public virtual void Configure(CommandBuffer cmd, RenderTextureDescriptor cameraTextureDescriptor) { }
        public virtual void Execute(ScriptableRenderContext context, ref RenderingData renderingData) { }
        public virtual void OnCameraCleanup(CommandBuffer cmd) { }
        public virtual void FrameCleanup(CommandBuffer cmd) { }
    }
    public class ProfilingSampler
    {
        public string name { get; }
        public ProfilingSampler(string name) => this.name = name;
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
        public abstract void Create();
        public abstract void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData);
    }

    public abstract class ScriptableRenderer
    {
        readonly List<ScriptableRenderPass> m_Queued = new List<ScriptableRenderPass>();
        public RTHandle cameraColorTargetHandle { get; internal set; }
        public RTHandle cameraDepthTargetHandle { get; internal set; }
        public void EnqueuePass(ScriptableRenderPass pass) { if (pass != null) m_Queued.Add(pass); }
        /// <summary>Passes enqueued since the last frame of rendering (nothing renders here, so they stay listed).</summary>
        public IReadOnlyList<ScriptableRenderPass> enqueuedPasses => m_Queued;
    }
    public sealed class UniversalRenderer : ScriptableRenderer
    {
        public static TextureHandle CreateRenderGraphTexture(RenderGraph renderGraph, RenderTextureDescriptor desc, string name, bool clear,
            FilterMode filterMode = FilterMode.Point, TextureWrapMode wrapMode = TextureWrapMode.Clamp)
            => renderGraph.CreateTexture(new TextureDesc(desc) { name = name, clearBuffer = clear, filterMode = filterMode, wrapMode = wrapMode });
    }

    public struct CameraData
    {
        public Camera camera;
        public RenderTextureDescriptor cameraTargetDescriptor;
        public ScriptableRenderer renderer;
        public bool requiresDepthTexture, requiresOpaqueTexture, isSceneViewCamera;
        public CameraRenderType renderType;
    }
    public struct RenderingData
    {
        public CameraData cameraData;
    }
    public class UniversalCameraData : ContextItem
    {
        public Camera camera;
        public RenderTextureDescriptor cameraTargetDescriptor;
        public ScriptableRenderer renderer;
        public bool requiresDepthTexture, isHdrEnabled;
        public override void Reset() { camera = null; renderer = null; cameraTargetDescriptor = default; }
    }
    public class UniversalResourceData : ContextItem
    {
        public TextureHandle activeColorTexture { get; set; }
        public TextureHandle activeDepthTexture { get; set; }
        public TextureHandle cameraColor { get; set; }
        public TextureHandle cameraDepth { get; set; }
        public TextureHandle cameraDepthTexture { get; set; }
        public TextureHandle cameraOpaqueTexture { get; set; }
        public override void Reset() { activeColorTexture = activeDepthTexture = cameraColor = cameraDepth = cameraDepthTexture = cameraOpaqueTexture = default; }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        static readonly UniversalRenderer s_Renderer = new UniversalRenderer();
        /// <summary>
        /// Every camera gets the same static renderer in this stub; URP returns the renderer that
        /// the pipeline asset assigns to the camera.
        /// </summary>
        public ScriptableRenderer scriptableRenderer => s_Renderer;
        public CameraRenderType renderType { get; set; }
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        /// <summary>
        /// UsePipelineSettings reads as false in this stub; URP then falls back to the pipeline
        /// asset's opaque-texture setting.
        /// </summary>
        public bool requiresColorTexture { get => requiresColorOption == CameraOverrideOption.On; set => requiresColorOption = value ? CameraOverrideOption.On : CameraOverrideOption.Off; }
        /// <summary>
        /// UsePipelineSettings reads as false in this stub; URP then falls back to the pipeline
        /// asset's depth-texture setting.
        /// </summary>
        public bool requiresDepthTexture { get => requiresDepthOption == CameraOverrideOption.On; set => requiresDepthOption = value ? CameraOverrideOption.On : CameraOverrideOption.Off; }
        public AntialiasingMode antialiasing { get; set; }
        public bool stopNaN { get; set; }
        public bool dithering { get; set; }
        public List<Camera> cameraStack { get; } = new List<Camera>();
        /// <summary>
        /// The index is ignored in this stub; URP switches the camera to that renderer from the
        /// pipeline asset's list.
        /// </summary>
        public void SetRenderer(int index) { }
    }
    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public bool supportsHDR { get; set; } = true;
        public HDRColorBufferPrecision hdrColorBufferPrecision { get; set; } = HDRColorBufferPrecision._32Bits;
        public int msaaSampleCount { get; set; } = 1;
        public float renderScale { get; set; } = 1f;
        public bool supportsCameraDepthTexture { get; set; }
        public bool supportsCameraOpaqueTexture { get; set; }
    }
    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        public class SingleCameraRequest
        {
            public RenderTexture destination;
            public int mipLevel;
            public CubemapFace face = CubemapFace.Unknown;
            public int slice;
        }
    }

    public class RenderGraphSettings : IRenderPipelineGraphicsSettings
    {
        public bool enableRenderCompatibilityMode { get; set; }
    }

    public static class RenderingUtils
    {
        public static bool ReAllocateHandleIfNeeded(ref RTHandle handle, ref RenderTextureDescriptor descriptor, FilterMode filterMode = FilterMode.Point,
            TextureWrapMode wrapMode = TextureWrapMode.Repeat, int anisoLevel = 1, float mipMapBias = 0, string name = "")
        {
            var rt = handle?.rt;
            // Only width, height and graphics format decide reuse in this stub; URP also compares
            // the rest of the descriptor and the filter, wrap, aniso, mip bias and name settings
            // before it keeps the handle.
            if (rt != null && rt.width == descriptor.width && rt.height == descriptor.height && rt.graphicsFormat == descriptor.graphicsFormat) return false;
            handle?.Release();
            handle = RTHandles.Alloc(descriptor, filterMode, wrapMode, false, anisoLevel, mipMapBias, name);
            return true;
        }
    }
}
