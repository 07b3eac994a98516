/*
 * Both the overlay path and the generated path keep their state in one instance: the active flag
 * and target camera set by Apply or ApplyGenerated are read in OnBeginCameraRendering. That
 * callback runs before each camera renders. It enables the overlay renderer only for the target
 * camera and enqueues the generated pass into that camera's URP renderer. Building either path
 * first calls Release, which destroys the other path's objects, so at most one path holds
 * resources at a time. Deactivate only hides the overlay and keeps everything for reuse. Release
 * unsubscribes from the render event, disposes the pass and destroys the material and overlay. The
 * triangle mesh and the generated shader are static and shared by all instances.
 */
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Relativity;
using ALRALOR.Game.SkyV7;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using MotionVectorGenerationMode = UnityEngine.MotionVectorGenerationMode;

namespace ALRALOR.Game
{
    /// <summary>
    /// Перекраска мира на скорости. Два пути:
    ///   • Apply — полноэкранный оверлей-треугольник с таблицами допплера, скоростью и температурой света;
    ///   • ApplyGenerated — сгенерированный проход URP (шейдер SkyV7WorldTint), ставится в очередь
    ///     в начале рендера целевой камеры.
    /// Работает только при float-цели камеры, иначе осветление обрезалось бы.
    /// </summary>
    public sealed class SpeedWorldTint
    {
        public const string ShaderName = "Hidden/U2/SpeedWorldTint";
        public const string OverlayObjectName = "SpeedWorldTint_Overlay";
        /// <summary>
        /// Unity draws queues above 2500 as transparent, so 2501 puts the overlay after all opaque
        /// geometry.
        /// </summary>
        public const int Queue = 2501;
        public const int MainCameraLayer = 0;

        /// <summary>
        /// Bounds this large always contain the camera, so the overlay is never frustum-culled.
        /// </summary>
        private const float BoundsSize = 4000000f;

        /// <summary>
        /// Property IDs are resolved once and shared by all instances.
        /// </summary>
        private static readonly int TablesId = Shader.PropertyToID("_U2BraraRoTables");
        private static readonly int AxisId = Shader.PropertyToID("_VelocityAxis");
        private static readonly int BetaId = Shader.PropertyToID("_Beta");
        private static readonly int GammaId = Shader.PropertyToID("_Gamma");
        private static readonly int LogTemperatureId = Shader.PropertyToID("_LogLightTemperature");

        /// <summary>Один полноэкранный треугольник вместо квада.</summary>
        private static Mesh sharedMesh;
        /// <summary>
        /// Loaded from Resources on first use and kept for later instances.
        /// </summary>
        private static Shader generatedShader;
        private GeneratedWorldTintPass generatedPass;
        private GameObject overlay;
        private MeshRenderer overlayRenderer;
        private Material material;
        private Camera target;
        private bool active;
        /// <summary>
        /// Records whether OnBeginCameraRendering is attached, so Release detaches it at most once.
        /// </summary>
        private bool subscribed;

        public bool IsActive => active;
        /// <summary>
        /// False while no generated pass exists.
        /// </summary>
        internal bool GeneratedPassRequiresIntermediate => generatedPass?.requiresIntermediateTexture ?? false;
        public Material Material => material;
        public GameObject Overlay => overlay;
        public MeshRenderer Renderer => overlayRenderer;
        public Camera Target => target;

        public void Apply(Shader shader, Texture tables, Camera camera, RelativisticViewContext context,
            double lightTemperatureKelvin)
        {
            // Short form: the overlay is placed at the camera and drawn on layer 0; a null camera
            // falls through to the full overload, which deactivates.
            Apply(shader, tables, camera, context, lightTemperatureKelvin,
                camera != null ? camera.transform.position : Vector3.zero, 0);
        }

