/*
 * Integration tests for the server's F2 traffic, driven through an in-process F2ProtocolStack.
 * Each test builds a fresh stack, connects clients, advances ticks and then inspects the
 * ServerMessageProto list that the stack records for each endpoint. Some tests bypass the stack
 * and call the wire builders directly: F2FlightWire.Build and Place, F2TransitionWire.Pack, and
 * the UDP and WebSocket senders. On the receive side they drive F2FlightScheduleIngest and
 * F2ShipReadoutModel. The helper Ticks must follow Connect or RequestSwitch before To() is read,
 * because messages only reach the record after a tick and a flush.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Network.F2;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal;
using Google.Protobuf;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Network;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// F2 в быту: начальное принятие несёт F2-привязку, привязка только в продвигающих сообщениях,
/// описание один раз на SHA и соединение, данные только своего борта, сборка без изменения ядра,
/// дроссель показаний, предел надёжного сообщения 65 536 Б, ack без обрезки тика,
/// сопутствующее по обоим транспортам и события переходов.
/// </summary>
[TestFixture, Category("Integration")]
public sealed class F2FlightWireTests
{
    /// <summary>
    /// The stack under test, created anew by each test that needs one and disposed in TearDown. It
    /// is shared by Ticks and the Advancing checks.
    /// </summary>
    F2ProtocolStack _s;

    /// <summary>
    /// The null-conditional call is needed because the companion and transition tests never assign
    /// _s.
    /// </summary>
    [TearDown] public void TearDown() => _s?.Dispose();

    /// <summary>
    /// Runs twice so the first acceptance is shown to carry the F2 binding both with and without a
    /// control-context provider on the UDP server.
    /// </summary>
    [TestCase(true), TestCase(false)] public async Task FirstAcceptanceCarriesF2BindingAndEnablesReadout(bool transportProvider)
    {
        _s = new F2ProtocolStack("catalog", 56490);
        // Clearing the provider leaves the binding to come from the acceptance path alone.
        if(!transportProvider) _s.Udp.ControlContextProvider = null;
        var c = await _s.Connect("websocket");
        var accepted = _s.To(c.Endpoint);
        Assert.That(accepted[0].ConnectionAccepted, Is.Not.Null);
        var context = accepted[0].ControlContext;
        Assert.That(context?.F2, Is.Not.Null, "первое принятие само несёт F2-привязку");
        // The context in the wire message must match the one the stack stored on the connection.
        Assert.That(context, Is.EqualTo(c.ControlContext));
        var descriptor = accepted.First(m => m.F2ShipDescriptor != null).F2ShipDescriptor;
        Assert.That(descriptor.DescriptorSha256, Is.EqualTo(context!.F2.DescriptorSha256));
        var flightIngest = new F2FlightScheduleIngest();
        var model = new F2ShipReadoutModel();
        // The readout model is fed the parsed descriptor bytes together with an ingest that has
        // seen nothing yet.
        model.Update(context.F2 != null, F2ShipDescriptorProto.Parser.ParseFrom(descriptor.Descriptor_), flightIngest, new F2HudDisplayConfig());
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Waiting)); // расписания ещё нет
        Ticks(10);
        // Snapshots and owner companions are both routed into the ingest, because the schedule and
        // readout may arrive by either route.
        foreach (var message in _s.To(c.Endpoint))
        {
            if (message.WorldSnapshot != null) flightIngest.OnSnapshot(message.WorldSnapshot);
            if (!message.F2OwnerCompanion.IsEmpty) flightIngest.OnCompanion(message.F2OwnerCompanion);
        }
        // Reuses the descriptor the model kept from the first Update, so only the ingest state has
        // changed between the two calls.
        model.Update(context.F2 != null, model.Descriptor, flightIngest, new F2HudDisplayConfig());
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Ready));
        // Optional trace dump, written only for the provider case and only when the environment
        // variable names a file path. The arrivalMs values are synthetic, with i * 33 spacing.
        var trace = Environment.GetEnvironmentVariable("U2_F2_ACCEPTANCE_TRACE");
        if (transportProvider && !string.IsNullOrEmpty(trace)) File.WriteAllText(trace, System.Text.Json.JsonSerializer.Serialize(new
        {
            scenario = "initial-acceptance", ship = "strizh", ticks = 10,
            readouts = _s.To(c.Endpoint).Select((m, i) => new { stream = "server", arrivalMs = i * 33, b64 = Convert.ToBase64String(m.ToByteArray()) })
        }));
    }

    /// <summary>
    /// Advances n server ticks that are 33 ms apart, starting 1000 ms after Now(). It blocks on
    /// each Flush so that the sent messages are recorded before the next tick runs.
    /// </summary>
    void Ticks(int n)
    {
        // Flush is awaited synchronously inside the loop, so every tick's output is recorded in
        // order.
        for (var i = 0; i < n; i++) { _s.Tick(F2ProtocolStack.Now() + 1000 + i * 33); _s.Flush().GetAwaiter().GetResult(); }
    }

    // Продвигающее сообщение: принятие, итог пересадки или миграция сектора
    static bool Advancing(ServerMessageProto m) => m.ConnectionAccepted != null || m.FleetSwitchResult != null
        || m.SectorMigration != null;

    /// <summary>
    /// Checks the rule that the F2 binding appears in exactly the advancing messages and in no
    /// others.
    /// </summary>
    [Test] public async Task BindingOnlyInAdvancingMessages()
    {
        _s = new F2ProtocolStack("catalog", 56400);
        var c = await _s.Connect("websocket");
        Ticks(10);
        // Switch sequence 1 targets the ship the connection does not currently control.
        await _s.RequestSwitch(c, 1, _s.OtherShip(c)); // пересадка: принятие + итог несут привязку
        Ticks(10);
        var sent = _s.To(c.Endpoint);
        Assert.Multiple(() =>
        {
            // 20 ticks in total, so at least one snapshot per tick is expected.
            Assert.That(sent.Count(m => m.MessageCase == ServerMessageProto.MessageOneofCase.WorldSnapshot), Is.GreaterThanOrEqualTo(20));
            Assert.That(sent.Count(Advancing), Is.GreaterThanOrEqualTo(2), "принятие и итог пересадки");
            foreach (var m in sent)
                Assert.That(m.ControlContext?.F2 != null, Is.EqualTo(Advancing(m)), $"{m.MessageCase}: привязка F2 есть ⇔ сообщение продвигающее");
            Assert.That(sent.Where(m => !m.F2OwnerCompanion.IsEmpty).All(m => m.ControlContext == null), Is.True,
                "сопутствующее — без контекста");
            // The acceptance binding is taken from the first ConnectionAccepted, which is the
            // initial one and not the one produced by the switch.
            var accepted = sent.First(m => m.ConnectionAccepted != null).ControlContext!.F2!;
            Assert.That(accepted.InitialFlight, Is.Not.Null, "начальное расписание в привязке");
            Assert.That(accepted.InitialFlight!.LastCoveredOffset, Is.EqualTo(1u), "τ = 0: последний покрытый такт 1");
            Assert.That(accepted.DescriptorSha256.Length, Is.EqualTo(32));
        });
    }

    /// <summary>
    /// Flies A → B → A, then opens a second connection, to show that the descriptor cache is keyed
    /// by SHA per connection.
    /// </summary>
    [Test] public async Task DescriptorOncePerShaPerConnection()
    {
        _s = new F2ProtocolStack("catalog", 56410);
        var c = await _s.Connect("websocket");
        Ticks(3);
        // The original ship id is saved so that switch sequence 2 can return to it.
        var home = c.ControlContext.ShipInstanceId;
        await _s.RequestSwitch(c, 1, _s.OtherShip(c)); Ticks(3);
        await _s.RequestSwitch(c, 2, home); Ticks(3); // A → B → A
        var sent = _s.To(c.Endpoint).ToList();
        // FindIndex returns -1 when nothing matches, so the assertion at 117 guards the ordering
        // checks that use these indices.
        var accepted = sent.FindIndex(m => m.ConnectionAccepted != null);
        var firstDescriptor = sent.FindIndex(m => m.F2ShipDescriptor != null);
        var firstSnapshot = sent.FindIndex(m => m.WorldSnapshot != null);
        // Descriptors and bindings are compared as hex strings of their SHA-256 values, so
        // Distinct and equivalence work by value.
        var descriptors = sent.Where(m => m.F2ShipDescriptor != null).Select(m => Convert.ToHexString(m.F2ShipDescriptor!.DescriptorSha256.ToByteArray())).ToList();
        var bindings = sent.Where(Advancing).Select(m => Convert.ToHexString(m.ControlContext!.F2!.DescriptorSha256.ToByteArray())).ToList();
        // The second connection is made after the switches so that its descriptor count shows the
        // cache is not shared across connections.
        var other = await _s.Connect("websocket"); Ticks(2);
        Assert.Multiple(() =>
        {
            Assert.That(accepted, Is.GreaterThanOrEqualTo(0));
            Assert.That(firstDescriptor, Is.GreaterThan(accepted), "описание после продвигающего");
            Assert.That(firstDescriptor, Is.LessThan(firstSnapshot), "описание до первого снимка контекста");
            // A → B → A — два описания, повтор A — ноль байт
            Assert.That(descriptors.Count, Is.EqualTo(2), "A → B → A: два описания, повтор A — 0 Б");
            Assert.That(descriptors.Distinct().Count(), Is.EqualTo(2));
            // One acceptance plus two switch results gives three advancing messages.
            Assert.That(bindings.Count, Is.EqualTo(3), "три продвигающих с привязкой");
            Assert.That(bindings[0], Is.EqualTo(bindings[2]), "возврат на A — SHA A");
            Assert.That(bindings.Distinct(), Is.EquivalentTo(descriptors), "SHA привязок — SHA отправленных описаний");
            Assert.That(_s.To(other.Endpoint).Count(m => m.F2ShipDescriptor != null), Is.EqualTo(1),
                "новое соединение получает описание заново");
            // Each descriptor that is sent must also fit the reliable-message limit.
            foreach (var d in sent.Where(m => m.F2ShipDescriptor != null))
                Assert.That(d.F2ShipDescriptor.CalculateSize(), Is.LessThanOrEqualTo(F2WireLimits.MaxReliableMessageBytes));
        });
    }

    /// <summary>
    /// Two clients connect to the same stack, and each must receive only its own ship's data.
    /// </summary>
    [Test] public async Task OwnerOnly()
    {
        _s = new F2ProtocolStack("catalog", 56420);
        var a = await _s.Connect("websocket");
        var b = await _s.Connect("websocket");
        Ticks(12);
        foreach (var (c, name) in new[] { (a, "A"), (b, "B") })
        {
            var sent = _s.To(c.Endpoint);
            var ownSha = Convert.ToHexString(c.F2Descriptor!.Sha256);
            // The module count comes from the connection's own descriptor and is used to size the
            // expected readout.
            var modules = c.F2Descriptor.ModuleIds.Length;
            Assert.Multiple(() =>
            {
                Assert.That(sent.Where(m => m.F2ShipDescriptor != null).Select(m => Convert.ToHexString(m.F2ShipDescriptor!.DescriptorSha256.ToByteArray())), Is.All.EqualTo(ownSha),
                    $"{name}: описания — только своего борта");
                Assert.That(sent.Where(Advancing).Select(m => m.ControlContext!.ShipInstanceId), Is.All.EqualTo(c.ControlContext!.ShipInstanceId),
                    $"{name}: привязка — своего экземпляра");
                // A readout may arrive inside the snapshot or in a companion packet. Whichever is
                // present is taken, and messages with neither are dropped.
                var readouts = sent.Select(m => m.WorldSnapshot?.OwnerF2Readout ?? F2CompanionCodec.Decode(m.F2OwnerCompanion)?.Readout).Where(r => r != null).ToList();
                Assert.That(readouts, Is.Not.Empty, $"{name}: показания пришли");
                // Readout bytes are checked as modules × F2PanelCodec.Bytes, for example 16
                // modules × Bytes per panel.
                Assert.That(readouts.Select(r => r!.Modules.Length), Is.All.EqualTo(modules * F2PanelCodec.Bytes),
                    $"{name}: показания по числу модулей своего описания");
                F2TraceScenarioTests.AssertFlightEveryTick(sent, name); // расписание на каждом тике
            });
        }
    }

    /// <summary>
    /// Builds the flight blocks directly and checks that the build is read-only with respect to the
    /// governor store.
    /// </summary>
    [Test] public async Task NoStoreMutation()
    {
        _s = new F2ProtocolStack("catalog", 56430);
        var c = await _s.Connect("websocket");
        Ticks(2);
        // The store version, the static counters and the encoded snapshot are captured first, so
        // that each can be compared after the single Build call.
        var key = _s.Key(c);
        var version = _s.Store.StateVersion(key);
        var probes = F2FlightAvailability.ProbeCount;
        var builds = F2FlightWire.BuildCount;
        var before = _s.Store.Snapshot(key);
        // Called with 5000 and the current time. ProbeCount must stay unchanged, which shows the
        // build reads stored state without querying availability again.
        var blocks = F2FlightWire.Build(_s.Entity(c), _s.Manager.GetWorld(c.SectorId), c, 5000, F2ProtocolStack.Now());
        Assert.Multiple(() =>
        {
            Assert.That(blocks, Is.Not.Null);
            Assert.That(_s.Store.StateVersion(key), Is.EqualTo(version), "ревизия store до и после сборки равна");
            Assert.That(F2FlightAvailability.ProbeCount, Is.EqualTo(probes), "вызовов ядра при сборке — 0");
            // The counters are static, so they are compared as deltas and not as absolute values.
            Assert.That(F2FlightWire.BuildCount, Is.EqualTo(builds + 1));
            Assert.That(GovernorSchemaV03.Encode(_s.Store.Snapshot(key)), Is.EqualTo(GovernorSchemaV03.Encode(before)), "состояние ядра не тронуто");
        });
    }

    /// <summary>
    /// Switches context every 7 ticks and then checks both the readout throttle and how soon the
    /// first readout of each context arrives.
    /// </summary>
    [Test] public async Task ReadoutRateLimiterAndFirstReadoutWithinFiveTicks()
    {
        _s = new F2ProtocolStack("catalog", 56440);
        var c = await _s.Connect("websocket");
        var home = c.ControlContext.ShipInstanceId;
        // смена контекста каждые 7 тактов
        for (var i = 0; i < 60; i++)
        {
            Ticks(1);
            // Fires at i = 6, 13, …, 55, which is eight switches in 60 ticks. Each uses sequence i
            // + 1 and toggles between the home ship and the other ship.
            if (i % 7 == 6) await _s.RequestSwitch(c, (uint)(i + 1), c.ControlContext!.ShipInstanceId == home ? _s.OtherShip(c) : home);
        }
        // The extra ticks let the last context emit its first readout.
        Ticks(6);
        var sent = _s.To(c.Endpoint);
        // Collects the ticks at which a readout was carried. A zero tick marks a message with no
        // readout and is filtered out.
        var readoutTicks = sent.Select(SnapshotTick).Where(t => t != 0).OrderBy(t => t).Distinct().ToList();
        static ulong SnapshotTick(ServerMessageProto m) => m.WorldSnapshot?.OwnerF2Readout != null ? m.WorldSnapshot.Tick
            : F2CompanionCodec.Decode(m.F2OwnerCompanion)?.Readout != null ? F2CompanionCodec.Decode(m.F2OwnerCompanion).Tick : 0;
        // A sliding window: for each readout tick t, count the readouts in [t, t + 30) and keep
        // the maximum. Readouts every 5 ticks give 6 per window.
        var max30 = readoutTicks.Max(t => readoutTicks.Count(x => x >= t && x < t + 30));
        // Snapshots are grouped by control-context version, and each group's earliest tick marks
        // where that context began.
        var firstByVersion = sent.Where(m => m.WorldSnapshot != null).GroupBy(m => m.ControlContext.Version)
            .Select(g => g.Min(m => m.WorldSnapshot.Tick)).ToList();
        TestContext.WriteLine($"readouts at [{string.Join(",", readoutTicks)}], max in 30 = {max30}, versions start at [{string.Join(",", firstByVersion)}]");
        Assert.Multiple(() =>
        {
            Assert.That(firstByVersion.Count, Is.GreaterThanOrEqualTo(5), "несколько смен контекста");
            Assert.That(max30, Is.LessThanOrEqualTo(6), "Б4: не больше 6 показаний в окне 30 тактов");
            foreach (var first in firstByVersion)
                Assert.That(readoutTicks.Any(t => t >= first && t - first < F2WireLimits.ReadoutMinIntervalTicks), Is.True,
                    $"первые показания контекста (с такта {first}) ≤ 5 тактов");
        });
    }

    /// <summary>
    /// Widens the transport limit through the environment and shows that the F2 cap on reliable
    /// messages still applies.
    /// </summary>
    [Test] public async Task ReliableMessageGuard65536IndependentOfTransportLimit()
    {
        const int wider = 1024 * 1024; // заданный транспорту предел (U2_WS_MAX_MESSAGE_BYTES)
        // The variable's previous value is saved so that the finally block can restore it for
        // other tests.
        var saved = Environment.GetEnvironmentVariable("U2_WS_MAX_MESSAGE_BYTES");
        Environment.SetEnvironmentVariable("U2_WS_MAX_MESSAGE_BYTES", wider.ToString());
        try
        {
            _s = new F2ProtocolStack("catalog", 56450);
            // The relay is built with the wider limit, which proves that the transport itself
            // would accept the larger message.
            using var relay = new WebSocketRelay(NullLogger<WebSocketRelay>.Instance, _s.Udp, 8080, null, 3, wider);
            Assert.That(relay.EffectiveMaxMessageBytes, Is.EqualTo(wider), "транспорт настроен на 1 МиБ");
            Assert.That(WebSocketRelay.DefaultMaxMessageBytes, Is.EqualTo(F2WireLimits.MaxReliableMessageBytes), "норма F2 = действующий предел приёма по умолчанию");
            // This connection is made before the substitution, so it receives the normal
            // descriptor, as checked at 240.
            var probe = await _s.Connect("websocket");
            var profile = _s.Store.Profile(_s.Key(probe));
            // подставляем в хранилище описание, чей пакет больше нормы
            var package = _s.Wire[(profile.ProfileId, profile.Revision)];
            // The real package bytes are copied into a larger zero-filled buffer. The resulting
            // descriptor message must exceed the limit, as checked at 234.
            var bytes = new byte[F2WireLimits.MaxReliableMessageBytes - 40];
            Array.Copy(package.Bytes, bytes, package.Bytes.Length);
            // Only the bytes are replaced. The profile id, revision, use and module ids of the
            // package are kept.
            _s.Wire[(profile.ProfileId, profile.Revision)] = new(package.ProfileId, package.Revision, bytes, package.Use, package.ModuleIds);
            var oversized = F2ShipDescriptorWire.Message(_s.Wire[(profile.ProfileId, profile.Revision)]).CalculateSize();
            // Connects after the substitution, so this client's descriptor lookup finds the
            // oversized package.
            var c = await _s.Connect("websocket");
            Ticks(3);
            var sent = _s.To(c.Endpoint);
            Assert.Multiple(() =>
            {
                Assert.That(oversized, Is.GreaterThan(F2WireLimits.MaxReliableMessageBytes),
                    $"описание больше предела: {oversized} Б"); // без предела описание прошло бы транспорт
                Assert.That(sent.Any(m => m.ConnectionAccepted != null && m.ControlContext?.F2 != null), Is.True, "контекст с привязкой опубликован");
                Assert.That(sent.Any(m => m.F2ShipDescriptor != null), Is.False, "сервер не отправляет описание больше 65 536 Б");
                // A descriptor that was skipped must not be recorded as sent, so it is not treated
                // as already delivered.
                Assert.That(c.F2SentDescriptorShas, Is.Empty, "SHA не отмечен отправленным");
                Assert.That(sent.All(m => m.CalculateSize() <= F2WireLimits.MaxReliableMessageBytes), Is.True, "ни одно сообщение не больше предела");
                Assert.That(_s.To(probe.Endpoint).Count(m => m.F2ShipDescriptor != null), Is.EqualTo(1), "обычное описание до подмены ушло");
            });
        }
        finally { Environment.SetEnvironmentVariable("U2_WS_MAX_MESSAGE_BYTES", saved); }
    }

    // ---------------------------------------------------------------------
    // вход и оба подтверждения без обрезки тика

    [TestCase(4294967295UL), TestCase(4294967296UL), TestCase(34359738367UL),
     TestCase(34359738368UL), TestCase(34359738369UL), TestCase(281474976710654UL)]
    public async Task InputAndBothAckReadersKeepFullWidth(ulong tick)
    {
        // The last argument sets the stack's starting tick, so the connection operates at the wide
        // tick value.
        _s = new F2ProtocolStack("catalog", 56000, 0, tick);
        var connection = await _s.Connect("websocket");
        var entity = _s.Entity(connection);
        if (entity.hasDockingLock) entity.RemoveDockingLock();
        var observed = new List<ulong>();
        // Every ack reader reports through this event, so the list records the value that each
        // path extracted.
        _s.Processor.OnClientAck += (_, ack) => observed.Add(ack);

        // вход с подтверждением этого такта
        var input = EntitySerializer.CreatePlayerInputMessage(
            connection.ClientId, tick, 1000UL, new() { Thrust = 1.0f }, true);
        // The input carries its ack in LastAppliedTick, which is the first of the two reader
        // paths.
        input.PlayerInput.LastAppliedTick = tick;
        // A clone of the connection's current context is attached so the processor accepts the
        // input as belonging to this context.
        input.ControlContext = connection.ControlContext.Clone();
        await _s.Processor.ProcessMessage(input.ToByteArray(), connection.Endpoint);
        // UpdateAsync is called after each ProcessMessage so that the queued message is handled
        // before the next one is sent.
        await _s.Processor.UpdateAsync();

        // заголовок без входа: только подтверждение
        var header = new ClientMessageProto
        {
            ControlContext = connection.ControlContext.Clone(),
            Ack = new() { LastReceivedTick = tick }
        };
        // The header carries only Ack.LastReceivedTick and no input, which exercises the second
        // reader path.
        await _s.Processor.ProcessMessage(header.ToByteArray(), connection.Endpoint);
        await _s.Processor.UpdateAsync();

        // оба читателя возвращают ack этого такта без обрезки
        Assert.That(observed, Is.EqualTo(new[] { tick, tick }));
        // The input's sequence argument was the same tick, so the full-width value must also reach
        // LastProcessedSequence.
        Assert.That(connection.LastProcessedSequence, Is.EqualTo(tick));
    }

    // ---------------------------------------------------------------------
    // сопутствующее в обоих режимах × два транспорта: один выпуск — снимок в первых 1200 и
    // один сопутствующий пакет; полный F2 — 240 Б при 16 модулях

    [TestCaseSource(typeof(F2CompanionCodecTests), nameof(F2CompanionCodecTests.WideTicks))]
    public async Task FullAndReadoutCompanionWideTickBudgetBothTransportRoutes(ulong tick)
    {
        // Covers four runs: UDP and WebSocket routes, each with the readout-only placement and the
        // full placement.
        foreach (var webSocket in new[] { false, true })
        foreach (var full in new[] { false, true })
        {
            // Port 0 on loopback with the relay attached, so snapshot-kind sends can leave through
            // either transport.
            using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            using var relay = new WebSocketRelay(NullLogger<WebSocketRelay>.Instance, udp);
            udp.AttachWebSocketRelay(relay);
            var endpoint = new IPEndPoint(IPAddress.Loopback, webSocket ? 50082 : 18182);
            // The WebSocket case registers the endpoint with a test socket that accepts data, so
            // sends go through the relay.
            if (webSocket) relay.RegisterEndpointForTest(endpoint, new ContextConfigDeliveryTests.AcceptingSocket(), true);

            var readout = F2TrafficBudgetTests.WorstReadout(16);
            var flight = full ? F2TrafficBudgetTests.HudFlight() : null;
            var context = new ControlContextProto { SessionGeneration = "session", Version = ulong.MaxValue, ShipInstanceId = "ship" };
            // A base snapshot of 1199 leaves too little room for the flight block, giving
            // AllCompanion. A base of 1100 keeps the flight block in the snapshot, giving
            // ReadoutCompanion.
            ServerMessageProto snapshot = F2TrafficBudgetTests.SnapshotWithBase(full ? 1199 : 1100, context, tick);
            // Both flight and readout are offered every time. Place decides which of them move
            // into the companion.
            var placement = F2FlightWire.Place(snapshot, new F2OwnerBlocks { Flight = F2TrafficBudgetTests.HudFlight(), Readout = readout },
                new ClientConnection(1, endpoint, null, null), tick);
            Assert.That(placement.Mode, Is.EqualTo(full ? F2PlacementMode.AllCompanion : F2PlacementMode.ReadoutCompanion));
            Assert.That(placement.Data.Length, Is.LessThanOrEqualTo(1200));
            Assert.That(placement.Companion, Is.Not.Null);
            byte[] final = placement.Companion.ToByteArray();

            var sent = new List<byte[]>();
            // The tap records the final bytes handed out for each send, in send order.
            udp.OutboundTap = (bytes, _) => sent.Add(bytes);
            await udp.SendAsync(placement.Data, endpoint, OutboundKind.Snapshot, false);
            await udp.SendAsync(final, endpoint, OutboundKind.Snapshot, false);

            // один выпуск: первые 1200 и завершённый сопутствующий пакет
            Assert.That(sent, Has.Count.EqualTo(2));
            Assert.That(sent[0], Is.EqualTo(placement.Data));
            Assert.That(sent[1], Is.EqualTo(final));
            // 240 bytes when flight and readout both travel in the companion, and 231 bytes when
            // only the readout does.
            Assert.That(sent[1].Length, Is.EqualTo(full ? 240 : 231));

            var decoded = F2CompanionCodec.Decode(ServerMessageProto.Parser.ParseFrom(sent[1]).F2OwnerCompanion)!;
            Assert.That(decoded.Tick, Is.EqualTo(tick));
            // In readout-only mode flight is expected to be null, because the flight block stayed
            // in the snapshot.
            Assert.That(decoded.Flight, Is.EqualTo(flight));
            Assert.That(decoded.Readout, Is.EqualTo(readout));

            // оба источника — в ingest клиента по обоим порядкам прихода
            foreach (var companionFirst in new[] { false, true })
            {
                var ingest = new F2FlightScheduleIngest();
                var wire = ServerMessageProto.Parser.ParseFrom(sent[0]).WorldSnapshot;
                if (!companionFirst) ingest.OnSnapshot(wire);
                ingest.OnCompanion(ServerMessageProto.Parser.ParseFrom(sent[1]).F2OwnerCompanion);
                if (companionFirst) ingest.OnSnapshot(wire);
                // The checked cast throws if a test tick does not fit in a long.
                Assert.That(ingest.LastReadoutTick, Is.EqualTo(checked((long)tick)));
                Assert.That(ingest.LastFlightTick, Is.EqualTo(checked((long)tick)));
                Assert.That(ingest.Readout, Is.EqualTo(readout));
                Assert.That(ingest.Schedule!.BaseTick, Is.EqualTo(tick));
                Assert.That(ingest.Schedule.LastCoveredOffset, Is.EqualTo(1));
                // The expected schedule values come from HudFlight, whichever packet delivered the
                // schedule.
                Assert.That(ingest.Schedule.AvailabilityQ8, Is.EqualTo(new byte[] { 255, 255, 255, 255 }));
                // The companion is applied exactly once in each order.
                Assert.That(ingest.CompanionApplied, Is.EqualTo(1));
            }
        }
    }

    // ---------------------------------------------------------------------
    // события переходов: тик и порядковые номера без сокращения при UInt64.MaxValue
    // и с числом записей сверх одного пакета

    [TestCaseSource(typeof(F2CompanionCodecTests), nameof(F2CompanionCodecTests.WideTicks))]
    public void TransitionEventsKeepFullTickAndSequenceInFinalEnvelope(ulong tick)
    {
        // Long strings and Version = ulong.MaxValue make each envelope as large as possible.
        var context = new ControlContextProto
        {
            SessionGeneration = new('s', 32),
            Version = ulong.MaxValue,
            ShipInstanceId = new('i', 128)
        };
        // Sequences run from ulong.MaxValue − 1052 at index 0 up to ulong.MaxValue at index 1052,
        // so the last value sits at the top of the range.
        var records = Enumerable.Range(0, 1053).Select(index => new F2TransitionRecord
        {
            Tick = tick,
            Sequence = ulong.MaxValue - 1052UL + (ulong)index,
            ModuleIndex = 15,
            Kind = F2TransitionKind.FirstNegative,
            Reason = new('r', 32),
            Value = float.MaxValue
        }).ToArray();
        // Pack splits the records across several messages so that each one stays under the
        // reliable limit.
        var messages = F2TransitionWire.Pack(context, context.ShipInstanceId, records);
        var final = messages.Select(message => message.ToByteArray()).ToArray();
        Assert.That(final.Length, Is.GreaterThan(1), "граница надёжного пакета/числа записей");
        Assert.That(final.All(bytes => bytes.Length <= F2WireLimits.MaxReliableMessageBytes), Is.True);
        var decoded = final.Select(ServerMessageProto.Parser.ParseFrom)
            .SelectMany(message => message.F2TransitionEvents.Events).ToArray();
        Assert.That(decoded.Select(item => item.ServerTick), Is.All.EqualTo(tick));
        // The order and values of the sequences must survive the split, concatenated across all
        // messages.
        Assert.That(decoded.Select(item => item.Sequence), Is.EqualTo(records.Select(item => item.Sequence)));
    }
}
