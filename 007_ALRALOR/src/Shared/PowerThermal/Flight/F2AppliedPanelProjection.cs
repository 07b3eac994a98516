/*
 * Rebuilds a recorded module mini-panel state for the availability actually applied: the square
 * turns green when applied is above zero and red otherwise. When that colour differs from the
 * recorded one and a previous state exists, the bar comes from the previous state and the button
 * is turned off. A green square also clears the diagnostic.
 */
using System;

namespace ALRALOR.Shared.PowerThermal.Flight
{
    public static class F2AppliedPanelProjection
    {
        public static F2ModuleMiniPanelState Copy(F2ModuleMiniPanelState s) => new F2ModuleMiniPanelState
        {
            ModuleId = s.ModuleId, LowIntegrity = s.LowIntegrity, Square = s.Square,
            Bar = s.Bar, BarPercent = s.BarPercent, RestartPercent = s.RestartPercent,
            Action = s.Action, SecondsLeft = s.SecondsLeft, ThresholdK = s.ThresholdK,
            IsButton = s.IsButton, Diagnostic = s.Diagnostic, Cause = s.Cause
        };

        public static F2ModuleMiniPanelState Apply(F2ModuleMiniPanelState recorded,
            F2ModuleMiniPanelState previous, double applied)
        {
            F2ModuleMiniPanelState s = Copy(recorded);
            bool present = applied > 0.0;
            F2PanelColor colour = present ? F2PanelColor.Green : F2PanelColor.Red;
            if (s.Square != colour && previous != null)
            {
                s.Bar = previous.Bar; s.BarPercent = previous.BarPercent;
                if (present) s.Diagnostic = F2PanelDiagnostic.None;
                s.IsButton = false;
            }
            s.Square = colour;
            return s;
        }
    }
}
