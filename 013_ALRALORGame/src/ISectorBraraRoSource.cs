namespace ALRALOR.Game
{
    /// <summary>
    /// Provider boundary for brararo data. It keeps rendering independent of how
    /// a bundle is obtained.
    /// </summary>
    public interface ISectorBraraRoSource
    {
        /// <summary>
        /// Returns false when no data exists for the sector.
        /// </summary>
        bool TryGet(int sectorId, out SectorBraraRoData data);
    }
}