        /// <param name="cameraPosition">Мировая позиция камеры: в неё ставится оверлей.</param>
        /// <param name="layer">Слой оверлея.</param>
        public void Apply(Shader shader, Texture tables, Camera camera, RelativisticViewContext context,
            double lightTemperatureKelvin, Vector3 cameraPosition, int layer)
        {
            // Written as !(Beta > 0), so a NaN beta is rejected along with zero and negative
            // values.
            if (shader == null || tables == null || camera == null || context == null || !(context.Beta > 0))
            {
                Deactivate();
                return;
            }

            // Без float-цели осветление только обрезается в целевом формате.
            if (!HasFloatTarget(camera))
            {
                // Warned once per camera, keyed by its instance ID.
                WarnNoFloatTarget(camera);
                Deactivate();
                return;
            }

            if (!EnsureBuilt(shader))
            {
                Deactivate();
                return;
            }

            // Uniforms are rewritten on every call; the double values are narrowed to float for
            // the shader.
            material.SetTexture(TablesId, tables);
            material.SetVector(AxisId, new Vector4((float)context.VelocityAxis.X, (float)context.VelocityAxis.Y,
                (float)context.VelocityAxis.Z, 0f));
            material.SetFloat(BetaId, (float)context.Beta);
            material.SetFloat(GammaId, (float)context.Gamma);
            material.SetFloat(LogTemperatureId,
                (float)StarTemperatureDoppler.LogTemperature(lightTemperatureKelvin));
            // The mesh bounds are centered on the object, so moving it to the camera keeps the
            // camera inside them.
            overlay.transform.position = cameraPosition;
            overlay.layer = layer;
            target = camera;
            active = true;
            // Enabled here for all cameras; OnBeginCameraRendering narrows it to the target before
            // each camera renders.
            overlayRenderer.enabled = true;
        }

        public void ApplyGenerated(BraraRoFrame frame, Camera camera, double temperature, Vector3 position,
            int layer)
        {
            // Any of these deactivates: the bench is set to NoTint, the frame belongs to another
            // camera, color is off, beta is not positive, or the layer's bit is missing from the
            // camera's culling mask (layer 5 tests bit 32).
            if (SkyV7DopplerBench.Component == DopplerBenchComponent.NoTint
                || camera == null || frame == null || frame.Camera != camera || !frame.ColorEnabled
                || frame.Context == null || frame.Context.Beta <= 0d
                || (camera.cullingMask & (1 << layer)) == 0)
            {
                Deactivate();
                return;
            }

            WarmGenerated();
            if (generatedPass == null)
            {
                return;
            }
            // The pass takes the frame and temperature here; it is enqueued later, when the target
            // camera begins rendering.
            generatedPass.Bind(frame, temperature);
            target = camera;
            active = true;
        }

        internal void WarmGenerated()
        {
            if (generatedPass != null)
            {
                return;
            }
            // Release destroys any overlay material and object, so switching to the generated path
            // discards the overlay path.
            Release();
            if (generatedShader == null)
            {
                generatedShader = Resources.Load<Shader>("SkyV7WorldTint");
            }
            if (generatedShader == null)
            {
                return;
            }
            // Creates the shared triangle mesh ahead of time if it does not exist yet.
            OverlayMesh();
            generatedPass = new GeneratedWorldTintPass(generatedShader);
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            subscribed = true;
        }

        /// <summary>
        /// Keeps the material, overlay, pass and subscription, so the next Apply only rewrites
        /// uniforms.
        /// </summary>
        public void Deactivate()
        {
            active = false;
            if (overlayRenderer != null)
            {
                overlayRenderer.enabled = false;
            }
        }

        public void Release()
        {
            active = false;
            target = null;
            // The subscribed flag and the null-tolerant calls below let Release run repeatedly
            // without error.
            if (subscribed)
            {
                RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
                subscribed = false;
            }
            generatedPass?.Dispose();
            generatedPass = null;
            DestroyOwned(material);
            DestroyOwned(overlay);
            material = null;
            overlay = null;
            overlayRenderer = null;
        }

        internal static bool HasFloatTarget(Camera camera)
        {
            // Both HDR on the camera and a floating-point window color format, as judged by
            // GatePreviewCamera, are required.
            return camera != null && camera.allowHDR
                && GatePreviewCamera.IsFloatColorFormat(GatePreviewCamera.ResolveWindowColorFormat());
        }

