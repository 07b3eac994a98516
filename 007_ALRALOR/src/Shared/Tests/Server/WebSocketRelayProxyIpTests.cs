/*
 * Checks how WebSocketRelay picks the per-IP key for rate limiting when a forwarded header may
 * carry the real client address. Each test builds a relay on the UdpServer created in Setup, calls
 * ResolveClientIp directly with a header value and a peer endpoint, and compares the returned
 * address. The header is expected to count only when a header name is configured and the peer is
 * trusted. Trust comes from a CIDR allowlist when one is given, and otherwise from the
 * private-or-loopback classification that IsPrivateOrLoopbackPeer exposes and that is tested on
 * its own. Other cases cover null, empty, unparseable and list-style headers, null endpoints,
 * IPv4-mapped peers, and malformed allowlists that must fail in the constructor.
 */
using System;
using ALRALOR.Server.Network;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using System.Net;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Pure-unit тесты резолва per-IP-ключа rate-лимита за reverse proxy.
/// <c>ResolveClientIp</c> не лезет в буфер и не выставляет HTTP — чистая функция
/// над строкой заголовка и <c>RemoteEndPoint</c>, поэтому без <c>RelayRateLimitTestHarness</c>.
/// Закрывает классы:
///   • почему заголовок игнорируется по умолчанию (anti-spoof),
///   • поведение при доверии: доверенный peer vs не доверенный peer,
///   • граничные случаи: null/пустой/мусорный заголовок, null RemoteEndPoint,
///     XFF-список (первый токен).
/// </summary>
[TestFixture]
public class WebSocketRelayProxyIpTests
{
    /// <summary>
    /// The server each relay is built on; null! only silences the nullable warning, because Setup
    /// assigns it before every test.
    /// </summary>
    private ALRALOR.Server.Network.UdpServer _udp = null!;

    [SetUp]
    public void Setup()
    {
        // A new server is made for each test and disposed in TearDown, so relays in different
        // tests never share a UdpServer instance.
        _udp = new ALRALOR.Server.Network.UdpServer(0, NullLogger<ALRALOR.Server.Network.UdpServer>.Instance, IPAddress.Loopback);
    }

    [TearDown]
    public void TearDown()
    {
        // Each test disposes its relay through a using declaration when the test method ends, so
        // the relay is gone before the server it holds is disposed here.
        _udp.Dispose();
    }

    /// <summary>
    /// Every constructor argument except trustedProxyHeader is fixed, so the header name is the
    /// only thing that differs between these relays. Passing null turns header trust off. No CIDR
    /// list is passed, so these relays go down the private-peer path.
    /// </summary>
    private WebSocketRelay CreateRelay(string? trustedProxyHeader) =>
        new(NullLogger<WebSocketRelay>.Instance, _udp, 8080,
            // Все graceful-shutdown/rate-limit/heartbeat — дефолты; тесту важен только header.
            null, 3, 65536, 512, null, 32, null, null, null, 4, 64, 256, 32, 20, null, 4096,
            trustedProxyHeader: trustedProxyHeader);

    /// <summary>
    /// ResolveClientIp returns an IPAddress, so the port plays no part in any assertion and 12345
    /// can be any value.
    /// </summary>
    private static IPEndPoint Remote(string ip) => new(IPAddress.Parse(ip), 12345);

    /// <summary>
    /// Доверенный peer (reverse proxy: nginx в Docker/усиленном self-host, Cloudflare tunnel) —
    /// private-адрес (RFC1918); при включённом доверии forwarded-заголовок принимается.
    /// </summary>
    private static IPEndPoint TrustedProxyPeer() => Remote("10.0.0.5");

    [Test]
    public void TrustOff_IgnoresForwardedHeader_UsesRemoteEndpoint()
    {
        using var relay = CreateRelay(trustedProxyHeader: null);
        var resolved = relay.ResolveClientIp("1.2.3.4", Remote("9.9.9.9"));
        Assert.That(resolved, Is.EqualTo(IPAddress.Parse("9.9.9.9")),
            "При выключенном доверии forwarded-заголовок не должен влиять на ключ (anti-spoof).");
    }

    [Test]
    public void TrustOn_TrustedPeer_ValidForwarded_UsesHeaderIp()
    {
        using var relay = CreateRelay(trustedProxyHeader: "X-Real-IP");
        var resolved = relay.ResolveClientIp("1.2.3.4", TrustedProxyPeer());
        Assert.That(resolved, Is.EqualTo(IPAddress.Parse("1.2.3.4")),
            "За доверенным прокси (private peer) per-IP ключ — реальный IP браузера из заголовка.");
    }

