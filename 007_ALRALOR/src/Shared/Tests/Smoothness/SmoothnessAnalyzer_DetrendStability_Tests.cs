using NUnit.Framework;
using System;
using ALRALOR.Shared.Smoothness;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.Smoothness
{
    [TestFixture]
    public class SmoothnessAnalyzer_DetrendStability_Tests
    {
        [Test]
        public void DetrendPolynomial_OnLongNoisySignal_PreservesOscillationAmplitude()
        {
            // Симулируем LSS-сессию: 60s @ 120Hz, ручной тремор 0.5-2 Hz + низко-частотный дрифт + шум.
            var rng = new Random(20260516);
            // 7200 samples = 60 s at 120 Hz; the fixed seed makes the noise, and so the band
            // amplitude, repeatable run to run.
            var n = 7200;
            var rawSamples = new double[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / 120.0;
                // Over 60 s the linear drift climbs from 4.0 to 46.0, far above the 0.5
                // oscillation, so a weak detrend would swamp the 0.5-2 Hz band.
                double drift = 4.0 + 0.7 * t;                       // линейный drift
                double oscillation = 0.5 * System.Math.Sin(2.0 * System.Math.PI * 1.5 * t); // 1.5 Hz, амплитуда 0.5
                double noise = NextGaussian(rng) * 0.01;            // σ = 0.01
                rawSamples[i] = drift + oscillation + noise;
            }

            // Detrend polynomial deg=2 перед Goertzel.
            var detrended = SmoothnessAnalyzer.DetrendPolynomial(rawSamples, 2);

            // Goertzel.BandAmplitude takes float samples, so the detrended doubles are narrowed
            // here; this happens after detrending so the drift is never held in single precision.
            var asFloat = new float[n];
            for (int i = 0; i < n; i++) asFloat[i] = (float)detrended[i];

            double bandAmplitude = Goertzel.BandAmplitude(asFloat, sampleRate: 120, freqLow: 0.5, freqHigh: 2.0, resolution: 0.5);

            // Осцилляция с амплитудой 0.5 должна остаться ~0.25 в Goertzel полосе.
            // Допустим tolerance ±0.03 (включая обрезание полосы и noise).
            Assert.That(bandAmplitude, Is.GreaterThan(0.20),
                $"Goertzel band 0.5-2Hz amplitude {bandAmplitude} ниже порога 0.20 — " +
                "detrend Vandermonde numerical instability потеряла осцилляцию.");
            // With the band sum spread over a resolution of 0.5 Hz, a sine of amplitude 0.5 is
            // expected to read about A/2 = 0.25; the 0.03 tolerance covers band edges and noise of
            // sigma 0.01.
            Assert.That(bandAmplitude, Is.EqualTo(0.25).Within(0.03),
                $"Goertzel band 0.5-2Hz amplitude {bandAmplitude} отклоняется от аналитического A/2=0.25 — " +
                "detrend исказил осцилляцию.");
        }

        [Test]
        public void DetrendPolynomial_CenteredScaling_MatchesAnalyticTrendRemoval()
        {
            // Тривиальный tracer: pure линейный тренд + синус.
            var n = 7200;
            var input = new double[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / 120.0;
                // The trend uses i/n (0 to 1) while the sine uses seconds; the fit must absorb the
                // constant 3.0 and the slope 2.0 exactly, leaving only the sine.
                input[i] = 3.0 + 2.0 * (i / (double)n) + System.Math.Sin(2.0 * System.Math.PI * 1.5 * t);
            }

            var result = SmoothnessAnalyzer.DetrendPolynomial(input, 2);

            // Проверяем mean ≈ 0 после detrend (полиномиальная регрессия удаляет среднее тоже).
            double mean = 0;
            for (int i = 0; i < n; i++) mean += result[i];
            mean /= n;
            // A least-squares fit with a constant term leaves residuals summing to zero, so any
            // mean above 1e-6 indicates precision loss in the fit.
            Assert.That(mean, Is.EqualTo(0.0).Within(1e-6),
                $"Detrended mean {mean} отклоняется от нуля — Vandermonde precision-loss.");
        }

        [Test]
        public void DetrendPolynomial_ShortSeries_FallsBackToClone()
        {
            // n <= degree+1 — «недостаточно точек для полинома» path: возвращаем копию без detrend.
            var series = new double[] { 1, 2, 3 };
            var result = SmoothnessAnalyzer.DetrendPolynomial(series, 2);
            Assert.That(result, Is.Not.SameAs(series), "Должен быть clone, не тот же массив.");
            Assert.That(result, Is.EqualTo(series).AsCollection,
                "Короткий ряд возвращается без detrend (значения совпадают).");
        }

        private static double NextGaussian(Random rng)
        {
            // Box-Muller — for noise test.
            double u1 = 1.0 - rng.NextDouble();
            // Subtracting from 1.0 keeps u1 in (0, 1], so Log(u1) is never Log(0) and the
            // Box-Muller result stays finite.
            double u2 = 1.0 - rng.NextDouble();
            return System.Math.Sqrt(-2.0 * System.Math.Log(u1)) * System.Math.Sin(2.0 * System.Math.PI * u2);
        }

        [Test]
        public void DetrendPolynomial_OnEmptySeries_ReturnsEmptyWithoutThrowing()
        {
            // Guard на входе: пустой ряд не должен валиться — публичная обёртка обязана
            // отработать как no-op и вернуть пустой результат.
            var empty = Array.Empty<double>();

            double[] result = null;
            // The result is captured inside the lambda so the emptiness check can run after the
            // no-throw check.
            Assert.DoesNotThrow(() => result = SmoothnessAnalyzer.DetrendPolynomial(empty, 2));
            Assert.That(result, Is.Empty, "Пустой ряд → пустой результат.");
        }

        /// <summary>
        /// Граничный случай: <c>n == degree + 1</c> — ровно на пороге fallback (условие
        /// <c>n &lt;= degree + 1</c>). Полином в этом режиме проходит через все точки,
        /// поэтому фит бессмыслен и detrend должен вернуть clone без коррекции.
        /// </summary>
        [Test]
        public void DetrendPolynomial_AtFallbackBoundary_ClonesWithoutDetrend()
        {
            // Four points for degree 3 lie exactly on a cubic, so a fit would return all zeros
            // instead of the unchanged copy the contract requires.
            var series = new double[] { 10, 20, 30, 40 }; // 4 = 3+1.
            var result = SmoothnessAnalyzer.DetrendPolynomial(series, 3);
            Assert.That(result, Is.Not.SameAs(series), "Должен быть clone, не тот же массив.");
            Assert.That(result, Is.EqualTo(series).AsCollection,
                "n == degree+1 — ровно на границе fallback, ряд возвращается без detrend.");
        }

        /// <summary>
        /// Граничный случай: единичный ряд — самый вырожденный вход. Контракт: значения без
        /// изменений, не throw. Защита от регрессий, если fallback-условие будет заменено
        /// на более строгое без проверки <c>n &lt;= 1</c>.
        /// </summary>
        [Test]
        public void DetrendPolynomial_OnSingleElement_FallsBackToClone()
        {
            var series = new double[] { 42 };
            var result = SmoothnessAnalyzer.DetrendPolynomial(series, 2);
            Assert.That(result, Is.EqualTo(series).AsCollection,
                "Одноэлементный ряд возвращается без изменений.");
        }
    }
}
