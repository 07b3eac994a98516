using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Detect-only watchdog симуляции: порог устаревания тика, warmup-окно и
/// подсчёт подряд идущих stale-семплов до сигнала FailFast.
/// </summary>
[TestFixture]
public class SimulationWatchdogTests
{
    private static long Sec(double seconds)
        => (long)(seconds * Stopwatch.Frequency);

    private static SimulationWatchdog MakeWatchdog(Func<long> lastTickProvider, int strikes = 3)
        => new(NullLogger.Instance,
            lastTickProvider,
            staleThreshold: TimeSpan.FromSeconds(10),
            warmup: TimeSpan.FromSeconds(20),
            pollInterval: TimeSpan.FromSeconds(2),
            consecutiveStrikesToFail: strikes,
            nowProvider: () => 0);

    [Test]
    public void IsStale_WithinThreshold_ReturnsFalse()
    {
        var lastTick = Sec(100);
        var wd = MakeWatchdog(() => lastTick);
        // Stale needs the tick to be older than 10 s: 9 s behind is within the threshold, 11 s is
        // past it. This is the 10 s stale threshold, not the 20 s warm-up.
        Assert.That(wd.IsStale(lastTick + Sec(9)), Is.False);
    }

    [Test]
    public void IsStale_BeyondThreshold_ReturnsTrue()
    {
        var lastTick = Sec(100);
        var wd = MakeWatchdog(() => lastTick);
        // Eleven seconds exceeds the 10 s threshold, so this sample counts as stale.
        Assert.That(wd.IsStale(lastTick + Sec(11)), Is.True);
    }

    [Test]
    public void RegisterSample_DuringWarmup_NeverFails_EvenIfStale()
    {
        // Даже абсолютно зависший цикл не убивает процесс до конца warmup-окна.
        long lastTick = 0; // никогда не тикал
        var wd = MakeWatchdog(() => lastTick);
        // At 10 s the tick counter has never advanced, yet the sample still must not fail before
        // warm-up ends.
        Assert.That(wd.RegisterSampleAndShouldFail(Sec(10)), Is.False);
    }

    [Test]
    public void RegisterSample_StaleAfterWarmup_FailsOnlyAfterNStrikes()
    {
        var lastTick = Sec(100);
        var wd = MakeWatchdog(() => lastTick, strikes: 3);

        // Each sample is 100 s or more past the last tick, so every one is stale. Only the third
        // one in a row reaches strikes=3.
        Assert.That(wd.RegisterSampleAndShouldFail(Sec(200)), Is.False, "strike 1");
        Assert.That(wd.RegisterSampleAndShouldFail(Sec(202)), Is.False, "strike 2");
        Assert.That(wd.RegisterSampleAndShouldFail(Sec(204)), Is.True, "strike 3 → FailFast");
    }

    [Test]
    public void RegisterSample_FreshTickResetsStrikes()
    {
        var lastTick = Sec(100);
        var wd = MakeWatchdog(() => lastTick, strikes: 3);

        Assert.That(wd.RegisterSampleAndShouldFail(Sec(200)), Is.False, "strike 1 (stale)");
        Assert.That(wd.RegisterSampleAndShouldFail(Sec(202)), Is.False, "strike 2 (stale)");

        // Цикл ожил: тик свежий на следующем семпле → strikes сбрасываются в 0.
        lastTick = Sec(203);
        Assert.That(wd.RegisterSampleAndShouldFail(Sec(204)), Is.False, "свежий тик сбросил strikes");

        // После сброса нужно снова 3 stale-семпла подряд — один stale без 2 предыдущих НЕ фейлит.
        Assert.That(wd.RegisterSampleAndShouldFail(Sec(220)), Is.False, "strike 1 заново");
        Assert.That(wd.RegisterSampleAndShouldFail(Sec(222)), Is.False, "strike 2");
        Assert.That(wd.RegisterSampleAndShouldFail(Sec(224)), Is.True, "strike 3 → FailFast");
    }

    [Test]
    public void RegisterSample_SingleStrikeThreshold_FailsImmediatelyAfterWarmup()
    {
        var lastTick = Sec(100);
        var wd = MakeWatchdog(() => lastTick, strikes: 1);

        // With strikes=1, the first stale sample after warm-up fails at once.
        Assert.That(wd.RegisterSampleAndShouldFail(Sec(200)), Is.True);
    }

    [Test]
    public void ClockRangeExhaustedDoesNotRestartAndResumedHangStillFails()
    {
        // Пока симуляция остановлена, strikes не наращиваются; после возобновления
        // зависший цикл снова фейлит без сброса.
        long lastTick = 0;
        var paused = true;
        // staleAfter is zero and there is no warm-up, so every sample would be stale. Only the
        // paused flag keeps the first sample from failing.
        var watchdog = new SimulationWatchdog(
            NullLogger.Instance,
            () => lastTick,
            staleThreshold: null,
            warmup: TimeSpan.Zero,
            pollInterval: null,
            consecutiveStrikesToFail: 1,
            nowProvider: () => 0,
            intentionalStopProvider: () => paused);

        // Симуляция остановлена: семпл не считается stale и не фейлит.
        Assert.That(watchdog.IsStale(Sec(100)), Is.False);
        // A paused sample adds no strike. Otherwise the single-strike threshold would fail right
        // here.
        Assert.That(watchdog.RegisterSampleAndShouldFail(Sec(100)), Is.False);

        // Симуляция снова запущена, но lastTick всё ещё старый.
        paused = false;

        // Следующий семпл с той же stale-метрикой фейлит при threshold=1.
        Assert.That(watchdog.RegisterSampleAndShouldFail(Sec(100)), Is.True);
    }
}
