/*
 * Drives an in-process F2ProtocolStack on a virtual clock to record a network trace. Scripted
 * client inputs and acks travel up after a delay, and server messages addressed to the client's
 * endpoint are cloned, given a simulated arrival time and stored as base64 protobuf. Both Record
 * overloads follow the same per-tick order: run scenario hooks, emit inputs whose half-tick send
 * time has passed, deliver due uplink messages in arrival order, update, tick and flush the
 * server, then collect new downlink messages from the Sent log past a mark. Control contexts that
 * arrive on the downlink decide which later messages the simulated client accepts and which
 * context its inputs and acks carry. The Options overload adds loss, jitter, reordering,
 * duplication, loss bursts, a reconnect window and a per-tick oracle of applied schedule factors,
 * captured through static test hooks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Server
{
    using ECS = ALRALOR.Shared.ECS;
    using Math = System.Math;
    /// <summary>
    /// Network trace harness. The timestamps are virtual and each server event carries the exact protobuf bytes sent by the server stack.
    /// The convenience overload uses the fixed manoeuvre schedule; other tests supply explicit disruption options.
    /// </summary>
    internal sealed class F2NetworkTraceHarness
    {
        /// <summary>
        /// One entry of the recorded timeline, with kind "input", "server" or "reconnect". Input
        /// events fill seq and the control fields, server events fill b64 with the serialized
        /// message as it arrives, and atMs is virtual time in milliseconds from the start of the
        /// run.
        /// </summary>
        public sealed class TraceEvent { public double atMs { get; set; } public string kind { get; set; } = ""; public ulong seq { get; set; } public float thrust { get; set; } public float strafeX { get; set; } public float strafeY { get; set; } public float yaw { get; set; } public bool fa { get; set; } public string b64 { get; set; } = ""; }
        /// <summary>
        /// Result of one recording: the run parameters plus the time-sorted event list. The Options
        /// overload also fills boundaryTicks and tauTicks, and oracleQ8 when a response delay is
        /// set.
        /// </summary>
        public sealed class Trace
        {
            public string name { get; set; } = "";
            public string hull { get; set; } = "";
            /// <summary>
            /// In the Options overload this is UpMs + DownMs.
            /// </summary>
            public double rttMs { get; set; }
            public double jitterMs { get; set; }
            public int ticks { get; set; }
            public float gateX { get; set; }
            public float gateY { get; set; }
            public float gateRotDeg { get; set; }
            public List<TraceEvent> events { get; set; } = new List<TraceEvent>();
            public int[] boundaryTicks { get; set; } = Array.Empty<int>();
            /// <summary>
            /// Indexed by server tick, with index 0 unused. An entry stays -1 when the client's
            /// entity had no recorded flight step that tick.
            /// </summary>
            public long[] oracleQ8 { get; set; } = Array.Empty<long>();
            public int tauTicks { get; set; }
        }
        /// <summary>
        /// 30 ticks per second, so one tick is about 33.33 ms. Client sends are offset from server
        /// ticks by half a tick.
        /// </summary>
        public const double TickMs = 1000.0 / 30.0;
        /// <summary>
        /// Added to virtual milliseconds to form the server clock values passed to Tick, to
        /// scenarios and to snapshot timestamps.
        /// </summary>
        public const ulong ServerEpochMs = 1761500000000UL;
        public sealed class Options
        {
            /// <summary>
            /// One-way delays are in ms. Ticks 150 is five seconds of simulation.
            /// </summary>
            public string Name = ""; public int Ticks = 150; public int Seed = 7; public double UpMs = 100.0; public double DownMs = 100.0;
            /// <summary>
            /// DownJitterMs applies only to lossy downlink messages. ReorderShare and
            /// DuplicateShare pick world snapshots deterministically through Lossy, not by random
            /// draw.
            /// </summary>
            public double DownJitterMs, ReorderShare, DuplicateShare; public bool OrderedDown;
            public Func<ulong, (float thrust, float strafeX, float strafeY, float yaw, bool flightAssist)> Maneuver;
            public Func<int, F2ProtocolStack, ClientConnection, long, System.Threading.Tasks.Task> Scenario;
            public int[] BoundaryTicks = Array.Empty<int>();
            /// <summary>
            /// Zero disables the reconnect.
            /// </summary>
            public int ReconnectAtTick;
            public Action<int, F2ProtocolStack, ClientConnection> AfterTick;
            /// <summary>
            /// When set, the client may send with the connect-time context before any context has
            /// arrived on the downlink.
            /// </summary>
            public bool SendBeforeContext;
            /// <summary>
            /// The two loss shares are random draws from the loss generator. CompanionFirstShare
            /// instead selects snapshots through Lossy.
            /// </summary>
            public double DownLossShare, UpLossShare, CompanionFirstShare;
            /// <summary>
            /// Lossy downlink messages flushed on ticks BurstAtTick through BurstAtTick +
            /// BurstTicks - 1 are all dropped.
            /// </summary>
            public int BurstAtTick, BurstTicks;
            /// <summary>
            /// Passed to the stack constructor. A positive value also exports the oracle.
            /// </summary>
            public int ResponseDelayTicks;
            public Func<long, string, double> Series;
        }
        /// <summary>
        /// Fixed input schedule keyed by sequence number at 30 inputs per second: five one-second
        /// phases, then an eight-second cycle that repeats. Example: seq 200 gives t ≈ 6.67 and u ≈
        /// 1.67, so full thrust with yaw 0.3. Seq 300 gives u = 5, which falls in the coast band.
        /// </summary>
        public static (float thrust, float strafeX, float strafeY, float yaw) Maneuver(ulong seq)
        {
            double t = seq / 30.0;
            if (t < 1) return (1f, 0f, 0f, 0f); if (t < 2) return (1f, 0f, 0f, 0.5f); if (t < 3) return (0f, 0f, 0f, 0f);
            if (t < 4) return (0f, 0.5f, -1f, 0f); if (t < 5) return (-1f, 0f, 0f, -0.3f);
            double u = (t - 5) % 8; if (u < 2) return (1f, 0f, 0f, 0.3f); if (u < 3) return (0f, 0f, 0f, 0f); if (u < 5) return (0.5f, -0.5f, 0.5f, -0.4f);
            if (u < 6) return (0f, 0f, 0f, 0f); return (-1f, 0f, 0f, 0.2f);
        }
        /// <summary>
        /// True for messages that establish a new control context rather than merely carry one.
        /// These are connection accepted, fleet switch, sector migration, and an insurance result
        /// that succeeded and changed control.
        /// </summary>
        private static bool AdvancesControlContext(ServerMessageProto message)
        {
            if (message.ConnectionAccepted != null || message.FleetSwitchResult != null || message.SectorMigration != null) return true;
            return (message.FleetInsuranceResult?.Success ?? false) && message.FleetInsuranceResult.ControlChanged;
        }
        /// <summary>
        /// Only session generation, version and ship instance id are compared; other context fields
        /// are ignored.
        /// </summary>
        private static bool SameControlTriple(ControlContextProto expected, ControlContextProto actual) =>
            expected.SessionGeneration == actual.SessionGeneration && expected.Version == actual.Version && expected.ShipInstanceId == actual.ShipInstanceId;
        public static async System.Threading.Tasks.Task<Trace> Record(string name, double rttMs, double jitterMs, int ticks, int seed = 7, Func<int, F2ProtocolStack, ClientConnection, long, System.Threading.Tasks.Task> scenario = null)
        {
            // One generator serves both delay directions, so the same seed and parameters
            // reproduce the same trace.
            var rng = new Random(seed);
            using var s = new F2ProtocolStack("catalog", 57000);
            var trace = new Trace { name = name, rttMs = rttMs, jitterMs = jitterMs, ticks = ticks };
            // mark is how far the server's Sent log has been consumed. pending holds uplink
            // messages with their server arrival times, and arrivedContexts records when each
            // advancing context reaches the client.
            int mark = 0; var pending = new List<(double atMs, ClientMessageProto message)>(); ControlContextProto context = null; var arrivedContexts = new List<(double, ControlContextProto)>();
            // Half the round trip plus uniform jitter in [-jitterMs, jitterMs]. With rtt 200 and
            // jitter 20, a delay lies between 80 and 120 ms.
            double ServerDelay() => rttMs / 2 + (jitterMs > 0 ? (rng.NextDouble() * 2 - 1) * jitterMs : 0);
            // The context the client knows at a given time: the highest version among those
            // arrived by then, or the connect-time context when none has arrived.
            ControlContextProto ContextAt(double atMs) => arrivedContexts.Where(x => x.Item1 <= atMs).OrderBy(x => x.Item2.Version).Select(x => x.Item2).LastOrDefault() ?? context;
            void FlushDown(System.Net.IPEndPoint endpoint, double serverNowMs)
            {
                foreach (var sent in s.Sent.Skip(mark))
                {
                    var message = sent.Item1; if (!sent.Item2.Equals(endpoint)) continue;
                    // The clone is the one edited and serialized, so the message held in Sent is
                    // left as it was.
                    var copy = message.Clone();
                    double arrival = serverNowMs + ServerDelay();
                    // Contexts with version 0 skip the check. Advancing messages register their
                    // context at arrival time. Any other message whose triple differs from the
                    // context the client holds on arrival is dropped.
                    if (copy.ControlContext != null && copy.ControlContext.Version > 0)
                    {
                        if (AdvancesControlContext(copy)) arrivedContexts.Add((arrival, copy.ControlContext.Clone()));
                        else if (!SameControlTriple(ContextAt(arrival), copy.ControlContext)) continue;
                    }
                    if (copy.WorldSnapshot != null)
                    {
                        // The snapshot timestamp is the server send time, not the arrival time.
                        copy.WorldSnapshot.TimestampMs = ServerEpochMs + (ulong)Math.Round(serverNowMs);
                        // Each delivered snapshot is acknowledged with the context known on
                        // arrival. The ack reaches the server after a second one-way delay.
                        if (context != null) pending.Add((arrival + ServerDelay(), new ClientMessageProto { ControlContext = ContextAt(arrival).Clone(), Ack = new ClientAckProto { LastReceivedTick = copy.WorldSnapshot.Tick } }));
                    }
                    trace.events.Add(new TraceEvent { atMs = arrival, kind = "server", b64 = Convert.ToBase64String(copy.ToByteArray()) });
                }
                // The mark also moves past messages for other endpoints, so they are never
                // reconsidered.
                mark = s.Sent.Count;
            }
            var c = await s.Connect("websocket");
            trace.hull = c.ControlContext.HullId;
            context = c.ControlContext;
            FlushDown(c.Endpoint, 0);
            // The first input goes out at half a tick (about 16.67 ms), between server ticks 0 and
            // 1.
            ulong seq = 0; double clientSendMs = TickMs / 2; for (int tick = 1; tick <= ticks; tick++)
            {
                double serverNowMs = tick * TickMs; if (scenario != null) await scenario(tick, s, c, (long)(ServerEpochMs + serverNowMs));
                while (clientSendMs <= serverNowMs)
                {
                    var d = Maneuver(++seq); trace.events.Add(new TraceEvent { atMs = clientSendMs, kind = "input", seq = seq, thrust = d.thrust, strafeX = d.strafeX, strafeY = d.strafeY, yaw = d.yaw, fa = true });
                    var input = new InputFrameProto
                    {
                        SequenceNumber = seq,
                        TimestampMs = (ulong)Math.Round(clientSendMs),
                        FlightAssist = true,
                        ControlState = new ControlStateProto { Thrust = d.thrust, StrafeX = d.strafeX, StrafeY = d.strafeY, TorqueFraction = d.yaw }
                    };
                    var batch = new PlayerInputProto { ClientId = c.ClientId };
                    batch.Inputs.Add(input);
                    // Without a scenario, inputs use the connection's context. With one, inputs
                    // follow the contexts that have arrived.
                    ControlContextProto inputContext = scenario != null ? ContextAt(clientSendMs) : c.ControlContext;
                    pending.Add((clientSendMs + ServerDelay(), new ClientMessageProto { ControlContext = inputContext.Clone(), PlayerInput = batch })); clientSendMs += TickMs;
                }
                // Due messages are delivered in arrival order. ToList snapshots the query so the
                // list can be edited inside the loop.
                foreach (var due in pending.Where(p => p.atMs <= serverNowMs).OrderBy(p => p.atMs).ToList()) { await s.Processor.ProcessMessage(due.message.ToByteArray(), c.Endpoint); pending.Remove(due); }
                // Processing, update, tick and flush all run before the downlink is collected, so
                // this tick's output is stamped with this tick's time.
                await s.Processor.UpdateAsync(); s.Tick((long)(ServerEpochMs + serverNowMs)); await s.Flush(); FlushDown(c.Endpoint, serverNowMs);
            }
            // At equal times, server events sort ahead of input events. OrderBy is stable, so
            // insertion order settles the remaining ties.
            trace.events = trace.events.OrderBy(e => e.atMs).ThenBy(e => e.kind == "server" ? 0 : 1).ToList(); return trace;
        }
        /// <summary>
        /// World snapshots and non-empty owner-companion payloads are the downlink traffic subject
        /// to jitter, loss and bursts. Everything else uses the fixed DownMs.
        /// </summary>
        internal static bool IsLossyDown(ServerMessageProto m) => m.WorldSnapshot != null || !m.F2OwnerCompanion.IsEmpty;
        public static async System.Threading.Tasks.Task<Trace> Record(Options o)
        {
            // Jitter and loss use separate generators derived from Seed, so one kind of draw does
            // not shift the other's sequence.
            var down = new Random(o.Seed + 1); var loss = new Random(o.Seed + 2); int worldSnapshots = 0; int lossyDown = 0; var s = new F2ProtocolStack("catalog", 58000, o.ResponseDelayTicks);
            var trace = new Trace { name = o.Name, rttMs = o.UpMs + o.DownMs, jitterMs = o.DownJitterMs, ticks = o.Ticks, boundaryTicks = o.BoundaryTicks, tauTicks = o.ResponseDelayTicks };
            int mark = 0; double lastLossyArrival = 0; var pending = new List<(double atMs, ClientMessageProto message)>(); var arrivedContexts = new List<(double, ControlContextProto)>();
            // The offline window starts empty (from > until), so no time falls inside it until a
            // reconnect.
            var offlineFrom = double.MaxValue; var offlineUntil = double.MinValue; ControlContextProto initial = null; int currentTick = 0;
            // applied maps each entity stepped during the current tick to its packed Q8 factors.
            // q8 is a scratch buffer reused on every step.
            var applied = new Dictionary<ECS.GameEntity, long>(); var q8 = new byte[4];
            var previousRecorder = F2FlightSystem.StepRecorderForTests; var previousSeries = F2AnnouncementRing.SeriesForTests;
            // Any earlier recorder still runs first. The forward, reverse, lateral and yaw
            // channels each become one Q8 byte: 0 if the channel has no profile, otherwise the
            // announced factor for its module, or 1 when nothing was announced. The four bytes are
            // then packed into one value per entity.
            F2FlightSystem.StepRecorderForTests = (entity, input, _) =>
            {
                previousRecorder?.Invoke(entity, input, _);
                var channels = new[] { input.Profile.Forward, input.Profile.Reverse, input.Profile.Lateral, input.Profile.Yaw };
                for (int i = 0; i < channels.Length; i++) q8[i] = channels[i] == null ? (byte)0 : F2FlightSchedule.ToQ8(input.Announced == null ? 1 : input.Announced[channels[i].ModuleId].factor);
                applied[entity] = (long)F2FlightScheduleCodec.PackQ8(q8);
            };
            F2AnnouncementRing.SeriesForTests = o.Series;
            // Ticks run from 1 to Ticks, so index 0 keeps -1.
            var oracle = new long[o.Ticks + 1]; Array.Fill(oracle, -1L);
            double UpDelay() => o.UpMs;
            // DownMs plus uniform jitter in [-DownJitterMs, DownJitterMs], drawn only for lossy
            // messages.
            double DownDelay() => o.DownMs + (o.DownJitterMs > 0 ? (down.NextDouble() * 2 - 1) * o.DownJitterMs : 0);
            // The context the client holds at a given time, or null when it cannot send. That
            // happens inside the offline window, and before any context arrives unless
            // SendBeforeContext allows the connect-time one.
            ControlContextProto downContext(double atMs)
            {
                if (atMs >= offlineFrom && atMs < offlineUntil) return null;
                var arrived = arrivedContexts.Where(x => x.Item1 <= atMs).ToList(); if (arrived.Count == 0) return o.SendBeforeContext ? initial : null;
                // The newest-arriving context with a non-empty session generation picks the
                // session. Last throws if no arrived context has one.
                var current = arrived.OrderBy(x => x.Item1).Last(x => x.Item2.SessionGeneration.Length > 0).Item2.SessionGeneration;
                // Within that session the highest version wins, so an older context that arrives
                // late does not roll the client back.
                return arrived.Where(x => x.Item2.SessionGeneration == current).OrderBy(x => x.Item2.Version).Select(x => x.Item2).Last();
            }
            void FlushDown(System.Net.IPEndPoint endpoint, double serverNowMs)
            {
                foreach (var sent in s.Sent.Skip(mark))
                {
                    var message = sent.Item1; if (!sent.Item2.Equals(endpoint)) continue;
                    var copy = message.Clone(); bool lossy = IsLossyDown(copy);
                    // Non-lossy messages always take exactly DownMs, so they keep their send
                    // order.
                    double arrival = serverNowMs + (lossy ? DownDelay() : o.DownMs);
                    if (lossy)
                    {
                        lossyDown++;
                        // The message is counted before any drop. A burst drop needs no random
                        // draw, and the loss generator is drawn only when DownLossShare is
                        // positive.
                        if ((o.BurstTicks > 0 && currentTick >= o.BurstAtTick && currentTick < o.BurstAtTick + o.BurstTicks) || (o.DownLossShare > 0 && loss.NextDouble() < o.DownLossShare)) continue;
                    }
                    // OrderedDown keeps lossy arrivals monotonic before the fixed offsets below: a
                    // jittered early arrival is pushed back to the previous one, so reordering only
                    // comes from those offsets.
                    if (lossy && o.OrderedDown) { arrival = Math.Max(arrival, lastLossyArrival); lastLossyArrival = arrival; }
                    if (copy.WorldSnapshot != null)
                    {
                        worldSnapshots++; copy.WorldSnapshot.TimestampMs = ServerEpochMs + (ulong)Math.Round(serverNowMs);
                        // Selected snapshots land 1.5 ticks (50 ms) late, which with no jitter
                        // puts them after the next snapshot.
                        if (Lossy(worldSnapshots, o.ReorderShare, 7)) arrival += TickMs + TickMs / 2;
                        // This adds half a tick (about 16.67 ms); together with the reorder shift
                        // a snapshot can be two ticks late.
                        if (Lossy(worldSnapshots, o.CompanionFirstShare, 3)) arrival += TickMs / 2;
                    }
                    // Anything landing inside the reconnect window is lost, context-advancing
                    // messages included.
                    if (arrival >= offlineFrom && arrival < offlineUntil) continue;
                    // This follows the simple overload's context rule, except that a message is
                    // also dropped when the client holds no context at arrival.
                    if (copy.ControlContext != null && copy.ControlContext.Version > 0)
                    {
                        if (AdvancesControlContext(copy)) arrivedContexts.Add((arrival, copy.ControlContext.Clone()));
                        else { var expected = downContext(arrival); if (expected == null || !SameControlTriple(expected, copy.ControlContext)) continue; }
                    }
                    if (copy.WorldSnapshot != null)
                    {
                        var context = downContext(arrival);
                        // The ack uses the fixed UpMs and is skipped when the client has no usable
                        // context.
                        if (context != null) pending.Add((arrival + o.UpMs, new ClientMessageProto { ControlContext = context.Clone(), Ack = new ClientAckProto { LastReceivedTick = copy.WorldSnapshot.Tick } }));
                    }
                    string b64 = Convert.ToBase64String(copy.ToByteArray()); trace.events.Add(new TraceEvent { atMs = arrival, kind = "server", b64 = b64 });
                    // The duplicate exists only in the trace, 0.4 tick (about 13.3 ms) after the
                    // first copy. No second ack is queued.
                    if (copy.WorldSnapshot != null && Lossy(worldSnapshots, o.DuplicateShare, 13)) trace.events.Add(new TraceEvent { atMs = arrival + TickMs * 0.4, kind = "server", b64 = b64 });
                }
                mark = s.Sent.Count;
            }
            // The default wraps the fixed schedule with flight assist on.
            Func<ulong, (float thrust, float strafeX, float strafeY, float yaw, bool flightAssist)> maneuver = o.Maneuver ??
                ((ulong seq) => { var d = Maneuver(seq); return (d.thrust, d.strafeX, d.strafeY, d.yaw, true); });
            // The finally block restores the static hooks and disposes the stack even if the run
            // throws.
            try
            {
                var c = await s.Connect("websocket");
                trace.hull = c.ControlContext.HullId;
                // A separate clone serves as downContext's SendBeforeContext fallback.
                initial = c.ControlContext.Clone();
                FlushDown(c.Endpoint, 0);
                ulong seq = 0; double clientSendMs = TickMs / 2;
                for (int tick = 1; tick <= o.Ticks; tick++)
                {
                    double serverNowMs = tick * TickMs; currentTick = tick;
                    if (o.ReconnectAtTick > 0 && tick == o.ReconnectAtTick)
                    {
                        // Example: with UpMs 100 and DownMs 100 at tick 60 (2000 ms), the client
                        // is offline from 1900 to 2100 ms. Moving mark first discards unflushed
                        // output of the old connection. The new connection's messages are flushed
                        // with the fixed DownMs and arrive at exactly 2100, outside the half-open
                        // window, so they are delivered.
                        offlineFrom = serverNowMs - o.UpMs; trace.events.Add(new TraceEvent { atMs = offlineFrom, kind = "reconnect" });
                        mark = s.Sent.Count; c = await s.Connect("websocket");
                        offlineUntil = serverNowMs + o.DownMs;
                        FlushDown(c.Endpoint, serverNowMs);
                    }
                    if (o.Scenario != null) await o.Scenario(tick, s, c, (long)(ServerEpochMs + serverNowMs));
                    while (clientSendMs <= serverNowMs)
                    {
                        // No context means no input is sent. seq advances only for inputs actually
                        // sent, so sequence numbers stay gapless while the send clock keeps
                        // moving.
                        var context = downContext(clientSendMs);
                        if (context != null)
                        {
                            var d = maneuver(++seq);
                            trace.events.Add(new TraceEvent { atMs = clientSendMs, kind = "input", seq = seq, thrust = d.thrust, strafeX = d.strafeX, strafeY = d.strafeY, yaw = d.yaw, fa = d.flightAssist });
                            var input = new InputFrameProto
                            {
                                SequenceNumber = seq,
                                TimestampMs = (ulong)Math.Round(clientSendMs),
                                FlightAssist = d.flightAssist,
                                ControlState = new ControlStateProto { Thrust = d.thrust, StrafeX = d.strafeX, StrafeY = d.strafeY, TorqueFraction = d.yaw }
                            };
                            // ClientId is taken from the held context, not from the connection.
                            var batch = new PlayerInputProto { ClientId = context.ClientId };
                            batch.Inputs.Add(input);
                            pending.Add((clientSendMs + UpDelay(), new ClientMessageProto { ControlContext = context.Clone(), PlayerInput = batch }));
                        }
                        clientSendMs += TickMs;
                    }
                    foreach (var due in pending.Where(p => p.atMs <= serverNowMs).OrderBy(p => p.atMs).ToList())
                    {
                        // The message is removed before the loss check, so a dropped message is
                        // gone for good.
                        pending.Remove(due);
                        if ((due.message.PlayerInput != null || due.message.Ack != null) && o.UpLossShare > 0 && loss.NextDouble() < o.UpLossShare) continue;
                        await s.Processor.ProcessMessage(due.message.ToByteArray(), c.Endpoint);
                    }
                    await s.Processor.UpdateAsync();
                    // applied is cleared right before Tick, so it holds only steps made during
                    // this tick.
                    applied.Clear(); s.Tick((long)(ServerEpochMs + serverNowMs));
                    // The oracle records the packed factors applied to the client's own entity
                    // this tick, if it has an entity and it was stepped.
                    if (c.EntityId is uint id && applied.TryGetValue(s.Entity(c), out long actual)) oracle[tick] = actual;
                    // Session snapshots are emitted before the flush so they go out with this
                    // tick's downlink.
                    await s.Loop.EmitPlayerSessionSnapshotsForTest(ServerEpochMs + serverNowMs);
                    await s.Flush();
                    // AfterTick runs before FlushDown, so anything it sends is collected with this
                    // tick.
                    o.AfterTick?.Invoke(tick, s, c); FlushDown(c.Endpoint, serverNowMs);
                }
                trace.events = trace.events.OrderBy(e => e.atMs).ThenBy(e => e.kind == "server" ? 0 : 1).ToList();
                // Without a response delay, oracleQ8 stays empty.
                if (o.ResponseDelayTicks > 0) trace.oracleQ8 = oracle;
                return trace;
            }
            finally
            {
                // The hooks are static, so restoring them keeps this run from affecting other
                // tests.
                F2FlightSystem.StepRecorderForTests = previousRecorder;
                F2AnnouncementRing.SeriesForTests = previousSeries;
                s.Dispose();
            }
        }
        /// <summary>
        /// Deterministic every-Nth selection with N = round(1/share), offset by phase. Example:
        /// share 0.25 gives N = 4, and with phase 7 snapshots 1, 5, 9 and so on are picked. Share 0
        /// picks none and share 1 picks all.
        /// </summary>
        internal static bool Lossy(int k, double share, int phase) => share > 0 && (k + phase) % (int)Math.Round(1.0 / share) == 0;
    }
}
