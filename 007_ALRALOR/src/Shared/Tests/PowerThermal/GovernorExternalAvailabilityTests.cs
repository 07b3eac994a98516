/*
 * Tests a propulsion tick under the external-availability protection policy against the legacy
 * step. Input builds one production-profile tick input and can edit module state before the run.
 * Run begins a tick with the four propulsion channels, dispatches every limit at full capacity and
 * settles with every grant in full. The tests check three things: the legacy result stays
 * identical whichever entry point is used; the external policy leaves RNG, failure checks and
 * module state as they came in while still reporting stop flags as decisions; and a module or
 * generator stopped by a flag does no work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using static ALRALOR.Shared.PowerThermal.GovernorKernelV03;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorExternalAvailabilityTests
{
    private static string Json(object value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// Maps the four logical propulsion names to the ids for the given options, in the fixed
    /// Logical order.
    /// </summary>
    private static string[] Channels(F2SyntheticFlightProfiles.ProductionOptions o) =>
        Logical.Select(o.Id).ToArray();
    private static readonly string[] Logical =
        new[] { "prop-forward", "prop-reverse", "prop-lateral", "prop-yaw" };
    private static GovernorTickInputV03 Input(
        F2SyntheticFlightProfiles.ProductionOptions o,
        Action<GovernorModuleStateV03> edit = null, string editId = null)
    {
        var profile = F2SyntheticFlightProfiles.ProductionGovernor(o);
        var state = F2SyntheticFlightProfiles.ProductionState(profile, o);
        // With no editId the edit applies to every module; otherwise it applies only to the module
        // whose id matches. A null edit leaves state untouched.
        foreach (var m in state.moduleStateById)
            if (editId == null || m.id == editId) edit?.Invoke(m);
        var requests = new List<ModuleRequestV03>
        {
            new() { id = o.Id("svc-avionics"), requestedW = F2SyntheticFlightProfiles.RatedW("svc-avionics") },
            new() { id = o.Id("generator"), requestedW = profile.electrical.sources[0].maxOutputW.value }
        };
        requests.AddRange(Logical.Select(id => new ModuleRequestV03
        { id = o.Id(id), requestedW = F2SyntheticFlightProfiles.RatedW(id) }));
        return new GovernorTickInputV03
        {
            profile = profile, state = state, requestedMode = "Normal",
            requests = requests.ToArray(), environment = F2SyntheticFlightProfiles.Environment()
        };
    }
    private static (PropulsionTickV03 tick, GovernorTickResultV03 result) Run(
        GovernorTickInputV03 input, F2SyntheticFlightProfiles.ProductionOptions o,
        GovernorProtectionPolicyV03 protection)
    {
        // The null argument sits between the dispatch policy and the protection policy; the legacy
        // test calls the same method with only three arguments.
        var tick = BeginPropulsionTick(input, Channels(o), ProductionDispatchPolicyV03.Production,
            null, protection);
        // Dispatching each limit's full capacity and then settling each grant in full makes the
        // run depend only on the kernel's own limits and grants.
        tick.Dispatch(tick.Limits.Select(l => new EnergyAmountV03 { id = l.moduleId, energyJ = l.capacityJ }).ToArray());
        var result = tick.Settle(tick.Grants.Select(g => new EnergyAmountV03 { id = g.moduleId, energyJ = g.grantedJ }).ToArray());
        return (tick, result);
    }
    /// <summary>
    /// Negative durability together with a first crossing is what makes the legacy law draw failure
    /// checks from the RNG, as the first test asserts.
    /// </summary>
    private static void Emergency(GovernorModuleStateV03 m)
    {
        m.durabilityR = -0.5;
        m.firstNegativeCrossing = true;
    }

    [Test]
    public void LegacyStepNeverUsesExternalPolicy()
    {
        var o = new F2SyntheticFlightProfiles.ProductionOptions();
        var input = Input(o, Emergency);
        // A JSON snapshot taken before any call lets the last assertion show that no entry point
        // mutated the input.
        var before = Json(input);
        var step = GovernorKernelV03.Step(input);
        Assert.That(step.trace.actualFailureChecks, Is.GreaterThan(0), "фикстура: legacy-закон тянет RNG");
        Assert.That(Json(GovernorKernelV03.ExecuteWithDiagnostics(input, 30).Result), Is.EqualTo(Json(step)));
        var tick = GovernorKernelV03.BeginPropulsionTick(input, Channels(o), ProductionDispatchPolicyV03.Legacy);
        tick.Dispatch(tick.Limits.Select(l => new EnergyAmountV03 { id = l.moduleId, energyJ = l.capacityJ }).ToArray());
        var typed = tick.Settle(tick.Grants.Select(g => new EnergyAmountV03 { id = g.moduleId, energyJ = g.grantedJ }).ToArray());
        Assert.That(Json(typed), Is.EqualTo(Json(step)), "typed entry по умолчанию — legacy-защита");
        var external = Run(input, o, GovernorProtectionPolicyV03.ExternalAvailability).result;
        // Step advances the RNG here while the external policy leaves it alone, so the differing
        // states show that Step never took the external path.
        Assert.That(Json(external.state.rng), Is.Not.EqualTo(Json(step.state.rng)), "внешняя политика в public Step недостижима");
        Assert.That(Json(input), Is.EqualTo(before), "вход не мутирован");
    }

    [Test]
    public void ExternalPolicyEchoesFlagsWithoutRng()
    {
        var o = new F2SyntheticFlightProfiles.ProductionOptions();
        var forward = o.Id("prop-forward");
        var input = Input(o, m =>
        {
            Emergency(m);
            m.durabilityStopped = true;
            m.thermalStopped = true;
            m.stopReasons = new[] { "durability-failure", "critical-hot-stop" };
        }, forward);
        // Every other module is in the same emergency but has no stop flags, so under the external
        // policy none of them may produce a protection decision.
        foreach (var m in input.state.moduleStateById.Where(x => x.id != forward)) Emergency(m);
        var r = Run(input, o, GovernorProtectionPolicyV03.ExternalAvailability).result;
        Assert.That(Json(r.state.rng), Is.EqualTo(Json(input.state.rng)), "RNG ядра не тянется");
        Assert.That(Json(r.state.failureChecks), Is.EqualTo(Json(input.state.failureChecks)), "failureChecks неизменны");
        Assert.That(r.trace.actualFailureChecks, Is.EqualTo(0));
        // The result lists modules ordered by ordinal id, so the input is sorted the same way
        // before the comparison.
        Assert.That(Json(r.state.moduleStateById),
            Is.EqualTo(Json(input.state.moduleStateById.OrderBy(x => x.id, StringComparer.Ordinal).ToArray())),
            "модули — эхо, без переходов");
        // The expected set has one decision per stop reason on the forward module, each named
        // protection:<id>:<reason>.
        var protection = r.decisions.Where(d => d.id.StartsWith("protection:", StringComparison.Ordinal)).Select(d => d.id).ToArray();
        Assert.That(protection,
            Is.EquivalentTo(new[] { "protection:" + forward + ":critical-hot-stop", "protection:" + forward + ":durability-failure" }), "decisions — только по флагам");
    }

    // остановленному по эхо некуда класть работу: ни полезной, ни выработки.
    [Test]
    public void StoppedModuleAndGeneratorDoNoWork()
    {
        double Work(PropulsionTickV03 t, string id) => t.WorkEvidence.Where(x => x.id == id).Sum(x => x.energyJ);

        var o = new F2SyntheticFlightProfiles.ProductionOptions();
        var forward = o.Id("prop-forward");
        var generator = o.Id("generator");
        var input = Input(o);
        var free = Run(input, o, GovernorProtectionPolicyV03.ExternalAvailability);
        foreach (var p in free.result.packages)
            Assert.That(Work(free.tick, p.moduleId), Is.EqualTo(p.usefulOutputJ), "evidence = usefulOutputJ: " + p.moduleId);
        // Energy generated equals the change in stored charge plus the electric energy drawn by
        // all packages.
        var generated = free.result.state.electricalChargeJ - input.state.electricalChargeJ
            + free.result.packages.Sum(x => x.electricJ);
        Assert.That(Work(free.tick, generator), Is.GreaterThan(0).And.EqualTo(generated).Within(1e-9 * generated), "evidence генератора = выработка");
        Assert.That(Work(free.tick, forward), Is.GreaterThan(0));

        var stopped = Run(Input(o, m => { m.durabilityStopped = true; m.stopReasons = new[] { "durability-failure" }; }, forward), o, GovernorProtectionPolicyV03.ExternalAvailability);
        // A channel stopped by a flag gets a zero limit, so the full dispatch in Run still gives
        // it nothing.
        Assert.That(stopped.tick.Limits.Single(x => x.moduleId == forward).capacityJ, Is.EqualTo(0), "остановленный флагом канал — предел 0");
        Assert.That(Work(stopped.tick, forward), Is.EqualTo(0));
        var noGen = Run(Input(o, m => { m.thermalStopped = true; m.stopReasons = new[] { "critical-hot-stop" }; }, generator), o, GovernorProtectionPolicyV03.ExternalAvailability);
        Assert.That(Work(noGen.tick, generator), Is.EqualTo(0), "остановленный генератор не вырабатывает");
        // A stopped generator also leaves no generation entry in the ledger.
        Assert.That(noGen.result.ledger.entries.Any(e => e.id.Contains("generation:")), Is.False);
    }
}
