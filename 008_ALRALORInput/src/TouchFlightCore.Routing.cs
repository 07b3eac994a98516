using UnityEngine;

namespace ALRALOR.Input
{
    /// <summary>
    /// Contact routing half of the flight-surface core: which organ a new touch belongs to, and the
    /// left/right control rects the HUD keeps clear.
    /// </summary>
    public sealed partial class TouchFlightCore
    {
        /// <summary>The control zone on the left of the canvas (thrust stick or yaw strip).</summary>
        public Rect LeftControlRect => layout.MainStickSide == TouchSide.Left ? geometry.Move : geometry.Yaw;

        public Rect RightControlRect => layout.MainStickSide == TouchSide.Left ? geometry.Yaw : geometry.Move;

        /// <summary>A live finger owns the left control zone.</summary>
        public bool LeftContactActive
        {
            get
            {
                var leftOwner = layout.MainStickSide == TouchSide.Left ? TouchOwner.MoveStick : TouchOwner.YawStrip;
                return owners.ContainsValue(leftOwner);
            }
        }

        /// <summary>
        /// Interface hits stay with the UI; the swap pill, then the buttons, then the stick and the
        /// yaw strip take their zones while flight organs are enabled; everything else orbits the
        /// camera.
        /// </summary>
        private TouchOwner Route(Vector2 position, in TouchBeginContext context)
        {
            if (context.InterfaceHit) return TouchOwner.Interface;
            if (!Finite(position)) return TouchOwner.None;
            if (!context.FlightOrgansEnabled) return TouchOwner.Camera;
            if (controlSchemeInstalled && ButtonRect(TouchOwner.Swap, true).Contains(position)) return TouchOwner.Swap;
            if (context.ActionVisible && Contains(geometry.Action, position)) return TouchOwner.Action;
            if (Contains(geometry.Brake, position)) return TouchOwner.Brake;
            if (Contains(geometry.Fa, position)) return TouchOwner.Fa;
            if (Contains(geometry.Move, position)) return TouchOwner.MoveStick;
            if (Contains(geometry.Yaw, position)) return TouchOwner.YawStrip;
            return TouchOwner.Camera;
        }

        private static bool Contains(Rect rect, Vector2 position)
            => rect.width > 0f && rect.height > 0f && rect.Contains(position);
    }
}
