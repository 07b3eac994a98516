/*
 * Pins the measure policy and the budget diagnostic window. The policy tests check, case by case,
 * which platform and diagnostic flag combinations allow native preview, trial diagnostics and the
 * owned GPU timer, and that Resolve settles on one set of defaults. The window tests record frames
 * and per-frame prices, then check the exact text of the line that FormatAndReset returns.
 */
using NUnit.Framework;
using ALRALOR.Game.SkyV7;

namespace ALRALOR.Tests.EditMode
{
    public sealed class SkyV7MeasureDiagnosticsTests
    {
        /// <summary>
        /// All twelve combinations of the three diagnostic inputs expect true, so on a Windows
        /// player build with no editor and no WebGL, these inputs never block the preview.
        /// </summary>
        [TestCase(false, false, null, true)]
        [TestCase(false, false, "0", true)]
        [TestCase(false, false, "1", true)]
        [TestCase(false, true, null, true)]
        [TestCase(false, true, "0", true)]
        [TestCase(false, true, "1", true)]
        [TestCase(true, false, null, true)]
        [TestCase(true, false, "0", true)]
        [TestCase(true, false, "1", true)]
        [TestCase(true, true, null, true)]
        [TestCase(true, true, "0", true)]
        [TestCase(true, true, "1", true)]
        public void NativePreviewAllowed_CoversMeasureDevelopmentAndVariable(
            bool measure, bool development, string variable, bool expected)
        {
            Assert.That(SkyV7MeasurePolicy.NativePreviewAllowed(
                windows: true, editor: false, webgl: false, measure, development, variable), Is.EqualTo(expected));
        }

        /// <summary>
        /// Each row clears one of the platform conditions: no Windows, or Windows together with the
        /// editor, or Windows together with WebGL. Every row expects false, even with measure set.
        /// </summary>
        [TestCase(false, false, false)]
        [TestCase(true, true, false)]
        [TestCase(true, false, true)]
        public void NativePreviewAllowed_RejectsNonWindowsEditorAndWebGl(
            bool windows, bool editor, bool webgl)
        {
            Assert.That(SkyV7MeasurePolicy.NativePreviewAllowed(
                windows, editor, webgl, measure: true, development: false, variable: null),
                Is.False);
        }

        [Test]
        public void MeasureDefaults_MatchLauncherValuesWithoutEnvironment()
        {
            var measure = SkyV7MeasurePolicy.Resolve(true, false, null, null, null, null);
            // These are the explicit launcher values. Resolve must return an equal result when
            // every string is null, so any default change has to be made on both sides.
            var launcher = SkyV7MeasurePolicy.Resolve(
                false, true, "1", "1", "auto", "1");

            Assert.That(measure.RuntimeRequested, Is.True);
            Assert.That(measure.PreviewAllowed, Is.True);
            Assert.That(measure.ResidentCells, Is.EqualTo(4));
            Assert.That(measure.Volume, Is.EqualTo("auto"));
            Assert.That(measure.FieldEnabled, Is.True);
            // A whole-value comparison, so any new field in the resolved options must also match
            // between the two calls.
            Assert.That(measure, Is.EqualTo(launcher));
        }

        [Test]
        public void ReleaseWithoutMeasureOrEnvironment_EnablesRuntimeAndPresentation()
        {
            var options = SkyV7MeasurePolicy.Resolve(false, false, null, null, null, null);

            Assert.That(options.RuntimeRequested, Is.True);
            Assert.That(options.PreviewAllowed, Is.True);
            Assert.That(options.ResidentCells, Is.EqualTo(4));
            Assert.That(options.Volume, Is.EqualTo("auto"));
            Assert.That(options.FieldEnabled, Is.True);
        }

        [Test]
        public void ReleaseIgnoresDiagnosticEnvironment()
        {
            var normal = SkyV7MeasurePolicy.Resolve(false, false, null, null, null, null);
            // With the second argument false, the strings "0", "0", "off" and "0" must not change
            // any resolved field compared with the all-null call.
            var injected = SkyV7MeasurePolicy.Resolve(
                true, false, "0", "0", "off", "0");

            Assert.That(injected, Is.EqualTo(normal));
            Assert.That(normal.FieldEnabled, Is.True);
        }

