/*
 * Field-only effort result holding a force vector, three scalars and a turn direction.
 */
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Physics;

public struct ResolvedShipEffort
{
    public Vector2 ForceWorldN;
    public float BodyThrustN;
    public float BodyStrafeN;
    public float TorqueNm;
    public int NextTurnDir;
}
