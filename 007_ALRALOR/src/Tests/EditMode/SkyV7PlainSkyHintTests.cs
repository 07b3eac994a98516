/*
 * Tests for SkyV7PlainSkyHint.Resolve, which turns a launch-guard cause, a block-until time, an
 * entry abort reason and a timeout flag into one plain-sky cause and its display text. The case
 * table covers each branch. Further tests fix the priority: a guard cause outranks an abort reason
 * and a timeout, and an abort reason outranks a timeout. Weekly-block times that cannot be shown
 * as a date must fall back to the bare text without throwing. A probe class fakes owner-process
 * lookups for ISkyV7OwnerProbe.
 */
using NUnit.Framework;
using ALRALOR.Game.SkyV7;

namespace ALRALOR.Tests.EditMode
{
    /// <summary>
    /// Fake owner probe whose ids and start ticks are linked. The first TryCurrent gives id 1 with
    /// ticks 1001, and Check(1, 1001) returns Alive only if Alive contains 1.
    /// </summary>
    internal sealed class SkyV7TestOwnerProbe : ISkyV7OwnerProbe
    {
        public readonly System.Collections.Generic.HashSet<int> Alive = new();
        /// <summary>
        /// Throw makes every Check raise. With CurrentReadable false, TryCurrent returns false and
        /// ticks 0, but the id still advances.
        /// </summary>
        public bool Throw, CurrentReadable = true;
        /// <summary>
        /// When set, this overrides the computed state, but only after Checks is counted and Throw
        /// is tested.
        /// </summary>
        public SkyV7OwnerState? Fixed;
        /// <summary>
        /// Checks counts every Check call, including those that throw. LastId is the last id
        /// TryCurrent handed out.
        /// </summary>
        public int Checks, LastId;

        public bool TryCurrent(out int processId, out long startTicks)
        {
            // Incrementing first makes ids start at 1 and gives each call a new id.
            LastId++;
            processId = LastId;
            startTicks = CurrentReadable ? 1000 + LastId : 0;
            return CurrentReadable;
        }

        public SkyV7OwnerState Check(int processId, long startTicks)
        {
            Checks++;
            if (Throw) throw new System.InvalidOperationException("probe");
            if (Fixed.HasValue) return Fixed.Value;
            // The start ticks must also match, so a known id with different ticks reads as Dead.
            return Alive.Contains(processId) && startTicks == 1000 + processId
                ? SkyV7OwnerState.Alive : SkyV7OwnerState.Dead;
        }
    }

    public sealed class SkyV7PlainSkyHintTests
    {
        /// <summary>
        /// These constants are 86399 seconds apart, and both must give the same text, so the shown
        /// date depends on the day and not on the exact second.
        /// </summary>
        private const double Nov23 = 1795392000.0;
        private const double Nov23Late = 1795478399.0;

