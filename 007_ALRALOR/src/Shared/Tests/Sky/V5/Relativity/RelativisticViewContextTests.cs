/*
 * Tests for RelativisticViewContext.Create, which turns a sector key, a speed of light c′ and a
 * velocity vector into a context. The context holds speed, beta (speed divided by c′), gamma (1
 * divided by the square root of 1 minus beta squared) and a unit velocity axis, along with the
 * version, profile, time and diagnostic values passed in. Invalid inputs must raise
 * RelativisticViewContextException. Reflection checks confirm the type can't be built or changed
 * from outside, and that no type in its namespace holds static fields that can be reassigned.
 * CreateWith fills in valid defaults, so each test changes only the arguments it is about.
 */
using System;
using System.Linq;
using System.Reflection;
using NUnit.Framework;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Relativity;

namespace ALRALOR.Shared.Tests.Sky.V5.Relativity
{
    [TestFixture]
    public sealed class RelativisticViewContextTests
    {
        /// <summary>
        /// Shared frame time whose version string is the one Create accepts; tests compare
        /// AnimationTime against this same instance.
        /// </summary>
        private static readonly SkyAnimationTime FrameTime = new SkyAnimationTime(
            new AnimationVersion("sky-animation-v1"),
            12.500d);

        [Test]
        public void Create_DerivesPhysicalStateAndCopiesDiagnosticIdentity()
        {
            // Worked case with c′ = 1000 and velocity (0, 0, 800): speed is 800 and beta is 0.8.
            // Gamma is 1 divided by √(1 − 0.64), which is 1 / 0.6 = 5/3. The axis is v divided by
            // its length, giving (0, 0, 1).
            var context = RelativisticViewContext.Create(
                "sector:northern", 1000d, new Vector3(0f, 0f, 800f),
                "relativistic-transform-v1", "radiance-v1",
                SkyQualityProfile.WebGLLight, FrameTime, 42L, "MainCamera");

            Assert.Multiple(() =>
            {
                Assert.That(context.SectorKey, Is.EqualTo("sector:northern"));
                Assert.That(context.CPrime, Is.EqualTo(1000d));
                Assert.That(context.PhysicalSpeed, Is.EqualTo(800d).Within(1e-12));
                Assert.That(context.Beta, Is.EqualTo(0.8d).Within(1e-12));
                Assert.That(context.Gamma, Is.EqualTo(5d / 3d).Within(1e-12));
                Assert.That(context.VelocityAxis.X, Is.EqualTo(0d).Within(1e-12));
                Assert.That(context.VelocityAxis.Y, Is.EqualTo(0d).Within(1e-12));
                Assert.That(context.VelocityAxis.Z, Is.EqualTo(1d).Within(1e-12));
                Assert.That(context.FrameId, Is.EqualTo(42));
                Assert.That(context.CameraId, Is.EqualTo("MainCamera"));
                Assert.That(context.AnimationTime, Is.EqualTo(FrameTime));
            });
        }

        [Test]
        public void Create_UsesCanonicalForwardAxisAtRest()
        {
            // A zero vector can't be normalized, so Create must fall back to CanonicalRestAxis.
            // The checks below show that this axis is +Z.
            var context = Create(new Vector3(0f, 0f, 0f));

            Assert.Multiple(() =>
            {
                Assert.That(context.Beta, Is.Zero);
                Assert.That(context.Gamma, Is.EqualTo(1d));
                Assert.That(context.VelocityAxis, Is.EqualTo(
                    RelativisticViewContext.CanonicalRestAxis));
                Assert.That(context.VelocityAxis.X, Is.Zero);
                Assert.That(context.VelocityAxis.Y, Is.Zero);
                Assert.That(context.VelocityAxis.Z, Is.EqualTo(1d));
            });
        }

        [Test]
        public void Create_AtBetaPoint999UsesPhysicalGammaInsteadOfDynamicsGuard()
        {
            // Here beta = 999/1000. Then 1 − 0.998001 = 0.001999, whose square root is about
            // 0.04471, so gamma is about 22.366.
            var context = Create(new Vector3(999f, 0f, 0f));

            Assert.That(context.Beta, Is.EqualTo(0.999d).Within(1e-12));
            Assert.That(context.Gamma, Is.EqualTo(22.36627204212937d).Within(1e-11));
            // Gamma must be the exact formula value; this second assertion also rules out 1000.
            Assert.That(context.Gamma, Is.Not.EqualTo(1000d));
        }

        /// <summary>
        /// Each case breaks exactly one physical input: an empty key, a c′ that is zero, negative
        /// or NaN, a NaN velocity component, or a speed equal to c′. The last case gives beta = 1,
        /// so beta must stay strictly below 1.
        /// </summary>
        [TestCase("", 1000d, 0f, 0f, 0f, "sector key")]
        [TestCase("sector", 0d, 0f, 0f, 0f, "cPrime")]
        [TestCase("sector", -1d, 0f, 0f, 0f, "cPrime")]
        [TestCase("sector", double.NaN, 0f, 0f, 0f, "cPrime")]
        [TestCase("sector", 1000d, float.NaN, 0f, 0f, "velocity")]
        [TestCase("sector", 1000d, 1000f, 0f, 0f, "velocity")]
        public void Create_RejectsInvalidPhysicalInputs(
            string sectorKey,
            double cPrime,
            float velocityX,
            float velocityY,
            float velocityZ,
            string messageFragment)
        {
            var error = Assert.Throws<RelativisticViewContextException>(() =>
                RelativisticViewContext.Create(
                    sectorKey,
                    cPrime,
                    new Vector3(velocityX, velocityY, velocityZ),
                    "relativistic-transform-v1",
                    "radiance-v1",
                    SkyQualityProfile.WebGLLight,
                    FrameTime,
                    1L,
                    "camera"));

            // Assert.Throws has already failed the test if nothing was thrown, so the
            // null-forgiving operator only quiets the nullable warning. The message check ignores
            // case.
            Assert.That(error!.Message, Does.Contain(messageFragment).IgnoreCase);
        }

