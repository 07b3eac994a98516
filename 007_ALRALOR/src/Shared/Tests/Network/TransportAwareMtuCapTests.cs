/*
 * Tests that WebSocketRelay.IsVirtualEndpoint still tells WebSocket-relay endpoints apart from
 * real UDP peers, and that WorldSnapshotPacker.FitsFinalLimit applies one byte limit whichever
 * transport the endpoint belongs to.
 */
using System.Net;
using NUnit.Framework;
using ALRALOR.Server.Network;

// WS- и UDP-пути подчиняются одному финальному лимиту пакета WorldSnapshot —
// отдельного допуска для WebSocket больше нет.

namespace ALRALOR.Shared.Tests.Network;

[TestFixture]
public class TransportAwareMtuCapTests
{
    [TestCase("127.0.0.1", true)]
    [TestCase("127.0.0.2", true)]
    [TestCase("203.0.113.7", false)]
    public void IsVirtualEndpoint_ClassificationRemainsAvailable(string address, bool expected)
    {
        var endpoint = new IPEndPoint(IPAddress.Parse(address), 50001);

        Assert.That(WebSocketRelay.IsVirtualEndpoint(endpoint), Is.EqualTo(expected));
    }

    [Test]
    public void IsVirtualEndpoint_LowPortAndIpv6RemainNonVirtual()
    {
        Assert.Multiple(() =>
        {
            // Loopback alone is not enough: a port just below VirtualEndpointBasePort is rejected.
            Assert.That(WebSocketRelay.IsVirtualEndpoint(
                new IPEndPoint(IPAddress.Loopback, WebSocketRelay.VirtualEndpointBasePort - 1)),
                Is.False);
            // IPv6 loopback stays non-virtual even with a port above the base.
            Assert.That(WebSocketRelay.IsVirtualEndpoint(
                new IPEndPoint(IPAddress.IPv6Loopback, WebSocketRelay.VirtualEndpointBasePort + 1)),
                Is.False);
            Assert.That(WebSocketRelay.IsVirtualEndpoint(null), Is.False);
        });
    }

    [TestCase(false)]
    [TestCase(true)]
    public void WorldSnapshotFinalLimitIsTransportNeutral(bool webSocket)
    {
        // The endpoint only varies the test case. FitsFinalLimit takes just a byte count, so both
        // runs must give identical answers.
        var endpoint = webSocket
            ? CreateWebSocketEndpoint()
            : new IPEndPoint(IPAddress.Parse("203.0.113.7"), 7777);

        Assert.Multiple(() =>
        {
            Assert.That(endpoint, Is.Not.Null);
            // Boundary trace: 1199 and 1200 fit, 1201 does not, so the limit is inclusive at 1200.
            Assert.That(WorldSnapshotPacker.FitsFinalLimit(1199), Is.True);
            Assert.That(WorldSnapshotPacker.FitsFinalLimit(1200), Is.True);
            Assert.That(WorldSnapshotPacker.FitsFinalLimit(1201), Is.False,
                $"{(webSocket ? "WS" : "UDP")}: допуска x1.1 и отдельного режима больше нет");
        });
    }

    /// <summary>
    /// With the default address this is loopback on port 50001, which the first test classifies as
    /// virtual.
    /// </summary>
    private static IPEndPoint CreateWebSocketEndpoint(string address = "127.0.0.1")
    {
        return new IPEndPoint(IPAddress.Parse(address), 50001);
    }
}
