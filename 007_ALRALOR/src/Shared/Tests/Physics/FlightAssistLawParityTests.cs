/*
 * Checks that the client's flight-assist mirror and the server's ECS pipeline produce the same
 * ship trajectory. A scenario is a list of segments, each holding one set of pilot inputs for a
 * fixed number of 1/30 s ticks. RunClientMirror feeds those inputs through FlightAssistLaw.Apply
 * and then ShipIntegrator.Step. RunServer writes them onto a ship entity and runs
 * FlightAssistSystem and then PhysicsSystem. Both record one ShipKinematicState per tick, so the
 * lists line up index by index for comparison.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Physics
{
    [TestFixture]
    public class FlightAssistLawParityTests
    {
        /// <summary>
        /// Passed unchanged to both ShipIntegrator.Step and the two server systems, so the client
        /// and server runs integrate with the same value.
        /// </summary>
        const float Cprime = 5000f;
        /// <summary>
        /// Fixed tick length of 1/30 s, so a segment of 90 ticks spans 3 seconds of simulated
        /// flight.
        /// </summary>
        const float dt = 1f / 30f;

        /// <summary>
        /// One stretch of constant pilot input repeated for Ticks ticks. The constructor defaults
        /// Fa to true and Stun to false, so flight assist is on unless a segment turns it off.
        /// </summary>
        readonly struct Segment
        {
            public readonly int Ticks;
            public readonly float Thrust;
            public readonly float StrafeX;
            public readonly float StrafeY;
            public readonly float Yaw;
            public readonly bool Fa;
            public readonly bool Stun;

            public Segment(int ticks, float thrust = 0f, float strafeX = 0f, float strafeY = 0f,
                float yaw = 0f, bool fa = true, bool stun = false)
            {
                Ticks = ticks;
                Thrust = thrust;
                StrafeX = strafeX;
                StrafeY = strafeY;
                Yaw = yaw;
                Fa = fa;
                Stun = stun;
            }
        }

        /// <summary>
        /// The segments run back to back, giving 555 ticks. Their last ticks fall at 89, 119, 134,
        /// 374, 404, 509 and 554, which are the indices the main test inspects.
        /// </summary>
        static List<Segment> BuildScenario()
        {
            return new List<Segment>
            {
                new Segment(90, thrust: 1f),
                new Segment(30, thrust: 1f, strafeY: -1f, yaw: 0.5f, stun: true),
                new Segment(15, strafeX: 1f, yaw: 0.3f),
                new Segment(240),
                new Segment(30, thrust: -1f),
                new Segment(105, strafeY: -1f),
                new Segment(45)
            };
        }

        /// <summary>
        /// Limits a value to [-1, 1]: 1.5 becomes 1, -2 becomes -1, and 0.3 is unchanged.
        /// </summary>
        static float Clamp01(float value) => value > 1f ? 1f : (value < -1f ? -1f : value);

        /// <summary>
        /// Starts from rest at the origin and returns a state after every Step. When mirrorFa is
        /// false, the clamped inputs go straight to the integrator, which gives the raw baseline
        /// used by the bit-exact test.
        /// </summary>
        static List<ShipKinematicState> RunClientMirror(ShipConfig config, List<Segment> scenario, bool mirrorFa = true)
        {
            var (mass, inertia) = MassInertia(config);
            var shipParams = ShipParamsBuilder.Build(config, mass, inertia);
            var faParams = ShipParamsBuilder.BuildFlightAssist(config);

            var state = new ShipKinematicState
            {
                Position = Vector2.Zero,
                Rotation = 0f,
                LinearMomentum = Vector2.Zero,
                AngularMomentum = 0f
            };

            var trajectory = new List<ShipKinematicState>();
            foreach (var segment in scenario)
            {
                for (int tick = 0; tick < segment.Ticks; tick++)
                {
                    var control = new ShipControl
                    {
                        Thrust = Clamp01(segment.Thrust),
                        StrafeX = Clamp01(segment.StrafeX),
                        StrafeY = Clamp01(segment.StrafeY),
                        YawKind = YawCommandKind.TorqueFraction,
                        YawInput = Clamp01(segment.Yaw),
                        YawHeadingRad = 0f,
                        ControlLost = segment.Stun
                    };

                    // While control is lost, all three linear inputs are zeroed and the yaw input
                    // is kept. Otherwise the law's output replaces only Thrust and StrafeX, and
                    // StrafeY passes through as given.
                    if (mirrorFa)
                    {
                        if (control.ControlLost)
                        {
                            control.Thrust = 0f;
                            control.StrafeX = 0f;
                            control.StrafeY = 0f;
                        }
                        else
                        {
                            // The law reads the velocity left in state by the previous Step, so
                            // its correction is based on the motion at the start of this tick.
                            var law = FlightAssistLaw.Apply(control, state.LinearVelocity, state.Rotation, shipParams, faParams, dt, segment.Fa);
                            control.Thrust = law.Thrust;
                            control.StrafeX = law.StrafeX;
                        }
                    }

                    // Step runs after the assist adjustment, matching the server order where
                    // FlightAssistSystem runs before PhysicsSystem.
                    ShipIntegrator.Step(ref state, control, shipParams, Cprime, dt);
                    trajectory.Add(state);
                }
            }
            return trajectory;
        }

        /// <summary>
        /// Builds a fresh context with one ship and drives it tick by tick through component
        /// writes. It records position, rotation, momentum and velocity after both systems have
        /// run.
        /// </summary>
        static List<ShipKinematicState> RunServer(ShipConfig config, List<Segment> scenario)
        {
            var context = new GameContext();
            try
            {
                // Both systems get the same constant and tick length as the client integrator.
                var faSystem = new FlightAssistSystem(context, Cprime, dt);
                var physicsSystem = new PhysicsSystem(context, Cprime, dt);
                var ship = EntityFactory.CreateShip(context, config, Vector2.Zero, 0f, 1);

                var trajectory = new List<ShipKinematicState>();
                foreach (var segment in scenario)
                {
                    for (int tick = 0; tick < segment.Ticks; tick++)
                    {
                        // The stun component is kept present for every tick of a stunned segment
                        // and removed on the first tick after it. Replace is used when the
                        // component already exists because Add is only used when it is absent.
                        if (segment.Stun)
                        {
                            if (ship.hasCollisionStun)
                                ship.ReplaceCollisionStun(1f, 0f);
                            else
                                ship.AddCollisionStun(1f, 0f);
                        }
                        else if (ship.hasCollisionStun)
                        {
                            ship.RemoveCollisionStun();
                        }

                        // Flight assist, control state and last pilot input are rewritten every
                        // tick, so no value carries over from the previous segment.
                        ship.ReplaceFlightAssist(segment.Fa);
                        ship.ReplaceControlState(segment.Thrust, segment.StrafeX, segment.StrafeY, segment.Yaw);
                        ship.SetLastPilotInput(segment.Thrust, segment.StrafeX, segment.StrafeY, segment.Yaw);

                        // The order matters for parity: the assist system adjusts control before
                        // physics integrates it.
                        faSystem.Execute();
                        physicsSystem.Execute();

                        trajectory.Add(new ShipKinematicState
                        {
                            Position = ship.transform2D.Position,
                            Rotation = ship.transform2D.Rotation,
                            LinearMomentum = ship.momentum.Linear,
                            AngularMomentum = ship.momentum.Angular,
                            LinearVelocity = ship.velocity.Linear,
                            AngularVelocity = ship.velocity.Angular
                        });
                    }
                }
                return trajectory;
            }
            finally
            {
                // Runs even if a step throws, so entities created in this context are destroyed on
                // every exit path.
                context.DestroyAllEntities();
            }
        }

        /// <summary>
        /// Converts dry mass from tonnes to kilograms (20 t gives 20000 kg). Inertia is then
        /// computed from that mass and the hull length and width, so the client's parameters come
        /// from the same config as the server ship.
        /// </summary>
        static (float mass, float inertia) MassInertia(ShipConfig c)
        {
            float mass = c.Hull.DryMass_t * 1000f;
            float inertia = ShipParamsBuilder.ComputeInertiaKgm2(mass, c.Geometry.Length_m, c.Geometry.Width_m);

            return (mass, inertia);
        }

        [Test]
        public void ClientMirror_MatchesServerCallOrder_FullScenario_Within1e4()
        {
            var config = SharedPhysics.ToShipConfig();
            var scenario = BuildScenario();

            var client = RunClientMirror(config, scenario, mirrorFa: true);
            var server = RunServer(config, scenario);

            // Equal lengths are required before the per-tick loop, because it indexes both lists
            // by the same t.
            Assert.That(client.Count, Is.EqualTo(server.Count), "длины траекторий");

            for (int t = 0; t < client.Count; t++)
            {
                Assert.That(client[t].Position.X, Is.EqualTo(server[t].Position.X).Within(1e-4), $"pos.X тик {t}");
                Assert.That(client[t].Position.Y, Is.EqualTo(server[t].Position.Y).Within(1e-4), $"pos.Y тик {t}");
                Assert.That(client[t].LinearVelocity.X, Is.EqualTo(server[t].LinearVelocity.X).Within(1e-4), $"vel.X тик {t}");
                Assert.That(client[t].LinearVelocity.Y, Is.EqualTo(server[t].LinearVelocity.Y).Within(1e-4), $"vel.Y тик {t}");
                Assert.That(client[t].Rotation, Is.EqualTo(server[t].Rotation).Within(1e-4), $"rot тик {t}");
                Assert.That(client[t].AngularVelocity, Is.EqualTo(server[t].AngularVelocity).Within(1e-4), $"ω тик {t}");
            }

            // 89 is the last tick of the 90-tick full-thrust segment. 119 is the end of the
            // stunned segment. 374 is the end of the 240-tick coast. The last index is the end of
            // the final idle segment.
            int ceil = 89;
            int stun = 119;
            int idx = 374;
            int endCoast = client.Count - 1;
            float limitForward = config.FlightAssist.SpeedLimits_mps.Forward;
            float ceilSpeed = server[ceil].LinearVelocity.Magnitude;
            // After 3 seconds at full thrust, speed must sit near the configured forward limit,
            // allowing 10 m/s below it and 1 m/s above.
            Assert.That(ceilSpeed, Is.InRange(limitForward - 10f, limitForward + 1f), "упор в потолок: скорость у SpeedLimitForward");

            float stunSpeed = server[stun].LinearVelocity.Magnitude;
            // Thrust and strafe were commanded during all 30 stunned ticks. Because they are
            // zeroed under stun, speed must stay within 0.5 of the tick-89 value.
            Assert.That(stunSpeed, Is.EqualTo(ceilSpeed).Within(0.5f), "стан: линейная скорость не изменилась, несмотря на зажатые тягу и тормоз");

            var sTarget = server[idx];
            float cos = MathF.Cos(sTarget.Rotation), sin = MathF.Sin(sTarget.Rotation);
            // Projects world velocity onto the ship's lateral axis. At rotation 0 this reduces to
            // the world Y velocity, and at π/2 it becomes minus the world X velocity.
            float localVy = -sTarget.LinearVelocity.X * sin + sTarget.LinearVelocity.Y * cos;
            Assert.That(MathF.Abs(localVy), Is.LessThan(1f), "гашение сноса: локальная боковая скорость ≈ 0");

            // Only logs speed, rotation and angular velocity at each segment end for inspection.
            // Nothing here is asserted.
            int[] pinchWindow = { 89, 119, 134, 374, 404, 509, 554 };
            foreach (int i in pinchWindow)
                TestContext.Out.WriteLine($"tick {i}: v={server[i].LinearVelocity.Magnitude:F2} rot={server[i].Rotation:F3} w={server[i].AngularVelocity:F3}");

            // After reverse thrust, strafe and 45 idle ticks, the final speed must be below 0.1.
            Assert.That(server[endCoast].LinearVelocity.Magnitude, Is.LessThan(0.1f), "тормоз + накат ниже деодзоны: остаток запаркован в ноль");
        }

        /// <summary>
        /// Every segment has flight assist off and none is stunned. Comparing the mirrored run with
        /// the raw run therefore checks that the law leaves Thrust and StrafeX exactly as given.
        /// </summary>
        [Test]
        public void FaOffNoBrake_Passthrough_BitExact()
        {
            var config = SharedPhysics.ToShipConfig();
            var scenario = new List<Segment>
            {
                new Segment(45, thrust: 1f, fa: false),
                new Segment(30, strafeX: 0.7f, yaw: 0.5f, fa: false),
                new Segment(45, thrust: -1f, strafeX: -0.3f, fa: false),
                new Segment(30, yaw: -1f, fa: false),
                new Segment(30, fa: false)
            };

            var mirrored = RunClientMirror(config, scenario, mirrorFa: true);
            var raw = RunClientMirror(config, scenario, mirrorFa: false);

            Assert.That(mirrored.Count, Is.EqualTo(raw.Count));

            for (int t = 0; t < mirrored.Count; t++)
            {
                // Plain Is.EqualTo has no tolerance, so even a one-ulp difference from the law
                // fails here.
                Assert.That(mirrored[t].Position.X, Is.EqualTo(raw[t].Position.X), $"pos.X тик {t} (bit-exact)");
                Assert.That(mirrored[t].Position.Y, Is.EqualTo(raw[t].Position.Y), $"pos.Y тик {t} (bit-exact)");
                Assert.That(mirrored[t].LinearVelocity.X, Is.EqualTo(raw[t].LinearVelocity.X), $"vel.X тик {t} (bit-exact)");
                Assert.That(mirrored[t].LinearVelocity.Y, Is.EqualTo(raw[t].LinearVelocity.Y), $"vel.Y тик {t} (bit-exact)");
                Assert.That(mirrored[t].Rotation, Is.EqualTo(raw[t].Rotation), $"rot тик {t} (bit-exact)");
                Assert.That(mirrored[t].AngularVelocity, Is.EqualTo(raw[t].AngularVelocity), $"ω тик {t} (bit-exact)");
            }

            // Guards against a trivially equal pair of runs where the ship never moved: the raw
            // trajectory must end more than 100 from the origin.
            Assert.That(raw[raw.Count - 1].Position.Magnitude, Is.GreaterThan(100f), "сценарий не пустой");
        }
    }
}
