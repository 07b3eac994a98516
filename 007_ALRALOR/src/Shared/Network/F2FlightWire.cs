/*
 * Builds the owner's power/thermal blocks for one connection and places them into a world snapshot
 * message without going past a 1200-byte frame. Build first checks that the entity's runtime
 * belongs to the connection's control context. It always encodes the flight schedule, and encodes
 * the HUD readout only when enough ticks have passed, storing that tick on the connection. Place
 * puts both blocks in the snapshot if they fit. If not, it moves the readout into a separate
 * companion message, and then the flight schedule too, limiting flight-only companions by a second
 * tick stored on the connection.
 */
using System;
using Google.Protobuf;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Network;

/// <summary>Собирает блоки power/thermal-владельца из чистого runtime-состояния.</summary>
public static class F2FlightWire
{
	/// <summary>
	/// Incremented once for each Build call that passes the ownership checks and goes on to produce
	/// blocks.
	/// </summary>
	public static long BuildCount;

	/// <summary>Возвращает null, если runtime не принадлежит текущему владельческому контексту.</summary>
	public static F2OwnerBlocks Build(GameEntity entity, GameWorld world, ClientConnection connection, ulong serverTick, long serverNowMs)
	{
		// Validates the tick before any ownership check, so an out-of-range tick fails even for an
		// entity that would get no blocks.
		SimulationTickRange.RequireWorld(serverTick);
		var context = connection.ControlContext;
		var adapter = world.F2Adapter;
		if (context?.F2 == null || adapter == null || !entity.hasPowerThermalRuntime)
			// Если звено не принадлежит владельческому контексту, блоки для него не собираются.
			return null;
		var runtime = entity.powerThermalRuntime;
		// The runtime must live in the same store as the world's adapter and carry the context's
		// ship instance id. The context's entity id must equal creationIndex + 1, so creationIndex
		// 41 matches EntityId 42.
		if (!ReferenceEquals(runtime.Store, adapter.Store)
			|| runtime.Key.ShipInstanceId != context.ShipInstanceId
			|| (int)context.EntityId != (entity.creationIndex + 1))
			return null;
		BuildCount++;
		// The schedule is encoded on every owned build, while the readout is encoded only on due
		// ticks.
		var flight = Schedule(runtime.Store.FlightSchedule(runtime.Key, serverTick));
		F2ShipReadoutProto readout = null;
		if (ReadoutDue(connection, serverTick))
		{
			readout = Readout(runtime.Store.Readout(runtime.Key, serverNowMs, serverTick));
			// A checked cast throws OverflowException for a tick above long.MaxValue instead of
			// storing a negative value.
			connection.F2LastReadoutTick = checked((long)serverTick);
		}
		return new F2OwnerBlocks { Flight = flight, Readout = readout };
	}

	public static bool ReadoutDue(ClientConnection connection, ulong serverTick)
	{
		var tick = checked((long)SimulationTickRange.RequireWorld(serverTick));
		// A negative last tick means no readout was sent yet. With the last readout at 100, tick
		// 104 gives 4 and is not due, while tick 105 gives 5 and is due.
		return connection.F2LastReadoutTick < 0 || tick - connection.F2LastReadoutTick >= 5;
	}

	public static F2FlightScheduleProto Schedule(F2FlightSchedule s)
	{
		_ = s.LastCoveredTick;
		return new F2FlightScheduleProto { AvailabilityQ8 = F2FlightScheduleCodec.PackQ8(s.AvailabilityQ8), Changes = Google.Protobuf.ByteString.CopyFrom(F2FlightScheduleCodec.EncodeChanges(s)), Flags = s.Flags, LastCoveredOffset = s.LastCoveredOffset };
	}

