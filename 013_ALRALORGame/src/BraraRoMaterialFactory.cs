/*
 * Builds a runtime skybox material for the speed effect and drives its relativistic parameters.
 * Create checks every input, clones the template, and binds the four variant cubemaps and the
 * tables texture. It then copies the rest material's cubemap, tint, exposure and rotation and
 * starts the clone at rest. SetContext checks and writes the velocity axis, beta and gamma for a
 * moving view. SetRestContext is the zero-speed case of SetContext.
 */
using System;
using ALRALOR.Shared.Sky.V5.Adapters;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// The four cubemaps carried by one brararo material.
    /// </summary>
    public sealed class BraraRoCubemaps
    {
        /// <summary>
        /// Each of the four cubemaps is required, so code reading the properties never sees null.
        /// </summary>
        public BraraRoCubemaps(Cubemap gas, Cubemap dust, Cubemap floor, Cubemap stars)
        {
            if (gas == null) throw new ArgumentNullException("gas");
            if (dust == null) throw new ArgumentNullException("dust");
            if (floor == null) throw new ArgumentNullException("floor");
            if (stars == null) throw new ArgumentNullException("stars");
            Gas = gas;
            Dust = dust;
            Floor = floor;
            Stars = stars;
        }

        public Cubemap Gas { get; }
        public Cubemap Dust { get; }
        public Cubemap Floor { get; }
        public Cubemap Stars { get; }
    }

    /// <summary>
    /// Creates the brararo skybox material from the unmodified rest material. The
    /// result is a clone of ALRALOR/SkyV5/BraraRobox carrying the rest material's
    /// own cubemap and tint/exposure/rotation.
    /// </summary>
    public static class BraraRoMaterialFactory
    {
        public const string ShaderName = "ALRALOR/SkyV5/BraraRobox";
        /// <summary>
        /// The upper bound SetContext accepts for beta. At 0.999, gamma is about 22.37.
        /// </summary>
        public const double MaxBeta = 0.999;

        /// <summary>
        /// Property IDs are looked up from their names once and reused for every material.
        /// </summary>
        internal static readonly int GasTexId = Shader.PropertyToID("_GasTex");
        internal static readonly int DustTexId = Shader.PropertyToID("_DustTex");
        internal static readonly int FloorTexId = Shader.PropertyToID("_FloorTex");
        internal static readonly int StarsTexId = Shader.PropertyToID("_StarsTex");
        internal static readonly int RestTexId = Shader.PropertyToID("_RestTex");
        /// <summary>
        /// Read from the rest material's "_Tex" and written to the clone under "_RestTex".
        /// </summary>
        internal static readonly int RestCubemapId = Shader.PropertyToID("_Tex");
        internal static readonly int StarsFaceSizeId = Shader.PropertyToID("_StarsFaceSize");
        internal static readonly int StarsMaxLevelId = Shader.PropertyToID("_StarsMaxLevel");
        internal static readonly int TablesId = Shader.PropertyToID("_U2BraraRoTables");
        internal static readonly int VelocityAxisId = Shader.PropertyToID("_VelocityAxis");
        internal static readonly int BetaId = Shader.PropertyToID("_Beta");
        internal static readonly int GammaId = Shader.PropertyToID("_Gamma");
        internal static readonly int ColdDustShareId = Shader.PropertyToID("_ColdDustShare");
        internal static readonly int FloorGlowId = Shader.PropertyToID("_FloorGlow");
        internal static readonly int FloorGlowWarmAdditionId = Shader.PropertyToID("_FloorGlowWarmAddition");
        internal static readonly int SaturationId = Shader.PropertyToID("_Saturation");
        internal static readonly int SkyboxMultiplierId = Shader.PropertyToID("_SkyboxMultiplier");
        internal static readonly int TintId = Shader.PropertyToID("_Tint");
        internal static readonly int ExposureId = Shader.PropertyToID("_Exposure");
        internal static readonly int RotationId = Shader.PropertyToID("_Rotation");

        /// <param name="template">The ALRALOR/SkyV5/BraraRobox template the material clones.</param>
        /// <param name="tables">The brararo tables texture.</param>
        /// <param name="cubemaps">The variant's four cubemaps.</param>
        /// <param name="braraRo">Brararo presentation parameters.</param>
        /// <param name="restMaterial">The unmodified rest material: its
        /// cubemap and tint/exposure/rotation are copied into the clone.</param>
        public static Material Create(Material template, Texture2D tables,
            BraraRoCubemaps cubemaps, ALRALOR.Shared.Sky.V5.Contracts.BraraRoParameters braraRo,
            double displaySaturation, double skyboxMultiplier, Material restMaterial)
        {
            if (template == null) throw new ArgumentNullException("template");
            // The shader name must match exactly, because the property IDs below belong to that
            // shader.
            if (template.shader == null || template.shader.name != ShaderName)
                throw new ArgumentException("Template material must use shader '" + ShaderName + "'.", "template");
            if (tables == null) throw new ArgumentNullException("tables");
            if (cubemaps == null) throw new ArgumentNullException("cubemaps");
            if (braraRo == null) throw new ArgumentNullException("braraRo");
            // Rejected as a whole when IsValid returns false; the individual ranges are not
            // checked here.
            if (!braraRo.IsValid())
                throw new ArgumentException("braraRo parameters are out of range.", "braraRo");
            // Zero, negative, NaN and infinite values are all rejected.
            if (!IsFinitePositive(displaySaturation)) throw new ArgumentOutOfRangeException("displaySaturation");
            if (!IsFinitePositive(skyboxMultiplier)) throw new ArgumentOutOfRangeException("skyboxMultiplier");
            if (restMaterial == null) throw new ArgumentNullException("restMaterial");
            // All four properties must exist before any of them is read or copied.
            if (!restMaterial.HasProperty(TintId) || !restMaterial.HasProperty(ExposureId)
                || !restMaterial.HasProperty(RotationId) || !restMaterial.HasProperty(RestCubemapId))
                throw new ArgumentException(
                    "Rest material must be a Skybox/Cubemap material (_Tex, _Tint, _Exposure, _Rotation).",
                    "restMaterial");
            // The cast gives null both for a missing texture and for a texture that is not a
            // cubemap, and both are rejected.
            var restCubemap = restMaterial.GetTexture(RestCubemapId) as Cubemap;
            if (restCubemap == null)
                throw new ArgumentException("Rest material _Tex must be a cubemap.", "restMaterial");

            // The clone starts with the template's shader and properties; the template itself is
            // not changed.
            var material = new Material(template);
            // For example, a rest material named "Nebula" gives "Nebula (speed)".
            material.name = restMaterial.name + " (speed)";
            // Runtime-only material, never saved.
            material.hideFlags = HideFlags.DontSave;
            material.SetTexture(GasTexId, cubemaps.Gas);
            material.SetTexture(DustTexId, cubemaps.Dust);
            material.SetTexture(FloorTexId, cubemaps.Floor);
            material.SetTexture(StarsTexId, cubemaps.Stars);
            // The face size is taken from the stars cubemap width, so a 512-wide cubemap gives
            // 512.
            material.SetFloat(StarsFaceSizeId, cubemaps.Stars.width);
            // The highest mip index: 10 mip levels give 9, and a cubemap with no mip chain gives
            // 0.
            material.SetFloat(StarsMaxLevelId, cubemaps.Stars.mipmapCount - 1);
            material.SetTexture(TablesId, tables);
            material.SetFloat(ColdDustShareId, (float)braraRo.ColdDustShare);
            material.SetFloat(FloorGlowId, (float)braraRo.FloorGlow);
            material.SetFloat(FloorGlowWarmAdditionId, (float)braraRo.FloorGlowWarmAddition);
            material.SetFloat(SaturationId, (float)displaySaturation);
            material.SetFloat(SkyboxMultiplierId, (float)skyboxMultiplier);
            material.SetTexture(RestTexId, restCubemap);
            material.SetColor(TintId, restMaterial.GetColor(TintId));
            material.SetFloat(ExposureId, restMaterial.GetFloat(ExposureId));
            material.SetFloat(RotationId, restMaterial.GetFloat(RotationId));
            // A new material shows no motion until a caller binds a moving context.
            SetRestContext(material);
            return material;
        }

        /// <summary>
        /// beta must satisfy 0 &lt;= beta &lt;= 0.999 and gamma must equal
        /// 1/sqrt(1 - beta^2) within 1e-5. The axis must be a unit vector whenever
        /// beta is positive (at rest the axis is ignored by the shader).
        /// </summary>
        public static void SetContext(Material material, Vector3 worldAxis, double beta, double gamma)
        {
            if (material == null) throw new ArgumentNullException("material");
            // Written as negated comparisons so that NaN, which fails every comparison, is also
            // rejected.
            if (!(beta >= 0.0) || !(beta <= MaxBeta))
                throw new ArgumentOutOfRangeException("beta");
            // Gamma must match beta. At beta 0.6, sqrt(1 - 0.36) = 0.8, so gamma 1.25 gives
            // exactly 1.0 and passes, while gamma 1.2 gives 0.96 and is rejected.
            if (!(gamma >= 1.0) || double.IsInfinity(gamma)
                || Math.Abs(gamma * Math.Sqrt(1.0 - beta * beta) - 1.0) > 1e-5)
                throw new ArgumentOutOfRangeException("gamma", "gamma must be 1 / sqrt(1 - beta^2).");
            // The length is measured in float and must be within 1e-3 of 1, and only when beta is
            // positive.
            var magnitude = worldAxis.magnitude;
            if (beta > 0.0 && !(Math.Abs(magnitude - 1.0f) <= 1e-3f))
                throw new ArgumentOutOfRangeException("worldAxis", "Velocity axis must be a unit vector.");
            // At rest a fixed (0,0,1,0) is written whatever axis was passed, so a zero axis is
            // allowed there.
            material.SetVector(VelocityAxisId, beta > 0.0
                ? new Vector4(worldAxis.x, worldAxis.y, worldAxis.z, 0.0f)
                : new Vector4(0.0f, 0.0f, 1.0f, 0.0f));
            material.SetFloat(BetaId, (float)beta);
            material.SetFloat(GammaId, (float)gamma);
        }

        /// <summary>Bind the rest state: zero beta, unit gamma.</summary>
        public static void SetRestContext(Material material)
        {
            // Forward, zero and one satisfy every check in SetContext, so this call cannot throw
            // once the material is non-null.
            SetContext(material, Vector3.forward, 0.0, 1.0);
        }

        private static bool IsFinitePositive(double value)
        {
            // NaN already fails the first comparison; infinity needs its own check because it is
            // greater than zero.
            return value > 0.0 && !double.IsInfinity(value) && !double.IsNaN(value);
        }
    }
}
