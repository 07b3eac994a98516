/*
 * Converts F2 transition records into event protos and spreads them over server messages that
 * share one control context and ship id. No message may exceed 65536 bytes or 1052 events. Records
 * keep their order. The one that overflows a message starts the next message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Network;

/// <summary>Pure wire packing for F2.11 transition records; it never mutates Proto state.</summary>
public static class F2TransitionWire
{
	// Final envelope limit is 64 KiB.
	public const int MaxRecords = 1052;

	public static F2TransitionEventProto Event(PowerThermal.Flight.F2TransitionRecord record)
	{
		SimulationTickRange.RequireWorld(record.Tick);
		var reason = Encoding.UTF8.GetBytes(record.Reason);
		// At most 32 UTF-8 bytes are allowed: 16 Cyrillic letters take 32 bytes and pass, while 17
		// take 34 and throw.
		if (reason.Length > 32) throw new ArgumentException("Transition reason exceeds 32 bytes");
		var result = new F2TransitionEventProto { Sequence = record.Sequence, ServerTick = record.Tick, Kind = (F2TransitionKindProto)record.Kind, Reason = Google.Protobuf.ByteString.CopyFrom(reason), Value = record.Value };
		// The module index is set only when it exists and is non-negative. Otherwise the field
		// stays unset.
		if (record.ModuleIndex.HasValue && record.ModuleIndex.Value >= 0) result.ModuleIndex = (uint)record.ModuleIndex.Value;
		return result;
	}

	public static IReadOnlyList<ServerMessageProto> Pack(ControlContextProto context, string ship, IReadOnlyList<PowerThermal.Flight.F2TransitionRecord> records)
	{
		ServerMessageProto New() => new() { ControlContext = ControlContextWire.Ordinary(context), F2TransitionEvents = new F2TransitionEventsProto { ShipInstanceId = ship } };
		var result = new List<ServerMessageProto>();
		var current = New();
		foreach (var record in records)
		{
			var item = Event(record);
			current.F2TransitionEvents.Events.Add(item);
			// The size is measured after the item is added, so the exact serialized size including
			// it is checked.
			if (current.CalculateSize() > 65536 || current.F2TransitionEvents.Events.Count > MaxRecords)
			{
				current.F2TransitionEvents.Events.RemoveAt(current.F2TransitionEvents.Events.Count - 1);
				// Запись, не помещающаяся даже в пустой кадр, не даёт порожнего кадра.
				if (current.F2TransitionEvents.Events.Count == 0) throw new System.InvalidOperationException("Transition cannot fit final envelope");
				result.Add(current);
				current = New();
				current.F2TransitionEvents.Events.Add(item);
				// An item that exceeds the limit even alone in a fresh message throws instead of
				// being dropped.
				if (current.CalculateSize() > 65536) throw new System.InvalidOperationException("Transition cannot fit final envelope");
			}
		}
		// The last partly filled message is added here. An empty record list yields an empty
		// result.
		if (current.F2TransitionEvents.Events.Count > 0) result.Add(current);
		return result;
	}
}
