namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>
    /// A station in the galaxy: the sector it is in and its id there. (0, 0) is None; (sector, 0) is
    /// "in that sector, at no station".
    /// </summary>
    public readonly record struct StationAddress(int SectorIndex, int StationId)
    {
        public static readonly StationAddress None = new StationAddress(0, 0);

        /// <summary>The sector; the same value as SectorIndex.</summary>
        public int SectorId => SectorIndex;

        public bool IsNone => SectorIndex == 0 && StationId == 0;
        public bool HasStation => StationId != 0;
    }
}
