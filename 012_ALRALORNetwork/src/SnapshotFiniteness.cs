/*
 * Static predicates that report whether every number in a snapshot payload is finite, meaning
 * neither NaN nor positive or negative infinity, with one check per kind of payload. Each check
 * chains its parts with &&, so it returns false as soon as one component fails. SnapshotSanity
 * builds its entity and asteroid checks on top of these.
 */
using UnityEngine;

namespace ALRALOR.Network
{
    // Pure-function finiteness predicates for snapshot payloads.
    internal static class SnapshotFiniteness
    {
        public static bool IsFinite(float value)
        {
            return float.IsFinite(value);
        }

        public static bool IsFiniteVec2(Vector2 v)
        {
            return float.IsFinite(v.x) && float.IsFinite(v.y);
        }

        public static bool IsFiniteEntityPayload(Vector2 position, Vector2 velocity, float rotation, float angularVelocity)
        {
            return IsFiniteVec2(position)
                && IsFiniteVec2(velocity)
                && float.IsFinite(rotation)
                && float.IsFinite(angularVelocity);
        }

        public static bool IsFiniteAsteroidPayload(Vector2 position, Vector2 velocity, float rotation,
                                                   float angularVelocity, float radius)
        {
            return IsFiniteVec2(position)
                && IsFiniteVec2(velocity)
                && float.IsFinite(rotation)
                && float.IsFinite(angularVelocity)
                && float.IsFinite(radius);
        }

        public static bool IsFiniteStationPayload(Vector2 position, float rotationDeg)
        {
            return IsFiniteVec2(position) && IsFinite(rotationDeg);
        }

        public static bool IsFinitePlatformPayload(Vector2 position, float rotationDeg, float sizeM)
        {
            return IsFiniteVec2(position) && IsFinite(rotationDeg) && IsFinite(sizeM);
        }

        public static bool IsFiniteDecorationPayload(Vector2 position, float rotationDeg, float sizeM)
        {
            // Decoration is the only payload here that also checks a value's range. A size of 0 or
            // below fails even when finite, so sizeM = 0f returns false.
            return IsFiniteVec2(position) && IsFinite(rotationDeg) && IsFinite(sizeM) && sizeM > 0f;
        }

        public static bool IsFiniteJumpGatePayload(Vector2 position)
        {
            // A jump gate payload has only a position to check.
            return IsFiniteVec2(position);
        }
    }
}
