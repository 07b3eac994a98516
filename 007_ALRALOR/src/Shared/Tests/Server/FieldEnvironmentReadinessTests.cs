/*
 * Unit tests for how staged environment data is judged ready against an expected context token,
 * both for the active sector and for a preview of another sector. Each test builds fresh inputs
 * from FieldEnvironmentSyncTests.Initial(1), stages them through ContextEnvironmentWire, then
 * queries EnvironmentReadiness.IsReady, ForPreview or TryValidatePreview. The tests share no
 * state.
 */
using NUnit.Framework;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Server
{
    [TestFixture]
    public sealed class FieldEnvironmentReadinessTests
    {
        [Test]
        public void SameShipProfileInOtherSectorDoesNotReuseSource()
        {
            var initial = FieldEnvironmentSyncTests.Initial(1);
            var expected = EnvironmentContextToken.Active(7, initial.ControlContext);
            var prepared = ContextEnvironmentWire.Stage(initial, expected);
            // Baseline: a token and the data staged for that same token count as ready, and each
            // later assert changes one input.
            Assert.That(EnvironmentReadiness.IsReady(expected, prepared, previousConditions: true), Is.True);
            var nextControl = initial.ControlContext.Clone();
            // Bumping the version and moving to sector 2 while keeping the first token argument 7
            // must refuse the data staged for sector 1.
            nextControl.Version += 1;
            nextControl.SectorId = 2;
            Assert.That(EnvironmentReadiness.IsReady(EnvironmentContextToken.Active(7, nextControl), prepared, previousConditions: true), Is.False);
            // Changing only the first token argument from 7 to 8 is refused too.
            Assert.That(EnvironmentReadiness.IsReady(EnvironmentContextToken.Active(8, initial.ControlContext), prepared, previousConditions: true), Is.False);
            // With previousConditions false, even an exact match is not ready.
            Assert.That(EnvironmentReadiness.IsReady(expected, prepared, previousConditions: false), Is.False, "Прежние условия кадра не отменяются");
        }

        [Test]
        public void PreviewCarriesIndependentClockAndDatasetWithoutPrivateState()
        {
            var initial = FieldEnvironmentSyncTests.Initial(1);
            // This runtime supplies the payload bytes that the preview carries.
            var runtime = ContextEnvironmentWire.Materialize(initial, null);
            var binding = new SimulationClock(0).Binding;
            var preview = ContextEnvironmentWire.BuildPreview(2, 3, new SectorConfigProto { SectorId = 2 }, binding, runtime);
            var expected = EnvironmentContextToken.Preview(7, initial.ControlContext, 3, 2, 7, 1);
            var prepared = ContextEnvironmentWire.StagePreview(preview, expected);
            Assert.That(EnvironmentReadiness.IsReady(expected, prepared, previousConditions: true), Is.True);
            // The preview reuses the initial payload bytes, environment reference and clock
            // binding, which the next two asserts check.
            Assert.That(prepared.Runtime.CanonicalBytes, Is.EqualTo(initial.ContextConfig.EnvironmentPayload.ToByteArray()));
            Assert.That(preview.Config.EnvironmentRef, Is.EqualTo(initial.ContextConfig.SectorConfig.EnvironmentRef));
            Assert.That(preview.ClockBinding, Is.EqualTo(initial.ContextConfig.ClockBinding));
            // Pins the preview message at exactly five fields, so adding any field fails this
            // test.
            Assert.That(SectorPreviewProto.Descriptor.Fields.InFieldNumberOrder().Count, Is.EqualTo(5));
            // ForPreview gives null for a preview token whose values differ from the staged ones.
            Assert.That(prepared.ForPreview(EnvironmentContextToken.Preview(7, initial.ControlContext, 4, 3, 8, 2)), Is.Null);
            // Differs from the expected token only in the last argument, 1 versus 3, and must not
            // be ready.
            var otherSource = EnvironmentContextToken.Preview(7, initial.ControlContext, 3, 2, 7, 3);
            Assert.That(EnvironmentReadiness.IsReady(otherSource, prepared, previousConditions: true), Is.False);
        }

        [Test]
        public void PreviewFinalEnvelopeBoundIncludesSourceContext()
        {
            var initial = FieldEnvironmentSyncTests.Initial(1);
            var runtime = ContextEnvironmentWire.Materialize(initial, null);
            // The 64000-character name keeps the preview under 65536 bytes, while the
            // 2000-character session generation pushes the whole message over, so validation has
            // to measure the full envelope.
            var config = new SectorConfigProto { SectorId = 2, Name = new string('x', 64000) };
            var preview = ContextEnvironmentWire.BuildPreview(2, 3, config, new SimulationClock(0).Binding, runtime);
            var source = initial.ControlContext.Clone();
            source.SessionGeneration = new string('s', 2000);
            var message = new ServerMessageProto { ControlContext = source, SectorPreview = preview };
            Assert.That(preview.CalculateSize(), Is.LessThan(65536));
            Assert.That(message.CalculateSize(), Is.GreaterThan(65536));
            Assert.That(ContextEnvironmentWire.TryValidatePreview(message), Is.False);
        }

        [TestCase("dataset")]
        [TestCase("clock")]
        [TestCase("sector")]
        public void BrokenPreviewRefusesBeforeStaging(string fault)
        {
            var initial = FieldEnvironmentSyncTests.Initial(1);
            var runtime = ContextEnvironmentWire.Materialize(initial, null);
            var preview = ContextEnvironmentWire.BuildPreview(2, 3, new SectorConfigProto { SectorId = 2 }, new SimulationClock(0).Binding, runtime);
            if (fault == "dataset") preview.EnvironmentPayload = Google.Protobuf.ByteString.Empty;
            if (fault == "clock") preview.ClockBinding.StepDurationSeconds = double.NaN;
            // Sector 1 no longer matches the 2 passed to BuildPreview.
            if (fault == "sector") preview.Config.SectorId = 1;
            Assert.That(ContextEnvironmentWire.TryValidatePreview(new ServerMessageProto { SectorPreview = preview }), Is.False);
            // Staging rejects the same broken preview with an ArgumentException instead of staging
            // it.
            Assert.Catch<System.ArgumentException>(() => ContextEnvironmentWire.StagePreview(preview, EnvironmentContextToken.Preview(7, initial.ControlContext, 3, 2, 7, 1)));
        }
    }
}
