using System.Linq;
using System.Text;

namespace ALRALOR.Shared.PowerThermal.Flight;

/// <summary>
/// Admission of a flight profile to the network: the descriptor must fit the fixed wire limits, the
/// announced availability (F2AnnouncementRing) must be payable from the profile's own flow and
/// discharge ceilings at peak demand, and a RESTART cooldown must outlast the step interval.
/// Refusals carry <see cref="Code"/>; the offline model of the same profile is not affected.
/// </summary>
public static class F2WireAdmission
{
    public const string Code = "WIRE_ADMISSION_REFUSED";

    public static void Check(F2FlightProfile profile)
    {
        if (profile == null) throw Refuse("профиль обязателен");
        GovernorProfileV03 g = profile.GovernorUnsafe;
        if (Bytes(g.id) > F2WireLimits.MaxProfileIdBytes) throw Refuse($"profileId длиннее {F2WireLimits.MaxProfileIdBytes} байт");
        if (Bytes(g.revision) > F2WireLimits.MaxRevisionBytes) throw Refuse($"revision длиннее {F2WireLimits.MaxRevisionBytes} байт");
        if (g.modules.Length > F2WireLimits.MaxModules) throw Refuse($"модулей {g.modules.Length} > {F2WireLimits.MaxModules}");
        foreach (var m in g.modules)
            if (Bytes(m.id) > F2WireLimits.MaxModuleIdBytes) throw Refuse($"id модуля {m.id} длиннее {F2WireLimits.MaxModuleIdBytes} байт");
        if (g.resources.Length > F2WireLimits.MaxResources) throw Refuse($"ресурсов {g.resources.Length} > {F2WireLimits.MaxResources}");
        foreach (var r in g.resources)
        {
            double peak = PeakResourceFlowKgPerS(profile, r.id);
            if (!(peak <= r.maxFlowKgPerS.value)) throw Refuse($"потолок потока {r.id}: {r.maxFlowKgPerS.value} кг/с < пика {peak} кг/с");
        }
        double draw = PeakElectricDrawW(profile);
        if (!(draw <= g.electrical.storage.maxDischargeW.value)) throw Refuse($"потолок разряда {g.electrical.storage.maxDischargeW.value} Вт < пика отбора {draw} Вт");
        if (profile.Durability != null && !(profile.Durability.TauRestartS >= F2WireLimits.MinStepIntervalS))
            throw Refuse($"cooldown RESTART {profile.Durability.TauRestartS} с короче {F2WireLimits.MinStepIntervalS} с");
    }

    /// <summary>Upper bound of the ship temperature change in one tick (GovernorSchemaV03.MaxTickDeltaK).</summary>
    public static double TickDeltaK(F2FlightProfile profile) => GovernorSchemaV03.MaxTickDeltaK(profile.GovernorUnsafe);

    /// <summary>
    /// Peak mass flow of one resource: every module on it at its cap, plus every electrical source
    /// burning it at full output.
    /// </summary>
    public static double PeakResourceFlowKgPerS(F2FlightProfile profile, string resourceId)
    {
        GovernorProfileV03 g = profile.GovernorUnsafe;
        double modules = g.modules.Where(m => m.resourceId == resourceId).Sum(m => m.capW.value * m.massKgPerJ.value);
        double sources = g.electrical.sources.Where(s => s.resourceId == resourceId && s.fuelJPerKg != null)
            .Sum(s => s.maxOutputW.value / (s.efficiency.value * s.fuelJPerKg.value));
        return modules + sources;
    }

    /// <summary>Peak electrical draw: every module at its cap, plus the pumps of paid active panels.</summary>
    public static double PeakElectricDrawW(F2FlightProfile profile)
    {
        GovernorProfileV03 g = profile.GovernorUnsafe;
        return g.modules.Sum(m => m.capW.value * m.electricJPerJ.value + (m.activePanelV1?.pumpPowerW?.value ?? 0d));
    }

    private static int Bytes(string? text) => text == null ? 0 : Encoding.UTF8.GetByteCount(text);

    private static F2FlightRefusalException Refuse(string message) => new F2FlightRefusalException(Code, message);
}