        /// <summary>
        /// Development false always gives false. With development on, either measure or a variable
        /// of "1" is enough to allow the diagnostics.
        /// </summary>
        [TestCase(false, false, null, false)]
        [TestCase(false, true, "1", false)]
        [TestCase(true, false, null, false)]
        [TestCase(true, false, "1", true)]
        [TestCase(true, true, null, true)]
        public void TrialDiagnosticsRemainDevelopmentOnly(
            bool development, bool measure, string variable, bool expected)
        {
            Assert.That(SkyV7MeasurePolicy.TrialDiagnosticsAllowed(development,measure,variable), Is.EqualTo(expected));
        }

        /// <summary>
        /// Development true allows the timer on any backend. Without development, it needs both
        /// measure and metal.
        /// </summary>
        [TestCase(true, false, false, false)]
        [TestCase(true, false, true, true)]
        [TestCase(true, true, false, true)]
        [TestCase(true, true, true, true)]
        [TestCase(false, false, false, false)]
        [TestCase(false, false, true, false)]
        [TestCase(false, true, false, true)]
        [TestCase(false, true, true, true)]
        public void OwnedGpuTimerAllowed_AllowsMeasureReleaseOnlyOnMetal(
            bool measure, bool development, bool metal, bool expected)
        {
            Assert.That(SkyV7MeasurePolicy.OwnedGpuTimerAllowed(measure, development, metal),
                Is.EqualTo(expected));
        }

        [Test]
        public void DiagnosticLine_AggregatesPerFrameQuotaP95AndUnknownMemory()
        {
            var window = new SkyBudgetDiagnosticWindow();
            // Sixty frames are counted, but only frames 1 to 20 get prices equal to their frame
            // number.
            for (var frame = 0; frame < 60; frame++) window.RecordFrame();
            // Quota 4 for frames 1 to 10 puts 5 through 10 over quota, which is 6 frames. Quota 12
            // for frames 11 to 20 puts 13 through 20 over, which is 8 more, for the expected 14.
            for (var frame = 1; frame <= 20; frame++)
                window.RecordPrice(frame, frame, frame <= 10 ? 4.0 : 12.0);

            var line = window.FormatAndReset(
                developmentEnabled: false,
                timerFlightSummary: "unavailable",
                systemUsedMemoryBytes: null,
                gfxUsedMemoryBytes: 1_048_576,
                totalReservedMemoryBytes: null);

            // Sum of 1 to 20 is 210 and the max is 20. Null memory values print UNKNOWN, and the
            // byte count prints with no separators. The first argument false gives
            // phase=outside-flight.
            Assert.That(line, Is.EqualTo(
                "[SkyBudgetDiag] phase=outside-flight quotaMs=12 frames=60 " +
                "skyMsSum=210.000 skyMsMax=20.000 skyMsP95=19.000 overQuotaFrames=14 " +
                "timer=unavailable systemUsedMemoryBytes=UNKNOWN gfxUsedMemoryBytes=1048576 " +
                "totalReservedMemoryBytes=UNKNOWN"));
        }

        [Test]
        public void DiagnosticLine_SumsMultiplePacketPricesInOneFrame()
        {
            var window = new SkyBudgetDiagnosticWindow();

            window.RecordFrame();
            // Two prices for the same frame add up to 4.5, which is over the quota of 4. So max
            // and P95 are per-frame totals, not single packet prices.
            window.RecordPrice(7, 2.5, 4.0);
            window.RecordPrice(7, 2.0, 4.0);

            // Here the first argument true gives phase=flight, and frames=1 counts the RecordFrame
            // calls, not the prices.
            var line = window.FormatAndReset(true, "available", 1, 2, 3);
            Assert.That(line, Does.Contain("skyMsSum=4.500 skyMsMax=4.500 skyMsP95=4.500 overQuotaFrames=1"));
            Assert.That(line, Does.Contain("phase=flight quotaMs=4 frames=1"));
        }

        [Test]
        public void DiagnosticLine_ReportsInvalidNegativeMemoryAsUnknown()
        {
            var window = new SkyBudgetDiagnosticWindow();

            // No frames were recorded, and each negative memory value is still reported as UNKNOWN
            // instead of a number.
            var line = window.FormatAndReset(
                false, "unavailable", -1, -2, -3);
            Assert.That(line, Does.Contain(
                "systemUsedMemoryBytes=UNKNOWN gfxUsedMemoryBytes=UNKNOWN totalReservedMemoryBytes=UNKNOWN"));
        }
    }
}
