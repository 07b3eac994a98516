/*
 * Rebuilds a grayscale wear mask from the player session's ship cosmetic state and binds it to the
 * body renderers. The component finds the session store through NetworkBootstrap, retrying every
 * Update until one exists, and listens to its Changed event. On a change it rebuilds only if the
 * revision, ship instance id or hull id differ from what was last applied. Stamps are converted
 * into mask-space data and rasterised into one reused 512×512 texture. The texture is set as
 * _WearMask on each renderer and destroyed with the component.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Network.Session;
using UnityEngine;

namespace ALRALOR.Art.Ships
{
    /// <summary>
    /// Coordinate is an octahedral UV in 0..1, and AngularSize is a full cone angle in degrees.
    /// Severity is the peak mask value, and only the low four bits of Seed are used.
    /// </summary>
    public readonly struct SputnikWearStampData
    {
        public SputnikWearStampData(Vector2 coordinate, byte angularSize, byte severity, uint seed)
        {
            Coordinate = coordinate;
            AngularSize = angularSize;
            Severity = severity;
            Seed = seed;
        }

        public Vector2 Coordinate { get; }
        public byte AngularSize { get; }
        public byte Severity { get; }
        public uint Seed { get; }
    }

    /// <summary>
    /// Builds the wear mask texture for the body renderers from the session's ship cosmetic state.
    /// Stamps are applied only for the supported hull.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SputnikWearMaskRenderer : MonoBehaviour
    {
        public const int MaskSize = 512;
        private const int MaximumStamps = 64;
        private const string SupportedHull = "strizh";
        private static readonly int WearMaskId = Shader.PropertyToID("_WearMask");
        [SerializeField] private Renderer[] bodyRenderers = Array.Empty<Renderer>();
        private MaterialPropertyBlock propertyBlock;
        private PlayerSessionStore store;
        private Texture2D wearMask;
        /// <summary>
        /// MaxValue marks that nothing has been applied yet, so the first state seen normally
        /// triggers a rebuild.
        /// </summary>
        private ulong appliedRevision = ulong.MaxValue;
        private string appliedShipInstanceId;
        private string appliedHullId;

        public void Configure(Renderer[] renderers) => bodyRenderers = renderers ?? Array.Empty<Renderer>();
        private void OnEnable() => TryBindStore();
        private void Start() => TryBindStore();
        /// <summary>
        /// The store may appear after this component starts, so it is polled each frame until
        /// found.
        /// </summary>
        private void Update() { if (store == null) TryBindStore(); }
        /// <summary>
        /// After re-enabling, store is null again, so TryBindStore resubscribes and forces a
        /// rebuild.
        /// </summary>
        private void OnDisable() { if (store != null) { store.Changed -= OnStoreChanged; store = null; } }
        /// <summary>
        /// The texture is DontSave and owned here. DestroyImmediate is used in edit mode, where
        /// Destroy is not allowed.
        /// </summary>
        private void OnDestroy() { if (wearMask == null) return; if (Application.isPlaying) Destroy(wearMask); else DestroyImmediate(wearMask); }

        private void TryBindStore()
        {
            PlayerSessionStore found = FindFirstObjectByType<ALRALOR.Network.NetworkBootstrap>()?.PlayerSession;
            // Rebinding to the same store would add a second Changed handler.
            if (found == null || ReferenceEquals(found, store)) return;
            if (store != null) store.Changed -= OnStoreChanged;
            store = found; store.Changed += OnStoreChanged;
            // Clearing the applied state forces the immediate rebuild even when the new store
            // reports the same revision and ids.
            appliedRevision = ulong.MaxValue; appliedShipInstanceId = null; appliedHullId = null;
            OnStoreChanged();
        }

        private void OnStoreChanged() => Reconstruct(store?.ShipCosmetics ?? ShipCosmeticStateView.Empty);

        private void Reconstruct(ShipCosmeticStateView state)
        {
            ulong revision = state.Revision;
            // Revision alone is not enough, because the ship or hull can change while the revision
            // number repeats.
            if (revision == appliedRevision
                && string.Equals(state.ShipInstanceId, appliedShipInstanceId, StringComparison.Ordinal)
                && string.Equals(state.HullId, appliedHullId, StringComparison.Ordinal)) return;
            appliedRevision = revision; appliedShipInstanceId = state.ShipInstanceId; appliedHullId = state.HullId;

            List<SputnikWearStampData> stamps = new List<SputnikWearStampData>(MaximumStamps);
            // Any other hull leaves the list empty, so old stamps are cleared instead of kept.
            if (string.Equals(state.HullId, SupportedHull, StringComparison.Ordinal))
                for (int index = Math.Max(0, state.Stamps.Count - MaximumStamps); index < state.Stamps.Count; index++)
                {
                    ShipWearStampView stamp = state.Stamps[index];
                    stamps.Add(new SputnikWearStampData(
                        new Vector2(stamp.U / 65535f, stamp.V / 65535f),
                        (byte)Math.Min(255U, stamp.AngularSize),
                        (byte)Math.Min(255U, stamp.Severity),
                        stamp.Seed));
                }

            EnsureTexture();
            wearMask.SetPixels32(BuildMaskPixels(stamps, MaskSize));
            // The texture keeps its CPU copy (makeNoLongerReadable false), which the next
            // SetPixels32 needs.
            wearMask.Apply(false, false);
            ApplyTextureToRenderers();
        }

        private void EnsureTexture()
        {
            if (wearMask != null) return;
            // A linear texture stops the mask values from being sRGB-converted, and Clamp stops
            // bilinear sampling from reaching the opposite edge.
            wearMask = new Texture2D(MaskSize, MaskSize, TextureFormat.RGBA32, false, linear: true) { name = "Sputnik_AuthoritativeWearMask", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
        }

        private void ApplyTextureToRenderers()
        {
            foreach (Renderer renderer in bodyRenderers)
            {
                if (renderer == null) continue;
                propertyBlock ??= new MaterialPropertyBlock();
                renderer.GetPropertyBlock(propertyBlock);
                propertyBlock.SetTexture(WearMaskId, wearMask);
                renderer.SetPropertyBlock(propertyBlock);
            }
        }

        /// <summary>
        /// Zero counts as positive, so points on an axis still fold to a corner rather than
        /// collapsing to 0.
        /// </summary>
        private static float SignNotZero(float value) => value < 0f ? -1f : 1f;
        private static bool IsFinite(Vector3 value) => !float.IsNaN(value.x) && !float.IsInfinity(value.x)
            && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z);

        // Octahedral encoding of a direction into mask UV coordinates.
        public static Vector2 EncodeDirection(Vector3 direction)
        {
            if (!IsFinite(direction) || direction.sqrMagnitude < 1e-12f)
                throw new ArgumentException("Wear direction must be finite and non-zero.", nameof(direction));
            direction.Normalize();
            // Dividing by |x|+|y|+|z| projects the direction onto the octahedron.
            float scale = 1f / (Mathf.Abs(direction.x) + Mathf.Abs(direction.y) + Mathf.Abs(direction.z));
            Vector3 normalized = direction * scale;
            // The lower hemisphere is folded over the diagonals. Example: (0,0,−1) gives uv (1,1),
            // and (0,0,1) gives (0.5,0.5).
            if (normalized.z < 0f)
            {
                float x = normalized.x;
                normalized.x = (1f - Mathf.Abs(normalized.y)) * SignNotZero(x);
                normalized.y = (1f - Mathf.Abs(x)) * SignNotZero(normalized.y);
            }
            return new Vector2(Mathf.Clamp01(normalized.x * 0.5f + 0.5f), Mathf.Clamp01(normalized.y * 0.5f + 0.5f));
        }

        public static Vector3 DecodeUv(Vector2 uv)
        {
            Vector2 oct = new Vector2(uv.x * 2f - 1f, uv.y * 2f - 1f);
            Vector3 normal = new Vector3(oct.x, oct.y, 1f - Mathf.Abs(oct.x) - Mathf.Abs(oct.y));
            // Negative z marks the folded lower half, and shifting x and y toward zero by that
            // amount unfolds it. uv (1,1) gives oct (1,1), z = −1 and a result of (0,0,−1).
            float outside = Mathf.Clamp01(-normal.z);
            normal.x += normal.x >= 0f ? -outside : outside;
            normal.y += normal.y >= 0f ? -outside : outside;
            return normal.normalized;
        }

        // Builds the grayscale mask pixels from the stamps in octahedral mask space.
        public static Color32[] BuildMaskPixels(IReadOnlyList<SputnikWearStampData> stamps, int size)
        {
            if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
            if (stamps == null) throw new ArgumentNullException(nameof(stamps));
            Color32[] pixels = new Color32[size * size];
            // With no stamps, every pixel stays default Color32, so both RGB and alpha are zero.
            if (stamps.Count == 0) return pixels;
            Vector3[] centers = new Vector3[stamps.Count];
            float[] thresholds = new float[stamps.Count];
            for (int index = 0; index < stamps.Count; index++)
            {
                centers[index] = DecodeUv(stamps[index].Coordinate);
                // A pixel is covered when its cosine to the center reaches cos(half angle).
                // Example: AngularSize 60 gives a threshold of cos 30° ≈ 0.866.
                thresholds[index] = Mathf.Cos(stamps[index].AngularSize * 0.5f * Mathf.Deg2Rad);
            }
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Each texel center is decoded into the direction it stands for, so coverage
                    // is measured as an angle on the sphere.
                    Vector3 point = DecodeUv(new Vector2((x + 0.5f) / size, (y + 0.5f) / size));
                    byte result = 0;
                    for (int stampIndex = 0; stampIndex < stamps.Count; stampIndex++)
                    {
                        float cosine = Vector3.Dot(point, centers[stampIndex]);
                        if (cosine < thresholds[stampIndex]) continue;
                        // Shape is 0 at the rim and 1 at the stamp center.
                        float shape = Mathf.InverseLerp(thresholds[stampIndex], 1f, cosine);
                        // The factor spans 0.88 to 0.997 (0.88 + 15/128), varying strength
                        // slightly per stamp.
                        float hash = 0.88f + (stamps[stampIndex].Seed & 15U) / 128f;
                        // The minimum of 1 keeps every covered texel nonzero. Example: severity
                        // 200, shape 0.5 and seed bits 8 give 200·0.5·0.9425 ≈ 94.
                        byte adsorption = (byte)Mathf.Clamp(Mathf.RoundToInt(stamps[stampIndex].Severity * shape * hash), 1, 255);
                        // Overlapping stamps take the maximum, not the sum.
                        if (adsorption > result) result = adsorption;
                    }
                    pixels[y * size + x] = new Color32(result, result, result, 255);
                }
            }
            return pixels;
        }
    }
}
