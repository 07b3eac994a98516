/*
 * Stress-tests the limiter's bookkeeping under parallel use with the real clock. Worker threads
 * repeatedly acquire slots and release each admitted one. After all workers finish, the tests
 * check that no active slot is left over and that each distinct IP has at most one tracked entry.
 */
using NUnit.Framework;
using System;
using System.Net;
using System.Threading.Tasks;
using ALRALOR.Server.Network;

namespace ALRALOR.Shared.Tests.Server;

[TestFixture]
public class WsConnectionLimiterRaceTests
{
    /// <summary>
    /// Builds 10.0.0.n; the byte cast wraps n above 255, so only n from 1 to 255 gives distinct
    /// addresses.
    /// </summary>
    private static IPAddress Ip(int n) => new IPAddress(new byte[] { 10, 0, 0, (byte)n });

    /// <summary>
    ///     Воспроизводит многопоточность:
    ///     многие потоки крутят Acquire+Release для одного IP. Так
    ///     лимитер не должен оставить «сиротских» записей, и счётчик не должен утечь вверх.
    /// </summary>
    [Test]
    public void BalancedAcquireRelease_SameIp_DoesNotLeakTotalUnderConcurrency()
    {
        // All caps are set far above the number of attempts, so nearly every attempt is admitted.
        // Balance does not depend on that, because a release happens only after an admitted
        // acquire.
        var limiter = new WsConnectionLimiter(
            maxTotal: 100_000,
            maxPerIp: 100_000,
            maxHandshakesPerWindow: 100_000,
            window: TimeSpan.FromTicks(1),
            maxTrackedIps: 100_000,
            utcNow: () => DateTime.UtcNow);

        var ip = Ip(1);

        // 8 workers × 5,000 iterations gives 40,000 attempts, all contending on one key.
        Parallel.For(0, 8, _ =>
        {
            for (int i = 0; i < 5_000; i++)
                if (limiter.TryAcquire(ip).Admit)
                    limiter.Release(ip);
        });

        Assert.That(limiter.TotalActive, Is.EqualTo(0),
            "После N сбалансированных Acquire/Release одного IP не должно остаться занятых слотов "
            + "(orphan-write между GetOrAdd и lock привёл бы к утечке _total вверх).");
        // The bound allows zero or one entry, so the test passes whether or not an emptied entry
        // stays tracked.
        Assert.That(limiter.TrackedIpCount, Is.LessThanOrEqualTo(1),
            "Один IP не должен порождать более одной записи в словаре.");
    }

    [Test]
    public void BalancedAcquireRelease_ManyIps_TotalReturnsToZero()
    {
        var limiter = new WsConnectionLimiter(
            maxTotal: 100_000,
            maxPerIp: 100_000,
            maxHandshakesPerWindow: 100_000,
            window: TimeSpan.FromTicks(1),
            maxTrackedIps: 100_000,
            utcNow: () => DateTime.UtcNow);

        // 8 workers × 4,000 = 32,000 attempts. Every worker walks the same i sequence, so workers
        // hit the same IPs at the same time.
        Parallel.For(0, 8, t =>
        {
            for (int i = 0; i < 4_000; i++)
            {
                // i % 16 + 1 cycles through 1..16; for example, i = 17 maps to 10.0.0.2.
                var ip = Ip(i % 16 + 1);
                if (limiter.TryAcquire(ip).Admit)
                    limiter.Release(ip);
            }
        });

        Assert.That(limiter.TotalActive, Is.EqualTo(0),
            "После полного баланса Acquire/Release по многим IP TotalActive должен вернуться к 0.");
        Assert.That(limiter.TrackedIpCount, Is.LessThanOrEqualTo(16),
            "Словарь не должен расти сверх числа уникальных IP.");
    }
}
