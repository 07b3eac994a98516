/*
 * Checks which ControlContextProto the UdpServer stamps on each outbound server message. Ordinary
 * messages carry only the session-generation, version and ship-instance triple. Context-advancing
 * messages keep the full context, context_config keeps it without the F2 binding, and
 * attachContext false adds none. Send wires a fresh server with a WebSocket relay, a fixed context
 * provider and an outbound tap that parses every sent frame, so the assertions read the envelope
 * as it would go out. FullContext supplies a fully populated context, and Triple projects it onto
 * the three fields for comparison.
 */
using System.Net;
using System.Net.Sockets;
using System.Linq;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.Server;

[TestFixture]
public sealed class ControlContextEnvelopeTests
{
    /// <summary>
    /// Every field is set, including the F2 binding, so any field that is dropped or leaked breaks
    /// equality.
    /// </summary>
    private static ControlContextProto FullContext() =>
        new()
        {
            SessionGeneration = "session-generation",
            Version = 17,
            ShipInstanceId = "personal:primary:17",
            EntityId = 41,
            SectorId = 2,
            HullId = "diesel_pony",
            PresetId = "f1",
            PresetRevision = 3,
            ClientId = 7,
            CPrimeMps = 300,
            ShipTtx = new ShipTtxProto { TtxVersion = 5 },
            F2 = new F2ContextBindingProto
            {
                ProfileId = "pony-d",
                ProfileRevision = "fixture",
                DescriptorSha256 = Google.Protobuf.ByteString.CopyFrom(new byte[32])
            },
        };

    /// <summary>
    /// Only the three fields are copied and the rest stay at defaults, so equality with this proves
    /// nothing else was attached.
    /// </summary>
    private static ControlContextProto Triple(ControlContextProto source) =>
        new()
        {
            SessionGeneration = source.SessionGeneration,
            Version = source.Version,
            ShipInstanceId = source.ShipInstanceId,
        };

    /// <summary>
    /// FleetInsuranceResult with Success false counts as ordinary here, while the successful,
    /// control-changing variant sits in FullContextMessages. The same message case lands in either
    /// group depending on its fields.
    /// </summary>
    private static ServerMessageProto[] OrdinaryMessages() =>
    [
        new() { WorldSnapshot = new WorldSnapshotProto() },
        new() { F2TransitionEvents = new F2TransitionEventsProto() },
        new() { ShipServiceQuote = new ShipServiceQuoteProto() },
        new() { SkyInputs = new SkyInputsProto() },
        new() { FleetInsuranceResult = new FleetInsuranceResultProto { Success = false } },
    ];

    private static ServerMessageProto[] FullContextMessages() =>
    [
        new() { ConnectionAccepted = new ConnectionAcceptedProto() },
        new() { FleetSwitchResult = new FleetSwitchResultProto() },
        new() { SectorMigration = new SectorMigrationProto() },
        new() { FleetInsuranceResult = new FleetInsuranceResultProto
            { Success = true, ControlChanged = true } },
    ];

    [Test]
    public async Task SendAsync_OrdinaryMessagesCarryExactlyTriple()
    {
        var source = FullContext();
        var sent = await Send(source, OrdinaryMessages());

        Assert.Multiple(() =>
        {
            foreach (var message in sent)
            {
                // Protobuf equality compares all fields, so one extra field fails the check.
                Assert.That(message.ControlContext, Is.EqualTo(Triple(source)),
                    $"{message.MessageCase}: ordinary-конверт обязан содержать ровно тройку");
            }
        });
    }

    [Test]
    public async Task SendAsync_AdvancingMessagesKeepFullContextAndContextConfigKeepsFullWithoutF2()
    {
        var source = FullContext();
        // The config message is built with a sector id matching the context, a clock at zero and
        // the legacy base environment.
        var configMessage = ContextEnvironmentWire.Build(source,
            new SectorConfigProto { SectorId = source.SectorId },
            new LocationConfigProto(), new SimulationClock(0).Binding,
            SectorEnvironmentRuntime.Create(null, SectorEnvironmentRuntime.LegacyBaseEnvironment()));
        var sent = await Send(source, FullContextMessages().Append(configMessage).ToArray());

        Assert.Multiple(() =>
        {
            // The context_config message is excluded here and checked separately against the
            // context without F2.
            foreach (var message in sent.Where(message => message.ContextConfig is null))
            {
                Assert.That(message.ControlContext, Is.EqualTo(source),
                    $"{message.MessageCase}: продвигающий конверт обязан сохранить полный контекст и F2-привязку");
            }

            var config = sent.Single(message => message.ContextConfig is not null);
            // The context is cloned so that clearing F2 does not change source, which the provider
            // keeps returning.
            var expected = source.Clone();
            expected.F2 = null;
            Assert.That(config.ControlContext, Is.EqualTo(expected),
                "context_config = 21 сохраняет полный внешний контекст без F2-привязки");
        });
    }

