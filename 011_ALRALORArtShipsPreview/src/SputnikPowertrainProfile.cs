/*
 * Stores one powertrain's exhaust and body look as an asset: soot and arc strength, plume and core
 * colours, plume length and density, core shape, ripple and body emission. The Range attributes
 * limit only the Inspector sliders; code can still write values outside them.
 */
using UnityEngine;

namespace ALRALOR.Art.Ships.Preview
{
    public sealed class SputnikPowertrainProfile : ScriptableObject
    {
        [Range(0f, 1f)] public float sootStrength;
        [Range(0f, 1f)] public float arcStrength;
        public Color plumeColor = Color.white;
        public Color coreColor = Color.white;
        [Range(.2f, 1.5f)] public float lengthScale = 1f;
        [Range(.1f, 1.5f)] public float plumeDensity = 1f;
        [Range(.1f, 1f)] public float coreLength = .42f;
        [Range(.2f, 1f)] public float coreWidth = .5f;
        [Range(0f, .15f)] public float rippleAmplitude = .04f;
        [Range(.5f, 3f)] public float bodyEmission = 1.4f;
    }
}
