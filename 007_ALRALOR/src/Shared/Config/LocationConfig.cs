using System;
using System.Collections.Generic;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Config
{
    /// <summary>
    /// Центральный конфиг локации — SSoT для всех параметров location,
    /// драйвящих и Shared, и Server.
    /// Здоровье, щит и реактор перенесены в Station-сущности.
    /// </summary>
    public class LocationConfig
    {
        /// <summary>Current natural-decoration sector-map version.</summary>
        public const int SectorMapVersion = 2;

        /// <summary>Название локации.</summary>
        public string Name { get; set; } = "Test Arena";

        // === BOUNDARY ===
        /// <summary>Ширина игровой зоны в метрах.</summary>
        public float WorldWidth_m { get; set; } = 100000f;
        /// <summary>Высота игровой зоны в метрах.</summary>
        public float WorldHeight_m { get; set; } = 100000f;
        /// <summary>Устаревшее свойство. Сохранено для backward compatibility.
        /// Используйте WorldWidth_m и WorldHeight_m.</summary>
        [Obsolete("Use WorldWidth_m and WorldHeight_m instead. This property will be removed in a future version.")]
        public float BoundarySize_m { get; set; } = 100000f;
        /// <summary>Toroidal = movement beyond the boundary folds into the opposite edge (ADR-0072);
        /// Hard = the boundary clamps movement.</summary>
        public BoundaryMode BoundaryMode { get; set; } = BoundaryMode.Hard;

        /// <summary>Whether the sector loops (ADR-0072).</summary>
        public bool IsToroidal => BoundaryMode == BoundaryMode.Toroidal;

        // === SPAWN ===
        /// <summary>Радиус зоны спавна вокруг (0,0), в которой ship'ы не спавнятся.</summary>
        public float SpawnZoneRadius_m { get; set; } = 2000f;
        /// <summary>Длительность invincibility ship'а после спавна или респавна (секунды).</summary>
        public float SpawnInvincibility_s { get; set; } = 3f;

        // === SOFT WALL ===
        /// <summary>Soft-wall policy.</summary>
        public SoftWallConfig SoftWall { get; set; } = null;

        /// <summary>Per-sector debug switch: ships in this sector are exempt from the
        /// server-side movement clamps.</summary>
        public bool GodMode { get; set; } = false;

        // === SECTOR ENVIRONMENT (ADR-0006 / ADR-0067) ===
        /// <summary>Acceleration ceiling C′ of the external escalation force.</summary>
        public float CPrime_mps { get; set; } = 5000f;

        // === ERR (обязателен для каждой Location) ===
        /// <summary>Минимальная энергия, зарезервированная под ERR.</summary>
        public float ErrMinEnergy_J { get; set; } = 5000f;
        /// <summary>Верхний cap ERR-резерва (дамп при P≈0).</summary>
        public float ErrCapEnergy_J { get; set; } = 500000f;
        /// <summary>Минимальная длительность одного скачка.</summary>
        public float ErrMinTime_s { get; set; } = 0.5f;
        /// <summary>Максимальная длительность одного скачка.</summary>
        public float ErrMaxTime_s { get; set; } = 2f;

        // === INTEREST MANAGEMENT ===
        /// <summary>Radius of the interest zone — the area (a disc, ADR-0014) a ship is
        /// authorised to see.</summary>
        public float ViewRadius_m { get; set; } = 5000f;

        /// <summary>
        /// Legacy encoded aggregate compatibility limit for asteroids per snapshot.
        /// </summary>
        public int MaxAsteroidsPerSnapshot { get; set; } = 30;

        /// <summary>Целевой размер пакета сетевой сериализации в байтах.</summary>
        public int MtuTargetBytes { get; set; } = 1200;

        /// <summary>Asteroid field parameters of the sector.</summary>
        public AsteroidFieldConfig AsteroidField { get; set; }

        /// <summary>Named circular boundary. Null means no radial boundary is installed.</summary>
        public RadialSoftWallConfig RadialSoftWall { get; set; }

        /// <summary>Authored sector content.</summary>
        public SectorConfigData Sector { get; set; }
    }

    /// <summary>Rectangular soft-wall parameters.</summary>
    public class SoftWallConfig
    {
        public float ActivationDistance_m { get; set; } = 1000f;
        /// <summary>
        /// Top return acceleration, applied at the boundary itself, that pulls a ship back inside.
        /// </summary>
        public float MaxReturnAccel_mps2 { get; set; } = 200f;
        /// <summary>
        /// Shape of the force ramp across the activation distance; 2 gives a quadratic rise.
        /// </summary>
        public float CurveExponent { get; set; } = 2f;
    }

    /// <summary>Asteroid field generation and physics parameters.</summary>
    public class AsteroidFieldConfig
    {
        public int Seed { get; set; } = 42;
        public int Count { get; set; } = 1500;
        public float MinRadius_m { get; set; } = 5f;
        public float MaxRadius_m { get; set; } = 50f;
        public float Density_kgm3 { get; set; } = 2500f;
        public float ExclusionZoneRadius_m { get; set; } = 2500f;
        public float LinearDamping { get; set; } = 0.02f;
        public float AngularDamping { get; set; } = 0.05f;
        public float CollisionRestitution { get; set; } = 0.8f;
        public float MinVelocityThreshold_mps { get; set; } = 0.1f;
        public float MinAngularThreshold_radps { get; set; } = 0.01f;
        /// <summary>
        /// No default, so it is 0 unless set in content.
        /// </summary>
        public float MinSpeed_mps { get; set; }
        public float MedianSpeed_mps { get; set; }
        public float MaxSpeed_mps { get; set; } = 5f;
        public List<AsteroidClusterConfig> Clusters { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public List<AsteroidPopulationConfig> Populations { get; set; }
        /// <summary>
        /// Nullable: null means the content file names no surface.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public AsteroidSurface? Surface { get; set; }
    }

    public sealed class AsteroidClusterConfig
    {
        public Vector2 Center { get; set; }
        public float Radius_m { get; set; }
        public int Count { get; set; }
    }

    /// <summary>Circular soft-wall parameters.</summary>
    public sealed class RadialSoftWallConfig
    {
        public float Radius_m { get; set; }
        public float ActivationDistance_m { get; set; }
        public float MaxReturnAccel_mps2 { get; set; }
        public float CurveExponent { get; set; }
    }
}
