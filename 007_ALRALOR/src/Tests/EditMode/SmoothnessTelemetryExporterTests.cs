/*
 * Runs a telemetry exporter, bound to a prediction engine, through three captured frames and one
 * reconcile, then closes it. The smoothness analyzer then reads the session directory the exporter
 * wrote. The report must count what was recorded: three frames and one reconcile. The ship object
 * and the temp root are removed whether or not the asserts pass.
 */
using ALRALOR.Physics;
using ALRALOR.Physics.Prediction;
using ALRALOR.Physics.Telemetry;
using ALRALOR.Shared.Smoothness;
using UnityEngine;

namespace ALRALOR.Tests.EditMode
{
    public sealed class SmoothnessTelemetryExporterTests
    {
        [Test]
        public void RecordedSession_IsReadByTheAnalyzer()
        {
            string root = Path.Combine(Path.GetTempPath(), "u2-telemetry-" + Guid.NewGuid().ToString("N"));
            var ship = new GameObject("PlayerShip");
            try
            {
                var engine = new PredictionEngine(ship.AddComponent<ShipConfigBinding>());
                var exporter = ship.AddComponent<SmoothnessTelemetryExporter>();
                exporter.ExportTelemetry = true;
                exporter.OverrideBaseRoot = root;
                exporter.Bind(engine);
                engine.Initialize(new PredictedState { Position = new Vector2(100f, -50f) });
                // Frame times start at 1000 and step by 16.6, so the three frames fall at 1000,
                // 1016.6 and 1033.2.
                for (int i = 0; i < 3; i++) exporter.CaptureFrame(1000d + i * 16.6);
                engine.Reconcile(new PredictedState { Position = new Vector2(101f, -50f) }, 0, 1000, 1050d);
                // The exporter is closed before AnalyzeDirectory reads the directory given by
                // SessionRoot.
                exporter.CloseForTests();

                var report = SmoothnessAnalyzer.AnalyzeDirectory(exporter.SessionRoot, new SmoothnessAnalyzerOptions());
                Assert.That(report.FrameCount, Is.EqualTo(3));
                Assert.That(report.Reconcile.ReconcileCount, Is.EqualTo(1));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(ship);
                // The root is only deleted if it exists, because the test can fail before the
                // exporter writes anything.
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }
    }
}
