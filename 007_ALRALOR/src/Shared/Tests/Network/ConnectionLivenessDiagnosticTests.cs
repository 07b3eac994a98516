using System.Net;
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using ALRALOR.Shared.Network;

namespace ALRALOR.Shared.Tests.Network;

/// <summary>
/// Проверяет чистку соединений в ConnectionManager: accepted-соединения
/// живут 60с grace по LastSeenUtc, unaccepted удаляются по переданному timeout,
/// а RemoveConnection(endpoint) снимает соединение напрямую и идемпотентен.
/// </summary>
[TestFixture]
public class ConnectionLivenessDiagnosticTests
{
    /// <summary>
    /// A new instance is made for each test and uses the real clock. Tests that need controlled
    /// time build their own instance.
    /// </summary>
    private ConnectionManager _cm = null!;

    [SetUp]
    public void Setup()
    {
        _cm = new ConnectionManager(NullLogger.Instance, networkStats: null);
    }

    [Test]
    public void AcceptedConnection_FreshLastSeen_SurvivesAggressiveCleanup()
    {
        var endpoint = new IPEndPoint(IPAddress.Loopback, 50001);
        // Accepted connections get a fixed 60 s grace on LastSeenUtc in place of the passed
        // timeout, so a 1 ms timeout must not drop one that was just seen.
        _cm.UpdateClient(endpoint).IsAccepted = true;

        _cm.RemoveStaleConnections(TimeSpan.FromMilliseconds(1));

        Assert.That(_cm.GetClient(endpoint), Is.Not.Null,
            "accepted-соединение со свежим LastSeenUtc должно пережить агрессивную чистку (60с grace)");
    }

    [Test]
    public void UnacceptedConnection_RemovedByPassedTimeout()
    {
        var endpoint = new IPEndPoint(IPAddress.Loopback, 50002);
        _cm.UpdateClient(endpoint);

        // The 5 ms sleep makes the connection older than the 1 ms timeout. Without it, cleanup
        // could run in the same clock tick and keep the connection.
        Thread.Sleep(5);
        _cm.RemoveStaleConnections(TimeSpan.FromMilliseconds(1));

        Assert.That(_cm.GetClient(endpoint), Is.Null,
            "unaccepted-соединение должно удаляться по переданному timeout");
    }

    /// <summary>
    /// Прямой remove-by-endpoint метод нужен для снятия соединения при закрытии WS
    /// без ожидания таймера cleanup'а. Проверяется структурно по публичному контракту.
    /// </summary>
    [Test]
    public void S1_ConnectionManager_HasDirectRemoveByEndpoint()
    {
        // Reflection pins the public contract: a method named RemoveConnection taking exactly one
        // IPEndPoint.
        var hasRemoveByEndpoint = typeof(ConnectionManager).GetMethods()
            .Any(m => m.Name == "RemoveConnection"
                   && m.GetParameters().Length == 1
                   && m.GetParameters()[0].ParameterType == typeof(IPEndPoint));

        Assert.That(hasRemoveByEndpoint, Is.True,
            "S1 добавил RemoveConnection(endpoint) для детерминированного снятия при WS-close");
    }

    // ─── S1: RemoveStaleConnections grace (60s accepted) ────────────────

    /// <summary>
    /// accepted-соединение с LastSeenUtc старше 60s grace удаляется чисткой.
    /// </summary>
    [Test]
    public void S1_AcceptedConnection_AgedBeyond60s_IsReaped_DeterministicClock()
    {
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The clock delegate captures the local now, so reassigning it moves the manager's time
        // without sleeping.
        var cm = new ConnectionManager(NullLogger.Instance,
            utcNow: () => now, networkStats: null);

        var endpoint = new IPEndPoint(IPAddress.Loopback, 50010);
        cm.UpdateClient(endpoint).IsAccepted = true;

        // 61 s is one second past the 60 s grace, so the accepted connection counts as stale.
        now = now.AddSeconds(61);
        cm.RemoveStaleConnections(TimeSpan.FromSeconds(5));

        Assert.That(cm.GetClient(endpoint), Is.Null,
            "accepted-соединение старше 60с должно реапаться (детерминированно, без sleep)");
    }

    /// <summary>
    /// accepted-соединение с LastSeenUtc в пределах 60s grace переживает чистку
    /// даже при меньшем переданном timeout.
    /// </summary>
    [Test]
    public void S1_AcceptedConnection_Within60s_NotReaped_DeterministicClock()
    {
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var cm = new ConnectionManager(NullLogger.Instance,
            utcNow: () => now, networkStats: null);

        var endpoint = new IPEndPoint(IPAddress.Loopback, 50011);
        cm.UpdateClient(endpoint).IsAccepted = true;

        // 59 s is past the 5 s timeout but inside the 60 s grace. This shows the passed timeout
        // does not govern accepted connections.
        now = now.AddSeconds(59);
        cm.RemoveStaleConnections(TimeSpan.FromSeconds(5));

        Assert.That(cm.GetClient(endpoint), Is.Not.Null,
            "accepted-соединение моложе 60с сохраняется");
    }

    // ─── S1: RemoveConnection(endpoint) ───────────────

    /// <summary>
    /// RemoveConnection(endpoint) снимает соединение и возвращает его;
    /// повторный вызов для того же endpoint возвращает null.
    /// </summary>
    [Test]
    public void S1_RemoveConnection_Idempotent_SecondCallIsNoOp()
    {
        var endpoint = new IPEndPoint(IPAddress.Loopback, 50020);
        var conn = _cm.UpdateClient(endpoint);

        var first = _cm.RemoveConnection(endpoint);
        var second = _cm.RemoveConnection(endpoint);

        Assert.That(first, Is.Not.Null);
        // A matching ClientId shows the removed object is the one that was registered.
        Assert.That(first!.ClientId, Is.EqualTo(conn.ClientId));
        Assert.That(second, Is.Null,
            "повторное снятие уже удалённого endpoint — no-op");
        Assert.That(_cm.GetClient(endpoint), Is.Null);
    }

    /// <summary>
    /// RemoveConnection для неизвестного endpoint возвращает null
    /// — идемпотентный no-op.
    /// </summary>
    [Test]
    public void S1_RemoveConnection_UnknownEndpoint_ReturnsNull()
    {
        var unknown = new IPEndPoint(IPAddress.Loopback, 59999);
        // This port is never registered on the fresh manager, so removal must return null rather
        // than throw.
        Assert.That(_cm.RemoveConnection(unknown), Is.Null);
    }
}
