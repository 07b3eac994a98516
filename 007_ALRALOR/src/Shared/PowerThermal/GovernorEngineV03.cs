/*
 * Decides a tick's effective operating mode, its hysteresis latches and which surfaces are
 * deployed, and computes per-module thermal derating, next to the profile classes those
 * calculations read and the exception and result holder used for a tick. Resolve combines a
 * requested mode, the prior governor state and the ship and environment temperatures into a new
 * ModeResolutionV03. Its latched flags and quiet temperatures come from that prior state, so
 * hysteresis holds only when each call receives the state the previous tick produced.
 * ThermalFactor and HasCommonCriticalBand read only the profile and their arguments.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ALRALOR.Shared.PowerThermal;

using Math = System.Math;
/// <summary>
/// Refusal raised as an ArgumentException with a fixed message. The individual refusals are
/// materialized once with ToArray and stored through GovernorSchemaV03.Copy, so callers read them
/// from errors, not from the message.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class GovernorTickRefusalException : ArgumentException
{ public GovernorRefusalV03[] errors { get; } public GovernorTickRefusalException(IEnumerable<GovernorRefusalV03> errors) : base("Governor tick input refused") { this.errors = GovernorSchemaV03.Copy(errors.ToArray()); } }

internal sealed class GovernorKernelExecutionV03
{
    public GovernorTickResultV03 Result { get; }
    public ResourceLedgerV03 Reservations { get; }
    internal GovernorKernelExecutionV03(GovernorTickResultV03 result, ResourceLedgerV03 reservations)
    {
        Result = result;
        // Reservations go through GovernorSchemaV03.Copy, while Result keeps the reference it was
        // given.
        Reservations = GovernorSchemaV03.Copy(reservations);
    }
}

/// <summary>v0.3 mode, hysteresis, and finite thermal-derating factors.</summary>
public sealed class ModeResolutionV03 { public string effectiveMode { get; set; } = default!; public double? quietEntryTemperatureK { get; set; } public double? quietHoldTemperatureK { get; set; } public bool shipColdProtection { get; set; } public bool quietColdCooling { get; set; } public GovernorStateSurfaceDeploymentByIdV03[] surfaceDeploymentById { get; set; } = default!; public GovernorDecisionV03[] decisions { get; set; } = default!; }
public sealed class ThermalFactorV03 { public double factor { get; set; } public string reason { get; set; } = default!; }
public static class GovernorModesV03
{
    /// <summary>
    /// Falls back to Normal when the requested mode is not in the profile's allowed list, and
    /// records a mode-not-permitted decision with zero energy. An allowed request yields no
    /// decisions. In both latches &amp;&amp; binds tighter than ||, so each reads "crossed the on
    /// threshold, or already latched and not yet past the off threshold". Example with coldOnK 270
    /// and coldOffK 280: at 275 K a latched ship stays protected and an unlatched one does not.
    /// </summary>
    public static ModeResolutionV03 Resolve(GovernorProfileV03 p, GovernorStateV03 s, string requested, double t, double env)
    {
        bool allowed = p.modes.allowed.Contains(requested);
        string mode = allowed ? requested : "Normal";
        // Entry is true only on the tick that switches into Quiet. On that tick the current
        // temperature becomes the entry point and the hold point is capped at quietUpperK.
        // Otherwise both values carry over from the state unchanged, even after leaving Quiet.
        bool entry = mode == "Quiet" && s.effectiveMode != "Quiet";
        // Surfaces are listed in ordinal id order. Hull and non-closable surfaces are always
        // deployed. Closable ones open only outside Quiet and only while the environment is colder
        // than the ship: env 3 K with ship 290 K opens them, env 300 K keeps them shut.
        return new ModeResolutionV03
        {
            effectiveMode = mode,
            quietEntryTemperatureK = entry ? t : s.quietEntryTemperatureK,
            quietHoldTemperatureK = entry ? Math.Min(t, p.modes.quietUpperK.value) : s.quietHoldTemperatureK,
            shipColdProtection = t <= p.modes.coldOnK.value || s.modeLatches.shipColdProtection && t < p.modes.coldOffK.value,
            quietColdCooling = mode == "Quiet" && (t >= p.modes.quietOnK.value || s.modeLatches.quietColdCooling && t > p.modes.quietOffK.value),
            surfaceDeploymentById = p.surfaces.OrderBy(x => x.id, StringComparer.Ordinal).Select(x => new GovernorStateSurfaceDeploymentByIdV03 { id = x.id, deployed = x.kind == "hull" || !x.closable || (mode != "Quiet" && env < t) }).ToArray(),
            decisions = allowed ? Array.Empty<GovernorDecisionV03>() : new[] { new GovernorDecisionV03 { id = "mode:" + requested, moduleId = p.ship.id, stage = "0", reason = "mode-not-permitted", requestedJ = 0, actualJ = 0 } }
        };
    }
    /// <summary>
    /// Linear ramp on each side of the working band. Cold side: criticalLowK 200, workLowK 250, t
    /// 225 gives (225-200)/(250-200) = 0.5. Hot side: workHighK 350, criticalHighK 400, t 380 gives
    /// (400-380)/(400-350) = 0.4. Past a critical limit the clamp gives 0. Exactly at workLowK or
    /// workHighK the code falls through to factor 1 with reason idle.
    /// </summary>
    public static ThermalFactorV03 ThermalFactor(GovernorProfileV03 p, string mode, ModuleProfileV03 m, double t)
    {
        var bands = m.temperatures;
        if (t < bands.workLowK.value) { return new ThermalFactorV03 { factor = Math.Clamp((t - bands.criticalLowK.value) / (bands.workLowK.value - bands.criticalLowK.value), 0, 1), reason = "cold-derating" }; }
        if (t > bands.workHighK.value)
        {
            // A Military ship in Combat skips hot derating and keeps factor 1 past workHighK, even
            // above criticalHighK; cold derating still applies.
            if (mode == "Combat" && p.ship.@class == "Military") { return new ThermalFactorV03 { factor = 1, reason = "idle" }; }
            return new ThermalFactorV03 { factor = Math.Clamp((bands.criticalHighK.value - t) / (bands.criticalHighK.value - bands.workHighK.value), 0, 1), reason = "hot-derating" };
        }
        return new ThermalFactorV03 { factor = 1, reason = "idle" };
    }
    /// <summary>
    /// Uses only the modules whose id is in the set, and fewer than two always passes. Otherwise
    /// the critical ranges must overlap strictly: [200, 400] and [250, 380] pass because 250 &lt;
    /// 380, while [200, 300] and [300, 400] fail because 300 &lt; 300 is false.
    /// </summary>
    public static bool HasCommonCriticalBand(GovernorProfileV03 p, System.Collections.Generic.ISet<string> requested) { var modules = p.modules.Where(x => requested.Contains(x.id)).ToArray(); return modules.Length < 2 || modules.Max(x => x.temperatures.criticalLowK.value) < modules.Min(x => x.temperatures.criticalHighK.value); }
}
public sealed class ThermalBandsV03 { public SiValueV03 criticalLowK { get; set; } = default!; public SiValueV03 workLowK { get; set; } = default!; public SiValueV03 workHighK { get; set; } = default!; public SiValueV03 criticalHighK { get; set; } = default!; public SiValueV03 restartColdK { get; set; } = default!; public SiValueV03 restartHotK { get; set; } = default!; }
public sealed class BufferTemperaturePointV03 { public SiValueV03 energyJ { get; set; } = default!; public SiValueV03 temperatureK { get; set; } = default!; }
public sealed class BufferPhysicalV03
{
    public string? id { get; set; } public SiValueV03 capacityJ { get; set; } = default!; public BufferTemperaturePointV03[] temperatureByEnergy { get; set; } = default!; public SiValueV03 inputW { get; set; } = default!; public SiValueV03 outputW { get; set; } = default!; public SiValueV03 sharedW { get; set; } = default!; public SiValueV03 conductanceWPerK { get; set; } = default!; public string[] compatibleModuleIds { get; set; } = default!;
}
/// <summary>
/// Has the same physical fields as BufferPhysicalV03 plus memberIds. BankFingerprint leaves out id
/// and memberIds, so banks that differ only there get the same fingerprint.
/// </summary>
public sealed class BufferBankProfileV03 { public string? id { get; set; } public SiValueV03 capacityJ { get; set; } = default!; public BufferTemperaturePointV03[] temperatureByEnergy { get; set; } = default!; public SiValueV03 inputW { get; set; } = default!; public SiValueV03 outputW { get; set; } = default!; public SiValueV03 sharedW { get; set; } = default!; public SiValueV03 conductanceWPerK { get; set; } = default!; public string[] compatibleModuleIds { get; set; } = default!; public string[] memberIds { get; set; } = default!; }
public sealed class PaidActivePanelV1 { public string version { get; set; } = default!; public SiValueV03 pumpPowerW { get; set; } = default!; }
public sealed class ModuleProfileV03 { public string? id { get; set; } public string? kind { get; set; } public ThermalBandsV03 temperatures { get; set; } = default!; public SiValueV03 requestCapW { get; set; } = default!; public SiValueV03 capW { get; set; } = default!; public SiValueV03 minSourceTemperatureK { get; set; } = default!; public SiValueV03 electricJPerJ { get; set; } = default!; public SiValueV03 massKgPerJ { get; set; } = default!; public SiValueV03 auxHeatJPerJ { get; set; } = default!; public SiValueV03 standbyHeatW { get; set; } = default!; public string? auxHeatDestination { get; set; } public string? resourceId { get; set; } public string[]? compatibleBankIds { get; set; } public PaidActivePanelV1? activePanelV1 { get; set; } }
/// <summary>
/// Area and emissivity drive SignedRadiation; kind and closable decide deployment in Resolve.
/// </summary>
public sealed class SurfaceProfileV03 { public string? id { get; set; } public string? moduleId { get; set; } public string? kind { get; set; } public SiValueV03 areaM2 { get; set; } = default!; public SiValueV03 emissivity { get; set; } = default!; public bool closable { get; set; } public string? thermoinverterId { get; set; } }
public sealed class WaterTankProfileV03 { public string? id { get; set; } public string? resourceId { get; set; } public SiValueV03 heatCapacityJPerKgK { get; set; } = default!; public SiValueV03 latentHeatJPerKg { get; set; } = default!; public SiValueV03 referenceTemperatureK { get; set; } = default!; public SiValueV03 freezeK { get; set; } = default!; public SiValueV03 protectionOnK { get; set; } = default!; public SiValueV03 protectionOffK { get; set; } = default!; public SiValueV03 conductanceWPerK { get; set; } = default!; public SiValueV03 exchangeCapW { get; set; } = default!; public SiValueV03 heaterCapW { get; set; } = default!; }
public sealed class GovernorProfileV03
{
    public string version { get; set; } = default!; public string governorVersion { get; set; } = default!; public string? id { get; set; } public string? revision { get; set; } public GovernorProfileShipV03 ship { get; set; } = default!; public BufferPhysicalV03[] buffers { get; set; } = default!; public BufferBankProfileV03[] banks { get; set; } = default!; public GovernorProfileElectricalV03 electrical { get; set; } = default!; public GovernorProfileResourcesV03[] resources { get; set; } = default!; public ModuleProfileV03[] modules { get; set; } = default!; public SurfaceProfileV03[] surfaces { get; set; } = default!; public GovernorProfileThermoinvertersV03[] thermoinverters { get; set; } = default!; public GovernorProfileHydrogenCoolersV03[] hydrogenCoolers { get; set; } = default!; public WaterTankProfileV03[] waterTanks { get; set; } = default!; public GovernorProfileModesV03 modes { get; set; } = default!; public GovernorProfileFailurePolicyV03 failurePolicy { get; set; } = default!; public GovernorProfileNumericalV03 numerical { get; set; } = default!;
}
/// <summary>
/// ShipTemperature divides stored energy by heatCapacityJPerK. A zero value produces no accepted
/// temperature.
/// </summary>
public sealed class GovernorProfileShipV03 { public string? id { get; set; } public string? @class { get; set; } public SiValueV03 heatCapacityJPerK { get; set; } = default!; public ThermalBandsV03 temperatures { get; set; } = default!; }
public sealed class GovernorProfileElectricalV03 { public GovernorProfileElectricalStorageV03 storage { get; set; } = default!; public GovernorProfileElectricalSourcesV03[] sources { get; set; } = default!; public GovernorProfileElectricalLoadsV03[] loads { get; set; } = default!; }
public sealed class GovernorProfileElectricalStorageV03 { public SiValueV03 capacityJ { get; set; } = default!; public SiValueV03 maxChargeW { get; set; } = default!; public SiValueV03 maxDischargeW { get; set; } = default!; }
public sealed class GovernorProfileElectricalSourcesV03 { public string? id { get; set; } public string? moduleId { get; set; } public SiValueV03 maxOutputW { get; set; } = default!; public SiValueV03 efficiency { get; set; } = default!; public SiValueV03 hostHeatFraction { get; set; } = default!; public string? resourceId { get; set; } public SiValueV03 fuelJPerKg { get; set; } = default!; }
