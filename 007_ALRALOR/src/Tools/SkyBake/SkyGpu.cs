namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// Bits per pixel drive the baked size: for example a 256x256 Rgba16F texture takes 256*256*8 =
/// 524288 bytes.
/// </summary>
public enum SkyGpuFormat
{
    Bc6h,   // 8 bpp, HDR, lossy.
    Bc7,    // 8 bpp, LDR, lossy.
    Rgba16F,// 64 bpp, exact.
    Rgb16F, // 48 bpp, exact.
    Rgba8   // 32 bpp.
}

/// <summary>
/// Values follow the pixel type codes of the OpenEXR file format and must not be renumbered.
/// </summary>
public enum ExrPixelType { Half = 1, Float = 2 }
