namespace ALRALOR.Network.Signals
{
    /// Pure edge detector (0.16.4 §A.6): horn on the false->true edge of the
    /// snapshot's docking_ready flag, not on every 30 Hz snapshot while the
    /// ship sits in the dock zone. Edges are keyed by the station from the
    /// SAME snapshot (target_station_id): adjacent dock zones (< 15 000 m
    /// apart measured) keep one station ready continuously while the selected
    /// id changes — the id change is a new station's edge, not a repeat.
    /// Station-free, unit-testable headless.
    public sealed class DockReadyTracker
    {
        /// <summary>
        /// With no baseline, the first ready observation is not counted as an edge.
        /// </summary>
        private bool hasBaseline = false;
        private uint readyStationId = 0u;

        /// True exactly once per ready edge: after a not-ready observation,
        /// or when readiness shifts to a different station. A flag already
        /// true on the first observation is no edge (no baseline yet).
        /// Repeats within one station's ready run return false.
        /// A snapshot must carry the station id to arm the sting.
        public bool Observe(bool hasSnapshot, bool ready, uint stationId)
        {
            if (hasSnapshot == false)
            {
                // Reconnect: the baseline restarts with the next connection.
                this.Reset();
                return false;
            }

            // Station id 0 counts as not ready, so a ready flag without a station cannot sound the
            // horn.
            if (ready == false || stationId == 0u)
            {
                // Not-ready or unknown station — keeps the next edge armed.
                this.readyStationId = 0u;
                this.hasBaseline = true;
                return false;
            }

            // The same station staying ready repeats nothing; a switch to a new id falls through
            // as a new edge.
            if (this.readyStationId == stationId)
            {
                return false;
            }

            // An edge is reported only if an earlier observation set the baseline, so a ship that
            // connects already ready stays silent.
            bool wasArmed = this.hasBaseline;
            this.readyStationId = stationId;
            this.hasBaseline = true;
            return wasArmed;
        }

        public void Reset()
        {
            this.hasBaseline = false;
            this.readyStationId = 0u;
        }
    }
}
