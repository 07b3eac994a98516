/*
 * Tests how one SimulationClock drives every GameWorld step: PrepareNextStep builds the step for
 * the next tick, Execute runs it, and only Commit moves the clock's Tick forward. Worlds and field
 * queries read time from the step's end time, which is the next tick times 1/30 s, and worlds
 * built later share the same clock binding. Other tests check the tick range limits and pause
 * accounting. Through an F2ProtocolStack they also check reconnect base ticks, stale-session
 * rejection and first snapshots. One test checks that running out of clock range changes no state,
 * however many steps are attempted.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Server
{
	using Config = ALRALOR.Shared.Config;
	using Math = ALRALOR.Shared.Math;
	using PowerThermal = ALRALOR.Shared.PowerThermal;
	[TestFixture]
	public class FieldWorldClockTests
	{
		[Test]
		public void FirstStepUsesEndTimeAndStartPosition()
		{
			// Preparing the step leaves clock.Tick at 0. The step carries tick 1 and an end time
			// of 1/30 s.
			var clock = new SimulationClock(0UL);
			var world = new GameWorld(DynamicConfig(), 1f / 30, false, null, null, null, clock);
			var step = clock.PrepareNextStep();

			Assert.That(clock.Tick, Is.Zero);
			Assert.That(step.Tick, Is.EqualTo(1UL));
			Assert.That(step.TimeSeconds, Is.EqualTo(1d / 30));
			var position = new Math.Vector2(5f, 0f);
			// Sampling at the step's end time gives 350 K, the 250 K base plus the 100 K thermal
			// payload from DynamicConfig. The moving field covers (5, 0) only at that time.
			var sample = world.QueryEnvironment(position, step);
			Assert.That(sample.TemperatureK, Is.EqualTo(350));
			// The same source, queried at tick 0 through the adapter, gives the bare 250 K base. A
			// query made with the start tick in place of the step would give a different result.
			var startSample = new FieldTickQueryAdapter(world.Environment.CreateSource(), clock.Binding)
				.Query(position, 0UL, new FieldContribution[1]);
			Assert.That(startSample.TemperatureK, Is.EqualTo(250), "tick0 не может заменить end-time шага1");

			// Execute runs before Commit. The world's CurrentStep shows tick 1 while the clock
			// still reads 0, up to the moment Commit runs.
			world.Execute(step);
			clock.Commit(step);
			Assert.That(world.CurrentStep.Tick, Is.EqualTo(1UL));
			Assert.That(clock.Tick, Is.EqualTo(1UL));
		}

		[Test]
		public void SuccessfulStepCannotExecuteTwiceBeforeClockCommit()
		{
			var clock = new SimulationClock(0UL);
			var world = new GameWorld(DynamicConfig(), 1f / 30, false, null, null, null, clock);
			var step = clock.PrepareNextStep();

			world.Execute(step);
			// Running the same step a second time throws and keeps the world on that step. The
			// clock does not advance without Commit.
			Assert.Throws<InvalidOperationException>(() => world.Execute(step));
			Assert.That(world.CurrentStep, Is.SameAs(step));
			Assert.That(clock.Tick, Is.Zero);

			clock.Commit(step);
			// A committed step also cannot run again. The call with no argument prepares and
			// commits its own step, so the clock reaches 2.
			Assert.Throws<InvalidOperationException>(() => world.Execute(step));
			world.Execute();
			Assert.That(clock.Tick, Is.EqualTo(2UL));
			Assert.That(world.CurrentStep.Tick, Is.EqualTo(2UL));
		}

		[Test]
		public void LateSectorSamePhase()
		{
			var clock = new SimulationClock(0UL);
			// Forty ticks are committed before any world exists. A world built afterwards starts
			// at tick 41, with end time 41/30 s, through the same Binding object.
			for (var i = 0; i < 40; i++) clock.Commit(clock.PrepareNextStep());
			var late = new GameWorld(DynamicConfig(), 1f / 30, false, null, null, null, clock);
			var step = clock.PrepareNextStep();
			late.Execute(step);
			Assert.That(late.TimeBinding, Is.SameAs(clock.Binding));
			Assert.That(late.CurrentStep.TimeSeconds, Is.EqualTo(41d / 30));
		}

		[Test]
		public void FinalF2LookAheadFitsRange()
		{
			// Starting at Max - 2, the next step lands on Stop, and its look-ahead tick lands on
			// Max, the last valid value.
			var start = SimulationTickRange.Max - 2UL;
			var clock = new SimulationClock(start);
			var step = clock.PrepareNextStep();
			Assert.That(step.Tick, Is.EqualTo(SimulationTickRange.Stop));
			Assert.That(step.LookAheadTick, Is.EqualTo(SimulationTickRange.Max));
			// A flat schedule of four values starting at Stop still ends at Max, so availability
			// can be read at that tick.
			var schedule = F2FlightSchedule.Flat(step.Tick, new[] { 1d, 1d, 1d, 1d });
			Assert.That(schedule.LastCoveredTick, Is.EqualTo(SimulationTickRange.Max));
			Assert.That(schedule.AvailabilityAt(SimulationTickRange.Max, 0), Is.EqualTo(1f));
			// Decoding fails when Max is given as the world base, so a look-ahead tick is refused
			// as a base.
			Assert.That(F2FlightScheduleCodec.TryDecode(0, Array.Empty<byte>(), 0, 1,
				SimulationTickRange.Max, 1, out _), Is.False, "look-ahead не становится world base");

			clock.Commit(step);
			// After Stop is committed, no further step can be prepared, and the clock stays at
			// Stop.
			Assert.Throws<ClockRangeExhaustedException>(() => clock.PrepareNextStep());
			Assert.That(clock.Tick, Is.EqualTo(SimulationTickRange.Stop));
		}

		/// <summary>
		/// The cases cross the 32-bit boundary and reach 2^35. End time must come from the full
		/// 64-bit tick: tick uint.MaxValue gives 4294967296 / 30 s.
		/// </summary>
		[TestCase(0UL)]
		[TestCase(uint.MaxValue)]
		[TestCase(uint.MaxValue + 1UL)]
		[TestCase(1UL << 35)]
		[TestCase(SimulationTickRange.Stop - 1UL)]
		public void EndTimeUsesFullTick(ulong tick)
		{
			var clock = new SimulationClock(tick);
			Assert.That(clock.PrepareNextStep().TimeSeconds, Is.EqualTo((tick + 1UL) * (1d / 30)));
		}

		/// <summary>
		/// The constructor refuses Max and every tick above it. Max is reachable only as a
		/// look-ahead.
		/// </summary>
		[TestCase(SimulationTickRange.Max)]
		[TestCase(SimulationTickRange.Max + 1UL)]
		[TestCase(ulong.MaxValue)]
		public void InvalidWorldTickRefused(ulong tick)
		{
			Assert.Throws<ArgumentOutOfRangeException>(() => new SimulationClock(tick));
		}

		[Test]
		public void PauseResume()
		{
			var scheduler = new SimulationScheduler();
			var clock = new SimulationClock(41UL);
			// Observe returns accumulated time. Time that passes while paused is not credited, so
			// the 1000 s gap adds nothing, and only the 1 s after resuming counts.
			var before = scheduler.Observe(10d, false);
			Assert.That(scheduler.Observe(10d, true), Is.EqualTo(before));
			Assert.That(scheduler.Observe(1010d, true), Is.EqualTo(before));
			Assert.That(scheduler.Observe(1010d, false), Is.EqualTo(before));
			// The clock and the scheduler are separate objects here. The clock at 41 prepares 42
			// no matter what the scheduler observed.
			Assert.That(clock.PrepareNextStep().Tick, Is.EqualTo(42UL));
			Assert.That(scheduler.Observe(1011d, false), Is.EqualTo(before + 1d));
		}

		[Test]
		public async Task ClockRangeExhaustionIsAtomic()
		{
			// The stack starts at Stop, so the first physics step cannot prepare the next tick.
			const ulong start = SimulationTickRange.Stop;
			using var stack = new F2ProtocolStack("catalog", 56000, 0, start);
			var connection = await stack.Connect("websocket");
			var entity = stack.Entity(connection);
			var key = stack.Key(connection);
			var profile = stack.Store.Profile(key);
			await stack.Flush();
			// Damage, a restart intent, a service confirm and an input are queued. An exhausted
			// step must leave every one of them pending and unapplied.
			stack.Store.QueueDamage(key, profile.Reverse.ModuleId, 0.01);
			stack.Store.SubmitRestart(new F2ModuleRestartIntent
			{
				SessionGeneration = key.SessionGeneration,
				ShipInstanceId = key.ShipInstanceId,
				ControlVersion = checked((long)connection.ControlContext.Version),
				ModuleId = profile.Reverse.ModuleId,
				Sequence = 17L
			}, key, checked((long)connection.ControlContext.Version), out _);
			stack.Processor.QueueShipServiceConfirm(connection, new ShipServiceConfirm
			{
				Context = connection.ControlContext.Clone(),
				RequestId = 3UL,
				OperationNumber = 1UL,
				QuoteDigest = new('a', 64),
				Kind = F2ServiceKind.Charge
			});
			var input = new ClientMessageProto
			{
				ControlContext = connection.ControlContext.Clone(),
				PlayerInput = new PlayerInputProto { ClientId = connection.ClientId }
			};
			input.PlayerInput.Inputs.Add(new InputFrameProto
			{
				SequenceNumber = 18UL,
				ControlState = new ControlStateProto { Thrust = 1f }
			});
			await stack.Processor.ProcessMessage(input.ToByteArray(), connection.Endpoint);
			// State is captured before stepping: store and component graphs, plus the private
			// queues and histories read through reflection.
			var store = FieldClockContinuityTests.Graph(stack.Store);
			var components = FieldClockContinuityTests.Graph(entity.GetComponents());
			var inbound = ((IEnumerable)Pending(stack.Processor, "_messageQueue")).Cast<object>().ToArray();
			var services = FieldClockContinuityTests.Graph(Pending(stack.Processor, "_pendingShipServices"));
			var history = FieldClockContinuityTests.Graph(Pending(stack.Loop, "_clientHistories"));
			var lifecycleCalls = new System.Collections.Generic.List<string>();
			// The hook records any lifecycle mutation. The list has to stay empty through the
			// failed steps.
			stack.Store.LifecycleMutationForTests = lifecycleCalls.Add;
			var pose = EntitySerializer.ToSnapshot(entity, 0UL);
			var context = connection.ControlContext.Clone();

			var depth = stack.Processor.InboundQueueDepth;
			var sent = stack.Sent.Count;
			// Each of three attempts returns false. It leaves the store, pose, control context,
			// pending services and histories unchanged, and keeps the same queued message objects
			// in the same order.
			for (var i = 0; i < 3; i++)
			{
				Assert.That(await stack.Loop.ExecutePhysicsStepAsync(), Is.False);
				Assert.That(FieldClockContinuityTests.Graph(stack.Store), Is.EqualTo(store));
				Assert.That(EntitySerializer.ToSnapshot(entity, 0UL), Is.EqualTo(pose));
				Assert.That(connection.ControlContext, Is.EqualTo(context));
				Assert.That(FieldClockContinuityTests.Graph(entity.GetComponents()), Is.EqualTo(components));
				Assert.That(FieldClockContinuityTests.Graph(Pending(stack.Processor, "_pendingShipServices")), Is.EqualTo(services));
				Assert.That(FieldClockContinuityTests.Graph(Pending(stack.Loop, "_clientHistories")), Is.EqualTo(history));
				var retained = ((IEnumerable)Pending(stack.Processor, "_messageQueue")).Cast<object>().ToArray();
				Assert.That(retained.Length, Is.EqualTo(inbound.Length));
				for (var n = 0; n < inbound.Length; n++) Assert.That(retained[n], Is.SameAs(inbound[n]));
				Assert.That(lifecycleCalls, Is.Empty);
				Assert.That(stack.Processor.InboundQueueDepth, Is.EqualTo(depth));
				Assert.That(stack.Processor.PendingShipServiceCount(connection.ClientId), Is.EqualTo(1));
				Assert.That(stack.Loop.GetCurrentTick(), Is.EqualTo(SimulationTickRange.Stop));
			}
			// The stop reason is recorded, and exactly one ClockRangeExhausted error is sent, even
			// though the step was tried three times.
			Assert.That(stack.Loop.SimulationStopReason, Is.EqualTo("ClockRangeExhausted"));
			Assert.That(
				stack.Sent.Skip(sent).Count(m => m.Message.ClientError?.Reason == "ClockRangeExhausted"),
				Is.EqualTo(1));
			// After the stop, a new message and a disconnect that go through UpdateAsync still
			// change neither the queue depth nor the store.
			await stack.Processor.ProcessMessage(input.ToByteArray(), connection.Endpoint);
			stack.Processor.EnqueueDisconnect(connection.Endpoint);
			await stack.Processor.UpdateAsync();
			Assert.That(stack.Processor.InboundQueueDepth, Is.EqualTo(depth));
			Assert.That(FieldClockContinuityTests.Graph(stack.Store), Is.EqualTo(store));
		}

		/// <summary>
		/// One sector with a 250 K base temperature and a single thermal definition, "warm",
		/// carrying 100 K. Its one instance, "moving", is a circle with shape argument 5 that moves
		/// under a harmonic translation.
		/// </summary>
		static Config.LocationConfig DynamicConfig()
		{
			return new Config.LocationConfig
			{
				Sector = new SectorConfigData
				{
					SectorId = 1,
					Environment = new SectorEnvironmentConfig
					{
						Base = new PowerThermal.GovernorEnvironmentV03 { temperatureK = 250d },
						Definitions = new[]
						{
							new FieldDefinition("warm", FieldFamily.Thermal,
								new ThermalPayload(100d))
						},
						Instances = new FieldInstance[]
						{
							new FieldInstance("moving", "warm", Math.Vector2.Zero,
								new CircleShape(5d), new HarmonicTranslation(10d, 1d, 0d, 0d, 1d, 0d),
								windingSign: null, edgeStartQ0: 0.8d)
						}
					}
				}
			};
		}

		[Test]
		public async Task ReconnectCurrentBinding()
		{
			// The start tick, 2^32 + 5, lies above the 32-bit range. A connection's
			// InitialBaseTick equals the current tick, and after one step a new connection
			// receives 2^32 + 6.
			using var stack = new F2ProtocolStack("catalog", 56000, 0, (1UL << 32) + 5);
			Assert.That((await stack.Connect("websocket")).ControlContext.F2.InitialBaseTick,
				Is.EqualTo(stack.Loop.GetCurrentTick()));
			await stack.Loop.ExecutePhysicsStepAsync();
			Assert.That(
				(await stack.Connect("websocket")).ControlContext.F2.InitialBaseTick,
				Is.EqualTo((1UL << 32) + 6UL));
			// Every world held by the manager has to share the manager clock's binding object.
			Assert.That(stack.Manager.Worlds.Values.All(
					w => ReferenceEquals(w.TimeBinding, stack.Manager.Clock.Binding)),
				Is.True);
		}

		[Test]
		public async Task RestartRejectsOldConnection()
		{
			// A second connect produces a new session generation, so the first context becomes
			// stale.
			using var stack = new F2ProtocolStack();
			var oldConnection = await stack.Connect("websocket");
			var current = await stack.Connect("websocket");
			Assert.That(current.SessionGeneration,
				Is.Not.EqualTo(oldConnection.SessionGeneration));
			var before = FieldClockContinuityTests.Graph(stack.Store);
			// The input pairs the stale context with the current client id and is sent to the
			// current endpoint. Its sequence, 2^32, lies above the 32-bit range.
			var input = new ClientMessageProto
			{
				ControlContext = oldConnection.ControlContext.Clone(),
				PlayerInput = new PlayerInputProto { ClientId = current.ClientId }
			};
			input.PlayerInput.Inputs.Add(new InputFrameProto
			{
				SequenceNumber = 1UL << 32,
				ControlState = new ControlStateProto { Thrust = 1 }
			});
			await stack.Processor.ProcessMessage(input.ToByteArray(), current.Endpoint);
			await stack.Processor.UpdateAsync();
			// The input is rejected: no sequence is recorded and the store is unchanged.
			Assert.That(current.LastProcessedSequence, Is.Zero);
			Assert.That(FieldClockContinuityTests.Graph(stack.Store), Is.EqualTo(before));
		}

		[Test]
		public async Task FirstSnapshotFollowsSameContext()
		{
			using var stack = new F2ProtocolStack();
			var connection = await stack.Connect("websocket");
			Assert.That(stack.Loop.GetCurrentTick(), Is.Zero);
			Assert.That(await stack.Loop.ExecutePhysicsStepAsync(), Is.True);
			await stack.Flush();
			// The first step reaches tick 1, and the last snapshot sent to the connection carries
			// that tick.
			var snapshot = stack.To(connection.Endpoint).Last(m => m.WorldSnapshot != null);
			Assert.That(snapshot.WorldSnapshot.Tick, Is.EqualTo(1UL));
			var steps = stack.Manager.Worlds.Values.Select(w => w.CurrentStep).ToArray();
			// All worlds hold one shared step object, with end time 1/30 s.
			Assert.That(steps.All(step => ReferenceEquals(step, steps[0])), Is.True);
			Assert.That(steps[0].TimeSeconds, Is.EqualTo(1d / 30));
			// While paused, a step returns false and leaves the tick and the store unchanged.
			// Resuming lets the tick advance to 2.
			stack.Loop.SetPhysicsPaused(true);
			var before = FieldClockContinuityTests.Graph(stack.Store);
			Assert.That(await stack.Loop.ExecutePhysicsStepAsync(), Is.False);
			Assert.That(stack.Loop.GetCurrentTick(), Is.EqualTo(1UL));
			Assert.That(FieldClockContinuityTests.Graph(stack.Store), Is.EqualTo(before));
			stack.Loop.SetPhysicsPaused(false);
			Assert.That(await stack.Loop.ExecutePhysicsStepAsync(), Is.True);
			Assert.That(stack.Loop.GetCurrentTick(), Is.EqualTo(2UL));
		}

		/// <summary>
		/// Reads a private instance field by name. If no field has that name, GetField returns null
		/// and GetValue throws NullReferenceException.
		/// </summary>
		internal static object Pending(object owner, string name)
		{
			return owner.GetType().GetField(name,
				BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;
		}
	}
}
