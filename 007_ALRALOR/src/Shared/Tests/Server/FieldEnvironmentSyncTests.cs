/*
 * Tests how a sector's field environment is put on the wire inside server control messages: it is
 * built into a context config or preview, checked against a byte-size ceiling and a content hash,
 * then turned back into a runtime. Most tests start from Initial, which passes fixture sections
 * through SectorEnvironmentRuntime.Create and ContextEnvironmentWire.Build. The size tests pad the
 * sector name until the serialized envelope reaches an exact byte count. Corruption tests tamper
 * with the payload or the clock and expect both validation and Materialize to refuse, while
 * round-trip tests compare canonical bytes and the decoded definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Config;
using ALRALOR.Shared.Tests.Fields;

namespace ALRALOR.Shared.Tests.Server
{
    [TestFixture]
    public sealed class FieldEnvironmentSyncTests
    {
        /// <summary>
        /// Builds a complete, valid context-config message from fixed session and ship identifiers
        /// and the shared section and base fixtures; version is exposed so the size helper can
        /// change how wide the Version field encodes.
        /// </summary>
        internal static ServerMessageProto Initial(ulong version = 1) =>
            ContextEnvironmentWire.Build(new ControlContextProto { SessionGeneration="session", Version=version, ShipInstanceId="ship", SectorId=1 },
                new SectorConfigProto { SectorId=1 }, new LocationConfigProto(), new SimulationClock().Binding,
                SectorEnvironmentRuntime.Create(FieldDatasetAdmissionTests.Section(), FieldDatasetAdmissionTests.Base(), null));
        /// <summary>
        /// Both 65_535 and 65_536 must pass and 65_537 must fail, which places the reliable-message
        /// ceiling at exactly 65_536 serialized bytes.
        /// </summary>
        [TestCase(65_535, true),TestCase(65_536, true),TestCase(65_537, false)]
        public void ReliableBoundaryRefusal(int size, bool accepted)
        {
            var message = SizedInitial(size);
            Assert.That(message.ToByteArray(), Has.Length.EqualTo(size));
            Assert.That(ContextEnvironmentWire.TryValidate(message, out _), Is.EqualTo(accepted));
        }
        private static ServerMessageProto SizedInitial(int size)
        {
            // ulong.MaxValue makes Version take the widest protobuf varint, ten bytes. The first
            // padding guess leaves 16 bytes of slack for the string field's tag and length prefix,
            // which the loop then corrects.
            var message = Initial(ulong.MaxValue); int extra=size-message.CalculateSize()-16;
            // Each pass measures how far the envelope still misses the target and adds that gap to
            // the padding. The gap can change between passes because the string's varint length
            // prefix may gain a byte as the name grows. Five passes are allowed before the test
            // gives up.
            for (int i=0;i<5;i++) { message.ContextConfig.SectorConfig.Name=new string('x',extra); int delta=size-message.CalculateSize(); if (delta==0) return message; extra+=delta; }
            Assert.Fail("Не удалось построить точный final envelope"); return message;
        }
        [TestCase(65_535, true),TestCase(65_536, true),TestCase(65_537, false)]
        public void ReliableBoundaryUsesProductionWebSocketQueue(int size, bool accepted)
        {
            // Port 0 lets the OS pick a free UDP port, so parallel runs do not collide.
            using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            // The relay's 65_536-byte limit matches the largest accepted case, so the refusal of
            // 65_537 comes from the same queue that production traffic uses.
            using var relay = new WebSocketRelay(NullLogger<WebSocketRelay>.Instance, udp, 8080, snapshotQueueCapacity: 3, maxMessageBytes: 65_536);
            var endpoint = new IPEndPoint(IPAddress.Loopback, 50091);
            udp.AttachWebSocketRelay(relay); relay.RegisterEndpointForTest(endpoint, new ContextConfigDeliveryTests.AcceptingSocket(), true);
            // The tap both counts sends and checks that the frame leaves at exactly the prepared
            // size, with nothing added or cut.
            int delivered=0; udp.OutboundTap=(bytes,_)=> { Assert.That(bytes,Has.Length.EqualTo(size)); delivered++; };
            Assert.That(udp.TrySendPreparedControl(SizedInitial(size).ToByteArray(), endpoint), Is.EqualTo(accepted));
            // A refused envelope must not be partly delivered: no send at all reaches the tap.
            Assert.That(delivered, Is.EqualTo(accepted ? 1 : 0));
        }
        [TestCase(65_535, true),TestCase(65_536, true),TestCase(65_537, false)]
        public void ReliablePreviewBoundaryRefusesWholeEnvelope(int size, bool accepted)
        {
            var section = FieldFamiliesA1Tests.Section();
            var runtime = SectorEnvironmentRuntime.Create(section, section.Base, null);
            ServerMessageProto message=new ServerMessageProto { ControlContext=Initial().ControlContext, SectorPreview=ContextEnvironmentWire.BuildPreview(
                1,2,new SectorConfigProto{SectorId=1},new SimulationClock().Binding,runtime)}; int extra=size-message.CalculateSize()-16;
            // The loop checks the size first and stops once it matches. Unlike SizedInitial it
            // does not fail on its own, so the next assertion catches any failure to converge.
            for (int i=0;i<5&&message.CalculateSize()!=size;i++) { message.SectorPreview.Config.Name=new string('x',extra); extra+=size-message.CalculateSize(); }
            Assert.That(message.ToByteArray().Length,Is.EqualTo(size));
            Assert.That(ContextEnvironmentWire.TryValidatePreview(message,out _),Is.EqualTo(accepted));
        }
        [Test]
        public void EmptyIsExplicitAndClockIsOutsideDataset()
        {
            // The clock starts at 1UL<<32, a value wider than 32 bits. Even so, the payload length
            // stays fixed, because the clock travels in ClockBinding and not inside the
            // environment bytes.
            var empty=SectorEnvironmentRuntime.Create(null,SectorEnvironmentRuntime.LegacyBaseEnvironment(),null); var clock=new SimulationClock(1UL<<32);
            var message=ContextEnvironmentWire.Build(Initial().ControlContext,new SectorConfigProto { SectorId=1 },new LocationConfigProto(),clock.Binding,empty);
            // The reference length of 32 is a SHA-256 digest, matching how the corruption test
            // recomputes EnvironmentRef from the payload.
            Assert.That(message.ContextConfig.EnvironmentPayload.Length,Is.EqualTo(36)); Assert.That(message.ContextConfig.SectorConfig.EnvironmentRef.Length,Is.EqualTo(32));
            Assert.That(ContextEnvironmentWire.TryValidate(message,out _),Is.True);
            // Only the payload is cleared and the reference is left in place, so validation has to
            // reject the message rather than treat it as an empty environment.
            message.ContextConfig.EnvironmentPayload=ByteString.Empty; Assert.That(ContextEnvironmentWire.TryValidate(message,out _),Is.False,"Нет silent empty fallback");
        }
        [TestCase("hash"),TestCase("missing"),TestCase("count"),TestCase("noncanonical"),TestCase("clock"),TestCase("nonfinite"),TestCase("utf8"),TestCase("family"),TestCase("truncated")]
        public void InvalidPayloadRefusesBeforeMaterialization(string fault)
        {
            var message = Initial(); var payload=message.ContextConfig.EnvironmentPayload.ToByteArray();
            switch(fault)
            {
                case "hash": payload[^1]^=1; break;
                case "missing": payload=Array.Empty<byte>(); break;
                case "count": BitConverter.GetBytes(int.MaxValue).CopyTo(payload,28); break;
                case "noncanonical": payload=payload.Concat(new byte[1]).ToArray(); break;
                case "clock": message.ContextConfig.ClockBinding.StepDurationSeconds=double.NaN; break;
                case "nonfinite": BitConverter.GetBytes(double.NaN).CopyTo(payload,4); break;
                case "utf8": payload[40]=0xff; break;
                case "family": BitConverter.GetBytes(999).CopyTo(payload,40+BitConverter.ToInt32(payload,36)); break;
                case "truncated": payload=payload.Take(payload.Length-1).ToArray(); break;
            }
            message.ContextConfig.EnvironmentPayload=ByteString.CopyFrom(payload);
            // For every fault except hash, missing and clock, the reference is recomputed over the
            // tampered bytes. The hash check therefore passes, and rejection has to come from
            // decoding the payload itself. In the hash and missing cases the stale reference
            // causes the mismatch; in the clock case the payload is intact and only the NaN step
            // duration is wrong.
            if(fault is not ("hash"or"missing"or"clock")) { using var sha=SHA256.Create(); message.ContextConfig.SectorConfig.EnvironmentRef=ByteString.CopyFrom(sha.ComputeHash(payload)); }
            Assert.That(ContextEnvironmentWire.TryValidate(message,out _),Is.False);
            // The factory callback counts its calls. Materialize must throw ArgumentException
            // without ever invoking it, so the null! it returns is never used.
            int calls=0; Assert.Catch<ArgumentException>(() => ContextEnvironmentWire.Materialize(message,_=>{ calls++; return null!; }));
            Assert.That(calls,Is.Zero,"Невалидный hash/DTO/clock не допускается к compiled arrays");
        }
        [Test]
        public void AllPredictionRelevantFamiliesAndDescriptorsRoundTrip()
        {
            // The definitions are listed in the order wind, thermal, resistance. The later check
            // uses EquivalentTo, so decoding is free to reorder them.
            var source=new SectorEnvironmentConfig { Base=FieldDatasetAdmissionTests.Base(), Definitions=new[] {
                new FieldDefinition("wind",FieldFamily.SolarWind,new SolarWindPayload(2)),
                new FieldDefinition("thermal",FieldFamily.Thermal,new ThermalPayload(-20)),
                new FieldDefinition("resistance",FieldFamily.ResistiveMedium,new ResistancePayload(0.5)) }, Instances=new[]{
                    new FieldInstance("wind-field","wind",new Vector2(10,20),new AnnulusShape(100,200),new StaticDrift(),-1,default,1.0),
                    new FieldInstance("hot-field","thermal",new Vector2(-30,40),new CircleShape(50),new HarmonicTranslation(3,10,1,4,20,2),default,0.98),
                    new FieldInstance("drag-field","resistance",new Vector2(50,-60),new CircleShape(70),new StaticDrift(),default,69.0/70.0) } };
            var runtime=SectorEnvironmentRuntime.Create(source,source.Base,null);
            var result=ContextEnvironmentWire.Materialize(ContextEnvironmentWire.Build(Initial().ControlContext,new SectorConfigProto { SectorId=1 },
                new LocationConfigProto(),new SimulationClock().Binding,runtime));
            // Materializing must reproduce the runtime's canonical bytes exactly, not just an
            // equivalent dataset.
            Assert.That(result.CanonicalBytes,Is.EqualTo(runtime.CanonicalBytes)); Assert.That(result.Dataset.Count,Is.EqualTo(3));
            var decoded=result.ConfigCopy();
            Assert.That(decoded.Definitions.Select(d=>d.Family),Is.EquivalentTo(new[]{FieldFamily.Thermal,FieldFamily.SolarWind,FieldFamily.ResistiveMedium}));
            var moving=(HarmonicTranslation)decoded.Instances.Single(i=>i.FieldId=="hot-field").Drift;
            // The six HarmonicTranslation constructor arguments come back through the named
            // properties in X-then-Y order: amplitude, period, phase.
            Assert.That(new[]{moving.AmplitudeXM,moving.PeriodXSeconds,moving.PhaseXRadians,moving.AmplitudeYM,moving.PeriodYSeconds,moving.PhaseYRadians},Is.EqualTo(new double[]{3,10,1,4,20,2}));
            // The -1 passed for wind-field comes back as WindingSign, which shows that the sign
            // survives encoding.
            Assert.That(decoded.Instances.Single(i=>i.FieldId=="wind-field").WindingSign,Is.EqualTo(-1));
        }
        [Test]
        public void CanonicalRoundTripKeepsDefinitionsDescriptorsAndBase()
        {
            var message = Initial(); var runtime = ContextEnvironmentWire.Materialize(message);
            // The runtime's canonical bytes must equal the payload carried by the message, so
            // re-encoding a decoded environment gives identical bytes.
            Assert.That(runtime.CanonicalBytes,Is.EqualTo(message.ContextConfig.EnvironmentPayload.ToByteArray()));
            Assert.That(runtime.Dataset.Count,Is.EqualTo(1));
            // 300 K, together with the 2 W and 3 W checked next, are the values set by
            // FieldDatasetAdmissionTests.Base, which Initial uses.
            Assert.That(runtime.ConfigCopy().Base.temperatureK,Is.EqualTo(300));
            Assert.That(runtime.ConfigCopy().Base.externalHeatingW,Is.EqualTo(2)); Assert.That(runtime.ConfigCopy().Base.externalCoolingW,Is.EqualTo(3));
            Assert.That(runtime.ConfigCopy().Definitions,Has.Length.EqualTo(1));
        }
    }
}
