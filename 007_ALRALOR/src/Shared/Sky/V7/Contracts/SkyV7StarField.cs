namespace ALRALOR.Shared.Sky.V7.Contracts
{
    /// <summary>The star field description (ARCHITECTURE.md §7.2.2).</summary>
    public sealed record SkyV7StarField(
        ulong Seed,              // 64-bit
        double Density,           // 1..1.5 stars per step-1 configuration cell
        double HotFraction);      // bounded to 0..0.15
}
