/*
 * Unit tests for the static HermiteSpline helpers: the cubic Hermite basis and its derivatives,
 * Vector2 and angle curves built from endpoints, tangents, a duration and a start time in
 * milliseconds, time-to-parameter mapping, completion checks, angle wrapping, and linear
 * prediction. Each test builds a curve through a Create method and then reads it back through
 * Evaluate, Update or IsCurveComplete. No test shares state with another, so they can run in any
 * order.
 */
using NUnit.Framework;
using ALRALOR.Shared.Math;

using System;

namespace ALRALOR.Shared.Tests.Math;

[TestFixture]
public class HermiteSplineTests
{
    /// <summary>
    /// Tight tolerance for values computed directly from the basis polynomials, where only
    /// single-precision rounding separates result and expectation.
    /// </summary>
    private const float Tol6 = 1E-06f;

    /// <summary>
    /// Looser tolerance for results that pass through millisecond-to-second conversion or
    /// arithmetic on π, where more rounding error builds up.
    /// </summary>
    private const float Tol4 = 0.0001f;

    [Test]
    public void H00_H01_AtT0_AndT1_AreEndpointBasis()
    {
        // At t=0 the position basis must pick out the start point alone and at t=1 the end point
        // alone; the evaluation tests below rely on this.
        Assert.That(HermiteSpline.H00(0f), Is.EqualTo(1f).Within(Tol6));
        Assert.That(HermiteSpline.H01(0f), Is.EqualTo(0f).Within(Tol6));
        Assert.That(HermiteSpline.H00(1f), Is.EqualTo(0f).Within(Tol6));
        Assert.That(HermiteSpline.H01(1f), Is.EqualTo(1f).Within(Tol6));
    }

    [Test]
    public void H10_H11_AtT0_AndT1_ZeroAtEndpoints()
    {
        Assert.That(HermiteSpline.H10(0f), Is.EqualTo(0f).Within(Tol6));
        Assert.That(HermiteSpline.H10(1f), Is.EqualTo(0f).Within(Tol6));
        Assert.That(HermiteSpline.H11(0f), Is.EqualTo(0f).Within(Tol6));
        Assert.That(HermiteSpline.H11(1f), Is.EqualTo(0f).Within(Tol6));
    }

    [Test]
    public void H_BasisFunctions_AtHalf_GoldenValues()
    {
        Assert.That(HermiteSpline.H00(0.5f), Is.EqualTo(0.5f).Within(Tol6));
        Assert.That(HermiteSpline.H01(0.5f), Is.EqualTo(0.5f).Within(Tol6));
        // Standard cubic Hermite basis at t=0.5: h00 = 2t³−3t²+1 = 0.5, h01 = 0.5, h10 = t³−2t²+t
        // = 0.125, h11 = t³−t² = −0.125.
        Assert.That(HermiteSpline.H10(0.5f), Is.EqualTo(0.125f).Within(Tol6));
        Assert.That(HermiteSpline.H11(0.5f), Is.EqualTo(-0.125f).Within(Tol6));
    }

    [Test]
    public void HD_BasisDerivatives_AtT0_KnownValues()
    {
        Assert.That(HermiteSpline.H00d(0f), Is.EqualTo(0f).Within(Tol6));
        // At t=0 only the start-tangent basis has a nonzero slope, so a curve's derivative there
        // comes from m0 alone.
        Assert.That(HermiteSpline.H10d(0f), Is.EqualTo(1f).Within(Tol6));
        Assert.That(HermiteSpline.H01d(0f), Is.EqualTo(0f).Within(Tol6));
        Assert.That(HermiteSpline.H11d(0f), Is.EqualTo(0f).Within(Tol6));
    }

    [Test]
    public void EvaluateHermite_AtT0_ReturnsP0()
    {
        Vector2 p0 = new Vector2(10f, -3f);
        Vector2 m0 = new Vector2(2f, 4f);
        Vector2 p1 = new Vector2(50f, 25f);
        Vector2 m1 = new Vector2(-1f, 6f);
        // Passing 0.0 as the start time matters only to the time-based methods; evaluation here
        // takes the parameter t directly.
        var curve = HermiteSpline.CreateHermiteCurve(p0, m0, p1, m1, 0.5f, 0.0);
        Vector2 result = HermiteSpline.EvaluateHermite(in curve, 0f);
        Assert.That(result.X, Is.EqualTo(p0.X).Within(Tol6));
        Assert.That(result.Y, Is.EqualTo(p0.Y).Within(Tol6));
    }

