/*
 * Sector lookup returns false when it has no input, but C# still requires both out values to be
 * assigned.
 */
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;

namespace ALRALOR.Shared.Sky.V7.Runtime;

public interface ISkyInputSource
{
    bool TryGetInput(int sector, out SkyV7Input input, out SkyV7InputHash hash);
}
