using System;
using System.Linq;

namespace ALRALOR.Shared.PowerThermal.Flight;

/// <summary>Governor evidence for the HUD, taken right after dispatch (GovernorKernelV03.ObserveHud).</summary>
public sealed class F2HudDispatchEvidence
{
    public double ElectricRequestedJ;
    public double ElectricGrantedJ;
    public F2HudDispatchModule[] Modules = Array.Empty<F2HudDispatchModule>();
}

/// <summary>
/// Dispatch evidence of one module plan or electrical source: its HUD cause bits and, for a
/// source, the granted share of its rated output (NaN when not a source).
/// </summary>
public sealed class F2HudDispatchModule
{
    public string Id;
    public ushort Causes;
    public double CapacityRatio = double.NaN;
}

/// <summary>
/// HUD diagnostics of one ship: one observation per module in the durability order, plus the
/// packed electric supply word. Without a step result (hangar) only temperature-derived values are
/// known.
/// </summary>
public static class F2HudObservation
{
    /// <summary>Distance to the next thermal limit, in kelvin, at which a module is reported as near it.</summary>
    public const double NearLimitK = 5d;

    public static F2ModuleObservation[] Build(F2FlightProfile profile, F2ModuleDurabilityStateV1 durability, GovernorStateV03 state,
        double temperatureK, F2FlightStepResult? result, out uint electric)
    {
        if (profile == null) throw new ArgumentNullException(nameof(profile));
        if (durability == null) throw new ArgumentNullException(nameof(durability));
        if (state == null) throw new ArgumentNullException(nameof(state));
        var governor = profile.GovernorUnsafe;
        var modules = durability.Modules;
        var observations = new F2ModuleObservation[modules.Length];
        var dispatch = result?.HudDispatch;
        for (int i = 0; i < modules.Length; i++)
        {
            var wear = modules[i];
            var module = governor.modules.FirstOrDefault(m => m.id == wear.ModuleId);
            var observation = new F2ModuleObservation
            {
                CriticalIntegrity = wear.R < 0d || wear.Durability == F2DurabilityStatus.Inoperable,
            };
            observations[i] = observation;
            if (module == null) continue;
            var bands = module.temperatures;
            bool hotStop = temperatureK >= bands.criticalHighK.value, coldStop = temperatureK <= bands.criticalLowK.value;
            string thermalReason = "idle";
            if (hotStop || coldStop)
            {
                observation.ThermalRatio = 0d;
                thermalReason = hotStop ? "critical-hot-stop" : "critical-cold-stop";
            }
            else
            {
                var factor = GovernorModesV03.ThermalFactor(governor, state.effectiveMode, module, temperatureK);
                observation.ThermalRatio = System.Math.Clamp(factor.factor, 0d, 1d);
                thermalReason = factor.reason;
            }
            // The next limit in each direction: the work edge while inside the work band, else the critical edge.
            double hotLimit = temperatureK < bands.workHighK.value ? bands.workHighK.value : bands.criticalHighK.value;
            double coldLimit = temperatureK > bands.workLowK.value ? bands.workLowK.value : bands.criticalLowK.value;
            if (hotLimit > temperatureK && hotLimit - temperatureK <= NearLimitK) observation.NearHeatK = hotLimit - temperatureK;
            if (coldLimit < temperatureK && temperatureK - coldLimit <= NearLimitK) observation.NearColdK = temperatureK - coldLimit;

            ushort causes = F2HudCodec.Cause(thermalReason);
            var moduleState = state.moduleStateById?.FirstOrDefault(m => m.id == wear.ModuleId);
            if (moduleState != null && moduleState.thermalStopped)
                causes |= F2HudCodec.Cause(Array.IndexOf(moduleState.stopReasons ?? Array.Empty<string>(), "critical-cold-stop") >= 0 ? "critical-cold-stop" : "critical-hot-stop");
            bool failed = wear.Durability != F2DurabilityStatus.Running || moduleState?.durabilityStopped == true;
            if (failed) causes |= F2HudCodec.Cause("durability-failure");
            double capacity = double.NaN;
            if (dispatch != null)
                foreach (var entry in dispatch.Modules)
                {
                    if (entry.Id != wear.ModuleId) continue;
                    causes |= entry.Causes;
                    if (!double.IsNaN(entry.CapacityRatio)) capacity = entry.CapacityRatio;
                }
            observation.Causes = causes;
            if (result == null) continue;
            double requested = Sum(result.HudRequestedJ, wear.ModuleId);
            observation.HasRequest = requested > 0d;
            // A source shows the share of its rated output it may deliver (capacity), not its current load.
            if (!double.IsNaN(capacity)) observation.OutputRatio = System.Math.Clamp(capacity, 0d, 1d);
            else if (observation.HasRequest)
            {
                var grant = result.Grants?.FirstOrDefault(g => g.moduleId == wear.ModuleId);
                double granted = grant != null ? grant.grantedJ : Sum(result.WorkJ, wear.ModuleId);
                double basis = grant != null && grant.requestedJ > 0d ? grant.requestedJ : requested;
                observation.OutputRatio = System.Math.Clamp(granted / basis, 0d, 1d);
            }
            // A module failed by this tick delivers nothing from now on, even if the tick granted it.
            if (failed) observation.OutputRatio = 0d;
        }
        electric = F2HudCodec.Electric(ElectricState(governor, state, dispatch), ChargeRatio(governor, state));
        return observations;
    }

    private static F2ElectricState ElectricState(GovernorProfileV03 governor, GovernorStateV03 state, F2HudDispatchEvidence? dispatch)
    {
        if (dispatch == null) return F2ElectricState.Unknown;
        if (!(dispatch.ElectricRequestedJ > 1e-6)) return F2ElectricState.Idle;
        if (!(dispatch.ElectricGrantedJ > 1e-6)) return F2ElectricState.NoPower;
        if (dispatch.ElectricGrantedJ + 1e-6 < dispatch.ElectricRequestedJ) return F2ElectricState.PowerLimited;
        return state.electricalChargeJ <= 0d && governor.electrical.sources.Length > 0 ? F2ElectricState.GeneratorOnly : F2ElectricState.Supplied;
    }

    private static double ChargeRatio(GovernorProfileV03 governor, GovernorStateV03 state)
    {
        double capacity = governor.electrical.storage.capacityJ.value;
        return capacity > 0d ? System.Math.Clamp(state.electricalChargeJ / capacity, 0d, 1d) : double.NaN;
    }

    private static double Sum(EnergyAmountV03[]? amounts, string id)
    {
        double total = 0d;
        if (amounts != null) foreach (var a in amounts) if (a.id == id) total += a.energyJ;
        return total;
    }
}
