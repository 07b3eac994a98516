/*
 * Measures and bounds the serialized size of network messages. A baseline test builds worst-case
 * world, context, companion, input and ack messages and logs their byte counts. Tests on a
 * loopback UdpServer send payloads sized around 65,536 bytes to check that reliable session
 * snapshots and sky inputs are gated while lossy snapshots are not. Other tests check flight and
 * readout field sizes, schedule codec limits, and F2 block placement under the 1200-byte message
 * cap. SnapshotWithBase builds a ServerMessageProto of an exact byte size, and
 * F2NeverPushesMessageOver1200 uses it as its base message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Network
{
    public sealed partial class F2TrafficBudgetTests
    {
        /// <summary>
        /// Logs the final size of every worst-case message kind as one row each. Only the F2
        /// companion (at most 240 bytes) and the context_config message (at most the
        /// reliable-channel limit) have hard bounds; every other row only has to be nonzero.
        /// </summary>
        [Test]
        public void Baseline030WorstFinalMessagesAreMeasured()
        {
            var fullContext = WorstFullContext();
            var tripleContext = WorstContextTriple(fullContext);
            // Ordinal sorting gives the log a stable order. Each label joins ship count, flight
            // flag, ack phase and context kind, so no row overwrites another.
            var rows = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // The D2 format pads ship counts to two digits ("00", "01", "10"), so ordinal key
            // order matches numeric order. For example, 1 ship with F2 on gives
            // "world/01-ships/f2".
            foreach (var ships in new[] { 0, 1, 10, 20, 30 })
            {
                var messages = WorstWorldMessages(ships);
                // The world-message fixture must carry sector_config before the ack and drop it
                // after, so the before/after rows really differ by that field.
                Assert.Multiple(() =>
                {
                    Assert.That(messages.BeforeAck.WorldSnapshot.SectorConfig, Is.Not.Null,
                        "worst baseline до ACK обязан включать production sector_config");
                    Assert.That(messages.AfterAck.WorldSnapshot.SectorConfig, Is.Null,
                        "после ACK production gate обязан убрать sector_config");
                });
                // Each ship count yields 2 flight flags × 2 ack phases × 2 contexts = 8 rows. With
                // five ship counts that makes 40 world rows.
                foreach (var f2Flight in new[] { false, true })
                {
                    var label = $"world/{ships:D2}-ships/{(f2Flight ? "f2" : "base")}";
                    rows[$"{label}/before-ack/full-context"] =
                        FinalWorldBytes(messages.BeforeAck, fullContext, f2Flight);
                    rows[$"{label}/before-ack/triple-context"] =
                        FinalWorldBytes(messages.BeforeAck, tripleContext, f2Flight);
                    rows[$"{label}/after-ack/full-context"] =
                        FinalWorldBytes(messages.AfterAck, fullContext, f2Flight);
                    rows[$"{label}/after-ack/triple-context"] =
                        FinalWorldBytes(messages.AfterAck, tripleContext, f2Flight);
                }
            }

            // Measures the control context on its own by wrapping it in a Disconnect whose
            // ClientId is uint.MaxValue, the widest 32-bit varint (5 bytes).
            rows["context/full"] = new ServerMessageProto
            {
                Disconnect = new DisconnectProto { ClientId = uint.MaxValue },
                ControlContext = fullContext,
            }.CalculateSize();
            rows["context/triple"] = new ServerMessageProto
            {
                Disconnect = new DisconnectProto { ClientId = uint.MaxValue },
                ControlContext = tripleContext,
            }.CalculateSize();
            rows["player-session/full-context"] =
                FinalServerBytes(WorstPlayerSessionMessage(), fullContext);
            rows["sector-preview/full-context"] =
                FinalServerBytes(WorstSectorPreviewMessage(), fullContext);
            var worstContextConfig = WorstContextConfigMessage(fullContext);
            // The key carries the sector id the helper picked, so the log shows which sector
            // produced the worst context_config.
            rows[$"context-config-21/sector-{worstContextConfig.SectorId}/full-context"] =
                worstContextConfig.Message.CalculateSize();
            var companion = F2FlightWire.Companion(
                0xFFFF_FFFF_FFFEUL, HudFlight(), WorstReadout(16));
            rows["f2-companion"] = companion.CalculateSize();
            rows["client-input/full-context"] =
                WorstInputMessage(fullContext).CalculateSize();
            rows["client-input/triple-context"] =
                WorstInputMessage(tripleContext).CalculateSize();
            rows["client-ack/full-context"] = new ClientMessageProto
            {
                ControlContext = fullContext.Clone(),
                Ack = new ClientAckProto { LastReceivedTick = 0xFFFF_FFFF_FFFEUL },
            }.CalculateSize();
            rows["client-ack/triple-context"] = new ClientMessageProto
            {
                ControlContext = tripleContext.Clone(),
                Ack = new ClientAckProto { LastReceivedTick = 0xFFFF_FFFF_FFFEUL },
            }.CalculateSize();
            // Rows print in sorted key order with a "B" suffix, so the byte table can be compared
            // across runs.
            foreach (var row in rows)
                TestContext.WriteLine($"{row.Key}: {row.Value} B");
            Assert.Multiple(() =>
            {
                Assert.That(rows.Values, Has.All.GreaterThan(0),
                    "каждая fixture сериализована в непустое сообщение");
                Assert.That(rows["f2-companion"], Is.LessThanOrEqualTo(240),
                    "принятая норма HUD 2.2 для D=0");
                Assert.That(worstContextConfig.Message.CalculateSize(), Is.LessThanOrEqualTo(
                    F2ShipDescriptorWire.MaxReliableMessageBytes),
                    "худший context_config 21 проходит предел надёжного канала");
            });
        }

        /// <summary>
        /// Builds a real world from the Perekrestok location and takes two filtered snapshots for
        /// the player's position: ack 10 at tick 1000 and ack 11 at tick 1033. Neither periodic
        /// snapshot may carry sector_config or location_config. TearDown runs in finally so the
        /// world is released even when an assertion fails.
        /// </summary>
        [Test]
        public void PeriodicSnapshotOmitsSectorAndLocationConfigBeforeAndAfterAck()
        {
            var location = WorldContentTestData.LoadPerekrestok();
            var world = new GameWorld(location);
            try
            {
                var entity = world.CreatePlayerEntity(uint.MaxValue);
                var position = entity.transform2D.Position;
                var beforeAck = EntitySerializer.CreateFilteredSnapshot(
                    world.Context, clientAck: 10, snapshotTick: 1000, location, position);
                var afterAck = EntitySerializer.CreateFilteredSnapshot(
                    world.Context, clientAck: 11, snapshotTick: 1033, location, position);
                Assert.Multiple(() =>
                {
                    Assert.That(beforeAck.SectorConfig, Is.Null,
                        "sector_config отсутствует до ACK");
                    Assert.That(afterAck.SectorConfig, Is.Null,
                        "sector_config отсутствует после ACK");
                    Assert.That(beforeAck.LocationConfig, Is.Null,
                        "location_config отсутствует до ACK");
                    Assert.That(afterAck.LocationConfig, Is.Null,
                        "location_config отсутствует после ACK");
                });
            }
            finally
            {
                world.TearDown();
            }
        }

        /// <summary>
        /// The cases bracket the reliable limit for both message kinds. 65,535 and 65,536 final
        /// bytes must be sent, and 65,537 must be dropped, so the limit includes 65,536 itself.
        /// </summary>
        [TestCase(false, 65_535, true)]
        [TestCase(false, 65_536, true)]
        [TestCase(false, 65_537, false)]
        [TestCase(true, 65_535, true)]
        [TestCase(true, 65_536, true)]
        [TestCase(true, 65_537, false)]
        public async Task ReliableChannelLimitAppliesToSessionSnapshotAndSkyInputs(
            bool skyInputs,
            int finalBytes,
            bool expectedSent)
        {
            // The server binds port 0 on loopback and gets a WebSocket relay attached. OutboundTap
            // records each outgoing byte array instead of relying on a real client.
            var logger = new Shared.Tests.Server.CapturingLogger<UdpServer>();
            var server = new UdpServer(0, logger, IPAddress.Loopback);
            try
            {
                using var relay = new WebSocketRelay(
                    new Shared.Tests.Server.CapturingLogger<WebSocketRelay>(), server);
                server.AttachWebSocketRelay(relay);
                var clientEndPoint = new IPEndPoint(IPAddress.Loopback, 50000);
                var context = WorstFullContext();
                // The provider returns the worst full context for every client, so the envelope
                // the server adds is as large as possible. ReliablePayloadForFinalSize sizes the
                // payload so that the bytes after that envelope equal finalBytes exactly.
                server.ControlContextProvider = _ => context;
                var captured = new List<byte[]>();
                server.OutboundTap = (bytes, _) => captured.Add(bytes);

                byte[] payload = ReliablePayloadForFinalSize(
                    skyInputs, finalBytes, context);
                // Sky inputs go out as OutboundKind.Control and session snapshots as
                // OutboundKind.SessionSnapshot. Both use reliable: true, so both pass through the
                // reliable-size gate.
                await server.SendAsync(
                    payload,
                    clientEndPoint,
                    skyInputs ? OutboundKind.Control
                        : OutboundKind.SessionSnapshot,
                    reliable: true);

                Assert.Multiple(() =>
                {
                    // No "[Error]" line may appear: the oversized case has to be rejected by the
                    // gate before it reaches the transport, not fail inside it.
                    Assert.That(logger.Lines.Any(line =>
                        line.StartsWith("[Error]", StringComparison.Ordinal)), Is.False,
                        "проверка reliable-предела не должна уходить во внешний транспорт. " +
                        $"Лог: {logger.Dump()}");
                    Assert.That(captured.Count, Is.EqualTo(expectedSent ? 1 : 0),
                        $"{(skyInputs ? "sky_inputs" : "player_session_snapshot")} {finalBytes} Б");
                    // When sent, the tapped length must equal finalBytes, which shows the tap sees
                    // the enveloped size. When dropped, a warning must name both the type and the
                    // size, for example "SkyInputs" together with "65537".
                    if (expectedSent)
                    {
                        Assert.That(captured.Single().Length, Is.EqualTo(finalBytes),
                            "OutboundTap видит точный окончательный размер после конверта");
                    }
                    else
                    {
                        string messageType = skyInputs ? "SkyInputs" : "PlayerSessionSnapshot";
                        Assert.That(logger.Warnings.Any(line =>
                            line.Contains(messageType, StringComparison.Ordinal)
                            && line.Contains(finalBytes.ToString(),
                                StringComparison.Ordinal)), Is.True,
                            "warning обязан назвать тип и размер. " +
                            $"Лог: {logger.Dump()}");
                    }
                });
            }
            finally
            {
                server.Dispose();
            }
        }

        /// <summary>
        /// Same server setup as the reliable-limit test. A Snapshot sent with reliable: true at
        /// 65,537 bytes, one byte past the reliable limit, must still go out unchanged.
        /// </summary>
        [Test]
        public async Task ReliableChannelLimitDoesNotGateLossySnapshot()
        {
            var logger = new Shared.Tests.Server.CapturingLogger<UdpServer>();
            var server = new UdpServer(0, logger, IPAddress.Loopback);
            try
            {
                using var relay = new WebSocketRelay(
                    new Shared.Tests.Server.CapturingLogger<WebSocketRelay>(), server);
                server.AttachWebSocketRelay(relay);
                var clientEndPoint = new IPEndPoint(IPAddress.Loopback, 50000);
                var context = WorstFullContext();
                server.ControlContextProvider = _ => context;
                var captured = new List<byte[]>();
                server.OutboundTap = (bytes, _) => captured.Add(bytes);

                byte[] payload = LossySnapshotPayloadForFinalSize(
                    65_537, context);
                await server.SendAsync(
                    payload,
                    clientEndPoint,
                    OutboundKind.Snapshot,
                    reliable: true);

                Assert.Multiple(() =>
                {
                    Assert.That(logger.Lines.Any(line =>
                        line.StartsWith("[Error]", StringComparison.Ordinal)), Is.False,
                        "проверка lossy-исключения не должна уходить во внешний транспорт. " +
                        $"Лог: {logger.Dump()}");
                    Assert.That(captured, Has.Count.EqualTo(1));
                    Assert.That(captured.Single(), Has.Length.EqualTo(65_537));
                    // Checks that the reliable-channel warning text never appears, so the gate did
                    // not even inspect the lossy Snapshot kind.
                    Assert.That(logger.Warnings.Any(line =>
                        line.Contains("Сообщение надёжного канала",
                            StringComparison.Ordinal)), Is.False,
                        "lossy Snapshot не должен попадать под reliable-гейт. " +
                        $"Лог: {logger.Dump()}");
                });
            }
            finally
            {
                server.Dispose();
            }
        }

        /// <summary>
        /// Checks the per-field byte budgets of the F2 blocks. Flight data is measured as field 9
        /// and readout as field 10. The 10-record flight block must fit
        /// WorldSnapshotLimits.FlightFieldReserveBytes. Readouts must be exactly 221 bytes for 16
        /// modules and 109 bytes for 6 modules. The companion must fit both 240 bytes and
        /// F2WireLimits.TargetMessageBytes.
        /// </summary>
        [Test]
        public void EveryMessageWorstCaseWithinBudget()
        {
            var flight10 = FieldBytes(WorstFlight(), 9);
            // A schedule with LastCoveredOffset 1, four availability bytes of 255 and no records
            // is the small end of the flight block, logged as "flight 0 records".
            var schedule = new F2FlightSchedule();
            schedule.LastCoveredOffset = 1;
            schedule.AvailabilityQ8 = new byte[4] { 255, 255, 255, 255 };
            int flight1 = FieldBytes(F2FlightWire.Schedule(schedule), 9);
            int readout16 = FieldBytes(WorstReadout(16), 10);
            int readout6 = FieldBytes(WorstReadout(6), 10);
            int companion = F2FlightWire.Companion(
                0xFFFF_FFFF_FFFEUL, HudFlight(), WorstReadout(16)).CalculateSize();
            TestContext.WriteLine(
                $"flight 0/10 records: {flight1}/{flight10} B; " +
                $"readout 6/16 modules: {readout6}/{readout16} B; companion: {companion} B");
            Assert.Multiple(() =>
            {
                Assert.That(flight10, Is.LessThanOrEqualTo(WorldSnapshotLimits.FlightFieldReserveBytes),
                    $"данные полёта, 10 записей — место строки 2 равно {WorldSnapshotLimits.FlightFieldReserveBytes} Б");
                Assert.That(readout16, Is.EqualTo(221),
                    "HUD 2.2: вложенные показания 16 модулей");
                Assert.That(readout6, Is.EqualTo(109),
                    "HUD 2.2: вложенные показания 6 модулей");
                Assert.That(companion, Is.LessThanOrEqualTo(240),
                    "HUD 2.2: сопутствующее сообщение при D=0");
                Assert.That(companion, Is.LessThanOrEqualTo(
                    F2WireLimits.TargetMessageBytes));
            });
        }

        /// <summary>
        /// Checks the schedule codec limits. Twelve records (offsets 2 through 13, each with four
        /// zero Q8 bytes) are offered, but the encoded change bytes must hold exactly MaxRecords
        /// records, so the extra records are dropped.
        /// </summary>
        [Test]
        public void FieldLimitsEnforced()
        {
            var maxSchedule = new F2FlightSchedule
            {
                LastCoveredOffset = 45,
                RecordOffsets = Enumerable.Range(2, 12).Select(value => (byte)value).ToArray(),
                RecordQ8 = Enumerable.Range(0, 12)
                    .Select(_ => new byte[4]).ToArray(),
            };
            var changes = F2FlightScheduleCodec.EncodeChanges(
                maxSchedule);
            Assert.That(changes.Length / F2FlightSchedule.RecordBytes,
                Is.EqualTo(F2FlightSchedule.MaxRecords),
                "11-я запись не создаётся");
            // Only the fourth TryDecode argument changes across these calls. The values 0 and 2
            // are rejected; 1 is accepted and comes back as LastCoveredOffset 1.
            Assert.That(F2FlightScheduleCodec.TryDecode(
                    0, Array.Empty<byte>(), 0, 0, 10, 1, out _), Is.False,
                "горизонт 0 — блок недействителен");
            Assert.That(F2FlightScheduleCodec.TryDecode(
                    0, Array.Empty<byte>(), 0, 2, 10, 1, out _), Is.False,
                "горизонт вне 1…max(D,1)");
            Assert.That(F2FlightScheduleCodec.TryDecode(
                    0, Array.Empty<byte>(), 0, 1, 10, 1, out var ok), Is.True);
            Assert.That(ok.LastCoveredOffset, Is.EqualTo(1u));
        }

        /// <summary>
        /// Builds a snapshot message whose final serialized size is exactly targetBytes. It adds
        /// asteroids until the size reaches targetBytes - 40, then closes the gap with a padding
        /// field 200. The default tick of 1000 matches the tick F2NeverPushesMessageOver1200 passes
        /// to Place.
        /// </summary>
        internal static ServerMessageProto SnapshotWithBase(
            int targetBytes,
            ControlContextProto context,
            ulong tick = 1000UL)
        {
            var snapshot = new WorldSnapshotProto
            {
                Tick = tick,
                TimestampMs = 1_761_500_000_000UL,
                SpeedOfLightMps = 300f,
                SectorId = 1,
            };
            var message = new ServerMessageProto
            {
                WorldSnapshot = snapshot,
                ControlContext = context,
            };
            uint entityId = 1;
            // Each loop pass adds one asteroid. The loop stops as soon as the size is at least
            // targetBytes - 40, which leaves room for the padding step to reach the exact target.
            while (message.CalculateSize() < targetBytes - 40)
            {
                snapshot.Asteroids.Add(new AsteroidProto
                {
                    EntityId = entityId++,
                    Position = new Vector2Proto { X = 1234.5f, Y = -987.6f },
                    RadiusM = 25f,
                    AsteroidType = 2,
                    Velocity = new Vector2Proto { X = 1f, Y = 2f },
                    Rotation = 1f,
                    AngularVelocity = 0.5f,
                });
            }

            // Field 200 with the length-delimited wire type has tag (200 << 3) | 2 = 1602, which
            // takes 2 varint bytes. The padding costs those 2 bytes, plus the length prefix, plus
            // the padding itself. For example, a 1180-byte message and a 1199-byte target match at
            // padding 16: 2 + 1 + 16 = 19.
            for (int padding = 0; padding <= targetBytes; padding++)
            {
                // Some totals cannot be reached. Padding 127 costs 2 + 1 + 127 = 130, while 128
                // costs 2 + 2 + 128 = 132, so 131 is skipped. A base that overshoots the target or
                // falls in such a gap ends in the exception below.
                if (message.CalculateSize() + 2
                    + CodedOutputStream.ComputeLengthSize(padding) + padding != targetBytes)
                    continue;
                using var stream = new MemoryStream();
                message.WriteTo(stream);
                // leaveOpen keeps the MemoryStream usable, and disposing the CodedOutputStream
                // flushes it. That is why ToArray runs only after this block closes.
                using (var output = new CodedOutputStream(stream, true))
                {
                    output.WriteTag(200, WireFormat.WireType.LengthDelimited);
                    output.WriteBytes(ByteString.CopyFrom(new byte[padding]));
                }
                // Parsing the raw bytes back gives a message object that carries field 200, so its
                // CalculateSize equals targetBytes.
                return ServerMessageProto.Parser.ParseFrom(stream.ToArray());
            }
            throw new InvalidOperationException(
                "Не удалось добить final envelope до заданного размера");
        }

        /// <summary>
        /// Base sizes near the 1200-byte cap force different placements. At 1199 bytes both blocks
        /// go to the companion, at 1100 only the readout does, and at 900 both stay in the
        /// snapshot.
        /// </summary>
        [TestCase(1199, F2PlacementMode.AllCompanion)]
        [TestCase(1100, F2PlacementMode.ReadoutCompanion)]
        [TestCase(900, F2PlacementMode.InSnapshot)]
        public void F2NeverPushesMessageOver1200(int baseBytes, F2PlacementMode expected)
        {
            var connection = new ClientConnection(
                1, new IPEndPoint(IPAddress.Loopback, 1), null, null);
            var context = new ControlContextProto
            {
                SessionGeneration = Guid.NewGuid().ToString("N"),
                Version = 3,
                ShipInstanceId = "personal:primary:19",
                EntityId = 7,
                ClientId = 1,
                HullId = "diesel_pony",
            };
            // The measured base may sit anywhere in [baseBytes, baseBytes + 40], and the first
            // assertion below allows for that range.
            var message = SnapshotWithBase(baseBytes, context);
            int baseSize = message.CalculateSize();
            var blocks = new F2OwnerBlocks
            {
                Flight = HudFlight(),
                Readout = WorstReadout(16),
            };
            // Placement at tick 1000 returns the snapshot bytes, an optional companion, the chosen
            // mode, and a BaseOversized flag.
            var placement = F2FlightWire.Place(message, blocks, connection, 1000);
            TestContext.WriteLine(
                $"base {baseSize} B → snapshot {placement.Data.Length} B, " +
                $"companion {placement.Companion?.CalculateSize() ?? 0} B, mode {placement.Mode}");
            Assert.Multiple(() =>
            {
                Assert.That(baseSize, Is.InRange(baseBytes, baseBytes + 40), "база фикстуры");
                Assert.That(placement.Mode, Is.EqualTo(expected));
                // The snapshot, and the companion when there is one, must each fit
                // F2WireLimits.MaxMessageBytes. The companion must also decode to the same tick,
                // 1000.
                Assert.That(placement.Data.Length, Is.LessThanOrEqualTo(
                    F2WireLimits.MaxMessageBytes), "снимок ≤ 1200 Б");
                if (placement.Companion != null)
                {
                    Assert.That(placement.Companion.CalculateSize(), Is.LessThanOrEqualTo(
                        F2WireLimits.MaxMessageBytes), "сопутствующее ≤ 1200 Б");
                    Assert.That(F2CompanionCodec.Decode(placement.Companion.F2OwnerCompanion).Tick,
                        Is.EqualTo(1000u), "сопутствующее — того же такта");
                }
                var snapshot = ServerMessageProto.Parser.ParseFrom(placement.Data).WorldSnapshot;
                // A block counts as delivered if it sits in the parsed snapshot or in the decoded
                // companion. Both the flight and readout blocks must be delivered whichever mode
                // was chosen.
                bool flightSent = snapshot.OwnerF2Flight != null
                    || F2CompanionCodec.Decode(placement.Companion?.F2OwnerCompanion)?.Flight != null;
                bool readoutSent = snapshot.OwnerF2Readout != null
                    || F2CompanionCodec.Decode(placement.Companion?.F2OwnerCompanion)?.Readout != null;
                Assert.That(flightSent && readoutSent, Is.True,
                    "оба блока доставлены (в снимке либо сопутствующим)");
                Assert.That(placement.BaseOversized, Is.False,
                    "база ≤ 1200 Б — не прежнее превышение");
            });
        }
    }
}
