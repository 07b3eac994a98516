using UnityEngine;

namespace ALRALOR.Network.Docking
{
    /// <summary>
    /// Dev-editable tuning from <c>StationApproachAdviceConfig</c> (&#167;5.2). Carries ONLY the
    /// tuning this advice reads; live flight values come in through the input snapshot.
    /// </summary>
    public readonly struct StationApproachAdviceTuning
    {
        public StationApproachAdviceTuning(float faLimitFraction, float straightCourseToleranceDeg,
                                           float sustainedAtLimitSeconds, float faOffDistanceRatio)
        {
            FaLimitFraction = faLimitFraction;
            StraightCourseToleranceDeg = straightCourseToleranceDeg;
            SustainedAtLimitSeconds = sustainedAtLimitSeconds;
            FaOffDistanceRatio = faOffDistanceRatio;
        }

        // Proximity to the FA speed limit: speed ≥ this fraction of the limit counts as at the limit.
        public float FaLimitFraction { get; }
        // The straightness band for the nose→station and velocity→station angles.
        public float StraightCourseToleranceDeg { get; }
        // A push at the limit must be observed this long before the FA OFF advice.
        public float SustainedAtLimitSeconds { get; }
        // (d − R) must be at least s_need × this ratio before telling the pilot to switch FA OFF.
        public float FaOffDistanceRatio { get; }
    }

    /// <summary>
    /// One advisory snapshot for the Station approach advice (§5.2). Angles in DEGREES,
    /// distance in metres, speed in m/s.
    /// </summary>
    public readonly struct StationApproachAdviceInput
    {
        public StationApproachAdviceInput(bool brakeCommand, bool flightAssistOn,
                                          float distanceM, float dockRadiusM,
                                          bool inCommZone, float closingMps,
                                          float noseToStationDeg,
                                          float velocityToStationDeg,
                                          bool hasNeededPath, float neededPathM,
                                          float sustainedAtLimitSeconds)
        {
            BrakeCommand = brakeCommand;
            FlightAssistOn = flightAssistOn;
            DistanceM = distanceM;
            DockRadiusM = dockRadiusM;
            InCommZone = inCommZone;
            ClosingMps = closingMps;
            NoseToStationDeg = noseToStationDeg;
            VelocityToStationDeg = velocityToStationDeg;
            HasNeededPath = hasNeededPath;
            NeededPathM = neededPathM;
            SustainedAtLimitSeconds = sustainedAtLimitSeconds;
        }

        // Reverse thrust is actively held.
        public bool BrakeCommand { get; }
        public bool FlightAssistOn { get; }
        // Distance to the station and its dock radius R.
        public float DistanceM { get; }
        public float DockRadiusM { get; }
        // True while inside the station's communication radius.
        public bool InCommZone { get; }
        // Signed closing speed: current velocity · unit(station − ship) (m/s, positive = closing).
        public float ClosingMps { get; }
        // Angle between the nose and unit(station − ship).
        public float NoseToStationDeg { get; }
        // Angle between the velocity vector and unit(station − ship).
        public float VelocityToStationDeg { get; }
        // Braking path s_need, when one is known (no FA OFF advice without it).
        public bool HasNeededPath { get; }
        public float NeededPathM { get; }
        // Continuous time the player has been pushing at FA's limit (maintained by the caller;
        // a single noisy sample must not flicker the advice).
        public float SustainedAtLimitSeconds { get; }
    }

    /// <summary>
    /// Pure Station approach advice resolver (&#167;5.2). Picks which text (or none) the Station
    /// approach advice surface should show from one advisory snapshot:
    /// <list type="bullet">
    ///   <item><description>brake commanded                                 → "Brake now" (FA ON) / "Brake · FA ON" (FA OFF)</description></item>
    ///   <item><description>FA OFF + in comm zone + closing toward station  → "FA ON for approach"</description></item>
    ///   <item><description>FA ON + outside comm zone + sustained push, straight course
    ///   and (d − R) ≥ s_need × ratio                                      → "FA OFF — faster"</description></item>
    ///   <item><description>otherwise                                       → none</description></item>
    /// </list>
    /// </summary>
    public static class StationApproachAdviceModel
    {
        public const string BrakeNowText = "Brake now";
        public const string BrakeNowFaOnText = "Brake · FA ON";
        public const string FaOnForApproachText = "FA ON for approach";
        public const string FaOffForFasterFlightText = "FA OFF — faster";