    [Test]
    public void TrustOn_TrustedPeer_EmptyForwarded_FallsBackToRemoteEndpoint()
    {
        using var relay = CreateRelay(trustedProxyHeader: "X-Real-IP");
        Assert.That(relay.ResolveClientIp(null, TrustedProxyPeer()),
            Is.EqualTo(IPAddress.Parse("10.0.0.5")),
            "null-заголовок → fallback RemoteEndPoint.");
        Assert.That(relay.ResolveClientIp(string.Empty, TrustedProxyPeer()),
            Is.EqualTo(IPAddress.Parse("10.0.0.5")),
            "пустой заголовок → fallback RemoteEndPoint.");
    }

    [Test]
    public void TrustOn_TrustedPeer_GarbageForwarded_FallsBackToRemoteEndpoint()
    {
        using var relay = CreateRelay(trustedProxyHeader: "X-Real-IP");
        // "not-an-ip" cannot be parsed, so the key falls back to the trusted peer itself and no
        // value from the header is used.
        var resolved = relay.ResolveClientIp("not-an-ip", TrustedProxyPeer());
        Assert.That(resolved, Is.EqualTo(IPAddress.Parse("10.0.0.5")),
            "Нераспарсенный заголовок → безопасный fallback на RemoteEndPoint.");
    }

    [Test]
    public void TrustOn_TrustedPeer_XffStyleList_TakesFirstToken()
    {
        using var relay = CreateRelay(trustedProxyHeader: "X-Real-IP");
        var resolved = relay.ResolveClientIp("1.2.3.4, 10.0.0.1", TrustedProxyPeer());
        Assert.That(resolved, Is.EqualTo(IPAddress.Parse("1.2.3.4")),
            "В XFF-стиле «client, proxy1» реальный клиент — самый левый токен.");
    }

    [Test]
    public void TrustOff_NullRemoteEndpoint_ReturnsNone()
    {
        using var relay = CreateRelay(trustedProxyHeader: null);
        // With no header and no endpoint there is nothing to key on. The expected result is the
        // IPAddress.None value, so the caller gets a non-null address instead of an exception.
        var resolved = relay.ResolveClientIp(null, null);
        Assert.That(resolved, Is.EqualTo(IPAddress.None),
            "null RemoteEndPoint при выключенном доверии → IPAddress.None без исключения.");
    }

    // --- anti-spoof: доверяем forwarded-заголовку ТОЛЬКО от доверенного peer ---

    [Test]
    public void TrustOn_PublicPeer_IgnoresForwardedHeader_UsesPublicPeer()
    {
        // Прямое подключение к :8080 с поддельным forwarded-заголовком от публичного peer
        // → ключ по публичному peer, а не по заголовку.
        using var relay = CreateRelay(trustedProxyHeader: "X-Real-IP");
        var resolved = relay.ResolveClientIp("1.2.3.4", Remote("8.8.8.8"));
        Assert.That(resolved,
            Is.EqualTo(IPAddress.Parse("8.8.8.8")),
            "Публичный peer → forwarded ИГНОРируется, ключ по публичному peer (anti-spoof).");
    }

    [Test]
    public void TrustOn_PrivatePeer_UsesHeaderIp()
    {
        using var relay = CreateRelay(trustedProxyHeader: "X-Real-IP");
        // RFC1918 (co-located за nginx в Compose) и loopback (self-host за Cloudflare tunnel) — доверяем.
        Assert.That(relay.ResolveClientIp("1.2.3.4", Remote("10.0.0.5")), Is.EqualTo(IPAddress.Parse("1.2.3.4")),
            "RFC1918 peer → доверяем header'у.");
        Assert.That(relay.ResolveClientIp("1.2.3.4", Remote("127.0.0.1")), Is.EqualTo(IPAddress.Parse("1.2.3.4")),
            "loopback peer → доверяем header'у.");
    }

