using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace ALRALOR.Game
{
    public sealed partial class GatePreviewCamera
    {
        private static readonly Dictionary<GraphicsFormat, bool> supportedFormats = new Dictionary<GraphicsFormat, bool>();

        /// <summary>
        /// A window colour format must be renderable, sampleable and blendable on this device;
        /// the answer is asked once per format.
        /// </summary>
        private static bool SupportsWindowFormat(GraphicsFormat format)
        {
            if (supportedFormats.TryGetValue(format, out bool supported)) return supported;
            supported = SystemInfo.IsFormatSupported(format, GraphicsFormatUsage.Render)
                        && SystemInfo.IsFormatSupported(format, GraphicsFormatUsage.Sample)
                        && SystemInfo.IsFormatSupported(format, GraphicsFormatUsage.Blend);
            if (format == GraphicsFormat.B10G11R11_UFloatPack32) packedSupported = supported;
            else if (format == GraphicsFormat.R16G16B16A16_SFloat) halfSupported = supported;
            return supportedFormats[format] = supported;
        }
    }
}