        /// <summary>
        /// A null abort and an empty abort with no timeout both resolve to None with empty text.
        /// </summary>
        [TestCase(SkyV7LaunchGuardCause.GraphicsLost, 0.0, null, false,
            SkyV7PlainSkyCause.GraphicsLost, "graphics lost")]
        [TestCase(SkyV7LaunchGuardCause.PreviousDeath, 0.0, null, false,
            SkyV7PlainSkyCause.GuardR36, "guard (R36)")]
        [TestCase(SkyV7LaunchGuardCause.WeeklyBlock, Nov23, null, false,
            SkyV7PlainSkyCause.WeeklyBlock, "blocked until 2026-11-23")]
        [TestCase(SkyV7LaunchGuardCause.WeeklyBlock, Nov23Late, null, false,
            SkyV7PlainSkyCause.WeeklyBlock, "blocked until 2026-11-23")]
        [TestCase(SkyV7LaunchGuardCause.Storage, 0.0, null, false,
            SkyV7PlainSkyCause.Storage, "storage")]
        [TestCase(SkyV7LaunchGuardCause.None, 0.0, "backend-unsupported", false,
            SkyV7PlainSkyCause.NotSupported, "not supported")]
        [TestCase(SkyV7LaunchGuardCause.None, 0.0, "native-backend-unsupported", false,
            SkyV7PlainSkyCause.NotSupported, "not supported")]
        [TestCase(SkyV7LaunchGuardCause.None, 0.0, "backend-or-build-failed", false,
            SkyV7PlainSkyCause.BuildFailed, "build failed")]
        [TestCase(SkyV7LaunchGuardCause.None, 0.0, "program-preparation-failed", false,
            SkyV7PlainSkyCause.BuildFailed, "build failed")]
        [TestCase(SkyV7LaunchGuardCause.None, 0.0, "runtime-unavailable", false,
            SkyV7PlainSkyCause.BuildFailed, "build failed")]
        [TestCase(SkyV7LaunchGuardCause.None, 0.0, "native-calibration-completion-failed", false,
            SkyV7PlainSkyCause.BuildFailed, "build failed")]
        [TestCase(SkyV7LaunchGuardCause.None, 0.0, null, true,
            SkyV7PlainSkyCause.EntryTimeout, "entry timeout")]
        [TestCase(SkyV7LaunchGuardCause.None, 0.0, null, false,
            SkyV7PlainSkyCause.None, "")]
        [TestCase(SkyV7LaunchGuardCause.None, 0.0, "", false,
            SkyV7PlainSkyCause.None, "")]
        public void EachBranchHasItsOwnHint(SkyV7LaunchGuardCause guard, double until,
            string abort, bool timedOut, SkyV7PlainSkyCause expectedCause, string expectedText)
        {
            var hint = SkyV7PlainSkyHint.Resolve(guard, until, abort, timedOut);
            Assert.That(hint.Cause, Is.EqualTo(expectedCause));
            Assert.That(hint.Text, Is.EqualTo(expectedText));
        }

        [TestCase(SkyV7LaunchGuardCause.GraphicsLost, SkyV7PlainSkyCause.GraphicsLost)]
        [TestCase(SkyV7LaunchGuardCause.PreviousDeath, SkyV7PlainSkyCause.GuardR36)]
        [TestCase(SkyV7LaunchGuardCause.Storage, SkyV7PlainSkyCause.Storage)]
        public void GuardBeatsEntryAbortAndTimeout(
            SkyV7LaunchGuardCause guard, SkyV7PlainSkyCause expected)
        {
            Assert.That(
                SkyV7PlainSkyHint.Resolve(guard, 0, "backend-unsupported", true).Cause,
                Is.EqualTo(expected));
        }

        [Test]
        public void EntryAbortBeatsTimeout()
        {
            Assert.That(SkyV7PlainSkyHint.Resolve(
                    SkyV7LaunchGuardCause.None, 0, "backend-unsupported", true).Cause,
                Is.EqualTo(SkyV7PlainSkyCause.NotSupported));
            Assert.That(SkyV7PlainSkyHint.Resolve(
                    SkyV7LaunchGuardCause.None, 0, "backend-or-build-failed", true).Cause,
                Is.EqualTo(SkyV7PlainSkyCause.BuildFailed));
        }

        /// <summary>
        /// Each of these inputs must keep the WeeklyBlock cause, drop the date from the text, and
        /// not throw.
        /// </summary>
        [TestCase(double.NaN)]
        [TestCase(double.PositiveInfinity)]
        [TestCase(-1.0)]
        [TestCase(253402300800.0)]
        public void WeeklyBlockWithoutValidDateDoesNotThrow(double until)
        {
            var hint = SkyV7PlainSkyHint.Resolve(
                SkyV7LaunchGuardCause.WeeklyBlock, until, null, false);
            Assert.That(hint.Cause, Is.EqualTo(SkyV7PlainSkyCause.WeeklyBlock));
            Assert.That(hint.Text, Is.EqualTo("blocked"));
        }
    }
}
