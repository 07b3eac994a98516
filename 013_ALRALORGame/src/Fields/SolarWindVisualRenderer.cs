/*
 * Draws one solar wind field, an annulus from a shared environment dataset, as child meshes:
 * several depth layers of procedurally placed cloud arcs, plus one elliptical tube body along the
 * annulus midline. Configure checks the shaders and the field, then either builds owned materials
 * and meshes or reuses them, and calls Present. On each call Present reads the field geometry for
 * the given time, moves the object to the field centre, and pushes time, colour, seed, flow sign
 * and angular rate through one reused property block. Shared-space X and Y map to Unity Z and X
 * throughout. ClearField hides the field; Dispose and OnDestroy free what it owns.
 */
using System;
using ALRALOR.Network.World;
using ALRALOR.Shared.Fields;
using UnityEngine;
using SharedVector2 = ALRALOR.Shared.Math.Vector2;

namespace ALRALOR.Game.Fields
{
    [DisallowMultipleComponent]
    public sealed class SolarWindVisualRenderer : MonoBehaviour, IDisposable
    {
        /// <summary>
        /// The shader property ids are resolved once for the type, so Present sets values by id
        /// rather than by name.
        /// </summary>
        private static readonly int SourceColorId = Shader.PropertyToID("_SourceColor");
        private static readonly int VisualTimeId = Shader.PropertyToID("_VisualTime");
        private static readonly int SeedId = Shader.PropertyToID("_Seed");
        private static readonly int FlowSignId = Shader.PropertyToID("_FlowSign");
        private static readonly int AngularRateId = Shader.PropertyToID("_AngularRate");
        private static readonly int RingDataId = Shader.PropertyToID("_RingData");
        private static readonly int FineDetailId = Shader.PropertyToID("_FineDetail");

        /// <summary>
        /// Present and ReferenceFrontPosition both wrap world time by this period, so the shader
        /// time and the CPU front position use the same wrapped value. For example, a time of 2000
        /// s wraps to about 36.5 s.
        /// </summary>
        private const double MotionPeriodSeconds = 1963.495458095688;
        private const float AngularRateRadPerSecond = 0.0032f;

        /// <summary>
        /// The dataset also serves as the configured flag: Present, FlowDirection,
        /// ReferenceFrontPosition and FieldDrawSubmissions treat null as not configured.
        /// </summary>
        private EnvironmentDataset dataset;
        private int fieldIndex;
        private int seed;
        /// <summary>
        /// Holds +1 or -1, taken from the wind at Configure. It sets which way the arcs curve and
        /// the direction of rotation.
        /// </summary>
        private float flowSign;
        /// <summary>
        /// These arrays are index-aligned with Layers + 1 entries: depth layers first, then the
        /// body at the last index, which Present relies on.
        /// </summary>
        private Mesh[] meshes = Array.Empty<Mesh>();
        private MeshRenderer[] renderers = Array.Empty<MeshRenderer>();
        private GameObject[] layerObjects = Array.Empty<GameObject>();
        private Material material;
        private Material bodyMaterial;
        private SolarWindQuality activeQuality;
        /// <summary>
        /// One block is reused and refilled for each renderer in Present.
        /// </summary>
        private MaterialPropertyBlock block;

        /// <summary>
        /// Present sets this value. Configure's reuse test compares against the geometry from the
        /// previous Present.
        /// </summary>
        public FieldGeometry Geometry { get; private set; }
        public double VisualTime { get; private set; }
        public int OwnedMeshCount => meshes.Length;
        public int OwnedMaterialCount => (material != null ? 1 : 0) + (bodyMaterial != null ? 1 : 0);
        /// <summary>
        /// Reports zero after ClearField even though the renderers still exist, because the dataset
        /// has been dropped.
        /// </summary>
        public int FieldDrawSubmissions => dataset == null ? 0 : renderers.Length;