    [Test]
    public void EvaluateHermite_AtT1_ReturnsP1()
    {
        Vector2 p0 = new Vector2(10f, -3f);
        Vector2 m0 = new Vector2(2f, 4f);
        Vector2 p1 = new Vector2(50f, 25f);
        Vector2 m1 = new Vector2(-1f, 6f);
        var curve = HermiteSpline.CreateHermiteCurve(p0, m0, p1, m1, 0.5f, 0.0);
        Vector2 result = HermiteSpline.EvaluateHermite(in curve, 1f);
        Assert.That(result.X, Is.EqualTo(p1.X).Within(Tol6));
        Assert.That(result.Y, Is.EqualTo(p1.Y).Within(Tol6));
    }

    [Test]
    public void EvaluateHermite_ClampsTAboveOne()
    {
        Vector2 p0 = new Vector2(0f, 0f);
        Vector2 m0 = new Vector2(0f, 0f);
        Vector2 p1 = new Vector2(100f, 200f);
        Vector2 m1 = new Vector2(0f, 0f);
        var curve = HermiteSpline.CreateHermiteCurve(p0, m0, p1, m1, 1f, 0.0);
        // With zero tangents, t=1.5 giving exactly p1 shows that t is limited to 1 rather than
        // extrapolated past the end point.
        Vector2 result = HermiteSpline.EvaluateHermite(in curve, 1.5f);
        Assert.That(result.X, Is.EqualTo(100f).Within(Tol6));
        Assert.That(result.Y, Is.EqualTo(200f).Within(Tol6));
    }

    [Test]
    public void EvaluateHermiteDerivative_MatchesNumericalDiff()
    {
        Vector2 p0 = new Vector2(5f, 10f);
        Vector2 m0 = new Vector2(3f, -2f);
        Vector2 p1 = new Vector2(20f, 30f);
        Vector2 m1 = new Vector2(-1f, 4f);
        var curve = HermiteSpline.CreateHermiteCurve(p0, m0, p1, m1, 1f, 0.0);
        // The central difference (f(t+h) − f(t−h)) / 2h has O(h²) error, so a 0.01 tolerance
        // leaves room for both that error and float rounding at h=0.001.
        const float h = 0.001f;
        const float t = 0.5f;
        Vector2 forward = HermiteSpline.EvaluateHermite(in curve, t + h);
        Vector2 backward = HermiteSpline.EvaluateHermite(in curve, t - h);
        float numericalVx = (forward.X - backward.X) / (2f * h);
        float numericalVy = (forward.Y - backward.Y) / (2f * h);
        // Dividing by the curve's one-second duration leaves the slope unchanged, so it is
        // compared in parameter units.
        float numericalDx = numericalVx / 1f;
        float numericalDy = numericalVy / 1f;
        Vector2 derived = HermiteSpline.EvaluateHermiteDerivative(in curve, t);
        Assert.That(derived.X, Is.EqualTo(numericalDx).Within(0.01f));
        Assert.That(derived.Y, Is.EqualTo(numericalDy).Within(0.01f));
    }

    [Test]
    public void EvaluateHermiteDerivative_AtT0_ReturnsV0()
    {
        Vector2 p0 = new Vector2(0f, 0f);
        Vector2 m0 = new Vector2(5f, -3f);
        Vector2 p1 = new Vector2(10f, 10f);
        Vector2 m1 = new Vector2(0f, 0f);
        // The duration is 2 seconds, yet the derivative at t=0 is expected to equal m0 unchanged,
        // so no scaling by duration shows up at the start point.
        var curve = HermiteSpline.CreateHermiteCurve(p0, m0, p1, m1, 2f, 0.0);
        Vector2 result = HermiteSpline.EvaluateHermiteDerivative(in curve, 0f);
        Assert.That(result.X, Is.EqualTo(m0.X).Within(Tol6));
        Assert.That(result.Y, Is.EqualTo(m0.Y).Within(Tol6));
    }

