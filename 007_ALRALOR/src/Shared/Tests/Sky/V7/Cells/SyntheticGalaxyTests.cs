/*
 * Builds seeded random galaxies in which each sector has one to three gates, and drives the sky
 * cell code over them. Galaxy is shared by two tests. One walks SkyCellPolicy through thousands of
 * random selections, holds and gate passes, executing its commands and checking cell, generation
 * and readiness rules at every step. The other walks SkyVariantSet through the galaxy and checks
 * that its compile and release plans stay bounded. A fixed scenario pins the exact lists that a
 * set of variants produces.
 */
namespace ALRALOR.Shared.Tests.Sky.V7.Cells
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ALRALOR.Shared.Sky.V7.Cells;
    using NUnit.Framework;

    /// <summary>
    /// Large synthetic galaxy, deterministic seed, worst cases.
    /// Canonical archetypes only: this suite tests sectors of an already
    /// compiled sky and never resolves a law (stable protocol, 20.1).
    /// </summary>
    [TestFixture]
    public sealed class SyntheticGalaxyTests
    {
        static readonly string[] Archetypes =
        {
            "IonizationFront", "ReflectionMist", "PlanetaryShell",
            "PeriodicDustShells", "SerpentineVeil", "BipolarWings"
        };

        /// <summary>
        /// Random connected galaxy: a random spanning tree gives connectivity,
        /// random extra edges give cycles. Degrees 1..3 (spec: three Gates).
        /// </summary>
        static Dictionary<int, SectorTopology> Galaxy(int sectors, int seed, out Dictionary<int, string> sky)
        {
            var rnd = new Random(seed);
            var adj = Enumerable.Range(0, sectors).ToDictionary(i => i, _ => new HashSet<int>());
            for (var i = 1; i < sectors; i++)
            {
                // Only sectors with fewer than three neighbours may become a parent. The list is
                // never empty: a tree on i nodes has degree sum 2(i-1), which is less than 3i. At
                // i=1, for example, sector 0 is the only candidate.
                var parents = Enumerable.Range(0, i).Where(j => adj[j].Count < 3).ToList();
                var parent = parents[rnd.Next(parents.Count)];
                adj[i].Add(parent);
                adj[parent].Add(i);
            }

            // Makes one attempt per sector to add an extra edge. It skips self-loops and full
            // sectors, and a repeated pair is a no-op in the HashSet, so no degree ever exceeds
            // three.
            for (var attempt = 0; attempt < sectors; attempt++)
            {
                var a = rnd.Next(sectors);
                var b = rnd.Next(sectors);
                if (a == b || adj[a].Count >= 3 || adj[b].Count >= 3)
                {
                    continue;
                }

                adj[a].Add(b);
                adj[b].Add(a);
            }

            // Archetypes and gate distances are drawn after the edges from the same generator, so
            // reordering these steps changes the galaxy produced by a given seed.
            sky = Enumerable.Range(0, sectors).ToDictionary(i => i, _ => Archetypes[rnd.Next(Archetypes.Length)]);
            return adj.ToDictionary(
                kv => kv.Key,
                kv => new SectorTopology(kv.Key, kv.Value.Select(n => new SkyGate(n, (float)rnd.NextDouble() * 1000f))));
        }

        [TestCase(12, 1)]
        [TestCase(30, 7)]
        [TestCase(60, 42)]
        public void RandomFlights_KeepInvariants(int sectors, int seed)
        {
            Dictionary<int, string> sky;
            var topology = Galaxy(sectors, seed, out sky);
            // A generator separate from the galaxy's keeps the flight sequence deterministic but
            // independent of how many draws Galaxy consumed.
            var rnd = new Random(seed * 31 + 5);
            var p = new SkyCellPolicy();

            p.EnterGame(topology[0]);
            // Indexed by cell number; this relies on the policy keeping exactly two cells, which
            // the loop asserts below.
            var lastGen = new int[2];
            var passes = 0;
            for (var step = 0; step < 2000; step++)
            {
                // The client must follow the commands: execute builds immediately.
                foreach (var c in p.TakeCommands())
                {
                    // A build of the current cell is allowed only at step 0, the initial entry;
                    // after that the ship's own cell must never be rebuilt.
                    Assert.That(c.Kind == SkyCellCommandKind.Build && c.Cell == p.Current.Index && step > 0, Is.False,
                        "текущая ячейка не переписывается, пока корабль в секторе");
                    Assert.That(c.Generation, Is.GreaterThanOrEqualTo(lastGen[c.Cell]), "поколения не убывают");
                    lastGen[c.Cell] = c.Generation;
                    // About one build in ten is never reported, and one in fifty of the reported
                    // ones fails, so the policy has to cope with lost and failed builds.
                    if (c.Kind == SkyCellCommandKind.Build && rnd.Next(10) > 0)
                    {
                        p.BuildFinished(c.Cell, c.Generation, ok: rnd.Next(50) > 0);
                    }
                }

                var here = topology[p.Current.Sector];
                Assert.That(p.Cells.Count, Is.EqualTo(2));
                // The destination is either -1 or a sector other than the current one.
                Assert.That(p.Destination.Sector, Is.Not.EqualTo(p.Current.Sector).Or.EqualTo(-1));

                // Cases 4 and 5 both fall to the default branch, so roughly a third of the steps
                // try to pass a gate.
                switch (rnd.Next(6))
                {
                    case 0:
                        p.SelectGate(here.GatesByDistance[rnd.Next(here.GatesByDistance.Count)].DestinationSector);
                        break;
                    case 1:
                        p.ClearSelection();
                        break;
                    case 2:
                        p.HoldDestination(SkyCellHold.Window);
                        break;
                    case 3:
                        p.ReleaseDestination(SkyCellHold.Window);
                        break;
                    default:
                        var target = p.Destination.Sector;
                        var ready = p.GateViewReady(target);
                        // The && keeps ConfirmPass from being called when no destination is set.
                        var passed = target >= 0 && p.ConfirmPass(topology[target]);
                        Assert.That(passed, Is.EqualTo(ready && target >= 0),
                            "пролёт только через готовые (зелёные) Ворота");
                        if (passed)
                        {
                            passes++;
                            // immediate return is always ready (frozen player set)
                            Assert.That(p.GateViewReady(here.Sector), Is.True, "немедленный возврат готов");
                        }

                        break;
                }
            }

            // Guards against a walk that passes almost no gates and so checks little.
            Assert.That(passes, Is.GreaterThan(20), "прогулка действительно летала");
        }

        [Test]
        public void VariantSet_CurrentFirst_NeighborsNext_BoundedAndReleased()
        {
            // Scenario from the spec: enter sector 1 with three gates, then
            // sector 4 with two gates whose variants are already ready — the
            // set must release exactly [BipolarWings, SerpentineVeil].
            var archetype = new Dictionary<int, string>
            {
                { 1, "IonizationFront" }, { 2, "BipolarWings" }, { 3, "SerpentineVeil" },
                { 4, "PlanetaryShell" }, { 5, "IonizationFront" }, { 6, "ReflectionMist" }
            };
            var set = new SkyVariantSet(s => archetype[s]);

            var first = set.Enter(new SectorTopology(1, new[]
            {
                new SkyGate(2, 1), new SkyGate(3, 2), new SkyGate(4, 3)
            }));
            // The current archetype comes first, then the neighbours in gate-distance order 1, 2,
            // 3.
            Assert.That(first.Compile, Is.EqualTo(new[] { "IonizationFront", "BipolarWings", "SerpentineVeil", "PlanetaryShell" }));
            Assert.That(first.Release, Is.Empty);

            var second = set.Enter(new SectorTopology(4, new[] { new SkyGate(1, 1), new SkyGate(6, 2) }));
            // PlanetaryShell (the current sector) and IonizationFront (sector 1) are already held,
            // so only ReflectionMist is new. Sectors 2 and 3 are no longer neighbours, so their
            // archetypes are released.
            Assert.That(second.Compile, Is.EqualTo(new[] { "ReflectionMist" }), "уже готовые не компилируются заново");
            Assert.That(second.Release, Is.EqualTo(new[] { "BipolarWings", "SerpentineVeil" }));
            Assert.That(set.Held.Count, Is.LessThanOrEqualTo(SkyVariantSet.MaxVariants));
        }

        [TestCase(40, 3)]
        public void VariantSet_NeverExceedsFour_OnRandomGalaxy(int sectors, int seed)
        {
            Dictionary<int, string> sky;
            var topology = Galaxy(sectors, seed, out sky);
            var set = new SkyVariantSet(s => sky[s]);
            var rnd = new Random(seed);
            var at = 0;
            for (var step = 0; step < 500; step++)
            {
                var plan = set.Enter(topology[at]);
                Assert.That(set.Held.Count, Is.LessThanOrEqualTo(SkyVariantSet.MaxVariants));
                // A non-empty compile list must start with the current sector's archetype unless
                // that archetype is already held.
                Assert.That(plan.Compile.Count == 0 || plan.Compile[0] == sky[at] || set.Held.Contains(sky[at]),
                    Is.True);
                var gates = topology[at].GatesByDistance;
                // Takes a random gate, so the set is exercised along a walk over connected
                // sectors.
                at = gates[rnd.Next(gates.Count)].DestinationSector;
            }
        }
    }
}
