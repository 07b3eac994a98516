/*
 * Tests that each sector recipe's planet direction matches what the placement tool computes from
 * that recipe and a horizon profile, that the planet keeps within the camera's vertical field of
 * view and out of the ship's band, and that the placement's cube-face and yaw helpers agree with
 * the generator. Recipes and horizon profiles are read from files under the repository root, which
 * is found by climbing up from the test directory. The two placement tests carry the LeftOut
 * category.
 */
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;
using ALRALOR.Shared.Sky.V5.Contracts;
using static ALRALOR.Tools.SkyBake.SkyPlanetPlacement;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake;

using Math = System.Math;

/// <summary>
/// ADR-0069 — the planet's direction is <see cref="SkyPlanetPlacement"/>'s output, written into the
/// recipe, and the planet must sit in the camera frame, away from the star and clear of the player's ship.
/// </summary>
[TestFixture]
public sealed class SkyPlanetPlacementTests
{
    static readonly string[] Sectors = ["perekrestok", "severny", "tianya", "bridgeport"];

    /// <summary>The repository root from the test-run directory (the marker is the shared project file).</summary>
    static string Root()
    {
        // Each parent directory is tried in turn until one holds the solution file; running out of
        // parents means the tests run outside the repository, so they fail with an exception.
        for (var d = new DirectoryInfo(TestContext.CurrentContext.TestDirectory); d != null; d = d.Parent)
        {
            if (File.Exists(Path.Combine(d.FullName, "ALRALOR.sln")))
            {
                return d.FullName;
            }
        }

        throw new DirectoryNotFoundException("U2 repository root not found from the test directory.");
    }

    static SkySectorRecipeFile Recipe(string key) =>
        SkyRecipeJson.Load(Path.Combine(Root(), "configs", "sky", "nachalo", key + ".json"));

    static double[] Horizon(string key)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(
            File.ReadAllBytes(Path.Combine(Root(), "src", "shared", "Tests", "Fixtures", "sky-v5-horizon-profiles.json")));
        // Profiles are keyed by sector name; a sector missing from the fixture makes GetProperty
        // throw rather than return an empty profile.
        return doc.RootElement.GetProperty("profiles").GetProperty(key).Deserialize<double[]>()!;
    }

    /// <summary>
    /// Normalizing lets a recipe store a direction of any length and still compare component-wise
    /// with the placement's unit vector.
    /// </summary>
    static SkyVec3 Unit(SkyDirection d) => new SkyVec3(d.X, d.Y, d.Z).Normalized();

    [Category("LeftOut")]
    [Test]
    public void PlanetDirection_InTheRecipe_IsThePlacementToolOutput()
    {
        foreach (var sector in Sectors)
        {
            var file = Recipe(sector);
            var placement = Place(file, Horizon(sector));
            TestContext.WriteLine(placement.TableRow());
            // Single requires exactly one planet per recipe; zero or several throws.
            var planet = file.Recipe.CelestialObjects.Single(o => o.Archetype == CelestialArchetype.Planet);

            // The recipe's direction equals the placement.
            var d = Unit(planet.Direction);
            Assert.That(new[] { d.X, d.Y, d.Z },
                Is.EqualTo(new[] { placement.Direction.X, placement.Direction.Y, placement.Direction.Z }).Within(1e-9),
                sector + ": rerun skybake place-planet and copy the direction into the recipe");
            // The ring is checked only when placement yields a ring normal, and only against the
            // recipe's first ring.
            if (placement.RingNormal is { } ring)
            {
                // ...and the ring is in its plane.
                var normal = Unit(planet.Planet!.Rings[0].Normal);
                Assert.That(new[] { normal.X, normal.Y, normal.Z },
                    Is.EqualTo(new[] { ring.X, ring.Y, ring.Z }).Within(1e-9), sector + ": ring normal");
            }

            Assert.That(placement.StarDistanceDeg, Is.GreaterThanOrEqualTo(StarExclusionDeg), sector + ": not near the star");
            Assert.That(placement.WindowWidthDeg, Is.GreaterThan(0), sector);
        }
    }

    [Category("LeftOut")]
    [Test]
    public void Elevation_FollowsTheGameCamera()
    {
        foreach (var sector in Sectors)
        {
            var file = Recipe(sector);
            var placement = Place(file, Horizon(sector));
            var planet = file.Recipe.CelestialObjects.Single(o => o.Archetype == CelestialArchetype.Planet);
            // The angular radius is in radians, so it is converted to degrees; the disk's top and
            // bottom edges are then elevation plus and minus r.
            var r = planet.AngularRadius * 180.0 / Math.PI;
            Assert.That(placement.ElevationDeg + r, Is.LessThanOrEqualTo(HalfVerticalFovDeg), sector + ": in the frame");
            Assert.That(placement.ElevationDeg - r, Is.GreaterThanOrEqualTo(-HalfVerticalFovDeg), sector + ": in the frame");
            // The disk must not overlap the band from -18.6° to -7°. For example, with elevation
            // -5 and r 1.5, the lower edge is -6.5, which passes.
            Assert.That(placement.ElevationDeg - r >= -7.0 || placement.ElevationDeg + r <= -18.6,
                Is.True, sector + ": not behind the player's ship");
            // The lower edge may sit at most 0.11° above the ship top plus its clearance, so the
            // planet is as low as allowed without being lower.
            Assert.That(placement.ElevationDeg - r - (ShipTopDeg + ShipClearanceDeg), Is.InRange(0.0, 0.11), sector + ": as low as the camera allows");
        }
    }

    [Test]
    public void FaceDirection_IsTheGeneratorCubeLayout()
    {
        // Every face, at its centre and near its edges — cubemap ordering is a trap (NebulaCubeBaker).
        foreach (var face in Enumerable.Range(0, 6))
        {
            // Three texel positions on a 16-texel face are compared with the baker to 1e-6, across
            // all six faces.
            foreach (var (u, v) in new[] { (0.5, 0.5), (3.25, 7.75), (15.5, 0.5) })
            {
                NebulaCubeBaker.FaceDirectionAt(face, 16, u, v, out var x, out var y, out var z);
                var d = FaceDirection(face, 16, u, v);
                Assert.That(new[] { d.X, d.Y, d.Z }, Is.EqualTo(new[] { x, y, z }).Within(1e-6), $"face {face}");
            }
        }

        var east = Dir(90, 0);
        Assert.That(new[] { east.X, east.Y, east.Z }, Is.EqualTo(new[] { 1.0, 0.0, 0.0 }).Within(1e-12),
            "ADR-0069: 90° = east = +X");
        // A 90° yaw turns (0, 0.5, 1) toward +X and leaves the Y component unchanged, so the
        // elevation is kept.
        Assert.That(Angle(RotateYaw(new SkyVec3(0, 0.5, 1).Normalized(), 90), new SkyVec3(1, 0.5, 0)), Is.LessThan(1e-9), "yaw keeps the elevation");
    }
}
