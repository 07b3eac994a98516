/*
 * Holds one immutable set of inputs for the V7 sky, made up of version numbers, seeds, nebula
 * settings, a star field, galaxies, celestial objects and an optional Doppler recipe. Every
 * property is init-only over a readonly field that has a default, so an object initializer sets
 * only the values it names and the rest keep their defaults. The two list properties go through
 * Copy, so the record keeps its own read-only snapshot rather than the caller's list.
 */
namespace ALRALOR.Shared.Sky.V7.Contracts
{
    using System;
    using System.Collections.Generic;
    using ALRALOR.Shared.Sky.V5.Contracts;


    /// <summary>
    /// Record equality compares each backing field with its default comparer, so the two list
    /// fields compare by reference to their copied collections. Two inputs built from equal but
    /// separate lists are unequal, while a with-expression that leaves the lists unset shares them
    /// and stays equal.
    /// </summary>
    public sealed record SkyV7Input: IEquatable<SkyV7Input>
    {
        private readonly IReadOnlyList<GalaxyComponent> _galaxies = Array.Empty<GalaxyComponent>();
        private readonly IReadOnlyList<CelestialObject> _celestialObjects = Array.Empty<CelestialObject>();
        /// <summary>
        /// The four version numbers default to 1, 2, 1 and 1, while PaletteCatalogVersion defaults
        /// to 0, so an initializer that leaves them out reports these values.
        /// </summary>
        private readonly int _schemaVersion = 1;
        private readonly int _generatorVersion = 2;
        private readonly int _speedSetVersion = 1;
        private readonly int _starAlgorithmVersion = 1;
        private readonly NebulaDna _dna;
        private readonly SkyV7Look _look = SkyV7Look.Archetype;
        private readonly SkyV7Wings _wings;
        private readonly int _paletteCatalogVersion;
        private readonly string _familyId = string.Empty;
        private readonly ulong _regionSeed;
        private readonly ulong? _shapeSeed;
        private readonly ulong _sectorSeed;
        private readonly NebulaShape _shape;
        private readonly NebulaIlluminatorSource _illuminator;
        /// <summary>
        /// The default star field is built with a zero seed and two zero doubles.
        /// </summary>
        private readonly SkyV7StarField _stars = new SkyV7StarField(0ul, 0d, 0d);
        private readonly string _primaryCelestialObjectId = string.Empty;
        private readonly DopplerRecipe? _doppler;
        /// <summary>
        /// The speed set id defaults to "none" instead of an empty string.
        /// </summary>
        private readonly string _speedSetId = "none";

        public int SchemaVersion
        {
            get => _schemaVersion;
            init => _schemaVersion = value;
        }

        public int GeneratorVersion
        {
            get => _generatorVersion;
            init => _generatorVersion = value;
        }

        public int SpeedSetVersion
        {
            get => _speedSetVersion;
            init => _speedSetVersion = value;
        }

        public int StarAlgorithmVersion
        {
            get => _starAlgorithmVersion;
            init => _starAlgorithmVersion = value;
        }

        public NebulaDna Dna
        {
            get => _dna;
            init => _dna = value;
        }

        public SkyV7Look Look
        {
            get => _look;
            init => _look = value;
        }

        public SkyV7Wings Wings
        {
            get => _wings;
            init => _wings = value;
        }

        public int PaletteCatalogVersion
        {
            get => _paletteCatalogVersion;
            init => _paletteCatalogVersion = value;
        }

        public string FamilyId
        {
            get => _familyId;
            init => _familyId = value;
        }

        public ulong RegionSeed
        {
            get => _regionSeed;
            init => _regionSeed = value;
        }

        public ulong? ShapeSeed
        {
            get => _shapeSeed;
            init => _shapeSeed = value;
        }

        public ulong SectorSeed
        {
            get => _sectorSeed;
            init => _sectorSeed = value;
        }

        public NebulaShape Shape
        {
            get => _shape;
            init => _shape = value;
        }

        public NebulaIlluminatorSource Illuminator
        {
            get => _illuminator;
            init => _illuminator = value;
        }

        public IReadOnlyList<GalaxyComponent> Galaxies
        {
            get => _galaxies;
            // The init accessor stores a copy, so a caller who later adds to its own list leaves
            // this record unchanged.
            init => _galaxies = Copy(value);
        }

        public SkyV7StarField Stars
        {
            get => _stars;
            init => _stars = value;
        }

        public IReadOnlyList<CelestialObject> CelestialObjects
        {
            get => _celestialObjects;
            init => _celestialObjects = Copy(value);
        }

        public string PrimaryCelestialObjectId
        {
            get => _primaryCelestialObjectId;
            init => _primaryCelestialObjectId = value;
        }

        public DopplerRecipe? Doppler
        {
            get => _doppler;
            init => _doppler = value;
        }

        public string SpeedSetId
        {
            get => _speedSetId;
            init => _speedSetId = value;
        }

        /// <summary>
        /// A null sequence becomes an empty list. Otherwise the items are copied once into a new
        /// List, which is then wrapped read-only, so the stored list cannot be changed through the
        /// record.
        /// </summary>
        private static IReadOnlyList<T> Copy<T>(IEnumerable<T>? values)
        {
            return new System.Collections.ObjectModel.ReadOnlyCollection<T>(
                new List<T>(values ?? System.Array.Empty<T>()));
        }
    }
}
