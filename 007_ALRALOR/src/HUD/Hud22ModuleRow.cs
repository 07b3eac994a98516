/*
 * Holds one service row of the ship systems strip: outside code fills the public fields, and the
 * read-only members turn Panel, Observation, IsStale and Causes into display text and flags each
 * time they are read. A row without a Panel shows no bar, cannot restart, and reads "NO DATA" in
 * both its action and diagnostic text.
 */
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.HUD
{
    /// <summary>
    /// One labelled service system on the ship systems strip. The panel state
    /// decides the colour, the diagnostic and the recovery action; a stale row
    /// keeps its last panel but suppresses every recovery control.
    /// </summary>
    public sealed class Hud22ModuleRow
    {
        public int Index;
        public string Id;
        public string Name;
        public string OutputTag;
        public string OutputText;
        public string Causes;
        public string Recovery;
        public string NearText;
        public string Detail;
        public F2ModuleMiniPanelState Panel;
        public F2ModuleObservation Observation;
        public bool IsStale;

        public bool ShowBar
        {
            get
            {
                if (Panel == null)
                {
                    return false;
                }

                // Repair is checked before the red-square rule, so a row needing repair keeps its
                // bar even when its square is red.
                if (Panel.Action == F2PanelAction.RequiresRepair)
                {
                    return true;
                }

                // A red square with any action other than None hides the bar.
                if (Panel.Square == F2PanelColor.Red && Panel.Action != F2PanelAction.None)
                {
                    return false;
                }

                if (Panel.LowIntegrity || Panel.Bar == F2PanelColor.Red)
                {
                    return true;
                }

                // Otherwise the bar shows only when no causes are reported, and a missing
                // Observation counts as zero causes.
                return (Observation?.Causes ?? 0) == 0;
            }
        }

        /// <summary>
        /// A stale row never offers restart, even when the panel reports a button.
        /// </summary>
        public bool CanRestart => !IsStale && (Panel?.IsButton ?? false);

        public string ActionText => Panel != null ? Action(Panel) : "NO DATA";

        private static string Action(F2ModuleMiniPanelState p)
        {
            // Each optional part carries its own leading separator, so absent values simply drop
            // out: RestartPercent 40 and SecondsLeft 5 give "RESTART 40% · 5s" for RestartCooldown
            // and "RESTART 40%" for RestartReady.
            var percent = p.RestartPercent.HasValue ? " " + p.RestartPercent.Value.ToString() + "%" : "";
            var seconds = p.SecondsLeft.HasValue ? " · " + p.SecondsLeft.Value.ToString() + "s" : "";
            switch (p.Action)
            {
                case F2PanelAction.CoolDown:
                    // A missing threshold prints a dash, giving "COOL TO ≤— K".
                    return "COOL TO ≤" + (p.ThresholdK.HasValue ? Hud22SystemsModel.Number(p.ThresholdK.Value) : "—") + " K";
                case F2PanelAction.WarmUp:
                    return "WARM TO ≥" + (p.ThresholdK.HasValue ? Hud22SystemsModel.Number(p.ThresholdK.Value) : "—") + " K";
                case F2PanelAction.RestartReady:
                    return "RESTART" + percent;
                case F2PanelAction.RestartCooldown:
                    return "RESTART" + percent + seconds;
                case F2PanelAction.Starting:
                    return "STARTING";
                case F2PanelAction.StartingCountdown:
                    return "STARTING" + seconds;
                case F2PanelAction.FailedToStart:
                    return "FAILED TO START";
                case F2PanelAction.RetryWait:
                    return "RETRY" + percent + seconds;
                case F2PanelAction.RunningFeedback:
                    return "RUNNING";
                case F2PanelAction.RequiresRepair:
                    return "REQUIRES REPAIR";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Diagnostic line: alternates between the failure label and the causes
        /// text every <paramref name="period"/> seconds when causes are known.
        /// </summary>
        public string Diagnostic(double seconds, double period)
        {
            if (Panel == null)
            {
                return "NO DATA";
            }

            if (Panel.Diagnostic == F2PanelDiagnostic.None)
            {
                return Causes;
            }

            var label = Panel.Diagnostic == F2PanelDiagnostic.Inoperable ? "INOPERABLE" : "FAILURE";
            // Integer division by period picks the phase. With period 2, seconds 3 gives 1, which
            // is odd, so Causes shows; seconds 5 gives 2, which is even, so the label shows. Empty
            // Causes keeps the label.
            if (Causes.Length <= 0 || ((long)(seconds / period) & 1L) == 0L)
            {
                return label;
            }

            return Causes;
        }

        public int Priority = int.MaxValue;

        // Layout texts fed by the systems model for display.
        public string RecoveryLayoutText = "";
        public string DetailLayoutText = "";
    }
}
