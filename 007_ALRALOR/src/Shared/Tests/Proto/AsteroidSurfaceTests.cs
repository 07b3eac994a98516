/*
 * Checks the asteroid surface field end to end: a material and a state pack into one numbered
 * kind, the kind is read back strictly, and any snapshot or delta carrying a kind outside 1 to 16
 * is refused whole. Entities are built on a GameContext through AsteroidFactory or AddAsteroid.
 * EntitySerializer turns them into AsteroidProto, and AsteroidSurfaceWire reads them back. Records
 * without a surface must keep their exact bytes and read back as having no surface. The last two
 * tests measure encoded sizes to pin how many rocks fit a server message of at most 1200 bytes.
 */
using System;
using Google.Protobuf;
using Google.Protobuf.Collections;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Proto
{
    [TestFixture]
    public sealed class AsteroidSurfaceTests
    {
        [Test]
        public void AllSixteenSurfacesSurviveEntityWireAndStrictReception()
        {
            var ctx = new GameContext();
            for (var m = 1; m <= 4; m++)
            {
                for (var s = 1; s <= 4; s++)
                {
                    var surface = new AsteroidSurface(
                        (AsteroidMaterial)m, (AsteroidSurfaceState)s);
                    var entity = AsteroidFactory.CreateAsteroid(
                        ctx, Vector2.Zero, Vector2.Zero, 5f, 2500f, 2, surface);
                    // Round-tripping through bytes makes the checks cover what a receiver actually
                    // parses, not the in-memory proto.
                    var record = AsteroidProto.Parser.ParseFrom(
                        EntitySerializer.ToAsteroidProto(entity).ToByteArray());

                    Assert.That(AsteroidSurfaceWire.TryRead(record, out var result), Is.True);
                    Assert.That(result.Value.Material, Is.EqualTo((AsteroidMaterial)m));
                    Assert.That(result.Value.State, Is.EqualTo((AsteroidSurfaceState)s));
                    // The legacy asteroid type 2 passes through unchanged beside the surface.
                    Assert.That(record.AsteroidType, Is.EqualTo(2));
                    // Kind packs material and state as (m - 1) * 4 + s, so m = 2 and s = 3 give 7,
                    // and the four-by-four loop covers each kind from 1 to 16 exactly once.
                    Assert.That(record.SurfaceKind, Is.EqualTo((m - 1) * 4 + s));
                }
            }
        }

        /// <summary>
        /// 0 sits just below and 17 just above the accepted range of 1 to 16, while uint.MaxValue
        /// checks the largest wire value.
        /// </summary>
        [TestCase(0u)]
        [TestCase(17u)]
        [TestCase(uint.MaxValue)]
        public void UnknownSurfaceRefusesWholeSnapshot(uint value)
        {
            var snapshot = new WorldSnapshotProto();
            snapshot.Asteroids.Add(new AsteroidProto { SurfaceKind = 1 });
            // The first record is valid, so the refusal must come from the one bad record rather
            // than from every record.
            snapshot.Asteroids.Add(new AsteroidProto { SurfaceKind = value });

            Assert.That(AsteroidSurfaceWire.IsValid(snapshot), Is.False);
            var delta = new WorldDeltaSnapshotProto();
            // Delta reception gets the same records in NewAsteroids and must refuse them the same
            // way.
            delta.NewAsteroids.Add(snapshot.Asteroids);
            Assert.That(AsteroidSurfaceWire.IsValid(delta), Is.False);
        }

        [Test]
        public void MissingSurfaceHasNoDefaultAndLegacyTypeCannotInventMaterialOrState()
        {
            // For each legacy type 0, 1 and 2, the type alone must never produce a material or
            // state.
            foreach (var type in new[] { 0, 1, 2 })
            {
                var record = new AsteroidProto { AsteroidType = type };
                // A missing kind reads as success with a null surface, so records without one are
                // still accepted.
                Assert.That(AsteroidSurfaceWire.TryRead(record, out var surface), Is.True);
                Assert.That(surface, Is.Null);

                var entity = AsteroidFactory.CreateAsteroid(
                    new GameContext(), Vector2.Zero, Vector2.Zero, 5f, 2500f, type);
                var wire = EntitySerializer.ToAsteroidProto(entity);
                Assert.That(wire.HasSurfaceKind, Is.False);
                var snapshot = new WorldSnapshotProto();
                snapshot.Asteroids.Add(wire);
                var delta = new WorldDeltaSnapshotProto();
                delta.NewAsteroids.Add(wire);
                Assert.That(AsteroidSurfaceWire.IsValid(snapshot), Is.True);
                Assert.That(AsteroidSurfaceWire.IsValid(delta), Is.True);
            }
            // Material zero and state 5 lie outside the 1 to 4 values used by the first test, so
            // construction throws.
            Assert.Throws<ArgumentException>(() =>
                new AsteroidSurface(default(AsteroidMaterial), AsteroidSurfaceState.Loose));
            Assert.Throws<ArgumentException>(() =>
                new AsteroidSurface(AsteroidMaterial.Stone, (AsteroidSurfaceState)5));
        }

        [Test]
        public void PooledComponentCannotInheritAnotherRocksSurface()
        {
            var ctx = new GameContext();
            var old = ctx.CreateEntity();
            old.AddAsteroid(5f, 2, new AsteroidSurface(
                AsteroidMaterial.Resin, AsteroidSurfaceState.Depleted));
            // The first rock is destroyed before the second is created in the same context, which
            // is the order under test. The second AddAsteroid gives no surface and must not see
            // the earlier Resin one.
            old.Destroy();

            var next = ctx.CreateEntity();
            next.AddAsteroid(5f, 2);
            Assert.That(next.asteroid.Surface, Is.Null);
            Assert.That(EntitySerializer.ToAsteroidProto(next).HasSurfaceKind, Is.False);
        }

        [Test]
        public void BodyWithoutSurfaceKeepsHeadBytesAndOmitsFieldEight()
        {
            var entity = AsteroidFactory.CreateAsteroid(
                new GameContext(), new Vector2(1f, 2f), new Vector2(3f, 4f), 50f, 2500f, 2);
            entity.transform2D.Rotation = 1f;
            entity.velocity.Angular = 2f;

            var wire = EntitySerializer.ToAsteroidProto(entity);
            // Expected bytes for the same entity with no surface; equality shows every other field
            // encodes as before.
            var expected = Convert.FromHexString(
                "0801120A0D0000803F15000000401D00004842" + "2002" + "2A0A0D000040401500008040350000803F3D00000040");

            Assert.That(wire.ToByteArray(), Is.EqualTo(expected));
            var parsed = AsteroidProto.Parser.ParseFrom(expected);
            Assert.That(parsed.HasSurfaceKind, Is.False);
            // Parsing these bytes gives success with no surface, matching the missing-kind case
            // above.
            Assert.That(AsteroidSurfaceWire.TryRead(parsed, out var surface), Is.True);
            Assert.That(surface, Is.Null);
        }

        [Test]
        public void ExplicitInvalidSurfaceCannotSerializeAsUnassigned()
        {
            var rock = AsteroidFactory.CreateAsteroid(
                new GameContext(), Vector2.Zero, Vector2.Zero, 5f, 2500f, 0);
            // Parameterless construction holds zero material and state, which the two-argument
            // constructor refuses. The serializer must throw instead of writing it out as if no
            // surface were set.
            rock.asteroid.Surface = new AsteroidSurface();
            Assert.Throws<ArgumentException>(
                () => EntitySerializer.ToAsteroidProto(rock));
        }

        /// <summary>
        /// Each case gives the ship count, the most rocks that fit, the measured size, and the size
        /// with one more rock. Every extra rock adds 51 bytes, as in 1150 + 51 = 1201.
        /// </summary>
        [TestCase(1, 21, 1150, 1201)]
        [TestCase(4, 19, 1192, 1243)]
        public void ActualEnvelopeWithOwnerAndContextHasMeasuredRockCapacity(
            int ships, int rocks, int bytes, int nextBytes)
        {
            var message = new ServerMessageProto
            {
                ControlContext = new ControlContextProto
                {
                    SessionGeneration = "fam",
                    Version = 1,
                    ShipInstanceId = "ship",
                },
                WorldSnapshot = new WorldSnapshotProto
                {
                    Tick = 100,
                    TimestampMs = 3300,
                    SectorId = 1,
                    SpeedOfLightMps = 5000f,
                },
            };
            for (uint id = 1; id <= ships; id++)
            {
                message.WorldSnapshot.Entities.Add(new EntitySnapshotProto
                {
                    EntityId = id,
                    HullId = "ship",
                    Transform = new Transform2DProto
                    {
                        Position = new Vector2Proto { X = 1, Y = 2 },
                        Rotation = 1,
                    },
                    Velocity = new VelocityProto
                    {
                        Linear = new Vector2Proto { X = 3, Y = 4 },
                        Angular = 1,
                    },
                });
            }
            // Worst-case rock with the maximal entity id, whose varint takes the most bytes, and
            // the highest kind, 16.
            var template = new AsteroidProto
            {
                EntityId = uint.MaxValue,
                Position = new Vector2Proto { X = 1, Y = 2 },
                RadiusM = 50,
                AsteroidType = 2,
                Velocity = new Vector2Proto { X = 3, Y = 4 },
                Rotation = 1,
                AngularVelocity = 2,
                SurfaceKind = 16,
            };
            for (var index = 0; index < rocks; index++)
            {
                var rock = template.Clone();
                // Ids count down from uint.MaxValue, so every clone keeps a distinct, near-maximal
                // id.
                rock.EntityId -= (uint)index;
                message.WorldSnapshot.Asteroids.Add(rock);
            }

            Assert.That(message.ToByteArray().Length, Is.EqualTo(bytes));
            // 1200 is the budget these cases pin: the listed rocks fit, and one more overflows it.
            Assert.That(bytes, Is.LessThanOrEqualTo(1200));
            var next = template.Clone();
            next.EntityId -= (uint)rocks;
            message.WorldSnapshot.Asteroids.Add(next);
            Assert.That(message.ToByteArray().Length, Is.EqualTo(nextBytes));
            Assert.That(nextBytes, Is.GreaterThan(1200));
        }

        [Test]
        public void ActualRecordBytesAddTwoForEverySurfaceAndSnapshotRemainsUndivided()
        {
            var old = new AsteroidProto
            {
                EntityId = uint.MaxValue,
                Position = new Vector2Proto { X = 1, Y = 2 },
                RadiusM = 50,
                AsteroidType = 2,
                Velocity = new Vector2Proto { X = 3, Y = 4 },
                Rotation = 1,
                AngularVelocity = 2,
            };
            // 47 bytes is the same record with no surface set.
            Assert.That(old.ToByteArray().Length, Is.EqualTo(47));
            for (uint value = 1; value <= 16; value++)
            {
                var next = old.Clone();
                next.SurfaceKind = value;
                // Every kind from 1 to 16 adds exactly two bytes: one for the field tag and one
                // for the value, which fits a single varint byte.
                Assert.That(next.ToByteArray().Length, Is.EqualTo(49));

                var message = new ServerMessageProto { WorldSnapshot = new WorldSnapshotProto() };
                for (var index = 0; index < 23; index++)
                    message.WorldSnapshot.Asteroids.Add(next.Clone());
                // Each nested record costs 51 bytes, its 49 plus a tag byte and a length byte. So
                // 23 × 51 = 1173, and adding the snapshot's own tag and two-byte length gives
                // 1176.
                Assert.That(message.ToByteArray().Length, Is.EqualTo(1176));
                message.WorldSnapshot.Asteroids.Add(next.Clone());
                // A 24th record gives 24 × 51 + 3 = 1227, past 1200, and the snapshot is still one
                // undivided message.
                Assert.That(message.ToByteArray().Length, Is.EqualTo(1227));
            }
        }
    }
}