        [Test]
        public void Create_RejectsInvalidVersionProfileTimeAndDiagnosticInputs()
        {
            // Assert.Multiple reports every input that wrongly passes, not just the first.
            Assert.Multiple(() =>
            {
                Assert.Throws<RelativisticViewContextException>(() =>
                    CreateWith(transformVersion: "wrong"));
                Assert.Throws<RelativisticViewContextException>(() =>
                    CreateWith(radianceVersion: "wrong"));
                // 99 is cast into the enum, so Create must check the profile value itself rather
                // than rely on the type.
                Assert.Throws<RelativisticViewContextException>(() =>
                    CreateWith(profile: (SkyQualityProfile)99));
                Assert.Throws<RelativisticViewContextException>(() =>
                    CreateWith(animationTime: new SkyAnimationTime(
                        new AnimationVersion("wrong"), 1d)));
                Assert.Throws<RelativisticViewContextException>(() =>
                    CreateWith(animationTime: new SkyAnimationTime(
                        new AnimationVersion("sky-animation-v1"), double.NaN)));
                // A negative frame id and an empty camera id are rejected, just like the physical
                // inputs.
                Assert.Throws<RelativisticViewContextException>(() =>
                    CreateWith(frameId: -1L));
                Assert.Throws<RelativisticViewContextException>(() =>
                    CreateWith(cameraId: ""));
            });
        }

        [Test]
        public void Context_HasNoPublicConstructorSetterOrDeserializerAndRelativityHasNoStaticMutableState()
        {
            Type type = typeof(RelativisticViewContext);
            // Gathers every type in the context's assembly that shares its namespace, for the
            // static field check below.
            var relativityTypes = type.Assembly.GetTypes()
                .Where(candidate => candidate.Namespace ==
                    typeof(RelativisticViewContext).Namespace)
                .ToArray();

            Assert.Multiple(() =>
            {
                // Without public instance constructors, Create is the only way to get a context,
                // so its validation can't be skipped.
                Assert.That(type.GetConstructors(
                    BindingFlags.Public | BindingFlags.Instance), Is.Empty);
                // Any public set accessor on any property fails this check.
                Assert.That(type.GetProperties().Where(property =>
                    property.SetMethod?.IsPublic == true), Is.Empty);
                // Const and readonly static fields are allowed. Any other static field in the
                // namespace counts as shared mutable state.
                Assert.That(relativityTypes.SelectMany(candidate => candidate.GetFields(
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    .Where(field => !field.IsInitOnly && !field.IsLiteral), Is.Empty);
                // Compared by attribute type name, so a type marked with SerializableAttribute
                // fails.
                Assert.That(type.GetCustomAttributes().Select(attribute =>
                    attribute.GetType().Name),
                    Does.Not.Contain("SerializableAttribute"));
            });
        }

        [Test]
        public void TwoCameraContexts_DoNotShareDerivedState()
        {
            // The main context has beta 800/1000 = 0.8 on axis +X. The preview context uses c′ =
            // 2000 and speed 990, giving beta 0.495 on axis −Z. Each context must keep its own
            // values.
            var main = CreateWith(
                sectorKey: "sector:source",
                velocity: new Vector3(800f, 0f, 0f),
                cameraId: "MainCamera");
            var preview = CreateWith(
                sectorKey: "sector:destination",
                cPrime: 2000d,
                velocity: new Vector3(0f, 0f, -990f),
                cameraId: "GatePreviewCamera");

            Assert.Multiple(() =>
            {
                Assert.That(main.Beta, Is.EqualTo(0.8d).Within(1e-12));
                Assert.That(main.VelocityAxis.X, Is.EqualTo(1d).Within(1e-12));
                Assert.That(preview.Beta, Is.EqualTo(0.495d).Within(1e-12));
                Assert.That(preview.VelocityAxis.Z, Is.EqualTo(-1d).Within(1e-12));
                Assert.That(main.SectorKey, Is.EqualTo("sector:source"));
                Assert.That(preview.SectorKey, Is.EqualTo("sector:destination"));
            });
        }

        /// <summary>
        /// Shortcut for tests that change only the velocity.
        /// </summary>
        private static RelativisticViewContext Create(Vector3 velocity)
        {
            return CreateWith(velocity: velocity);
        }

        /// <summary>
        /// Velocity and animation time are nullable because a struct or object value can't be a
        /// default parameter. They fall back to Vector3.Zero and FrameTime.
        /// </summary>
        private static RelativisticViewContext CreateWith(
            string sectorKey = "sector",
            double cPrime = 1000d,
            Vector3? velocity = null,
            string transformVersion = "relativistic-transform-v1",
            string radianceVersion = "radiance-v1",
            SkyQualityProfile profile = SkyQualityProfile.WebGLLight,
            SkyAnimationTime? animationTime = null,
            long frameId = 1L,
            string cameraId = "camera")
        {
            return RelativisticViewContext.Create(
                sectorKey,
                cPrime,
                velocity ?? Vector3.Zero,
                transformVersion,
                radianceVersion,
                profile,
                animationTime ?? FrameTime,
                frameId,
                cameraId);
        }
    }
}
