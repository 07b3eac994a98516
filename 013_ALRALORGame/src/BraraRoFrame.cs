/*
 * Bundles what one camera needs to draw the Doppler-shifted sky and writes it into per-renderer
 * property blocks or the skybox material. The constructor settles the effective mode once and
 * caches a shader motion vector. The derived flags IsMoving and ColorEnabled then decide what
 * every setter writes. ForCamera copies a frame to another camera, and the mode rule yields the
 * same result because the incoming mode is already resolved.
 */
using UnityEngine;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Relativity;

namespace ALRALOR.Game
{
    /// <summary>
    /// One camera's view of the brararo: the sector set, the relativistic context and the Doppler
    /// curve, with the effect mode forced off when the set's Doppler data is rolled back or has no
    /// curve.
    /// </summary>
    public sealed class BraraRoFrame
    {
        /// <summary>
        /// Assigned only when the frame is moving, so it stays Vector4.zero for a frame at rest or
        /// switched off.
        /// </summary>
        private readonly Vector4 motion;
        internal SkyV7Doppler Curve { get; }
        public uint SourceGateId { get; }
        public int DestinationGateId { get; }
        public Camera Camera { get; }
        public SectorSkySet Set { get; }
        public int Generation { get { return Set.Generation; } }
        public RelativisticViewContext Context { get; }
        public BraraRoEffectMode Mode { get; }
        /// <summary>
        /// A null Context makes the lifted comparison false, so a frame without a context never
        /// counts as moving.
        /// </summary>
        public bool IsMoving { get { return Mode != BraraRoEffectMode.Off && Context?.Beta > 0.0; } }
        public bool ColorEnabled { get { return IsMoving && Mode == BraraRoEffectMode.Full && Curve != null; } }
        public Texture2D Profile { get { return Curve?.Texture; } }
        internal Vector4 ShaderMotion { get { return motion; } }

        internal BraraRoFrame(Camera camera, SectorSkySet set, RelativisticViewContext context,
            SkyV7Doppler curve, BraraRoEffectMode mode, uint sourceGateId = 0, int destinationGateId = 0)
        {
            Camera = camera;
            SourceGateId = sourceGateId;
            DestinationGateId = destinationGateId;
            Set = set;
            Context = context;
            Curve = curve;
            // When Doppler data exists and is rolled back, or exists with no curve, the mode is
            // Off. When set.Doppler is null the requested mode is kept, and ColorEnabled can still
            // be false because Curve is null.
            Mode = set.Doppler?.Rollback == true || (set.Doppler != null && curve == null) ? BraraRoEffectMode.Off : mode;
            // Mode and Context must be assigned before this, because IsMoving reads both.
            if (IsMoving)
            {
                var axis = context.VelocityAxis;
                // The unit velocity axis goes in xyz and beta in w; for example, axis (0,0,1) at
                // beta 0.6 gives (0,0,1,0.6).
                motion = new Vector4((float)axis.X, (float)axis.Y, (float)axis.Z, (float)context.Beta);
            }
        }

        internal BraraRoFrame ForCamera(Camera camera)
        {
            return new BraraRoFrame(camera, Set, Context, Curve, Mode, SourceGateId, DestinationGateId);
        }

        public Color ColorMultiplier(double d, double temperatureKelvin)
        {
            // White is the neutral multiplier, so disabled color leaves the input color unchanged.
            return ColorEnabled ? Curve.ColorMultiplier(d, temperatureKelvin) : Color.white;
        }

        public Texture2D ReflectedLightCurve(double temperatureKelvin)
        {
            return ColorEnabled ? Curve.ReflectedLightCurve(temperatureKelvin) : Texture2D.whiteTexture;
        }

        public void ApplyTo(MaterialPropertyBlock block)
        {
            // The zero vector is written even when color is off, so it overwrites any motion left
            // in the block from an earlier frame.
            block.SetVector(SkyV7Doppler.MotionId, ColorEnabled ? motion : Vector4.zero);
            if (!ColorEnabled) return;
            block.SetFloat(SkyV7Doppler.GammaId, (float)Context.Gamma);
            block.SetTexture(SkyV7Doppler.ProfileId, Profile);
        }

        /// <summary>Star geometry always gets the beta/gamma remap; without color only the geometry is applied.</summary>
        internal void SetStars(MaterialPropertyBlock block, int height)
        {
            // Motion and gamma are written whether or not color is on. This keeps the star
            // geometry remap, and motion is the cached vector, which is zero when not moving.
            block.SetVector(SkyV7Doppler.MotionId, motion);
            block.SetFloat(SkyV7Doppler.GammaId, (float)Context.Gamma);
            var color = ColorEnabled
                && SkyV7DopplerBench.Component != DopplerBenchComponent.NoStarColor;
            // The flag is 1 for geometry only and 0 when the profile texture is also bound.
            block.SetFloat(SkyV7Doppler.GeometryOnlyId, color ? 0f : 1f);
            if (color)
                block.SetTexture(SkyV7Doppler.ProfileId, Profile);
            block.SetFloat(SkyV7Doppler.HeightId, height);
        }

        internal void SetBackground(Material sky)
        {
            // Same pattern as SetStars, but for the shared skybox material and with no height
            // value.
            sky.SetVector(SkyV7Doppler.MotionId, motion);
            sky.SetFloat(SkyV7Doppler.GammaId, (float)Context.Gamma);
            var color = ColorEnabled
                && SkyV7DopplerBench.Component != DopplerBenchComponent.NoBackgroundColor;
            sky.SetFloat(SkyV7Doppler.GeometryOnlyId, color ? 0f : 1f);
            if (color)
                sky.SetTexture(SkyV7Doppler.ProfileId, Profile);
        }
    }
}
