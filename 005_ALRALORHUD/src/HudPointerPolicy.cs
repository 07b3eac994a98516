/*
 * The policy decides whether a UI pointer event may act on the HUD. It returns an empty string to
 * accept the event and a short reason code to reject it. It reads the device and cursor state on
 * TouchInputHub on every call.
 */
using ALRALOR.Input;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace ALRALOR.HUD
{
    public static class HudPointerPolicy
    {
        /// <summary>
        /// The checks run in order, and the first match decides. Touch returns before the button
        /// check, so any touch in touch mode passes. A plain PointerEventData, which has no pointer
        /// type, is rejected only when cursor mode is required.
        /// </summary>
        public static string RejectReason(PointerEventData eventData, bool mouseNeedsCursorMode)
        {
            if (eventData is null)
                return "no-pointer-info";
            if (eventData is ExtendedPointerEventData extended &&
                extended.pointerType == UIPointerType.Touch)
            {
                return TouchInputHub.DeviceMode == InputDeviceMode.Touch
                    ? string.Empty
                    : "touch-outside-touch-mode";
            }
            if (eventData is ExtendedPointerEventData pointer &&
                pointer.pointerType != UIPointerType.MouseOrPen)
            {
                return "unsupported-pointer";
            }
            if (!(eventData is ExtendedPointerEventData) && mouseNeedsCursorMode)
                return "no-pointer-info";
            if (eventData.button != PointerEventData.InputButton.Left)
                return "not-left-button";
            if (TouchInputHub.DeviceMode == InputDeviceMode.Touch)
                return "mouse-in-touch-mode";
            if (TouchInputHub.SyntheticMouseActive)
                return "synthetic-mouse";
            if (mouseNeedsCursorMode && !TouchInputHub.CursorPointerActive)
                return "mouse-outside-cursor-mode";
            return string.Empty;
        }
    }
}
