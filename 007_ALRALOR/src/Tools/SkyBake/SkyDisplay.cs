namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// Цветовое пространство отображения — единственный источник констант, через который прошиваем текстуры и проверяем их же
/// (юнити-раб, Q16): скайбоксный шейдер умножает текстуру на ColorSpaceDouble = 2^2.2 = 4.5947938 и на экспозицию материала.
/// </summary>
public static class SkyDisplay
{
    /// <summary>
    /// Equal to 2^2.2; changing it breaks the round trip between textures and screen.
    /// </summary>
    public const double ColorSpaceDouble = 4.5947938;

    /// <summary>Экспозиция материала скайбокса.</summary>
    public const double MaterialExposure = 0.8;

    /// <summary>Множитель дисплейного шейдера: ColorSpaceDouble x линейное значение экспозиции.</summary>
    public static readonly double SkyboxMultiplier =
        ColorSpaceDouble * SrgbToLinear(MaterialExposure);

    public static double SrgbToLinear(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

    public static double LinearToSrgb(double v)
    {
        // Clamped to 0..1 before encoding; values brighter than the screen's white saturate.
        v = v < 0 ? 0 : v > 1 ? 1 : v;
        return v <= 0.0031308 ? v * 12.92 : 1.055 * Math.Pow(v, 1.0 / 2.4) - 0.055;
    }

    /// <summary>Значение, записываемое в текстуру: дисплейная величина, переведённая в линейную и делённая на мультипликатор.</summary>
    public static float TextureValueForDisplay(float srgb)
        => (float)(SrgbToLinear(srgb) / SkyboxMultiplier);

    /// <summary>
    /// Inverse check of TextureValueForDisplay: the screen byte that a stored texture value
    /// produces after the shader multiply.
    /// </summary>
    public static byte ScreenByte(float textureValue)
    {
        var multiplied = textureValue * SkyboxMultiplier;
        var screen = LinearToSrgb(multiplied) * 255.0;
        return (byte)Math.Round(screen, MidpointRounding.AwayFromZero);
    }
}
