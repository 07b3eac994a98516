// Stand-in for the Unity engine (Screen, Display, Cursor, Resolution): sizes the host sets; nothing is shown.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public int refreshRate => (int)Math.Round(refreshRateRatio.value);
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public static class Screen
    {
        static int s_Width = 1920, s_Height = 1080;
        internal static void Set(int w, int h, float dpi) { s_Width = w; s_Height = h; Screen.dpi = dpi; }
        public static int width => s_Width;
        public static int height => s_Height;
        public static float dpi { get; private set; } = 96f;
        public static Rect safeArea => new Rect(0, 0, s_Width, s_Height);
        public static Rect[] cutouts => Array.Empty<Rect>();
        /// <summary>
        /// The refresh rate is fixed at 60 Hz, where Unity reports the real display's rate.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout { get; set; }
        public static float brightness { get; set; } = 1f;
        public static void SetResolution(int width, int height, bool fullscreen) { s_Width = width; s_Height = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode mode) { s_Width = width; s_Height = height; fullScreenMode = mode; }
        /// <summary>
        /// The refresh rate is ignored, where Unity applies it along with the size.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode mode, RefreshRate rate) => SetResolution(width, height, mode);
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        public static Display[] displays { get; } = { main };
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
        public bool active => true;
        public void Activate() { }
        public void Activate(int width, int height, RefreshRate refreshRate) { }
        public void SetRenderingResolution(int w, int h) { }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }
}
