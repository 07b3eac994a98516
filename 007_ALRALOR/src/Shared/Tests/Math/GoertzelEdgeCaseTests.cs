/*
 * Exercises Goertzel.Power, Amplitude, BandAmplitude and BandEnergy at the edges of their input.
 * The cases are tones at or above the 60 Hz Nyquist limit of a 120 Hz sample rate, tones on the
 * edges of the 0.5–2, 9–16 and 28–32 Hz bands, DC offsets, very short buffers, and NaN or infinite
 * samples. Each test builds its input with GenerateSine or inline and calls the Goertzel methods
 * directly. It then checks for no exception, for a finite non-negative result, or for a ratio
 * between the expected band and a neighbouring one. Tests share nothing but the constant sample
 * rate.
 */
using NUnit.Framework;
using System;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.Math;

[TestFixture]
public class GoertzelEdgeCaseTests
{
    /// <summary>
    /// Fixed at 120 Hz, so the Nyquist limit is 60 Hz. Every test passes this as the sample rate,
    /// and durations turn into sample counts through it: 4 s gives 480 samples.
    /// </summary>
    private const double SampleRateHz = 120.0;

    /// <summary>
    /// Builds amplitude·sin(2π·f·i/rate) for i from 0 and takes the duration as a double so
    /// fractional lengths work. The Max(1.0, …) floor keeps at least one sample when rate·duration
    /// is below 1, and the int cast truncates, so 0.5 s at 120 Hz gives exactly 60 samples.
    /// </summary>
    private static float[] GenerateSine(double freqHz, double sampleRate, double durationSec, float amplitude = 1f)
    {
        int count = (int)System.Math.Max(1.0, sampleRate * durationSec);
        var buf = new float[count];
        for (int i = 0; i < count; i++)
        {
            double t = (double)i / sampleRate;
            buf[i] = amplitude * (float)System.Math.Sin(2 * System.Math.PI * freqHz * t);
        }
        return buf;
    }

    // 1) Frequency exactly at Nyquist (60 Hz) — no throw, result is finite.
    [Test]
    public void Power_OnNyquistFrequency_DoesNotThrow_ReturnsFinite()
    {
        // At 60 Hz and 120 Hz each sample is sin(π·i), which is zero up to floating-point
        // rounding. This probes the Nyquist frequency with a near-silent 240-sample buffer, and
        // only no-throw, finiteness and non-negativity are checked.
        var samples = GenerateSine(60.0, SampleRateHz, 2.0, amplitude: 1f);

        double power = 0;
        // power is assigned inside the lambda so that the value computed under DoesNotThrow is the
        // one the asserts below examine.
        Assert.DoesNotThrow(() => { power = Goertzel.Power(samples, SampleRateHz, 60.0); });
        Assert.That(double.IsFinite(power), Is.True,
            $"Power на Nyquist должен быть конечным, не NaN/Inf. Получено: {power}");
        Assert.That(power, Is.GreaterThanOrEqualTo(0.0),
            "Power по определению не может быть отрицательным.");
    }

    [Test]
    public void BandAmplitude_OnNyquistFrequency_DoesNotThrow()
    {
        var samples = GenerateSine(60.0, SampleRateHz, 2.0, amplitude: 1f);
        double amp = 0;
        // The 55–60 Hz band ends exactly on Nyquist, so its upper edge sits at the limit rather
        // than beyond it.
        Assert.DoesNotThrow(() => { amp = Goertzel.BandAmplitude(samples, SampleRateHz, 55, 60); });
        Assert.That(double.IsFinite(amp), Is.True);
        Assert.That(amp, Is.GreaterThanOrEqualTo(0.0));
    }

    // 2) AntiAlias: сигналы 80 Hz и 100 Hz при sample=120 (Nyquist=60) не должны давать
    //    ложного срабатывания в полосе 28..32 Hz (alias 40 Hz и 20 Hz соответственно).
    [Test]
    public void BandAmplitude_AboveNyquistSignal_DoesNotFalseTriggerIn28_32HzBand()
    {
        // At 120 Hz, 80 Hz gives sin(2π·80·i/120) = −sin(2π·40·i/120), the same samples as a 40 Hz
        // tone, and 100 Hz likewise matches 20 Hz. Neither lies in 28–32 Hz, so the 0.1 bound
        // against a unit amplitude leaves room for leakage only.
        var sampleHigh = GenerateSine(80.0, SampleRateHz, 4.0);
        var sampleAtNyquist = GenerateSine(100.0, SampleRateHz, 4.0);

        double bandFor80 = Goertzel.BandAmplitude(sampleHigh, SampleRateHz, 28.0, 32.0);
        double bandFor100 = Goertzel.BandAmplitude(sampleAtNyquist, SampleRateHz, 28.0, 32.0);
        // 480 zeros match the length of the 4 s tones; for silence only a finite result is
        // required.
        var bandSilence = Goertzel.BandAmplitude(new float[480], SampleRateHz, 28.0, 32.0);

        Assert.That(bandFor80, Is.LessThan(0.1),
            $"80 Hz сигнал не должен ложно срабатывать в 28-32 Hz (alias=40Hz). band={bandFor80:G6}");
        Assert.That(bandFor100, Is.LessThan(0.1),
            $"100 Hz сигнал не должен ложно срабатывать в 28-32 Hz (alias=20Hz). band={bandFor100:G6}");

        Assert.That(double.IsFinite(bandSilence), Is.True);
    }

