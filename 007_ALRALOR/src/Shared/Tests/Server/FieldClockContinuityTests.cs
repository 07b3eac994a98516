/*
 * Checks that the F2 flight runtime and its client-side schedule ingest behave the same when the
 * 64-bit simulation tick passes 2^32 as when it starts at zero. The store test runs two identical
 * rigs side by side, one starting 14 ticks below 2^32 and one at zero. After every step it
 * compares reflective text dumps of their stores and client histories, with tick fields shifted by
 * each rig's start, and the ship snapshot bytes. The ingest tests feed snapshots and companion
 * messages around the boundary and check buffering, application and rejection counts. Reflection
 * reaches the store's private entry map so that entry identity can be checked.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Network.F2;
using ALRALOR.Server.Network;
using ALRALOR.Shared;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.ECS;
using ALRALOR.Shared.Tests.Network;
using ALRALOR.Shared.Tests.Personal;
using ALRALOR.Shared.Tests.PowerThermal;

namespace ALRALOR.Shared.Tests.Server;
using F2Fixture = ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

[TestFixture]
[NonParallelizable]
public class FieldClockContinuityTests
{
    [Test]
    public void CrossesUInt32WithoutRekey()
    {
        // 4_294_967_282 is 2^32 - 14, so if each Execute advances the clock by one tick, the wide
        // rig reaches 2^32 on the fourteenth Execute of 22; the final assert only requires it to
        // end above 2^32.
        using var wide = new Rig(4_294_967_282UL);
        using var reference = new Rig(0UL);
        var wideEntry = Entries(wide.Store)[wide.Key];
        var lifecycleCalls = new List<string>();
        // Every lifecycle call on the wide store is recorded here, and the list must stay empty,
        // so crossing the boundary must not seed, admit, bind, unbind or remove anything.
        wide.Store.LifecycleMutationForTests = call => lifecycleCalls.Add(call);
        for (int step = 0; step < 22; step++)
        {
            // The restart is queued for both rigs on the same step, before that step's Execute, so
            // both hold identical intent state; Sequence 17 becomes the high-water mark checked
            // after the loop.
            if (step == 12)
            {
                foreach (var rig in new[] { wide, reference })
                {
                    Assert.That(
                        rig.Store.SubmitRestart(
                            new F2ModuleRestartIntent
                            {
                                SessionGeneration = rig.Key.SessionGeneration,
                                ShipInstanceId = rig.Key.ShipInstanceId,
                                ControlVersion = 1,
                                ModuleId = "prop-reverse",
                                Sequence = 17
                            },
                            rig.Key,
                            1,
                            out _),
                        Is.EqualTo(F2RestartIntentResult.Queued));
                }
            }

            foreach (var rig in new[] { wide, reference })
            {
                rig.World.Execute();
                ulong tick = rig.World.Clock.Tick;
                // For the first 12 steps the tracked object is marked sent each tick. From step 12
                // the visible set is emptied so the object departs, removals are requested every
                // tick, and one ACK lands at step 17, which spreads departure and ACK bookkeeping
                // over both sides of 2^32.
                if (step < 12)
                    rig.History.MarkSent(rig.Tracked, tick);
                else
                {
                    rig.History.ReconcileVisibleSet(System.Array.Empty<VisibleSnapshotObject>());
                    rig.History.RemovalsFor(tick);
                    if (step == 17)
                        rig.History.HandleAck(tick);
                }
            }
            // SameAs checks object identity: the wide rig must keep the exact entry captured
            // before the loop, not an equal replacement.
            Assert.That(Entries(wide.Store)[wide.Key], Is.SameAs(wideEntry), "запись не пересоздаётся на границе");
            // Graph subtracts each rig's start tick from tick fields, so equal strings mean both
            // rigs hold the same ticks relative to their own start.
            Assert.That(
                Graph(wide.History, 4_294_967_282UL), Is.EqualTo(Graph(reference.History, 0UL)),
                "departure/ACK history на границе");
            Assert.That(
                Graph(wide.Store, 4_294_967_282UL), Is.EqualTo(Graph(reference.Store, 0UL)),
                "весь store после шага " + step);
            Assert.That(EntitySerializer.ToSnapshot(wide.Ship, 0UL).ToByteArray(), Is.EqualTo(EntitySerializer.ToSnapshot(reference.Ship, 0UL).ToByteArray()),
                "вся поза/скорость/масса/компоненты провода");
            // After every step the ship must still point at the same store and key, and the key
            // must stay bound.
            Assert.That(wide.Ship.powerThermalRuntime.Store, Is.SameAs(wide.Store));
            Assert.That(wide.Ship.powerThermalRuntime.Key, Is.EqualTo(wide.Key));
            Assert.That(wide.Store.IsBound(wide.Key), Is.True);
        }
        Assert.That(wide.World.Clock.Tick, Is.GreaterThan(1UL << 32));
        Assert.That(wide.Store.IntentHighWater(wide.Key), Is.EqualTo(17));
        Assert.That(lifecycleCalls, Is.Empty, "обычные шаги не запускают seed/admission/bind/unbind/remove-generation");
    }

    [Test]
    public void PendingStateSurvivesTickBoundary()
    {
        F2FlightScheduleIngest ingest = new F2FlightScheduleIngest();
        ulong next = 1UL << 32;
        var proto = new F2FlightScheduleProto
        {
            LastCoveredOffset = 1,
            AvailabilityQ8 = uint.MaxValue
        };
        // The companion targets tick 2^32 while the last snapshot is 2^32 - 1, so it cannot apply
        // yet and must wait in the buffer.
        ByteString companion = F2CompanionCodec.Encode(next, proto, null);
        ingest.OnSnapshot(new WorldSnapshotProto { Tick = next - 1 });

        ingest.OnCompanion(companion);
        Assert.That(ingest.BufferCount, Is.EqualTo(1));

        // The snapshot for the companion's tick applies the buffered companion and drains the
        // buffer.
        ingest.OnSnapshot(new WorldSnapshotProto { Tick = next });
        Assert.That(ingest.Schedule.BaseTick, Is.EqualTo(next));
        Assert.That(ingest.CompanionApplied, Is.EqualTo(1));
        Assert.That(ingest.BufferCount, Is.Zero);

        // Resending a companion that has already applied must not run the pending flight work
        // again, so FlightApplied stays at 1.
        ingest.OnCompanion(companion);
        Assert.That(ingest.FlightApplied, Is.EqualTo(1), "повтор не исполняет pending снова");
    }

    [Test]
    public void Low32AliasesRejected()
    {
        F2FlightScheduleIngest ingest = new F2FlightScheduleIngest();
        ulong high = 1UL << 32;
        ingest.OnSnapshot(new WorldSnapshotProto { Tick = high });
        // Tick 0 has the same low 32 bits as 2^32; the ingest must treat it as a different tick,
        // neither buffering it nor building a schedule.
        ByteString companion = F2CompanionCodec.Encode(0UL, new F2FlightScheduleProto
        {
            LastCoveredOffset = 1,
            AvailabilityQ8 = uint.MaxValue
        }, null);

        ingest.OnCompanion(companion);

        Assert.That(ingest.BufferCount, Is.Zero);
        Assert.That(ingest.Schedule, Is.Null);
    }

    /// <summary>
    /// The cases sit one below 2^32, at 2^32 and two below 2^48, so they cover ticks that fit in 32
    /// bits and ticks that do not.
    /// </summary>
    [TestCase((ulong)uint.MaxValue)]
    [TestCase(1UL << 32)]
    [TestCase((1UL << 48) - 2UL)]
    public void ValidCompanionAcrossBoundary(ulong tick)
    {
        F2FlightScheduleIngest ingest = new F2FlightScheduleIngest();
        ingest.OnSnapshot(new WorldSnapshotProto { Tick = tick - 1 });
        ServerMessageProto sent = F2FlightWire.Companion(tick, F2TrafficBudgetTests.HudFlight(), F2TrafficBudgetTests.WorstReadout(16));
        // Serializing and reparsing the whole server message makes the companion go through its
        // wire encoding, not just the in-memory object.
        ServerMessageProto received = ServerMessageProto.Parser.ParseFrom(sent.ToByteArray());

        ingest.OnCompanion(received.F2OwnerCompanion);
        Assert.That(ingest.BufferCount, Is.EqualTo(1));
        F2IngestResult result = ingest.OnSnapshot(new WorldSnapshotProto { Tick = tick });

        Assert.That(result, Is.EqualTo(F2IngestResult.Flight | F2IngestResult.Readout));
        // The checked cast throws if the tick exceeds long.MaxValue; every case here is far below
        // it.
        Assert.That(ingest.LastFlightTick, Is.EqualTo(checked((long)tick)));
        Assert.That(ingest.LastReadoutTick, Is.EqualTo(checked((long)tick)));
        Assert.That(ingest.CompanionApplied, Is.EqualTo(1));
        Assert.That(ingest.BufferCount, Is.Zero);
    }

    /// <summary>
    /// Reads the store's private _entries map by reflection so the test can check that an entry
    /// object is kept rather than recreated.
    /// </summary>
    static IDictionary Entries(F2ShipRuntimeStore store) =>
        (IDictionary)typeof(F2ShipRuntimeStore).GetField("_entries", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(store);

    internal static string Graph(object root, ulong tickOffset = 0UL)
    {
        var text = new StringBuilder();
        // Keys compare by reference, so shared or cyclic references print as @id. Ids follow the
        // order of first visit, and value types are never recorded, so they always print in full.
        var seen = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        Visit(root, "");
        return text.ToString();
        void Visit(object value, string field = "")
        {
            if (value == null)
            {
                text.Append("null;");
                return;
            }

            var t = value.GetType();
            if (value is ulong u && (field.Contains("transitionWorldTick") || field == "Tick" || field.Contains("<Tick>") ||
                                     field.Contains("<FirstSentTick>") || field.Contains("<LastAckedTick>")))
            {
                text.Append(u == 0UL ? 0UL : checked(u - tickOffset)).Append(';');
                return;
            }
            if (value is string || t.IsPrimitive || t.IsEnum || value is decimal)
            {
                text.Append(System.Convert.ToString(value, CultureInfo.InvariantCulture)).Append(';');
                return;
            }
            if (!t.IsValueType)
            {
                if (seen.TryGetValue(value, out int id))
                {
                    text.Append('@').Append(id).Append(';');
                    return;
                }
                seen.Add(value, seen.Count);
            }
            text.Append(t.FullName).Append('{');
            if (value is IDictionary dict)
                foreach (DictionaryEntry pair in dict)
                {
                    Visit(pair.Key);
                    // Values of fields named returns or nearReturns are passed the field name
                    // Tick, so ulong values in those maps are shifted like other ticks.
                    Visit(pair.Value, field == "returns" || field == "nearReturns" ? "Tick" : "");
                }
            else if (value is IEnumerable enumerable)
                foreach (object item in enumerable) Visit(item);
            else
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.Name))
                {
                    // HudObservationTicks fields are left out, and the lifecycle hook is skipped
                    // because only the wide store has the recording delegate set.
                    if (f.Name.Contains("HudObservationTicks") ||
                        f.Name.Contains(nameof(F2ShipRuntimeStore.LifecycleMutationForTests)))
                        continue;
                    text.Append(f.Name).Append('=');
                    Visit(f.GetValue(value), f.Name);
                }
            text.Append('}');
        }
    }

    /// <summary>
    /// Builds one world with a store holding the bound ship key and a second key that is seeded but
    /// unbound and has damage queued. It also holds a client history tracking entity 77 and a clock
    /// starting at initialTick. Both rigs in the crossing test differ only in that start tick.
    /// </summary>
    sealed class Rig : System.IDisposable
    {
        internal readonly GameWorld World;
        internal readonly GameEntity Ship;
        internal readonly F2ShipRuntimeStore Store = new F2ShipRuntimeStore();
        internal readonly F2RuntimeKey Key = F2GameAdapterTests.KeyA;
        internal readonly ClientStateHistory History = new ClientStateHistory();
        internal readonly VisibleSnapshotObject Tracked = new VisibleSnapshotObject(new EntitySnapshotProto { EntityId = 77 }, 0f);

        internal Rig(ulong initialTick)
        {
            F2GameAdapterTests.Seed(Store, Key, new F2Fixture.F2SyntheticFlightProfiles.Options
            {
                ShipTemperatureK = 450,
                FuelKg = 80,
                ChargeJ = 1.2e6,
                RngSeed = 7
            }, generatorLatched: true);
            var pending = new F2RuntimeKey("session-a", "pending-ship");
            // The unbound pending key also appears in the store dump, so its entry must evolve
            // identically in both rigs.
            F2GameAdapterTests.Seed(Store, pending, new F2Fixture.F2SyntheticFlightProfiles.Options { RngSeed = 13 }, generatorLatched: false);
            Store.QueueDamage(pending, "prop-yaw", 0.02);
            History.ReconcileVisibleSet(new[] { Tracked });
            World = new GameWorld(new LocationConfig { CPrime_mps = 5000f }, 1f / 30f, false, null, null,
                F2GameAdapterTests.Options(Store), new SimulationClock(initialTick));
            Ship = F2GameAdapterTests.Ship(World, new Vector2(100f, 50f), playerId: 1);
            Store.Bind(World, Ship, Key);
            Store.QueueDamage(Key, "prop-reverse", 1.5);
            Ship.ReplaceFlightAssist(false);
            Ship.SetLastPilotInput(0.7f, 0.2f, 0f, 0.1f);
        }

        /// <summary>
        /// Only the world is torn down; the store and history belong to the rig and have no
        /// teardown of their own.
        /// </summary>
        public void Dispose() => World.TearDown();
    }
}
