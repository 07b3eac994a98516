/*
 * Static predicates that combine the finiteness checks with a bound on angular velocity. They
 * reject payloads that are finite but spin implausibly fast.
 */
using UnityEngine;

namespace ALRALOR.Network
{
    // Pure-function sanity predicates used alongside SnapshotFiniteness before
    // any transform write.
    internal static class SnapshotSanity
    {
        // Upper bound on |angular velocity| accepted from a snapshot, in rad/s.
        public const float MaxAbsAngularVelocityRadPerSec = 1000f;

        public static bool IsSaneAngularVelocity(float angularVelocity)
        {
            // The bound is inclusive: exactly ±1000 passes and 1000.5 fails. NaN also fails,
            // because any comparison with NaN is false.
            return Mathf.Abs(angularVelocity) <= MaxAbsAngularVelocityRadPerSec;
        }

        public static bool IsSaneEntityPayload(Vector2 position, Vector2 velocity,
                                               float rotation, float angularVelocity)
        {
            // Finiteness is checked first and short-circuits, so the range test only sees finite
            // values.
            return SnapshotFiniteness.IsFiniteEntityPayload(position, velocity, rotation, angularVelocity)
                && IsSaneAngularVelocity(angularVelocity);
        }

        public static bool IsSaneAsteroidPayload(Vector2 position, Vector2 velocity,
                                                 float rotation, float angularVelocity, float radius)
        {
            return SnapshotFiniteness.IsFiniteAsteroidPayload(position, velocity, rotation, angularVelocity, radius)
                && IsSaneAngularVelocity(angularVelocity);
        }
    }
}
