/*
 * Builds GPU meshes from a flat star catalog of eight floats per star and, from the render
 * pipeline's begin-camera callback, paints them into a per-camera half-float render target that is
 * then published as the global texture _SkyV7ScreenStars. Register maps skybox materials to an
 * instance; each camera that renders one of those skyboxes is bound to it with its own target,
 * command buffer and property block. Two static maps, skybox-to-layer and camera-to-layer, are
 * shared by every instance, and the callback subscription is dropped when both maps are empty. A
 * camera's layer is repainted only when its input snapshot differs or its target was handed out;
 * otherwise the old contents are reused.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>Draws the list-star catalog into a per-camera screen target before the skybox and
    /// publishes that target as a global shader texture.</summary>
    internal sealed partial class SkyV7ScreenStars : IDisposable
    {
        /// <summary>
        /// Each star takes four vertices, so 16383 stars give 65532 vertices, which still fits the
        /// UInt16 index format checked in BuildMesh; 16384 stars would need 65536 and be rejected.
        /// </summary>
        internal const int StarsPerMesh = 16383;
        private static readonly int ScreenStarsTextureId = Shader.PropertyToID("_SkyV7ScreenStars");
        private static readonly int ScreenViewId = Shader.PropertyToID("_SkyV7ScreenView");
        private static readonly int ScreenProjectionId = Shader.PropertyToID("_SkyV7ScreenProjection");
        /// <summary>
        /// Shared by every instance: which layer owns each registered skybox material. A later
        /// Register for the same material replaces the earlier owner.
        /// </summary>
        private static readonly Dictionary<Material, SkyV7ScreenStars> BySkybox =
            new Dictionary<Material, SkyV7ScreenStars>();
        /// <summary>
        /// Shared by every instance: which layer currently holds a binding for each camera.
        /// Together with BySkybox it decides whether the callback subscription is kept.
        /// </summary>
        private static readonly Dictionary<Camera, SkyV7ScreenStars> ByCamera =
            new Dictionary<Camera, SkyV7ScreenStars>();
        /// <summary>
        /// Per cube face, indexed by the face argument of AngularHalfAxes: the face normal, with Us
        /// and Vs giving the two in-plane directions for that same face.
        /// </summary>
        private static readonly Vector3[] Axes = {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back
        };
        private static readonly Vector3[] Us = {
            Vector3.back, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, Vector3.left
        };
        private static readonly Vector3[] Vs = {
            Vector3.down, Vector3.down, Vector3.forward, Vector3.back, Vector3.down, Vector3.down
        };

        /// <summary>
        /// Guards against subscribing OnBeginCameraRendering more than once, since the handler is
        /// static and shared by all instances.
        /// </summary>
        private static bool subscribed;

        /// <summary>
        /// Per-instance bindings; every entry here should also appear in ByCamera pointing at this
        /// instance, which Bind and Unbind maintain together.
        /// </summary>
        private readonly Dictionary<Camera, CameraBinding> cameras = new Dictionary<Camera, CameraBinding>();
        /// <summary>
        /// Every material passed to Register, kept so Dispose can remove the BySkybox entries that
        /// still point here. The list may hold duplicates.
        /// </summary>
        private readonly List<Material> skyboxes = new List<Material>();
        private readonly int starCount;
        private readonly List<Mesh> meshes = new List<Mesh>();
        private Material material;
        private readonly bool draw;
        private readonly Texture attenuation;
        private bool disposed;

        internal static Action<CommandBuffer, Camera> ExecuteOverrideForTests;
        internal static int ExecutedLayersForTests;

        /// <summary>
        /// Per-camera GPU resources plus the state used to skip repaints. HasCleanLayer is false
        /// until the first Render and again after GetDensityTarget hands out the target.
        /// </summary>
        private sealed class CameraBinding
        {
            internal RenderTexture Target;
            internal RTHandle TargetHandle;
            internal CommandBuffer Commands;
            internal MaterialPropertyBlock Properties;
            internal bool MovingStars;
            internal bool FirstShow = true;
            internal bool HasCleanLayer;
            internal LayerInputs Inputs;
        }

        /// <summary>Snapshot of the inputs that decide whether a camera's star layer must be
        /// repainted: view, projection, draw mode, motion, color profile and attenuation revision.</summary>
        private readonly partial struct LayerInputs
        {
            internal readonly Matrix4x4 View, Projection;
            internal readonly bool DrawStars;
            internal readonly bool Moving;
            private readonly bool color;
            private readonly Material skybox;
            private readonly int generation;
            private readonly Vector4 motion;
            private readonly float gamma;
            private readonly Texture profile;
            private readonly uint profileRevision, attenuationRevision;

            /// <summary>
            /// Motion, gamma and color fields only take frame values when moving is true; the
            /// caller only passes true with a non-null frame, so frame is not dereferenced when it
            /// is null. The update counters of the profile and attenuation textures are stored so
            /// that changes to those textures give a different snapshot.
            /// </summary>
            internal LayerInputs(Camera camera, Material skybox, BraraRoFrame frame, bool moving, bool drawStars, Texture attenuation)
            {
                View = camera.worldToCameraMatrix; Projection = LayerProjection(camera.projectionMatrix);
                this.skybox = skybox; generation = frame?.Generation ?? 0; Moving = moving; DrawStars = drawStars;
                motion = moving ? frame.ShaderMotion : Vector4.zero;
                gamma = moving ? (float)frame.Context.Gamma : 1f;
                color = moving && frame.ColorEnabled && SkyV7DopplerBench.Component != DopplerBenchComponent.NoStarColor;
                profile = color ? frame.Profile : null;
                profileRevision = (uint)(profile != null ? profile.updateCount : 0);
                attenuationRevision = attenuation.updateCount;
            }
        }

        /// <summary>
        /// Eight floats per vertex, in the same order as the four vertex attributes declared in
        /// BuildMesh: direction, color, magnitude and foreground, copied straight from one star's
        /// eight catalog floats.
        /// </summary>
        private struct StarVertex
        {
            internal Vector3 Direction;
            internal Vector3 Color;
            internal float Magnitude;
            internal float Foreground;
        }

        /// <summary>
        /// Splits the catalog into meshes of at most StarsPerMesh stars, then creates the material.
        /// For 40000 stars (320000 floats) the loop builds meshes of 16383, 16383 and 7234 stars.
        /// </summary>
        internal SkyV7ScreenStars(float[] bright, Texture attenuationLut, bool drawStars)
        {
            if (bright == null) throw new ArgumentNullException(nameof(bright));
            if (attenuationLut == null) throw new ArgumentNullException(nameof(attenuationLut));
            Shader shader = Resources.Load<Shader>("SkyV7ScreenStars");
            if (shader == null) throw new NotSupportedException("Шейдер экранных звёзд Sky v7 недоступен");
            if (bright.Length % 8 != 0)
                throw new ArgumentException("Каталог требует восемь float на звезду", nameof(bright));
            attenuation = attenuationLut;
            starCount = bright.Length / 8;
            // If a mesh or the material fails, Dispose destroys whatever was already built before
            // the exception is rethrown.
            try
            {
                using (SkyV7CpuProfile.Sample meshUpload = SkyV7CpuProfile.Begin("SkyV7.CPU.MeshUpload"))
                {
                    for (int offset = 0; offset < starCount; offset += StarsPerMesh)
                        meshes.Add(BuildMesh(bright, offset, Math.Min(StarsPerMesh, starCount - offset)));
                    material = new Material(shader) { name = "Sky v7 screen stars" };
                    BindAttenuation(material);
                    draw = drawStars;
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// A cube attenuation texture turns on SKY_NATIVE_ATT and binds to the cube slot; any other
        /// texture binds to the LUT slot. Width and height are always set. MeasureCoverage calls
        /// this on its copied material as well.
        /// </summary>
        private void BindAttenuation(Material destination)
        {
            if (attenuation.dimension == TextureDimension.Cube)
            {
                destination.EnableKeyword("SKY_NATIVE_ATT");
                destination.SetTexture("_SkyV7AttenuationCube", attenuation);
                destination.SetFloat("uAttenuationSize", attenuation.width);
            }
            else destination.SetTexture("uAttenuationLut", attenuation);
            destination.SetFloat("uLutWidth", attenuation.width);
            destination.SetFloat("uLutHeight", attenuation.height);
        }

        /// <summary>
        /// Reports zero after Dispose even though starCount is readonly and keeps its value.
        /// </summary>
        internal int StarCount => disposed ? 0 : starCount;
        internal int MeshCount => meshes.Count;
        internal IReadOnlyList<Mesh> Meshes => meshes;
        internal bool DrawEnabled => draw;

        internal static bool IsBoundForTests(Camera camera) =>
            camera != null && ByCamera.ContainsKey(camera);

        internal static bool IsSubscribedForTests => subscribed;

        internal static void ConfigureCameraMatrices(
            MaterialPropertyBlock properties, Matrix4x4 view, Matrix4x4 projection)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.SetMatrix(ScreenViewId, view);
            properties.SetMatrix(ScreenProjectionId, projection);
        }

        /// <summary>
        /// Converts the camera projection for the GPU with the render-into-texture flag set,
        /// because the layer is drawn into an off-screen target.
        /// </summary>
        internal static Matrix4x4 LayerProjection(Matrix4x4 cameraProjection) =>
            GL.GetGPUProjectionMatrix(cameraProjection, true);

        /// <summary>
        /// Draws one mesh with identity object matrix. starBase is the catalog index of the mesh's
        /// first star, passed as uStarBase so the shader can see each star's global index and not
        /// only its index within the mesh.
        /// </summary>
        internal static void DrawLayer(CommandBuffer commands, Mesh layerMesh, Material layerMaterial,
            MaterialPropertyBlock properties, Matrix4x4 view, Matrix4x4 gpuProjection,
            int starBase = 0)
        {
            if (commands == null) throw new ArgumentNullException(nameof(commands));
            ConfigureCameraMatrices(properties, view, gpuProjection);
            properties.SetFloat("uStarBase", starBase);
            commands.DrawMesh(
                layerMesh, Matrix4x4.identity, layerMaterial, 0, 0, properties);
        }

        internal void DrawForTests(CommandBuffer commands, MaterialPropertyBlock properties,
            Matrix4x4 view, Matrix4x4 cameraProjection)
        {
            if (commands == null) throw new ArgumentNullException(nameof(commands));
            if (disposed || material == null) throw new ObjectDisposedException(nameof(SkyV7ScreenStars));
            DrawMeshes(commands, properties, view, LayerProjection(cameraProjection));
        }

        /// <summary>
        /// Draws all meshes in order with a running star offset. With two full meshes the second
        /// gets starBase 16383, because vertexCount / 4 recovers the star count of the first.
        /// </summary>
        private void DrawMeshes(CommandBuffer commands, MaterialPropertyBlock properties,
            Matrix4x4 view, Matrix4x4 projection, Material overrideMaterial = null)
        {
            int starBase = 0;
            foreach (Mesh layerMesh in meshes)
            {
                DrawLayer(commands, layerMesh, overrideMaterial ?? material, properties, view, projection, starBase);
                starBase += layerMesh.vertexCount / 4;
            }
        }

        /// <summary>Measurement only: renders the catalogue with the coverage keyword and counts
        /// visible star centres, covered pixels and pixels covered by more than one star.</summary>
        internal static bool MeasureCoverage(Camera camera, out (long Freeze, long Visible, long Overlap) counts)
        {
            counts = default;
            if (!ByCamera.TryGetValue(camera, out SkyV7ScreenStars layer) || layer.material == null ||
                !layer.cameras.TryGetValue(camera, out CameraBinding binding)) return false;
            int width = binding.Target.width, height = binding.Target.height;
            // The probe is the same size as the camera's target and uses the same half-float RGBA
            // format, so each pixel reads back as four ushort halves.
            RenderTexture probe = RenderTexture.GetTemporary(width, height, 0,
                RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            RenderTexture previous = RenderTexture.active;
            Texture2D pixels = new Texture2D(width, height, TextureFormat.RGBAHalf, false, true);
            // A copy of the layer material, so the measurement keyword and rebinding do not change
            // the material used for normal rendering.
            Material measure = new Material(layer.material);
            try
            {
                measure.EnableKeyword("SKY_MEASURE_STAR_COVERAGE");
                layer.BindAttenuation(measure);
                using (CommandBuffer commands = new CommandBuffer
                {
                    name = "SkyGen: покрытие экранных звёзд"
                })
                {
                    commands.SetRenderTarget(probe);
                    commands.ClearRenderTarget(false, true, Color.clear);
                    // Uses the camera's current property block, so the motion settings from its
                    // last Render apply to the measurement too.
                    layer.DrawMeshes(commands, binding.Properties, camera.worldToCameraMatrix,
                        LayerProjection(camera.projectionMatrix), measure);
                    Graphics.ExecuteCommandBuffer(commands);
                }
                // ReadPixels reads from the active render target, so the probe must be active
                // first; the previous target is restored in finally.
                RenderTexture.active = probe;
                pixels.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                NativeArray<ushort> halves = pixels.GetPixelData<ushort>(0);
                long visible = 0, covered = 0, overlap = 0, lit = 0, raster = 0;
                // Steps four halves per pixel. Red holds how many stars cover the pixel, green
                // visible centres and blue rasterized fragments. A pixel with red 2 adds one
                // covered, one overlap and two lit samples.
                for (int i = 0; i < halves.Length; i += 4)
                {
                    int coverage = (int)Mathf.HalfToFloat(halves[i]);
                    if (coverage > 0) covered++; if (coverage > 1) overlap++; lit += coverage;
                    visible += (int)Mathf.HalfToFloat(halves[i + 1]);
                    raster += (int)Mathf.HalfToFloat(halves[i + 2]);
                }
                counts = (visible, covered, overlap);
                Debug.Log(FormattableString.Invariant($"[SkyDoppler] star-coverage frame={Time.frameCount} segment={SkyV7DopplerBench.Segment} camera={camera.GetInstanceID()} mode={BraraRoViewContexts.ForCamera(camera)?.Mode} width={width} height={height} submitted={layer.StarCount} visibleCenters={visible} litSamples={lit} coveredPixels={covered} overlapPixels={overlap} rasterFragments={raster}"));
                return true;
            }
            finally
            {
                // Runs even if the draw or readback throws, so the temporary target, the copied
                // material and the readback texture are never left behind.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(probe);
                DestroyObject(measure);
                DestroyObject(pixels);
            }
        }

        /// <summary>
        /// Exposes the instance IDs of the camera's target and command buffer so tests can check
        /// whether a rebind reused or replaced them.
        /// </summary>
        internal static bool TryGetResourceIdentityForTests(Camera camera, out int target, out int handle)
        {
            target = handle = 0;
            if (camera == null || !ByCamera.TryGetValue(camera, out SkyV7ScreenStars layer) ||
                !layer.cameras.TryGetValue(camera, out CameraBinding binding)) return false;
            target = binding.Target.GetInstanceID(); handle = binding.Commands.GetHashCode();
            return true;
        }

        internal static Mesh BuildMesh(float[] bright)
        {
            if (bright == null || bright.Length % 8 != 0)
                throw new ArgumentException("List stars require eight floats per star", nameof(bright));
            return BuildMesh(bright, 0, bright.Length / 8);
        }

        /// <summary>
        /// Emits four identical vertices per star followed by two triangles, (o, o+2, o+1) and
        /// (o+2, o+3, o+1), which share the o+1 to o+2 diagonal. The checked multiplications throw
        /// on overflow before the UInt16 limit test.
        /// </summary>
        private static Mesh BuildMesh(float[] bright, int start, int stars)
        {
            int vertices = checked(stars * 4);
            if (vertices > ushort.MaxValue) throw new ArgumentException("List stars exceed the UInt16 mesh layout", nameof(bright));
            StarVertex[] data = new StarVertex[vertices];
            ushort[] indices = new ushort[checked(stars * 6)];
            for (int star = 0; star < stars; star++)
            {
                int v = (start + star) * 8, o = star * 4, i = star * 6;
                // Only the direction is normalized; color, magnitude and foreground are copied
                // unchanged.
                Vector3 direction = new Vector3(bright[v], bright[v + 1], bright[v + 2]).normalized;
                Vector3 color = new Vector3(bright[v + 3], bright[v + 4], bright[v + 5]);
                for (int corner = 0; corner < 4; corner++)
                    data[o + corner] = new StarVertex { Direction = direction, Color = color,
                        Magnitude = bright[v + 6], Foreground = bright[v + 7] };
                indices[i] = (ushort)o; indices[i + 1] = (ushort)(o + 2); indices[i + 2] = (ushort)(o + 1);
                indices[i + 3] = (ushort)(o + 2); indices[i + 4] = (ushort)(o + 3); indices[i + 5] = (ushort)(o + 1);
            }
            Mesh result = new Mesh { name = "Sky v7 screen stars" };
            try
            {
                // Layout descriptors must match StarVertex field order and sizes, because the
                // array is uploaded as raw memory.
                result.SetVertexBufferParams(vertices, new[] {
                    new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                    new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 3),
                    new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 1),
                    new VertexAttributeDescriptor(VertexAttribute.TexCoord1, VertexAttributeFormat.Float32, 1)
                });
                result.SetVertexBufferData(data, 0, 0, vertices, 0, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
                result.SetIndexBufferParams(indices.Length, IndexFormat.UInt16);
                result.SetIndexBufferData(indices, 0, 0, indices.Length, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
                result.SetSubMesh(0, new SubMeshDescriptor(0, indices.Length),
                    MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
                // Bounds are set by hand because recalculation was turned off above; the box spans
                // two million units on each side of the origin.
                result.bounds = new Bounds(Vector3.zero, Vector3.one * 2000000);
                // Passing true releases the CPU-side copy, so the mesh data can no longer be read
                // from script after this.
                result.UploadMeshData(true);
                return result;
            }
            catch { DestroyObject(result); throw; }
        }

        /// <summary>
        /// The larger of the two angular half-extents that AngularHalfAxes returns.
        /// </summary>
        internal static double AngularHalfSize(Vector3 direction, int face, float radius) =>
            Math.Max(AngularHalfAxes(direction, face, radius).x,
                AngularHalfAxes(direction, face, radius).y);
        /// <summary>
        /// Projects the direction onto the face plane as (tu, tv), steps one texel each way along u
        /// and v, and halves the angle between each pair of stepped directions. For face 0 with
        /// direction equal to its axis and radius 1, texel is 2/2048, about 0.000977, so each
        /// half-extent is about 0.000977 rad. An out-of-range face or a radius of zero or less
        /// returns zero.
        /// </summary>
        internal static Vector2 AngularHalfAxes(Vector3 direction, int face, float radius)
        {
            if (face < 0 || face >= 6 || radius <= 0f) return Vector2.zero;
            Vector3 axis = Axes[face], u = Us[face], v = Vs[face];
            double denom = Vector3.Dot(direction, axis);
            double tu = Vector3.Dot(direction, u) / denom, tv = Vector3.Dot(direction, v) / denom;
            double texel = 2.0 * radius / 2048.0;
            Vector3 right = (axis + (float)(tu + texel) * u + (float)tv * v).normalized;
            Vector3 left = (axis + (float)(tu - texel) * u + (float)tv * v).normalized;
            Vector3 up = (axis + (float)tu * u + (float)(tv + texel) * v).normalized;
            Vector3 down = (axis + (float)tu * u + (float)(tv - texel) * v).normalized;
            // Clamping the dot product to [-1, 1] keeps Acos from returning NaN when rounding
            // pushes it slightly above 1.
            double halfWidth = Math.Acos(Math.Max(-1, Math.Min(1, Vector3.Dot(right, left)))) * 0.5;
            double halfHeight = Math.Acos(Math.Max(-1, Math.Min(1, Vector3.Dot(up, down)))) * 0.5;
            return new Vector2((float)halfWidth, (float)halfHeight);
        }

        /// <summary>
        /// Only registers the material for lookup; cameras are bound later by the render callback
        /// once they resolve to this skybox.
        /// </summary>
        internal void Register(Material skybox)
        {
            if (disposed || skybox == null) return;
            BySkybox[skybox] = this;
            skyboxes.Add(skybox);
            EnsureSubscribed();
        }

        private static void EnsureSubscribed()
        {
            if (subscribed) return;
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            subscribed = true;
        }

        /// <summary>
        /// Unsubscribes only when no camera and no skybox is mapped to any instance, because the
        /// handler is shared.
        /// </summary>
        private static void ReleaseSubscriptionIfIdle()
        {
            if (!subscribed || ByCamera.Count != 0 || BySkybox.Count != 0) return;
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            subscribed = false;
        }

        /// <summary>
        /// Only game cameras that clear to the skybox take part. An enabled Skybox component with a
        /// material overrides the scene-wide RenderSettings skybox.
        /// </summary>
        private static Material ResolveSkybox(Camera camera)
        {
            if (camera.cameraType != CameraType.Game || camera.clearFlags != CameraClearFlags.Skybox) return null;
            Skybox component;
            if (camera.TryGetComponent(out component) && component.enabled && component.material != null)
                return component.material;
            return RenderSettings.skybox;
        }

        internal static bool HasVisibleLayer(Camera camera)
        {
            Material skybox = ResolveSkybox(camera);
            return skybox != null && BySkybox.TryGetValue(skybox, out SkyV7ScreenStars layer) && layer.draw;
        }

        /// <summary>
        /// Returns the camera's target for outside drawing and clears HasCleanLayer, so the next
        /// Render repaints the stars and does not keep contents that may have been written over.
        /// </summary>
        internal static RTHandle GetDensityTarget(Camera camera)
        {
            if (!(ByCamera.TryGetValue(camera, out SkyV7ScreenStars layer) && layer.draw &&
                layer.cameras.TryGetValue(camera, out CameraBinding binding))) return null;
            binding.HasCleanLayer = false;
            return binding.TargetHandle;
        }

        /// <summary>Moves the camera's binding to the layer registered for the skybox, first
        /// unbinding a layer that belongs to another skybox or to none.</summary>
        internal static void BindForSkybox(Camera camera, Material skybox)
        {
            // A stale binding is dropped when there is no skybox, the skybox is not registered, or
            // it belongs to another instance; then the owner, if any, binds the camera.
            if (camera == null) return;
            if (ByCamera.TryGetValue(camera, out SkyV7ScreenStars stale) &&
                (skybox == null || !BySkybox.TryGetValue(skybox, out SkyV7ScreenStars fresh) ||
                    !ReferenceEquals(stale, fresh)))
                stale.Unbind(camera);
            if (skybox != null && BySkybox.TryGetValue(skybox, out SkyV7ScreenStars owner))
                owner.Bind(camera);
        }

        /// <summary>
        /// Target size comes from the camera's target texture if it has one, otherwise from its
        /// pixel size, clamped to at least 1. A binding of matching size with a created texture is
        /// kept; otherwise the old resources are freed and new ones allocated.
        /// </summary>
        private void Bind(Camera camera)
        {
            if (disposed || material == null) return;
            RenderTexture configuredTarget = camera.targetTexture;
            int width = Mathf.Max(1, configuredTarget != null ? configuredTarget.width : camera.pixelWidth);
            int height = Mathf.Max(1, configuredTarget != null ? configuredTarget.height : camera.pixelHeight);
            if (cameras.TryGetValue(camera, out CameraBinding existing) &&
                existing.Target.width == width && existing.Target.height == height &&
                existing.Target.IsCreated())
            {
                ByCamera[camera] = this;
                return;
            }
            Unbind(camera);
            using (SkyV7CpuProfile.Sample binding = SkyV7CpuProfile.Begin("SkyV7.CPU.CameraTarget"))
            {
                // Half-float color with no depth, no MSAA and point filtering, so each star layer
                // pixel is stored and sampled as written.
                RenderTexture target = new RenderTexture(width, height, 0,
                    RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear) {
                    name = "Sky v7 screen stars",
                    filterMode = FilterMode.Point, antiAliasing = 1, bindTextureMS = false, useMipMap = false,
                    autoGenerateMips = false, enableRandomWrite = false
                };
                target.Create();
                cameras[camera] = new CameraBinding { Target = target,
                    TargetHandle = RTHandles.Alloc(target),
                    Commands = new CommandBuffer { name = "Sky v7 screen stars before skybox" },
                    Properties = new MaterialPropertyBlock() };
                ByCamera[camera] = this;
                // Bind can run without a prior Register call on this path, so it ensures the
                // subscription itself.
                EnsureSubscribed();
            }
        }

        /// <summary>
        /// For a camera whose skybox is registered, rebinds it if it is bound to a different
        /// instance, then renders. A camera still bound but without a registered skybox is rendered
        /// with no skybox.
        /// </summary>
        private static void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (camera == null) return;
            Material skybox = ResolveSkybox(camera);
            if (skybox != null && BySkybox.TryGetValue(skybox, out SkyV7ScreenStars owner))
            {
                if (!ByCamera.TryGetValue(camera, out SkyV7ScreenStars bound) || !ReferenceEquals(bound, owner))
                    BindForSkybox(camera, skybox);
                if (ByCamera.TryGetValue(camera, out SkyV7ScreenStars binding))
                    binding.Render(context, camera, skybox);
                return;
            }
            // A switched camera may keep a target, but it no longer declares a screen layer.
            if (ByCamera.TryGetValue(camera, out SkyV7ScreenStars stale)) stale.Render(context, camera, null);
        }

        /// <summary>
        /// Wraps the callback in BeginSky and EndSky so BraraRoViewContexts.ForCamera has a frame
        /// for the camera during the test render; EndSky runs even if rendering throws.
        /// </summary>
        internal static void RenderForTests(Camera camera)
        {
            BraraRoViewContexts.BeginSky(default, camera);
            try { OnBeginCameraRendering(default, camera); }
            finally { BraraRoViewContexts.EndSky(default, camera); }
        }

        /// <summary>
        /// The command buffer is always rebuilt and always publishes the global texture, but the
        /// clear and draw are recorded only on a repaint. After a successful pass the new snapshot
        /// is stored and the layer is marked clean.
        /// </summary>
        private void Render(ScriptableRenderContext context, Camera camera, Material skybox)
        {
            if (disposed || material == null) return;
            // A transition might switch targets between callbacks. Rebinding inside this same
            // callback is valid and keeps the current camera's resource size authoritative.
            RenderTexture configuredTarget = camera.targetTexture;
            int width = Mathf.Max(1, configuredTarget != null ? configuredTarget.width : camera.pixelWidth);
            int height = Mathf.Max(1, configuredTarget != null ? configuredTarget.height : camera.pixelHeight);
            // Rebinds if the camera was resized between callbacks; if Bind refused, for example
            // after disposal, nothing is drawn.
            if (!cameras.TryGetValue(camera, out CameraBinding binding) ||
                binding.Target.width != width || binding.Target.height != height ||
                !binding.Target.IsCreated())
            {
                Bind(camera);
                if (!cameras.TryGetValue(camera, out binding)) return;
            }
            using (SkyV7CpuProfile.Sample command = SkyV7CpuProfile.Begin(binding.FirstShow
                ? "SkyV7.CPU.FirstShow" : "SkyV7.CPU.ScreenLayer"))
            {
                CommandBuffer commands = binding.Commands;
                commands.Clear();
                BraraRoFrame spaceFrame = BraraRoViewContexts.ForCamera(camera);
                // Motion applies only when the camera's frame is moving, has a curve, and its set
                // points to this layer and to the same skybox being rendered.
                var moving = spaceFrame is { IsMoving: true } && spaceFrame.Curve != null &&
                    ReferenceEquals(spaceFrame.Set.ScreenStars, this) &&
                    ReferenceEquals(spaceFrame.Set.Skybox, skybox);
                bool drawStars = draw && SkyV7DopplerBench.Component != DopplerBenchComponent.ClearStars;
                var inputs = new LayerInputs(camera, skybox, spaceFrame, moving, drawStars, attenuation);
                // The first render, or any render after GetDensityTarget, always repaints; later
                // ones repaint only when LayerInputs.Matches reports a difference from the stored
                // snapshot.
                bool repaint = !binding.HasCleanLayer || !inputs.Matches(binding.Inputs);
                if (repaint)
                {
                    var marker = DopplerGpuTrace.Marker(camera, "stars");
                    var slot = SkyV7DopplerMetalStars.Active?.Begin(commands, camera);
                    if (marker != null) commands.BeginSample(marker);
                    commands.SetRenderTarget(binding.Target);
                    commands.ClearRenderTarget(false, true, Color.clear);
                    if (moving)
                    {
                        spaceFrame.SetStars(binding.Properties, height);
                        binding.MovingStars = true;
                    }
                    else
                    {
                        // The property block keeps values between frames, so the motion vector is
                        // zeroed once when a camera stops moving, or the stale motion would stay
                        // applied.
                        if (binding.MovingStars) binding.Properties.SetVector(SkyV7Doppler.MotionId, Vector4.zero);
                        binding.MovingStars = false;
                    }
                    if (drawStars) DrawMeshes(commands, binding.Properties, inputs.View, inputs.Projection);
                    if (marker != null) commands.EndSample(marker);
                    if (slot != null) slot.Timer.End(commands);
                }
                // Set even when the old layer is reused, so the global texture always points at
                // this camera's target during its render.
                commands.SetGlobalTexture(ScreenStarsTextureId, binding.Target);
                if (DopplerRenderTrace.Enabled)
                    DopplerRenderTrace.Record(new DopplerRenderSample(camera, RenderPassEvent.BeforeRendering,
                        nameof(SkyV7ScreenStars), repaint ? drawStars ? "clear+draw" : "clear" : "reuse",
                        "stars", width, height, binding.Target.graphicsFormat,
                        binding.Target.descriptor.depthStencilFormat, 0.0));
                ExecutedLayersForTests++;
                // Tests can capture the command buffer instead of running it through the render
                // context.
                if (ExecuteOverrideForTests != null) ExecuteOverrideForTests(commands, camera);
                else context.ExecuteCommandBuffer(commands);
                binding.FirstShow = false;
                binding.Inputs = inputs;
                binding.HasCleanLayer = true;
            }
        }

        /// <summary>
        /// Frees the command buffer, handle and texture in that order, then removes the ByCamera
        /// entry only if this instance still owns it, because another instance may already have
        /// taken the camera.
        /// </summary>
        private void Unbind(Camera camera)
        {
            if (!cameras.TryGetValue(camera, out CameraBinding binding)) return;
            binding.Commands.Release();
            binding.TargetHandle.Release();
            binding.Target.Release();
            DestroyObject(binding.Target);
            cameras.Remove(camera);
            if (ByCamera.TryGetValue(camera, out SkyV7ScreenStars owner) && ReferenceEquals(owner, this))
                ByCamera.Remove(camera);
            ReleaseSubscriptionIfIdle();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Iterates over a copy of the keys because Unbind removes entries from cameras.
            foreach (Camera camera in new List<Camera>(cameras.Keys)) Unbind(camera);
            // Removes only the skybox entries that still point here; a material re-registered by
            // another instance keeps its new owner.
            foreach (Material skybox in skyboxes)
                if (skybox != null && BySkybox.TryGetValue(skybox, out SkyV7ScreenStars owner) && owner == this)
                    BySkybox.Remove(skybox);
            skyboxes.Clear();
            foreach (Mesh layerMesh in meshes) DestroyObject(layerMesh);
            meshes.Clear();
            DestroyObject(material);
            material = null;
            ReleaseSubscriptionIfIdle();
        }

        /// <summary>
        /// Destroy is deferred and meant for play mode; outside play mode DestroyImmediate is used
        /// so the object is released at once.
        /// </summary>
        private static void DestroyObject(UnityEngine.Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }
    }
}
