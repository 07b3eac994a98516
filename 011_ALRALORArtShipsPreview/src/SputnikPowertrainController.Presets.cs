/*
 * Applies one of three look presets to a preview ship by writing shader values through a single
 * reused MaterialPropertyBlock. Bind checks its inputs, looks up the exhaust renderer and the
 * three body LOD renderers, then reapplies the stored preset index. SetPreset writes nine plume
 * values to the exhaust and one emission value to each body. SetPreset throws until Bind has set
 * the renderers.
 */
using System;
using UnityEngine;

namespace ALRALOR.Art.Ships.Preview
{
    public sealed partial class SputnikPowertrainController
    {
        /// <summary>
        /// The ids are looked up once per type, so each SetPreset call avoids string lookups. Each
        /// name must match a property on the exhaust or body shader.
        /// </summary>
        static readonly int SootStrength = Shader.PropertyToID("_SootStrength");
        static readonly int ArcStrength = Shader.PropertyToID("_ArcStrength");
        static readonly int PlumeColor = Shader.PropertyToID("_PlumeColor");
        static readonly int CoreColor = Shader.PropertyToID("_CoreColor");
        static readonly int LengthScale = Shader.PropertyToID("_LengthScale");
        static readonly int PlumeDensity = Shader.PropertyToID("_PlumeDensity");
        static readonly int CoreLength = Shader.PropertyToID("_CoreLength");
        static readonly int CoreWidth = Shader.PropertyToID("_CoreWidth");
        static readonly int RippleAmplitude = Shader.PropertyToID("_RippleAmplitude");
        static readonly int BodyEmission = Shader.PropertyToID("_BodyEmission");

        /// <summary>
        /// Binds the ship (its exhaust and the three body LODs) and the three presets, then shows
        /// the current preset.
        /// </summary>
        public void Bind(GameObject target, SputnikPowertrainProfile[] presets)
        {
            // Array.IndexOf on null rejects any empty slot, so profiles[index] needs no null check
            // later.
            if (target == null || presets == null || presets.Length != 3 || Array.IndexOf(presets, null) >= 0)
                throw new ArgumentException("Sputnik powertrain needs a ship and three presets");
            ship = target;
            profiles = presets;
            exhaust = RequireRenderer("SeverinSputnik_Exhaust");
            bodies = new Renderer[3];
            for (int i = 0; i < bodies.Length; i++) bodies[i] = RequireRenderer("SeverinSputnik_LOD" + i);
            // The block is created on the first Bind and reused across rebinds and every renderer.
            block ??= new MaterialPropertyBlock();
            // Reapplying the stored index means a rebind keeps the preset that was chosen before
            // it.
            SetPreset(preset);
        }

        /// <summary>Shows preset 0–2: exhaust plume and body emission from its profile.</summary>
        public void SetPreset(int index)
        {
            if (index < 0 || index > 2) throw new ArgumentOutOfRangeException(nameof(index));
            // A null renderer field means Bind has not run yet.
            if (exhaust == null || bodies == null) throw new InvalidOperationException("Sputnik powertrain is not bound");
            preset = index;
            SputnikPowertrainProfile p = profiles[index];
            // Reading the renderer's current block first keeps its other properties, so only these
            // values are overwritten.
            exhaust.GetPropertyBlock(block);
            block.SetFloat(SootStrength, p.sootStrength);
            block.SetFloat(ArcStrength, p.arcStrength);
            block.SetColor(PlumeColor, p.plumeColor);
            block.SetColor(CoreColor, p.coreColor);
            block.SetFloat(LengthScale, p.lengthScale);
            block.SetFloat(PlumeDensity, p.plumeDensity);
            block.SetFloat(CoreLength, p.coreLength);
            block.SetFloat(CoreWidth, p.coreWidth);
            block.SetFloat(RippleAmplitude, p.rippleAmplitude);
            exhaust.SetPropertyBlock(block);
            foreach (Renderer body in bodies)
            {
                // The same block still holds the exhaust values. Refilling it from each body first
                // stops those plume values from being written onto the bodies.
                body.GetPropertyBlock(block);
                block.SetFloat(BodyEmission, p.bodyEmission);
                body.SetPropertyBlock(block);
            }
        }
    }
}
