/*
 * Draws a full-screen tint overlay after the skybox, using one of two materials built from the
 * same shader. On a float color target, the HDR material blends into the image with
 * destination-color blending. Otherwise the color target is first copied, and the LDR material
 * samples that copy and writes the result. RecordRenderGraph builds this as a blit pass plus a
 * raster pass. Execute does the same with a pooled command buffer and a reused copy handle. Bind
 * fills the single property block that both paths draw with.
 */
using System;
using ALRALOR.UI;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;

namespace ALRALOR.Game
{
    /// <summary>
    /// Selects the overlay material before recording its fixed Color+Depth draw.
    /// </summary>
    internal sealed class GeneratedWorldTintPass : ScriptableRenderPass, IDisposable
    {
        static readonly int WorldColor = Shader.PropertyToID("_DopplerWorldColor");
        static readonly int ReflectedProfile = Shader.PropertyToID("_DopplerReflectedProfile");
        /// <summary>
        /// hdr uses source factor DstColor, so the shader output scales what is already on screen.
        /// ldr uses One and enables U2_READ_WORLD_COLOR so it samples the copied world color.
        /// </summary>
        readonly Material hdr;
        readonly Material ldr;
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        /// <summary>
        /// Copy of the LDR color target used only by Execute; ReAllocateHandleIfNeeded replaces it
        /// when the descriptor no longer matches, and Dispose releases it.
        /// </summary>
        RTHandle compatibilityCopy;

        /// <summary>
        /// Per-pass data the render graph hands to the render function: the chosen material, the
        /// property block, the optional copy, the trace sample and the GPU marker.
        /// </summary>
        private sealed class DrawData
        {
            public Material Material;
            public MaterialPropertyBlock Properties;
            public TextureHandle Copy;
            public DopplerRenderSample Sample;
            public CustomSampler GpuMarker;
        }

        internal GeneratedWorldTintPass(Shader shader)
        {
            renderPassEvent = RenderPassEvent.AfterRenderingSkybox;
            hdr = CoreUtils.CreateEngineMaterial(shader);
            hdr.SetFloat("_SrcBlend", (float)BlendMode.DstColor);
            ldr = CoreUtils.CreateEngineMaterial(shader);
            ldr.SetFloat("_SrcBlend", (float)BlendMode.One);
            ldr.EnableKeyword("U2_READ_WORLD_COLOR");
        }

        /// <summary>
        /// Requests a URP intermediate texture only when the camera output is not float. A camera
        /// rendering to a texture is judged by that texture's format, and any other camera by
        /// SpeedWorldTint.HasFloatTarget.
        /// </summary>
        internal void ConfigureTarget(Camera camera)
        {
            bool directHdr = camera.targetTexture != null
                ? GatePreviewCamera.IsFloatColorFormat(camera.targetTexture.graphicsFormat)
                : SpeedWorldTint.HasFloatTarget(camera);
            requiresIntermediateTexture = !directHdr;
        }

        /// <summary>
        /// Writes the frame values and the reflected light curve for this temperature into the
        /// property block reused by every later draw.
        /// </summary>
        internal void Bind(BraraRoFrame frame, double temperature)
        {
            frame.ApplyTo(properties);
            properties.SetTexture(ReflectedProfile, frame.ReflectedLightCurve(temperature));
        }

        /// <summary>
        /// The copy holds color only, with no depth-stencil and a single sample, so it can be bound
        /// as an ordinary texture.
        /// </summary>
        static RenderTextureDescriptor CopyDescriptor(RenderTextureDescriptor descriptor)
        {
            descriptor.depthStencilFormat = GraphicsFormat.None;
            descriptor.msaaSamples = 1;
            descriptor.bindMS = false;
            return descriptor;
        }

