/*
 * Tests the owner companion wire form: a six-byte little-endian tick header followed by an
 * F2OwnerCompanionProto body, carried as the F2OwnerCompanion field of ServerMessageProto. The
 * cases check fixed total sizes of 240 bytes with a flight schedule and 231 without across very
 * wide ticks, rejection of ticks from 2^48−1 up, the 48-byte diagnostics bound, header and body
 * validation, and byte-exact re-encoding of a recorded payload. F2TrafficBudgetTests supplies the
 * worst-case readout and HUD flight used for the size checks.
 */
using System;
using System.Linq;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Network
{
    [TestFixture]
    public class F2CompanionCodecTests
    {
        /// <summary>
        /// Covers the 32-bit and 35-bit crossings and the two highest ticks the codec accepts;
        /// 2^48−1 and above are rejected, as ForbiddenTickIsNotTruncatedToSixBytes shows.
        /// </summary>
        public static readonly ulong[] WideTicks =
        {
            0UL, 1UL, uint.MaxValue, 1UL << 32, (1UL << 32) + 1, (1UL << 35) - 1,
            1UL << 35, (1UL << 35) + 1, (1UL << 48) - 3, (1UL << 48) - 2
        };

        [TestCaseSource(nameof(WideTicks))]
        public void FullAndReadoutCompanionWideTickBudget(ulong tick)
        {
            foreach (bool full in new[] { false, true })
            {
                F2FlightScheduleProto? schedule = full ? F2TrafficBudgetTests.HudFlight() : null;
                F2ShipReadoutProto readout = F2TrafficBudgetTests.WorstReadout();
                byte[] final = F2FlightWire.Companion(tick, schedule, readout).ToByteArray();
                // Size does not depend on the tick because the header is always six bytes, unlike
                // a varint.
                Assert.That(final.Length, Is.EqualTo(full ? 240 : 231));
                ByteString body = ServerMessageProto.Parser.ParseFrom(final).F2OwnerCompanion;
                Assert.That(F2CompanionCodec.TryDecode(body, out F2Companion decoded), Is.True);
                Assert.That(decoded.Tick, Is.EqualTo(tick));
                Assert.That(decoded.Flight, Is.EqualTo(schedule));
                Assert.That(decoded.Readout, Is.EqualTo(readout));
                // Header is the tick in little-endian order, e.g. tick 2^32 gives byte 4 equal to
                // 1 and the rest 0.
                for (int i = 0; i < 6; i++)
                    Assert.That(body[i], Is.EqualTo((byte)(tick >> (8 * i))));
            }
        }

        [TestCaseSource(nameof(WideTicks))]
        public void EveryDefinedReadoutFlagFitsBothCompanionForms(ulong tick)
        {
            // Flags 0 to 31 cover every value of five bits; each must stay within budget and
            // decode to an equal readout.
            for (uint flags = 0; flags <= 31; flags++)
                foreach (bool full in new[] { false, true })
                {
                    F2ShipReadoutProto readout = F2TrafficBudgetTests.WorstReadout();
                    readout.Flags = flags;
                    byte[] bytes = F2FlightWire.Companion(
                        tick, full ? F2TrafficBudgetTests.HudFlight() : null, readout).ToByteArray();
                    Assert.That(bytes.Length, Is.LessThanOrEqualTo(full ? 240 : 231));
                    Assert.That(F2CompanionCodec.Decode(ServerMessageProto.Parser.ParseFrom(bytes).F2OwnerCompanion).Readout,
                        Is.EqualTo(readout));
                }
        }

        /// <summary>
        /// 2^48−1 would fit in six bytes yet is still rejected, along with every larger tick.
        /// </summary>
        [TestCase((1UL << 48) - 1)]
        [TestCase(1UL << 48)]
        [TestCase(ulong.MaxValue)]
        public void ForbiddenTickIsNotTruncatedToSixBytes(ulong tick) =>
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                F2CompanionCodec.Encode(tick, null, new F2ShipReadoutProto()));

        [Test]
        public void RecordedFlightSurvivesReadoutWithoutHudDiagnostics()
        {
            // Recorded payload with no HUD diagnostics; re-encoding the decoded parts must give
            // back the same bytes exactly.
            ByteString payload = ByteString.CopyFrom(System.Convert.FromBase64String(
                "AQAAAAAAEgcN/////yABGkgKBACAu0UVV4tFTx3//5VDKgQAAAAAMjAAZAAAAP" +
                "//AABkAAAA//8AAGQAAAD//wAAZAAAAP//AABkAAAA//8AAGQAAAD//wA="));
            Assert.That(F2CompanionCodec.TryDecode(payload, out F2Companion decoded), Is.True);
            Assert.That(decoded.Tick, Is.EqualTo(1UL));
            Assert.That(decoded.Flight.AvailabilityQ8, Is.EqualTo(uint.MaxValue));
            Assert.That(decoded.Flight.LastCoveredOffset, Is.EqualTo(1U));
            Assert.That(decoded.Readout.HudSchemaVersion, Is.Zero);
            Assert.That(decoded.Readout.Modules.Length, Is.EqualTo(48));
            Assert.That(decoded.Readout.ModuleDiagnostics.IsEmpty, Is.True);
            Assert.That(F2CompanionCodec.Encode(decoded.Tick, decoded.Flight, decoded.Readout),
                Is.EqualTo(payload));
        }

        /// <summary>
        /// With Modules fixed at 128 bytes, diagnostics of up to 48 bytes are accepted and 49
        /// rejected; a failed TryDecode leaves decoded null.
        /// </summary>
        [TestCase(47, true)]
        [TestCase(48, true)]
        [TestCase(49, false)]
        public void DiagnosticsWireBoundIsIndependentOfHudShape(int diagnosticBytes, bool accepted)
        {
            F2ShipReadoutProto readout = new()
            {
                Modules = ByteString.CopyFrom(new byte[128]),
                ModuleDiagnostics = ByteString.CopyFrom(new byte[diagnosticBytes])
            };
            byte[] bodyBytes = new F2OwnerCompanionProto { Readout = readout }.ToByteArray();
            // Six zero bytes prepended form a header for tick 0.
            Assert.That(F2CompanionCodec.TryDecode(ByteString.CopyFrom(
                new byte[6].Concat(bodyBytes).ToArray()), out F2Companion decoded), Is.EqualTo(accepted));
            if (accepted) Assert.That(decoded.Readout, Is.EqualTo(readout));
            else Assert.That(decoded, Is.Null);
        }

        [Test]
        public void SixByteHeaderRoundTripAndInvalidCases()
        {
            // Inputs shorter than the six-byte header fail, and exactly six bytes (an empty body)
            // fails too.
            for (int size = 0; size < 6; size++)
                Assert.That(F2CompanionCodec.TryDecode(ByteString.CopyFrom(new byte[size]), out _),
                    Is.False);
            Assert.That(F2CompanionCodec.TryDecode(ByteString.CopyFrom(new byte[6]), out _),
                Is.False, message: "пустое body запрещено");
            // All-0xff header is tick 2^48−1, rejected even with an otherwise valid body.
            Assert.That(F2CompanionCodec.TryDecode(ByteString.CopyFrom(
                Enumerable.Repeat((byte)0xff, 6).Concat(new byte[] { 26, 0 }).ToArray()), out _),
                Is.False);
            // Tag 26 is field 3 as length-delimited in protobuf; these tails add a field-1 varint,
            // claim one byte that is absent, repeat field 3, or use field 4, and each must fail.
            foreach (byte[] tail in new[]
            {
                new byte[] { 8, 1, 26, 0 }, new byte[] { 26, 1 },
                new byte[] { 26, 0, 26, 0 }, new byte[] { 34, 0 }
            })
                Assert.That(F2CompanionCodec.TryDecode(ByteString.CopyFrom(
                    new byte[6].Concat(tail).ToArray()), out _), Is.False);
        }

        [Test]
        public void DirectTaggedUInt64ExceedsBudgetAtCrossing35()
        {
            F2ShipReadoutProto readout = F2TrafficBudgetTests.WorstReadout();
            var body = new F2OwnerCompanionProto
            {
                Flight = F2TrafficBudgetTests.HudFlight(),
                Readout = readout
            };
            foreach (ulong tick in new[] { 1UL << 35, (1UL << 48) - 2 })
            {
                // Models a tick sent as a tagged uint64 varint inside the body: 2^35 needs a
                // 6-byte varint (7 with the tag) and 2^48−2 needs 7 (8 with the tag), giving
                // totals of 241 and 242 against the fixed 240.
                int taggedSize = 1 + CodedOutputStream.ComputeUInt64Size(tick);
                int bodySize = body.CalculateSize() + taggedSize;
                int oldFinal = 2 + CodedOutputStream.ComputeLengthSize(bodySize) + bodySize;
                Assert.That(oldFinal, Is.EqualTo(tick == 1UL << 35 ? 241 : 242));
                Assert.That(F2FlightWire.Companion(tick, body.Flight, readout).CalculateSize(),
                    Is.EqualTo(240));
            }
        }

    }
}
