/*
 * Times a code stage from Begin until the returned Sample is disposed, usually through a using
 * block. It reports the elapsed milliseconds and the bytes allocated on the current thread to
 * Measured subscribers.
 */
using System;
using System.Diagnostics;

namespace ALRALOR.Game.SkyV7 {
    /// <summary>Stage timing with current-thread allocation deltas.</summary>
    public static class SkyV7CpuProfile {
        public readonly struct Measurement {
            public readonly string Stage;public readonly double Milliseconds;public readonly long AllocatedBytes;
            /// <summary>
            /// A value of -1 marks allocation as not measured.
            /// </summary>
            public bool AllocationMeasured{get{return AllocatedBytes>=0;}}
            internal Measurement(string stage,double milliseconds,long allocatedBytes){
                Stage=stage;Milliseconds=milliseconds;AllocatedBytes=allocatedBytes;
            }
        }
        public readonly struct Sample:IDisposable {
            private readonly string stage;private readonly long started;private readonly long allocated;
            internal Sample(string stage){this.stage=stage;started=Stopwatch.GetTimestamp();allocated=ReadAllocatedBytes(MeasureAllocations);}
            public void Dispose(){
                // With no subscribers, disposal reports nothing and never reads the clock or the
                // allocation counter.
                Action<Measurement> listeners=Measured;
                if(listeners==null){return;}
                long finished=Stopwatch.GetTimestamp();
                // The allocation delta is meaningful only when Dispose runs on the same thread as
                // Begin, because the counter is per thread.
                long end=allocated<0?-1:ReadAllocatedBytes(MeasureAllocations);
                // Timestamp ticks become milliseconds, so 50,000 ticks at a Frequency of
                // 10,000,000 give 5 ms.
                listeners(new Measurement(stage,(finished-started)*1000.0/Stopwatch.Frequency,
                    end<0?-1:end-allocated));
            }
        }
        private const bool MeasureAllocations=true;
        public static event Action<Measurement> Measured;
        public static Sample Begin(string stage){return new Sample(stage);}
        internal static long ReadAllocatedBytes(bool measureAllocations){
            return measureAllocations?GC.GetAllocatedBytesForCurrentThread():-1;
        }
    }
}