        /// <summary>
        /// Throws ArgumentException before touching owned resources when the time, colour, shaders,
        /// annulus shape or wind descriptor is invalid. A null bodyShader falls back to the shader
        /// looked up by name.
        /// </summary>
        public void Configure(EnvironmentDataset dataset, int index, Shader shader,
            SolarWindQuality quality, int seed, double time, Color sourceColor,
            Shader bodyShader = null)
        {
            ValidatePresentation(time, sourceColor);
            var geometry = FieldGeometrySampler.Geometry(dataset, index, time);
            var profile = SolarWindVisualProfile.For(quality);
            if (shader == null || !shader.isSupported
                || shader.name != "ALRALOR/Fields/SolarWindRiver")
            {
                throw new ArgumentException(
                    "Expected supported ALRALOR/Fields/SolarWindRiver shader",
                    nameof(shader));
            }
            bodyShader = bodyShader != null ? bodyShader
                : Shader.Find("ALRALOR/Fields/SolarWindBody");
            if (bodyShader == null || !bodyShader.isSupported
                || bodyShader.name != "ALRALOR/Fields/SolarWindBody")
            {
                throw new ArgumentException(
                    "Expected supported ALRALOR/Fields/SolarWindBody shader",
                    nameof(bodyShader));
            }
            if (!geometry.IsAnnulus) throw new ArgumentException(
                "Expected SolarWind annulus", nameof(dataset));
            // Samples the wind on the annulus midline, offset from the centre along shared X. For
            // inner 1000 and outer 3000, the probe sits 2000 from the centre.
            float radius = (float)((geometry.InnerRadiusM
                + geometry.OuterRadiusM) * 0.5);
            var contribution = FieldGeometrySampler.Sample(dataset, index,
                new EnvironmentQuery(new SharedVector2(geometry.Center.X + radius,
                    geometry.Center.Y), time));
            if (contribution.Family != FieldFamily.SolarWind
                || !contribution.Wind.HasValue)
                throw new ArgumentException(
                    "Expected active SolarWind descriptor", nameof(dataset));

            // At that probe the Y component is tangential, and its sign is negated. Mathf.Sign
            // returns 1 for zero, so a zero Y gives -1.
            float nextSign = -Mathf.Sign(contribution.Wind.Value.Direction.Y);
            // Resources are reused only if both shaders, the seed, the flow sign, the layer count
            // and both radii match. The radii come from the last Present, so a change in geometry
            // forces a rebuild.
            bool ownResourcesMatchConfiguration =
                material != null
                && material.shader == shader
                && bodyMaterial != null
                && bodyMaterial.shader == bodyShader
                && this.seed == seed
                && flowSign == nextSign
                && meshes.Length == profile.Layers + 1
                && Geometry.InnerRadiusM == geometry.InnerRadiusM
                && Geometry.OuterRadiusM == geometry.OuterRadiusM;
            if (!ownResourcesMatchConfiguration)
            {
                // Destroys the previous children, meshes and materials before allocating
                // replacements, so the earlier set is not left behind.
                ReleaseGeometry();
                this.seed = seed;
                // Do not share the serialized material: each field owns its
                // animation parameters.
                material = new Material(shader)
                {
                    name = "F3_SolarWind_Owned",
                    hideFlags = HideFlags.DontSave,
                };
                // The property block outlives rebuilds and releases; it is only created once.
                block = block ?? new MaterialPropertyBlock();
                // Adds one extra slot for the body.
                meshes = new Mesh[profile.Layers + 1];
                renderers = new MeshRenderer[profile.Layers + 1];
                layerObjects = new GameObject[profile.Layers + 1];
                try
                {
                    // The terminal optical surface is visually separate from
                    // the additive depth sheets and uses its own Body shader.
                    bodyMaterial = new Material(bodyShader)
                    {
                        name = "F3_SolarWind_Body_Owned",
                        hideFlags = HideFlags.DontSave,
                    };
                // Each depth layer is its own child object with its own mesh, and all of them
                // share the one depth material. Shadows, probes and motion vectors are turned off.
                for (int layer = 0; layer < profile.Layers; layer++)
                {
                    var object3D = new GameObject("SolarWind_Depth_" + layer)
                    {
                        hideFlags = HideFlags.DontSave,
                    };
                    layerObjects[layer] = object3D;
                    object3D.transform.SetParent(transform, false);
                    // The layer index is passed as the batch number, which sets that mesh's layer
                    // depths and random streams.
                    meshes[layer] = BuildLayer(geometry, profile, layer, seed, nextSign);
                    object3D.AddComponent<MeshFilter>().sharedMesh = meshes[layer];
                    var renderer = object3D.AddComponent<MeshRenderer>();
                    renderers[layer] = renderer;
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.lightProbeUsage =
                        UnityEngine.Rendering.LightProbeUsage.Off;
                    renderer.reflectionProbeUsage =
                        UnityEngine.Rendering.ReflectionProbeUsage.Off;
                    renderer.motionVectorGenerationMode =
                        MotionVectorGenerationMode.ForceNoMotion;
                }
                // The body always takes the last slot, at index Layers.
                int bodyLayer = profile.Layers;
                var body = new GameObject("SolarWind_Body") {
                    hideFlags = HideFlags.DontSave,
                };
                layerObjects[bodyLayer] = body;
                body.transform.SetParent(transform, false);
                meshes[bodyLayer] = BuildBody(geometry, profile);
                body.AddComponent<MeshFilter>().sharedMesh = meshes[bodyLayer];
                var bodyRenderer = body.AddComponent<MeshRenderer>();
                renderers[bodyLayer] = bodyRenderer;
                bodyRenderer.sharedMaterial = bodyMaterial;
                bodyRenderer.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                bodyRenderer.receiveShadows = false;
                bodyRenderer.lightProbeUsage =
                    UnityEngine.Rendering.LightProbeUsage.Off;
                bodyRenderer.reflectionProbeUsage =
                    UnityEngine.Rendering.ReflectionProbeUsage.Off;
                bodyRenderer.motionVectorGenerationMode =
                    MotionVectorGenerationMode.ForceNoMotion;
                }
                catch
                {
                    // A failed second material or mesh allocation must release
                    // every already-owned resource, so a later reconfiguration
                    // is still possible.
                    ReleaseGeometry();
                    // After cleanup the exception is rethrown, so the configuration fields below
                    // keep their previous values.
                    throw;
                }
            }

            // The configuration is committed only after the resources exist; Present then applies
            // the first values.
            this.dataset = dataset;
            fieldIndex = index;
            flowSign = nextSign;
            activeQuality = quality;
            Present(time, sourceColor);
        }

