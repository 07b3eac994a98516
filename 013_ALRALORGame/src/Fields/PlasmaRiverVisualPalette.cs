/*
 * Converts five fixed 0–255 sRGB colors to linear space once, at type initialization, and writes
 * them into a MaterialPropertyBlock under cached shader property IDs.
 */
using UnityEngine;

namespace ALRALOR.Game.Fields
{
    /// <summary>Design-authoritative sRGB palette, explicitly stored as linear properties.</summary>
    public static class PlasmaRiverVisualPalette
    {
        /// <summary>
        /// Property IDs are resolved once, so Apply does no string lookups.
        /// </summary>
        private static readonly int AshId = Shader.PropertyToID("_AshColor");
        private static readonly int EmberId = Shader.PropertyToID("_EmberColor");
        private static readonly int FlameId = Shader.PropertyToID("_FlameColor");
        private static readonly int HotId = Shader.PropertyToID("_HotColor");
        private static readonly int TipId = Shader.PropertyToID("_TipColor");
        private static readonly Vector4 Ash = Linear(62f, 23f, 5f);
        private static readonly Vector4 Ember = Linear(152f, 60f, 17f);
        private static readonly Vector4 Flame = Linear(242f, 129f, 40f);
        private static readonly Vector4 Hot = Linear(253f, 182f, 77f);
        private static readonly Vector4 Tip = Linear(255f, 231f, 183f);

        private static Vector4 Linear(float r, float g, float b)
        {
            // Color.linear does the sRGB-to-linear conversion; alpha is fixed at 1.
            Color c = new Color(r / 255f, g / 255f, b / 255f, 1f).linear;
            return new Vector4(c.r, c.g, c.b, 1f);
        }

        /// <summary>
        /// Writes all five colors into the block on each call; the block must be non-null.
        /// </summary>
        public static void Apply(MaterialPropertyBlock block)
        {
            block.SetVector(AshId, Ash); block.SetVector(EmberId, Ember);
            block.SetVector(FlameId, Flame); block.SetVector(HotId, Hot);
            block.SetVector(TipId, Tip);
        }
    }
}
