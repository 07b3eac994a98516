/*
 * Renders a view through a gate portal into an offscreen texture. Create builds a disabled URP
 * base camera. Each render copies the main camera's lens, optionally applies an oblique near plane
 * on the portal plane, picks a working color format, sizes the texture to the screen and submits a
 * single-camera render request. PublishRenderedTexture swaps the working and published textures so
 * one can be read while the next is drawn. Static helpers choose an HDR format from the URP asset,
 * let command-line flags force HDR or LDR while benchmarking, and a disposable scope swaps which
 * sky-body renderers are visible.
 */
using System;
using ALRALOR.Game.SkyV7;
using ALRALOR.Network.World;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ALRALOR.Game
{
    /// <summary>
    /// Камера превью вида сквозь портал ворот: рендерит в собственный RenderTexture
    /// размером с экран через render request URP, при необходимости с косой
    /// плоскостью отсечения по плоскости портала.
    /// </summary>
    public sealed partial class GatePreviewCamera : MonoBehaviour
    {
        #region Ручной A/B формата rolling portal (-u2-doppler-{main,window}-{hdr,ldr})
        /// <summary>
        /// Reads the command line once, in the static initializer, for per-camera HDR/LDR flags.
        /// </summary>
        private static class BenchmarkColor
        {
            private static readonly string[] Args = Environment.GetCommandLineArgs();

            private static bool? Requested(string camera)
            {
                bool explicitHdr = Array.IndexOf(Args, "-u2-doppler-" + camera + "-hdr") >= 0;
                bool explicitLdr = Array.IndexOf(Args, "-u2-doppler-" + camera + "-ldr") >= 0;
                // Exactly one flag decides: -hdr alone gives true, -ldr alone gives false, and
                // both or neither give null so the normal choice applies.
                return explicitHdr == explicitLdr ? (bool?)null : explicitHdr;
            }

            internal static readonly bool? Main = Requested("main");
            internal static readonly bool? Window = Requested("window");
        }

        /// <summary>
        /// When set, takes precedence over both the benchmark window flag and the main camera's HDR
        /// state in ConfigureWorkingColor.
        /// </summary>
        internal static bool? WindowHdrOverrideForTools;

        private static Camera benchmarkMain;
        /// <summary>
        /// allowHDR of benchmarkMain before the override; written back by
        /// RestoreBenchmarkMainColor.
        /// </summary>
        private static bool originalMainHdr;

        internal static void ConfigureBenchmarkMainColor(Camera main)
        {
            if (!BraraRoViewContexts.Benchmarking || !BenchmarkColor.Main.HasValue)
                return;
            // Switching to a different camera first restores the previous one, so at most one
            // camera carries the override.
            if (benchmarkMain != main)
                RestoreBenchmarkMainColor();
            if (main == null)
                return;
            // The original is captured only on first contact, so repeated calls for the same
            // camera do not record the forced value as original.
            if (benchmarkMain == null)
            {
                benchmarkMain = main;
                originalMainHdr = main.allowHDR;
            }
            // Исходное значение allowHDR главной камеры сохраняется и
            // возвращается в RestoreBenchmarkMainColor.
            main.allowHDR = BenchmarkColor.Main.Value;
        }

        internal static void RestoreBenchmarkMainColor()
        {
            if (benchmarkMain != null)
                benchmarkMain.allowHDR = originalMainHdr;
            // Cleared so the next ConfigureBenchmarkMainColor captures a fresh original.
            benchmarkMain = null;
        }
        #endregion

        private Camera cam;
        private Skybox skyboxOverride;
        private RenderTexture rt;
        /// <summary>
        /// Texture most recently handed out; rt is the one the next render writes into.
        /// </summary>
        private RenderTexture published;
        private GraphicsFormat workingFormat;
        internal static Vector2Int? TargetSizeOverrideForTools;
        private static bool? packedSupported;
        private static bool? halfSupported;

        /// <summary>
        /// Before the first publish this exposes the working texture itself.
        /// </summary>
        public RenderTexture Texture => published != null ? published : rt;

        internal RenderTexture PublishRenderedTexture()
        {
            // After the first call rt is null and the next render allocates a new one; from then
            // on the two textures alternate, so the published one is not the one being drawn into.
            RenderTexture previouslyPublished = published;
            published = rt;
            rt = previouslyPublished;
            return published;
        }

        public bool TextureMatchesScreen => MatchesTarget(Texture);
        /// <summary>
        /// Requires the current target size and, when workingFormat is set, that exact format; with
        /// None any non-float format matches. A mismatch makes EnsureRenderTexture reallocate.
        /// </summary>
        private bool MatchesTarget(RenderTexture texture) =>
            texture != null && texture.IsCreated() &&
            texture.width == TargetWidth && texture.height == TargetHeight &&
            (workingFormat != GraphicsFormat.None
                ? texture.graphicsFormat == workingFormat
                : !IsFloatColorFormat(texture.graphicsFormat));

        internal void ConfigureWorkingColor(Camera main)
        {
            // Main HDR comes from its target texture's format when it renders offscreen, otherwise
            // from allowHDR.
            bool mainHdr = main != null &&
                (main.targetTexture != null
                    ? IsFloatColorFormat(main.targetTexture.graphicsFormat)
                    : main.allowHDR);
            bool? request = WindowHdrOverrideForTools;
            if (BraraRoViewContexts.Benchmarking && !request.HasValue)
                request = BenchmarkColor.Window;
            // Precedence is tool override, then benchmark window flag, then the main camera; true
            // resolves a float format when supported, which can still be None.
            workingFormat = (request ?? mainHdr)
                ? ResolveWindowColorFormat() : GraphicsFormat.None;
            // HDR камеры превью включается только для float-формата.
            cam.allowHDR = IsFloatColorFormat(workingFormat);
        }

        // Размер — экран либо override для инструментов;
        // нижняя граница 1 для headless/нулевого экрана.
        private static int TargetWidth => Mathf.Max(1, TargetSizeOverrideForTools?.x ?? Screen.width);
        private static int TargetHeight => Mathf.Max(1, TargetSizeOverrideForTools?.y ?? Screen.height);

        public static GatePreviewCamera Create(Transform parent, int previewLayer)
        {
            var go = new GameObject("GatePreviewCamera");
            // worldPositionStays false places the new object at the parent's origin.
            go.transform.SetParent(parent, false);
            var preview = go.AddComponent<GatePreviewCamera>();
            preview.Initialize(previewLayer);
            return preview;
        }

        private void Initialize(int previewLayer)
        {
            cam = gameObject.AddComponent<Camera>();
            // Disabled so it never renders on its own; frames come only from render requests in
            // Render.
            cam.enabled = false;
            cam.clearFlags = CameraClearFlags.Skybox;
            // A negative layer gives an empty mask, leaving only the skybox clear.
            cam.cullingMask = previewLayer >= 0
                ? (1 << previewLayer) | LayerMask.GetMask("SkyBodies")
                : 0;
            // Initial format from the URP asset alone; ConfigureWorkingColor replaces it on every
            // render based on the main camera.
            workingFormat = ResolveWindowColorFormat();
            cam.allowHDR = IsFloatColorFormat(workingFormat);
            cam.allowMSAA = false;
            cam.useOcclusionCulling = false;

            var additional = cam.GetUniversalAdditionalCameraData();
            additional.renderType = CameraRenderType.Base;
            // Post-processing, shadows, anti-aliasing and the extra color and depth copies are all
            // turned off for the preview.
            additional.renderPostProcessing = false;
            additional.renderShadows = false;
            additional.antialiasing = AntialiasingMode.None;
            additional.requiresColorOption = CameraOverrideOption.Off;
            additional.requiresDepthOption = CameraOverrideOption.Off;

            // Per-camera skybox through which SetSkybox gives the preview its own sky material.
            skyboxOverride = gameObject.AddComponent<Skybox>();
        }

        public Camera Camera => cam;
        public Material SkyboxMaterial => skyboxOverride != null ? skyboxOverride.material : null;

        public void SetSkybox(Material material)
        {
            // The material is assigned only on change, while the star binding below runs on every
            // call.
            if (skyboxOverride != null && skyboxOverride.material != material)
                skyboxOverride.material = material;
            SkyV7ScreenStars.BindForSkybox(cam, material);
        }

        public bool RenderFrom(Camera mainCamera)
        {
            if (mainCamera == null)
                return false;
            return RenderFrom(
                mainCamera,
                mainCamera.transform.position,
                mainCamera.transform.rotation);
        }

        internal bool RenderFrom(Camera mainCamera, Vector3 position, Quaternion rotation)
        {
            if (cam == null || mainCamera == null)
                return false;
            // Restored in finally, so an exception inside Render does not leave sky bodies
            // excluded.
            int previousMask = cam.cullingMask;
            // На время рендера слой небесных тел исключается.
            cam.cullingMask &= ~LayerMask.GetMask(
                "SkyBodies");
            try
            {
                // Plain pose render without oblique clipping; EmptyView and Failed both become
                // false.
                return Render(mainCamera, position, rotation, false,
                    default, default) == PreviewRenderResult.Rendered;
            }
            finally { cam.cullingMask = previousMask; }
        }

        public bool RenderFromPortalPose(
            Camera mainCamera, Vector3 position, Quaternion rotation,
            Vector3 portalPlanePointWorld, Vector3 portalKeepNormalWorld)
        {
            // Collapses EmptyView and Failed to false; RenderPortalPose keeps them apart.
            return RenderPortalPose(
                mainCamera, position, rotation,
                portalPlanePointWorld, portalKeepNormalWorld) == PreviewRenderResult.Rendered;
        }

        public PreviewRenderResult RenderPortalPose(
            Camera mainCamera, Vector3 position, Quaternion rotation,
            Vector3 portalPlanePointWorld, Vector3 portalKeepNormalWorld)
        {
            if (mainCamera == null)
                return PreviewRenderResult.Failed;
            return Render(mainCamera, position, rotation, true,
                portalPlanePointWorld, portalKeepNormalWorld);
        }

        private PreviewRenderResult Render(
            Camera mainCamera, Vector3 position, Quaternion rotation,
            bool useObliqueClip, Vector3 planePointWorld, Vector3 keepNormalWorld)
        {
            if (cam == null)
                return PreviewRenderResult.Failed;

            // Lens values are copied on every render, so the preview follows FOV, clip range and
            // aspect changes of the main camera.
            transform.SetPositionAndRotation(position, rotation);
            cam.fieldOfView = mainCamera.fieldOfView;
            cam.nearClipPlane = mainCamera.nearClipPlane;
            cam.farClipPlane = mainCamera.farClipPlane;
            cam.aspect = mainCamera.aspect;
            // Проекция и culling-матрица сбрасываются к параметрам камеры.
            cam.ResetProjectionMatrix();
            cam.ResetCullingMatrix();

            bool useExplicitCulling = false;
            Vector4 planeView = default;
            // Косая ближняя плоскость по плоскости портала: остаётся только
            // полупространство со стороны keep-нормали.
            if (useObliqueClip &&
                ALRALOR.Network.World.PortalClipPlane.TryCompute(
                    cam.worldToCameraMatrix, planePointWorld, keepNormalWorld, out planeView))
            {
                Matrix4x4 oblique = cam.CalculateObliqueMatrix(planeView);
                // The sum of the third and fourth projection rows is the far clip plane in view
                // space; its xyz is taken as the frustum's facing direction and compared with the
                // kept normal.
                Vector4 frustumFar = oblique.GetRow(2) + oblique.GetRow(3);
                Vector3 frustumForward = new Vector3(frustumFar.x, frustumFar.y, frustumFar.z);
                Vector3 keptNormal = new Vector3(planeView.x, planeView.y, planeView.z);
                // Если ось фрустума не смотрит в сохраняемое полупространство — вид пуст.
                if (!(Vector3.Dot(frustumForward, keptNormal) > 0f))
                    return PreviewRenderResult.EmptyView;
                cam.projectionMatrix = StabilizePortalDepth(oblique, frustumFar);
                useExplicitCulling = true;
            }

            // Format and texture are settled only after the pose checks, so an EmptyView result
            // leaves the texture untouched.
            ConfigureWorkingColor(mainCamera);
            EnsureRenderTexture();
            if (rt == null || !rt.IsCreated())
                return PreviewRenderResult.Failed;

            var request = new UniversalRenderPipeline.SingleCameraRequest { destination = rt };
            // An unsupported request returns Failed before any drawing.
            if (!RenderPipeline.SupportsRenderRequest(cam, request))
                return PreviewRenderResult.Failed;
            try
            {
                // При косой проекции culling-матрица задаётся явно из текущей проекции.
                if (useExplicitCulling)
                    cam.cullingMatrix = cam.projectionMatrix * cam.worldToCameraMatrix;
                RenderPipeline.SubmitRenderRequest(cam, request);
                return PreviewRenderResult.Rendered;
            }
            finally { cam.ResetCullingMatrix(); }
        }

        // Для косой матрицы с отрицательной w ближней плоскости третья строка
        // пересчитывается, а вся матрица нормируется по двоичной экспоненте
        // масштабированного w, чтобы сохранить точность глубины.
        private static Matrix4x4 StabilizePortalDepth(Matrix4x4 oblique, Vector4 nearPlane)
        {
            // Any NaN or infinite entry returns the oblique matrix unchanged.
            for (int i = 0; i < 16; i++)
            {
                float value = oblique[i];
                if (float.IsNaN(value) || float.IsInfinity(value))
                    return oblique;
            }
            // Also unchanged when the plane's w is not negative or a diagonal scale term is not
            // positive, NaN included.
            if (!(nearPlane.w < 0f) || !(oblique.m00 > 0f) || !(oblique.m11 > 0f))
                return oblique;
            const double RequestedWorstCaseEyeDepth = 1.9;
            // Half extents from the plane's x and y over the projection scale terms; with -z they
            // form the denominator of the depth factor.
            double semiWidth = Math.Abs((double)nearPlane.x / oblique.m00);
            double semiHeight = Math.Abs((double)nearPlane.y / oblique.m11);
            double nearestClosureNumerator =
                semiWidth + semiHeight - nearPlane.z;
            if (!(nearestClosureNumerator > 0d))
                return oblique;
            // Example: half extents 1 and 0.5 with z of -0.5 give a numerator of 2 and a factor of
            // min(1, 1.9 / 2) = 0.95; a numerator of 1 gives 1.
            double twoSidedCommit = Math.Min(
                1d,
                RequestedWorstCaseEyeDepth / nearestClosureNumerator);

            long valueBits = BitConverter.DoubleToInt64Bits(
                Math.Abs(twoSidedCommit * nearPlane.w));
            // Reads the unbiased IEEE 754 exponent of |factor × w|. Example: 3 is 1.5 × 2^1,
            // exponent 1, so the scale is 2^-2 and the scaled value is 0.75; normal doubles land
            // in [0.5, 1).
            int binaryExponent = (int)((valueBits >> 52) & 0x7ffL) - 1023;
            double topExponentGuard = Math.Pow(
                2d, -binaryExponent - 1);
            Matrix4x4 result = oblique;
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                {
                    // Row 2 becomes factor times the plane minus row 3; every entry gets the same
                    // power-of-two scale, which in double precision alters exponents, not
                    // mantissas, before the float conversion.
                    double value = row == 2
                        ? twoSidedCommit * (double)nearPlane[col] - oblique[3, col]
                        : oblique[row, col];
                    result[row, col] =
                        (float)(value * topExponentGuard);
                }
            return result;
        }

        private void EnsureRenderTexture()
        {
            // Nothing is reallocated while size and format still match.
            if (MatchesTarget(rt)) return;

            int width = TargetWidth;
            int height = TargetHeight;
            Release(ref rt);

            GraphicsFormat colorFormat = workingFormat;
            if (!IsFloatColorFormat(colorFormat))
            {
                // Non-float working formats use the default render texture format; both branches
                // request a 24-bit depth buffer.
                rt = new RenderTexture(width, height, 24, RenderTextureFormat.Default)
                {
                    name = "GatePreviewRT"
                };
            }
            else
            {
                rt = new RenderTexture(width, height, 24, colorFormat)
                {
                    name = "GatePreviewRT"
                };
            }
            rt.Create();
        }

        internal static GraphicsFormat ResolveWindowColorFormat()
        {
            // Without an asset HDR counts as off, so the result is None.
            UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
            return WindowColorFormat(
                asset != null && asset.supportsHDR,
                asset != null ? asset.hdrColorBufferPrecision : HDRColorBufferPrecision._32Bits,
                SupportsWindowFormat);
        }

        internal static GraphicsFormat WindowColorFormat(
            bool hdr, HDRColorBufferPrecision precision,
            Func<GraphicsFormat, bool> supported)
        {
            if (!hdr || supported == null)
                return GraphicsFormat.None;
            // The packed 32-bit float format is preferred unless 64-bit precision is set. Example:
            // 32-bit precision with packed support gives B10G11R11, and 64-bit gives R16G16B16A16
            // when supported, otherwise None.
            if (precision != HDRColorBufferPrecision._64Bits && supported(GraphicsFormat.B10G11R11_UFloatPack32))
                return GraphicsFormat.B10G11R11_UFloatPack32;
            return supported(GraphicsFormat.R16G16B16A16_SFloat)
                ? GraphicsFormat.R16G16B16A16_SFloat
                : GraphicsFormat.None;
        }

        /// <summary>
        /// Only the two formats WindowColorFormat can return count as float; everything else, None
        /// included, is treated as LDR.
        /// </summary>
        internal static bool IsFloatColorFormat(GraphicsFormat format) =>
            format == GraphicsFormat.B10G11R11_UFloatPack32 ||
            format == GraphicsFormat.R16G16B16A16_SFloat;

        private void OnDestroy()
        {
            // Unbinds the star overlay from this camera before the textures are freed.
            SkyV7ScreenStars.BindForSkybox(cam, null);
            ReleaseTexture();
        }
        internal void ReleaseTexture()
        {
            Release(ref rt);
            // Frees both buffers, so Texture reads null afterwards.
            Release(ref published);
        }

        private static void Release(ref RenderTexture target)
        {
            if (target == null) return;
            target.Release();
            // Destroy is deferred and belongs to play mode; outside it the texture is destroyed
            // immediately.
            if (Application.isPlaying)
                Destroy(target);
            else
                DestroyImmediate(target);
            target = null;
        }

        internal void Internal_EnsureTextureForTests()
        {
            EnsureRenderTexture();
        }

        /// <summary>
        /// While alive, hides the current world's star and planet renderers and shows the
        /// neighbor's; Dispose restores each forceRenderingOff flag in reverse order.
        /// </summary>
        internal readonly struct SkyBodiesScope : IDisposable
        {
            private readonly Renderer worldStar, worldPlanet, neighborStar, neighborPlanet;
            private readonly bool worldStarWasHidden, worldPlanetWasHidden;
            private readonly bool neighborStarWasHidden, neighborPlanetWasHidden;

            internal SkyBodiesScope(Renderer worldStar, Renderer worldPlanet, Renderer neighborStar, Renderer neighborPlanet)
            {
                this.worldStar = worldStar;
                this.worldPlanet = worldPlanet;
                this.neighborStar = neighborStar;
                this.neighborPlanet = neighborPlanet;
                worldStarWasHidden = SetHidden(worldStar, true);
                worldPlanetWasHidden = SetHidden(worldPlanet, true);
                neighborStarWasHidden = SetHidden(neighborStar, false);
                neighborPlanetWasHidden = SetHidden(neighborPlanet, false);
            }

            private static bool SetHidden(Renderer renderer, bool hidden)
            {
                // Null renderers are skipped and reported as not hidden, so Dispose also leaves
                // them alone.
                if (renderer == null) return false;
                bool previous = renderer.forceRenderingOff;
                renderer.forceRenderingOff = hidden;
                return previous;
            }

            public void Dispose()
            {
                SetHidden(neighborPlanet, neighborPlanetWasHidden);
                SetHidden(neighborStar, neighborStarWasHidden);
                SetHidden(worldPlanet, worldPlanetWasHidden);
                SetHidden(worldStar, worldStarWasHidden);
            }
        }
    }
}
