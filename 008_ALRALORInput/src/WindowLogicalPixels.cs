/*
 * Turns a page device-pixel ratio string or macOS render and content sizes into a logical-pixel
 * scale, falling back to 1 whenever the input is missing or not a positive finite number.
 */
using System.Globalization;
using UnityEngine;

namespace ALRALOR.Input
{
    public static class WindowLogicalPixels
    {
        public static string PageDevicePixelRatio { get; private set; } = "-";
        public static string SetPageDevicePixelRatio(string value)
        {
            var culture = CultureInfo.InvariantCulture;
            // Stores a normalized form: "1.25000" becomes "1.25", while zero, negative, infinite,
            // NaN or unparseable input becomes "-", which Resolve cannot parse.
            PageDevicePixelRatio = float.TryParse(value, NumberStyles.Float, culture, out var parsed) && parsed > 0f && !float.IsInfinity(parsed)
                ? parsed.ToString("0.###", culture) : "-";
            return PageDevicePixelRatio;
        }
        public static float Resolve(RuntimePlatform platform, string pageDpr, Vector2 renderPixels, Vector2 contentPoints)
        {
            if (platform == RuntimePlatform.WebGLPlayer && float.TryParse(pageDpr, NumberStyles.Float, CultureInfo.InvariantCulture, out var page)) return Valid(page);
            if (platform != RuntimePlatform.OSXPlayer || !(contentPoints.x > 0f) || !(contentPoints.y > 0f)) return 1f;
            // The smaller ratio wins: 2880x1800 render pixels over 1440x900 content points gives
            // 2.
            return Valid(Mathf.Min(renderPixels.x / contentPoints.x, renderPixels.y / contentPoints.y));
        }
        static float Valid(float value) => value > 0f && !float.IsInfinity(value) && !float.IsNaN(value) ? value : 1f;
        public static float Current => Resolve(Application.platform, PageDevicePixelRatio, new Vector2(Screen.width, Screen.height), Application.platform == RuntimePlatform.OSXPlayer ? NativeContentPoints() : Vector2.zero);
        /// <summary>
        /// Returning zero makes Current resolve to 1 on macOS through the content guard.
        /// </summary>
        public static Vector2 NativeContentPoints() => Vector2.zero;
    }
}