	public static F2ShipReadoutProto Readout(F2ShipReadout r)
	{
		// A readout may have at most 16 modules and 3 fuel entries, and exactly one diagnostic per
		// module. LimitReasons is read at indices 0 to 3, so it needs at least four entries.
		if (r.Modules.Length > 16 || r.FuelKg.Length > 3 || r.Diagnostics.Length != r.Modules.Length) throw new ArgumentException("неверный размер HUD readout");
		var proto = new F2ShipReadoutProto { HudSchemaVersion = r.HudSchemaVersion, ElectricSupply = r.ElectricSupply, ChargeJ = r.ChargeJ, TemperatureK = r.TemperatureK, Flags = unchecked((uint)r.Flags) };
		proto.FuelKg.AddRange(r.FuelKg);
		var reasons = new byte[4];
		for (int i = 0; i < reasons.Length; i++) reasons[i] = F2LimitReasonCodes.Code(r.LimitReasons[i]);
		proto.LimitReasons = Google.Protobuf.ByteString.CopyFrom(reasons);
		// Each module takes 8 bytes and each diagnostic's upper 3 bytes take 3 more, so 16 modules
		// need 128 and 48 bytes.
		var bytes = new byte[r.Modules.Length * 8];
		var diagnostics = new byte[r.Modules.Length * 3];
		for (int i = 0; i < r.Modules.Length; i++)
		{
			F2PanelCodec.Encode(r.Modules[i], bytes, i * 8);
			uint diagnostic = F2HudCodec.Pack(r.Diagnostics[i]);
			// The packed diagnostic is split into two places. For 0xAABBCCDD, byte 7 of the module
			// slot gets 0xDD, which replaces whatever the panel encoder wrote there, and the
			// diagnostics array gets 0xCC, 0xBB, 0xAA.
			bytes[i * 8 + 7] = unchecked((byte)diagnostic);
			for (int j = 0; j < 3; j++)
				diagnostics[i * 3 + j] = unchecked((byte)(diagnostic >> (8 * (j + 1))));
		}
		proto.ModuleDiagnostics = Google.Protobuf.ByteString.CopyFrom(diagnostics);
		proto.Modules = Google.Protobuf.ByteString.CopyFrom(bytes);
		return proto;
	}

	public static ServerMessageProto Companion(ulong tick, F2FlightScheduleProto flight, F2ShipReadoutProto readout)
		=> new() { F2OwnerCompanion = F2CompanionCodec.Encode(tick, flight, readout) };

	public static F2Placement Place(ServerMessageProto message, F2OwnerBlocks f2, ClientConnection connection, ulong tick)
	{
		SimulationTickRange.RequireWorld(tick);
		var snapshot = message.WorldSnapshot ?? throw new ArgumentException("сообщение без снимка", nameof(message));
		// Both fields are cleared so that a message reused from an earlier call does not send
		// stale owner blocks.
		if (f2 == null)
		{
			snapshot.OwnerF2Flight = null;
			snapshot.OwnerF2Readout = null;
			return new F2Placement(message.ToByteArray(), null, F2PlacementMode.NoF2, false);
		}
		snapshot.OwnerF2Flight = f2.Flight;
		snapshot.OwnerF2Readout = f2.Readout;
		var data = message.ToByteArray();
		// Stage one: both blocks stay in the snapshot when the serialized message is at most 1200
		// bytes.
		if (data.Length <= 1200)
			return new F2Placement(data, null, F2PlacementMode.InSnapshot, false);
		// Тяжёлый readout всегда первым снимается с базового кадра: иначе один 32-Hz
		// кадр молча пересекает транспортный предел.
		var readoutCompanion = f2.Readout;
		snapshot.OwnerF2Readout = null;
		data = message.ToByteArray();
		if (data.Length <= 1200)
		{
			if (readoutCompanion == null)
				return new F2Placement(data, null, F2PlacementMode.InSnapshot, false);
			return new F2Placement(data, Companion(tick, null, readoutCompanion), F2PlacementMode.ReadoutCompanion, false);
		}
		// Stage three: the flight block leaves the snapshot too. BaseOversized reports whether the
		// bare snapshot still exceeds 1200 bytes.
		snapshot.OwnerF2Flight = null;
		data = message.ToByteArray();
		var oversized = data.Length > 1200;
		// A flight-only companion is skipped if one went out less than 2 ticks ago. With the last
		// at 200, tick 201 skips the flight data for this frame, while tick 202 sends it.
		if (readoutCompanion == null && connection.F2LastCompanionFlightTick >= 0
			&& checked((long)SimulationTickRange.RequireWorld(tick)) - connection.F2LastCompanionFlightTick < 2)
			return new F2Placement(data, null, F2PlacementMode.AllCompanionSkipped, oversized);
		var q = Companion(tick, f2.Flight, readoutCompanion);
		// The tick is recorded only when a companion carrying flight data is actually built.
		connection.F2LastCompanionFlightTick = checked((long)tick);
		return new F2Placement(data, q, F2PlacementMode.AllCompanion, oversized);
	}
}

/// <summary>
/// Result of Place: the serialized base message, an optional companion message, the mode chosen and
/// whether the base still exceeds the frame limit.
/// </summary>
public sealed class F2Placement
{
	public byte[] Data { get; }
	public ServerMessageProto Companion { get; }
	public F2PlacementMode Mode { get; }
	public bool BaseOversized { get; }
	public F2Placement(byte[] data, ServerMessageProto companion, F2PlacementMode mode, bool baseOversized) { Data = data; Companion = companion; Mode = mode; BaseOversized = baseOversized; }
}
