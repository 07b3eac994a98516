/*
 * Supplies fixed asteroid field configurations for tests. Each method builds a fresh
 * AsteroidFieldConfig, so a test can change its copy without affecting others. All three share
 * seed 42, 1500 bodies, radii of 5 to 50 m and a 2500 m exclusion zone.
 */
using ALRALOR.Shared.Config;

namespace ALRALOR.Shared.Tests;

static class AsteroidTestProfiles
{
    internal static AsteroidFieldConfig Default()
    {
        return new AsteroidFieldConfig
        {
            Seed = 42,
            Count = 1500,
            MinRadius_m = 5.0f,
            MaxRadius_m = 50.0f,
            Density_kgm3 = 2500.0f,
            ExclusionZoneRadius_m = 2500.0f,
            LinearDamping = 0.02f,
            AngularDamping = 0.05f,
            CollisionRestitution = 0.8f,
            MinVelocityThreshold_mps = 1.0f,
            MinAngularThreshold_radps = 0.01f
        };
    }

    /// <summary>
    /// Same as Default except for zero linear and angular damping, zero velocity and angular
    /// thresholds, and restitution 0.95.
    /// </summary>
    internal static AsteroidFieldConfig StressTest()
    {
        return new AsteroidFieldConfig
        {
            Seed = 42,
            Count = 1500,
            MinRadius_m = 5.0f,
            MaxRadius_m = 50.0f,
            Density_kgm3 = 2500.0f,
            ExclusionZoneRadius_m = 2500.0f,
            LinearDamping = 0.0f,
            AngularDamping = 0.0f,
            CollisionRestitution = 0.95f,
            MinVelocityThreshold_mps = 0.0f,
            MinAngularThreshold_radps = 0.0f
        };
    }

    /// <summary>
    /// Zero damping and thresholds with restitution 1.0 and density 0.05 instead of 2500, plus
    /// speed fields set explicitly: maximum 10, minimum and median 0.
    /// </summary>
    internal static AsteroidFieldConfig LowDensityTest()
    {
        return new AsteroidFieldConfig
        {
            Seed = 42,
            Count = 1500,
            MinRadius_m = 5.0f,
            MaxRadius_m = 50.0f,
            Density_kgm3 = 0.05f,
            ExclusionZoneRadius_m = 2500.0f,
            LinearDamping = 0.0f,
            AngularDamping = 0.0f,
            CollisionRestitution = 1.0f,
            MinVelocityThreshold_mps = 0.0f,
            MinAngularThreshold_radps = 0.0f,
            MaxSpeed_mps = 10.0f,
            MinSpeed_mps = 0.0f,
            MedianSpeed_mps = 0.0f
        };
    }
}
