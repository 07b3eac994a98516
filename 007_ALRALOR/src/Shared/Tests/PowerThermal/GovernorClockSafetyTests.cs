/*
 * Tests that the governor kernel keeps every tick-derived number within 2^53 − 1, the largest
 * integer below which a double holds every integer exactly. Each test loads a fixture, sets an
 * interval, tick index or counter near that limit, and steps the kernel through Step or
 * StepWithClock. A step that stays in range must commit the expected cooldown, counter and RNG
 * values. A step whose result would pass the limit must throw GovernorTickRefusalException naming
 * the offending path and leave the input unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;
namespace ALRALOR.Shared.Tests.PowerThermal;
public class GovernorClockSafetyTests
{
 private const double Safe = 9007199254740991;
 /// <summary>
 /// Expected values follow round-half-up, so 1.5 gives 2 and 2.5 gives 3 rather than rounding to
 /// even. Above 2^52 doubles are spaced one apart, so a rounding done as floor(x + 0.5) would turn
 /// 4503599627370497 into 4503599627370498: the sum is a tie that IEEE arithmetic sends to the even
 /// neighbour.
 /// </summary>
 static IEnumerable<TestCaseData> CooldownRoundingCases(){
  foreach(var hz in new[]{30,120}) foreach(var (ticks,expected) in new[]{
   (1.4999999999999998,1.0),(1.5,2.0),(1.5000000000000002,2.0),(2.4999999999999996,2.0),(2.5,3.0),(2.5000000000000004,3.0),
   (30.0,30.0),(4503599627370495.0,4503599627370495.0),(4503599627370496.0,4503599627370496.0),(4503599627370497.0,4503599627370497.0),(4503599627370498.0,4503599627370498.0),(4503599627370499.0,4503599627370499.0),(9007199254740988.0,9007199254740988.0),(9007199254740990.0,9007199254740990.0)})
    yield return new TestCaseData(ticks,expected,hz);
 }
 [Category("LeftOut")]
 [TestCaseSource(nameof(CooldownRoundingCases))]
 public void ActualCooldownMatchesPositiveJavaScriptRounding(double ticks,double expected,int hz)
 {
  // Dividing by hz and asserting the product comes back exactly ensures the kernel sees precisely
  // the tick count under test.
  var i=GovernorFixtureV03.Input("T29"); i.profile.failurePolicy.checkIntervalSeconds.value=ticks/hz;
  Assert.That(i.profile.failurePolicy.checkIntervalSeconds.value*hz,Is.EqualTo(ticks));
  Assert.That(GovernorSchemaV03.ValidateTickInput(i).ok,Is.True);
  var original=JsonSerializer.Serialize(i);
  var result=hz==30?GovernorKernelV03.Step(i):GovernorKernelV03.StepWithClock(i,hz);
  var module=result.state.moduleStateById.Single();
  Assert.Multiple(()=>{
   Assert.That(module.cooldownUntilTick,Is.EqualTo(expected));
   Assert.That(module.durabilityStopped,Is.True);
   Assert.That(result.state.failureChecks.actualCheckCount,Is.EqualTo(i.state.failureChecks.actualCheckCount+1));
   // The RNG must advance by exactly one xorshift32 step from the prior state.
   Assert.That(result.state.rng.state,Is.EqualTo(GovernorProtectionV03.NextXorshift32((uint)i.state.rng.state)));
   // Comparing serialized JSON shows the step built its result without mutating the input.
   Assert.That(JsonSerializer.Serialize(i),Is.EqualTo(original));});
 }
 [Category("LeftOut")]
 [TestCase(30)][TestCase(120)]
 public void LargeRoundedCooldownCanReachLastSafeIntegerWithoutChangingInput(int hz)
 {
  // With tickIndex 1, the cooldown 1 + (Safe − 1) lands exactly on Safe.
  var i=GovernorFixtureV03.Input("T29"); i.state.tickIndex=1; i.profile.failurePolicy.checkIntervalSeconds.value=(Safe-1)/hz;
  var original=JsonSerializer.Serialize(i);
  var result=hz==30?GovernorKernelV03.Step(i):GovernorKernelV03.StepWithClock(i,hz);
  Assert.That(result.state.moduleStateById.Single().cooldownUntilTick,Is.EqualTo(Safe));
  Assert.That(JsonSerializer.Serialize(i),Is.EqualTo(original));
 }
 [Category("LeftOut")]
 [TestCase(30)][TestCase(120)]
 public void IntervalWhoseActualProductExceedsSafeIntegerRefusesUnchanged(int hz)
 {
  var i=GovernorFixtureV03.Input("T29"); i.profile.failurePolicy.checkIntervalSeconds.value=Safe/hz;
  // In doubles, Safe / hz multiplied back by hz yields Safe + 1, one past the limit.
  Assert.That(i.profile.failurePolicy.checkIntervalSeconds.value*hz,Is.EqualTo(Safe+1));var original=JsonSerializer.Serialize(i);
  var error=Assert.Throws<GovernorTickRefusalException>(()=>GovernorKernelV03.StepWithClock(i,hz));
  Assert.That(error!.errors.Any(e=>e.path=="profile.failurePolicy.checkIntervalSeconds"&&e.code=="INADMISSIBLE_TICK"),Is.True);
  Assert.That(JsonSerializer.Serialize(i),Is.EqualTo(original));
 }
 [Category("LeftOut")]
 [TestCase(1e308,30)][TestCase(1e308,120)]
 [TestCase(1e16,30)][TestCase(1e16,120)]
 public void FiniteFailureIntervalThatOverflowsDerivedCooldownRefusesBeforeCommit(double interval,int hz)
 {
  // 1e308 times hz overflows to infinity, and 1e16 already exceeds Safe. The RNG state and
  // durabilityStopped are captured to show the refusal happens before anything commits.
  var i=GovernorFixtureV03.Input("T29");i.profile.failurePolicy.checkIntervalSeconds.value=interval;var rng=i.state.rng.state;
  var error=Assert.Throws<GovernorTickRefusalException>(()=>GovernorKernelV03.StepWithClock(i,hz));
  Assert.That(error!.errors.Any(e=>e.path=="profile.failurePolicy.checkIntervalSeconds"&&e.code=="INADMISSIBLE_TICK"),Is.True);
  Assert.That(i.state.rng.state,Is.EqualTo(rng));
  Assert.That(i.state.moduleStateById[0].durabilityStopped,Is.False);
 }
 [Category("LeftOut")]
 [Test]
 public void LastSafeTickCommitsButFollowingTickRefuses()
 {
  // Stepping from Safe − 1 reaches Safe, and the tick after that would be Safe + 1.
  var i=GovernorFixtureV03.Input("T05");i.state.tickIndex=Safe-1;
  var result=GovernorKernelV03.Step(i);
  Assert.That(result.state.tickIndex,Is.EqualTo(Safe));
  i.state=result.state;var error=Assert.Throws<GovernorTickRefusalException>(()=>GovernorKernelV03.Step(i));
  Assert.That(error!.errors.Any(e=>e.path=="state.tickIndex"&&e.code=="INADMISSIBLE_TICK"),Is.True);
  Assert.That(i.state.tickIndex,Is.EqualTo(Safe));
 }
 [Category("LeftOut")]
 [Test]
 public void CooldownAtSafeIntegerBoundaryCommitsAndOneTickBeyondRefuses()
 {
  // Here the T29 cooldown adds 30 ticks: 9007199254740961 + 30 = Safe. Starting one tick later
  // gives Safe + 1, which must be refused.
  var i=GovernorFixtureV03.Input("T29"); i.state.tickIndex=9007199254740961;
  Assert.That(GovernorKernelV03.Step(i).state.moduleStateById.Single().cooldownUntilTick,Is.EqualTo(Safe));
  i.state.tickIndex=9007199254740962;
  var error=Assert.Throws<GovernorTickRefusalException>(()=>GovernorKernelV03.Step(i));
  Assert.That(error!.errors.Any(e=>e.path=="profile.failurePolicy.checkIntervalSeconds"),Is.True);
 }
 [Category("LeftOut")]
 [Test]
 public void FailureCheckCounterCannotCommitUnsafeSuccessor()
 {
  // With nextCheckIndex already at Safe, the step must be refused under state.failureChecks, and
  // the count must stay at Safe − 1.
  var i=GovernorFixtureV03.Input("T29");i.state.failureChecks.actualCheckCount=Safe-1;i.state.failureChecks.nextCheckIndex=Safe;
  var error=Assert.Throws<GovernorTickRefusalException>(()=>GovernorKernelV03.Step(i));
  Assert.That(error!.errors.Any(e=>e.path=="state.failureChecks"&&e.code=="INADMISSIBLE_TICK"),Is.True);
  Assert.That(i.state.failureChecks.actualCheckCount,Is.EqualTo(Safe-1));
 }
}