    [Test]
    public void BandAmplitude_AboveNyquistRange_ClampedToNyquist_ReturnsZero()
    {
        var sample = GenerateSine(10.0, SampleRateHz, 2.0);
        // The whole 70–90 Hz range lies above 60 Hz, so BandEnergy is expected to return exactly
        // 0.0, not merely a small value.
        var e = Goertzel.BandEnergy(sample, SampleRateHz, 70.0, 90.0);
        Assert.That(e, Is.EqualTo(0.0),
            "Полоса [70, 90] Hz целиком выше Nyquist (60 Hz) — должна возвращать 0.");
    }

    // 3) Границы алярм-диапазонов не должны попадать в соседний и наоборот.
    [Test]
    public void BandEnergy_FrequencyExactlyOnLowerBoundary_IsCounted()
    {
        // A 9 Hz tone sits on the lower edge of 9–16 Hz. Requiring ten times the 0.5–2 Hz response
        // means the edge frequency must count as inside the band.
        var sample = GenerateSine(9.0, SampleRateHz, 4.0);
        double inBand = Goertzel.BandAmplitude(sample, SampleRateHz, 9.0, 16.0);
        double belowBand = Goertzel.BandAmplitude(sample, SampleRateHz, 0.5, 2.0);
        Assert.That(inBand, Is.GreaterThan(belowBand * 10.0),
            $"9 Hz должен быть включён в полосу [9, 16]. inBand={inBand:G4}, belowBand={belowBand:G4}");
    }

    [Test]
    public void BandEnergy_FrequencyExactlyOnUpperBoundary_IsCounted()
    {
        // The same check for the upper edge: 16 Hz is measured against the 28–32 Hz band, which
        // starts 12 Hz away.
        var sample = GenerateSine(16.0, SampleRateHz, 4.0);
        double inBand = Goertzel.BandAmplitude(sample, SampleRateHz, 9.0, 16.0);
        double aboveBand = Goertzel.BandAmplitude(sample, SampleRateHz, 28.0, 32.0);
        Assert.That(inBand, Is.GreaterThan(aboveBand * 10.0),
            $"16 Hz должен быть включён в [9, 16]. inBand={inBand:G4}, above={aboveBand:G4}");
    }

    [Test]
    public void BandEnergy_2HzSignal_LandsInLowBand()
    {
        // 2 Hz is the upper edge of the low band, so it must register there rather than in 9–16
        // Hz.
        var sample = GenerateSine(2.0, SampleRateHz, 4.0);
        double low = Goertzel.BandAmplitude(sample, SampleRateHz, 0.5, 2.0);
        double mid = Goertzel.BandAmplitude(sample, SampleRateHz, 9.0, 16.0);
        Assert.That(low, Is.GreaterThan(mid * 10.0),
            $"2 Hz должен попадать в [0.5, 2.0], не в [9, 16]. low={low:G4}, mid={mid:G4}");
    }

    [Test]
    public void BandEnergy_28HzSignal_LandsInHighBand()
    {
        // 28 Hz is the lower edge of 28–32 Hz, compared with 9–16 Hz at the same tenfold margin.
        var sample = GenerateSine(28.0, SampleRateHz, 4.0);
        double high = Goertzel.BandAmplitude(sample, SampleRateHz, 28.0, 32.0);
        double mid = Goertzel.BandAmplitude(sample, SampleRateHz, 9.0, 16.0);
        Assert.That(high, Is.GreaterThan(mid * 10.0),
            $"28 Hz должен попадать в [28, 32]. high={high:G4}, mid={mid:G4}");
    }

