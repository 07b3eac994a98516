/*
 * Checks that a domain StationProximityEvent survives mapping through
 * StationProximityEventMapper.ToProto, binary serialization with ToByteArray and parsing back with
 * the generated parser. Most tests build a domain event, map it, serialize and reparse it, then
 * assert on the decoded proto fields. Two tests stop after mapping to check what ToProto writes
 * into fields that do not apply to the event type. The domain and proto enums share a name, so the
 * alias binds the short name to the domain enum and every proto enum reference is written fully
 * qualified. The last test goes through the ServerMessageProto envelope to check that the oneof
 * case survives, and no test shares state with another.
 */
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using StationProximityEventType = ALRALOR.Shared.ECS.Components.StationProximityEventType;

namespace ALRALOR.Shared.Tests.Proto;

/// <summary>
/// Контрактный round-trip proto-обёрток StationProximityEvent (plan-0291 §6.3,
/// park-0291-post-deploy-review п. 2): server → proto.Serialize/ParseFrom → mapper → domain.
/// </summary>
[TestFixture]
public class StationProximityEventRoundTripTests
{
    // =========================================================================
    // 1. Все 6 вариантов StationProximityEventType — round-trip
    // =========================================================================

    [TestCase(StationProximityEventType.WelcomeApproach,
              ALRALOR.Shared.Proto.StationProximityEventType.WelcomeApproach)]
    [TestCase(StationProximityEventType.CommunicationApproach,
              ALRALOR.Shared.Proto.StationProximityEventType.CommunicationApproach)]
    [TestCase(StationProximityEventType.DockReady,
              ALRALOR.Shared.Proto.StationProximityEventType.DockReady)]
    [TestCase(StationProximityEventType.DockNotReady,
              ALRALOR.Shared.Proto.StationProximityEventType.DockNotReady)]
    [TestCase(StationProximityEventType.StationLeave,
              ALRALOR.Shared.Proto.StationProximityEventType.StationLeave)]
    [TestCase(StationProximityEventType.StateSnapshot,
              ALRALOR.Shared.Proto.StationProximityEventType.StationProximityStateSnapshot)]
    public void RoundTrip_PreservesEventType(StationProximityEventType domainType, ALRALOR.Shared.Proto.StationProximityEventType expectedProto)
    {
        // StationId 2 and ServerTimeMs 1234.5 stay fixed across all six cases. 1234.5 is exactly
        // representable in binary floating point, so the exact equality check after decoding can
        // hold. The expected proto value is passed per case because the domain StateSnapshot maps
        // to a differently named proto member.
        var original = new StationProximityEvent
        {
            StationId = 2,
            EventType = domainType,
            Zone = StationProximityZone.None,
            ServerTimeMs = 1234.5
        };

        var proto = StationProximityEventMapper.ToProto(original);
        // Serializing and reparsing with a fresh parser checks the wire encoding itself, not only
        // the in-memory object that the mapper returned.
        byte[] bytes = proto.ToByteArray();
        var decoded = StationProximityEventProto.Parser.ParseFrom(bytes);

        Assert.That(decoded.EventType, Is.EqualTo(expectedProto));
        Assert.That(decoded.StationId, Is.EqualTo(2u));
        Assert.That(decoded.ServerTimeMs, Is.EqualTo(1234.5));
    }

    // =========================================================================
    // 2. StationLeave с zone=Communication — zone сохраняется
    // =========================================================================

    [Test]
    public void RoundTrip_StationLeave_PreservesZone()
    {
        // Communication is a non-None zone, so a mapper that dropped or ignored the zone would
        // decode to a different value and fail the zone check.
        var original = new StationProximityEvent
        {
            StationId = 1,
            EventType = StationProximityEventType.StationLeave,
            Zone = StationProximityZone.Communication,
            ServerTimeMs = 0
        };

        var proto = StationProximityEventMapper.ToProto(original);
        var decoded = StationProximityEventProto.Parser.ParseFrom(proto.ToByteArray());

        Assert.That(decoded.EventType, Is.EqualTo(ALRALOR.Shared.Proto.StationProximityEventType.StationLeave));
        // The zone travels as an unsigned number on the wire, and Communication must arrive as 2.
        // Reordering the domain enum or changing the mapping will break this check.
        Assert.That(decoded.Zone, Is.EqualTo(2u), "Communication = 2 (§7.6)");
    }

    // =========================================================================
    // 3. StateSnapshot с insideWelcome=true, insideComm=true, insideDock=false
    // =========================================================================