    [Test]
    public void EvaluateHermiteDerivative_AtT1_ReturnsV1()
    {
        Vector2 p0 = new Vector2(0f, 0f);
        Vector2 m0 = new Vector2(0f, 0f);
        Vector2 p1 = new Vector2(10f, 10f);
        Vector2 m1 = new Vector2(-2f, 4f);
        var curve = HermiteSpline.CreateHermiteCurve(p0, m0, p1, m1, 1.5f, 0.0);
        Vector2 result = HermiteSpline.EvaluateHermiteDerivative(in curve, 1f);
        Assert.That(result.X, Is.EqualTo(m1.X).Within(Tol6));
        Assert.That(result.Y, Is.EqualTo(m1.Y).Within(Tol6));
    }

    [Test]
    public void CreateHermiteCurve_ClampsDurationToMin()
    {
        var curve = HermiteSpline.CreateHermiteCurve(
            Vector2.Zero, Vector2.Zero, Vector2.One, Vector2.One,
            durationSeconds: -1f,
            currentTimeMs: 0.0);
        // A negative duration is raised to a floor of 0.001 seconds, which keeps the duration
        // positive for the time-to-parameter division.
        Assert.That(curve.Duration, Is.EqualTo(0.001f).Within(Tol6));
    }

    [Test]
    public void UpdateCurveParameter_NormalProgress()
    {
        HermiteCurve curve = HermiteSpline.CreateHermiteCurve(
            Vector2.Zero, Vector2.Zero, Vector2.One, Vector2.One,
            durationSeconds: 1f,
            currentTimeMs: 1000.0);
        // The curve starts at 1000 ms and lasts 1 s; at 1500 ms the elapsed 500 ms over 1000 ms
        // gives t=0.5.
        float t = HermiteSpline.UpdateCurveParameter(in curve, currentTimeMs: 1500.0, delta: 1f);
        Assert.That(t, Is.EqualTo(0.5f).Within(Tol4));
    }

    [Test]
    public void UpdateCurveParameter_ClampsAboveOne()
    {
        HermiteCurve curve = HermiteSpline.CreateHermiteCurve(
            Vector2.Zero, Vector2.Zero, Vector2.One, Vector2.One,
            durationSeconds: 1f,
            currentTimeMs: 0.0);
        // 5000 ms after a start at 0 is five durations in, and the parameter is expected to stop
        // at 1.
        float t = HermiteSpline.UpdateCurveParameter(in curve, currentTimeMs: 5000.0, delta: 1f);
        Assert.That(t, Is.EqualTo(1f).Within(Tol6));
    }

    [Test]
    public void IsCurveComplete_AtExactDurationMs_ReturnsTrue()
    {
        HermiteCurve curve = HermiteSpline.CreateHermiteCurve(
            Vector2.Zero, Vector2.Zero, Vector2.One, Vector2.One,
            durationSeconds: 0.1f,
            currentTimeMs: 0.0);
        // 0.1 s is 100 ms, and reaching exactly 100 ms counts as complete, so the end boundary is
        // inclusive.
        bool complete = HermiteSpline.IsCurveComplete(in curve, currentTimeMs: 100.0);
        Assert.That(complete, Is.True);
    }

    [Test]
    public void NormalizeAngleRad_WrapsToMinusPiPi()
    {
        Assert.That(HermiteSpline.NormalizeAngleRad(0f), Is.EqualTo(0f).Within(Tol6));
        Assert.That(HermiteSpline.NormalizeAngleRad(MathF.PI - 0.01f), Is.EqualTo(MathF.PI - 0.01f).Within(Tol4));
        // ±2π both wrap to 0, and π−0.01 lies inside the range and comes back unchanged.
        Assert.That(HermiteSpline.NormalizeAngleRad(2f * MathF.PI), Is.EqualTo(0f).Within(Tol4));
        Assert.That(HermiteSpline.NormalizeAngleRad(-2f * MathF.PI), Is.EqualTo(0f).Within(Tol4));
    }

    [Test]
    public void CreateRotationCurve_ShortestPath_ForwardWrap()
    {
        float source = 3f;
        float target = -3f;
        var curve = HermiteSpline.CreateRotationCurve(source, 0f, target, 0f, 1f, 0.0);
        float diff = curve.R1 - source;
        // From 3 to −3 the direct change is −6 rad, but the shorter turn is +(2π−6) ≈ +0.283 rad,
        // so R1 is expected near 3.283 rather than −3.
        Assert.That(diff, Is.EqualTo(2f * MathF.PI - 6f).Within(Tol4));
    }

