/*
 * Enums for gate results and violation severity; their defaults are NoViolations and Warning.
 */
namespace ALRALOR.Shared.Smoothness;

public enum GateOutcome
{
    NoViolations,
    WarningFlag,
    HardGateFired
}

public enum ViolationSeverity
{
    Warning,
    Hard
}
