using System;
using System.Collections.Concurrent;

namespace ALRALOR.Shared.Sky.V7.Runtime
{
	/// <summary>
	/// One build counter: count and bytes. An unmeasured byte total is a
	/// NEGATIVE <see cref="Bytes"/>.
	/// </summary>
	public readonly struct SkyResourceTally
	{
		public readonly int Count;
		public readonly long Bytes;

		public SkyResourceTally(int count, long bytes) { Count = count; Bytes = bytes; }

		/// <summary>Two signed tallies; negative Bytes is the sentinel and wins.</summary>
		public SkyResourceTally Add(SkyResourceTally other) => new(
			Count + other.Count,
			Bytes < 0 || other.Bytes < 0 ? -1 : Bytes + other.Bytes);
	}

	/// <summary>
	/// Counters and build log for the retained-sky pool. The log holds at most
	/// <see cref="Capacity"/> build records for the whole session. Constant space.
	/// </summary>
	public sealed class SkyBuildStats
	{
		public const int Capacity = 512;

		/// <summary>
		/// The array is allocated once at full capacity, so logging never allocates. Its entries
		/// past RecordCount are default values.
		/// </summary>
		private readonly SkyBuildRecord[] _records = new SkyBuildRecord[Capacity];

		/// <summary>Records written this session (≤ <see cref="Capacity"/>).</summary>
		public int RecordCount { get; private set; }
		/// <summary>Records not written because the log is full. Never silent.</summary>
		public int RecordsDropped { get; private set; }
		public int JobsStarted { get; internal set; }
		public int Reused { get; internal set; }
		public int EngineFailures { get; internal set; }
		public int ContextLosses { get; internal set; }
		public int WindowHolds { get; internal set; }
		public int WindowHoldsReady { get; internal set; }

		/// <summary>
		/// The index is not checked against RecordCount. Indexes from RecordCount up to 511 return
		/// default records, and indexes outside 0 to 511 throw.
		/// </summary>
		public SkyBuildRecord Record(int i) => _records[i];

		public int Count(SkyBuildOutcome outcome)
		{
			var n = 0;
			for (var i = 0; i < RecordCount; i++) if (_records[i].Outcome == outcome) n++;
			return n;
		}

		/// <summary>
		/// The log keeps the first 512 records of the session, not the latest ones. Each later
		/// record only increments RecordsDropped, so Count() sees none of them.
		/// </summary>
		internal void Add(in SkyBuildRecord record)
		{
			if (RecordCount < Capacity) _records[RecordCount++] = record;
			else RecordsDropped++;
		}
	}
}
