/*
 * Produces one or two galaxy components for a sector, taking every random value from one stream
 * obtained from the region's noise seed, the label "galaxies" and the sector seed. Each component
 * gets a kind, then a direction from PickDirection that keeps clear of the region axis, the band
 * plane and earlier directions, then per-kind size and inclination, a position angle, a brightness
 * and a child seed. All draws share the stream in a fixed order, so adding or reordering one
 * shifts every later value.
 */
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V5.Contracts;
namespace ALRALOR.Shared.Sky.V5.Generation
{
    /// <summary>
    /// Derives the galaxy components (kind, direction, size, inclination, orientation, brightness, seed)
    /// of a sector of a nebula region. Thresholds are given in degrees.
    /// </summary>
    public static class GalaxyDerivation
    {
        /// <summary>Minimum angle between a galaxy and the region axis.</summary>
        public const double MinAxisSeparationDegrees = 28.0;

        /// <summary>Minimum angular distance of a galaxy from the region's band plane.</summary>
        public const double MinBandLatitudeDegrees = 12.0;

        /// <summary>Minimum angle between two galaxies of one sector.</summary>
        public const double MinPairSeparationDegrees = 40.0;

        /// <summary>50/50 one/two-component count pick.
        /// Kind weights spiral/barred/irregular/elliptical = 0.45/0.30/0.15/0.10; a repeated kind moves on to the next kind.</summary>
        public static IReadOnlyList<GalaxyComponent> ForSector(NebulaRegion region, ulong sectorSeed)
        {
            if (region == null)
                throw new System.ArgumentNullException(nameof(region));
            NumpyRandom rng = NebulaRecipeDerivation.RngFor(region.NoiseSeed, "galaxies", sectorSeed);
            int count = rng.Uniform(0.0, 1.0) < 0.5 ? 1 : 2;
            var list = new List<GalaxyComponent>(count);
            var taken = new List<SkyVec3>();
            // Starts at -1 so the first pick is never shifted; afterwards it holds the previous
            // component's index.
            int kind = -1;
            for (int c = 0; c < count; c++)
            {
                double pick = rng.Uniform(0.0, 1.0);
                // Cumulative thresholds are 0.45, 0.75 and 0.9: a draw of 0.8 gives index 2, and
                // 0.95 gives 3.
                int k = pick < 0.45 ? 0 : pick < 0.75 ? 1 : pick < 0.9 ? 2 : 3;
                // A repeat steps to the next index, wrapping 3 to 0; indices 0 and 1 both map to
                // Spiral, so two Spiral components can still result.
                if (k == kind)
                    k = (k + 1) % 4;
                kind = k;
                SkyVec3 dir = PickDirection(region, rng, taken);
                taken.Add(dir);
                double rayleigh;
                double inclination;
                GalaxyKind galaxyKind;
                switch (k)
                {
                    case 0:
                        galaxyKind = GalaxyKind.Spiral;
                        rayleigh = rng.Uniform(7, 10);
                        inclination = rng.Uniform(20, 50);
                        break;
                    case 1:
                        galaxyKind = GalaxyKind.Spiral;
                        rayleigh = rng.Uniform(8, 11);
                        inclination = rng.Uniform(84.0, 88.5);
                        break;
                    case 2:
                        galaxyKind = GalaxyKind.Irregular;
                        rayleigh = rng.Uniform(4, 6);
                        inclination = rng.Uniform(20, 55);
                        break;
                    default:
                        galaxyKind = GalaxyKind.Elliptical;
                        rayleigh = rng.Uniform(3, 5);
                        inclination = rng.Uniform(0, 70);
                        break;
                }
                double positionAngle = rng.Uniform(0.0, 360.0);
                double brightness = rng.Uniform(0.85, 1.15);
                ulong seed = rng.NextUInt64();
                // The second component becomes 0.65 times the smaller of its own draw and the
                // first component's size, and at least 1 degree: with a first size of 9, an own
                // draw of 10 gives 5.85 and an own draw of 3 gives 1.95.
                if (c > 0)
                    rayleigh = System.Math.Max(1.0, System.Math.Min(0.65 * rayleigh, 0.65 * list[0].AngularSizeDegrees));
                list.Add(new GalaxyComponent(galaxyKind, new SkyDirection(dir.X, dir.Y, dir.Z), rayleigh, inclination, positionAngle >= 360.0 ? 0.0 : positionAngle, brightness, seed));
            }
            return list;
        }

        // Up to 256 random tries; falls back to the best-scoring direction.
        static SkyVec3 PickDirection(NebulaRegion region, NumpyRandom R, List<SkyVec3> taken)
        {
            double cosAxis = System.Math.Cos(NebulaRecipeDerivation.Radians(MinAxisSeparationDegrees));
            double sinBand = System.Math.Sin(NebulaRecipeDerivation.Radians(MinBandLatitudeDegrees));
            double cosPair = System.Math.Cos(NebulaRecipeDerivation.Radians(MinPairSeparationDegrees));
            SkyVec3 best = default(SkyVec3);
            double bestScore = double.NegativeInfinity;
            for (int i = 0; i < 256; i++)
            {
                // Uniform z and azimuth give a uniform point on the unit sphere; the z draw
                // becomes the Y component.
                double z = R.Uniform(-1.0, 1.0);
                double az = R.Uniform(0.0, 2 * System.Math.PI);
                double rxy = System.Math.Sqrt(System.Math.Max(0.0, 1 - z * z));
                SkyVec3 p = new SkyVec3(rxy * System.Math.Cos(az), z, rxy * System.Math.Sin(az));
                // The score is the smallest margin, so it is positive only when p's cosine to Axis
                // is below cos 28° (the opposite direction passes) and its absolute cosine to
                // BandNormal is above sin 12°, for unit vectors; each earlier direction adds a cos
                // 40° margin.
                double score = System.Math.Min(cosAxis - p.Dot(region.Axis), System.Math.Abs(p.Dot(region.BandNormal)) - sinBand);
                foreach (SkyVec3 q in taken)
                    score = System.Math.Min(score, cosPair - p.Dot(q));
                // The first sample that meets every limit returns at once, so between 2 and 512
                // values are drawn per call.
                if (score > 0.0)
                    return p;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = p;
                }
            }
            // With no fit, the least-violating sample is returned; the first finite score always
            // replaces negative infinity.
            return best;
        }
    }
}
