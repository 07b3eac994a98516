/*
 * Init-only store settings with defaults: 1024 size, 128 tile, 4 ms frame budget.
 */
namespace ALRALOR.Shared.Sky.V7.Runtime
{
    public sealed class SkyStoreSettings
    {
        public int Size { get; init; } = 1024;
        public int Tile { get; init; } = 128;
        public double FrameBudgetMs { get; init; } = 4d;
        public SkyCellFormat Format { get; init; }
    }
}
