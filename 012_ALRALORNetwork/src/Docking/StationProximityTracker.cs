/*
 * Tracks which station the ship is near and how close it is, driven only by server proximity
 * events. Ingest applies one event, either stepping the phase or rebuilding it from a state
 * snapshot's zone flags. It raises Changed once if the station or phase ended up different.
 */
using System;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.Docking
{
    /// <summary>Pure proximity state machine driven by the server's station proximity events.</summary>
    public sealed class StationProximityTracker
    {
        /// <summary>
        /// Zero means no station is tracked; the DockReady and DockNotReady rules depend on this.
        /// </summary>
        public uint ActiveStationId { get; private set; }
        public ProximityPhase Phase { get; private set; }

        public event Action Changed;

        public void Ingest(StationProximityEventProto evt)
        {
            if (evt == null)
            {
                return;
            }

            uint prevStation = ActiveStationId;
            ProximityPhase prevPhase = Phase;

            switch (evt.EventType)
            {
                // Unknown event types leave the state untouched and return before the change
                // check.
                default:
                    return;

                // Welcome and communication approach events switch to their station
                // unconditionally and replace any station tracked before.
                case StationProximityEventType.WelcomeApproach:
                    ActiveStationId = evt.StationId;
                    Phase = ProximityPhase.WelcomeOnly;
                    break;

                case StationProximityEventType.CommunicationApproach:
                    ActiveStationId = evt.StationId;
                    Phase = ProximityPhase.Approach;
                    break;

                case StationProximityEventType.DockReady:
                    // Accepted only for the tracked station or when no station is tracked. While
                    // tracking 5, a DockReady for 7 is ignored.
                    if (evt.StationId == ActiveStationId || ActiveStationId == 0)
                    {
                        ActiveStationId = evt.StationId;
                        Phase = ProximityPhase.DockReady;
                    }
                    break;

                case StationProximityEventType.DockNotReady:
                    // Needs a tracked station; when none is tracked, DockNotReady does nothing.
                    if (evt.StationId == ActiveStationId && ActiveStationId != 0)
                    {
                        Phase = ProximityPhase.DockNotReady;
                    }
                    break;

                case StationProximityEventType.StationLeave:
                    if (evt.StationId == ActiveStationId)
                    {
                        // Zone 1 clears the tracker. A leave with any other zone value keeps the
                        // station and falls back to WelcomeOnly.
                        if (evt.Zone == 1)
                        {
                            ActiveStationId = 0;
                            Phase = ProximityPhase.None;
                        }
                        else
                        {
                            Phase = ProximityPhase.WelcomeOnly;
                        }
                    }
                    break;

                case StationProximityEventType.StationProximityStateSnapshot:
                    HydrateFromSnapshot(evt);
                    break;
            }

            if (ActiveStationId != prevStation || Phase != prevPhase)
            {
                Changed?.Invoke();
            }
        }

        private void HydrateFromSnapshot(StationProximityEventProto snap)
        {
            // Dock is checked before communication and welcome. Being inside the dock hydrates as
            // DockNotReady, so reaching DockReady takes a later event.
            if (snap.SnapshotInsideDock)
            {
                ActiveStationId = snap.StationId;
                Phase = ProximityPhase.DockNotReady;
            }
            else if (snap.SnapshotInsideCommunication)
            {
                ActiveStationId = snap.StationId;
                Phase = ProximityPhase.Approach;
            }
            else if (snap.SnapshotInsideWelcome)
            {
                ActiveStationId = snap.StationId;
                Phase = ProximityPhase.WelcomeOnly;
            }
            else if (snap.StationId == ActiveStationId)
            {
                ActiveStationId = 0;
                Phase = ProximityPhase.None;
            }
        }

        public void Reset()
        {
            // Changed fires only if something was tracked before the reset.
            bool changed = ActiveStationId != 0 || Phase != ProximityPhase.None;
            ActiveStationId = 0;
            Phase = ProximityPhase.None;
            if (changed)
            {
                Changed?.Invoke();
            }
        }
    }
}
