/*
 * Exports governor test inputs for a separate Lab implementation, then checks a fixture of
 * Lab-computed results against the C# kernel. The export test builds, for three ship profiles, one
 * case with the surface "surface-radiator-1" and one without, each starting at 490 K, and writes
 * the encoded inputs to JSON. The check test steps each fixture case tick by tick under a
 * work/recovery schedule, feeding each result state into the next tick, asserts energy and mass
 * residuals every tick, and compares state at expected checkpoints. Finally it requires each
 * profile's passive case to earn over 2% more useful engine output than its no-passive case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
namespace ALRALOR.Shared.Tests.PowerThermal;

using Math = System.Math;
/// <summary>Fixture import/export only. Every injected value is recomputed by a separate Lab implementation.</summary>
public sealed class F2Thermal034ReferenceTests
{
    /// <summary>
    /// The fixture is read from beside the test binaries, so it must be present in the output
    /// directory.
    /// </summary>
    static string Fixture => Path.Combine(AppContext.BaseDirectory, "Tests", "Fixtures", "Thermal034", "g2-reference.json");
    /// <summary>
    /// Lowercase property names are the JSON keys; System.Text.Json matches names case-sensitively
    /// by default. ticks sets the run length, and expected holds checkpoints keyed by tick number.
    /// </summary>
    public sealed class Case { public string id { get; set; } = ""; public GovernorTickInputV03 input { get; set; } = null!; public Point[] expected { get; set; } = Array.Empty<Point>(); public int ticks { get; set; } }
    public sealed class Point { public int tick { get; set; } public double temperatureK { get; set; } public double chargeJ { get; set; } public double fuelKg { get; set; } public double usefulJ { get; set; } public double throughputJ { get; set; } public string[] stops { get; set; } = Array.Empty<string>(); }
    public sealed class Corpus { public Case[] cases { get; set; } = Array.Empty<Case>(); }
    internal static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };
    /// <summary>
    /// Square wave with a period of 1200 ticks: ticks 0–599 give 1.0 and ticks 600–1199 give 0.0.
    /// Tick 1200 starts the next cycle at 1.0.
    /// </summary>
    static double WorkFraction(int tick) => tick % 1200 < 600 ? 1.0 : 0.0;
    [Test, Explicit("Writes fresh inputs only; Lab generates independent expected results. See thermal034-reference.mjs.")]
    public void ExportAcceptedInputsForLabReference()
    {
        var cases = new System.Collections.Generic.List<Case>();
        foreach (string profileId in new[] { "strizh", "diesel_pony", "severin_mir" })
        foreach (bool passive in new[] { true, false })
        {
            var reference = F2ShipProfilePackage.Parse(F2Thermal034PortTests.Accepted(profileId), F2ProfileUse.Qualification);
            GovernorProfileV03 profile = reference.Flight!.Governor;
            GovernorStateV03 state = reference.InitialState(424242);
            // Start at 490 K by deterministic in-fixture state edits.
            state.shipEnergyJ = 490.0 * profile.ship.heatCapacityJPerK.value;
            // Caps each resource at 1000 kg and leaves smaller amounts unchanged.
            foreach (ResourceAmountV03 resource in state.resourceMassKg) resource.massKg = Math.Min(1000, resource.massKg);
            if (!passive)
            {
                // The no-passive case drops the radiator surface from both the profile and the
                // deployment state, so the two stay consistent.
                profile.surfaces = profile.surfaces.Where(x => x.id != "surface-radiator-1").ToArray();
                state.surfaceDeploymentById = state.surfaceDeploymentById.Where(x => x.id != "surface-radiator-1").ToArray();
            }
            // 18000 ticks is 15 full work/recovery cycles. The environment is held at 3 K.
            cases.Add(new Case { id = profileId + (passive ? "/passive" : "/no-passive"), ticks = 18000, input = new GovernorTickInputV03 { profile = profile, state = state,
                requestedMode = "Normal", requests = Array.Empty<ModuleRequestV03>(), environment = new GovernorEnvironmentV03 { temperatureK = 3.0 } } });
        }
        // Only inputs are written, encoded through GovernorSchemaV03; expected results come from
        // the Lab side.
        File.WriteAllText(Path.Combine(TestContext.CurrentContext.WorkDirectory, "thermal034-inputs.json"), JsonSerializer.Serialize(new { cases = cases.Select(c => new { id = c.id, ticks = c.ticks, input = GovernorSchemaV03.Encode(c.input) }).ToArray() }, Json));
    }
    [Category("LeftOut")]
    [Test]
    public void PatchedValidationLabG2MatchesCSharpThirtyHz()
    {
        Corpus corpus = JsonSerializer.Deserialize<Corpus>(File.ReadAllText(Fixture), Json)!;
        foreach (Case c in corpus.cases)
        {
            GovernorTickInputV03 input = c.input;
            double usefulJ = 0, throughputJ = 0;
            // ToDictionary throws if the fixture lists the same tick twice.
            Dictionary<int, Point> expected = c.expected.ToDictionary(x => x.tick);
            for (int tick = 0; tick < c.ticks; tick++)
            {
                // During the recovery half, every module's restart flag is set again on each tick.
                if (WorkFraction(tick) == 0.0)
                    foreach (GovernorModuleStateV03 module in input.state.moduleStateById) module.restartAuthorized = true;
                // Requests are rebuilt each tick. Non-generator modules ask for their full cap,
                // and engine modules are scaled by the work fraction, so engines request zero
                // during recovery.
                input.requests = input.profile.modules.Where(m => m.kind != "generator").Select(m => new ModuleRequestV03
                    { id = m.id, requestedW = m.capW.value * (m.id.StartsWith("engine-", StringComparison.Ordinal) ? WorkFraction(tick) : 1.0) }).ToArray();
                GovernorTickResultV03 result = GovernorKernelV03.Step(input);
                // The tolerance grows with throughput: 1e-6 J plus 1e-10 of throughput. For
                // example, 1e6 J of throughput allows 1.0001e-4 J.
                Assert.That(Math.Abs(result.ledger.energyResidualJ), Is.LessThanOrEqualTo(1e-6 + 1e-10 * result.ledger.energyThroughputJ), $"{c.id} energy conservation");
                foreach (var resource in result.ledger.resources)
                    Assert.That(Math.Abs(resource.residualKg), Is.LessThanOrEqualTo(1e-12 + 1e-10 * resource.throughputKg));
                usefulJ += result.packages.Where(p => p.moduleId.StartsWith("engine-", StringComparison.Ordinal)).Sum(p => p.usefulOutputJ);
                throughputJ += result.ledger.energyThroughputJ;
                // The result state becomes the next input, so a checkpoint at tick+1 describes the
                // state after this step.
                input.state = result.state;
                if (expected.TryGetValue(tick + 1, out Point? e))
                {
                    // Temperature is derived from stored energy plus its remainder, not read from
                    // state.
                    double temperature = GovernorIntegratorV03.ShipTemperature(input.profile, input.state.shipEnergyJ, input.state.shipEnergyRemainderJ);
                    Assert.That(temperature, Is.EqualTo(e.temperatureK).Within(1e-8), $"{c.id} T at {tick + 1}");
                    Assert.That(input.state.electricalChargeJ, Is.EqualTo(e.chargeJ).Within(1e-3 + 1e-10 * throughputJ), $"{c.id} charge");
                    Assert.That(input.state.resourceMassKg.Sum(x => x.massKg), Is.EqualTo(e.fuelKg).Within(1e-9), $"{c.id} fuel");
                    Assert.That(usefulJ, Is.EqualTo(e.usefulJ).Within(1e-3 + 1e-10 * throughputJ), $"{c.id} useful");
                    // The stops are compared as a sequence, so the fixture must list them in
                    // ordinal order.
                    Assert.That(input.state.moduleStateById.Where(m => m.thermalStopped).Select(m => m.id).OrderBy(x => x, StringComparer.Ordinal), Is.EqualTo(e.stops), $"{c.id} ordered stops");
                }
            }
        }
        // Cases are grouped by the id prefix before '/'. Single throws unless each profile has
        // exactly one passive case and one no-passive case.
        foreach (var pair in corpus.cases.GroupBy(c => c.id.Split('/')[0]))
        {
            // Last takes the final checkpoint, which is the end of the run only if expected is
            // ordered by tick.
            var on = pair.Single(c => c.id.EndsWith("/passive", StringComparison.Ordinal)).expected.Last();
            var off = pair.Single(c => c.id.EndsWith("/no-passive", StringComparison.Ordinal)).expected.Last();
            Assert.That(on.usefulJ, Is.GreaterThan(off.usefulJ * 1.02), $"{pair.Key} passive earns >2% more useful propulsion over full work/recovery cycle");
            // A positive ΔT means the passive case ended cooler.
            TestContext.WriteLine($"{pair.Key} passive useful gain={(on.usefulJ / off.usefulJ - 1) * 100}%; final ΔT={off.temperatureK - on.temperatureK}");
        }
    }
}
