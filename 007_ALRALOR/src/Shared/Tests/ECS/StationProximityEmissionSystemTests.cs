/*
 * Tests pin down how StationProximityEmissionSystem.DrainForPlayer drains a player's queued
 * proximity events. For each pending event it sends one serialized ServerMessageProto to the
 * player's PlayerOwned id through the delegate given to its constructor, awaiting each send before
 * starting the next. Each test gets a fresh GameContext and seeds an entity, usually through
 * MakePlayerWithEvents. A fake delegate records (clientId, bytes) pairs or counts overlapping
 * calls, and the test then checks the returned count, the decoded messages and what is left in
 * PendingEvents. A zero ServerTimeMs is stamped with the server time passed to the drain and a
 * nonzero one is kept. A guard exit sends nothing and leaves the queue untouched.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Proto;
using StationProximityEventType = ALRALOR.Shared.ECS.Components.StationProximityEventType;

namespace ALRALOR.Shared.Tests.ECS;

using Math = System.Math;

/// <summary>
/// Контракт emission-субсистемы StationProximitySystem'ы. DrainForPlayer — per-player вызов
/// с КОНКРЕТНЫМ clientId, который await-ит КАЖДЫЙ send последовательно.
/// oneof-имя ServerMessageProto.StationProximityEvent НЕ совпадает с полем-коллекцией
/// StationProximityComponent.PendingEvents.
/// </summary>
[TestFixture]
public class StationProximityEmissionSystemTests
{
    /// <summary>
    /// Replaced in Setup before every test, so no entity or queue state carries from one test to
    /// the next.
    /// </summary>
    private GameContext _context = null!;
    /// <summary>
    /// Passed to every drain as serverNowMs. It is nonzero and differs from the preset 999, so a
    /// stamped event and a kept one can be told apart after decoding.
    /// </summary>
    private const double ServerNowMs = 1_234_567d;

    [SetUp]
    public void Setup()
    {
        _context = new GameContext();
    }

    [TearDown]
    public void TearDown()
    {
        // Removes every entity the test created from the context.
        _context.DestroyAllEntities();
    }

    /// <summary>
    /// Gives the entity both PlayerOwned and StationProximity so it passes the drain's guards, then
    /// queues the events in argument order. Tests index sent[0] and sent[1] on the assumption that
    /// sends follow this order.
    /// </summary>
    private GameEntity MakePlayerWithEvents(int playerId, params StationProximityEvent[] events)
    {
        var player = _context.CreateEntity();
        player.AddPlayerOwned(playerId);
        // The per-station state dictionary starts empty; these tests only exercise PendingEvents.
        player.AddStationProximity(new Dictionary<int, StationProximityState>());
        foreach (var evt in events)
            player.stationProximity.PendingEvents.Add(evt);
        return player;
    }

    /// <summary>
    /// Один PendingEvent → ровно один await-нутый send. ClientId совпадает с PlayerOwned игрока.
    /// </summary>
    [Test]
    public async Task DrainForPlayer_DispatchesOneMessagePerPendingEvent_ToOwnerClientId()
    {
        // Records every dispatch in call order so the tests can check the target id and decode the
        // payload.
        var sent = new List<(uint clientId, byte[] bytes)>();
        var system = new StationProximityEmissionSystem((id, bytes) =>
        {
            sent.Add((id, bytes));
            // Returns an already completed task, so each send finishes immediately; overlapping
            // sends are covered by a separate test.
            return Task.CompletedTask;
        });

        var player = MakePlayerWithEvents(7,
            new StationProximityEvent
            {
                StationId = 1,
                EventType = StationProximityEventType.WelcomeApproach,
                ServerTimeMs = ServerNowMs
            },
            new StationProximityEvent
            {
                StationId = 1,
                EventType = StationProximityEventType.CommunicationApproach,
                ServerTimeMs = ServerNowMs
            });

        // The return value is the number of events drained: two queued events give 2.
        int count = await system.DrainForPlayer(player, ServerNowMs);

        Assert.That(count, Is.EqualTo(2));
        Assert.That(sent.Count, Is.EqualTo(2), "одно событие = один ServerMessageProto (oneof)");
        // The owner id was added as int 7 and arrives as uint, hence the comparison with 7u.
        Assert.That(sent[0].clientId, Is.EqualTo(7u));
        Assert.That(sent[1].clientId, Is.EqualTo(7u));
    }

    [Test]
    public async Task DrainForPlayer_ClearsPendingEvents_NoLeak()
    {
        var sent = new List<(uint clientId, byte[] bytes)>();
        var system = new StationProximityEmissionSystem((id, bytes) =>
        {
            sent.Add((id, bytes));
            return Task.CompletedTask;
        });

        var player = MakePlayerWithEvents(3,
            new StationProximityEvent
            {
                StationId = 2,
                EventType = StationProximityEventType.WelcomeApproach,
                ServerTimeMs = ServerNowMs
            });

        // This test ignores the returned count and only checks that the queue was emptied.
        await system.DrainForPlayer(player, ServerNowMs);

        Assert.That(player.stationProximity.PendingEvents.Count, Is.EqualTo(0),
            "PendingEvents должен очищаться после dispatch (no-leak)");
    }

    /// <summary>
    /// Mode B: ServerTimeMs=0 в компоненте → emission штампует текущим serverNowMs.
    /// </summary>
    [Test]
    public async Task DrainForPlayer_StampsServerTimeMs_ForModeBZeroEvents()
    {
        var sent = new List<(uint clientId, byte[] bytes)>();
        var system = new StationProximityEmissionSystem((id, bytes) =>
        {
            sent.Add((id, bytes));
            return Task.CompletedTask;
        });

        var player = MakePlayerWithEvents(5,
            new StationProximityEvent
            {
                StationId = 1,
                EventType = StationProximityEventType.CommunicationApproach,
                ServerTimeMs = 0d  // Mode B: proximity-system не знает serverNowMs → 0
            });

        // The event was queued with ServerTimeMs 0, so the drain has to fill in the time.
        await system.DrainForPlayer(player, ServerNowMs);

        Assert.That(sent.Count, Is.EqualTo(1));
        // Parses the sent bytes back into a message to confirm it selects the
        // StationProximityEvent oneof case and carries the stamped time.
        var decoded = ServerMessageProto.Parser.ParseFrom(sent[0].bytes);
        Assert.That(decoded.MessageCase,
            Is.EqualTo(ServerMessageProto.MessageOneofCase.StationProximityEvent));
        Assert.That(decoded.StationProximityEvent.ServerTimeMs,
            Is.EqualTo(ServerNowMs),
            "Mode B событие с ServerTimeMs=0 должно штамповаться serverNowMs при emission");
    }

    /// <summary>
    /// Mode A-сервер: уже отштампованный serverTime НЕ перезаписывается.
    /// </summary>
    [Test]
    public async Task DrainForPlayer_DoesNotOverwriteServerTimeMs_ForAlreadyStampedEvents()
    {
        var sent = new List<(uint clientId, byte[] bytes)>();
        var system = new StationProximityEmissionSystem((id, bytes) =>
        {
            sent.Add((id, bytes));
            return Task.CompletedTask;
        });

        var player = MakePlayerWithEvents(8,
            new StationProximityEvent
            {
                StationId = 1,
                EventType = StationProximityEventType.CommunicationApproach,
                ServerTimeMs = 0d
            },
            new StationProximityEvent
            {
                StationId = 2,
                EventType = StationProximityEventType.WelcomeApproach,
                ServerTimeMs = 999d
            });

        // Mixes a zero-time and a preset-time event in one drain to show that stamping is decided
        // per event.
        await system.DrainForPlayer(player, ServerNowMs);

        Assert.That(sent.Count, Is.EqualTo(2));
        var first = ServerMessageProto.Parser.ParseFrom(sent[0].bytes);
        // The first event had 0, so it is sent with 1_234_567.
        Assert.That(first.StationProximityEvent.ServerTimeMs, Is.EqualTo(ServerNowMs),
            "Mode B (ServerTimeMs=0) штампуется serverNowMs");
        var second = ServerMessageProto.Parser.ParseFrom(sent[1].bytes);
        // The second event already had 999, so it is sent unchanged.
        Assert.That(second.StationProximityEvent.ServerTimeMs, Is.EqualTo(999.0),
            "Mode A (уже отштамповано) НЕ перезаписывается serverNowMs");
    }

    /// <summary>
    /// Guard-выход (нет PlayerOwned/StationProximity/PendingEvents) → 0 отправок, и Clear() НЕ
    /// вызывается (pending-события не обрабатываем при невалидном состоянии — безопасно не трогать).
    /// </summary>
    [Test]
    public async Task DrainForPlayer_PreservesPendingEvents_OnGuardExit()
    {
        var sent = new List<(uint clientId, byte[] bytes)>();
        var system = new StationProximityEmissionSystem((id, bytes) =>
        {
            sent.Add((id, bytes));
            return Task.CompletedTask;
        });

        // player без PlayerOwned — но с PendingEvents (test-only конструкция).
        var noOwner = _context.CreateEntity();
        // StationProximity is added but PlayerOwned is not, so the drain has no client id to send
        // to.
        noOwner.AddStationProximity(new Dictionary<int, StationProximityState>());
        noOwner.stationProximity.PendingEvents.Add(new StationProximityEvent
        {
            StationId = 1,
            EventType = StationProximityEventType.WelcomeApproach
        });

        int count = await system.DrainForPlayer(noOwner, ServerNowMs);

        Assert.That(count, Is.EqualTo(0));
        Assert.That(sent.Count, Is.EqualTo(0), "guard-выход → ни одного dispatch");
        // The queue still holds its single event, so a later drain on a valid entity could still
        // deliver it.
        Assert.That(noOwner.stationProximity.PendingEvents.Count, Is.EqualTo(1),
            "Clear() НЕ вызван при guard-выходе — события не потеряны");
    }

    [Test]
    public async Task DrainForPlayer_NoOp_WhenNoPlayerOwnedOrEmptyPending()
    {
        var sent = new List<(uint clientId, byte[] bytes)>();
        var system = new StationProximityEmissionSystem((id, bytes) =>
        {
            sent.Add((id, bytes));
            return Task.CompletedTask;
        });

        // A null entity yields 0 rather than an exception.
        Assert.That(await system.DrainForPlayer(null!, ServerNowMs), Is.EqualTo(0));

        // player без PlayerOwned
        var noOwner = _context.CreateEntity();
        noOwner.AddStationProximity(new Dictionary<int, StationProximityState>());
        noOwner.stationProximity.PendingEvents.Add(new StationProximityEvent { StationId = 1 });
        Assert.That(await system.DrainForPlayer(noOwner, ServerNowMs), Is.EqualTo(0));

        // player без StationProximity
        var noProximity = _context.CreateEntity();
        noProximity.AddPlayerOwned(9);
        // With no StationProximity there is no queue to read, and the result is still 0.
        Assert.That(await system.DrainForPlayer(noProximity, ServerNowMs), Is.EqualTo(0));

        // player с пустым PendingEvents
        var empty = _context.CreateEntity();
        empty.AddPlayerOwned(11);
        empty.AddStationProximity(new Dictionary<int, StationProximityState>());
        // Both components are present but the queue is empty, so nothing is sent and 0 is
        // returned.
        Assert.That(await system.DrainForPlayer(empty, ServerNowMs), Is.EqualTo(0));

        Assert.That(sent.Count, Is.EqualTo(0), "ни одного dispatch при guard-условиях");
    }

    /// <summary>
    /// Send'ы await-ятся ПОСЛЕДОВАТЕЛЬНО — ни одного concurrent send на том же сокете.
    /// Фейк-диспатч считает одновременные in-flight; максимум должен быть 1.
    /// Кейс фейка: ДВА одновременных in-flight send = сериализация сломана.
    /// </summary>
    [Test]
    public async Task DrainForPlayer_SerializesSends_NoConcurrentDispatch()
    {
        // Shared between every invocation of the fake. inFlight counts sends that are currently
        // running, and maxInFlight keeps the highest value seen.
        int inFlight = 0;
        int maxInFlight = 0;
        int dispatched = 0;

        var system = new StationProximityEmissionSystem(async (id, bytes) =>
        {
            // Interlocked is used because, if sends were started without being awaited, their
            // continuations could run at the same time on pool threads.
            int now = Interlocked.Increment(ref inFlight);
            maxInFlight = Math.Max(maxInFlight, now);
            // maxInFlight is updated before this throw, so overlap shows up in the later assertion
            // even if the exception from an unawaited send never reaches the test.
            if (now > 1)
                throw new InvalidOperationException("concurrent send! (fire-and-forget регрессия — несериализованный SendAsync на сокете)");

            // Yielding makes the delegate return an unfinished task, so a caller that did not
            // await it would start the next send while this one is still counted as in flight.
            await Task.Yield();   // имитация async-блокировки (ждём полного send'а на сокете)

            Interlocked.Decrement(ref inFlight);
            Interlocked.Increment(ref dispatched);
        });

        var player = MakePlayerWithEvents(42,
            new StationProximityEvent { StationId = 1, EventType = StationProximityEventType.WelcomeApproach, ServerTimeMs = ServerNowMs },
            new StationProximityEvent { StationId = 1, EventType = StationProximityEventType.CommunicationApproach, ServerTimeMs = ServerNowMs },
            new StationProximityEvent { StationId = 2, EventType = StationProximityEventType.WelcomeApproach, ServerTimeMs = ServerNowMs });

        int count = await system.DrainForPlayer(player, ServerNowMs);

        Assert.That(count, Is.EqualTo(3), "все 3 события задренированы");
        // dispatched counts finished sends; reaching 3 before DrainForPlayer returns means every
        // send was awaited to completion.
        Assert.That(dispatched, Is.EqualTo(3), "все 3 send'а завершились (await каждого)");
        Assert.That(maxInFlight, Is.EqualTo(1),
            "не более одного одновременного send'а — сериализация (защита от concurrent webSocket.SendAsync)");
        Assert.That(player.stationProximity.PendingEvents.Count, Is.EqualTo(0),
            "PendingEvents очищен после сериального drain (no-leak)");
    }

    [Test]
    public void Constructor_ThrowsOnNullDispatch()
    {
        // A null dispatch delegate is rejected when the system is constructed, not at the first
        // send.
        Assert.Throws<ArgumentNullException>(() => new StationProximityEmissionSystem(null!));
    }
}
