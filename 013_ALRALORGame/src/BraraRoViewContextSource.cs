using UnityEngine;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Relativity;
using ALRALOR.Shared.Sky.V5.Adapters;

namespace ALRALOR.Game
{
    /// <summary>
    /// Holds a camera's brararo frame and its current relativistic view context.
    /// </summary>
    public sealed class BraraRoViewContextSource : ICelestialViewContextSource
    {
        /// <summary>The frame currently bound for this source's camera.</summary>
        public BraraRoFrame Frame { get; internal set; }
        /// <summary>
        /// Set by callers per frame; null is allowed.
        /// </summary>
        public RelativisticViewContext CurrentViewContext { get; set; }
    }
}
