/*
 * Builds the static ship descriptor proto from a flight profile, serializes it into a package
 * sized for the reliable channel, and wraps it with its SHA-256 in a server message. Every module
 * index in the descriptor is a position in the ordinal-sorted id list from ModuleOrder. This
 * applies to channels, generator and module entries alike, and the same list is stored in the
 * package for decoding indices.
 */
using System;
using System.Linq;
using Google.Protobuf;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Network;

public static class F2ShipDescriptorWire
{
	// Конверт с идентификацией и маршрутизацией обязан иметь отдельное место в надёжном сообщении.
	public const int ReliableEnvelopeAllowanceBytes = 1024;
	/// <summary>
	/// The descriptor may take at most 65536 − 1024 = 64512 bytes.
	/// </summary>
	public const int MaxReliableMessageBytes = 65536;
	/// <summary>
	/// Ordinal ordering is culture-independent, so ["b", "B", "a"] always becomes ["B", "a", "b"].
	/// </summary>
	public static string[] ModuleOrder(F2FlightProfile profile) => profile.GovernorUnsafe.modules.Select(m => m.id).OrderBy(x => x, StringComparer.Ordinal).ToArray();

	public static F2ShipDescriptorProto Build(F2FlightProfile profile, uint? responseDelayTicks = null)
	{
		// The admission check runs before any governor data is read.
		F2WireAdmission.Check(profile);
		var gov = profile.GovernorUnsafe;
		var modules = ModuleOrder(profile);
		var s = new F2ShipDescriptorProto
		{
			HudSchemaVersion = 1,
			ProfileId = gov.id,
			ProfileRevision = gov.revision,
			ChargeCapacityJ = (float)gov.electrical.storage.capacityJ.value,
			HeatCapacityJPerK = (float)gov.ship.heatCapacityJPerK.value,
			ShipBands = Bands(gov.ship.temperatures),
			ResponseDelayTicks = responseDelayTicks ?? unchecked((uint)profile.ResponseDelayTicks),
			TauFailS = (float)profile.Durability.TauFailS,
			TauRestartS = (float)profile.Durability.TauRestartS,
			HullSystemsW = (float)profile.ServiceRequests.Sum(r => r.requestedW)
		};
		foreach (var r in gov.resources) s.Resources.Add(new F2DescriptorResourceProto { Id = r.id, CapacityKg = (float)r.capacityKg.value, MaxFlowKgPerS = (float)r.maxFlowKgPerS.value });
		// Exactly four channel entries are written in fixed order, so a channel is identified by
		// its position. Absent channels still take a slot with Present = false.
		foreach (var c in new[] { profile.Forward, profile.Reverse, profile.Lateral, profile.Yaw })
		{
			if (c == null) s.Channels.Add(new F2DescriptorChannelProto { Present = false });
			else
			{
				// First throws InvalidOperationException if the channel's module id is not among
				// the governor's modules.
				var m = gov.modules.First(x => x.id == c.ModuleId);
				s.Channels.Add(new F2DescriptorChannelProto { Present = true, ModuleIndex = (uint)Array.IndexOf(modules, c.ModuleId), NominalW = (float)c.RatedUsefulW, KgPerJ = (float)m.massKgPerJ.value, ElectricJPerJ = (float)m.electricJPerJ.value });
			}
		}
		// A missing vital list is treated as empty, so no module is marked vital.
		var vital = gov.modes.vitalModuleIds ?? Array.Empty<string>();
		foreach (var id in modules)
		{
			var m = gov.modules.First(x => x.id == id);
			var d = profile.Durability.Module(id);
			s.Modules.Add(new F2DescriptorModuleProto { Id = id, Kind = m.kind, Vital = vital.Contains(id), EmergencyDepthFraction = (float)d.EmergencyDepthFraction, Bands = Bands(m.temperatures), NominalW = (float)d.RatedW });
		}
		// The generator entry defaults to not present when the profile has no generator dispatch.
		var generator = new F2DescriptorGeneratorProto { Present = false };
		if (profile.GeneratorDispatch != null)
		{
			var s0 = gov.electrical.sources.First(x => x.moduleId == profile.GeneratorDispatch.SourceModuleId);
			generator = new F2DescriptorGeneratorProto { Present = true, ModuleIndex = (uint)Array.IndexOf(modules, s0.moduleId), MaxOutputW = (float)s0.maxOutputW.value, FuelJPerKg = (float)(s0.fuelJPerKg?.value ?? 0), Efficiency = (float)s0.efficiency.value, OnSoc = (float)profile.GeneratorDispatch.OnSoc, OffSoc = (float)profile.GeneratorDispatch.OffSoc, FloorSoc = (float)profile.GeneratorDispatch.FloorSoc };
		}
		s.Generator = generator;
		// Includes the same code table that the HUD readout uses to write its four limit reasons
		// as single bytes.
		s.ReasonCodes.AddRange(F2LimitReasonCodes.Table);
		return s;
	}

	public static F2ShipDescriptorPackage Package(F2FlightProfile profile, F2ProfileUse use, uint? responseDelayTicks = null)
	{
		byte[] bytes = Build(profile, responseDelayTicks).ToByteArray();
		// Example: a 64000-byte descriptor plus 1024 is 65024 and is accepted, while 64600 gives
		// 65624 and is refused.
		if (bytes.Length + ReliableEnvelopeAllowanceBytes > MaxReliableMessageBytes)
			throw new F2FlightRefusalException("INADMISSIBLE_FOR_WIRE", $"описание корабля {profile.ProfileId} ({bytes.Length} Б) не помещается в сообщение надёжного канала {MaxReliableMessageBytes} Б");
		return new F2ShipDescriptorPackage(profile.ProfileId, profile.Revision, bytes, use, ModuleOrder(profile));
	}

	public static ServerMessageProto Message(F2ShipDescriptorPackage package) => new()
	{
		F2ShipDescriptor = new F2ShipDescriptorMessageProto { DescriptorSha256 = Google.Protobuf.ByteString.CopyFrom(package.Sha256), Descriptor_ = Google.Protobuf.ByteString.CopyFrom(package.Bytes) }
	};

	private static F2DescriptorBandsProto Bands(ThermalBandsV03 b) => new() { CriticalLowK = (float)b.criticalLowK.value, WorkLowK = (float)b.workLowK.value, WorkHighK = (float)b.workHighK.value, CriticalHighK = (float)b.criticalHighK.value, RestartColdK = (float)b.restartColdK.value, RestartHotK = (float)b.restartHotK.value };
}
