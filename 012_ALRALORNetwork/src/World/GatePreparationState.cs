namespace ALRALOR.Network.World
{
    /// <summary>
    /// 1.3.5 / G7: состояние эпизода подготовки перехода через ворота.
    /// </summary>
    public struct GatePreparationState
    {
        public GatePreparationPhase Phase;
        public uint GateId;
        public int DestSectorId;
        public int DestJumpPointId;
        public bool ServerReadySeen;
        public int Episode;

        /// <summary>Эпизод идёт: фаза отлична от исходной.</summary>
        public bool IsActive => Phase != default(GatePreparationPhase);

        /// <summary>Эпизод держит связывание: подтверждение в пути или уже принято.</summary>
        public bool HoldsBinding =>
            Phase == GatePreparationPhase.AckInFlight || Phase == GatePreparationPhase.Acknowledged;

        public static GatePreparationState Idle => default;
    }
}