    [Test]
    public void EvaluateRotationHermite_AtT0_ReturnsR0()
    {
        var curve = HermiteSpline.CreateRotationCurve(
            r0: 0.5f, w0: 0f, r1: 1.0f, w1: 0f, durationSeconds: 1f, currentTimeMs: 0.0);
        float value = HermiteSpline.EvaluateRotationHermite(in curve, 0f);
        // At t=0 the angle curve must return its start angle r0.
        Assert.That(value, Is.EqualTo(0.5f).Within(Tol4));
    }

    [Test]
    public void EvaluateRotationHermiteDerivative_AtT0_ReturnsW0()
    {
        var curve = HermiteSpline.CreateRotationCurve(
            r0: 0f, w0: 2.5f, r1: 1.0f, w1: 0f, durationSeconds: 1f, currentTimeMs: 0.0);
        float derivative = HermiteSpline.EvaluateRotationHermiteDerivative(in curve, 0f);
        // At t=0 the angle derivative must equal the start angular velocity w0.
        Assert.That(derivative, Is.EqualTo(2.5f).Within(Tol4));
    }

    [Test]
    public void PredictTargetPosition_LinearExtrapolation()
    {
        Vector2 currentPos = new Vector2(0f, 0f);
        Vector2 targetVelocity = new Vector2(10f, 5f);
        Vector2 predicted = HermiteSpline.PredictTargetPosition(
            currentPos, targetVelocity, lastTimeMs: 0.0, currentTimeMs: 0.0, deltaMs: 100f);
        // The start and current times are equal and deltaMs is 100, so the expected shift is
        // velocity × 0.1 s: (10, 5) becomes (1, 0.5).
        Assert.That(predicted.X, Is.EqualTo(1.0f).Within(Tol4));
        Assert.That(predicted.Y, Is.EqualTo(0.5f).Within(Tol4));
    }

    [Test]
    public void PredictTargetRotation_LinearAndNormalized()
    {
        float current = 3.0f;
        float targetAngularVelocity = 1.0f;
        float predicted = HermiteSpline.PredictTargetRotation(
            current, targetAngularVelocity, lastTimeMs: 0.0, currentTimeMs: 500.0, deltaMs: 0f);
        // The two timestamps are 500 ms apart and deltaMs is 0, so 3 + 1 × 0.5 = 3.5 rad, which is
        // above π and wraps to 3.5 − 2π ≈ −2.783.
        Assert.That(predicted, Is.EqualTo(3.5f - 2f * MathF.PI).Within(Tol4));
    }

    [Test]
    public void EvaluateHermite_Deterministic_OnRepeatCall()
    {
        // The fixed seed makes the 100 random cases the same on every run, so a failure can be
        // reproduced.
        System.Random rng = new System.Random(42);
        for (int i = 0; i < 100; i++)
        {
            Vector2 p0 = new Vector2((float)(rng.NextDouble() * 200 - 100), (float)(rng.NextDouble() * 200 - 100));
            Vector2 m0 = new Vector2((float)(rng.NextDouble() * 40 - 20), (float)(rng.NextDouble() * 40 - 20));
            Vector2 p1 = new Vector2((float)(rng.NextDouble() * 200 - 100), (float)(rng.NextDouble() * 200 - 100));
            Vector2 m1 = new Vector2((float)(rng.NextDouble() * 40 - 20), (float)(rng.NextDouble() * 40 - 20));
            // Durations fall in [0.1, 2.1) seconds and t in [0, 1), which stays above the 0.001 s
            // duration floor and inside the evaluated range.
            float dur = 0.1f + (float)rng.NextDouble() * 2f;
            float t = (float)rng.NextDouble();
            var curve = HermiteSpline.CreateHermiteCurve(p0, m0, p1, m1, dur, 0.0);
            Vector2 a = HermiteSpline.EvaluateHermite(in curve, t);
            Vector2 b = HermiteSpline.EvaluateHermite(in curve, t);
            // The comparison is exact with no tolerance: two calls with the same curve and
            // parameter must give bit-identical results.
            Assert.That(a.X, Is.EqualTo(b.X));
            Assert.That(a.Y, Is.EqualTo(b.Y));
        }
    }
}
