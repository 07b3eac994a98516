using System;

namespace ALRALOR.Network.Docking
{
    /// <summary>
    /// Pure presentation helpers for the field beacon. Colour is proximity-only — never FA or a
    /// "ready to dock" claim. The pulse is a 0–1 sine of the shared ambient time.
    /// </summary>
    public static class StationBeaconVisual
    {
        public static DockingButtonColorKind ResolveColor(bool isActiveStation, ProximityPhase phase)
        {
            // Inactive stations get no colour whatever their phase. WelcomeOnly falls through to
            // None by default.
            if (!isActiveStation)
            {
                return DockingButtonColorKind.None;
            }
            switch (phase)
            {
                case ProximityPhase.DockReady:
                    return DockingButtonColorKind.Green;
                case ProximityPhase.Approach:
                case ProximityPhase.DockNotReady:
                    return DockingButtonColorKind.Amber;
                case ProximityPhase.None:
                default:
                    return DockingButtonColorKind.None;
            }
        }

        public static float Pulse01(double timeSec, double periodSec)
        {
            if (periodSec <= 0d || double.IsNaN(periodSec) || double.IsInfinity(periodSec)
                || double.IsNaN(timeSec) || double.IsInfinity(timeSec))
            {
                // Invalid input returns the midpoint 0.5, a steady half brightness instead of NaN.
                return 0.5f;
            }
            double phase = 2.0 * Math.PI * timeSec / periodSec;
            // Example: at a quarter period the phase is π/2 and the pulse peaks at 1.
            float result = (float)(0.5 * (1.0 + Math.Sin(phase)));
            if (float.IsNaN(result) || float.IsInfinity(result))
            {
                return 0.5f;
            }
            return result;
        }
    }
}
