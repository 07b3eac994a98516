using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Fields;

namespace ALRALOR.Shared.Config
{
    /// <summary>
    /// One asteroid population of the canonical (A3) format: it names a resource-area field of the
    /// sector environment and takes its geometry only from there.
    /// </summary>
    public sealed class AsteroidPopulationConfig
    {
        public string FieldId { get; set; } = string.Empty;
        public int Count { get; set; }
        /// <summary>Null means the bodies stay unassigned; a null surface is never written.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public AsteroidSurface? Surface { get; set; }
    }

    /// <summary>
    /// Maps a resource-area field to the natural-zone metadata the client sees (zone id, visibility,
    /// seed, density hint); the zone geometry comes from the field.
    /// </summary>
    public sealed class ResourceAreaZoneConfig
    {
        public string FieldId { get; set; } = string.Empty;
        public int ZoneId { get; set; }
        public float VisibilityRange_m { get; set; }
        public int Seed { get; set; }
        public float DensityHint { get; set; }
    }

    /// <summary>
    /// Resolves the asteroid area of a sector: either the legacy cluster list or the
    /// canonical populations over resource-area fields, never both. Every refusal is an
    /// ArgumentException thrown before anything is generated.
    /// </summary>
    public static class AsteroidAreaConfig
    {
        /// <summary>
        /// Clusters to generate, as copies; null when the location has no asteroid field or no
        /// clusters (uniform generation). Throws on a structural or numeric fault.
        /// </summary>
        public static IReadOnlyList<AsteroidClusterConfig>? ResolveClusters(LocationConfig location)
        {
            if (location == null) throw new ArgumentNullException(nameof(location));
            return Resolve(location, checkNumbers: true);
        }

        /// <summary>Structural checks only: ambiguity, references, area content and environment structure.</summary>
        public static void ValidateStructure(LocationConfig location)
        {
            if (location == null) throw new ArgumentNullException(nameof(location));
            Resolve(location, checkNumbers: false);
        }

        /// <summary>
        /// Natural zones of the sector: the authored zones followed by one zone per resource-area
        /// mapping, whose center and radius come from the field. The sector itself is not changed.
        /// </summary>
        public static NaturalZoneData[] ResolveZones(SectorConfigData sector)
        {
            if (sector == null) return Array.Empty<NaturalZoneData>();
            var zones = new List<NaturalZoneData>(sector.Zones ?? Array.Empty<NaturalZoneData>());
            if (sector.ResourceAreaZones == null || sector.ResourceAreaZones.Length == 0) return zones.ToArray();
            var areas = ResourceAreas(sector.Environment);
            for (int i = 0; i < sector.ResourceAreaZones.Length; i++)
            {
                var mapping = sector.ResourceAreaZones[i];
                if (mapping == null) throw new ArgumentException($"sector.resourceAreaZones[{i}] is null.");
                if (!areas.TryGetValue(mapping.FieldId ?? string.Empty, out var area))
                    throw new ArgumentException($"sector.resourceAreaZones[{i}]: field '{mapping.FieldId}' is not a resource area of the sector environment.");
                zones.Add(new NaturalZoneData
                {
                    ZoneId = mapping.ZoneId,
                    ZoneType = NaturalZoneType.AsteroidField,
                    Center = area.Instance.BaseCenter,
                    Radius_m = (float)area.RadiusM,
                    VisibilityRange_m = mapping.VisibilityRange_m,
                    Seed = mapping.Seed,
                    DensityHint = mapping.DensityHint,
                });
            }
            return zones.ToArray();
        }

