/*
 * Bundles the tuning values for remote entity smoothing into one value type. Default builds a new
 * preset on every read, so a caller can change its own copy without affecting anyone else's.
 */
using ALRALOR.Shared.Proto;
using UnityEngine;

namespace ALRALOR.Network.World
{
    public struct EntitySmootherConfig
    {
        public float LookAheadMs;
        public float TransitionDurationMs;
        public float CatchUpFactor;
        public float MaxCatchUpFactor;
        public float MaxDeviationM;
        public float MaxExtrapolationMs;
        public float CPrimeMps;
        public float MaxLinearAccelerationMps2;

        /// <summary>
        /// A struct made with new or default has every field at zero, so callers that want these
        /// values must read this property. The acceleration limit is read from
        /// RemoteEntitySmoother, so the two stay in step.
        /// </summary>
        public static EntitySmootherConfig Default
        {
            get
            {
                return new EntitySmootherConfig
                {
                    LookAheadMs = 40f,
                    TransitionDurationMs = 120f,
                    CatchUpFactor = 0.2f,
                    MaxCatchUpFactor = 3f,
                    MaxDeviationM = 50f,
                    MaxExtrapolationMs = 1000f,
                    CPrimeMps = 5000f,
                    MaxLinearAccelerationMps2 = RemoteEntitySmoother.SharedMaxLinearAccelerationMps2
                };
            }
        }
    }
}
