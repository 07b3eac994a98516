/*
 * Checks a ship config and collects readable error messages in a ValidationResult instead of
 * throwing. Validate runs the structural pass first and stops there on a null config, then runs
 * the numeric pass. The numeric pass checks each present section's numbers for finiteness and
 * sign. For the forward, reverse and lateral axes it also checks that thrust matches acceleration
 * times dry mass / 1000 within 1% of the thrust. Sections that are null are skipped in the numeric
 * pass, because the structural pass has already reported them.
 */
using System;
using System.Collections.Generic;

namespace ALRALOR.Shared.Ships;

/// <summary>
/// Семантические рамки конфига корабля (GDD 9.2): структура (идентификаторы, классификация,
/// геометрия) и числа (конечность, знак, согласованность тяги и ускорения F=ma).
/// Не бросает — ошибки копятся в результате.
/// </summary>
public static class ShipValidator
{
    /// <summary>Допуск F=ma: |F − a·m| не больше этой доли F.</summary>
    public const float ForceAccelerationTolerance = 0.01f;

    /// <summary>
    /// Errors are appended in check order. IsValid is simply whether none were added.
    /// </summary>
    public sealed class ValidationResult
    {
        public bool IsValid => Errors.Count == 0;
        public List<string> Errors { get; } = new();
    }

    /// <summary>Структура и числа.</summary>
    public static ValidationResult Validate(ShipConfig config)
    {
        var result = ValidateStructure(config);
        // The structural pass has already recorded the null-config error. Returning here keeps
        // ValidateNumbers from dereferencing null.
        if (config == null) return result;
        ValidateNumbers(config, result);
        return result;
    }

    /// <summary>Только структура: пустые идентификаторы и имена, классификация, узлы.</summary>
    public static ValidationResult ValidateStructure(ShipConfig config)
    {
        var result = new ValidationResult();
        if (config == null)
        {
            result.Errors.Add("ship config is null.");
            return result;
        }
        // The null-conditional chain turns a missing parent section into null, which is reported
        // as an empty field. A missing Meta therefore yields two errors, one for meta.id and one
        // for meta.name.
        RequireText(config.Meta?.Id, "meta.id", result);
        RequireText(config.Meta?.Name, "meta.name", result);
        RequireText(config.Classification?.Size, "classification.size", result);
        RequireText(config.Classification?.Type, "classification.type", result);
        RequireText(config.Media?.Sprite?.Name, "media.sprite.name", result);
        // These sections are only null-checked here; their numbers are checked in ValidateNumbers.
        if (config.Geometry == null) result.Errors.Add("geometry is null.");
        if (config.Hull == null) result.Errors.Add("hull is null.");
        if (config.Propulsion == null) result.Errors.Add("propulsion is null.");
        if (config.FlightAssist == null) result.Errors.Add("flightAssist is null.");
        return result;
    }

    private static void ValidateNumbers(ShipConfig config, ValidationResult result)
    {
        if (config.Geometry is { } geometry)
        {
            RequirePositive(geometry.Length_m, "geometry.length_m", result);
            RequirePositive(geometry.Width_m, "geometry.width_m", result);
            // Height may be zero, while length and width must be strictly positive.
            RequireNonNegative(geometry.Height_m, "geometry.height_m", result);
        }
        if (config.Hull is { } hull)
        {
            RequirePositive(hull.DryMass_t, "hull.dryMass_t", result);
            RequireNonNegative(hull.MaxCargoMass_t, "hull.maxCargoMass_t", result);
            RequireNonNegative(hull.BayCapacityScu, "hull.bayCapacityScu", result);
            RequirePositive(hull.Hull_HP, "hull.hull_HP", result);
        }
        if (config.Propulsion is { } propulsion)
        {
            var force = propulsion.ThrustForce_MN;
            var acceleration = propulsion.AccelerationAtDryMass_mps2;
            // The thrust check runs only when both the force and acceleration blocks exist. If
            // either is null, nothing is reported for thrust.
            if (force != null && acceleration != null)
            {
                CheckAxis(force.Forward, acceleration.Forward, "forward", config.Hull, result);
                CheckAxis(force.Reverse, acceleration.Reverse, "reverse", config.Hull, result);
                CheckAxis(force.Lateral, acceleration.Lateral, "lateral", config.Hull, result);
            }
            if (propulsion.AngularAcceleration_dps2 is { } angular)
            {
                RequireNonNegative(angular.Pitch, "propulsion.angularAcceleration_dps2.pitch", result);
                RequirePositive(angular.Yaw, "propulsion.angularAcceleration_dps2.yaw", result);
                RequireNonNegative(angular.Roll, "propulsion.angularAcceleration_dps2.roll", result);
            }
        }
        if (config.FlightAssist is { } assist)
        {
            RequirePositive(assist.ComfortableBrakingTime_s, "flightAssist.comfortableBrakingTime_s", result);
            RequirePositive(assist.EmergencyBrakingTime_s, "flightAssist.emergencyBrakingTime_s", result);
            RequirePositive(assist.ComfortableAngularStopTime_s, "flightAssist.comfortableAngularStopTime_s", result);
            RequireNonNegative(assist.ComfortableLateralDampingAccel_mps2, "flightAssist.comfortableLateralDampingAccel_mps2", result);
            RequireNonNegative(assist.CoastDeadzone_mps, "flightAssist.coastDeadzone_mps", result);
            RequirePositive(assist.YawCourseEpsilon_deg, "flightAssist.yawCourseEpsilon_deg", result);
            RequirePositive(assist.YawAntipodeEpsilon_deg, "flightAssist.yawAntipodeEpsilon_deg", result);
            if (assist.CrewGLimit is { } crew)
                RequirePositive(crew.Linear_g, "flightAssist.crewGLimit.linear_g", result);
            if (assist.SpeedLimits_mps is { } speed)
            {
                RequirePositive(speed.Forward, "flightAssist.speedLimits_mps.forward", result);
                RequirePositive(speed.Reverse, "flightAssist.speedLimits_mps.reverse", result);
                RequirePositive(speed.Lateral, "flightAssist.speedLimits_mps.lateral", result);
                RequireNonNegative(speed.Vertical, "flightAssist.speedLimits_mps.vertical", result);
            }
            if (assist.AngularSpeedLimits_dps is { } angularSpeed)
            {
                RequireNonNegative(angularSpeed.Pitch, "flightAssist.angularSpeedLimits_dps.pitch", result);
                RequirePositive(angularSpeed.Yaw, "flightAssist.angularSpeedLimits_dps.yaw", result);
                RequireNonNegative(angularSpeed.Roll, "flightAssist.angularSpeedLimits_dps.roll", result);
            }
        }
    }

