/*
 * Holds immutable per-sector sky data. SectorObjects carries a sector's star, key light and
 * optional planet. SectorBraraRoData carries cubemaps and parameters with checked display factors.
 * SectorSkySet bundles a skybox material with both and checks that they name the same sector. Each
 * constructor shown validates its inputs and throws rather than build a partial object, and every
 * SectorSkySet takes a process-wide generation number when built.
 */
using System;
using UnityEngine;
using SkyParams = ALRALOR.Shared.Sky.V5.Contracts.BraraRoParameters;

namespace ALRALOR.Game
{
    public sealed class SectorObjects
    {
        /// <summary>
        /// Shorthand for a sector without a planet: it chains with hasPlanet false and the default
        /// planet, so no renderability check runs.
        /// </summary>
        public SectorObjects(
            int sectorId,
            string identity,
            CelestialStarParameters star,
            SectorKeyLightData light)
            : this(sectorId, identity, star, light, false, CelestialPlanetParameters.Default)
        {
        }

        public SectorObjects(
            int sectorId,
            string identity,
            CelestialStarParameters star,
            SectorKeyLightData light,
            bool hasPlanet,
            CelestialPlanetParameters planet)
        {
            string verdict;
            // The planet is checked only when hasPlanet is true, and the reason text from
            // IsRenderable goes into the exception message.
            if (hasPlanet && !planet.IsRenderable(out verdict))
            {
                throw new ArgumentException(
                    string.Format("планета сектора {0} не годна к рисованию: {1}", sectorId, verdict));
            }

            SectorId = sectorId;
            // A null identity is stored as an empty string, so Identity never returns null.
            Identity = identity ?? string.Empty;
            Star = star;
            Light = light;
            HasPlanet = hasPlanet;
            // When hasPlanet is false the planet passed in is discarded and Default is stored, so
            // a planetless sector never keeps planet data.
            Planet = hasPlanet ? planet : CelestialPlanetParameters.Default;
        }

        public int SectorId { get; }
        public string Identity { get; }
        public CelestialStarParameters Star { get; }
        public SectorKeyLightData Light { get; }
        public bool HasPlanet { get; }
        public CelestialPlanetParameters Planet { get; }
    }

    public static class SectorObjectsReaders
    {
        /// <summary>
        /// A settable process-wide reader that starts as a new SectorObjectsV2Reader instance; any
        /// code with access can replace it.
        /// </summary>
        public static ISectorObjectsReader Default { get; set; } = new SectorObjectsV2Reader();
    }

    public sealed class SectorBraraRoData
    {
        public SectorBraraRoData(
            int sectorId,
            BraraRoCubemaps cubemaps,
            SkyParams parameters,
            double displaySaturation,
            double skyboxMultiplier)
        {
            if (cubemaps == null) { throw new ArgumentNullException(nameof(cubemaps)); }
            if (parameters == null) { throw new ArgumentNullException(nameof(parameters)); }
            if (!parameters.IsValid())
            { throw new ArgumentException("braraRo parameters are out of range.", nameof(parameters)); }
            // The test is written as !(x > 0.0) so NaN is rejected too, because NaN > 0.0 is
            // false. Positive infinity passes the comparison and is caught by IsInfinity. So 0,
            // -1, NaN and +Infinity all throw, while 0.5 or 2.0 are accepted. The same rule
            // applies to skyboxMultiplier below.
            if (!(displaySaturation > 0.0) || double.IsInfinity(displaySaturation))
            { throw new ArgumentOutOfRangeException(nameof(displaySaturation)); }
            if (!(skyboxMultiplier > 0.0) || double.IsInfinity(skyboxMultiplier))
            { throw new ArgumentOutOfRangeException(nameof(skyboxMultiplier)); }

            SectorId = sectorId;
            Cubemaps = cubemaps;
            Parameters = parameters;
            DisplaySaturation = displaySaturation;
            SkyboxMultiplier = skyboxMultiplier;
        }

        public int SectorId { get; }
        public BraraRoCubemaps Cubemaps { get; }
        public SkyParams Parameters { get; }
        public double DisplaySaturation { get; }
        public double SkyboxMultiplier { get; }
    }

    public sealed class SectorSkySet
    {
        /// <summary>
        /// The counter behind Generation; it is changed only through Interlocked.Increment in the
        /// constructor.
        /// </summary>
        private static int nextGeneration;
        /// <summary>
        /// The public constructors pass null for brararo, screen stars and doppler, and false for
        /// minimal presentation; only the internal constructor can set those.
        /// </summary>
        public SectorSkySet(int sectorId, Material skybox, SectorObjects objects)
            : this(sectorId, skybox, objects, null)
        {
        }

        public SectorSkySet(
            int sectorId,
            Material skybox,
            SectorObjects objects,
            SectorBraraRoData braraRo)
            : this(sectorId, skybox, objects, braraRo, null)
        {
        }

        internal SectorSkySet(
            int sectorId,
            Material skybox,
            SectorObjects objects,
            SectorBraraRoData braraRo,
            ALRALOR.Game.SkyV7.SkyV7ScreenStars screenStars,
            bool isMinimalPresentation = false,
            ALRALOR.Shared.Sky.V5.Contracts.DopplerRecipe doppler = null)
        {
            if (skybox == null) { throw new ArgumentNullException(nameof(skybox)); }
            // Objects and brararo are optional, but when given they must belong to the same
            // sector as the set.
            if (objects != null && objects.SectorId != sectorId)
            {
                throw new ArgumentException(string.Format(
                    "данные сектора {0} в наборе сектора {1}", objects.SectorId, sectorId));
            }
            if (braraRo != null && braraRo.SectorId != sectorId)
            {
                throw new ArgumentException(string.Format(
                    "небо на скорости сектора {0} в наборе сектора {1}", braraRo.SectorId, sectorId));
            }

            SectorId = sectorId;
            Skybox = skybox;
            Objects = objects;
            BraraRo = braraRo;
            ScreenStars = screenStars;
            IsMinimalPresentation = isMinimalPresentation;
            Doppler = doppler;
            // Interlocked.Increment gives constructions that run at the same time distinct values.
            // The first set built gets 1, the next gets 2, and so on, so a later set has a larger
            // Generation until the int counter wraps.
            Generation = System.Threading.Interlocked.Increment(ref nextGeneration);
        }

        public SectorBraraRoData BraraRo { get; }
        internal ALRALOR.Game.SkyV7.SkyV7ScreenStars ScreenStars { get; }
        public int Generation { get; }
        public ALRALOR.Shared.Sky.V5.Contracts.DopplerRecipe Doppler { get; }
        public bool IsMinimalPresentation { get; }
        public int SectorId { get; }
        public Material Skybox { get; }
        public SectorObjects Objects { get; }
    }
}
