/*
 * Carries per-planet presentation switches: dimming named renderers with a tint, disabling
 * shadows, and hiding ring asteroids by name prefix or the atmosphere renderer by name.
 */
using ALRALOR.Network.World;
using UnityEngine;

namespace ALRALOR.Game
{
    public struct PlanetProcessingParams
    {
        public bool DimPlanet;
        public Color PlanetTint;
        public string[] DimRendererNames;
        public bool DisablePlanetShadows;
        public bool HideRingAsteroids;
        public string RingAsteroidPrefix;
        public bool HideAtmosphere;
        public string AtmosphereRendererName;
        public string SphereRendererName;
    }
}
