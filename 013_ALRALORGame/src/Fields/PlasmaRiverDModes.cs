/*
 * Declares flags for what plasma river rendering supports, the render modes it can report, and an
 * override that forces either concrete mode or leaves Auto.
 */
using System;

namespace ALRALOR.Game.Fields
{
    [Flags]
    public enum PlasmaRiverDCapabilities
    {
        None = 0,
        Gas = 1,
        ActiveTargets = 2,
        RenderGraph = 4,
        DepthShader = 8,
        CompositeShader = 16,
        R32Render = 32,
        R32Sample = 64,
        ColorRender = 128,
        ColorSample = 256,
        ColorBlend = 512,
        D32Render = 1024,
        SceneDepth = 2048,
        CompatibleAttachments = 4096,
        /// <summary>
        /// All is the sum of the thirteen single-bit flags from 1 to 4096, so it sets every listed
        /// capability.
        /// </summary>
        All = 8191,
    }

    public enum PlasmaRiverDRenderMode
    {
        Unavailable,
        FullResolution,
        HalfDepthComposite,
    }

    public enum PlasmaRiverDRenderOverride
    {
        Auto,
        FullResolution,
        HalfDepthComposite,
    }
}
