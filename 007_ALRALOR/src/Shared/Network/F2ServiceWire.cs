/*
 * Turns runtime store state and station catalog entries into fleet and station-service protos.
 * FleetSummary reads the profile, a readout taken at tick 0 and the channel availability for one
 * key. It sums fuel and capacities and picks a single state. StationServices resolves a station's
 * offer and attaches prices as credit-per-unit ratios.
 */
using System;
using System.Linq;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Network;

public static class F2ServiceWire
{
	public static FleetShipF2SummaryProto FleetSummary(F2ShipRuntimeStore store, F2RuntimeKey key, float health, long now)
	{
		var profile = store.Profile(key);
		var governor = profile.Governor;
		var readout = store.Readout(key, now, 0);
		var availability = store.Availability(key);
		var result = new FleetShipF2SummaryProto {
			FuelKg = readout.FuelKg.Sum(v => (double)v),
			FuelCapacityKg = governor.resources.Sum(r => r.capacityKg.value),
			ChargeJ = readout.ChargeJ,
			ChargeCapacityJ = governor.electrical.storage.capacityJ.value,
			TemperatureK = readout.TemperatureK,
			AsOfUnixMs = now
		};
		// The state is chosen in priority order: NeedsRepair when health is at most 0 or any
		// module requires repair, then NoPropulsion, then Limited, otherwise Ok.
		var failed = health <= 0 || readout.Modules.Any(m => m.Action == F2PanelAction.RequiresRepair);
		F2PropulsionChannel[] propulsion = [profile.Forward, profile.Reverse, profile.Lateral, profile.Yaw];
		// Availability positions line up with forward, reverse, lateral and yaw, and only channels
		// the profile actually has are kept. For [1, 0.5, 0, 0] with lateral and yaw absent, the
		// kept values are [1, 0.5], which gives Limited.
		var channels = availability.Where((a, i) => propulsion[i] != null).ToArray();
		bool unknown = channels.Length == 0 || channels.All(v => v == 0);
		bool restricted = channels.Any(v => v < 1);
		result.State = failed ? FleetShipF2StateProto.FleetShipF2StateNeedsRepair : unknown ? FleetShipF2StateProto.FleetShipF2StateNoPropulsion : restricted ? FleetShipF2StateProto.FleetShipF2StateLimited : FleetShipF2StateProto.FleetShipF2StateOk;
		// Empty reasons and "idle" are dropped, and duplicates are removed while keeping the order
		// of first occurrence.
		result.Reasons.AddRange(readout.LimitReasons.Where(r => !string.IsNullOrEmpty(r) && r != "idle").Distinct());
		return result;
	}

	public static StationServicesProto StationServices(F2StationServiceCatalog catalog, StationAddress address)
	{
		var service = catalog.Resolve(address);
		// Returns null when the address resolves to no service or the service offers nothing.
		if (service == null || !service.OffersAnything) return null;
		var result = new StationServicesProto { CatalogRevision = catalog.CatalogRevision, ChargeElectric = service.ChargeElectric, RepairSize = service.RepairTier?.Size.ToString() ?? "", RepairGeneration = (int)(service.RepairTier?.Generation ?? F2ShipGeneration.G0), ChargePrice = service.ChargeElectric ? Ratio(catalog.ChargeTariff) : null, RepairPrice = service.RepairTier == null ? null : Ratio(catalog.RepairTariff) };
		result.FuelSpecies.AddRange(service.FuelSpecies);
		// The fuel price comes from the tariff of the first listed species only.
		if (service.FuelSpecies.Count > 0) result.FuelPrice = Ratio(catalog.FuelTariff(service.FuelSpecies[0]));
		return result;
	}

	private static ServiceRatioProto Ratio(F2ServiceTariff tariff) => new() { Num = tariff.Credits, Den = tariff.PerUnits };
}
