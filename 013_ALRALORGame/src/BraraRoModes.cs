namespace ALRALOR.Game
{
    public enum BraraRoApertureMode
    {
        None,
        /// <summary>
        /// Limits the effect to inside the aperture, or excludes that area with SkipInside.
        /// </summary>
        OnlyInside,
        SkipInside,
    }

    public enum BraraRoEffectMode
    {
        Off,
        Aberration,
        Full,
        /// <summary>Benchmark mode (F7 in SkyV7DopplerProbe): aberration of the stars alone.</summary>
        StarsOnly,
    }
}
