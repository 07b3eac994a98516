/*
 * Checks the limiter's single-threaded admission rules against a clock the tests control. These
 * rules are the global cap (status 503), the per-IP concurrent cap and the per-IP handshake rate
 * per window (status 429), the cap on tracked IPs with lazy eviction of stale entries, and release
 * calls that are extra or unmatched. Each test builds a fresh limiter through CreateLimiter. It
 * lowers only the limit under test, so the other limits cannot cause the rejection.
 */
using NUnit.Framework;
using System;
using System.Net;
using ALRALOR.Server.Network;

namespace ALRALOR.Shared.Tests.Server;

[TestFixture]
public class WsConnectionLimiterTests
{
    /// <summary>
    /// The utcNow lambda reads this field on every call, so a test moves the limiter's time just by
    /// assigning it. Setup resets it before each test.
    /// </summary>
    private DateTime _now;

    [SetUp]
    public void Setup()
    {
        _now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// The defaults of 100 for each cap and a 1-second window are high enough that the limits a
    /// test leaves unchanged never trigger within its few calls.
    /// </summary>
    private WsConnectionLimiter CreateLimiter(
        int maxTotal = 100,
        int maxPerIp = 100,
        int maxHandshakesPerWindow = 100,
        TimeSpan? window = null,
        int maxTrackedIps = 100)
    {
        return new WsConnectionLimiter(
            maxTotal: maxTotal,
            maxPerIp: maxPerIp,
            maxHandshakesPerWindow: maxHandshakesPerWindow,
            window: window ?? TimeSpan.FromSeconds(1),
            maxTrackedIps: maxTrackedIps,
            utcNow: () => _now);
    }

    private static IPAddress Ip(int n) => new IPAddress(new byte[] { 10, 0, 0, (byte)n });

    [Test]
    public void GlobalCap_RejectsBeyondMax()
    {
        var limiter = CreateLimiter(maxTotal: 3);

        // Three different IPs keep the per-IP caps out of play, so only maxTotal can reject.
        Assert.That(limiter.TryAcquire(Ip(1)).Admit, Is.True);
        Assert.That(limiter.TryAcquire(Ip(2)).Admit, Is.True);
        Assert.That(limiter.TryAcquire(Ip(3)).Admit, Is.True);

        var (admit, status) = limiter.TryAcquire(Ip(4));
        Assert.That(admit, Is.False, "4-е соединение сверх global cap должно быть отклонено.");
        Assert.That(status, Is.EqualTo(503), "Превышение global cap = 503.");
        // Three admitted minus zero released leaves 3; the rejected fourth must not have been
        // counted.
        Assert.That(limiter.TotalActive, Is.EqualTo(3),
            "Отклонённое соединение не должно учитываться в _total.");
    }

    [Test]
    public void PerIpConcurrent_RejectsBeyondMax()
    {
        var limiter = CreateLimiter(maxPerIp: 2);
        var ip = Ip(1);

        Assert.That(limiter.TryAcquire(ip).Admit, Is.True);
        Assert.That(limiter.TryAcquire(ip).Admit, Is.True);

        var third = limiter.TryAcquire(ip);
        Assert.That(third.Admit, Is.False, "3-е concurrent соединение того же IP должно быть отклонено.");
        Assert.That(third.Status, Is.EqualTo(429), "Превышение per-IP concurrent = 429.");

        // Releasing drops this IP's concurrent count from 2 to 1. Its fourth handshake stays well
        // under the default rate of 100, so the next acquire is admitted.
        limiter.Release(ip);

        Assert.That(limiter.TryAcquire(ip).Admit, Is.True,
            "После Release per-IP concurrent должен снова принимать.");
    }

    [Test]
    public void HandshakeRate_RejectsBurstWithinWindow()
    {
        var window = TimeSpan.FromSeconds(1);
        // maxPerIp is 100, so the third rejection can come only from the handshake rate of 2 per
        // window.
        var limiter = CreateLimiter(maxPerIp: 100, maxHandshakesPerWindow: 2, window: window);
        var ip = Ip(1);

        Assert.That(limiter.TryAcquire(ip).Admit, Is.True);
        Assert.That(limiter.TryAcquire(ip).Admit, Is.True);

        var third = limiter.TryAcquire(ip);
        Assert.That(third.Admit, Is.False, "3-й handshake в окне (burst) должен быть отклонён.");
        Assert.That(third.Status, Is.EqualTo(429), "Превышение handshake-rate = 429.");

        // Moving one window plus 1 ms past the first handshakes starts a new window. The two
        // admitted connections are still held, but that is only 2 of the 100 allowed per IP.
        _now = _now.Add(window).AddMilliseconds(1);

        Assert.That(limiter.TryAcquire(ip).Admit, Is.True,
            "После истечения окна handshake-rate должен снова принимать.");
    }

    [Test]
    public void DifferentIps_Independent()
    {
        // With maxPerIp 1, one held connection from Ip(1) blocks a second from the same IP.
        var limiter = CreateLimiter(maxPerIp: 1);

        Assert.That(limiter.TryAcquire(Ip(1)).Admit, Is.True);
        // Тот же IP → отказ
        Assert.That(limiter.TryAcquire(Ip(1)).Admit, Is.False, "IP1 исчерпал per-IP cap.");
        // Другой IP не должен зависеть от первого
        Assert.That(limiter.TryAcquire(Ip(2)).Admit, Is.True,
            "IP2 не должен зависеть от cap IP1.");
    }

    [Test]
    public void DoubleRelease_NoNegative()
    {
        // With maxTotal 2, an extra release that had freed a phantom slot would let Ip(4) in as a
        // third connection.
        var limiter = CreateLimiter(maxTotal: 2, maxPerIp: 2);
        var ip = Ip(1);

        // Один валидный Acquire → _total = 1
        Assert.That(limiter.TryAcquire(ip).Admit, Is.True);
        Assert.That(limiter.TotalActive, Is.EqualTo(1));

        // Два Release: второй — лишний. Он не должен уводить _total в минус
        limiter.Release(ip);
        limiter.Release(ip);

        Assert.That(limiter.TotalActive, Is.EqualTo(0),
            "Двойной Release не должен увести _total в минус.");

        // После двойного Release лимит по-прежнему честный
        Assert.That(limiter.TryAcquire(Ip(2)).Admit, Is.True);
        // Ip(1) was fully released, so Ip(2) and Ip(3) bring the total to exactly the cap of 2.
        Assert.That(limiter.TryAcquire(Ip(3)).Admit, Is.True);
        Assert.That(limiter.TryAcquire(Ip(4)).Admit, Is.False,
            "После двойного Release лишних слотов сверх global cap быть не должно.");
    }

    [Test]
    public void PerIpDict_AtSizeCap_RejectsNewUntracked_AdmitsTracked()
    {
        // Only maxTrackedIps is tight. Ip(1) and Ip(2) stay held, so neither entry is stale and
        // neither can be evicted.
        var limiter = CreateLimiter(maxPerIp: 100, maxTrackedIps: 2, maxTotal: 100);

        Assert.That(limiter.TryAcquire(Ip(1)).Admit, Is.True);
        Assert.That(limiter.TryAcquire(Ip(2)).Admit, Is.True);
        Assert.That(limiter.TrackedIpCount, Is.EqualTo(2), "Словарь должен отслеживать 2 активных IP.");

        var ipNew = limiter.TryAcquire(Ip(3));
        Assert.That(ipNew.Admit, Is.False,
            "Новый untracked IP при заполненном size-cap должен быть отклонён.");
        // The total is 2 of 100 at this point, so the rejection comes from the tracked-IP cap and
        // is reported as 429, not 503.
        Assert.That(ipNew.Status, Is.EqualTo(429));

        Assert.That(limiter.TryAcquire(Ip(1)).Admit, Is.True,
            "Уже отслеживаемый IP не должен страдать от size-cap.");

        // Ip(1) twice plus Ip(2) once gives 3 active slots.
        Assert.That(limiter.TotalActive, Is.EqualTo(3),
            "Отклонённый IP3 не должен учитываться в _total.");
    }

    [Test]
    public void StaleEntries_EvictedLazily()
    {
        var window = TimeSpan.FromSeconds(1);
        // A tracked-IP cap of 1 means Ip(2) can only be admitted if the entry for Ip(1) is
        // removed.
        var limiter = CreateLimiter(maxPerIp: 100, maxTrackedIps: 1, maxTotal: 100, window: window);

        // The entry for Ip(1) is held only briefly: after this admit and the release below, it has
        // no active connections.
        Assert.That(limiter.TryAcquire(Ip(1)).Admit, Is.True);
        limiter.Release(Ip(1));                  // запись Ip1 теперь «пустая»

        _now = _now.Add(window).AddMilliseconds(1); // запись Ip1 протухла

        // Ip2 должен пройти, потому что evictor выселит протухшую запись
        Assert.That(limiter.TryAcquire(Ip(2)).Admit, Is.True,
            "Протухшая запись должна быть эвиктнута, освобождая место новому IP.");
        // The count stays at 1, which shows the entry for Ip(1) was replaced and not kept
        // alongside the new one.
        Assert.That(limiter.TrackedIpCount, Is.EqualTo(1),
            "Словарь не должен расти сверх size-cap.");
    }

    [Test]
    public void GlobalCap_One_AdmitsExactlyOne()
    {
        // The smallest global cap. Distinct IPs keep the per-IP limit out of play, so the second
        // attempt fails with 503.
        var limiter = CreateLimiter(maxTotal: 1, maxPerIp: 100);

        Assert.That(limiter.TryAcquire(Ip(1)).Admit, Is.True,
            "Первое соединение должно пройти при cap=1.");
        var second = limiter.TryAcquire(Ip(2));
        Assert.That(second.Admit, Is.False,
            "Второе соединение при global cap=1 должно быть отклонено.");
        Assert.That(second.Status, Is.EqualTo(503), "Превышение global cap = 503.");
    }

    [Test]
    public void PerIpCap_One_AdmitsOneThenRejects()
    {
        var limiter = CreateLimiter(maxTotal: 100, maxPerIp: 1);
        var ip = Ip(1);

        Assert.That(limiter.TryAcquire(ip).Admit, Is.True);
        // The first connection is still held, so the second attempt from the same IP exceeds the
        // per-IP cap of 1.
        var second = limiter.TryAcquire(ip);
        Assert.That(second.Admit, Is.False,
            "Второй concurrent того же IP при per-IP cap=1 → reject.");
        Assert.That(second.Status, Is.EqualTo(429), "Превышение per-IP concurrent = 429.");

        limiter.Release(ip);

        Assert.That(limiter.TryAcquire(ip).Admit, Is.True,
            "После Release слот per-IP=1 снова свободен.");
    }

    [Test]
    public void HandshakeRate_One_AdmitsOnePerWindow()
    {
        var window = TimeSpan.FromSeconds(1);
        // The per-IP and global caps are 100, so the second attempt is blocked only by the rate of
        // 1 handshake per window, even though the first connection is still held.
        var limiter = CreateLimiter(maxTotal: 100, maxPerIp: 100, maxHandshakesPerWindow: 1, window: window);
        var ip = Ip(1);

        Assert.That(limiter.TryAcquire(ip).Admit, Is.True);
        var second = limiter.TryAcquire(ip);
        Assert.That(second.Admit, Is.False,
            "Второй handshake в окне при rate=1 → reject.");
        Assert.That(second.Status, Is.EqualTo(429), "Превышение handshake-rate = 429.");

        _now = _now.Add(window).AddMilliseconds(1);

        // The per-IP count is now 2, still under 100, so admission depends only on the new window.
        Assert.That(limiter.TryAcquire(ip).Admit, Is.True,
            "После истечения окна rate=1 снова принимает один.");
    }

    [Test]
    public void IpAddressNone_IsTrackedAndLimited_DoesNotThrow()
    {
        var limiter = CreateLimiter(maxTotal: 100, maxPerIp: 2);

        Assert.That(limiter.TryAcquire(IPAddress.None).Admit, Is.True);
        Assert.That(limiter.TryAcquire(IPAddress.None).Admit, Is.True);

        // Третий — per-IP concurrent (max=2) → reject.
        var third = limiter.TryAcquire(IPAddress.None);
        Assert.That(third.Admit, Is.False,
            "IPAddress.None должен лимитироваться per-IP cap'ом как обычный ключ.");
        Assert.That(third.Status, Is.EqualTo(429));

        limiter.Release(IPAddress.None);
        Assert.That(limiter.TryAcquire(IPAddress.None).Admit, Is.True);
    }

    [Test]
    public void ReleaseWithoutAcquire_NoNegativeTotal()
    {
        var limiter = CreateLimiter(maxTotal: 2, maxPerIp: 2);

        // Release на IP, который никогда не Acquire'ил, не должен даже тронуть _total.
        limiter.Release(Ip(99));
        Assert.That(limiter.TotalActive, Is.EqualTo(0),
            "Release без Acquire не должен трогать _total.");

        // И не должен создавать «бонусные» слоты сверх global cap
        Assert.That(limiter.TryAcquire(Ip(1)).Admit, Is.True);
        Assert.That(limiter.TryAcquire(Ip(2)).Admit, Is.True);
        Assert.That(limiter.TryAcquire(Ip(3)).Admit, Is.False,
            "Release без Acquire не должен создавать «бонусные» слоты сверх global cap.");
    }

    [Test]
    public void HandshakeWindow_ResetsExactlyAtBoundary()
    {
        var window = TimeSpan.FromSeconds(1);
        // A rate of 1 per 1-second window makes any second handshake inside the window a
        // rejection.
        var limiter = CreateLimiter(maxPerIp: 100, maxHandshakesPerWindow: 1, window: window);
        var ip = Ip(1);

        Assert.That(limiter.TryAcquire(ip).Admit, Is.True);

        // Сдвигаем clock на (window - 1 tick) — окно ещё не закончилось
        _now = _now.Add(window).AddTicks(-1);
        // The elapsed time is 9,999,999 ticks, one short of the window's 10,000,000, so the first
        // window is still open.
        Assert.That(limiter.TryAcquire(ip).Admit, Is.False,
            "На (window - 1 tick) счётчик ещё в старом окне — handshake-rate должен отклонить.");

        // На +1 tick (точно window прошло) — окно сбрасывается
        _now = _now.AddTicks(1);
        // Now exactly 10,000,000 ticks have passed since the first handshake, so the window
        // resets. The admit here also requires that the rejected attempt one tick earlier did not
        // restart the window.
        Assert.That(limiter.TryAcquire(ip).Admit, Is.True,
            "Ровно на границе окна (>= window.Ticks) счётчик должен сброситься — admit.");
    }

    [Test]
    public void RejectStatus_503ForGlobal_429ForPerIp()
    {
        // Two separate limiters each isolate one rejection cause. The first TryAcquire on each
        // only fills the cap, and its result is ignored.
        var global = CreateLimiter(maxTotal: 1, maxPerIp: 100);
        global.TryAcquire(Ip(1));
        Assert.That(global.TryAcquire(Ip(2)).Status, Is.EqualTo(503),
            "Global cap → 503.");

        var perIp = CreateLimiter(maxTotal: 100, maxPerIp: 1);
        perIp.TryAcquire(Ip(1));
        Assert.That(perIp.TryAcquire(Ip(1)).Status, Is.EqualTo(429),
            "Per-IP concurrent cap → 429.");
    }
}
