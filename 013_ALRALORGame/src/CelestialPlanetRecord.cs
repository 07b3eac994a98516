/*
 * Holds one client-side planet catalog entry: seed, id, surface and ring profile names, and
 * parameters, which start empty or at Default.
 */
namespace ALRALOR.Game
{
    /// <summary>Клиентское отображение одной записи планетного каталога.</summary>
    public sealed class CelestialPlanetRecord
    {
        public ulong Seed;
        public string Id = string.Empty;
        public string SurfaceProfile = string.Empty;
        public string RingMaterialProfile = string.Empty;
        public CelestialPlanetParameters Parameters = CelestialPlanetParameters.Default;
    }
}
