/*
 * Holds one transform version tag as a compile-time string constant.
 */
namespace ALRALOR.Shared.Sky.V5.Relativity;

public static class RelativisticContractVersions
{
    public const string Transform = "relativistic-transform-v1";
}
