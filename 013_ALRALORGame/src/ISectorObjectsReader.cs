namespace ALRALOR.Game
{
    /// <summary>Reads a sector's objects text into a typed view.</summary>
    public interface ISectorObjectsReader
    {
        /// <summary>
        /// Returns false with an error message when the text cannot be read.
        /// </summary>
        bool TryRead(int sectorId, string text, out SectorObjects objects,
            out string error);
    }
}
