/*
 * Holds a snapshot of the sector key light, the scene ambient settings, an optional volume's
 * weight and the two global shadow-fill shader values. Every value is read once in the constructor
 * and stays fixed in readonly fields.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game
{
    public readonly struct SectorLightState
    {
        public readonly Quaternion  Rotation;
        public readonly Color       Color;
        public readonly float       Intensity;
        public readonly float       ShadowStrength;
        public readonly bool        UseColorTemperature;
        public readonly AmbientMode AmbientMode;
        public readonly Color       AmbientSky;
        public readonly Color       AmbientEquator;
        public readonly Color       AmbientGround;
        public readonly float       AmbientIntensity;
        public readonly float       VolumeWeight;
        public readonly bool        HasVolume;
        public readonly Vector4     ShadowFill;
        public readonly float       ShadowFillOn;

        public SectorLightState(Light light, Volume volume)
        {
            // Shadow-fill values come from global shader state, through IDs defined by
            // SectorKeyLightApplier, not from the light.
            ShadowFill          = Shader.GetGlobalVector(SectorKeyLightApplier.ShadowFillId);
            ShadowFillOn        = Shader.GetGlobalFloat(SectorKeyLightApplier.ShadowFillOnId);
            // light must be non-null, because its members are read directly.
            Rotation            = light.transform.rotation;
            Color               = light.color;
            Intensity           = light.intensity;
            ShadowStrength      = light.shadowStrength;
            UseColorTemperature = light.useColorTemperature;
            AmbientMode         = RenderSettings.ambientMode;
            AmbientSky          = RenderSettings.ambientSkyColor;
            AmbientEquator      = RenderSettings.ambientEquatorColor;
            AmbientGround       = RenderSettings.ambientGroundColor;
            AmbientIntensity    = RenderSettings.ambientIntensity;
            // A null volume is accepted: HasVolume is false and the weight is stored as 0.
            HasVolume           = volume != null;
            VolumeWeight        = HasVolume ? volume.weight : 0f;
        }
    }
}
