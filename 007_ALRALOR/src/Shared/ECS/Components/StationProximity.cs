namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Which zones of one station a pilot is inside.</summary>
    public sealed class StationProximityState
    {
        public bool InsideWelcomeZone;
        public bool InsideCommunicationZone;
        public bool InsideDockZone;
        public bool LastDockReadySignal;
    }

    /// <summary>Zone of a proximity event (sent as uint).</summary>
    public enum StationProximityZone
    {
        None = 0,
        Welcome = 1,
        Communication = 2,
    }

    /// <summary>Kind of a proximity event; StationProximityEventMapper maps it to the proto enum.</summary>
    public enum StationProximityEventType
    {
        WelcomeApproach,
        CommunicationApproach,
        DockReady,
        DockNotReady,
        StationLeave,
        StateSnapshot,
    }

    /// <summary>A proximity event waiting to be sent to the pilot.</summary>
    public sealed class StationProximityEvent
    {
        public int StationId;
        public StationProximityEventType EventType;
        public StationProximityZone Zone;
        public double ServerTimeMs;
        public bool SnapshotInsideWelcome;
        public bool SnapshotInsideCommunication;
        public bool SnapshotInsideDock;
        public string Reason = string.Empty;
    }
}
