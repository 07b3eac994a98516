namespace ALRALOR.Network.Signals
{
    /// Pure edge detector behind the brake-prompt lifecycle's comm-zone clearance
    /// (plan 0.27.8): rounds 3–4 built the prompt by hand because a late prompt
    /// could never close on a station the ship had sailed past. It lives now in
    /// the engine (0.27.8 EC-3..EC-5): a normal departure closes the approach
    /// slot without a handler branch, the exit radius is equal to entry after the
    /// truthful telemetry fix, and a deep pass-through or faked newer timestamp
    /// expires by distance/time instead of staying open for the whole brake
    /// window. Station-free, unit-testable headless and locale-invariant (no
    /// string formatting).
    public sealed class CommZoneExitTracker
    {
        /// Object-dock ids synthesize in 0xF000_0000+ (DistanceMeasurement.cs);
        /// below that is a (possibly unset) station id.
        private const uint ObjectDockIdMin = 0xF0000000u;

        /// <summary>
        /// Station id 0 means no approach is tracked, and Observe returns false.
        /// </summary>
        public uint StationId { get; private set; }

        public int SectorId { get; private set; }

        public bool WasInZone { get; private set; }

        public float NearestM { get; private set; } = float.PositiveInfinity;

        /// Records an approach for the clearance predicate. Same (station, sector)
        /// → keep the nearest brake-prompt distance; a different pair opens a fresh
        /// slot — the nearest gate exists precisely because the population has
        /// several stations and a newer approach cancels an older one. A Docked
        /// event closes the slot.
        public void OnAction(PlayerActionEvent evt)
        {
            if (evt.Kind == PlayerActionKind.DockBrakePrompt)
            {
                // A prompt for another (station, sector) pair throws away the old slot, including
                // its in-zone flag and nearest distance.
                if (evt.StationId != this.StationId || evt.SectorId != this.SectorId)
                {
                    this.Reset();
                    this.StationId = evt.StationId;
                    this.SectorId = evt.SectorId;
                }

                // NaN fails both conditions and keeps the previous value.
                float d = (float)evt.DistanceM;
                // Negative distances are ignored, so they cannot lower the nearest value.
                if (d >= 0f && d < this.NearestM)
                {
                    this.NearestM = d;
                }
            }
            else if (evt.Kind == PlayerActionKind.Docked)
            {
                this.Reset();
            }
        }

        /// One publish-cadence observation (≤5 Hz); returns true exactly once per
        /// qualifying departure — the caller closes the tracked slot fail-closed.
        /// Returns false while nothing is tracked or the ship is still inside.
        public bool Observe(
            bool stationKnown,
            float distanceM,
            float commRadiusM,
            float exitRadiusM,
            float retreatCloseM,
            out uint leftStationId)
        {
            leftStationId = 0u;
            // Nothing is tracked yet, so there is no departure to report.
            if (this.StationId == 0u)
            {
                return false;
            }

            bool exited;
            if (!stationKnown)
            {
                // Star absent — immediate; nothing to circle around.
                exited = true;
            }
            else
            {
                // Reaching the comm radius once latches WasInZone. After that only the exit radius
                // decides the close.
                if (distanceM <= commRadiusM)
                {
                    this.WasInZone = true;
                }

                // Track the nearest distance observed under the approach too:
                // entries are captured at ≤5 Hz and a retreat can START between
                // two captures (fast site minimum 2000 m/s @ 5 Hz = 400 m per
                // step) while the first captured distance already exceeds the
                // retreat span by itself. Against the old threshold (plan 0.27.8
                // EC-7 / OR-40) this absorbed that step; with the approach-
                // relative span the first comparison after entry can only fire
                // for a genuine U-turn, so a standing comm-zone-edge mark would
                // otherwise clear on a single cadence sample.
                if (distanceM < this.NearestM)
                {
                    this.NearestM = distanceM;
                }

                // Inside after having entered → closed once past the exit radius
                // (equal to comm radius). Never inside the zone (curve approach —
                // the prompt opens outside it): a plain distance span over entry.
                exited = this.WasInZone
                    ? distanceM > exitRadiusM
                    : retreatCloseM > 0f && distanceM - this.NearestM > retreatCloseM;
            }

            if (!exited)
            {
                return false;
            }

            // The id is handed out before Reset, and Reset makes the next call return false, so
            // each departure reports only once.
            leftStationId = this.StationId;
            this.Reset();
            return true;
        }

        public void Reset()
        {
            this.StationId = 0u;
            this.SectorId = 0;
            this.WasInZone = false;
            this.NearestM = float.PositiveInfinity;
        }

        /// True for an object-dock id (0xF000_0000+,
        /// DistanceMeasurement.cs). The module-state apply must route it past
        /// the station debounce — the object lands immediately, the debounce
        /// governs only the station case.
        public static bool IsObjectApproach(uint id)
        {
            // For example, 0xF0000001 is an object dock, while 42 is a station id.
            return id >= ObjectDockIdMin;
        }
    }
}