        private static IReadOnlyList<AsteroidClusterConfig>? Resolve(LocationConfig location, bool checkNumbers)
        {
            var sector = location.Sector;
            // Mappings are resolved too, so a dangling mapping is refused here as well.
            if (sector != null) ResolveZones(sector);
            var field = location.AsteroidField;
            var areas = ResourceAreas(sector?.Environment);
            bool canonical = areas.Values.Any(a => a.Content == ResourceAreaContent.Ore);
            if (field == null) return null;
            if (field.Populations == null)
            {
                // A canonical environment never falls back to the legacy clusters.
                if (canonical)
                    throw new ArgumentException("asteroidField: the sector environment has resource areas, so asteroidField.populations is required.");
                return field.Clusters?.Select(c => new AsteroidClusterConfig { Center = c.Center, Radius_m = c.Radius_m, Count = c.Count }).ToList();
            }
            // Both lists at once are ambiguous, even when the cluster list is empty.
            if (field.Clusters != null)
                throw new ArgumentException("asteroidField: clusters and populations are mutually exclusive.");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var clusters = new List<AsteroidClusterConfig>(field.Populations.Count);
            for (int i = 0; i < field.Populations.Count; i++)
            {
                var population = field.Populations[i];
                string path = $"asteroidField.populations[{i}]";
                if (population == null) throw new ArgumentException(path + " is null.");
                if (string.IsNullOrWhiteSpace(population.FieldId) || !areas.TryGetValue(population.FieldId, out var area))
                    throw new ArgumentException($"{path}: field '{population.FieldId}' is not a resource area of the sector environment.");
                if (!seen.Add(population.FieldId))
                    throw new ArgumentException($"{path}: duplicate population for field '{population.FieldId}'.");
                if (area.Content != ResourceAreaContent.Ore)
                    throw new ArgumentException($"{path}: field '{population.FieldId}' holds {area.Content}, not ore.");
                if (!checkNumbers) continue;
                if (population.Count < 0)
                    throw new ArgumentException($"{path}.count must be non-negative.");
                if (population.Surface != null) AsteroidSurface.Validate(population.Surface.Value);
                var shape = (EllipseShape)area.Instance.Shape;
                // Placement is circular (A3): an elliptical area has no placement yet.
                if (shape.SemiAxisAM != shape.SemiAxisBM)
                    throw new ArgumentException($"{path}: field '{population.FieldId}' is elliptical; A3 places asteroids only in circular areas.");
                var center = area.Instance.BaseCenter;
                foreach (var zone in sector!.Zones ?? Array.Empty<NaturalZoneData>())
                {
                    if (zone == null) continue;
                    double dx = zone.Center.X - center.X, dy = zone.Center.Y - center.Y;
                    if (System.Math.Sqrt(dx * dx + dy * dy) < zone.Radius_m + area.RadiusM)
                        throw new ArgumentException($"{path}: natural zone {zone.ZoneId} overlaps resource area '{population.FieldId}'.");
                }
                clusters.Add(new AsteroidClusterConfig { Center = center, Radius_m = (float)shape.SemiAxisAM, Count = population.Count });
            }
            return clusters;
        }

        private readonly struct ResourceArea
        {
            public ResourceArea(FieldInstance instance)
            {
                Instance = instance;
                var shape = instance.Shape as EllipseShape;
                RadiusM = shape == null ? 0d : System.Math.Max(shape.SemiAxisAM, shape.SemiAxisBM);
                Content = ((ResourceAreaInstancePayload)instance.Payload).Content;
            }

            public FieldInstance Instance { get; }
            public double RadiusM { get; }
            public ResourceAreaContent Content { get; }
        }

        /// <summary>
        /// Resource-area instances by field id. The environment structure is validated first, so
        /// every resource area found is an ellipse with a complete resource payload.
        /// </summary>
        private static Dictionary<string, ResourceArea> ResourceAreas(SectorEnvironmentConfig? environment)
        {
            var result = new Dictionary<string, ResourceArea>(StringComparer.Ordinal);
            if (environment?.Instances == null || environment.Instances.Length == 0) return result;
            EnvironmentDataset.ValidateStructure(environment.Definitions ?? Array.Empty<FieldDefinition>(), environment.Instances);
            var families = environment.Definitions!.ToDictionary(d => d.DefinitionId, d => d.Family, StringComparer.Ordinal);
            foreach (var instance in environment.Instances)
                if (families[instance.DefinitionId] == FieldFamily.ResourceArea)
                    result.Add(instance.FieldId, new ResourceArea(instance));
            return result;
        }
    }
}