    [Test]
    public void BandEnergy_32HzSignal_LandsInHighBand()
    {
        // 32 Hz is the upper edge of 28–32 Hz.
        var sample = GenerateSine(32.0, SampleRateHz, 4.0);
        double high = Goertzel.BandAmplitude(sample, SampleRateHz, 28.0, 32.0);
        double mid = Goertzel.BandAmplitude(sample, SampleRateHz, 9.0, 16.0);
        Assert.That(high, Is.GreaterThan(mid * 10.0),
            $"32 Hz должен попадать в [28, 32]. high={high:G4}, mid={mid:G4}");
    }

    // 4) Смещённый сигнал: DC-компонента должна проявится как пик на 0 Hz, но не должна
    //    проникать в low-band (0.5-2 Hz).
    [Test]
    public void BandAmplitude_PureDcSignal_DoesNotLeakIntoLowBand()
    {
        var samples = new float[480];
        // A constant 5.0 over 480 samples puts all the energy at 0 Hz. The low band starts at 0.5
        // Hz, two cycles over 4 s, and its response must stay below a fifth of the DC amplitude.
        for (int i = 0; i < samples.Length; i++) samples[i] = 5.0f;

        double dcAmp = Goertzel.Amplitude(samples, SampleRateHz, 0.0);
        double lowBandAmp = Goertzel.BandAmplitude(samples, SampleRateHz, 0.5, 2.0);

        Assert.That(dcAmp, Is.GreaterThan(0.0));
        Assert.That(dcAmp, Is.GreaterThan(lowBandAmp * 5.0),
            $"DC компонент не должен сильно утекать в [0.5, 2.0]. dc={dcAmp:G4}, low={lowBandAmp:G4}");
    }

    [Test]
    public void BandAmplitude_DcPlus15HzSine_HighBandDominatedBy15Hz()
    {
        // Built inline because GenerateSine has no offset parameter: each of the 480 samples is 5
        // plus a unit 15 Hz sine.
        int count = 480;
        var samples = new float[count];
        for (int i = 0; i < count; i++)
        {
            double t = (double)i / (double)SampleRateHz;
            samples[i] = 5.0f + (float)System.Math.Sin(2 * System.Math.PI * 15.0 * t);
        }

        double midBand = Goertzel.BandAmplitude(samples, SampleRateHz, 9, 16);
        double atDc = Goertzel.Amplitude(samples, SampleRateHz, 0.0);

        // Only a lower bound on the 9–16 Hz response and the finiteness of both results are
        // checked. The DC amplitude is not compared with the band.
        Assert.That(midBand, Is.GreaterThan(0.1),
            "15 Hz signal должен давать заметный отклик в [9, 16].");
        Assert.That(double.IsFinite(midBand), Is.True);
        Assert.That(double.IsFinite(atDc), Is.True);
    }

    // 5) Очень короткий сигнал (< 1 период) — алгоритм должен работать без паники.
    [Test]
    public void BandAmplitude_SignalShorterThanOnePeriod_DoesNotThrow()
    {
        // 0.5 Hz has a 2 s period, so these 60 samples cover a quarter cycle. The 0.5f duration
        // widens to double.
        var samples = GenerateSine(0.5, SampleRateHz, 0.5f); // 60 samples
        double amp = 0;
        Assert.DoesNotThrow(() => { amp = Goertzel.BandAmplitude(samples, SampleRateHz, 0.5, 2.0); });
        Assert.That(double.IsFinite(amp), Is.True,
            $"Короткий сигнал не должен давать NaN/Inf. amp={amp}");
        Assert.That(amp, Is.GreaterThanOrEqualTo(0.0));
    }

    [Test]
    public void BandAmplitude_SingleSampleSignal_DoesNotThrow()
    {
        // A one-element buffer is built directly, so the band code receives length one without
        // going through GenerateSine.
        var samples = new float[] { 1.5f };
        double amp = 0;
        Assert.DoesNotThrow(() => { amp = Goertzel.BandAmplitude(samples, SampleRateHz, 0.5, 2.0); });
        Assert.That(double.IsFinite(amp), Is.True);
    }

    [Test]
    public void Power_WithNaNSamples_DoesNotThrow()
    {
        var samples = new float[] { 1f, float.NaN, 2f, 3f };
        double power = 0;
        Assert.DoesNotThrow(() => { power = Goertzel.Power(samples, SampleRateHz, 10.0); });
        // The assertion accepts NaN or a finite value, so it rules out only an infinite result.
        Assert.That(double.IsNaN(power) || double.IsFinite(power), Is.True);
    }

    [Test]
    public void Power_WithInfinityInSamples_DoesNotThrow()
    {
        var samples = new float[] { 1f, float.PositiveInfinity, 2f };
        // The result is discarded; for an infinite sample only the absence of an exception is
        // required.
        Assert.DoesNotThrow(() => { var _ = Goertzel.Power(samples, SampleRateHz, 10.0); });
    }
}
