/*
 * Keeps up to four in-flight GPU work packets, each with a rising ticket, and gates new ones so
 * that every packet in the window shares one stage and budget class. Reserve asks CanIssue and
 * then fills a free slot. CompleteGpu and CompleteTiming record results, by ticket and by frame.
 * Poll reports status through SkyV7CompletionPolicy, and Retire frees a slot only once its results
 * are in. The drain flag is set by an unmeasured ordinary reservation or by an over-budget timing.
 * While the window holds packets it blocks new ones from joining, and the next Reserve into an
 * empty window clears it.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7 {
    public sealed class SkyV7NativePacketWindow {
        readonly Packet[] slots = new Packet[4];
        long nextTicket;
        int lastFrame = -1;
        /// <summary>
        /// Starts at -2 so that a mapped-minimum reservation at frame 0 already meets the two-frame
        /// interval (0 - (-2) = 2).
        /// </summary>
        int lastMappedMinimumFrame = -2;
        bool drain;
        public int Count { get; private set; }
        public Packet At(int index) => slots[index];
        public Packet Find(long ticket) {
            foreach (Packet packet in slots) if (packet != null && packet.Ticket == ticket) return packet;
            return null;
        }
        /// <summary>
        /// Budgets must be positive and at most 12, and a full window refuses. For mapped requests,
        /// every held packet needs an equal budget. For ordinary requests, every held budget must
        /// be no larger than the new one.
        /// </summary>
        public bool CanIssue(int stage, double budget, bool measured, int? mappedMinimumFrame = null,bool hasFrameHeadroom = false) {
            if (!SkyV7FrameBudget.Positive(budget) || budget > 12 || Count == slots.Length) return false;
            bool mappedMinimum = mappedMinimumFrame != null;
            // Example: with the last mapped frame at 10 and no headroom, frame 12 or later is
            // needed; with headroom, frame 11 is enough.
            if (mappedMinimumFrame is int minimumFrame &&
                minimumFrame - lastMappedMinimumFrame < MinimumInterval(hasFrameHeadroom)) return false;
            if (Count == 0) return true;
            // Joining a non-empty window needs a measured cost or a mapped-minimum request, and no
            // drain.
            if (drain || (!measured && !mappedMinimum)) return false;
            foreach (Packet packet in slots) {
                if (packet == null) continue;
                // A joiner must match every held packet's stage and mapped-minimum flag.
                if (packet.Stage != stage || packet.MappedMinimum != mappedMinimum ||
                    (mappedMinimum ? packet.Budget != budget : packet.Budget > budget)) return false;
            }
            return true;
        }
        internal static int MinimumInterval(bool hasFrameHeadroom) =>
            hasFrameHeadroom ? 1 : 2;
        public Packet Reserve(int frame, int stage, double budget, bool measured,
            double units, int portions, int tileEdge = 0,
            bool mappedMinimum = false, bool hasFrameHeadroom = false) {
            // Frames must strictly increase, so at most one packet is reserved per frame.
            if (frame <= lastFrame || !CanIssue(stage, budget, measured,
                mappedMinimum ? frame : (int?)null, hasFrameHeadroom)) return null;
            for (int i = 0; i < slots.Length; i++) {
                if (slots[i] != null) continue;
                // An empty window starts a fresh batch, so a drain left over from the previous
                // batch is dropped here.
                if (Count == 0) drain = false;
                Packet packet = new Packet {
                    Ticket = ++nextTicket, Frame = frame, Stage = stage,
                    Budget = budget, Units = units, Portions = portions,
                    TileEdge = tileEdge, MappedMinimum = mappedMinimum };
                if (mappedMinimum) lastMappedMinimumFrame = frame;
                else if (!measured) drain = true;
                slots[i] = packet;
                ++Count;
                lastFrame = frame;
                return packet;
            }
            return null;
        }
        public void CompleteGpu(long ticket, bool fault) {
            Packet packet = Find(ticket);
            if (packet == null) return;
            packet.GpuDone = true;
            // Fault is sticky, so a later clean completion does not clear it. Unknown tickets are
            // ignored.
            packet.Fault |= fault;
        }
        /// <summary>
        /// Matches by frame, not ticket. With the default NaN the comparison is false, so a missing
        /// timing never forces a drain.
        /// </summary>
        public void CompleteTiming(int frame,double gpuMs = double.NaN) {
            foreach (Packet packet in slots) if (packet != null && packet.Frame == frame) {
                packet.TimingDone = true;
                if (!packet.MappedMinimum && gpuMs > packet.Budget) drain = true;
            }
        }
        public SkyV7GpuCompletion Poll(long ticket) {
            Packet packet = Find(ticket);
            // Unlike CompleteGpu, an unknown ticket throws here.
            if (packet == null) throw new InvalidOperationException(
                "Unknown native GPU ticket=" + ticket);
            return SkyV7CompletionPolicy.Resolve(!packet.GpuDone ||
                packet.PendingReadbacks > 0, packet.Fault, !packet.TimingDone &&
                packet.RequiresTiming, false);
        }
        public void Retire(long ticket) {
            for (int i = 0; i < slots.Length; i++) if (slots[i] != null && slots[i].Ticket == ticket) {
                // A faulted packet may retire without its timing receipt, but never before GPU
                // completion with zero pending readbacks. An unknown ticket is silently ignored.
                if (!slots[i].GpuDone || slots[i].PendingReadbacks > 0 ||
                    (!slots[i].TimingDone && slots[i].RequiresTiming && !slots[i].Fault))
                    throw new InvalidOperationException("Retire до GPU completion и timing receipt");
                slots[i] = null; --Count; return;
            }
        }
        public sealed class Packet {
            public long Ticket;
            public bool RequiresTiming = true;
            internal bool MappedMinimum;
            internal bool StartupRecord;
            internal bool DiscardedBeforeIssue { get; set; }
            public int Frame, Stage, Portions, TileEdge, PendingReadbacks;
            public double Budget, Units;
            public bool GpuDone, TimingDone, Fault, Reprobe;
        }
    }
}