        /// <summary>
        /// Rejects invalid time or colour first, then does nothing while no dataset is configured,
        /// as after ClearField.
        /// </summary>
        public void Present(double time, Color sourceColor)
        {
            ValidatePresentation(time, sourceColor);
            if (dataset == null)
                return;
            // Geometry is read again for each time, so a field whose centre moves over time is
            // followed by the transform.
            var geometry = FieldGeometrySampler.Geometry(dataset, fieldIndex, time);
            Geometry = geometry;
            VisualTime = time;
            // Shared (X, Y) maps to Unity (Z, X) on the y = 0 plane; FlowDirection and
            // ReferenceFrontPosition use the same swap.
            transform.position = new Vector3((float)geometry.Center.Y, 0f, (float)geometry.Center.X);
            // Wrapping in double before the cast keeps the float small, so large world times do
            // not lose fractional precision.
            float wrappedTime = (float)(time % MotionPeriodSeconds);
            for (int i = 0; i < renderers.Length; ++i)
            {
                block.Clear();
                block.SetVector(SourceColorId, new Vector4(sourceColor.r, sourceColor.g,
                    sourceColor.b, sourceColor.a));
                block.SetFloat(VisualTimeId, wrappedTime);
                // Reduces the seed to 0..4095, a range a float holds exactly. For example, seed -1
                // becomes 4294967295 as uint and 4095 after the modulo.
                block.SetFloat(SeedId, (float)((uint)seed % 4096u));
                block.SetFloat(FlowSignId, flowSign);
                block.SetFloat(AngularRateId, AngularRateRadPerSecond);
                // Only the body, the last renderer, gets ring data and fine detail. For example,
                // inner 1000 and outer 3000 give (2000, 1000, 750, 0); fine detail is 1 only at
                // Full quality.
                if (i == renderers.Length - 1)
                {
                    block.SetVector(RingDataId, new Vector4(
                        (float)((geometry.InnerRadiusM + geometry.OuterRadiusM) * 0.5),
                        (float)((geometry.OuterRadiusM - geometry.InnerRadiusM) * 0.5),
                        750f, 0f));
                    block.SetFloat(FineDetailId, activeQuality == SolarWindQuality.Full
                        ? 1f : 0f);
                }
                renderers[i].SetPropertyBlock(block);
                // Enabling here undoes ClearField once a field is configured again.
                renderers[i].enabled = true;
            }
        }


