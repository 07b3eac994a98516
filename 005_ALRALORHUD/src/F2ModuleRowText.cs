/*
 * Turns a module mini-panel state into short display strings for its action line and right-hand
 * column. Every number is formatted with the invariant culture, so output does not vary with
 * locale, and a missing optional value shows as an em dash.
 */
using System.Globalization;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.HUD;

public static class F2ModuleRowText
{
    /// <summary>
    /// Any action value not listed here yields null, meaning no action text.
    /// </summary>
    public static string? Action(F2ModuleMiniPanelState s) => s.Action switch
    {
        F2PanelAction.RestartCooldown => "RESTART " + Percent(s.RestartPercent) + " · " + Secs(s.SecondsLeft),
        F2PanelAction.RestartReady => "RESTART " + Percent(s.RestartPercent),
        F2PanelAction.Starting => "STARTING...",
        F2PanelAction.StartingCountdown => "STARTING · " + Secs(s.SecondsLeft),
        F2PanelAction.FailedToStart => "FAILED TO START",
        F2PanelAction.RetryWait => "RETRY " + Percent(s.RestartPercent) + " · " + Secs(s.SecondsLeft),
        F2PanelAction.RunningFeedback => "RUNNING",
        F2PanelAction.CoolDown => "COOL TO ≤" + Kelvin(s.ThresholdK),
        F2PanelAction.WarmUp => "WARM TO ≥" + Kelvin(s.ThresholdK),
        F2PanelAction.RequiresRepair => "REQUIRES REPAIR",
        _ => null
    };

    /// <summary>
    /// With no diagnostic, shows the bar percent. Otherwise it alternates on frame parity: even
    /// frames show INOPERABLE or FAILURE, odd frames the cause, e.g. frame 4 gives "FAILURE" for a
    /// non-Inoperable diagnostic and frame 5 gives "OVERHEAT".
    /// </summary>
    public static string Right(F2ModuleMiniPanelState s, int frame) =>
        s.Diagnostic == F2PanelDiagnostic.None
            ? s.BarPercent.ToString(CultureInfo.InvariantCulture) + "%"
            : frame % 2 == 0 ? s.Diagnostic == F2PanelDiagnostic.Inoperable ? "INOPERABLE" : "FAILURE" : Cause(s.Cause);
    public static string Cause(F2DurabilityCause cause) => cause switch
    {
        F2DurabilityCause.Wear => "WEAR", F2DurabilityCause.Damage => "DAMAGE",
        F2DurabilityCause.Overheat => "OVERHEAT", F2DurabilityCause.Frozen => "FROZEN", _ => "—"
    };
    private static string Percent(int? value) => value is { } p ? p.ToString(CultureInfo.InvariantCulture) + "%" : "—";
    /// <summary>
    /// Seconds are padded to at least two digits: 7 gives "07s", 125 gives "125s".
    /// </summary>
    private static string Secs(int? value) => value is { } s ? s.ToString("00", CultureInfo.InvariantCulture) + "s" : "—";
    /// <summary>
    /// Up to three decimals, trailing zeros dropped: 273.15 gives "273.15 K", 80.0 gives "80 K";
    /// null gives "— K" so the unit still shows.
    /// </summary>
    private static string Kelvin(double? value) => value is { } k ? k.ToString("0.###", CultureInfo.InvariantCulture) + " K" : "— K";
}
