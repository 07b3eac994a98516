/*
 * Validates raw ship readout messages against a ship descriptor and decodes them into flight
 * readouts, and merges readout and flight-schedule data that arrive in snapshots or in separately
 * delivered companion messages. Decode checks every size, range and enum first, and any failure
 * rejects the whole readout as null. F2FlightScheduleIngest keeps the last accepted tick of each
 * channel and applies only strictly newer data. Companions whose snapshot tick has not arrived yet
 * wait in a small buffer until that snapshot lands or they fall too far behind. Revision counters
 * let consumers detect changes without comparing contents.
 */
using System.Linq;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using Flight = ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Network.F2
{
    /// <summary>Strict canonical ingest (shared pure logic): every count,
    /// enum and value is validated against BOTH the parts' own shape
    /// contracts and the descriptor, or the whole part returns null.
    /// Conformance: F2ShipReadoutIngestTests.</summary>
    public static class F2ShipReadoutIngest
    {
        /// <summary>
        /// Returns null for any message that fails validation, so a caller never receives a partly
        /// built readout; `tick` is stored as given and is not checked here.
        /// </summary>
        public static Flight.F2ShipReadout Decode(F2ShipReadoutProto p, F2ShipDescriptorProto descriptor, ulong tick)
        {
            // All shape checks run before any indexing: a descriptor with 1–16 modules and at most
            // 3 resources, one fuel value per resource, 8 panel bytes and 3 diagnostic bytes per
            // module, 4 limit reasons, flags below 32, and a reason table equal to the shared one.
            // Fuel and charge must be finite and non-negative, and temperature must be finite and
            // strictly positive.
            if (p == null || descriptor == null || p.HudSchemaVersion != 1 || descriptor.HudSchemaVersion != 1
                || descriptor.Modules.Count == 0 || descriptor.Modules.Count > 16
                || descriptor.Resources.Count > 3
                || p.FuelKg.Count != descriptor.Resources.Count
                || p.Modules.Length != descriptor.Modules.Count * 8
                || p.ModuleDiagnostics.Length != descriptor.Modules.Count * 3
                || p.LimitReasons.Length != 4 || p.Flags >= 32
                || !F2HudCodec.ValidElectric(p.ElectricSupply)
                || !descriptor.ReasonCodes.SequenceEqual(F2LimitReasonCodes.Table)
                || p.FuelKg.Any(x => !Finite(x) || x < 0) || !Finite(p.ChargeJ) || p.ChargeJ < 0
                || !Finite(p.TemperatureK) || p.TemperatureK <= 0) return null;
            var modules = p.Modules.ToByteArray();
            var result = new Flight.F2ShipReadout
            {
                Tick = tick,
                HudSchemaVersion = p.HudSchemaVersion,
                ElectricSupply = p.ElectricSupply,
                FuelKg = p.FuelKg.ToArray(),
                ChargeJ = p.ChargeJ,
                TemperatureK = p.TemperatureK,
                Flags = (Flight.F2ReadoutFlags)p.Flags,
                Modules = new Flight.F2ModuleMiniPanelState[descriptor.Modules.Count],
                Diagnostics = new Flight.F2ModuleObservation[descriptor.Modules.Count],
            };
            // Each channel's index must fall inside the descriptor's reason table; one
            // out-of-range index rejects the readout even after earlier channels were filled.
            for (int channel = 0; channel < 4; channel++)
            {
                if (p.LimitReasons[channel] >= descriptor.ReasonCodes.Count) return null;
                result.LimitReasons[channel] = F2LimitReasonCodes.Reason(p.LimitReasons[channel], descriptor.ReasonCodes);
            }
            // Any ArgumentException thrown by the codecs also turns into a null result rather than
            // escaping to the caller.
            try
            {
                for (int i = 0; i < descriptor.Modules.Count; i++)
                {
                    var module = descriptor.Modules[i];
                    int at = i * 8;
                    // Per-module range checks at offsets 0–4 of the 8-byte block: byte 1 at most
                    // 100, byte 2 at most 99, byte 3 at most 10, bits 5–6 of byte 0 at most 2, and
                    // byte 4 a defined durability cause.
                    if (modules[at + 1] > 100 || modules[at + 2] > 99 || modules[at + 3] > 10
                        || (modules[at] >> 5 & 3) > 2 || !System.Enum.IsDefined(typeof(Flight.F2DurabilityCause), (int)modules[at + 4]))
                        return null;   // T3: no impossible input or restored cause becomes value
                    // A module without bands passes 0 for both restart limits.
                    result.Modules[i] = F2PanelCodec.Decode(modules, at, module.Id,
                        module.Bands?.RestartColdK ?? 0, module.Bands?.RestartHotK ?? 0);
                    uint packed = modules[at + 7];
                    // Module byte 7 (the eighth, after the seven panel bytes) and the module's three
                    // diagnostic bytes are packed little-end-first into one 32-bit word, byte 7 lowest.
                    for (int d = 0; d < 3; d++) packed |= (uint)p.ModuleDiagnostics[i * 3 + d] << (8 * (d + 1));
                    // Example for module index 2: at = 16, so the word is byte 23 | diag[6] << 8 |
                    // diag[7] << 16 | diag[8] << 24.
                    result.Diagnostics[i] = F2HudCodec.Unpack(packed);
                }
            }
            catch (System.ArgumentException) { return null; }
            return result;
        }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>Strict, atomic F2 readout/schedule ingest model (T18/T46).  Not a
    /// renderer: Slice E1 only reconstructs and coalesces the F2 secondary channel.</summary>
    public sealed class F2FlightScheduleIngest
    {
        /// <summary>
        /// Holds at most 4 companions in arrival order, and at most one entry per tick.
        /// </summary>
        private readonly System.Collections.Generic.List<Pending> pending = new System.Collections.Generic.List<Pending>();
        /// <summary>
        /// Holds the last 32 snapshot ticks so that a late companion for any of them is applied at
        /// once instead of being buffered.
        /// </summary>
        private readonly System.Collections.Generic.Queue<ulong> acceptedTicks = new System.Collections.Generic.Queue<ulong>();
        private const int AcceptedTickMemory = 32;
        public uint MaxOffset { get; set; } = 45;
        public int FlightApplied, FlightStale, FlightInvalid, ReadoutApplied, ReadoutStale, CompanionBuffered, CompanionDropped, CompanionApplied;
        /// <summary>
        /// -1 means nothing has been applied yet, so the first item at any tick, including 0, is
        /// accepted.
        /// </summary>
        public long LastFlightTick { get; private set; } = -1;
        public long LastReadoutTick { get; private set; } = -1;

        /// T1/L37: initial ownership binds a flight item received during establish; older absent peers decode to null.
        public static bool IsValidInitialBinding(F2ContextBindingProto binding) => binding == null
            || (binding.InitialBaseTick <= 281474976710654UL && (binding.InitialFlight == null || Flight.F2FlightScheduleCodec.TryDecode(
                binding.InitialFlight.AvailabilityQ8, binding.InitialFlight.Changes.ToByteArray(), binding.InitialFlight.Flags,
                binding.InitialFlight.LastCoveredOffset, binding.InitialBaseTick, 45, out _)));
        /// <summary>
        /// Clears all buffered and tick state and bumps ReadoutRevision, so the model always
        /// rebuilds after a context change.
        /// </summary>
        public void ResetContext(F2ContextBindingProto binding)
        {
            pending.Clear(); acceptedTicks.Clear(); LastSnapshotTick = 0; LastFlightTick = -1; LastReadoutTick = -1;
            Readout = null; ReadoutRevision++;
            // The initial schedule decodes against InitialBaseTick, but LastFlightTick stays -1,
            // so the next flight item at any tick replaces it.
            Schedule = binding?.InitialFlight == null ? null : TryDecode(binding.InitialFlight, binding.InitialBaseTick, out var s) ? s : null;
            // ScheduleRevision is incremented on every reset, whether or not an initial schedule
            // decoded.
            if (Schedule != null) FlightApplied++; ScheduleRevision++;
        }
        public F2IngestResult OnSnapshot(WorldSnapshotProto snapshot)
        {
            // Snapshots above the tick ceiling are ignored entirely and are neither recorded nor
            // applied.
            ulong tick = snapshot.Tick; if (tick > 281474976710654UL) return F2IngestResult.None;
            LastSnapshotTick = System.Math.Max(LastSnapshotTick, tick);
            if (acceptedTicks.Count == AcceptedTickMemory) acceptedTicks.Dequeue();
            acceptedTicks.Enqueue(tick);
            // The snapshot's own data is applied before any buffered companion. A companion's
            // flight or readout at the same tick therefore counts as stale whenever the snapshot
            // already carried that channel.
            var result = Apply(tick, snapshot.OwnerF2Flight, snapshot.OwnerF2Readout);
            // Iterates backwards so that RemoveAt does not skip entries. Companions more than 8
            // ticks behind this snapshot are discarded; for example, at snapshot 20 a companion
            // for tick 11 is dropped and one for tick 12 is kept.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var e = pending[i].Message;
                if (e.Tick == tick) { pending.RemoveAt(i); CompanionApplied++; result |= Apply(e.Tick, e.Flight, e.Readout); }
                else if (tick > e.Tick && tick - e.Tick > 8UL) { pending.RemoveAt(i); CompanionDropped++; }
            }
            return result;
        }
        public F2IngestResult OnCompanion(Google.Protobuf.ByteString payload)
            => F2CompanionCodec.TryDecode(payload, out var message) ? OnCompanion(message) : F2IngestResult.None;
        public F2IngestResult OnCompanion(F2Companion message)
        {
            // The ceiling check also keeps `message.Tick + 8` below from overflowing.
            if (message == null || message.Tick > 281474976710654UL) return F2IngestResult.None;
            if (acceptedTicks.Contains(message.Tick)) { CompanionApplied++; return Apply(message.Tick, message.Flight, message.Readout); }
            // A LastSnapshotTick of 0 is treated as no snapshot seen, so nothing is dropped as old
            // before the first snapshot.
            if (LastSnapshotTick != 0 && LastSnapshotTick > message.Tick + 8UL) { CompanionDropped++; return F2IngestResult.None; }
            int existing = pending.FindIndex(p => p.Message.Tick == message.Tick);
            if (existing >= 0)
            {
                var old = pending[existing].Message;
                // Merges with the buffered entry for the same tick: parts already held win, and
                // the new message only fills the parts that are still missing.
                pending[existing] = new Pending(new F2Companion(message.Tick, old.Flight ?? message.Flight, old.Readout ?? message.Readout));
                return F2IngestResult.None;
            }
            // When the buffer is full, the oldest arrival is evicted to make room.
            if (pending.Count == 4) { pending.RemoveAt(0); CompanionDropped++; }
            pending.Add(new Pending(message)); CompanionBuffered++; return F2IngestResult.None;
        }
        /// <summary>
        /// Flight and readout are gated independently, so stale flight data does not block a fresh
        /// readout in the same call. The readout is stored undecoded and is validated later by the
        /// model.
        /// </summary>
        private F2IngestResult Apply(ulong tick, F2FlightScheduleProto flight, F2ShipReadoutProto readout)
        {
            F2IngestResult result = F2IngestResult.None;
            if (flight != null)
            {
                // Equal ticks count as stale, so each channel accepts at most one item per tick.
                if (LastFlightTick >= 0 && tick <= (ulong)LastFlightTick) FlightStale++;
                else if (TryDecode(flight, tick, out var schedule))
                {
                    Schedule = schedule;
                    ScheduleRevision++;
                    LastFlightTick = (long)tick; FlightApplied++; result |= F2IngestResult.Flight;
                }
                else FlightInvalid++;
            }
            if (readout != null)
            {
                if (LastReadoutTick >= 0 && tick <= (ulong)LastReadoutTick) ReadoutStale++;
                else { Readout = readout; ReadoutRevision++; LastReadoutTick = (long)tick; ReadoutApplied++; result |= F2IngestResult.Readout; }
            }
            return result;
        }
        /// <summary>
        /// Uses the adjustable MaxOffset, unlike the initial-binding check, which fixes the limit
        /// at 45.
        /// </summary>
        private bool TryDecode(F2FlightScheduleProto p, ulong baseTick, out Flight.F2FlightSchedule schedule)
            => Flight.F2FlightScheduleCodec.TryDecode(p.AvailabilityQ8, p.Changes.ToByteArray(), p.Flags, p.LastCoveredOffset, baseTick, MaxOffset, out schedule);
        private readonly struct Pending
        {
            public readonly F2Companion Message;
            public Pending(F2Companion message) { Message = message; }
        }
        public Flight.F2FlightSchedule Schedule { get; private set; }
        public int ScheduleRevision { get; private set; }
        public F2ShipReadoutProto Readout { get; private set; }
        public int ReadoutRevision { get; private set; }
        public ulong LastSnapshotTick { get; private set; }
        public int BufferCount => pending.Count;
    }
}
