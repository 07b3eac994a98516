/*
 * Tests feed synthetic frame and event samples to SmoothnessAnalyzer and check the report it
 * returns. Most tests build an ideal constant-velocity replay in which the visual, Hermite,
 * predicted and input-only tracks are identical, so residuals should be near zero and each frame
 * should move by speed divided by sample rate. Other tests check how events are counted, that
 * repeated runs give the same JSON, that a lateral sine falls in the right frequency band,
 * reference-relative percentiles and empty input. One test writes CSV shards with the two writer
 * helpers into a temporary directory and loads them through AnalyzeDirectory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NUnit.Framework;
using ALRALOR.Shared.Smoothness;

namespace ALRALOR.Shared.Tests.Smoothness
{
    using Math = System.Math;
    [TestFixture]
    public class SmoothnessAnalyzerTests
    {
        /// <summary>
        /// Frames are evenly spaced by 1000/sampleRateHz ms, and x is elapsed seconds times speedX.
        /// At 120 Hz and speed 1, frame 120 sits at t = 1000 ms with x = 1 m. Every reference track
        /// copies the visual position and velocity, so any difference the analyzer finds comes only
        /// from rounding.
        /// </summary>
        private static List<FrameSample> GenerateIdealReplay(int frameCount, double sampleRateHz, float speedX = 1f)
        {
            var rows = new List<FrameSample>(frameCount);
            var dtMs = 1000.0 / sampleRateHz;
            for (var i = 0; i < frameCount; i++)
            {
                var t = i * dtMs;
                // The cast to float happens before the multiply by speedX, so positions carry
                // float precision. At frame 7199 (about 60 m), one float step is only a few
                // micrometres, far below the 1 mm bound tested later.
                var x = (float)(i * dtMs / 1000.0) * speedX;
                rows.Add(new FrameSample
                {
                    TimeMs = t,
                    VisualPosX = x,
                    VisualPosY = 0f,
                    VisualRotRad = 0f,
                    VisualVelX = speedX,
                    VisualVelY = 0f,
                    ExpectedHermitePosX = x,
                    ExpectedHermitePosY = 0f,
                    ExpectedHermiteVelX = speedX,
                    ExpectedHermiteVelY = 0f,
                    PredictedPosX = x,
                    PredictedPosY = 0f,
                    PredictedVelX = speedX,
                    PredictedVelY = 0f,
                    InputOnlyPosX = x,
                    InputOnlyPosY = 0f,
                    InputOnlyVelX = speedX,
                    InputOnlyVelY = 0f,
                    RenderSegmentMode = "ApplyInput",
                    InputQueueLen = 0,
                });
            }
            return rows;
        }

        /// <summary>
        /// Each call returns a new options object, so a test that changes it cannot affect other
        /// tests.
        /// </summary>
        private static SmoothnessAnalyzerOptions DefaultOptions()
        {
            return new SmoothnessAnalyzerOptions
            {
                Scenario = "test",
                Mode = "engine-synthetic",
                DetrendWindowSec = 2.0,
                MaxFrameVisualJumpThresholdM = 2.0,
            };
        }

        [Test]
        public void MaxImplementationResidual_OnIdealReplay_IsBelowOneMillimeter()
        {
            // 7200 frames at 120 Hz is 60 seconds of motion at 1 m/s.
            var frames = GenerateIdealReplay(frameCount: 7200, sampleRateHz: 120.0, speedX: 1f);
            var events = new List<EventSample>();
            var report = SmoothnessAnalyzer.Analyze(frames, events, DefaultOptions());
            // The implementation residual can only come from float rounding here, because every
            // expected track equals the visual one.
            Assert.That(report.Implementation.MaxImplementationResidualM, Is.LessThan(1e-3));
        }

        [Test]
        public void MaxFrameVisualJump_OnIdealReplay_MatchesStepSize()
        {
            const double sampleRateHz = 120.0;
            const float speedX = 10f;
            const int frameCount = 240;
            var frames = GenerateIdealReplay(frameCount, sampleRateHz, speedX);
            var events = new List<EventSample>();
            var report = SmoothnessAnalyzer.Analyze(frames, events, DefaultOptions());
            // For speed 10 at 120 Hz, the expected jump is 10/120 ≈ 0.0833 m per frame. The float
            // speed is promoted to double in the division, and the 1e-4 tolerance absorbs float
            // rounding of positions that reach about 20 m.
            var expectedJump = (speedX / sampleRateHz);
            Assert.That(report.Implementation.MaxFrameVisualJumpM, Is.EqualTo(expectedJump).Within(1e-4));
        }

        [Test]
        public void Analyze_TwoRunsOnIdenticalInput_ProduceIdenticalJson()
        {
            var frames = GenerateIdealReplay(frameCount: 1200, sampleRateHz: 120.0, speedX: 5f);
            var events = new List<EventSample>
            {
                new EventSample { TimeMs = 1000.0, EventKind = "reconcile_ordinary", PreReconcileErrorM = 0.5 },
                new EventSample { TimeMs = 2000.0, EventKind = "reconcile_teleport", PreReconcileErrorM = 50.0, TeleportSnap = 1 },
                new EventSample { TimeMs = 3000.0, EventKind = "anti_reversal_clamp", AntiReversalClamped = 1 },
            };
            var options = DefaultOptions();
            // The same lists and the same options instance are passed twice. Equal JSON strings
            // show that the report depends only on its input and not on state left by an earlier
            // call.
            var r1 = SmoothnessAnalyzer.Analyze(frames, events, options);
            var r2 = SmoothnessAnalyzer.Analyze(frames, events, options);
            var j1 = r1.ToJson();
            var j2 = r2.ToJson();
            Assert.That(j2, Is.EqualTo(j1));
        }

        [Test]
        public void Reconcile_Counters_DistinguishEventKinds()
        {
            var frames = GenerateIdealReplay(frameCount: 100, sampleRateHz: 120.0, speedX: 1f);
            var events = new List<EventSample>
            {
                new EventSample { TimeMs = 100, EventKind = "reconcile_ordinary", PreReconcileErrorM = 0.2 },
                new EventSample { TimeMs = 200, EventKind = "reconcile_ordinary", PreReconcileErrorM = 0.3 },
                new EventSample { TimeMs = 300, EventKind = "reconcile_teleport", PreReconcileErrorM = 100.0, TeleportSnap = 1 },
                new EventSample { TimeMs = 400, EventKind = "anti_reversal_clamp", AntiReversalClamped = 1 },
                new EventSample { TimeMs = 500, EventKind = "anti_reversal_clamp", AntiReversalClamped = 1 },
                new EventSample { TimeMs = 600, EventKind = "apply_input_rebase" },
            };
            var report = SmoothnessAnalyzer.Analyze(frames, events, DefaultOptions());
            // Two ordinary reconciles plus one teleport give 3, so teleports also count as
            // reconciles. Clamp and rebase events are not counted.
            Assert.That(report.Reconcile.ReconcileCount, Is.EqualTo(3));
            Assert.That(report.Reconcile.TeleportCount, Is.EqualTo(1));
            Assert.That(report.Reconcile.AntiReversalClampCount, Is.EqualTo(2));
            // The maximum comes from the teleport event, so teleport errors feed this maximum as
            // well.
            Assert.That(report.Reconcile.MaxPreReconcileErrorM, Is.EqualTo(100.0).Within(1e-9));
        }

        [Test]
        public void Intrinsic_Lateral_1_5HzSine_GivesSpikeInLowBand()
        {
            // 960 frames at 120 Hz is 8 seconds, which is exactly 12 whole cycles of a 1.5 Hz
            // sine.
            var frameCount = 960;
            var frames = new List<FrameSample>(frameCount);
            var sampleRateHz = 120.0;
            var dtMs = 1000.0 / sampleRateHz;
            for (var i = 0; i < frameCount; i++)
            {
                var t = i * dtMs;
                const double amplitude = 0.1; // 10cm
                const double frequency = 1.5;
                // Motion is only along Y with zero rotation, so the body-frame lateral axis
                // coincides with world Y.
                var yOffset = (float)(amplitude * Math.Sin(2.0 * Math.PI * frequency * (t / 1000.0)));
                frames.Add(new FrameSample
                {
                    TimeMs = t,
                    VisualPosX = 0f,
                    VisualPosY = yOffset,
                    VisualRotRad = 0f,
                    VisualVelX = 0f,
                    VisualVelY = (float)(amplitude * 2.0 * Math.PI * frequency * Math.Cos(2.0 * Math.PI * frequency * (t / 1000.0))),
                    ExpectedHermitePosX = 0f,
                    ExpectedHermitePosY = yOffset,
                    ExpectedHermiteVelX = 0f,
                    ExpectedHermiteVelY = 0f,
                    PredictedPosX = 0f,
                    PredictedPosY = yOffset,
                    InputOnlyPosX = 0f,
                    InputOnlyPosY = 0f,
                    RenderSegmentMode = "ApplyInput",
                });
            }
            var options = DefaultOptions();
            var report = SmoothnessAnalyzer.Analyze(frames, new List<EventSample>(), options);
            var intr = report.Perceptual.Intrinsic;
            // The band named 05_2Hz must exceed the 9_16Hz band (and, in the next line, the
            // 28_32Hz band) by a factor of 100. This shows that a clean 1.5 Hz signal is not
            // spread into the higher bands.
            Assert.That(intr.BodyFrameLateralOscillation05_2Hz, Is.GreaterThan(intr.BodyFrameLateralOscillation9_16Hz * 100.0));
            Assert.That(intr.BodyFrameLateralOscillation05_2Hz, Is.GreaterThan(intr.BodyFrameLateralOscillation28_32Hz * 100.0));
        }

        [Test]
        public void ReferenceRelative_VisualVsInputOnly_ComputesPercentile()
        {
            var frames = GenerateIdealReplay(frameCount: 100, sampleRateHz: 120.0, speedX: 1f);
            for (int i = 0; i < frames.Count; i++)
            {
                // Only the visual track is shifted. The input-only track keeps the original x, so
                // every frame differs by exactly 0.5 m, and the 95th percentile of that difference
                // is also 0.5.
                frames[i].VisualPosX += 0.5f; // ExpectedHermitePosX is x without offset.
            }
            var report = SmoothnessAnalyzer.Analyze(frames, new List<EventSample>(), DefaultOptions());
            Assert.That(report.Perceptual.ReferenceRelative.VisualVsInputOnlyP95M, Is.EqualTo(0.5).Within(1e-4));
            Assert.That(report.Perceptual.ReferenceRelative.VisualVsBaselineTrajectoryP95M, Is.Null);
            Assert.That(report.Perceptual.ReferenceRelative.VisualVsTsReferenceP95M, Is.Null);
        }

        [Test]
        public void Analyze_EmptyInput_ReturnsZeroMetrics()
        {
            // With no frames and no events, the analyzer must return zeroed metrics rather than
            // throw.
            var report = SmoothnessAnalyzer.Analyze(new List<FrameSample>(), new List<EventSample>(), DefaultOptions());
            Assert.That(report.FrameCount, Is.EqualTo(0));
            Assert.That(report.DurationSec, Is.EqualTo(0.0));
            Assert.That(report.Implementation.MaxImplementationResidualM, Is.EqualTo(0.0));
        }

        [Test]
        public void AnalyzeDirectory_LoadsFramesAndEventsFromShards()
        {
            // The GUID in "N" format (32 hex digits, no hyphens) gives each run its own folder, so
            // parallel or repeated runs cannot collide.
            var tempDir = Path.Combine(Path.GetTempPath(), "u2-analyzer-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            try
            {
                WriteFramesCsv(Path.Combine(tempDir, "frames-0.csv"), GenerateIdealReplay(5, 120.0, 1f));
                var shard1Frames = GenerateIdealReplay(3, 120.0, 1f);
                // The second shard is shifted by 1000 ms, so its times (1000, about 1008.3, about
                // 1016.7 ms) follow shard 0's times of 0 to about 33.3 ms. A total of 5 + 3 = 8
                // frames shows that both frames-*.csv files were read.
                foreach (var f in shard1Frames) f.TimeMs += 1000.0;
                WriteFramesCsv(Path.Combine(tempDir, "frames-1.csv"), shard1Frames);
                WriteEventsCsv(Path.Combine(tempDir, "events-0.csv"), new List<EventSample>
                {
                    new EventSample { TimeMs = 500, EventKind = "reconcile_ordinary", PreReconcileErrorM = 0.3 },
                });
                var report = SmoothnessAnalyzer.AnalyzeDirectory(tempDir, DefaultOptions());
                Assert.That(report.FrameCount, Is.EqualTo(8));
                Assert.That(report.Reconcile.ReconcileCount, Is.EqualTo(1));
            }
            finally
            {
                // Deleting recursively inside finally removes the folder and its CSV files even
                // when an assertion fails.
                Directory.Delete(tempDir, true);
            }
        }

        /// <summary>
        /// The header lists 20 columns, and the format string must follow the same order: 18
        /// numeric fields, then render_segment_mode and input_queue_len.
        /// </summary>
        private static void WriteFramesCsv(string path, List<FrameSample> frames)
        {
            using (var writer = new System.IO.StreamWriter(path))
            {
                writer.WriteLine("time_ms,visual_pos_x,visual_pos_y,visual_rot_rad,visual_vel_x,visual_vel_y,expected_hermite_pos_x,expected_hermite_pos_y,expected_hermite_vel_x,expected_hermite_vel_y,predicted_pos_x,predicted_pos_y,predicted_vel_x,predicted_vel_y,input_only_pos_x,input_only_pos_y,input_only_vel_x,input_only_vel_y,render_segment_mode,input_queue_len");
                foreach (var f in frames)
                {
                    // Invariant culture keeps '.' as the decimal separator, so no locale can put
                    // commas inside numbers and shift the columns. The "R" round-trip format lets
                    // the parsed values match the in-memory samples exactly.
                    writer.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0:R},{1:R},{2:R},{3:R},{4:R},{5:R},{6:R},{7:R},{8:R},{9:R},{10:R},{11:R},{12:R},{13:R},{14:R},{15:R},{16:R},{17:R},{18},{19}",
                        f.TimeMs,
                        f.VisualPosX, f.VisualPosY, f.VisualRotRad, f.VisualVelX, f.VisualVelY,
                        f.ExpectedHermitePosX, f.ExpectedHermitePosY, f.ExpectedHermiteVelX, f.ExpectedHermiteVelY,
                        f.PredictedPosX, f.PredictedPosY, f.PredictedVelX, f.PredictedVelY,
                        f.InputOnlyPosX, f.InputOnlyPosY, f.InputOnlyVelX, f.InputOnlyVelY,
                        f.RenderSegmentMode, f.InputQueueLen));
                }
            }
        }

        /// <summary>
        /// Event columns follow the same rules as the frame writer. Each event becomes one
        /// six-field row in header order, with fields a test leaves unset written as whatever value
        /// the object holds.
        /// </summary>
        private static void WriteEventsCsv(string path, List<EventSample> events)
        {
            using (var writer = new System.IO.StreamWriter(path))
            {
                writer.WriteLine("time_ms,event_kind,pre_reconcile_error_m,anti_reversal_clamped,teleport_snap,correction_debt_m_after_event");
                foreach (var e in events)
                {
                    writer.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0:R},{1},{2:R},{3},{4},{5:R}",
                        e.TimeMs, e.EventKind, e.PreReconcileErrorM, e.AntiReversalClamped, e.TeleportSnap, e.CorrectionDebtMAfterEvent));
                }
            }
        }
    }
}
