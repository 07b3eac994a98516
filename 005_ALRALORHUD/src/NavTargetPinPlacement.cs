/*
 * An immutable pin result holding the tip point, angle in degrees and edge flag; default instances
 * report Valid false and constructed ones report true.
 */
using UnityEngine;
using UnityEngine.UI;
namespace ALRALOR.HUD
{
    public readonly struct NavTargetPinPlacement
    {
        public NavTargetPinPlacement(Vector2 tip, float angleDeg, bool atEdge) { Tip = tip; AngleDeg = angleDeg; AtEdge = atEdge; Valid = true; }
        public bool Valid { get; } public Vector2 Tip { get; } public float AngleDeg { get; } public bool AtEdge { get; }
    }
}
