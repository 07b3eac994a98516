using System;

namespace ALRALOR.Game.SkyV7 {
    // Callers keep the Ticket of a reserved packet beside the native job for
    // Poll and Retire.
    public sealed class SkyV7NativePacketWindow {
        public sealed class Packet {
            public long Ticket;
            public int Frame, Stage, Portions;
            public int TileEdge;
            public int PendingReadbacks;
            public double Budget, Units;
            public bool GpuDone, TimingDone, Fault, Reprobe;
            internal bool MappedMinimum, StartupRecord;
            internal bool DiscardedBeforeIssue { get; set; }
            public bool RequiresTiming = true;
        }
        readonly Packet[] slots = new Packet[4];
        long nextTicket;
        int lastFrame = -1, lastMappedMinimumFrame = -2;
        bool drain;
        public int Count { get; private set; }
        public Packet At(int index) { return slots[index]; }
        public Packet Find(long ticket) {
            foreach (Packet slot in slots) if (slot != null && slot.Ticket == ticket) return slot;
            return null;
        }
        public bool CanIssue(int stage, double budget, bool measured, int? mappedMinimumFrame = null,
                bool hasFrameHeadroom = false) {
            if (!SkyV7FrameBudget.Positive(budget) || budget > 12d || Count >= slots.Length) return false;
            bool mapped = mappedMinimumFrame != null;
            // Mapped minimum probes must be at least one or two frames after the previous probe,
            // depending on headroom.
            if (mapped && mappedMinimumFrame.Value - lastMappedMinimumFrame < MinimumInterval(hasFrameHeadroom)) return false;
            if (Count == 0) return true;
            // Oversized exploratory N and mapped minimum probes must drain. Mapped
            // packets do not block the ordinary arity switch that requested them.
            if (drain || !measured && !mapped) return false;
            // Packets share a window only with matching stage and kind; mapped packets need the
            // exact same budget, others may not exceed an in-flight budget.
            foreach (Packet slot in slots) if (slot != null && (slot.Stage != stage || slot.MappedMinimum != mapped || (mapped ? slot.Budget != budget : slot.Budget > budget))) return false;
            return true;
        }

        // Raised East Head/release headroom can legitimately use every other
        // frame. Dredgeship/Techship retain the base two-frame mapping clearance.
        internal static int MinimumInterval(bool hasFrameHeadroom) {
            return hasFrameHeadroom ? 1 : 2;
        }

        // Preflight outcomes are reported as rejections, never as an empty
        // native packet.
        public Packet Reserve(int frame, int stage, double budget, bool measured, double units, int portions, int tileEdge = 0, bool mappedMinimum = false,
                bool hasFrameHeadroom = false) {
            // Frames must strictly increase, so at most one packet is reserved per frame.
            if (frame <= lastFrame || !CanIssue(stage, budget, measured, mappedMinimum ? frame : (int?)null, hasFrameHeadroom)) return null;
            for (int i = 0; i < slots.Length; i++) if (slots[i] == null) {
                    var packet = new Packet { Ticket = ++nextTicket, Frame = frame, Stage = stage, Budget = budget, Units = units, Portions = portions, TileEdge = tileEdge, MappedMinimum = mappedMinimum };
                    // Drain clears only when the window is empty; an unmeasured ordinary packet
                    // sets it so nothing joins until it retires.
                    if (Count == 0) drain = false;
                    if (mappedMinimum) lastMappedMinimumFrame = frame;
                    else if (!measured) drain = true;
                    slots[i] = packet; Count++; lastFrame = frame;
                    return packet; }
            return null; }
        public void CompleteGpu(long ticket, bool fault) { var packet = Find(ticket); if (packet == null) return; packet.GpuDone = true; packet.Fault |= fault; }

        // Submission and GPU completion intentionally precede timing: completed
        // or dropped work may have no readable state query. Boundary polling must
        // still resume commands and recalculate overlap. Timing supplies the
        // reciprocal stage barrier only when the stream receipt proved a timer.
        public void CompleteTiming(int frame, double gpuMs = double.NaN) {
            foreach (Packet slot in slots)
                if (slot != null && slot.Frame == frame) {
                    slot.TimingDone = true;
                    // Overrunning the packet budget stops further packets joining until the window
                    // empties; mapped probes are exempt.
                    if (!slot.MappedMinimum && gpuMs > slot.Budget) drain = true;
                }
        }
        public SkyV7GpuCompletion Poll(long ticket) {
            Packet packet = Find(ticket);
            if (packet == null) throw new InvalidOperationException("Unknown native GPU ticket=" + ticket);
            return SkyV7CompletionPolicy.Resolve(
                !packet.GpuDone || packet.PendingReadbacks > 0, packet.Fault, !packet.TimingDone && packet.RequiresTiming, false);
        }

        public void Retire(long ticket) {
            for (int i = 0; i < slots.Length; i++) if (slots[i] != null && slots[i].Ticket == ticket) {
                    // A faulted packet may retire without timing, but never before GPU completion
                    // and readbacks.
                    if (!slots[i].GpuDone || slots[i].PendingReadbacks > 0 || (!slots[i].TimingDone && slots[i].RequiresTiming && !slots[i].Fault)) throw new InvalidOperationException("Retire до GPU completion и timing receipt");
                    slots[i] = null; Count--; return; } }
    }
}