    [Test]
    public void RoundTrip_StateSnapshot_PreservesInsideFlags()
    {
        // Two flags are set true and one false. A mapper that copied one flag into all three, or
        // swapped any two of them, fails at least one of the assertions below.
        var original = new StationProximityEvent
        {
            StationId = 3,
            EventType = StationProximityEventType.StateSnapshot,
            Zone = StationProximityZone.None,
            ServerTimeMs = 500,
            SnapshotInsideWelcome = true,
            SnapshotInsideCommunication = true,
            SnapshotInsideDock = false
        };

        var proto = StationProximityEventMapper.ToProto(original);
        var decoded = StationProximityEventProto.Parser.ParseFrom(proto.ToByteArray());

        Assert.That(decoded.EventType, Is.EqualTo(ALRALOR.Shared.Proto.StationProximityEventType.StationProximityStateSnapshot));
        Assert.That(decoded.SnapshotInsideWelcome, Is.True);
        Assert.That(decoded.SnapshotInsideCommunication, Is.True);
        Assert.That(decoded.SnapshotInsideDock, Is.False);
    }

    // =========================================================================
    // 4. ToProto для не-snapshot событий — snapshot-поля остаются false
    // =========================================================================

    [Test]
    public void ToProto_NonSnapshotEvent_LeavesSnapshotFlagsFalse()
    {
        var ev = new StationProximityEvent
        {
            StationId = 1,
            EventType = StationProximityEventType.WelcomeApproach,
            Zone = StationProximityZone.None,
            // Поля snapshot выставлены — но это WelcomeApproach, не StateSnapshot:
            SnapshotInsideWelcome = true
        };

        // The mapper output is inspected directly without serialization. A false flag would read
        // back as false either way, so a round trip would add nothing to this check.
        var proto = StationProximityEventMapper.ToProto(ev);

        Assert.That(proto.SnapshotInsideWelcome, Is.False,
            "snapshot-поля заполняются только для StateSnapshot (§7.6)");
    }

    // =========================================================================
    // 5. DockNotReady с причиной — round-trip сохраняет Reason
    // =========================================================================

    [Test]
    public void RoundTrip_DockNotReady_PreservesReason()
    {
        // The reason is free text that the mapper should copy verbatim. The assertion after
        // decoding expects exactly the same string.
        var original = new StationProximityEvent
        {
            StationId = 2,
            EventType = StationProximityEventType.DockNotReady,
            Zone = StationProximityZone.None,
            Reason = "speed_too_high"
        };

        var proto = StationProximityEventMapper.ToProto(original);
        var decoded = StationProximityEventProto.Parser.ParseFrom(proto.ToByteArray());

        Assert.That(decoded.EventType, Is.EqualTo(ALRALOR.Shared.Proto.StationProximityEventType.DockNotReady));
        Assert.That(decoded.Reason, Is.EqualTo("speed_too_high"), "reason (поле 8) сохраняется на wire");
    }

    // =========================================================================
    // 6. ToProto для не-DockNotReady событий — Reason пуст
    // =========================================================================

    [Test]
    public void ToProto_NonDockNotReady_ReasonEmpty()
    {
        var ev = new StationProximityEvent
        {
            StationId = 1,
            EventType = StationProximityEventType.DockReady,
            Zone = StationProximityZone.None
        };

        var proto = StationProximityEventMapper.ToProto(ev);

        // Is.Empty passes only for an empty, non-null string. The proto string field must
        // therefore hold its empty default, since no Reason was given for this DockReady event.
        Assert.That(proto.Reason, Is.Empty, "reason пуст для событий кроме DockNotReady");
    }

    // =========================================================================
    // 7. ServerMessageProto wrapping: station_proximity_event round-trip
    // =========================================================================

    [Test]
    public void ServerMessage_WrapsStationProximityEvent_RoundTrip()
    {
        var domainEvent = new StationProximityEvent
        {
            StationId = 1,
            EventType = StationProximityEventType.DockReady,
            Zone = StationProximityZone.None
        };

        // Assigning the mapped proto to this envelope member selects the station proximity case of
        // the message oneof.
        var serverMsg = new ServerMessageProto
        {
            StationProximityEvent = StationProximityEventMapper.ToProto(domainEvent)
        };

        byte[] bytes = serverMsg.ToByteArray();
        var decodedMsg = ServerMessageProto.Parser.ParseFrom(bytes);

        // The oneof case is checked first because the envelope's StationProximityEvent getter
        // returns null when another case is set. In that situation the next assertion would throw
        // instead of reporting a clear mismatch.
        Assert.That(decodedMsg.MessageCase, Is.EqualTo(ServerMessageProto.MessageOneofCase.StationProximityEvent));
        Assert.That(decodedMsg.StationProximityEvent.EventType,
            Is.EqualTo(ALRALOR.Shared.Proto.StationProximityEventType.DockReady));
    }
}
