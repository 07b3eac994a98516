namespace ALRALOR.Shared.Tests.Sky.V5.Bake;

// Stands in for the v4 relativistic-radiance reference the V4* tests of SkySpeedAbFramesTests
// compare against. That reference is the shipped v4 LUT asset (TexelSha256 pins its bytes) and
// the v4 shader code built on it; neither is in this repository, so every member refuses and the
// V4* tests are on the README's list of left-out tests.
internal static class V4RelativisticRadianceLutData
{
    public static string TexelSha256 => throw V4RelativisticRadiance.Absent();
}

internal static class V4RelativisticRadiance
{
    internal static NotSupportedException Absent() =>
        new("The v4 relativistic LUT asset is not in this repository.");

    public static (float X, float Y, float Z) Texel(int index, int size) => throw Absent();

    public static void Apply(double r, double g, double b, double d, double onsetBeta, Span<double> output) =>
        throw Absent();

    public static double DisplayToRadiance(double display) => throw Absent();

    public static double CompatibilityTonemap(double radiance) => throw Absent();

    public static void PresentLow(Span<double> rgb, double knee, double top) => throw Absent();
}
