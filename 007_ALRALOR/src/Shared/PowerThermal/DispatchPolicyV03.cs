/*
 * Two internal policy switches, each with Legacy as its zero default.
 */
namespace ALRALOR.Shared.PowerThermal;

internal enum GovernorProtectionPolicyV03
{
    Legacy = 0,
    ExternalAvailability = 1
}

internal enum ProductionDispatchPolicyV03
{
    Legacy = 0,
    Production = 1
}
