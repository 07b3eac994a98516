/*
 * Runs one trajectory at 30 Hz and at 120 Hz and checks each run against stored reference results
 * read from a JSON handoff file. It then checks the two runs against each other. For each rate it
 * compares final temperature, energy delta, useful output, outward energy and the discrete
 * transition list with the reference values for that rate. Across the two rates it bounds the gaps
 * in temperature, energy, useful output, consumed resources and transition timing, and it requires
 * identical transition content.
 */
using System.Linq;
using System.Text.Json;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorConvergenceTests
{
    [Category("LeftOut")]
    [TestCase("T05","steady-exchange")]
    [TestCase("T30","threshold-crossing")]
    [TestCase("T08","resource-exhaustion")]
    [TestCase("T25","work-recovery-repeat")]
    public void SameClockPortReceiptsAndSeparateThirtyToOneTwentyConvergence(string id, string trajectory)
    {
        // The reference entry is matched by trajectory name, not by the case id; Single throws if
        // no entry or several entries match.
        var expected = GovernorFixtureV03.Json("handoff/reference-results.json").GetProperty("trajectories").EnumerateArray().Single(x => x.GetProperty("id").GetString() == trajectory);
        var coarse = GovernorTrajectoriesV03.Run(id, 30); var fine = GovernorTrajectoriesV03.Run(id, 120);
        var shipCapacity = GovernorFixtureV03.Input(id).profile.ship.heatCapacityJPerK.value;
        foreach (var r in new[] { coarse, fine })
        {
            // Keys take the form hz30 and hz120, so each run reads only its own reference values.
            var key = "hz" + r.Hz;
            AssertPort(expected.GetProperty("temperatureK").GetProperty(key).GetDouble(), r.Final.state.shipEnergyJ / shipCapacity, "temperature", 1e-10);
            AssertPort(expected.GetProperty("shipEnergyDeltaJ").GetProperty(key).GetDouble(), r.Final.state.shipEnergyJ - r.InitialEnergy, "energy", 1e-6);
            AssertPort(expected.GetProperty("usefulOutputJ").GetProperty(key).GetDouble(), r.Useful, "useful", 1e-6);
            AssertPort(expected.GetProperty("outwardJ").GetProperty(key).GetDouble(), r.Outward, "outward", 1e-6);
            GovernorReplayV03.EqualProjection(expected.GetProperty("transitions" + r.Hz), r.Transitions, trajectory + " discrete transitions " + r.Hz);
        }
        var tc = coarse.Final.state.shipEnergyJ / shipCapacity; var tf = fine.Final.state.shipEnergyJ / shipCapacity; var ti = coarse.InitialEnergy / shipCapacity;
        // The allowed temperature gap grows with the net temperature change: a 10 K rise gives .02
        // + .005*10 = .07 K, while any change under 1 K is floored to 1 and gives .025 K.
        Assert.That(System.Math.Abs(tc - tf), Is.LessThanOrEqualTo(.02 + .005 * System.Math.Max(1, System.Math.Abs(tf - ti))));
        var maxScale = System.Math.Max(System.Math.Abs(coarse.Final.state.shipEnergyJ - coarse.InitialEnergy), System.Math.Max(System.Math.Abs(fine.Final.state.shipEnergyJ - fine.InitialEnergy), fine.Outward));
        var energyTolerance = .001 + .005 * maxScale;
        Assert.That(System.Math.Abs((coarse.Final.state.shipEnergyJ - coarse.InitialEnergy) - (fine.Final.state.shipEnergyJ - fine.InitialEnergy)), Is.LessThanOrEqualTo(energyTolerance));
        // This check is one-sided: the coarse run may fall short of the fine run's useful output,
        // but may exceed it only by the energy tolerance.
        Assert.That(coarse.Useful, Is.LessThanOrEqualTo(fine.Useful + energyTolerance));
        foreach (var resource in coarse.Consumed.Keys.Union(fine.Consumed.Keys))
        {
            var difference = System.Math.Abs(coarse.Consumed[resource] - fine.Consumed[resource]);
            // The relative tolerance takes the fine run as reference and floors it at 1e-6, so a
            // resource that is barely consumed still gets a small nonzero allowance.
            Assert.That(difference, Is.LessThanOrEqualTo(1e-9 + .005 * System.Math.Max(fine.Consumed[resource], 1e-6)));
            AssertPort(expected.GetProperty("resourceDifferencesKg").GetProperty(resource).GetDouble(), difference, "resource difference", 1e-12);
        }
        Assert.That(coarse.Transitions.Count, Is.EqualTo(fine.Transitions.Count));
        for (var k = 0; k < coarse.Transitions.Count; k++)
        {
            var a = coarse.Transitions[k]; var b = fine.Transitions[k];
            // Matching transitions may differ in time by at most one coarse tick.
            Assert.That(System.Math.Abs(a.timeSeconds - b.timeSeconds), Is.LessThanOrEqualTo(1d / 30));
            // Serializing anonymous objects compares the discrete fields, including the reasons
            // collection element by element and in order.
            Assert.That(JsonSerializer.Serialize(new { a.mode, a.shipCold, a.quietCold, a.reasons, a.stopped }),
                Is.EqualTo(JsonSerializer.Serialize(new { b.mode, b.shipCold, b.quietCold, b.reasons, b.stopped })));
        }
        TestContext.WriteLine(trajectory + ": actual " + (30 * expected.GetProperty("durationSeconds").GetInt32()) + " / " + (120 * expected.GetProperty("durationSeconds").GetInt32()) + " ticks; distinct same-clock port/convergence PASS");
    }
    /// <summary>
    /// The tolerance is the absolute bound plus a 1e-10 relative part; for an expected value of 1e6
    /// with an absolute bound of 1e-6, the bound is 1e-6 + 1e-4 = 1.01e-4.
    /// </summary>
    private static void AssertPort(double expected, double actual, string name, double absolute) =>
        Assert.That(actual, Is.EqualTo(expected).Within(absolute + 1e-10 * System.Math.Abs(expected)), "same-clock port " + name);
}
