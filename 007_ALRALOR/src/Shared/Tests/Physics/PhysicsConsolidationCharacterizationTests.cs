/*
 * Pins down how the shared relativistic and angle code behaves today by running it beside local
 * copies of older logic and asserting either agreement or a documented gap. The momentum tests
 * take a velocity to momentum with RelativisticMath, convert it back both with the shared method
 * and with the Newton copy, then compare speed, direction and saturation at the working limit. The
 * angle tests check HermiteSpline's normalization and lerp against a subtract-only loop, a
 * modulo-first variant and two lerp contracts. The final test fixes the two SlowLightDefaults
 * speed factors as distinct exact values.
 */
using System;
using NUnit.Framework;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.Tests.Physics
{
    /// <summary>
    /// Характеризационные тесты парных копий физики и угловой математики.
    /// Зелёные тесты фиксируют СОВРЕМЕННОЕ поведение канона и копий: расхождения канон↔копия
    /// лежат здесь как ФАКТЫ, а не как баги, которые нужно «починить» заранее.
    ///
    /// Пары:
    /// - RelativisticMath.MomentumToVelocity (канон) ↔ LegacyMomentumToVelocity (копия через NR-итерации);
    /// - HermiteSpline.NormalizeAngleRad ↔ while-/modulo-нормализация;
    /// - HermiteSpline.LerpAngleRad ↔ контракты сглаживателя и PredictionEngine.
    /// Константы SlowLightDefaults: MaxSpeedFactor=0.99 (рабочий предел скорости тела) и
    /// GammaClampFactor=0.999 (численная защита γ-формулы) — РАЗНЫЕ оси.
    /// </summary>
    [TestFixture]
    public class PhysicsConsolidationCharacterizationTests
    {
        // β-сэмплы: нулевой, лёгкие, средние, предельные (ниже рабочего предела).
        private static readonly float[] EqualityBetas = { 0.0f, 0.1f, 0.5f, 0.7f, 0.9f, 0.95f, 0.99f };

        // Сверх рабочего предела: скорость должна зажиматься к 0.99 c'.
        private static readonly float[] SaturateBetas = { 0.995f, 0.999f };

        // Углы, на которых while-нормализация гарантированно быстро завершается.
        private static readonly float[] SafeAngles =
        {
            0f, 0.5f, -0.5f,
            Pi - 0.01f, -(Pi - 0.01f),
            Pi + 0.01f, -(Pi + 0.01f),
            TwoPi - 0.01f, -(TwoPi - 0.01f),
            TwoPi + 0.01f, -(TwoPi + 0.01f),
            50f, -50f, 12.5f, -33.3f
        };

        /// <summary>
        /// With CPrime 3000 and the 0.99 factor, the working speed limit used below is 2970 m/s.
        /// </summary>
        private const float CPrime = 3000f;
        private const float Mass = 10_000f;
        private const float Pi = 3.1415927f;
        private const float TwoPi = 6.2831855f;
        private const float WorkingMaxFactor = 0.99f;

        // -------- Эталонные копии --------

        /// <summary>
        /// Копия преобразования импульс→скорость: 5 итераций Ньютона от v0 = |p| / m,
        /// допуск 0.001, зажим скорости к [0; 0.99 c'].
        /// </summary>
        private static Vector2 LegacyMomentumToVelocity(Vector2 momentum, float mass_kg, float c_prime)
        {
            // Near-zero momentum returns zero early, so the direction is never taken from a zero
            // vector.
            if (momentum.SqrMagnitude < 1e-6f)
                return Vector2.Zero;

            // The starting guess treats momentum as classical; at β=0 the residual is already
            // below tolerance and the loop breaks at once.
            float speed = momentum.Magnitude / mass_kg;
            for (int i = 0; i < 5; i++)
            {
                float beta = RelativisticMath.CalculateBeta(speed, c_prime);
                float gamma = RelativisticMath.Gamma(beta);
                // Residual of the equation γ·m·v = |p|, solved for v.
                float error = gamma * mass_kg * speed - momentum.Magnitude;
                if (MathF.Abs(error) < 0.001f)
                    break;

                // Derivative of γ·m·v with respect to v, which works out to γ·m·(1 + β²γ²) because
                // γ grows with v.
                float derivative = gamma * mass_kg * (1f + beta * beta * gamma * gamma);
                speed -= error / derivative;
                // The clamp keeps every iterate in [0, 0.99·c'], so Newton steps cannot go
                // negative; when the momentum exceeds what 2970 m/s gives, each step is pinned at
                // the limit and the loop ends after five passes.
                speed = MathF.Max(0f, MathF.Min(speed, c_prime * WorkingMaxFactor));
            }

            return momentum.Normalized * speed;
        }

        /// <summary>
        /// Subtracts or adds 2π one step at a time, so the work grows with |angle|; for example 7
        /// becomes 7 − 6.2831855 ≈ 0.7168.
        /// </summary>
        private static float LegacyNormalizeWhile(float angle)
        {
            while (angle > Pi) angle -= TwoPi;
            while (angle < -Pi) angle += TwoPi;
            return angle;
        }

        private static float ModuloNormalize(float angle)
        {
            // Infinities and NaN map to 0 before any arithmetic.
            if (!float.IsFinite(angle))
                return 0f;

            // C# % keeps the dividend's sign, leaving a value in (−2π, 2π), so each loop below
            // runs at most once; for example 50 becomes 50 − 7·2π ≈ 6.0177, then ≈ −0.2655.
            angle %= TwoPi;
            while (angle > Pi) angle -= TwoPi;
            while (angle < -Pi) angle += TwoPi;
            return angle;
        }

        /// <summary>
        /// Wraps only the difference, so a is added unchanged and the result can leave [−π, π] when
        /// a is near ±π.
        /// </summary>
        private static float LegacySmootherLerp(float a, float b, float t)
        {
            float delta = b - a;
            while (delta > Pi) delta -= TwoPi;
            while (delta < -Pi) delta += TwoPi;
            return a + delta * t;
        }

        /// <summary>
        /// Wraps both the difference and the final sum, so the result always lands in [−π, π].
        /// </summary>
        private static float LegacyPredictionLerp(float a, float b, float t)
        {
            float delta = ModuloNormalize(b - a);
            return ModuloNormalize(a + delta * t);
        }

        // -------- Спидометр (speedometer) --------

        /// <summary>
        /// Фиксация расхождения канона и копии по модулю скорости (потолок 11 м/с) и совпадения
        /// по направлению для ненулевых скоростей.
        /// </summary>
        [Test]
        public void Speed_BetaSweep_CanonMatchesLegacy()
        {
            // Gap in speed magnitude between the shared method and the Newton copy that this test
            // accepts as documented behavior.
            const float CanonVsLegacyMaxDeltaMps = 11f;
            float maxDelta = 0f;

            foreach (float beta in EqualityBetas)
            {
                Vector2 canonicalMomentum = RelativisticMath.VelocityToMomentum(
                    Vector2.Right * (beta * CPrime), Mass, CPrime);

                Vector2 canon = RelativisticMath.MomentumToVelocity(canonicalMomentum, Mass, CPrime);
                Vector2 legacy = LegacyMomentumToVelocity(canonicalMomentum, Mass, CPrime);

                // Only the largest gap over all β samples is checked after the loop, while each
                // sample is logged for inspection.
                float sampleDelta = MathF.Abs(canon.Magnitude - legacy.Magnitude);
                maxDelta = MathF.Max(maxDelta, sampleDelta);

                TestContext.Out.WriteLine(
                    $"β={beta}: |canon|={canon.Magnitude:F6} |legacy|={legacy.Magnitude:F6} Δ={sampleDelta:F6} м/с");

                // Skips the direction check at β=0, where both results are zero and have no
                // direction.
                if (canon.Magnitude > 0.001f && legacy.Magnitude > 0.001f)
                {
                    // All momenta point along Vector2.Right, so comparing the X component of the
                    // unit vectors is enough.
                    Assert.That(canon.Normalized.X, Is.EqualTo(legacy.Normalized.X).Within(1e-4f),
                        $"β={beta}: канон↔копия расходятся по направлению");
                }
            }

            Assert.That(maxDelta, Is.LessThanOrEqualTo(CanonVsLegacyMaxDeltaMps),
                $"Максимальная дельта канон↔копия {maxDelta:F6} м/с превысила задокументированный " +
                $"потолок {CanonVsLegacyMaxDeltaMps} м/с — канон изменён?");
        }

        /// <summary>Ниже рабочего предела скорость→импульс→скорость восстанавливает исходную скорость.</summary>
        [Test]
        public void Speed_RoundTrip_BelowClamp_RecoversVelocity()
        {
            foreach (float beta in EqualityBetas)
            {
                float speed = beta * CPrime;
                Vector2 momentum = RelativisticMath.VelocityToMomentum(Vector2.Right * speed, Mass, CPrime);
                Vector2 recovered = RelativisticMath.MomentumToVelocity(momentum, Mass, CPrime);

                // Allows 0.5 m/s of round-trip error for speeds up to 2970 m/s.
                Assert.That(recovered.Magnitude, Is.EqualTo(speed).Within(0.5f),
                    $"β={beta}: round-trip скорость↔импульс не восстановил исходную скорость");
            }
        }

        /// <summary>Выше рабочего предела и канон, и копия зажимают скорость к 0.99 c'.</summary>
        [Test]
        public void Speed_HighBeta_SaturatesToWorkingLimit()
        {
            // Target both conversions must hit when the input speed is above 0.99·c'.
            float workingMax = CPrime * WorkingMaxFactor;

            foreach (float beta in SaturateBetas)
            {
                Vector2 momentum = RelativisticMath.VelocityToMomentum(Vector2.Right * (beta * CPrime), Mass, CPrime);
                Vector2 recovered = RelativisticMath.MomentumToVelocity(momentum, Mass, CPrime);

                Assert.That(float.IsFinite(recovered.Magnitude), Is.True,
                    $"β={beta}: |v| не конечно");
                // Within 1 m/s of 2970 m/s for inputs of 2985 and 2997 m/s.
                Assert.That(recovered.Magnitude, Is.EqualTo(workingMax).Within(1.0f),
                    $"β={beta}: |v| не зажат к рабочему пределу 0.99 c'");

                Vector2 legacy = LegacyMomentumToVelocity(momentum, Mass, CPrime);
                // The Newton copy reaches the same limit through its per-iteration clamp.
                Assert.That(legacy.Magnitude, Is.EqualTo(workingMax).Within(1.0f),
                    $"β={beta}: копия тоже должна saturate к 0.99 c'");
            }
        }

        // -------- Углы --------

        [Test]
        public void AngleNormalize_WhileVsModulo_AgreeOnSafeRange()
        {
            // Each sample lies within about fifty radians, so the subtract-only loop needs only a
            // few passes.
            foreach (float angle in SafeAngles)
            {
                float legacy = LegacyNormalizeWhile(angle);
                float modulo = ModuloNormalize(angle);

                Assert.That(modulo, Is.EqualTo(legacy).Within(1e-4f),
                    $"angle={angle}: modulo расходится с while");
                // Bounds are widened by 1e-4 so float rounding at exactly ±π does not fail the
                // check.
                Assert.That(modulo, Is.InRange(-Pi - 1e-4f, Pi + 1e-4f),
                    $"angle={angle}: modulo вне [-π, π]");

                float shared = HermiteSpline.NormalizeAngleRad(angle);
                Assert.That(shared, Is.EqualTo(legacy).Within(1e-4f),
                    $"angle={angle}: текущая shared-нормализация расходится с эталоном while");
            }
        }

        [Test]
        [CancelAfter(5000)]
        public void AngleNormalize_Modulo_HandlesExtremeInputFast()
        {
            // At magnitudes like 1e9, adjacent floats are far more than 2π apart, so a
            // subtract-only step would leave the value unchanged; only the modulo-first path is
            // exercised here.
            foreach (float extreme in new[] { 1e6f, -1e6f, 1e9f, -1e9f, 123456.79f })
            {
                float r = ModuloNormalize(extreme);
                Assert.That(float.IsFinite(r), Is.True, $"extreme={extreme}: результат не конечен");
                Assert.That(r, Is.InRange(-Pi - 1e-4f, Pi + 1e-4f), $"extreme={extreme}: вне [-π, π]");
            }

            // Non-finite input must give exactly 0, matching the early return in ModuloNormalize.
            Assert.That(ModuloNormalize(float.NaN), Is.EqualTo(0f));
            Assert.That(ModuloNormalize(float.PositiveInfinity), Is.EqualTo(0f));
            Assert.That(ModuloNormalize(float.NegativeInfinity), Is.EqualTo(0f));
        }

        [Test]
        [CancelAfter(5000)]
        public void SharedCanon_NormalizeAngleRad_HandlesExtremeFast()
        {
            // The shared normalizer is held to the same range and non-finite rules as the modulo
            // variant, with a looser 1e-3 tolerance.
            foreach (float extreme in new[] { 1e6f, -1e6f, 1e9f, -1e9f, 7.5e8f })
            {
                float r = HermiteSpline.NormalizeAngleRad(extreme);
                Assert.That(float.IsFinite(r), Is.True, $"extreme={extreme}: не конечно");
                Assert.That(r, Is.InRange(-Pi - 1e-3f, Pi + 1e-3f), $"extreme={extreme}: вне [-π, π]");
            }

            Assert.That(HermiteSpline.NormalizeAngleRad(float.NaN), Is.EqualTo(0f));
            Assert.That(HermiteSpline.NormalizeAngleRad(float.PositiveInfinity), Is.EqualTo(0f));
            Assert.That(HermiteSpline.NormalizeAngleRad(float.NegativeInfinity), Is.EqualTo(0f));
        }

        [Test]
        [CancelAfter(5000)]
        public void SharedCanon_CreateRotationCurve_ExtremeTarget_DoesNotHang()
        {
            // A target of 1e9 from a start of 0 must still give an R1 wrapped into [−π, π].
            RotationCurve curve = HermiteSpline.CreateRotationCurve(0f, 0f, 1e9f, 0f, 0.1f, 0d);
            Assert.That(float.IsFinite(curve.R1), Is.True, "adjustedR1 не конечно");
            Assert.That(curve.R1, Is.InRange(-Pi - 1e-3f, Pi + 1e-3f), "adjustedR1 вне [-π, π] (r0=0)");

            // Sampling halfway along the curve must also stay finite and within range.
            float sample = HermiteSpline.EvaluateRotationHermite(in curve, 0.5f);
            Assert.That(float.IsFinite(sample), Is.True, "сэмпл угла не конечен");
            Assert.That(sample, Is.InRange(-Pi - 1e-3f, Pi + 1e-3f), "сэмпл вне [-π, π]");
        }

        /// <summary>
        /// Общий LerpAngleRad совпадает с контрактом сглаживателя напрямую и с контрактом
        /// PredictionEngine после нормализации.
        /// </summary>
        [Test]
        public void LerpAngle_SharedSSoT_PreservesEachConsumerContract()
        {
            // Includes pairs across the ±π seam, such as 3 and −3, where the short way round
            // passes through π.
            float[] angles = { 0f, 0.5f, -0.5f, 1.5f, -1.5f, 3f, -3f, Pi - 0.01f, -(Pi - 0.01f) };
            float[] ts = { 0f, 0.25f, 0.5f, 0.75f, 1f };

            foreach (float a in angles)
            {
                foreach (float b in angles)
                {
                    foreach (float t in ts)
                    {
                        float shared = HermiteSpline.LerpAngleRad(a, b, t);

                        // The shared lerp must equal the smoother contract directly, including
                        // unwrapped results outside [−π, π].
                        Assert.That(shared, Is.EqualTo(LegacySmootherLerp(a, b, t)).Within(1e-4f),
                            $"a={a} b={b} t={t}: SSoT расходится с контрактом сглаживателя/стора");
                        // The shared result is normalized first because the prediction contract
                        // always returns a wrapped angle and the smoother contract may not.
                        Assert.That(ModuloNormalize(shared), Is.EqualTo(LegacyPredictionLerp(a, b, t)).Within(1e-4f),
                            $"a={a} b={b} t={t}: нормализованный SSoT расходится с контрактом PredictionEngine");
                    }
                }
            }
        }

        /// <summary>Размотанный случай: оба контракта дают один угол mod 2π, но разные raw-значения.</summary>
        [Test]
        public void LerpAngle_UnwoundCase_TwoContractsSameAngleModTwoPi()
        {
            // Traced through the smoother contract: the delta −6 wraps to ≈0.2832, so the result
            // is 3 + 0.2832 ≈ 3.2832, and normalizing that gives ≈ −3.0.
            float smoother = HermiteSpline.LerpAngleRad(3f, -3f, 1f);
            float prediction = ModuloNormalize(HermiteSpline.LerpAngleRad(3f, -3f, 1f));

            Assert.That(MathF.Abs(ModuloNormalize(smoother) - prediction), Is.LessThan(1e-3f),
                "Контракты должны давать ОДИН угол mod 2π");
            // 3.2832 and −3.0 differ by about 2π, well above 1, while naming the same direction.
            Assert.That(MathF.Abs(smoother - prediction), Is.GreaterThan(1f),
                "...но raw-значения различаются — поэтому контракты НЕ сливаем");
        }

        // -------- Константы --------

        [Test]
        public void ConstantsAreDistinct()
        {
            // Within(0f) requires exact float equality.
            Assert.That(SlowLightDefaults.MaxSpeedFactor, Is.EqualTo(0.99f).Within(0f),
                "MaxSpeedFactor должен оставаться рабочим пределом 0.99 c'");
            Assert.That(SlowLightDefaults.GammaClampFactor, Is.EqualTo(0.999f).Within(0f),
                "GammaClampFactor должен оставаться численной защитой γ 0.999 c'");
            // Guards against the two factors being set to the same value.
            Assert.That(SlowLightDefaults.MaxSpeedFactor, Is.Not.EqualTo(SlowLightDefaults.GammaClampFactor),
                "Рабочий предел и γ-защита — РАЗНЫЕ оси, слияние запрещено");
        }
    }
}
