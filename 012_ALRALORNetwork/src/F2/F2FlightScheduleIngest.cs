/*
 * Tracks the newest flight schedule and ship readout, which can arrive inside a world snapshot or
 * in a separate companion message. Each snapshot records its tick in a short memory of the last 32
 * ticks and applies its own data first. It then applies or expires buffered companions. A
 * companion whose tick matches a remembered snapshot is applied at once. Otherwise it waits in a
 * buffer of at most four entries until a snapshot with that tick arrives. Flight and readout keep
 * separate tick watermarks, and their revision counters let callers notice changes. ResetContext
 * clears all of this state whenever a new context binding begins.
 */
using System;
using Google.Protobuf;
using ALRALOR.Shared.Network;
using System.Collections.Generic;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.PowerThermal.Flight;
namespace ALRALOR.Network.F2
{
    public sealed class F2FlightScheduleIngest
    {
        /// <summary>
        /// A value of -1 means no flight data has been applied since the last reset. It is stored
        /// as a long, so comparisons against ulong ticks go through checked conversions.
        /// </summary>
        public long LastFlightTick{get;private set;}=-1;
        public long LastReadoutTick{get;private set;}=-1;
        /// <summary>
        /// Diagnostic counters that are only incremented here and never reset, not even by
        /// ResetContext.
        /// </summary>
        public int FlightApplied;public int FlightStale;public int FlightInvalid;public int ReadoutApplied;public int ReadoutStale;public int CompanionBuffered;public int CompanionDropped;public int CompanionApplied;
        public F2FlightSchedule Schedule{get;private set;}
        /// <summary>
        /// Incremented on every applied schedule and on every ResetContext, even when the reset
        /// leaves Schedule null.
        /// </summary>
        public int ScheduleRevision{get;private set;}
        public F2ShipReadoutProto Readout{get;private set;}
        public int ReadoutRevision{get;private set;}
        public ulong LastSnapshotTick{get;private set;}
        /// <summary>
        /// Offset limit passed to the codec by the instance decoder. IsValidInitialBinding does not
        /// read this property and passes 45 directly.
        /// </summary>
        public uint MaxOffset{get;set;}=45u;
        public int BufferCount => pending.Count;
        private readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// FIFO of the most recent snapshot ticks, trimmed to AcceptedTickMemory. A repeated
        /// snapshot tick is enqueued again, so duplicates can occupy slots.
        /// </summary>
        private readonly Queue<ulong> acceptedTicks=new Queue<ulong>();
        private readonly struct Pending { public readonly F2Companion Message; public Pending(F2Companion message) { Message=message; } }
        private const int AcceptedTickMemory=32;
        /// <summary>
        /// A null binding counts as valid. Otherwise the base tick must be within the same upper
        /// bound used by OnSnapshot and OnCompanion, and any initial flight must decode against
        /// that base tick.
        /// </summary>
        public static bool IsValidInitialBinding(F2ContextBindingProto binding)
            => binding == null || (binding.InitialBaseTick <= 281474976710654UL &&
               (binding.InitialFlight == null || ALRALOR.Shared.PowerThermal.Flight.F2FlightScheduleCodec.TryDecode(
                   binding.InitialFlight.AvailabilityQ8, binding.InitialFlight.Changes.ToByteArray(),
                   binding.InitialFlight.Flags, binding.InitialFlight.LastCoveredOffset, binding.InitialBaseTick,
                   45u, out _)));
        /// <summary>
        /// Both tick watermarks return to -1, so the first flight and readout after a reset are
        /// accepted at any tick. This holds even when an initial schedule was installed here.
        /// </summary>
        public void ResetContext(F2ContextBindingProto binding)
        {
            pending.Clear();
            acceptedTicks.Clear();
            LastSnapshotTick=0;
            LastFlightTick=-1;
            LastReadoutTick=-1;
            Readout=null;ReadoutRevision++;
            Schedule=null;
            // An initial flight that fails to decode leaves Schedule null and is not counted in
            // FlightInvalid.
            if(binding?.InitialFlight!=null && TryDecode(binding.InitialFlight,binding.InitialBaseTick,out var initial)){Schedule=initial;FlightApplied++;}
            ScheduleRevision++;
        }
        public F2IngestResult OnSnapshot(WorldSnapshotProto snapshot)
        {
            var tick=snapshot.Tick;
            // A tick above the bound is ignored completely. It is not remembered, and it does not
            // trigger any processing of the buffer.
            if(tick>281474976710654UL)return F2IngestResult.None;
            // Math.Max keeps an out-of-order older snapshot from moving back the watermark that
            // OnCompanion uses to drop late companions.
            LastSnapshotTick=Math.Max(LastSnapshotTick,tick);
            acceptedTicks.Enqueue(tick); while(acceptedTicks.Count>AcceptedTickMemory)acceptedTicks.Dequeue();
            // The snapshot's own data is applied before any buffered companion. A companion at the
            // same tick can therefore only fill a stream the snapshot left null, because Apply
            // treats an equal tick as stale.
            var result=Apply(tick,snapshot.OwnerF2Flight,snapshot.OwnerF2Readout);
            // Iterating backwards lets RemoveAt run without skipping the next entry.
            for(int i=pending.Count-1;i>=0;i--)
            {
                var item=pending[i].Message;
                if(item.Tick==tick)
                {
                    pending.RemoveAt(i);CompanionApplied++;
                    result|=Apply(item.Tick,item.Flight,item.Readout);
                }
                else if(tick>item.Tick && tick-item.Tick>8UL)
                {
                    // Example: at snapshot tick 110, a pending tick of 100 differs by 10, which is
                    // more than 8, so it is dropped. A pending tick of 102 differs by exactly 8
                    // and stays. Pending ticks newer than the snapshot always stay.
                    pending.RemoveAt(i);CompanionDropped++;
                }
            }
            return result;
        }
        public F2IngestResult OnCompanion(ByteString payload)
        {
            // A payload that does not decode is silently ignored and counted nowhere.
            return F2CompanionCodec.TryDecode(payload,out var message) ? OnCompanion(message) : F2IngestResult.None;
        }
        public F2IngestResult OnCompanion(F2Companion message)
        {
            if(message == null || message.Tick > 281474976710654UL) return F2IngestResult.None;
            // The snapshot for this tick was already seen, so the companion is applied directly.
            // Apply still rejects a stream whose watermark has reached this tick.
            if(acceptedTicks.Contains(message.Tick)) { CompanionApplied++; return Apply(message.Tick, message.Flight, message.Readout); }
            // A companion is isolated from the authoritative world snapshot. Once a newer
            // snapshot establishes a visual timeline, reject a late companion from an
            // older timeline instead of replaying it as newest truth.
            if(LastSnapshotTick != 0 && message.Tick + 8UL < LastSnapshotTick) { CompanionDropped++; return F2IngestResult.None; }
            int replace=pending.FindIndex(p=>p.Message.Tick==message.Tick);
            if(replace>=0)
            {
                var old=pending[replace].Message;
                // Merging with an existing entry at the same tick keeps fields already buffered
                // and only fills nulls from the new message. The merge does not increment
                // CompanionBuffered.
                pending[replace]=new Pending(new F2Companion{Tick=message.Tick,Flight=old.Flight??message.Flight,Readout=old.Readout??message.Readout});
                return F2IngestResult.None;
            }
            // At four entries, index 0 is evicted. That is the earliest insertion, which is not
            // necessarily the lowest tick.
            if(pending.Count>=4){ pending.RemoveAt(0); CompanionDropped++; }
            pending.Add(new Pending(message));
            CompanionBuffered++;
            return F2IngestResult.None;
        }
        /// <summary>
        /// Flight and readout are judged independently. Either, both or neither may apply, and the
        /// returned flags say which did.
        /// </summary>
        private F2IngestResult Apply(ulong tick, F2FlightScheduleProto flight, F2ShipReadoutProto readout)
        {
            F2IngestResult r=F2IngestResult.None;
            if(flight!=null)
            {
                // An equal tick counts as stale, so a repeated message is ignored. A failed decode
                // leaves LastFlightTick unchanged, so valid data at that tick can still apply
                // later.
                if(LastFlightTick>=0&&tick<=checked((ulong)LastFlightTick))FlightStale++;
                else if(TryDecode(flight,tick,out var schedule)){Schedule=schedule;ScheduleRevision++;LastFlightTick=checked((long)tick);FlightApplied++;r|=F2IngestResult.Flight;}
                else FlightInvalid++;
            }
            if(readout!=null)
            {
                // A readout is not validated. Any readout newer than the last one replaces it
                // as-is.
                if(LastReadoutTick>=0&&tick<=checked((ulong)LastReadoutTick))ReadoutStale++;
                else {Readout=readout;ReadoutRevision++;LastReadoutTick=checked((long)tick);ReadoutApplied++;r|=F2IngestResult.Readout;}
            }
            return r;
        }
        /// <summary>
        /// Decodes against the given base tick using the adjustable MaxOffset.
        /// </summary>
        private bool TryDecode(F2FlightScheduleProto p, ulong baseTick, out F2FlightSchedule schedule)
            => F2FlightScheduleCodec.TryDecode(p.AvailabilityQ8, p.Changes.ToByteArray(), p.Flags, p.LastCoveredOffset, baseTick, MaxOffset, out schedule);
    }
    // F2IngestResult is built from F2Enums.cs.
}
