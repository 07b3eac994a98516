/*
 * Checks the main contract of Goertzel. A pure tone must show up in its own band at more than a
 * hundred times the response of other bands, and invalid input must yield exactly 0.0: empty or
 * null samples, a zero or negative sample rate, an inverted band, or a band above Nyquist. Tests
 * use a 120 Hz sample rate and whole-second sine buffers from GenerateSine. The last test checks
 * that two identical calls give identical results.
 */
using System;
using NUnit.Framework;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.Math;

[TestFixture]
public class GoertzelTests
{
    /// <summary>
    /// Nyquist is 60 Hz; with DurationSeconds at 4, tone buffers hold 480 samples.
    /// </summary>
    private const double SampleRateHz = 120.0;
    private const int DurationSeconds = 4;

    /// <summary>
    /// Unlike the edge-case variant, the duration is an int and there is no one-sample floor, so a
    /// duration of 0 yields an empty array.
    /// </summary>
    private static float[] GenerateSine(double freqHz, double sampleRate, int durationSec, float amplitude = 1f)
    {
        int count = (int)(sampleRate * durationSec);
        var buf = new float[count];
        for (int i = 0; i < count; i++)
        {
            double t = (double)i / sampleRate;
            buf[i] = amplitude * (float)System.Math.Sin(2 * System.Math.PI * freqHz * t);
        }
        return buf;
    }

    [Test]
    public void BandAmplitude_Sine15Hz_HasSpikeIn05_2HzBand()
    {
        // The tone is 1.5 Hz, inside 0.5–2 Hz. The hundredfold margin over 9–16 and 28–32 Hz is
        // stricter than the tenfold one used for edge frequencies.
        var samples = GenerateSine(1.5, SampleRateHz, DurationSeconds);

        double lowAmp = Goertzel.BandAmplitude(samples, SampleRateHz, minHz: 0.5, maxHz: 2.0);
        double midAmp = Goertzel.BandAmplitude(samples, SampleRateHz, minHz: 9.0, maxHz: 16.0);
        double highAmp = Goertzel.BandAmplitude(samples, SampleRateHz, minHz: 28.0, maxHz: 32.0);

        Assert.That(lowAmp, Is.GreaterThan(midAmp * 100.0),
            $"low={lowAmp:G6}, mid={midAmp:G6}: expected low >> mid");
        Assert.That(lowAmp, Is.GreaterThan(highAmp * 100.0),
            $"low={lowAmp:G6}, high={highAmp:G6}: expected low >> high");
    }

    [Test]
    public void BandAmplitude_Sine30Hz_HasSpikeIn28_32HzBand()
    {
        // 30 Hz sits mid-band in 28–32 Hz; this test does not measure the 9–16 Hz band.
        var samples = GenerateSine(30.0, SampleRateHz, DurationSeconds);
        double lowAmp = Goertzel.BandAmplitude(samples, SampleRateHz, minHz: 0.5, maxHz: 2.0);
        double highAmp = Goertzel.BandAmplitude(samples, SampleRateHz, minHz: 28.0, maxHz: 32.0);

        Assert.That(highAmp, Is.GreaterThan(lowAmp * 100.0),
            $"low={lowAmp:G6}, high={highAmp:G6}: expected high >> low for 30 Hz sine");
    }

    [Test]
    public void BandAmplitude_Sine12Hz_HasSpikeIn9_16HzBand()
    {
        // 12 Hz sits inside 9–16 Hz and is compared against both neighbouring bands.
        var samples = GenerateSine(12.0, SampleRateHz, DurationSeconds);
        double lowAmp = Goertzel.BandAmplitude(samples, SampleRateHz, minHz: 0.5, maxHz: 2.0);
        double midAmp = Goertzel.BandAmplitude(samples, SampleRateHz, minHz: 9.0, maxHz: 16.0);
        double highAmp = Goertzel.BandAmplitude(samples, SampleRateHz, minHz: 28.0, maxHz: 32.0);

        Assert.That(midAmp, Is.GreaterThan(lowAmp * 100.0));
        Assert.That(midAmp, Is.GreaterThan(highAmp * 100.0));
    }

    [Test]
    public void Power_EmptySamples_ReturnsZero()
    {
        Assert.That(Goertzel.Power(Array.Empty<float>(), SampleRateHz, 1.5), Is.EqualTo(0.0));
    }

    [Test]
    public void Power_NullSamples_ReturnsZero()
    {
        // null! only silences the nullable warning; the call must return 0.0, and a throw would
        // fail the test.
        Assert.That(Goertzel.Power(null!, SampleRateHz, 1.5), Is.EqualTo(0.0));
    }

    [Test]
    public void Power_NonPositiveSampleRate_ReturnsZero()
    {
        var buf = new float[] { 1f, 2f, 3f };
        // Zero and negative rates must both give exactly 0.0.
        Assert.That(Goertzel.Power(buf, 0.0, 1.5), Is.EqualTo(0.0));
        Assert.That(Goertzel.Power(buf, -1.0, 1.5), Is.EqualTo(0.0));
    }

    [Test]
    public void BandEnergy_InvertedRange_ReturnsZero()
    {
        var samples = GenerateSine(1.5, SampleRateHz, 1);
        // A minHz of 5 above a maxHz of 1 is an inverted range. The one-second buffer holds 120
        // samples.
        Assert.That(Goertzel.BandEnergy(samples, SampleRateHz, 5.0, 1.0), Is.EqualTo(0.0));
    }

    [Test]
    public void BandEnergy_ClampsToNyquist()
    {
        var samples = GenerateSine(1.5, SampleRateHz, 1);
        // 100–200 Hz lies entirely above the 60 Hz Nyquist limit, so nothing of the range remains
        // below it and 0.0 is expected.
        Assert.That(Goertzel.BandEnergy(samples, SampleRateHz, 100.0, 200.0), Is.EqualTo(0.0));
    }

    [Test]
    public void Amplitude_OnDcSignal_HasSpikeAt0Hz()
    {
        // 240 samples of constant 5 put all the energy at 0 Hz. 1.5 Hz is three cycles over 2 s,
        // and the hundredfold margin allows only slight leakage there.
        var samples = new float[240];
        for (int i = 0; i < samples.Length; i++) samples[i] = 5f;

        double atZero = Goertzel.Amplitude(samples, SampleRateHz, 0.0);
        double atOne = Goertzel.Amplitude(samples, SampleRateHz, 1.5);

        Assert.That(atZero, Is.GreaterThan(atOne * 100.0));
    }

    [Test]
    public void Power_Deterministic_OnRepeatCall()
    {
        var samples = GenerateSine(1.5, SampleRateHz, 1);
        double a = Goertzel.Power(samples, SampleRateHz, 1.5);
        double b = Goertzel.Power(samples, SampleRateHz, 1.5);
        // Uses exact equality rather than a tolerance, so any state carried between calls that
        // changed the result would fail this test.
        Assert.That(a, Is.EqualTo(b));
    }
}
