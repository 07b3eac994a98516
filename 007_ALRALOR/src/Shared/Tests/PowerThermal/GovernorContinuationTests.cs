/*
 * Checks that a tick input reopened from JSON steps to exactly the same serialized results as the
 * uninterrupted input over ten ticks. Each scenario starts from a fixture vector edited into a
 * failure, restart, thermal-stop, quiet or sub-ulp situation. A second test checks that the
 * diagnostic path returns the same result as Step along with its reservation evidence.
 */
using System.Linq;using NUnit.Framework;using System;using System.IO;using System.Collections.Generic;using System.Text.Json;using ALRALOR.Shared.PowerThermal;
namespace ALRALOR.Shared.Tests.PowerThermal;using static GovernorFixtureV03;
public class GovernorContinuationTests{
    /// <summary>
    /// The base vector is T29 for failure and restart, T22 for quiet, T34 for sub-ulp and T30
    /// otherwise. Energies are written as a temperature in kelvin times ship heat capacity; for
    /// example, hot-stop sets the ship exactly at the first module's critical-high temperature. The
    /// failure scenario leaves emergency exposure one 1/30 s tick short of a full second.
    /// </summary>
    internal static GovernorTickInputV03 Scenario(string name){var i=Input(name=="failure"||name=="restart"?"T29":name=="quiet"?"T22":name=="sub-ulp"?"T34":"T30");if(name=="failure")foreach(var m in i.state.moduleStateById){m.firstNegativeCrossing=false;m.emergencyExposureSeconds=29.0/30.0;}i.state.failureChecks.emergencyExposureSeconds=29.0/30.0;if(name=="restart")foreach(var m in i.state.moduleStateById){m.durabilityStopped=true;m.restartAuthorized=true;m.cooldownUntilTick=0;m.firstNegativeCrossing=false;m.stopReasons=new[]{"durability-failure"};}if(name=="restart")i.state.shipEnergyJ=400*i.profile.ship.heatCapacityJPerK.value;if(name=="hot-restart"){i.state.shipEnergyJ=690.01*i.profile.ship.heatCapacityJPerK.value;foreach(var m in i.state.moduleStateById){m.thermalStopped=true;m.stopReasons=new[]{"critical-hot-stop"};}}if(name=="hot-stop")i.state.shipEnergyJ=i.profile.modules[0].temperatures.criticalHighK.value*i.profile.ship.heatCapacityJPerK.value;if(name=="quiet"){i.state.shipEnergyJ=499.999999*i.profile.ship.heatCapacityJPerK.value;i.state.effectiveMode="Quiet";i.state.requestedMode="Quiet";i.state.quietEntryTemperatureK=499.999999;i.state.quietHoldTemperatureK=499.999999;i.environment.temperatureK=800;i.environment.externalHeatingW=0;}if(name=="cold-stop")i.state.shipEnergyJ=200.01*i.profile.ship.heatCapacityJPerK.value;if(name=="cold-restart"){i.environment=new GovernorEnvironmentV03{temperatureK=800,externalHeatingW=0,externalCoolingW=0};i.state.shipEnergyJ=229.999999*i.profile.ship.heatCapacityJPerK.value;foreach(var m in i.state.moduleStateById){m.thermalStopped=true;m.stopReasons=new[]{"critical-cold-stop"};}}if(name=="sub-ulp"){i.profile.ship.heatCapacityJPerK.value=1e9;i.state.shipEnergyJ=4e11;i.environment=new GovernorEnvironmentV03{temperatureK=400,externalHeatingW=0.0003,externalCoolingW=0};}return i;}
    /// <summary>
    /// After each tick the uninterrupted run takes a.state directly, while the reopened run takes a
    /// JSON round trip of b.state. Any state that does not survive serialization therefore shows up
    /// as a mismatch on a later tick, labelled scenario/tick. In sub-ulp, ten ticks of 0.0003 W
    /// over 1/30 s add 1e-5 J each, for 1e-4 J in total. Each increment is below the spacing of
    /// doubles near 4e11 (about 6e-5), so the gain has to appear in shipEnergyRemainderJ.
    /// </summary>
    [Category("LeftOut")]
    [TestCase("failure")][TestCase("restart")][TestCase("hot-restart")][TestCase("hot-stop")][TestCase("cold-stop")][TestCase("cold-restart")][TestCase("quiet")][TestCase("sub-ulp")]
    public void JsonReopenEqualsUninterruptedCompleteResults(string scenario){var uninterrupted=Scenario(scenario);var before=JsonSerializer.Serialize(uninterrupted);var reopenedInput=RoundTrip(uninterrupted);GovernorTickResultV03? final=null;for(var n=0;n<10;n++){var a=GovernorKernelV03.Step(uninterrupted);var b=GovernorKernelV03.Step(reopenedInput);Assert.That(JsonSerializer.Serialize(b),Is.EqualTo(JsonSerializer.Serialize(a)),scenario+"/"+n);uninterrupted.state=a.state;reopenedInput.state=RoundTrip(b.state);final=b;}if(scenario=="sub-ulp")Assert.That(final!.state.shipEnergyJ-4e11+final.state.shipEnergyRemainderJ,Is.EqualTo(.0001).Within(1e-12));Assert.That(before,Is.Not.Empty);}
    /// <summary>
    /// Runs the diagnostic execution of T38 at 30 Hz. Its result must serialize identically to
    /// Step, and it must expose at least one reservation.
    /// </summary>
    [Category("LeftOut")]
    [Test]public void DiagnosticResultExposesActualReservationEvidenceFromSamePath(){var input=Input("T38");var diagnostic=GovernorKernelV03.ExecuteWithDiagnostics(input,30);Assert.That(JsonSerializer.Serialize(diagnostic.Result),Is.EqualTo(JsonSerializer.Serialize(GovernorKernelV03.Step(input))));Assert.That(diagnostic.Reservations.reservations,Is.Not.Empty);}
}