        public override void RecordRenderGraph(RenderGraph graph, ContextContainer frameData)
        {
            var resources = frameData.Get<UniversalResourceData>();
            var cameraData = frameData.Get<UniversalCameraData>();
            RenderTextureDescriptor source = cameraData.cameraTargetDescriptor;
            TextureHandle color = resources.activeColorTexture;
            // The HDR or LDR path is chosen from the active color texture's format at record time.
            bool hdrTarget = GatePreviewCamera.IsFloatColorFormat(graph.GetTextureDesc(color).format);
            TextureHandle copy = default;
            if (!hdrTarget)
            {
                // LDR path: the color target is snapshotted into a color-only texture, because the
                // overlay cannot sample the attachment it is writing.
                copy = UniversalRenderer.CreateRenderGraphTexture(
                    graph, CopyDescriptor(source), "Doppler LDR world", false);
                graph.AddBlitPass(color, copy, Vector2.one, Vector2.zero, 0, 0,
                    filterMode: RenderGraphUtils.BlitFilterMode.ClampBilinear, passName: "Doppler / copy LDR world");
            }

            using var builder = graph.AddRasterRenderPass<DrawData>("U2SpeedWorldTint", out var draw);
            draw.Material = hdrTarget ? hdr : ldr;
            draw.Properties = properties;
            draw.Copy = copy;
            draw.GpuMarker = DopplerGpuTrace.Marker(cameraData.camera, "U2SpeedWorldTint");
            // The trace sample is built only when tracing is enabled, and the render function
            // records it under the same check.
            if (DopplerRenderTrace.Enabled)
            {
                TextureDesc c = graph.GetTextureDesc(color);
                GraphicsFormat depth = graph.GetTextureDesc(resources.activeDepthTexture).format;
                draw.Sample = new DopplerRenderSample(cameraData.camera, renderPassEvent,
                    "U2SpeedWorldTint", hdrTarget ? "HDR" : "LDR", hdrTarget ? "blend" : "sample-and-write",
                    c.width, c.height, c.format, depth);
            }
            // Declaring the copy as an input makes this pass depend on the blit pass that writes
            // it.
            if (copy.IsValid()) builder.UseTexture(copy);
            // Color is read-write so the overlay can blend or overwrite it. Depth is attached
            // read-only, so the draw sees scene depth without changing it.
            builder.SetRenderAttachment(color, 0, AccessFlags.ReadWrite);
            builder.SetRenderAttachmentDepth(resources.activeDepthTexture, AccessFlags.Read);
            builder.SetRenderFunc((DrawData draw, RasterGraphContext ctx) =>
            {
                if (DopplerRenderTrace.Enabled) DopplerRenderTrace.Record(draw.Sample);
                // The copy is bound at execution time, when the texture handle resolves to a real
                // render texture.
                if (draw.Copy.IsValid()) draw.Properties.SetTexture(WorldColor, ((RTHandle)draw.Copy).rt);
                if (draw.GpuMarker != null) ctx.cmd.BeginSample(draw.GpuMarker);
                ctx.cmd.DrawMesh(SpeedWorldTint.OverlayMesh(), Matrix4x4.identity, draw.Material, 0, 0, draw.Properties);
                if (draw.GpuMarker != null) ctx.cmd.EndSample(draw.GpuMarker);
            });
        }

        /// <summary>
        /// Path used without the render graph. It makes the same material choice, judged from the
        /// camera target descriptor's format.
        /// </summary>
        public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
        {
            RenderTextureDescriptor source = renderingData.cameraData.cameraTargetDescriptor;
            ScriptableRenderer renderer = renderingData.cameraData.renderer;
            bool hdrTarget = GatePreviewCamera.IsFloatColorFormat(source.graphicsFormat);

            CommandBuffer command = CommandBufferPool.Get("U2SpeedWorldTint");
            try
            {
                if (!hdrTarget)
                {
                    RenderTextureDescriptor copy = CopyDescriptor(source);
                    RenderingUtils.ReAllocateHandleIfNeeded(
                        ref compatibilityCopy, ref copy, FilterMode.Point,
                        TextureWrapMode.Clamp, 1, 0, "Doppler LDR world");
                    Blitter.BlitCameraTexture(command, renderer.cameraColorTargetHandle, compatibilityCopy);
                    properties.SetTexture(WorldColor, compatibilityCopy.rt);
                    // The blit leaves the copy bound, so camera color and depth are restored as
                    // targets before the overlay is drawn.
                    CoreUtils.SetRenderTarget(command, renderer.cameraColorTargetHandle,
                        renderer.cameraDepthTargetHandle, ClearFlag.None);
                }
                command.DrawMesh(SpeedWorldTint.OverlayMesh(), Matrix4x4.identity,
                    hdrTarget ? hdr : ldr, 0, 0, properties);
                context.ExecuteCommandBuffer(command);
            }
            finally
            {
                // The command buffer goes back to the pool even if recording or execution throws.
                CommandBufferPool.Release(command);
            }
        }

        /// <summary>
        /// Frees the LDR copy, if one was allocated, and both materials created in the constructor.
        /// </summary>
        public void Dispose()
        {
            compatibilityCopy?.Release();
            CoreUtils.Destroy(hdr);
            CoreUtils.Destroy(ldr);
        }
    }
}
