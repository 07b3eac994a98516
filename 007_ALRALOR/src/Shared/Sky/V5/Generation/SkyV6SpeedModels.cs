/*
 * Channel index constants plus packing and plane layout choices for BraraRo data.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

/// <summary>
/// Indices 0 to 11 are contiguous, grouped as three Lines, three Bb, two Floor and four Star
/// entries; Count = 12 is one past the last index, so a new channel also needs Count raised.
/// </summary>
public static class SpectralChannels
{
    public const int LinesRed = 0;
    public const int LinesGreen = 1;
    public const int LinesBlue = 2;
    public const int Bb2500 = 3;
    public const int Bb6000 = 4;
    public const int Bb40000 = 5;
    public const int FloorFraction = 6;
    public const int FloorLuminance = 7;
    public const int StarR = 8;
    public const int StarG = 9;
    public const int StarB = 10;
    public const int StarYLnT = 11;
    public const int Count = 12;
    public const string Version = "sky-speed-spectral-v6-cs-2";
}

public enum BraraRoPackingVariant
{
    FullChannels = 1,
    HalfResolutionComponents = 2,
    PackedRgba = 3,
    PackedRgbaHalfResolution = 4
}

public enum BraraRoPlaneLayout
{
    Rgba = 0,
    Rgb4 = 1,
    Hybrid = 2
}