        /// <summary>
        /// Per instance, so each SpeedWorldTint warns once per camera.
        /// </summary>
        private readonly HashSet<int> warnedNoFloatTarget = new HashSet<int>();

        private void WarnNoFloatTarget(Camera camera)
        {
            if (!warnedNoFloatTarget.Add(camera.GetInstanceID()))
            {
                return;
            }
            Debug.LogWarning("[SpeedWorldTint] цель камеры «" + camera.name + "» без плавающей точки "
                + "(HDR камеры или URP выключен либо формата нет на устройстве) — объекты мира на скорости "
                + "не перекрашиваются: осветление в такой цели обрезалось бы.", camera);
        }

        private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (overlayRenderer != null)
            {
                // Renderer enabled state is shared by all cameras, so it is reset before each one
                // renders; scene and preview cameras therefore do not draw the overlay.
                overlayRenderer.enabled = active && camera == target;
            }
            if (generatedPass != null && active && camera == target)
            {
                generatedPass.ConfigureTarget(camera);
                // URP passes have to be enqueued again for each camera render, hence this runs
                // every frame; the camera must carry URP additional camera data.
                camera.GetUniversalAdditionalCameraData().scriptableRenderer.EnqueuePass(generatedPass);
            }
        }

        private bool EnsureBuilt(Shader shader)
        {
            // Шейдер поменялся между вызовами — пересобираем и материал, и оверлей.
            if (material != null && material.shader != shader)
            {
                // A different shader forces a full rebuild of the material and overlay.
                Release();
            }
            if (material != null && overlay != null && overlayRenderer != null)
            {
                return true;
            }

            // Also disposes any generated pass, so building the overlay ends the generated path.
            Release();
            material = new Material(shader)
            {
                name = "SpeedWorldTint (runtime)",
                hideFlags = HideFlags.DontSave,
            };
            material.renderQueue = Queue;

            // DontSave keeps the overlay out of saved scenes; it must be destroyed explicitly,
            // which Release does.
            overlay = new GameObject(OverlayObjectName) { hideFlags = HideFlags.DontSave };
            overlay.AddComponent<MeshFilter>().sharedMesh = OverlayMesh();
            overlayRenderer = overlay.AddComponent<MeshRenderer>();
            overlayRenderer.sharedMaterial = material;
            overlayRenderer.shadowCastingMode = ShadowCastingMode.Off;
            overlayRenderer.receiveShadows = false;
            overlayRenderer.lightProbeUsage = LightProbeUsage.Off;
            overlayRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // ForceNoMotion: оверлей не пишет векторы движения.
            overlayRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            // With occlusion culling off for this renderer, the overlay is not hidden by
            // occluders.
            overlayRenderer.allowOcclusionWhenDynamic = false;
            // Starts hidden; Apply enables it after setting the uniforms.
            overlayRenderer.enabled = false;
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            subscribed = true;
            return true;
        }

        internal static Mesh OverlayMesh()
        {
            if (sharedMesh != null)
            {
                return sharedMesh;
            }
            sharedMesh = new Mesh
            {
                name = "SpeedWorldTintTriangle",
                hideFlags = HideFlags.DontSave,
            };
            // A triangle with corners (-1,-1), (3,-1) and (-1,3) has its long edge pass through
            // (1,1), so it covers the whole square from -1 to 1 on both axes.
            sharedMesh.vertices = new[]
            {
                new Vector3(-1f, -1f, 0f), new Vector3(3f, -1f, 0f), new Vector3(-1f, 3f, 0f),
            };
            sharedMesh.triangles = new[] { 0, 1, 2 };
            // Set explicitly because bounds computed from these vertices would be tiny and could
            // be culled.
            sharedMesh.bounds = new Bounds(Vector3.zero, Vector3.one * BoundsSize);
            return sharedMesh;
        }

        private static void DestroyOwned(Object owned)
        {
            if (owned == null)
            {
                return;
            }
            // Destroy is deferred and for play mode only; edit mode needs DestroyImmediate.
            if (Application.isPlaying)
            {
                Object.Destroy(owned);
            }
            else
            {
                Object.DestroyImmediate(owned);
            }
        }
    }
}