    [Test]
    public async Task SendAsync_AttachContextFalseDoesNotAddContext()
    {
        var sent = await Send(FullContext(), [new ServerMessageProto
        {
            F2OwnerCompanion = F2CompanionCodec.Encode(0, null, new F2ShipReadoutProto()),
        }], attachContext: false);

        // With attachContext false, the sent envelope carries no ControlContext at all.
        Assert.That(sent.Single().ControlContext, Is.Null);
    }

    [Test]
    public async Task OrdinaryTripleChangesAfterMigrationSwitchAndActiveInsurance()
    {
        // Each step clones the previous one and bumps Version. Migration also bumps SectorId,
        // which is outside the triple, so migration's triple differs from first's only by Version.
        // Switch and insurance also replace ShipInstanceId.
        var first = FullContext();
        var migration = first.Clone();
        migration.Version++;
        migration.SectorId++;
        var switched = migration.Clone();
        switched.Version++;
        switched.ShipInstanceId = "personal:secondary:3";
        var insurance = switched.Clone();
        insurance.Version++;
        insurance.ShipInstanceId = "personal:insurance:20";
        var triples = new List<ControlContextProto>();
        // Each Send builds a new server, so every triple comes from its own provider source.
        foreach (var source in new[] { first, migration, switched, insurance })
            triples.Add((await Send(source, [new ServerMessageProto { F2TransitionEvents = new F2TransitionEventsProto() }])).Single().ControlContext);

        Assert.Multiple(() =>
        {
            // Distinct uses protobuf value equality, so a count of four means every event changed
            // the triple.
            Assert.That(triples.Distinct().Count(), Is.EqualTo(4),
                "тройка меняется после миграции, пересадки и страховой замены активного борта");
            // The triple stamped under the first context must not match the post-migration one.
            Assert.That(triples[0], Is.Not.EqualTo(Triple(migration)),
                "пакет F2, собранный до события, не принадлежит новому контексту");
        });
    }

    [Test]
    public void F2TransitionWire_PacksOrdinaryEnvelopeWithExactlyTriple()
    {
        // Проверяется транспортный конверт пакета событий, собранный F2TransitionWire.
        var source = FullContext();
        var messages = F2TransitionWire.Pack(source, source.ShipInstanceId,
            [new F2TransitionRecord { Sequence = 1, Tick = 2, Kind = F2TransitionKind.LimitStarted,
                Reason = "fixture" }]);

        // A non-empty result keeps the Is.All check below from passing vacuously.
        Assert.That(messages, Is.Not.Empty);
        Assert.That(messages.Select(message => message.ControlContext),
            Is.All.EqualTo(Triple(source)));
    }

    private static async Task<IReadOnlyList<ServerMessageProto>> Send(
        ControlContextProto source, IReadOnlyCollection<ServerMessageProto> messages, bool attachContext = true)
    {
        using var server = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        using var relay = new WebSocketRelay(NullLogger<WebSocketRelay>.Instance, server);
        server.AttachWebSocketRelay(relay);
        // The provider ignores its argument and always returns source.
        server.ControlContextProvider = _ => source;
        var sent = new List<ServerMessageProto>();
        // The tap parses the raw outbound bytes, so it captures the envelope after the server has
        // applied the context.
        server.OutboundTap = (bytes, _) => sent.Add(ServerMessageProto.Parser.ParseFrom(bytes));
        // The fixed endpoint is only a send target; the results are read from the tap.
        var endpoint = new IPEndPoint(IPAddress.Loopback, 50073);
        foreach (var message in messages)
        {
            // Every message is sent as OutboundKind.Control with the same attachContext flag.
            await server.SendAsync(message.ToByteArray(), endpoint,
                OutboundKind.Control, attachContext);
        }

        return sent;
    }
}
