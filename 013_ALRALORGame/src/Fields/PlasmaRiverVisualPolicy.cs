/*
 * Chooses between full-resolution and half-depth-composite rendering from device capability flags,
 * projection type, target size and a diagnostic override. Select checks its conditions in a fixed
 * order and records the first reason that blocks half-depth. The result also carries the target
 * size halved and rounded up.
 */
using System;
using ALRALOR.Shared.Fields;
using UnityEngine;

namespace ALRALOR.Game.Fields
{
    // PlasmaRiverDCapabilities, PlasmaRiverDRenderOverride and PlasmaRiverDRenderMode: the copies built are in PlasmaRiverDModes.cs.

    public readonly struct PlasmaRiverDRenderDecision
    {
        public PlasmaRiverDRenderMode Mode { get; }
        public string Reason { get; }
        public int HalfWidth { get; }
        public int HalfHeight { get; }

        /// <summary>
        /// Halves round up, so a width of 1921 gives 960 + 1 = 961; this is computed even for an
        /// Unavailable decision.
        /// </summary>
        public PlasmaRiverDRenderDecision(
            PlasmaRiverDRenderMode mode,
            string reason,
            int width,
            int height)
        {
            Mode = mode;
            Reason = reason;
            HalfWidth = width / 2 + width % 2;
            HalfHeight = height / 2 + height % 2;
        }
    }

    /// <summary>Unity-independent decision policy; capability facts arrive only from the device.</summary>
    public static class PlasmaRiverDRenderPolicy
    {
        /// <summary>Every listed readiness invariant must hold before the half-depth route is eligible.</summary>
        public static PlasmaRiverDRenderDecision Select(
            PlasmaRiverDCapabilities capabilities,
            bool nonPerspective,
            int width,
            int height,
            int maxTextureSize,
            PlasmaRiverDRenderOverride diagnostic = PlasmaRiverDRenderOverride.Auto)
        {
            // Without both Gas and ActiveTargets, or with a nonpositive size, nothing renders.
            var required = PlasmaRiverDCapabilities.Gas | PlasmaRiverDCapabilities.ActiveTargets;
            if ((capabilities & required) != required || width <= 0 || height <= 0)
                return new PlasmaRiverDRenderDecision(PlasmaRiverDRenderMode.Unavailable,
                    "gas-or-active-target-unavailable", width, height);

            var mode = PlasmaRiverDRenderMode.FullResolution;
            string reason = null;
            // The first matching condition wins, so a non-perspective camera reports its
            // projection even when a diagnostic override is set.
            if (nonPerspective)
                reason = "oblique-or-orthographic-projection";
            else if (diagnostic == PlasmaRiverDRenderOverride.FullResolution)
                reason = "diagnostic-full-resolution";
            else if (width > maxTextureSize || height > maxTextureSize)
                reason = "render-target-size-limit";
            else if ((capabilities & PlasmaRiverDCapabilities.All) != PlasmaRiverDCapabilities.All)
                reason = "missing-" + (PlasmaRiverDCapabilities.All
                    & ~capabilities);

            // Half-depth is chosen only when no blocking reason was found; a HalfDepthComposite
            // override cannot force it and only changes the reason text.
            if (reason == null)
            {
                mode = PlasmaRiverDRenderMode.HalfDepthComposite;
                reason = diagnostic == PlasmaRiverDRenderOverride.HalfDepthComposite
                    ? "diagnostic-half-depth-composite"
                    : "supported-perspective";
            }
            return new PlasmaRiverDRenderDecision(mode, reason, width, height);
        }
    }
}