    [TestCase("127.0.0.1", true,  TestName = "IsPrivateOrLoopbackPeer_IPv4Loopback_True")]
    [TestCase("10.0.0.5", true,   TestName = "IsPrivateOrLoopbackPeer_10_8_True")]
    [TestCase("10.255.255.255", true, TestName = "IsPrivateOrLoopbackPeer_10_8_Upper_True")]
    [TestCase("172.16.0.1", true, TestName = "IsPrivateOrLoopbackPeer_172_16_True")]
    [TestCase("172.31.255.255", true, TestName = "IsPrivateOrLoopbackPeer_172_31_True")]
    [TestCase("172.15.0.1", false, TestName = "IsPrivateOrLoopbackPeer_172_15_Public_False")]
    [TestCase("172.32.0.1", false, TestName = "IsPrivateOrLoopbackPeer_172_32_Public_False")]
    [TestCase("192.168.1.10", true, TestName = "IsPrivateOrLoopbackPeer_192_168_True")]
    [TestCase("169.254.1.1", true, TestName = "IsPrivateOrLoopbackPeer_IPv4LinkLocal_True")]
    [TestCase("8.8.8.8", false,   TestName = "IsPrivateOrLoopbackPeer_PublicV4_False")]
    [TestCase("1.2.3.4", false,   TestName = "IsPrivateOrLoopbackPeer_PublicV4_2_False")]
    [TestCase("::1", true,        TestName = "IsPrivateOrLoopbackPeer_IPv6Loopback_True")]
    [TestCase("fc00::1", true, TestName = "IsPrivateOrLoopbackPeer_IPv6Ula_fc_True")]
    [TestCase("fd12:3456:789a::1", true, TestName = "IsPrivateOrLoopbackPeer_IPv6Ula_fd_True")]
    [TestCase("fe80::1", true, TestName = "IsPrivateOrLoopbackPeer_IPv6LinkLocal_True")]
    [TestCase("2001:4860:4860::8888", false, TestName = "IsPrivateOrLoopbackPeer_PublicV6_False")]
    public void IsPrivateOrLoopbackPeer_ClassifiesAddress(string ip, bool expected)
    {
        // The method is static, so classifying an address needs no relay instance and no
        // configuration.
        Assert.That(WebSocketRelay.IsPrivateOrLoopbackPeer(IPAddress.Parse(ip)), Is.EqualTo(expected));
    }

    [Test]
    public void IsPrivateOrLoopbackPeer_Null_ReturnsFalse()
    {
        // A missing peer is expected to be classified as untrusted instead of causing an
        // exception.
        Assert.That(WebSocketRelay.IsPrivateOrLoopbackPeer(null), Is.False,
            "null peer → не доверенный (заголовку доверять нельзя).");
    }

    // --- строгий CIDR-allowlist доверенных peer ---
    // При CIDR-allowlist доверяем forwarded-заголовку только если peer попадает в одну из
    // заданных сетей. Эвристика private-диапазонов остаётся fallbackом когда CIDR не задан.

    private WebSocketRelay CreateRelayWithCidr(string? header, string? cidr) =>
        new(NullLogger<WebSocketRelay>.Instance, _udp, 8080,
            null, 3, 65536, 512, null, 32, null, null, null, 4, 64, 256, 32, 20, null, 4096,
            trustedProxyHeader: header,
            trustedProxyPeerCidrList: cidr);

    [Test]
    public void Cidr_PeerInsideAllowlist_UsesHeaderIp_PeerOutside_IgnoresHeader()
    {
        using var relay = CreateRelayWithCidr("X-Real-IP", cidr: "10.1.0.0/16");
        // peer 10.1.2.3 ∈ 10.1.0.0/16 → доверяем header'у
        Assert.That(relay.ResolveClientIp("1.2.3.4", Remote("10.1.2.3")),
            Is.EqualTo(IPAddress.Parse("1.2.3.4")),
            "peer внутри CIDR-allowlist → доверяем forwarded-заголовку.");
        // peer 10.2.0.5 вне allowlist (untrusted co-located) — private, но НЕ в allowlist
        Assert.That(relay.ResolveClientIp("1.2.3.4", Remote("10.2.0.5")),
            Is.EqualTo(IPAddress.Parse("10.2.0.5")),
            "private peer ВНЕ CIDR-allowlist → header игнорируется (anti-spoof co-located контейнера).");
    }

    [Test]
    public void Cidr_Empty_FallsBackToPrivatePeerHeuristic()
    {
        using var relay = CreateRelayWithCidr("X-Real-IP", cidr: null);
        // CIDR не задан → эвристика IsPrivateOrLoopbackPeer.
        Assert.That(relay.ResolveClientIp("1.2.3.4", Remote("10.2.0.5")),
            Is.EqualTo(IPAddress.Parse("1.2.3.4")),
            "CIDR не задан → private peer доверяется по эвристике (regression).");
        // This case covers the other side of the heuristic: a public peer stays the key even
        // though the header is valid.
        Assert.That(relay.ResolveClientIp("1.2.3.4", Remote("8.8.8.8")),
            Is.EqualTo(IPAddress.Parse("8.8.8.8")),
            "CIDR не задан → public peer не доверяется (regression).");
    }