        /// <summary>
        /// Returns the horizontal wind direction at a world position, sampled at the last presented
        /// VisualTime. It returns zero when unconfigured or when no wind contributes there.
        /// </summary>
        public Vector3 FlowDirection(Vector3 position)
        {
            if (dataset == null) return Vector3.zero;
            var contribution = FieldGeometrySampler.Sample(dataset, fieldIndex,
                new EnvironmentQuery(new SharedVector2(position.z, position.x), VisualTime));
            if (!contribution.Wind.HasValue) return Vector3.zero;
            var direction = contribution.Wind.Value.Direction;
            return new Vector3((float)direction.Y, 0f, (float)direction.X);
        }

        /// <summary>
        /// Returns a point on the annulus midline rotating at AngularRateRadPerSecond in the flow
        /// direction, measured from world +X toward +Z. For example, at 100 s with flowSign 1 the
        /// point is 0.32 rad around.
        /// </summary>
        public Vector3 ReferenceFrontPosition(double time)
        {
            // Color.white only lets the shared validator check the time; colour plays no part
            // here.
            ValidatePresentation(time, Color.white);
            // Unlike Present, this throws when unconfigured, because there is no position to
            // return.
            if (dataset == null) throw new InvalidOperationException(
                "Field is not configured");
            var geometry = FieldGeometrySampler.Geometry(dataset, fieldIndex, time);
            double angle = time % MotionPeriodSeconds * AngularRateRadPerSecond
                * flowSign;
            double radius = (geometry.InnerRadiusM + geometry.OuterRadiusM) * 0.5;
            return new Vector3((float)geometry.Center.Y
                + (float)(System.Math.Cos(angle) * radius), 0f,
                (float)geometry.Center.X + (float)(System.Math.Sin(angle) * radius));
        }

        private static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Rejects time that is NaN, infinite or negative, and any colour channel that is NaN,
        /// infinite or negative. Channels above 1 pass.
        /// </summary>
        private static void ValidatePresentation(double time, Color color)
        {
            if (double.IsNaN(time) || double.IsInfinity(time) || time < 0.0)
                throw new ArgumentException(
                    "Expected finite nonnegative world time", nameof(time));
            if (!Finite(color.r) || !Finite(color.g) || !Finite(color.b) ||
                !Finite(color.a) || color.r < 0f || color.g < 0f ||
                color.b < 0f || color.a < 0f)
                throw new ArgumentException(
                    "Expected finite nonnegative linear stellar colour", nameof(color));
        }

