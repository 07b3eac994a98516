/*
 * Loads the "nachalo.json" galaxy manifest from the test output directory and checks every jump
 * point in its four sectors against a fixed table of planned distances from the sector origin. For
 * each sector it works out where the radial soft wall starts acting and requires every gate to lie
 * strictly inside that boundary. It also counts the gates it checks, so a gate dropped from the
 * manifest fails the test as well.
 */
using System.Collections.Generic;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;

namespace ALRALOR.Shared.Tests.Config
{
    [TestFixture]
    public class NachaloGateRadiusGuardTests
    {
        /// <summary>
        /// Keyed by manifest sector id and jump point id. Values are planned distances from the
        /// sector origin in metres, and the test accepts them within 1 m.
        /// </summary>
        private static readonly Dictionary<(int sectorId, int jumpPointId), float> ExpectedRadius_m =
            new Dictionary<(int, int), float>
            {
                [(1, 1)] = 26000f,
                [(1, 2)] = 26000f,
                [(1, 3)] = 26000f,
                [(2, 1)] = 44000f,
                [(2, 2)] = 44000f,
                [(3, 1)] = 87538.4f,
                [(3, 2)] = 88000f,
                [(4, 1)] = 87538.4f,
                [(4, 2)] = 88000f
            };

        private static string ManifestPath =>
            System.IO.Path.Combine(System.AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json");

        [Test]
        public void AllCombatGates_AtPlannedRadius_StrictlyInsideSoftWallWorkingZone()
        {
            LoadedGalaxy galaxy = GalaxyConfigLoader.LoadFromFile(ManifestPath);
            Assert.That(galaxy.Sectors.Count, Is.EqualTo(4), "регион «Начало» — 4 боевых сектора");

            int checkedGates = 0;
            for (int i = 0; i < galaxy.Sectors.Count; i++)
            {
                // The id comes from the manifest entry at the same index, so this relies on
                // galaxy.Sectors and Manifest.Sectors listing sectors in the same order.
                int sectorId = galaxy.Manifest.Sectors[i].SectorId;
                LocationConfig sector = galaxy.Sectors[i];

                // 4 боевых сектора региона несут мягкую стену:
                // её отсутствие — провал требования.
                RadialSoftWallConfig wall = sector.RadialSoftWall;
                Assert.That(wall, Is.Not.Null,
                    $"сектор {sectorId}: боевые сектора «Начала» несут RadialSoftWall");

                // Wall radius minus activation distance is where the braking zone begins, so a
                // gate at or beyond this value would fail the strict check below.
                float activationRadius = wall.Radius_m - wall.ActivationDistance_m;

                foreach (JumpPointData jp in sector.Sector.JumpPoints)
                {
                    float radius = jp.Position.Magnitude;

                    // A gate missing from the table fails the test instead of being skipped.
                    Assert.That(ExpectedRadius_m.TryGetValue((sectorId, jp.JumpPointId), out float expected),
                        Is.True, $"сектор {sectorId}, ворота {jp.JumpPointId}: нет в таблице радиусов — новые ворота " +
                        "добавляются в таблицу сознательно");
                    Assert.That(radius, Is.EqualTo(expected).Within(1f),
                        $"сектор {sectorId}, ворота {jp.JumpPointId}: |Position| = {expected} ± 1 м");
                    Assert.That(radius, Is.LessThan(activationRadius),
                        $"сектор {sectorId}, ворота {jp.JumpPointId}: строго ниже зоны активации " +
                        $"мягкой стены ({activationRadius} м) — не в зоне торможения");
                    checkedGates++;
                }
            }

            // Nine is the size of the table, so a gate missing from any sector brings the count
            // below it.
            Assert.That(checkedGates, Is.EqualTo(9), "проверены все 9 боевых ворот региона");
        }
    }
}