    /// <summary>Тяга оси (МН) согласована с ускорением при сухой массе (т): F = a·m / 1000.</summary>
    private static void CheckAxis(float forceMN, float accelerationMps2, string axis, ShipHull? hull, ValidationResult result)
    {
        // Both results are stored before testing them, so a bad force and a bad acceleration each
        // get their own error.
        var forceOk = RequireNonNegative(forceMN, "propulsion.thrustForce_MN." + axis, result);
        var accelerationOk = RequireNonNegative(accelerationMps2, "propulsion.accelerationAtDryMass_mps2." + axis, result);
        // The ratio check is skipped when the dry mass is missing, not positive or not finite.
        // Hull errors are reported by the hull checks.
        if (!forceOk || !accelerationOk || hull == null || !(hull.DryMass_t > 0f) || !float.IsFinite(hull.DryMass_t))
            return;
        // For example, a = 2 m/s² and dryMass = 500 t give an expected force of 1.0 MN. The
        // allowed gap is 0.01, so 1.005 MN passes and 1.02 MN fails.
        var expected = accelerationMps2 * hull.DryMass_t / 1000f;
        // The 1e-6 floor keeps the tolerance above zero for zero thrust. Force 0 with acceleration
        // 0 passes, but force 0 with a = 1 and mass = 1 t (expected 0.001) fails.
        if (MathF.Abs(forceMN - expected) > ForceAccelerationTolerance * MathF.Max(MathF.Abs(forceMN), 1e-6f))
            result.Errors.Add(
                $"propulsion.{axis}: F=ma violated — thrustForce_MN={forceMN} but accelerationAtDryMass_mps2 × dryMass_t / 1000 = {expected}.");
    }

    private static void RequireText(string? value, string field, ValidationResult result)
    {
        if (string.IsNullOrWhiteSpace(value))
            result.Errors.Add($"{field} must be a non-empty string.");
    }

    private static bool RequireFinite(float value, string field, ValidationResult result)
    {
        // NaN and both infinities fail here. Callers return on false, so a non-finite value gets a
        // single error and no second sign error.
        if (float.IsFinite(value)) return true;
        result.Errors.Add($"{field} must be finite (got {value}).");
        return false;
    }

    private static bool RequireNonNegative(float value, string field, ValidationResult result)
    {
        if (!RequireFinite(value, field, result)) return false;
        // Only finite values reach this comparison. -0f passes because -0 >= 0.
        if (value >= 0f) return true;
        result.Errors.Add($"{field} must not be negative (got {value}).");
        return false;
    }

    private static bool RequirePositive(float value, string field, ValidationResult result)
    {
        if (!RequireFinite(value, field, result)) return false;
        // Zero fails here, unlike in RequireNonNegative.
        if (value > 0f) return true;
        result.Errors.Add($"{field} must be > 0 (got {value}).");
        return false;
    }
}
