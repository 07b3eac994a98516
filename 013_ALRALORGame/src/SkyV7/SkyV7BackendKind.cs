/*
 * Names three sky backends; Disabled is zero, so it is the default value.
 */
using ALRALOR.Shared.Sky.V7.Runtime;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;

namespace ALRALOR.Game.SkyV7
{
    public enum SkyV7BackendKind
    {
        Disabled,
        WebGl,
        Unity,
    }
}