    [Test]
    public void Cidr_InvalidEntry_ThrowsAtConstruction_FailClosed()
    {
        // A malformed entry must throw InvalidOperationException from the constructor. Falling
        // back to the heuristic instead would widen trust to every private peer.
        Assert.Throws<InvalidOperationException>(() =>
            CreateRelayWithCidr("X-Real-IP", cidr: "not-a-cidr"),
            "невалидный CIDR в заданном allowlist должен ронять конструктор (fail-closed), не откатываться на эвристику.");
    }

    [Test]
    public void Cidr_PartiallyInvalid_ThrowsAtConstruction_FailClosed()
    {
        Assert.Throws<InvalidOperationException>(() =>
            CreateRelayWithCidr("X-Real-IP", cidr: "10.1.0.0/16,not-a-cidr"),
            "битая запись в allowlist должна ронять конструктор, даже если другая валидна.");
    }

    // --- нормализация IPv4-mapped peer ---
    // Dual-stack listener отдаёт peer как IPv4-mapped IPv6 (::ffff:10.x.x.x); после нормализации
    // в IPv4 peer сравнивается с allowlist и эвристикой как обычный IPv4.

    [Test]
    public void Cidr_IPv4MappedPeerInsideAllowlist_UsesHeaderIp()
    {
        using var relay = CreateRelayWithCidr("X-Real-IP", cidr: "10.1.0.0/16");
        // peer приходит как IPv4-mapped IPv6 (::ffff:10.1.2.3) — нормализация в IPv4 даёт 10.1.2.3 ∈ 10.1.0.0/16.
        var resolved = relay.ResolveClientIp("1.2.3.4", Remote("::ffff:10.1.2.3"));
        Assert.That(resolved,
            Is.EqualTo(IPAddress.Parse("1.2.3.4")),
            "IPv4-mapped peer внутри CIDR (::ffff:10.1.2.3 ∈ 10.1.0.0/16) → нормализован → header используется.");
    }

    [Test]
    public void Cidr_IPv4MappedPublicPeerOutsideAllowlist_IgnoresHeader()
    {
        using var relay = CreateRelayWithCidr("X-Real-IP", cidr: "10.1.0.0/16");
        var resolved = relay.ResolveClientIp("1.2.3.4", Remote("::ffff:8.8.8.8"));
        Assert.That(resolved,
            Is.EqualTo(IPAddress.Parse("8.8.8.8")),
            "IPv4-mapped публичный peer вне CIDR → header игнорируется, ключ по нормализованному peer.");
    }

    [Test]
    public void NoCidr_IPv4MappedPrivatePeer_UsesHeaderIp()
    {
        using var relay = CreateRelay(trustedProxyHeader: "X-Real-IP"); // CIDR пустой → эвристика
        var resolved = relay.ResolveClientIp("1.2.3.4", Remote("::ffff:10.0.0.5"));
        Assert.That(resolved,
            Is.EqualTo(IPAddress.Parse("1.2.3.4")),
            "IPv4-mapped private peer (::ffff:10.0.0.5) → нормализован → private-эвристика → header используется.");
    }

    [Test]
    public void NoCidr_IPv4MappedLoopbackPeer_UsesHeaderIp()
    {
        using var relay = CreateRelay(trustedProxyHeader: "X-Real-IP"); // CIDR пустой → эвристика
        var resolved = relay.ResolveClientIp("1.2.3.4", Remote("::ffff:127.0.0.1"));
        Assert.That(resolved,
            Is.EqualTo(IPAddress.Parse("1.2.3.4")),
            "IPv4-mapped loopback (::ffff:127.0.0.1) → нормализован → loopback-trust → header используется.");
    }

    /// <summary>
    /// Each mapped address must be classified exactly like its plain IPv4 counterpart in the
    /// earlier cases.
    /// </summary>
    [TestCase("::ffff:10.0.0.5", true,   TestName = "IsPrivateOrLoopbackPeer_IPv4Mapped_10_8_True")]
    [TestCase("::ffff:127.0.0.1", true,  TestName = "IsPrivateOrLoopbackPeer_IPv4Mapped_Loopback_True")]
    [TestCase("::ffff:192.168.1.10", true, TestName = "IsPrivateOrLoopbackPeer_IPv4Mapped_192_168_True")]
    [TestCase("::ffff:8.8.8.8", false,   TestName = "IsPrivateOrLoopbackPeer_IPv4Mapped_Public_False")]
    public void IsPrivateOrLoopbackPeer_NormalizesIPv4Mapped(string ip, bool expected)
    {
        Assert.That(WebSocketRelay.IsPrivateOrLoopbackPeer(IPAddress.Parse(ip)), Is.EqualTo(expected));
    }
}
