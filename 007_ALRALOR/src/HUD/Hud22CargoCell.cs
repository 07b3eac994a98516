 
namespace ALRALOR.HUD
{
    /// <summary>
    /// One cell in the cargo grid with its fill fraction (0–1) for partial fills.
    /// </summary>
    public readonly struct Hud22CargoCell
    {
        /// <summary>
        /// Capacity is in SCU; FillFraction is the filled share of that capacity, where 0.5 means
        /// half full.
        /// </summary>
        public readonly double CapacityScu;
        public readonly double FillFraction;
 
        public Hud22CargoCell(double capacityScu, double fillFraction)
        {
            CapacityScu = capacityScu;
            FillFraction = fillFraction;
        }
    }
}
