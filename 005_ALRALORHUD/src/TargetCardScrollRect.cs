/*
 * A ScrollRect that raises ManualScroll when the user starts a left-button drag or uses the wheel,
 * and reports whether a drag or an inertial glide is still under way.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    /// <summary>Scroll rect that reports manual drag and wheel input.</summary>
    public sealed class TargetCardScrollRect : ScrollRect
    {
        internal Action ManualScroll;
        bool dragging;
        /// <summary>
        /// This stays true after release while inertia keeps the content moving.
        /// </summary>
        internal bool ManualInteractionActive { get { return dragging || inertia && velocity.sqrMagnitude > 0f; } }

        public override void OnBeginDrag(PointerEventData data)
        {
            if (data.button != PointerEventData.InputButton.Left || !IsActive()) return;
            dragging = true;
            ManualScroll?.Invoke();
            base.OnBeginDrag(data);
        }
        public override void OnEndDrag(PointerEventData data)
        {
            if (data.button != PointerEventData.InputButton.Left) return;
            base.OnEndDrag(data);
            dragging = false;
        }
        protected override void OnDisable()
        {
            // Clearing the flag here stops a drag cut short by disabling from leaving it set.
            dragging = false;
            base.OnDisable();
        }
        public override void OnScroll(PointerEventData data)
        {
            ManualScroll?.Invoke();
            base.OnScroll(data);
        }
    }
}
