using System;
using Google.Protobuf;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Network;

/// <summary>Decoded owner companion: world tick plus the flight schedule and/or the HUD readout.</summary>
public sealed class F2Companion
{
	public ulong Tick { get; init; }
	public F2FlightScheduleProto Flight { get; init; }
	public F2ShipReadoutProto Readout { get; init; }
}

/// <summary>
/// Body of ServerMessageProto.f2_owner_companion: a fixed 6-byte little-endian world tick followed by
/// an F2OwnerCompanionProto that holds field 2 (flight) and/or field 3 (readout), each at most once
/// and nothing else. The fixed header keeps the final message within the 240-byte companion budget
/// for every tick up to 2^48 − 2.
/// </summary>
public static class F2CompanionCodec
{
	public const int HeaderBytes = 6;
	/// <summary>Largest world tick a companion carries (2^48 − 2).</summary>
	public const ulong MaxTick = (1UL << 48) - 2;
	private const int MaxModuleBytes = 16 * 8;
	private const int MaxDiagnosticBytes = 16 * 3;

	public static ByteString Encode(ulong tick, F2FlightScheduleProto flight, F2ShipReadoutProto readout)
	{
		if (tick > MaxTick) throw new ArgumentOutOfRangeException(nameof(tick), "тик companion вне 48 бит");
		var body = new F2OwnerCompanionProto();
		if (flight != null) body.Flight = flight;
		if (readout != null) body.Readout = readout;
		var content = body.ToByteArray();
		var bytes = new byte[HeaderBytes + content.Length];
		for (int i = 0; i < HeaderBytes; i++) bytes[i] = (byte)(tick >> (8 * i));
		content.CopyTo(bytes, HeaderBytes);
		return ByteString.CopyFrom(bytes);
	}

	public static F2Companion Decode(ByteString payload) => TryDecode(payload, out var decoded) ? decoded : null;

	public static bool TryDecode(ByteString payload, out F2Companion decoded)
	{
		decoded = null;
		if (payload == null || payload.Length <= HeaderBytes) return false;
		var span = payload.Span;
		ulong tick = 0;
		for (int i = 0; i < HeaderBytes; i++) tick |= (ulong)span[i] << (8 * i);
		if (tick > MaxTick) return false;
		var body = span.Slice(HeaderBytes).ToArray();
		bool flight = false, readout = false;
		try
		{
			// Only one flight and one readout, each length-delimited; any other tag refuses the body.
			var input = new CodedInputStream(body);
			uint tag;
			while ((tag = input.ReadTag()) != 0)
			{
				if (tag == 18 && !flight) flight = true;
				else if (tag == 26 && !readout) readout = true;
				else return false;
				input.SkipLastField();
			}
			var message = F2OwnerCompanionProto.Parser.ParseFrom(body);
			var r = message.Readout;
			if (r != null && (r.Modules.Length > MaxModuleBytes || r.ModuleDiagnostics.Length > MaxDiagnosticBytes)) return false;
			decoded = new F2Companion { Tick = tick, Flight = message.Flight, Readout = message.Readout };
			return true;
		}
		catch (InvalidProtocolBufferException)
		{
			return false;
		}
	}
}
