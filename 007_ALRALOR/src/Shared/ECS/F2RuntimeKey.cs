/*
 * Pairs session generation with ship instance id; IsValid requires both non-empty.
 */
namespace ALRALOR.Shared.ECS;

public readonly record struct F2RuntimeKey(string SessionGeneration, string ShipInstanceId)
{
    public bool IsValid => !string.IsNullOrEmpty(SessionGeneration) && !string.IsNullOrEmpty(ShipInstanceId);
}
