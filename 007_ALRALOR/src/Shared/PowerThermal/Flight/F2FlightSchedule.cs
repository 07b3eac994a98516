/*
 * Holds an availability schedule for four locomotion channels and converts it to and from a
 * compact payload. Availability is stored as floor-quantized bytes: a base value per channel plus
 * up to ten change records, each a byte offset from BaseTick and four channel bytes. Readers start
 * from the base bytes and apply, in order, every record whose start tick has been reached, so the
 * last such record wins. F2FlightScheduleCodec packs the base bytes into a uint and the records
 * into five-byte groups. TryDecode rebuilds a schedule only when offsets strictly rise and stay
 * within the covered span.
 */
using System;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.PowerThermal.Flight
{
    using Math = System.Math;
    public sealed class F2FlightSchedule
    {
        public const int ChannelCount = 4;
        /// <summary>
        /// Channel indices into every four-byte availability array; they also fix the byte order
        /// PackQ8 uses, with Forward in the low byte.
        /// </summary>
        public const int Forward = 0, Reverse = 1, Lateral = 2, Yaw = 3;
        public const int MaxRecords = 10;
        public const int RecordBytes = 5;

        /// <summary>
        /// Base availability per channel, in effect from BaseTick until the first record's start
        /// tick.
        /// </summary>
        public byte[] AvailabilityQ8 = new byte[ChannelCount];
        /// <summary>
        /// RecordOffsets[i] and RecordQ8[i] form one record, so the two arrays need equal length;
        /// the readers' early break relies on offsets ascending, as TryDecode enforces.
        /// </summary>
        public byte[] RecordOffsets = Array.Empty<byte>();
        public byte[][] RecordQ8 = Array.Empty<byte[]>();
        public ulong BaseTick;
        // The span the record covers beyond the base tick; by default one tick.
        public uint LastCoveredOffset = 1u;
        public ulong LastCoveredTick => SimulationTickRange.AddLookAhead(BaseTick, LastCoveredOffset);
        public uint Flags;

        public float AvailabilityAt(ulong tick, int channel)
        {
            SimulationTickRange.RequireAbsolute(tick);
            ulong endTick = LastCoveredTick;
            _ = endTick; // the record is defined exactly on its declared span
            // channel must be 0 to 3; any other value throws IndexOutOfRangeException from the
            // array index.
            byte q8 = AvailabilityQ8[channel];
            for (int i = 0; i < RecordOffsets.Length; i++)
            {
                // Offsets ascend, so the first record starting after the tick ends the scan.
                // Example: offsets {2, 5} and a query at BaseTick + 3 apply record 0 and stop at
                // record 1, while a query before BaseTick + 2 keeps the base byte.
                if (SimulationTickRange.AddLookAhead(BaseTick, RecordOffsets[i]) > tick) break;
                q8 = RecordQ8[i][channel];
            }
            return FromQ8(q8);
        }

        // Floor quantization: two readers cannot disagree about an availability, and
        // a window never over-permits by rounding (0.5 must not widen into 128).
        public static byte ToQ8(double availability)
        {
            if (double.IsNaN(availability) || availability <= 0.0) return 0;
            if (availability >= 1.0) return 255;
            // Example: 0.5 * 255 = 127.5 floors to 127, which FromQ8 reads back as about 0.498, so
            // a round trip can only lower a value, by less than 1/255.
            return (byte)Math.Floor(availability * 255.0);
        }

        public static float FromQ8(byte q8) => q8 / 255.0f;

        // Copies the availability of all four channels in effect at the absolute tick.
        public void AvailabilityAt(ulong tick, byte[] into)
        {
            SimulationTickRange.RequireAbsolute(tick);
            ulong endTick = LastCoveredTick;
            _ = endTick;
            // into must hold at least four bytes; each applied record overwrites all four
            // channels, not only the ones that changed.
            Array.Copy(AvailabilityQ8, into, ChannelCount);
            for (int i = 0; i < RecordOffsets.Length; i++)
            {
                if (SimulationTickRange.AddLookAhead(BaseTick, RecordOffsets[i]) > tick) break;
                Array.Copy(RecordQ8[i], into, ChannelCount);
            }
        }

        // A schedule without change records, covering one tick beyond the base tick.
        public static F2FlightSchedule Flat(ulong baseTick, double[] availability)
        {
            SimulationTickRange.AddLookAhead(baseTick, 1ul);
            var s = new F2FlightSchedule
            {
                BaseTick = baseTick,
                LastCoveredOffset = 1u
            };
            // availability must have at least four entries; any extra entries are ignored.
            for (int c = 0; c < ChannelCount; c++) s.AvailabilityQ8[c] = ToQ8(availability[c]);
            return s;
        }

        public F2FlightSchedule Copy()
        {
            var copy = new F2FlightSchedule
            {
                BaseTick = BaseTick,
                LastCoveredOffset = LastCoveredOffset,
                Flags = Flags,
                AvailabilityQ8 = (byte[])AvailabilityQ8.Clone(),
                RecordOffsets = (byte[])RecordOffsets.Clone(),
                RecordQ8 = new byte[RecordQ8.Length][]
            };
            // Every array is cloned, including each record row, so later edits to the copy never
            // reach this schedule.
            for (int i = 0; i < RecordQ8.Length; i++) copy.RecordQ8[i] = (byte[])RecordQ8[i].Clone();
            return copy;
        }
    }

    public static class F2FlightScheduleCodec
    {
        public static uint PackQ8(byte[] q8)
        {
            // Example: bytes {255, 0, 128, 1} pack to 0x018000FF.
            return (uint)q8[0] | ((uint)q8[1] << 8) | ((uint)q8[2] << 16) | ((uint)q8[3] << 24);
        }

        public static void UnpackQ8(uint packed, byte[] into)
        {
            into[0] = (byte)packed;
            into[1] = (byte)(packed >> 8);
            into[2] = (byte)(packed >> 16);
            into[3] = (byte)(packed >> 24);
        }

        // Change records: byte offset relative to the base tick + four availability bytes.
        // At most 10 records are encoded.
        public static byte[] EncodeChanges(F2FlightSchedule s)
        {
            // Records past the tenth are dropped without error; the literals 5 and 4 below match
            // RecordBytes and ChannelCount.
            int n = Math.Min(s.RecordOffsets.Length, F2FlightSchedule.MaxRecords);
            var bytes = new byte[n * F2FlightSchedule.RecordBytes];
            for (int i = 0; i < n; i++)
            {
                bytes[i * 5] = s.RecordOffsets[i];
                Array.Copy(s.RecordQ8[i], 0, bytes, i * 5 + 1, 4);
            }
            return bytes;
        }

        // Total inverse of the payload fields. `maxOffset` is raised to at least one tick;
        // a covered offset of zero is not decodable. Equal is the unique maximal value.
        public static bool TryDecode(uint availabilityPacked, byte[] changes, uint flags,
                                     uint lastCoveredOffset, ulong baseTick, uint maxOffset,
                                     out F2FlightSchedule schedule)
        {
            schedule = null;
            // The base tick is checked first so the subtraction cannot wrap; together the two
            // tests keep baseTick + lastCoveredOffset at or below the fixed ceiling.
            if (baseTick > 281474976710654UL ||
                lastCoveredOffset > 281474976710655UL - baseTick) return false;
            if (maxOffset < 1u) maxOffset = 1u;
            // Example: a maxOffset of 0 is raised to 1, so only a covered offset of exactly 1
            // passes.
            if (lastCoveredOffset < 1u ||
                lastCoveredOffset > maxOffset) return false;
            changes = changes ?? Array.Empty<byte>();
            // A trailing partial record or more than MaxRecords records rejects the whole payload;
            // null changes decode as no records.
            if (changes.Length % F2FlightSchedule.RecordBytes != 0) return false;
            int n = changes.Length / F2FlightSchedule.RecordBytes;
            if (n > F2FlightSchedule.MaxRecords) return false;

            var s = new F2FlightSchedule
            {
                BaseTick = baseTick,
                LastCoveredOffset = lastCoveredOffset,
                Flags = flags,
                RecordOffsets = new byte[n],
                RecordQ8 = new byte[n][]
            };
            UnpackQ8(availabilityPacked, s.AvailabilityQ8);
            // Starting at 1 means the first offset must be at least 2 and each later one must
            // exceed the one before; an offset of 2 with lastCoveredOffset 1 fails the upper
            // bound.
            int previousOffset = 1;
            for (int i = 0; i < n; i++)
            {
                byte offset = changes[i * 5];
                if (offset <= previousOffset || offset > lastCoveredOffset) return false;
                previousOffset = offset;
                s.RecordOffsets[i] = offset;
                s.RecordQ8[i] = new byte[4];
                Array.Copy(changes, i * 5 + 1, s.RecordQ8[i], 0, 4);
            }
            schedule = s;
            return true;
        }
    }
}