        // True when FA is on and the ship is actively pushing AND already at the FA speed limit.
        // The caller maintains the sustained-duration input: accumulate while true, reset to
        // zero the moment this turns false.
        public static bool PushingAtLimit(bool flightAssistOn, float pilotThrust,
                                          float speedMps, float faSpeedLimitMps,
                                          StationApproachAdviceTuning tuning)
        {
            // A NaN fraction or speed fails the finite checks, and a zero or negative limit never
            // counts as at the limit.
            return flightAssistOn
                && pilotThrust > 0f
                && IsFinite(speedMps)
                && IsFinite(faSpeedLimitMps)
                && faSpeedLimitMps > 0f
                && IsFinite(tuning.FaLimitFraction)
                && speedMps >= faSpeedLimitMps * tuning.FaLimitFraction;
        }

        // Evaluation order (see the class summary): brake wins; then the FA OFF hint; then the
        // gated FA ON → FA OFF advice.
        public static StationApproachAdvice Evaluate(StationApproachAdviceInput input,
                                                     StationApproachAdviceTuning tuning)
        {
            if (input.BrakeCommand)
            {
                // The FA ON text is returned only when FA is off, telling the pilot to re-engage
                // it while braking.
                return input.FlightAssistOn
                    ? StationApproachAdvice.BrakeNow
                    : StationApproachAdvice.BrakeNowFaOn;
            }

            bool inCommZone = input.InCommZone;

            if (!input.FlightAssistOn)
            {
                // FA ON is suggested only inside the comm zone while closing on the station.
                if (inCommZone && IsFinite(input.ClosingMps) && input.ClosingMps > 0f)
                {
                    return StationApproachAdvice.FaOnForApproach;
                }
                return StationApproachAdvice.None;
            }

            // The FA OFF advice is given only outside the comm zone. Inside it an FA-on ship gets
            // no advice.
            if (inCommZone
                || !IsFinite(input.DistanceM)
                || !IsFinite(input.DockRadiusM))
            {
                return StationApproachAdvice.None;
            }
            // Negated comparisons make NaN inputs fail the gate and give no advice instead of
            // passing through.
            if (!(input.SustainedAtLimitSeconds >= tuning.SustainedAtLimitSeconds))
            {
                return StationApproachAdvice.None;
            }
            // A NaN angle or tolerance fails here, so only a finite straight course gets through.
            if (!(input.NoseToStationDeg <= tuning.StraightCourseToleranceDeg)
                || !(input.VelocityToStationDeg <= tuning.StraightCourseToleranceDeg))
            {
                return StationApproachAdvice.None;
            }
            if (!input.HasNeededPath || !IsFinite(input.NeededPathM) || input.NeededPathM <= 0f)
            {
                return StationApproachAdvice.None;
            }

            float distanceToStopM = input.DistanceM - Mathf.Max(0f, input.DockRadiusM);
            // Example: d 5000 m, R 500 m and s_need 2000 m with ratio 2 give 4500 ≥ 4000, so FA
            // OFF is advised.
            if (!(distanceToStopM >= input.NeededPathM * tuning.FaOffDistanceRatio))
            {
                return StationApproachAdvice.None;
            }

            return StationApproachAdvice.FaOffForFasterFlight;
        }

        public static string Text(StationApproachAdvice advice)
        {
            switch (advice)
            {
                case StationApproachAdvice.BrakeNow:
                    return BrakeNowText;
                case StationApproachAdvice.BrakeNowFaOn:
                    return BrakeNowFaOnText;
                case StationApproachAdvice.FaOnForApproach:
                    return FaOnForApproachText;
                case StationApproachAdvice.FaOffForFasterFlight:
                    return FaOffForFasterFlightText;
                default:
                    return string.Empty;
            }
        }

        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }
}
