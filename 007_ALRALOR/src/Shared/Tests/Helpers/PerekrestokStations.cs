using System.Linq;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.Helpers
{
    /// <summary>
    /// Позиции станций демо-сектора берутся из загруженного мира Перекрёстка и не дублируются вторым
    /// источником правды. Идентификаторы станций — 1..3.
    /// </summary>
    internal static class PerekrestokStations
    {
        internal static readonly Vector2 Aurora = StationPosition(1);
        internal static readonly Vector2 Tiangong = StationPosition(2);
        internal static readonly Vector2 ProfitShare = StationPosition(3);

        /// <summary>
        /// Single throws when no station or more than one station has the id, so a changed
        /// Perekrestok world fails loudly when the class initializes instead of yielding a default
        /// position.
        /// </summary>
        private static Vector2 StationPosition(int id)
            => WorldContentTestData.LoadPerekrestok().Sector.Stations.Single(s => s.Id == id).Position;
    }
}
