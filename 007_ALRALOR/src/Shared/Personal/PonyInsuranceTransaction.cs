/*
 * Builds the replacement ship for a wrecked ship of one fixed preset. CanReplace gates on the
 * preset id. BuildReplacement checks the profile package against the requested use and the old
 * hull, then derives a new instance id and number from earlier insurance retirements. It then
 * creates a fresh checkpoint and pulls fuel across through CarryFuel. The fleet is only read; the
 * returned ship is the caller's to store.
 */
using System;
using System.Globalization;
using System.Linq;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Personal;

using Math = System.Math;

/// <summary>
/// PURE one-shot replacement payload for the configured non-starter Pony preset.
/// Callers must validate the wrecked instance first and commit the returned whole-document state atomically.
/// </summary>
public static class PonyInsuranceTransaction
{
    public static bool CanReplace(OwnedShipData ship) => ship.PresetId == "f1_pony_fixed";

    public static OwnedShipData BuildReplacement(OwnedFleetData fleet, OwnedShipData old, F2ShipProfilePackage package,
        F2ProfileUse use, PersonalShipPose pose, long floorNum, long floorDen, long now)
    {
        if (!CanReplace(old)) throw new InvalidOperationException("not_replaceable");
        if (package == null || package.Use != use || use == F2ProfileUse.Persistence || package.HullId != old.HullId)
            throw new InvalidOperationException("profile_unavailable");
        // With two retired ships whose receipt reason is "insurance-replacement",
        // replacementNumber is 3; a null RetiredShips list gives 1.
        var replacementNumber = 1 + (fleet.RetiredShips?.Count(r => r.Receipt.Reason == "insurance-replacement") ?? 0);
        // Cutting at the first "~ins" keeps suffixes from stacking: "abc~ins2" gives root "abc",
        // so the new id is "abc~ins3", not "abc~ins2~ins3".
        var root = old.ShipInstanceId.Split(new[] { "~ins" }, StringSplitOptions.None)[0];
        var instanceId = root + "~ins" + replacementNumber.ToString(CultureInfo.InvariantCulture);
        var config = FixedShipPresets.Resolve(old.PresetId, old.PresetRevision, old.HullId);
        var checkpoint = F2ShipCheckpointInitializer.Create(package, instanceId, true, now);
        CarryFuel(old.F2.Read(package.Flight), checkpoint, package.Flight, floorNum, floorDen);
        // Number is offset above the highest number in the starter set by replacementNumber, and
        // health starts at the hull maximum.
        return new OwnedShipData
        {
            ShipInstanceId = instanceId,
            Number = FixedShipPresets.CreateStarter("insurance").Max(s => s.Number) + replacementNumber,
            HullId = old.HullId,
            PresetId = old.PresetId,
            PresetRevision = old.PresetRevision,
            CapacityScu = config.Hull.BayCapacityScu,
            Health = config.Hull.Hull_HP,
            MaxHealth = config.Hull.Hull_HP,
            Pose = pose,
            F2 = F2ShipCheckpointData.From(checkpoint),
        };
    }

    /// <summary>Copies governor resource masses only, raised to the floor fraction of capacity; other subsystems remain exactly fresh.</summary>
    public static void CarryFuel(F2ShipCheckpointV1 old, F2ShipCheckpointV1 fresh, F2FlightProfile profile,
        long numerator, long denominator)
    {
        // Requires 0 < numerator <= denominator, so the floor fraction lies in (0, 1].
        if (numerator <= 0 || denominator < numerator)
            throw new ArgumentOutOfRangeException(nameof(numerator));
        foreach (var resource in profile.Governor.resources)
        {
            var capacity = resource.capacityKg.value;
            var oldMass = old.Governor.resourceMassKg.Single(r => r.id == resource.id).massKg;
            // Capacity 100 with floor 1/4: old mass 10 becomes max(10, ceil(25)) = 25, while old
            // mass 80 stays 80; the result never exceeds capacity. Single throws if a governor
            // resource id is missing or repeated in either checkpoint.
            fresh.Governor.resourceMassKg.Single(r => r.id == resource.id).massKg =
                Math.Min(capacity, Math.Max(oldMass, Math.Ceiling(capacity * numerator / denominator)));
        }
    }
}
