/*
 * Builds the wire message for a domain station-proximity event. The two aliases separate the
 * domain and proto enums that share the name StationProximityEventType. The type overload maps
 * each known event type one to one and turns any other value into Unspecified instead of throwing.
 */
using System;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Proto;
using ProtoEventType = ALRALOR.Shared.Proto.StationProximityEventType;
using StationProximityEventType = ALRALOR.Shared.ECS.Components.StationProximityEventType;

namespace ALRALOR.Shared.Network;

/// <summary>Maps a domain station-proximity event onto its wire message.</summary>
public static class StationProximityEventMapper
{
	/// <summary>
	/// The zone travels as its raw number. Snapshot flags are written only for StateSnapshot and
	/// the reason only for DockNotReady.
	/// </summary>
	public static StationProximityEventProto ToProto(StationProximityEvent e)
	{
		if (e == null) throw new ArgumentNullException(nameof(e));
		var proto = new StationProximityEventProto
		{
			StationId = (uint)e.StationId,
			EventType = ToProto(e.EventType),
			Zone = (uint)e.Zone,
			ServerTimeMs = e.ServerTimeMs,
		};
		// For every other event type the snapshot flags are left unset and keep their proto
		// defaults.
		if (e.EventType == StationProximityEventType.StateSnapshot)
		{
			proto.SnapshotInsideWelcome = e.SnapshotInsideWelcome;
			proto.SnapshotInsideCommunication = e.SnapshotInsideCommunication;
			proto.SnapshotInsideDock = e.SnapshotInsideDock;
		}
		// A null reason is sent as an empty string, since Google.Protobuf string setters throw on
		// null.
		if (e.EventType == StationProximityEventType.DockNotReady)
			proto.Reason = e.Reason ?? string.Empty;
		return proto;
	}

	public static ProtoEventType ToProto(StationProximityEventType type) => type switch
	{
		StationProximityEventType.WelcomeApproach => ProtoEventType.WelcomeApproach,
		StationProximityEventType.CommunicationApproach => ProtoEventType.CommunicationApproach,
		StationProximityEventType.DockReady => ProtoEventType.DockReady,
		StationProximityEventType.DockNotReady => ProtoEventType.DockNotReady,
		StationProximityEventType.StationLeave => ProtoEventType.StationLeave,
		StationProximityEventType.StateSnapshot => ProtoEventType.StationProximityStateSnapshot,
		_ => ProtoEventType.StationProximityEventUnspecified,
	};
}
