/*
 * Draws the river mesh's gas, and an optional glow mesh, with Universal Render Pipeline passes,
 * either straight into the camera's active color target at full resolution or through a
 * half-resolution chain. That chain downsamples to nearest opaque depth, draws gas into a cleared
 * half-size color texture, then composites it back with depth awareness. The constructor clones
 * only the materials the chosen mode needs, and RecordRenderGraph can demote a half-resolution
 * decision to full resolution for the current camera, reporting each decision to the owner. A
 * nested pass, enqueued through EnqueueStarDensity, records the same geometry with shader pass 1
 * into a sky star-density texture before the skybox, without bumping the owner's draw counters.
 * OnCameraSetup and Execute draw only in render-graph compatibility mode, and Dispose destroys the
 * cloned materials so nothing draws afterwards.
 */
#nullable disable
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace ALRALOR.Game.Fields
{
    /// <summary>
    /// Render pass for the RiverD river geometry: gas and optional glow,
    /// drawn at full resolution or via a half-resolution depth-aware composite.
    /// </summary>
    public sealed class PlasmaRiverDRenderPass : ScriptableRenderPass, System.IDisposable
    {
        /// <summary>
        /// Trace also stamps this event on every non-density sample.
        /// </summary>
        internal const RenderPassEvent PassEvent = RenderPassEvent.BeforeRenderingTransparents;
        /// <summary>
        /// Shader pass used by the gas and composite materials when writing star density; the depth
        /// pass always uses pass 0.
        /// </summary>
        private const int StarDensityPassIndex = 1;
        /// <summary>
        /// Published globally after the half-depth pass so the gas and glow shaders can sample the
        /// nearest-depth guide.
        /// </summary>
        private static readonly int LowDepthId = Shader.PropertyToID("_RiverDDepth");
        /// <summary>
        /// Published globally after the half-resolution gas pass so the composite shader can read
        /// it.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_RiverDColor");
        private static readonly int StarMaskZTestId = Shader.PropertyToID("_StarMaskZTest");

        private readonly PlasmaRiverVisualRenderer owner;
        private readonly Mesh mesh;
        private readonly Mesh glowMesh;
        private readonly Matrix4x4 matrix;
        private readonly MaterialPropertyBlock properties;
        /// <summary>
        /// Cloned materials owned by this pass; each stays null when the mode does not need it, and
        /// OwnedMaterialCount and Dispose rely on that.
        /// </summary>
        private Material gas;
        private Material depth;
        private Material composite;
        private Material glow;
        private bool disposed;
        /// <summary>
        /// Set only by OnCameraSetup in compatibility mode; Execute draws nothing while it is
        /// false.
        /// </summary>
        private bool compatibleTargetsReady;
        /// <summary>
        /// Static, so across all instances only the first unavailable reason is logged.
        /// </summary>
        private static bool unavailableReported;

        /// <summary>
        /// Per-pass payload handed to the static Draw. Service selects a fullscreen-triangle draw
        /// (depth or composite) instead of a mesh draw, and CountDraws is false for star-density
        /// passes so the owner's counters stay unchanged.
        /// </summary>
        private sealed class Data
        {
            public PlasmaRiverDRenderPass Invocation;
            public Material Material;
            public bool Service;
            public int ShaderPass;
            public bool CountDraws;
            public DopplerRenderSample Sample;
        }

        /// <summary>
        /// Caches the imported star-density texture. After Reset the next RecordStarDensity imports
        /// the handle again; until then later calls reuse it.
        /// </summary>
        private sealed class CameraStarDensity : ContextItem
        {
            public TextureHandle Layer;

            public override void Reset() { Layer = TextureHandle.nullHandle; }
        }

        /// <summary>
        /// Before-skybox wrapper that delegates recording to RecordStarDensity. Because it is built
        /// at enqueue time, its depth-input request follows the Decision current at that moment,
        /// which may already have been demoted.
        /// </summary>
        private sealed class StarDensityPass : ScriptableRenderPass
        {
            private readonly PlasmaRiverDRenderPass invocation;

            public StarDensityPass(PlasmaRiverDRenderPass invocation)
            {
                this.invocation = invocation;
                renderPassEvent = RenderPassEvent.BeforeRenderingSkybox;
                if (invocation.Decision.Mode == PlasmaRiverDRenderMode.HalfDepthComposite)
                    ConfigureInput(ScriptableRenderPassInput.Depth);
            }

            public override void RecordRenderGraph(RenderGraph graph, ContextContainer frameData)
            {
                invocation.RecordStarDensity(graph, frameData);
            }
        }

        public Camera Camera { get; }
        public PlasmaRiverDRenderDecision Decision { get; private set; }
        /// <summary>
        /// Unavailable gives 0, full resolution gives 1 (2 with glow), and half-depth composite
        /// gives 3 (4 with glow).
        /// </summary>
        public int OwnedMaterialCount =>
            (gas != null ? 1 : 0)
            + (depth != null ? 1 : 0)
            + (composite != null ? 1 : 0)
            + (glow != null ? 1 : 0);

        /// <summary>
        /// A new StarDensityPass is created on every call while drawing is possible.
        /// </summary>
        internal void EnqueueStarDensity(ScriptableRenderer renderer)
        {
            if (CanDraw)
                renderer.EnqueuePass(new StarDensityPass(this));
        }

        public PlasmaRiverDRenderPass(
            PlasmaRiverVisualRenderer owner,
            Camera camera,
            Mesh mesh,
            Matrix4x4 matrix,
            Material source,
            MaterialPropertyBlock properties,
            Shader depthShader,
            Shader compositeShader,
            PlasmaRiverDRenderDecision decision,
            Mesh glowMesh = null,
            Material glowSource = null)
        {
            this.glowMesh = glowMesh;
            this.owner = owner;
            Camera = camera;
            this.mesh = mesh;
            this.matrix = matrix;
            Decision = decision;
            this.properties = properties;
            renderPassEvent = PassEvent;

            // In Unavailable mode no materials are created, so gas stays null and CanDraw is false for the
            // lifetime of this pass.
            if (decision.Mode == PlasmaRiverDRenderMode.Unavailable)
            {
                ReportUnavailable(decision.Reason);
                return;
            }

            // Gas is cloned so that keyword and _StarMaskZTest changes never reach the shared
            // source material.
            gas = new Material(source)
            {
                hideFlags = HideFlags.DontSave,
                name = "RiverD invocation gas",
            };
            // Glow is cloned only when both its mesh and its source material exist; otherwise Draw
            // and Execute skip the glow draw.
            if (glowMesh != null && glowSource != null)
            {
                glow = new Material(glowSource)
                {
                    hideFlags = HideFlags.DontSave,
                    name = "RiverD invocation glow",
                };
            }

            // Full resolution needs only gas and glow, so construction stops here.
            if (decision.Mode != PlasmaRiverDRenderMode.HalfDepthComposite)
                return;
            depth = new Material(depthShader)
            {
                hideFlags = HideFlags.DontSave,
                name = "RiverD invocation depth",
            };
            composite = new Material(compositeShader)
            {
                hideFlags = HideFlags.DontSave,
                name = "RiverD invocation composite",
            };
            // The half-resolution chain attaches the camera color as a render-graph texture, so an
            // intermediate texture and the depth input are requested.
            requiresIntermediateTexture = true;
            ConfigureInput(ScriptableRenderPassInput.Depth);
        }

        /// <summary>
        /// Logs at most once per process, no matter which instance or reason comes first.
        /// </summary>
        private static void ReportUnavailable(string reason)
        {
            if (unavailableReported) return;
            unavailableReported = true;
            Debug.LogError($"[RiverD] FAIL видимости: {reason}");
        }

        /// <summary>
        /// Only gathers capability flags; choosing the mode is left to the caller. RenderGraph and
        /// SceneDepth are set together, and only when RenderGraphSettings exist with compatibility
        /// mode off. CompatibleAttachments is probed on a copy of the camera's target texture
        /// descriptor (or a 1x1 one) forced to single-sample RGBA16F with D32 depth, and it
        /// requires a non-stereo camera, a 2D single-slice texture and an MSAA query answering 1.
        /// </summary>
        public static PlasmaRiverDCapabilities GetCapabilities(
            Material gas, Shader depth, Shader composite, Camera camera)
        {
            var capabilities = PlasmaRiverDCapabilities.None;
            if (gas != null && gas.shader.isSupported)
                capabilities |= PlasmaRiverDCapabilities.Gas;
            if (camera != null)
                capabilities |= PlasmaRiverDCapabilities.ActiveTargets;
            var graphSettings = GraphicsSettings.GetRenderPipelineSettings<RenderGraphSettings>();
            if (graphSettings != null && !graphSettings.enableRenderCompatibilityMode)
                capabilities |= PlasmaRiverDCapabilities.RenderGraph
                    | PlasmaRiverDCapabilities.SceneDepth;
            if (depth != null && depth.isSupported)
                capabilities |= PlasmaRiverDCapabilities.DepthShader;
            if (composite != null && composite.isSupported)
                capabilities |= PlasmaRiverDCapabilities.CompositeShader;

            if (SystemInfo.IsFormatSupported(GraphicsFormat.R32_SFloat,
                GraphicsFormatUsage.Render)) capabilities |= PlasmaRiverDCapabilities.R32Render;
            if (SystemInfo.IsFormatSupported(GraphicsFormat.R32_SFloat,
                GraphicsFormatUsage.Sample)) capabilities |= PlasmaRiverDCapabilities.R32Sample;
            if (SystemInfo.IsFormatSupported(GraphicsFormat.R16G16B16A16_SFloat,
                GraphicsFormatUsage.Render)) capabilities |= PlasmaRiverDCapabilities.ColorRender;
            if (SystemInfo.IsFormatSupported(GraphicsFormat.R16G16B16A16_SFloat,
                GraphicsFormatUsage.Sample)) capabilities |= PlasmaRiverDCapabilities.ColorSample;
            if (SystemInfo.IsFormatSupported(GraphicsFormat.R16G16B16A16_SFloat,
                GraphicsFormatUsage.Blend)) capabilities |= PlasmaRiverDCapabilities.ColorBlend;
            if (SystemInfo.IsFormatSupported(GraphicsFormat.D32_SFloat,
                GraphicsFormatUsage.Render)) capabilities |= PlasmaRiverDCapabilities.D32Render;

            var desc = (camera != null && camera.targetTexture != null)
                ? camera.targetTexture.descriptor
                : new RenderTextureDescriptor(1, 1);
            desc.msaaSamples = 1;
            desc.graphicsFormat = GraphicsFormat.R16G16B16A16_SFloat;
            desc.depthStencilFormat = GraphicsFormat.D32_SFloat;
            if (camera != null && !camera.stereoEnabled
                && desc.dimension == TextureDimension.Tex2D && desc.volumeDepth == 1
                && SystemInfo.GetRenderTextureSupportedMSAASampleCount(desc) == 1)
                capabilities |= PlasmaRiverDCapabilities.CompatibleAttachments;
            return capabilities;
        }

        /// <summary>
        /// The owner flags are read on every check, so the owner can switch drawing off per frame
        /// without rebuilding the pass.
        /// </summary>
        private bool CanDraw => !disposed && gas != null && mesh != null
            && owner != null && owner.ExplicitPassEnabled && owner.CanDraw;

        /// <summary>
        /// Runs at graph execution time and checks CanDraw again, since the pass can be disposed or
        /// disabled between recording and execution.
        /// </summary>
        private static void Draw(Data data, RasterGraphContext context)
        {
            var invocation = data.Invocation;
            if (!invocation.CanDraw) return;
            if (DopplerRenderTrace.Enabled && data.Sample.Camera != null)
                DopplerRenderTrace.Record(in data.Sample);
            int shaderPass = data.ShaderPass;
            // Service draws are one procedural fullscreen triangle of 3 vertices with an identity
            // matrix; the marker name tells the depth material apart from the composite, and
            // density from normal.
            if (data.Service)
            {
                var service = DopplerGpuTrace.Marker(invocation.Camera,
                    data.Material == invocation.depth
                        ? "D nearest depth" : data.CountDraws ? "D composite" : "D density composite");
                if (service != null) context.cmd.BeginSample(service);
                context.cmd.DrawProcedural(Matrix4x4.identity, data.Material,
                    shaderPass, MeshTopology.Triangles, 3);
                if (service != null) context.cmd.EndSample(service);
            }
            else
            {
                // Glow is drawn before gas with the same matrix, property block and shader pass,
                // so gas blends over glow.
                if (invocation.glow != null && invocation.glowMesh != null)
                {
                    var glow = DopplerGpuTrace.Marker(invocation.Camera,
                        data.CountDraws ? "D glow" : "D density glow");
                    if (glow != null) context.cmd.BeginSample(glow);
                    context.cmd.DrawMesh(invocation.glowMesh, invocation.matrix,
                        invocation.glow, 0, shaderPass, invocation.properties);
                    if (glow != null) context.cmd.EndSample(glow);
                    if (data.CountDraws) invocation.owner.GlowDrawIssued();
                }
                var gas = DopplerGpuTrace.Marker(invocation.Camera,
                    data.CountDraws ? "D gas" : "D density gas");
                if (gas != null) context.cmd.BeginSample(gas);
                // Gas uses data.Material, which is always the cloned gas material for mesh draws.
                context.cmd.DrawMesh(invocation.mesh, invocation.matrix, data.Material,
                    0, shaderPass, invocation.properties);
                if (gas != null) context.cmd.EndSample(gas);
            }
            // Counted draws report whether they were a service draw; star-density passes report
            // nothing.
            if (data.CountDraws) invocation.owner.DrawIssued(data.Service);
        }

        /// <summary>
        /// Defaults of shader pass 0 and counted draws describe the normal full-resolution gas
        /// pass.
        /// </summary>
        private void SetData(Data data, Material material, bool service,
            int shaderPass = 0, bool countDraws = true)
        {
            data.Invocation = this;
            data.Material = material;
            data.Service = service;
            data.ShaderPass = shaderPass;
            data.CountDraws = countDraws;
        }

        /// <summary>
        /// Does nothing unless tracing is enabled; the stored sample is recorded later in Draw.
        /// Composite passes pass a null depth handle, which yields GraphicsFormat.None, and the
        /// sample includes the current _GasTime from the shared property block.
        /// </summary>
        private void Trace(Data data, RenderGraph graph,
            TextureHandle color, TextureHandle depthTarget, string pass,
            bool density)
        {
            if (!DopplerRenderTrace.Enabled) return;
            var colorDesc = graph.GetTextureDesc(color);
            string mode = Decision.Mode == PlasmaRiverDRenderMode.HalfDepthComposite
                ? "half" : "full";
            data.Sample = new DopplerRenderSample(Camera,
                density ? RenderPassEvent.BeforeRenderingSkybox : PassEvent,
                pass, mode, Decision.Reason, colorDesc.width, colorDesc.height,
                colorDesc.format, depthTarget.IsValid()
                    ? graph.GetTextureDesc(depthTarget).format
                    : GraphicsFormat.None, properties.GetFloat("_GasTime"));
        }

        /// <summary>
        /// All three depth keywords are cleared first so that at most one stays enabled: low depth
        /// wins over scene depth, and scene depth picks the portal variant when the owner uses
        /// parent coordinates. When the shader compares depth itself from a texture, hardware ZTest
        /// is set to Always; otherwise LessEqual against the bound depth attachment.
        /// </summary>
        private void ConfigureGlow(bool lowDepth, bool sceneDepth, int width, int height)
        {
            if (glow == null) return;
            glow.DisableKeyword("RIVER_D_LOW_DEPTH");
            glow.DisableKeyword("RIVER_D_SCENE_DEPTH");
            glow.DisableKeyword("RIVER_D_PORTAL_DEPTH");
            if (lowDepth) glow.EnableKeyword("RIVER_D_LOW_DEPTH");
            else if (sceneDepth)
                glow.EnableKeyword(owner.UseParentCoordinates
                    ? "RIVER_D_PORTAL_DEPTH" : "RIVER_D_SCENE_DEPTH");
            glow.SetVector("_RiverDSize", new Vector4(width, height, 0f, 0f));
            glow.SetFloat("_HaloZTest", lowDepth || sceneDepth
                ? (float)CompareFunction.Always : (float)CompareFunction.LessEqual);
        }

        /// <summary>
        /// Half resolution needs the half-depth mode, a valid camera depth texture, and a
        /// single-slice 2D target no larger than the device's maximum texture size.
        /// </summary>
        private bool CanUseHalf(UniversalResourceData resources, RenderTextureDescriptor desc)
        {
            return Decision.Mode == PlasmaRiverDRenderMode.HalfDepthComposite
                && resources.cameraDepthTexture.IsValid()
                && desc.dimension == TextureDimension.Tex2D && desc.volumeDepth == 1
                && desc.width <= SystemInfo.maxTextureSize
                && desc.height <= SystemInfo.maxTextureSize;
        }

        /// <summary>
        /// Halves with rounding up, e.g. 1921x1080 becomes 960+1=961 by 540, and drops MSAA and
        /// depth so the result is a single-sample RGBA16F color target.
        /// </summary>
        private static RenderTextureDescriptor HalfDescriptor(RenderTextureDescriptor desc)
        {
            desc.width = desc.width / 2 + desc.width % 2;
            desc.height = desc.height / 2 + desc.height % 2;
            desc.msaaSamples = 1;
            desc.bindMS = false;
            desc.depthBufferBits = 0;
            desc.graphicsFormat = GraphicsFormat.R16G16B16A16_SFloat;
            return desc;
        }

        /// <summary>
        /// Builds an R32 depth guide and a depth-only D32 zbuffer at half size, then fills both in
        /// one fullscreen pass that reads scene depth. The guide is published as _RiverDDepth for
        /// later passes.
        /// </summary>
        private void RecordHalfDepth(RenderGraph graph, TextureHandle sceneDepth,
            RenderTextureDescriptor desc, out TextureHandle guide, out TextureHandle zbuffer,
            bool starDensity = false)
        {
            desc.graphicsFormat = GraphicsFormat.R32_SFloat;
            guide = UniversalRenderer.CreateRenderGraphTexture(
                graph, desc, "RiverD depth guide 1/2", false);
            // The color format is cleared before the depth format is set so the second texture is
            // created depth-only.
            desc.graphicsFormat = GraphicsFormat.None;
            desc.depthStencilFormat = GraphicsFormat.D32_SFloat;
            zbuffer = UniversalRenderer.CreateRenderGraphTexture(
                graph, desc, "RiverD zbuffer 1/2", false);
            using var builder = graph.AddRasterRenderPass<Data>(
                "RiverD / nearest opaque depth 2x2", out var data);
            SetData(data, depth, true, 0, !starDensity);
            builder.SetRenderFunc((Data d, RasterGraphContext ctx) => Draw(d, ctx));
            builder.UseTexture(sceneDepth, AccessFlags.Read);
            builder.SetRenderAttachment(guide, 0, AccessFlags.Write);
            builder.SetRenderAttachmentDepth(zbuffer, AccessFlags.Write);
            builder.SetGlobalTextureAfterPass(guide, LowDepthId);
        }

        /// <summary>
        /// Skips the frame when the sky has no density target for this camera or its size differs
        /// from the camera target, because the passes draw into it at camera resolution.
        /// </summary>
        private void RecordStarDensity(RenderGraph graph, ContextContainer frameData)
        {
            if (!CanDraw) return;
            var handle = ALRALOR.Game.SkyV7.SkyV7ScreenStars.GetDensityTarget(Camera);
            var desc = frameData.Get<UniversalCameraData>().cameraTargetDescriptor;
            if (handle == null || handle.rt.width != desc.width || handle.rt.height != desc.height)
                return;
            var target = frameData.GetOrCreate<CameraStarDensity>();
            if (!target.Layer.IsValid()) target.Layer = graph.ImportTexture(handle);
            var resources = frameData.Get<UniversalResourceData>();
            bool half = CanUseHalf(resources, desc);
            // The half path depth-tests against the half zbuffer, while the full path binds no
            // depth attachment, so its ZTest is Always.
            gas.SetFloat(StarMaskZTestId,
                half ? (float)CompareFunction.LessEqual : (float)CompareFunction.Always);
            if (!half)
            {
                using var builder = graph.AddRasterRenderPass<Data>(
                    "RiverD / star density full", out var data);
                SetData(data, gas, false, StarDensityPassIndex, false);
                // The density layer is read-write so the river adds to what the sky already wrote;
                // no depth attachment is bound here.
                builder.SetRenderAttachment(target.Layer, 0, AccessFlags.ReadWrite);
                builder.SetRenderFunc((Data d, RasterGraphContext ctx) => Draw(d, ctx));
            }
            else
                RecordHalfPath(graph, desc, resources.cameraDepthTexture,
                    target.Layer, true);
        }

        /// <summary>
        /// Shared by the main and star-density paths. The order matters: the depth guide and
        /// zbuffer must exist before the gas pass tests against them, and the gas color must be
        /// written before the composite reads it.
        /// </summary>
        private void RecordHalfPath(RenderGraph graph, RenderTextureDescriptor desc,
            TextureHandle sceneDepth, TextureHandle output, bool starDensity)
        {
            var halfDesc = HalfDescriptor(desc);
            // The half-size color texture is created with clearing enabled, so uncovered pixels
            // start empty before the composite.
            var color = UniversalRenderer.CreateRenderGraphTexture(
                graph, halfDesc, starDensity ? "RiverD star density 1/2" : "RiverD gas 1/2",
                true);
            ConfigureGlow(true, true, halfDesc.width, halfDesc.height);
            // xy hold the full size and zw the half size, e.g. (1921, 1080, 961, 540).
            var size = new Vector4(desc.width, desc.height, halfDesc.width, halfDesc.height);
            depth.SetVector("_RiverDSize", size);
            composite.SetVector("_RiverDSize", size);
            RecordHalfDepth(graph, sceneDepth, halfDesc,
                out var lowDepth, out var zbuffer, starDensity);

            int shaderPass = starDensity ? StarDensityPassIndex : 0;
            {
                using var builder = graph.AddRasterRenderPass<Data>(
                    starDensity ? "RiverD / star density 1/2" : "RiverD / one gas shell 1/2",
                    out var data);
                SetData(data, gas, false, shaderPass, !starDensity);
                Trace(data, graph, color, zbuffer,
                    starDensity ? "RiverD density" : "RiverD gas and glow",
                    starDensity);
                // Glow compares against the depth guide as a texture, while the zbuffer is bound
                // read-only so the gas tests against nearest opaque depth without changing it.
                if (glow != null) builder.UseTexture(lowDepth, AccessFlags.Read);
                builder.SetRenderAttachment(color, 0, AccessFlags.ReadWrite);
                builder.SetRenderAttachmentDepth(zbuffer, AccessFlags.Read);
                builder.SetGlobalTextureAfterPass(color, ColorId);
                builder.SetRenderFunc((Data d, RasterGraphContext ctx) => Draw(d, ctx));
            }

            {
                using var builder = graph.AddRasterRenderPass<Data>(
                    starDensity ? "RiverD / depth-aware star density" : "RiverD / depth-aware composite",
                    out var data);
                // The composite uses the same shader pass as the gas, so density compositing
                // selects pass 1.
                SetData(data, composite, true, shaderPass, !starDensity);
                Trace(data, graph, output, TextureHandle.nullHandle,
                    starDensity ? "RiverD composite density" : "RiverD composite",
                    starDensity);
                builder.UseTexture(color, AccessFlags.Read);
                builder.UseTexture(lowDepth, AccessFlags.Read);
                builder.UseTexture(sceneDepth, AccessFlags.Read);
                builder.SetRenderAttachment(output, 0, AccessFlags.ReadWrite);
                // Only the main composite is kept from culling; the density composite stays
                // cullable.
                if (!starDensity)
                    builder.AllowPassCulling(false);
                builder.SetRenderFunc((Data d, RasterGraphContext ctx) => Draw(d, ctx));
            }
        }

        /// <summary>
        /// Refreshes the decision with the current target size on every frame before recording.
        /// Once a half-resolution decision is demoted, CanUseHalf keeps returning false, so later
        /// frames stay at full resolution while the depth and composite materials remain allocated.
        /// </summary>
        public override void RecordRenderGraph(RenderGraph graph, ContextContainer frameData)
        {
            if (!CanDraw) return;
            var resources = frameData.Get<UniversalResourceData>();
            var cameraData = frameData.Get<UniversalCameraData>();
            if (!resources.activeColorTexture.IsValid() || !resources.activeDepthTexture.IsValid())
            {
                ReportUnavailable("active-color-or-depth-missing");
                return;
            }
            var desc = cameraData.cameraTargetDescriptor;
            bool canUseHalf = CanUseHalf(resources, desc);
            Decision = new PlasmaRiverDRenderDecision(Decision.Mode, Decision.Reason,
                desc.width, desc.height);
            if (!canUseHalf && Decision.Mode == PlasmaRiverDRenderMode.HalfDepthComposite)
                Decision = new PlasmaRiverDRenderDecision(
                    PlasmaRiverDRenderMode.FullResolution,
                    "camera-depth-or-descriptor-unavailable", desc.width, desc.height);
            // The owner gets the final decision, including any demotion made just above.
            owner.RecordDecision(Camera, Decision, desc.width, desc.height);
            if (!canUseHalf)
            {
                // Without the half path glow never reads the low-depth guide; it uses scene depth
                // only when the camera depth texture exists, and otherwise hardware LessEqual
                // against the active depth.
                bool depthAware = false;
                ConfigureGlow(depthAware, resources.cameraDepthTexture.IsValid(),
                    desc.width, desc.height);
                using var builder = graph.AddRasterRenderPass<Data>(
                    "RiverD / full-resolution gas", out var data);
                SetData(data, gas, false, 0, true);
                Trace(data, graph, resources.activeColorTexture,
                    resources.activeDepthTexture,
                    "RiverD gas and glow", false);
                if (glow != null && resources.cameraDepthTexture.IsValid())
                    builder.UseTexture(resources.cameraDepthTexture, AccessFlags.Read);
                builder.SetRenderAttachment(resources.activeColorTexture, 0, AccessFlags.ReadWrite);
                // Depth is attached read-only so the gas is occluded by opaque geometry without
                // writing depth itself.
                builder.SetRenderAttachmentDepth(resources.activeDepthTexture, AccessFlags.Read);
                builder.AllowPassCulling(false);
                builder.SetRenderFunc((Data d, RasterGraphContext ctx) => Draw(d, ctx));
                return;
            }
            RecordHalfPath(graph, desc,
                resources.cameraDepthTexture, resources.activeColorTexture, false);
        }

        /// <summary>
        /// Compatibility-mode path: draws glow and gas directly at full
        /// resolution into the camera color and depth targets.
        /// </summary>
        public override void OnCameraSetup(CommandBuffer cmd, ref RenderingData renderingData)
        {
            // Returns early outside compatibility mode, leaving compatibleTargetsReady unchanged,
            // so this setup only serves the compatibility path.
            var graphSettings =
                GraphicsSettings.GetRenderPipelineSettings<RenderGraphSettings>();
            if (graphSettings == null || !graphSettings.enableRenderCompatibilityMode) return;
            var renderer = renderingData.cameraData.renderer;
            compatibleTargetsReady = renderer.cameraColorTargetHandle != null
                && renderer.cameraDepthTargetHandle != null;
            if (!compatibleTargetsReady)
            {
                ReportUnavailable("compatible-color-or-depth-missing");
                return;
            }
            ConfigureGlow(false, renderingData.cameraData.requiresDepthTexture,
                renderingData.cameraData.cameraTargetDescriptor.width,
                renderingData.cameraData.cameraTargetDescriptor.height);
            ConfigureTarget(renderer.cameraColorTargetHandle,
                renderer.cameraDepthTargetHandle);
        }

        /// <summary>
        /// Draws glow, then gas, with shader pass 0 and counts the draw as a non-service draw. The
        /// pooled command buffer is released in finally even if a draw throws.
        /// </summary>
        public override void Execute(ScriptableRenderContext context,
            ref RenderingData renderingData)
        {
            if (!CanDraw || !compatibleTargetsReady) return;
            var cmd = CommandBufferPool.Get("RiverD / compatible full-resolution gas");
            try
            {
                if (glow != null && glowMesh != null)
                {
                    cmd.DrawMesh(glowMesh, matrix, glow, 0, 0, properties);
                    owner.GlowDrawIssued();
                }
                cmd.DrawMesh(mesh, matrix, gas, 0, 0, properties);
                context.ExecuteCommandBuffer(cmd);
                owner.DrawIssued(false);
            }
            finally { CommandBufferPool.Release(cmd); }
        }

        /// <summary>
        /// Safe to call more than once. Nulling the fields makes CanDraw false because gas is null,
        /// and OwnedMaterialCount drops to 0.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            PlasmaRiverVisualRenderer.DestroyOwned(gas);
            PlasmaRiverVisualRenderer.DestroyOwned(depth);
            PlasmaRiverVisualRenderer.DestroyOwned(composite);
            PlasmaRiverVisualRenderer.DestroyOwned(glow);
            gas = depth = composite = null;
            glow = null;
        }
    }
}
