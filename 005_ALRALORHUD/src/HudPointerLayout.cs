/*
 * Static, stateless helpers lay out HUD pointers. They project world points and boxes into
 * viewport fractions, then derive vertical positions for the pin, the course chevron and the
 * motion bird. Failure is signalled with NaN or a false return rather than an exception.
 * ProjectWorldPointToHudViewport fits the project delegate of TryProjectBounds. The range from
 * BirdCenterRange is the clamp that BirdY expects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.HUD
{
    public static class HudPointerLayout
    {
        /// <summary>
        /// x and y come back as fractions of screenSize, and z is the camera depth from
        /// WorldToScreenPoint. For example, screen (960, 540) on 1920×1080 gives (0.5, 0.5, z).
        /// Invalid input returns all NaN, which TryProjectBounds rejects.
        /// </summary>
        public static Vector3 ProjectWorldPointToHudViewport(Camera camera, Vector3 point, Vector2 screenSize)
        {
            if (camera == null || !Finite(screenSize.x) || !Finite(screenSize.y) ||
                screenSize.x <= 0f || screenSize.y <= 0f || !Finite(point.x) || !Finite(point.y) || !Finite(point.z))
            {
                return new Vector3(float.NaN, float.NaN, float.NaN);
            }

            var screen = camera.WorldToScreenPoint(point);
            return new Vector3(screen.x / screenSize.x, screen.y / screenSize.y, screen.z);
        }

        /// <summary>
        /// The projected rectangle is the min/max over all eight box corners. A single non-finite
        /// corner, or one with z ≤ 0 (at or behind the camera), fails the whole box and leaves rect
        /// as default.
        /// </summary>
        public static bool TryProjectBounds(Bounds bounds, Func<Vector3, Vector3> project, out Rect rect)
        {
            rect = default;
            var min = bounds.min;
            var max = bounds.max;
            var minX = float.PositiveInfinity;
            var minY = float.PositiveInfinity;
            var maxX = float.NegativeInfinity;
            var maxY = float.NegativeInfinity;
            for (var index = 0; index < 8; index++)
            {
                // Bits 0, 1 and 2 of the index pick max over min for x, y and z. Index 5 (binary
                // 101) gives (max.x, min.y, max.z).
                var corner = new Vector3((index & 1) == 0 ? min.x : max.x,
                    (index & 2) == 0 ? min.y : max.y, (index & 4) == 0 ? min.z : max.z);
                var projected = project(corner);
                if (!Finite(projected.x) || !Finite(projected.y) || !Finite(projected.z) || projected.z <= 0f)
                {
                    return false;
                }
                minX = Mathf.Min(minX, projected.x);
                maxX = Mathf.Max(maxX, projected.x);
                minY = Mathf.Min(minY, projected.y);
                maxY = Mathf.Max(maxY, projected.y);
            }
            rect = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return true;
        }

        public static float PinLift(float targetY, bool hasBounds, Rect bounds, float gap,
            float smallHeight, float smallLift)
        {
            // Writing !(height >= smallHeight) also sends a NaN height to the small-target branch.
            // With bounds the lift reaches the rect's top plus the gap: yMax 120, targetY 80 and
            // gap 10 give 50.
            return !hasBounds || !(bounds.height >= smallHeight)
                ? Mathf.Max(0f, smallLift)
                : Mathf.Max(0f, bounds.yMax - targetY) + Mathf.Max(0f, gap);
        }

        /// <summary>
        /// ADR-0057. Вертикальный зазор, который виден глазу, это
        /// подъём пина минус полувысота рамки, поэтому, чтобы рамка сошлась
        /// с пином без отскока, lift равен halfHeight + gap.
        /// Без рамки или при некорректной полувысоте возвращается
        /// <paramref name="withoutFrame"/>.
        /// </summary>
        public static float PinLiftOverFrame(bool frameShown, float frameHalfHeight, float gap, float withoutFrame)
        {
            // Only a positive, finite half-height counts. withoutFrame is returned as given,
            // without clamping.
            return !frameShown || !Finite(frameHalfHeight) || !(frameHalfHeight > 0f)
                ? withoutFrame
                : frameHalfHeight + Mathf.Max(0f, gap);
        }

        public static float ChevronY(float horizonY, float offset)
        {
            return horizonY - Mathf.Max(0f, offset);
        }

        public static Vector2 BirdCenterRange(Rect viewport, Rect safeArea, float screenHeight,
            IEnumerable<Rect> instruments, float halfHeight, float margin)
        {
            // The usable band is the vertical overlap of the viewport and the safe area.
            // Instruments then narrow it: one centred at or above mid-screen caps the top at its
            // yMin, and one below lifts the bottom to its yMax. Instruments with zero size are
            // skipped.
            var lower = Mathf.Max(viewport.yMin, safeArea.yMin);
            var upper = Mathf.Min(viewport.yMax, safeArea.yMax);
            var safeLower = lower;
            var safeUpper = upper;
            foreach (var instrument in instruments)
            {
                if (instrument.width <= 0f || instrument.height <= 0f)
                {
                    continue;
                }
                if (instrument.center.y >= screenHeight * 0.5f)
                {
                    safeUpper = Mathf.Min(safeUpper, instrument.yMin);
                }
                else
                {
                    safeLower = Mathf.Max(safeLower, instrument.yMax);
                }
            }
            var radius = Mathf.Max(0f, halfHeight);
            var clearance = Mathf.Max(0f, margin);
            safeLower += clearance;
            safeUpper -= clearance;
            // Если полоса между приборами не вмещает птичку вместе с запасами,
            // приборы не учитываются и берётся видимая безопасная область.
            if (safeUpper - safeLower < 2f * radius)
            {
                safeLower = lower + clearance;
                safeUpper = upper - clearance;
            }
            // The result is never inverted. For example, bounds 0..1080, instruments at 200 and
            // 900, margin 16 and halfHeight 20 give (236, 864). If even the fallback band is
            // narrower than 2×radius, both ends collapse to its centre.
            var centre = (safeLower + safeUpper) * 0.5f;
            return new Vector2(Mathf.Min(safeLower + radius, centre), Mathf.Max(safeUpper - radius, centre));
        }

        public static float BirdY(float horizonY, float chevronOffset, float chevronLowerExtent, float gap,
            float halfHeight, Vector2 centerRange)
        {
            // Chevron offset, chevron extent, gap and half-height are stacked downward from the
            // horizon, with negatives treated as 0. For example, 600 − 30 − 12 − 8 − 20 = 530,
            // which is then clamped into centerRange.
            return !Finite(horizonY)
                ? float.NaN
                : Mathf.Clamp(horizonY - Mathf.Max(0f, chevronOffset)
                    - Mathf.Max(0f, chevronLowerExtent) - Mathf.Max(0f, gap)
                    - Mathf.Max(0f, halfHeight), centerRange.x, centerRange.y);
        }

        public static float CanvasScale(float screenWidth, float screenHeight)
        {
            // The scale is the smaller ratio to the 1920×1080 reference, so the canvas fits both
            // axes: 2560×1080 gives 1 and 1280×720 gives ≈0.667. A zero, negative or NaN size
            // gives 1.
            return !(screenWidth > 0f) || !(screenHeight > 0f)
                ? 1f
                : Mathf.Min(screenWidth / 1920f, screenHeight / 1080f);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