        /// <summary>
        /// Builds one depth-layer mesh of DepthSetsPerMesh × Arcs tubes, each a swept cross-section
        /// of (AlongSegments+1) × (CrossSegments+1) vertices. For example, 8 along and 6 cross
        /// segments give 63 vertices and 288 indices per arc.
        /// </summary>
        private static Mesh BuildLayer(FieldGeometry geometry,
            SolarWindVisualProfile profile, int batch, int seed, float direction)
        {
            int ring = profile.CrossSegments + 1;
            int arcVertices = (profile.AlongSegments + 1) * ring;
            int vertexCount = profile.DepthSetsPerMesh * profile.Arcs * arcVertices;
            var vertices = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uv0 = new Vector2[vertexCount];
            var uvProgress = new Vector3[vertexCount];
            var triangleCount = profile.DepthSetsPerMesh * profile.Arcs
                * profile.AlongSegments * profile.CrossSegments * 6;
            var triangles = new int[triangleCount];
            // outerMm holds the annulus width. mToMm scales sizes written for a band 3000 wide, so
            // a 6000-wide annulus doubles every arc length and section radius.
            float outerMm = (float)(geometry.OuterRadiusM - geometry.InnerRadiusM);
            float mToMm = outerMm / 3000f;
            for (int depth = 0; depth < profile.DepthSetsPerMesh; ++depth)
            {
                // Depth is counted in thirds across all batches. For example, batch 1 with 2 sets
                // per mesh at depth 0 gives 2/3.
                float layerDepth = (batch * profile.DepthSetsPerMesh + depth) / 3f;
                // Each depth set seeds its own stream: the seed XOR (integer depth index + 1) ×
                // 0x9e3779b9. The + 1 keeps index 0 from contributing zero.
                uint random = (uint)seed ^ (uint)(Mathf.RoundToInt(layerDepth * 3f) + 1)
                    * 0x9e3779b9u;
                // This xorshift32 step returns the low 24 bits over 2^24, a value in [0, 1).
                float Next()
                {
                    random ^= random << 13;
                    random ^= random >> 17;
                    random ^= random << 5;
                    return (random & 0xffffffu) / 16777216f;
                }
                // A zero state would stay zero under xorshift, so it is forced to 1 before the
                // first draw.
                if (random == 0u) random = 1u;

                for (int arc = 0; arc < profile.Arcs; ++arc)
                {
                    float baseAngle = Next() * Mathf.PI * 2f;
                    // The first 128 arcs of each set are long, thick pressure arcs. The rest are
                    // short, thin and spread wider across the band.
                    bool pressure = arc < 128;
                    // Pressure arcs centre between 13% and 87% of the width from the inner edge;
                    // the others between 6% and 94%.
                    float radial = (float)geometry.InnerRadiusM + outerMm
                        * (pressure ? 0.13f + Next() * 0.74f : 0.06f + Next() * 0.88f);
                    float arcLength = (pressure ? 1800f + Next() * 3200f
                        : 120f + Next() * 800f) * mToMm;
                    float sectionRadius = (pressure ? 120f + Next() * 220f
                        : 12f + Next() * 34f) * mToMm;
                    // Depth sets step the arc plane vertically. LayerDepth 0 sits 8% of the width
                    // below the plane, with up to ±4.5% jitter.
                    float planeBias = (layerDepth - 0.5f) * outerMm * 0.16f
                        + (Next() - 0.5f) * outerMm * 0.09f;
                    float twist = Next() * Mathf.PI * 2f;
                    float oval = 0.45f + Next() * 0.5f;
                    for (int along = 0; along <= profile.AlongSegments; ++along)
                    {
                        float t = along / (float)profile.AlongSegments;
                        // Arc length divided by radius gives the swept angle in radians, signed by
                        // the flow direction.
                        float angle = baseAngle + direction * t * arcLength / radial;
                        // The section is zero at both ends and fuller toward the end. At t = 0.5
                        // the swell is 1 × 0.675.
                        float swell = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI)),
                            0.7f) * (0.35f + 0.65f * t);
                        for (int cross = 0; cross <= profile.CrossSegments; ++cross)
                        {
                            float a = cross / (float)profile.CrossSegments
                                * Mathf.PI * 2f + Mathf.Sin(t * Mathf.PI + twist) * 0.8f;
                            // Clamping keeps every vertex radially inside the annulus and flattens
                            // sections that would cross an edge.
                            float localRadius = Mathf.Clamp(radial
                                + Mathf.Cos(a) * sectionRadius * swell,
                                (float)geometry.InnerRadiusM,
                                (float)geometry.OuterRadiusM);
                            // Height combines the depth plane, a slow wave along the arc and the
                            // vertical semi-axis. The oval factor flattens that semi-axis to
                            // 45–95% of the section radius.
                            float localY = planeBias + Mathf.Sin(t * Mathf.PI * 2f + twist)
                                * sectionRadius * 0.22f
                                + Mathf.Sin(a) * sectionRadius * swell * oval;
                            int v = (depth * profile.Arcs + arc) * arcVertices + along * ring + cross;
                            vertices[v] = new Vector3(Mathf.Cos(angle) * localRadius,
                                localY, Mathf.Sin(angle) * localRadius);
                            // The normal is the ellipse gradient, so its Y part is divided by
                            // oval.
                            normals[v] = new Vector3(Mathf.Cos(a) * Mathf.Cos(angle),
                                Mathf.Sin(a) / oval,
                                Mathf.Cos(a) * Mathf.Sin(angle)).normalized;
                            // uv0.x holds the unwrapped angle in radians. uv0.y holds the radial
                            // fraction, from 0 at the inner edge to 1 at the outer edge.
                            uv0[v] = new Vector2(angle, (localRadius -
                                (float)geometry.InnerRadiusM) / outerMm);
                            // The second UV set holds progress along the arc, position around the
                            // section and layer depth.
                            uvProgress[v] = new Vector3(t, cross /
                                (float)profile.CrossSegments, layerDepth);
                            // The last row and column only close the strip, so no quad starts
                            // there; the seam vertex is duplicated, not shared.
                            if (along != profile.AlongSegments &&
                                cross != profile.CrossSegments)
                            {
                                // The quad index follows the vertices' depth, arc, along, cross
                                // order and is multiplied by six indices for two triangles.
                                int triangle = (((depth * profile.Arcs + arc)
                                    * profile.AlongSegments + along)
                                    * profile.CrossSegments + cross) * 6;
                                triangles[triangle] = v;
                                triangles[triangle + 1] = v + ring;
                                triangles[triangle + 2] = v + 1;
                                triangles[triangle + 3] = v + 1;
                                triangles[triangle + 4] = v + ring;
                                triangles[triangle + 5] = v + ring + 1;
                            }
                        }
                    }
                }
            }
            var mesh = new Mesh { name = "F3_SolarWind_Batch_" + batch, hideFlags = HideFlags.DontSave };
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uv0;
            mesh.SetUVs(1, uvProgress);
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            // Keep clouds radially inside the annulus, but do not crop their
            // finite thickness across a wide solar system.
            var bounds = mesh.bounds;
            // The radial extents cover the whole disk around the local origin, where Present
            // places the field centre. The vertical extent keeps the computed height plus 1.
            bounds.extents = new Vector3((float)geometry.OuterRadiusM, bounds.extents.y + 1f,
                (float)geometry.OuterRadiusM);
            bounds.center = new Vector3(0f, bounds.center.y, 0f);
            mesh.bounds = bounds;
            return mesh;
        }

        /// <summary>
        /// Builds one closed tube around the annulus midline. Its elliptical cross-section has half
        /// the width radially and 750 vertically, matching the ring data Present gives the body.
        /// </summary>
        private static Mesh BuildBody(FieldGeometry geometry,
            SolarWindVisualProfile profile)
        {
            int across = profile.BodyAngularSegments;
            int cross = profile.BodyCrossSegments;
            int ring = cross + 1;
            var vertices = new Vector3[(across + 1) * ring];
            var normals = new Vector3[vertices.Length];
            var uv = new Vector2[vertices.Length];
            var triangles = new int[across * cross * 6];
            float center = (float)((geometry.InnerRadiusM + geometry.OuterRadiusM) * 0.5);
            float thickness = (float)((geometry.OuterRadiusM - geometry.InnerRadiusM)
                * 0.5);
            for (int angular = 0; angular <= across; ++angular)
            {
                float angle = angular / (float)across * Mathf.PI * 2f;
                for (int c = 0; c <= cross; ++c)
                {
                    // thickness01 is the angle around the cross-section, from 0 to 2π, and is also
                    // stored as uv.y.
                    float thickness01 = c / (float)cross * Mathf.PI * 2f;
                    float c01 = Mathf.Cos(thickness01);
                    float s01 = Mathf.Sin(thickness01);
                    float local = center + thickness * c01;
                    int v = angular * ring + c;
                    vertices[v] = new Vector3(Mathf.Cos(angle) * local,
                        750f * s01,
                        Mathf.Sin(angle) * local);
                    // The ellipse gradient normal divides the radial part by the half width and
                    // the vertical part by 750.
                    normals[v] = new Vector3(Mathf.Cos(angle) * c01 / thickness,
                        s01 / 750f,
                        Mathf.Sin(angle) * c01 / thickness).normalized;
                    uv[v] = new Vector2(angle, thickness01);
                    if (angular != across && c != cross)
                    {
                        int triangle = (angular * cross + c) * 6;
                        triangles[triangle] = v;
                        triangles[triangle + 1] = v + ring;
                        triangles[triangle + 2] = v + 1;
                        triangles[triangle + 3] = v + 1;
                        triangles[triangle + 4] = v + ring;
                        triangles[triangle + 5] = v + ring + 1;
                    }
                }
            }
            var mesh = new Mesh {
                name = "F3_Continuous_SolarWind_Body",
                hideFlags = HideFlags.DontSave,
            };
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.triangles = triangles;
            // The bounds span the full diameter and a height of 1500, each with a margin of 2.
            mesh.bounds = new Bounds(Vector3.zero,
                new Vector3((float)geometry.OuterRadiusM * 2f + 2f,
                    750f * 2f + 2f,
                    (float)geometry.OuterRadiusM * 2f + 2f));
            return mesh;
        }

        /// <summary>
        /// Hides the field without freeing anything. A later Configure with matching parameters
        /// reuses the existing meshes and materials.
        /// </summary>
        public void ClearField()
        {
            dataset = null;
            for (int i = 0; i < renderers.Length; ++i)
                renderers[i].enabled = false;
        }

        /// <summary>
        /// While playing, the deferred Destroy is used; edit mode needs DestroyImmediate. Unity's
        /// overloaded null check also skips objects that are already destroyed.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) Destroy(value);
            else DestroyImmediate(value);
        }

        /// <summary>
        /// Destroying each child object also removes its filter and renderer. Meshes and materials
        /// are not children, so they are destroyed separately. The property block is kept.
        /// </summary>
        private void ReleaseGeometry()
        {
            for (int i = 0; i < layerObjects.Length; ++i)
                DestroyOwned(layerObjects[i]);
            for (int i = 0; i < meshes.Length; ++i) DestroyOwned(meshes[i]);
            DestroyOwned(material);
            DestroyOwned(bodyMaterial);
            meshes = Array.Empty<Mesh>();
            renderers = Array.Empty<MeshRenderer>();
            layerObjects = Array.Empty<GameObject>();
            material = null;
            bodyMaterial = null;
        }

        /// <summary>
        /// A second call finds empty arrays and null materials and does nothing more.
        /// </summary>
        public void Dispose()
        {
            ClearField();
            ReleaseGeometry();
        }

        /// <summary>
        /// Unity calls this on destruction, so the owned meshes and materials go with the
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            Dispose();
        }
    }

    /// <summary>
    /// Full also turns on the body's fine detail in Present; SolarWindVisualProfile.For gives each
    /// value's profile.
    /// </summary>
    public enum SolarWindQuality
    {
        Full,
        Low,
    }
}
