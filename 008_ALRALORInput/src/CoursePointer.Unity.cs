/*
 * Only the constructor sets Valid, so a default instance reads as invalid, which is how the
 * CoursePointerMath projection methods report failure.
 */
using UnityEngine;

namespace ALRALOR.Input
{
    /// <summary>
    /// HUD screen position of a projected world direction.
    /// </summary>
    public readonly struct HudDirectionProjection
    {
        public readonly bool Valid;
        public readonly bool AtEdge;
        public readonly Vector2 ScreenPosition;
        public readonly float Depth;

        public HudDirectionProjection(Vector2 position, float depth, bool atEdge)
        {
            Valid = true;
            ScreenPosition = position;
            Depth = depth;
            AtEdge = atEdge;
        }
    }
}
