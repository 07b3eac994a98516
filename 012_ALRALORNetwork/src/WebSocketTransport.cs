/*
 * Client-side WebSocket transport that serializes player intents into protobuf client messages and
 * turns incoming binary frames into typed events. Connect bumps a generation counter, builds a
 * socket through the injected factory and binds its callbacks to that generation, so callbacks
 * from an older socket or after Close or Dispose are dropped. HandleOpen sends the connection
 * request, ConnectionAccepted installs the control context, and ContextConfig stages the
 * environment and replays the newest snapshot held back while it was not ready. Every incoming
 * context passes through a ControlContextFence before it replaces ControlContext. Pump must be
 * called regularly to deliver native socket callbacks and to offer throttled idle ACKs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Protobuf;
using NativeWebSocket;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared;
using ALRALOR.Shared.Network;
using UnityEngine;

namespace ALRALOR.Network {
    /// <summary>
    /// Owns at most one socket at a time; Close and Dispose mark the transport invalidated until
    /// the next Connect.
    /// </summary>
    public sealed class WebSocketTransport : IDisposable {
        /// <summary>
        /// Supplies the player name and client version for the connection request and
        /// MaxIncomingMessageBytes for the incoming size check.
        /// </summary>
        private readonly NetworkConfig config;
        private readonly ConnectionEndpoint endpoint;
        /// <summary>
        /// Millisecond clock used for input-send and idle-ACK timing; the constructor defaults it
        /// to UTC Unix milliseconds.
        /// </summary>
        private readonly Func<long> nowMs;
        /// <summary>
        /// Called once per Connect to build a fresh socket for the endpoint.
        /// </summary>
        private readonly Func<ConnectionEndpoint, IWebSocket> socketFactory;
        private IWebSocket socket;
        /// <summary>
        /// Incremented on each Connect and captured by that socket's handlers; IsCurrentConnection
        /// drops any callback whose captured value differs.
        /// </summary>
        private uint generation;
        /// <summary>
        /// True from Connect until the current generation's open, error or close callback, or until
        /// socket.Connect throws.
        /// </summary>
        private bool isConnecting;
        /// <summary>Last time the client sent a PlayerInput to the server (uses
        /// the injected <c>nowMs</c> clock for consistency with piggyback and
        /// idle-ACK throttling).</summary>
        private long lastInputSentAtMs;
        
        // Client -> server input sequence number; the first sent input uses 1.
        private ulong outgoingInputSeq;
        /// <summary>Last World simulation tick applied locally; reported back to
        /// the server in inputs and ACKs.</summary>
        private ulong? lastAppliedSnapshotTick;
        /// <summary>Ticks of recent standalone ACKs, used to throttle idle
        /// acknowledgements.</summary>
        private readonly Queue<ulong> separateAckTicks = new Queue<ulong>();

        /// <summary>
        /// Upper limit for outgoing input sequences: SendInput drops inputs with a frame above it,
        /// TryPeekNextInputSequence stops at it, and world snapshots with an entity
        /// LastProcessedSequence above it are dropped.
        /// </summary>
        private const ulong MaxInputSequence = 281474976710655UL;
        /// <summary>
        /// World snapshot ticks and delta base or current ticks above this value cause the frame to
        /// be dropped; it is one below MaxInputSequence.
        /// </summary>
        private const ulong MaxWorldTick = 281474976710654UL;
        /// <summary>
        /// Frames that are neither snapshots nor owner companions and exceed this size are dropped;
        /// fleet Sky preparation and demo Sky inputs are checked against it again at dispatch.
        /// </summary>
        private const int ReliablePayloadLimitBytes = 65536;
        /// <summary>
        /// An owner companion frame longer than this is dropped before decoding is attempted.
        /// </summary>
        private const int MaxOwnerCompanionFrameBytes = 240;

        /// <summary>Fence over the session/version/ship control-context triple.</summary>
        private ALRALOR.Shared.Personal.ControlContextFence controlFence = new ALRALOR.Shared.Personal.ControlContextFence();
        /// <summary>
        /// Set by InvalidateEnvironment (Close and Dispose) and cleared only by Connect; while set,
        /// every socket callback and DemoSkyInputsPending is suppressed.
        /// </summary>
        internal bool IsConnectionInvalidated { get; private set; }
        /// <summary>
        /// Replaced only with clones taken from fence-confirmed server messages, and set to null by
        /// Connect; it is stamped on outgoing intents.
        /// </summary>
        public ControlContextProto ControlContext { get; private set; }
        public ALRALOR.Shared.Proto.PreparedEnvironment ActiveEnvironment { get; private set; }
        /// <summary>
        /// Ready only when a control context exists and ActiveEnvironment passes readiness for the
        /// token built from the current generation and that context, so a generation or context
        /// change makes it false without clearing ActiveEnvironment.
        /// </summary>
        public bool IsEnvironmentReady => ControlContext != null &&
            EnvironmentReadiness.IsReady(ALRALOR.Shared.Proto.EnvironmentContextToken.Active(generation, ControlContext),
                ActiveEnvironment, true);
        /// <summary>
        /// The requested flags record what the last connection request asked for;
        /// fleetSkyPreparationNegotiated becomes true only if it was requested and
        /// ConnectionAccepted also grants it.
        /// </summary>
        private bool demoSkyInputsRequested, fleetSkyPreparationRequested, fleetSkyPreparationNegotiated;
        private ALRALOR.Shared.Proto.EnvironmentContextToken demoSkyRequestContext;
        private ALRALOR.Shared.Proto.SkyInputsProto demoSkyInputs;
        internal const bool FleetSkyPreparationEnabled = false;
        public const bool NativeDemoPreparationEnabled = true;
        /// <summary>
        /// Newest snapshot frame received before the environment was ready, with the environment
        /// token it was queued under; it is discarded once that token no longer matches the current
        /// one.
        /// </summary>
        private ALRALOR.Shared.Proto.ServerMessageProto pendingEnvironmentSnapshot;
        private ALRALOR.Shared.Proto.EnvironmentContextToken pendingEnvironmentToken;
        /// <summary>
        /// True only while the token captured at ConnectionAccepted equals the token for the
        /// current generation and ControlContext.
        /// </summary>
        private bool IsDemoSkyContextActive => demoSkyRequestContext != null && ControlContext != null &&
            demoSkyRequestContext.Equals(ALRALOR.Shared.Proto.EnvironmentContextToken.Active(generation, ControlContext));
        /// <summary>
        /// Demo inputs are awaited only after the server granted them for the still-active context
        /// and none have been stored yet.
        /// </summary>
        internal bool DemoSkyInputsPending => !IsConnectionInvalidated && demoSkyInputs == null && IsDemoSkyContextActive;
        /// <summary>
        /// Stored demo inputs are exposed only while the environment is ready and their context is
        /// still active; otherwise this returns null.
        /// </summary>
        internal ALRALOR.Shared.Proto.SkyInputsProto ActiveDemoSkyInputs => IsEnvironmentReady && IsDemoSkyContextActive ? demoSkyInputs : null;
        /// <summary>
        /// Clears only the demo Sky state; call sites reset the fleet Sky flags separately.
        /// </summary>
        private void ClearDemoSkyInputs() { demoSkyInputsRequested = false; demoSkyRequestContext = null; demoSkyInputs = null; }
        /// <summary>
        /// Fleet Sky preparation requests and responses are allowed only after negotiation
        /// succeeded and while the environment is ready.
        /// </summary>
        internal bool CanRequestFleetSkyPreparation => fleetSkyPreparationNegotiated && IsEnvironmentReady;
        internal event Action<FleetSkyPrepareResponseProto> FleetSkyPreparationReceived;
        /// <summary>
        /// Set on each ConnectionAccepted: true only when an earlier accepted session generation
        /// exists and differs from the new one, so the first acceptance and a reconnect to the same
        /// session give false.
        /// </summary>
        public bool StartedNewSession { get; private set; }
        private string lastSessionGeneration;

        // Session control plane
        private ulong fleetRequestId;
        /// <summary>
        /// Reports zero while no fleet-switch ticket is outstanding.
        /// </summary>
        public ulong LastFleetSwitchRequestId => fleetTicket?.RequestId ?? 0;
        /// <summary>
        /// The outstanding fleet-switch ticket, with the context and generation it was created
        /// under and whether a matching result arrived; RetryFleetSwitch resends it only while
        /// these still match.
        /// </summary>
        private FleetSwitchRequestProto fleetTicket;
        private ControlContextProto fleetTicketContext;
        private uint fleetTicketGeneration;
        private bool fleetTicketCompleted;
        public event Action<ControlContextProto> FleetControlChanged;
        public event Action<ContextConfigProto> ContextConfigReceived;
        /// <summary>
        /// Null until NoteSnapshotApplied is called after a reset; SendInput piggybacks it and
        /// SendAck only acknowledges this exact value.
        /// </summary>
        internal ulong? LastAppliedSnapshotTick => lastAppliedSnapshotTick;
        /// <summary>Records the last applied snapshot tick, validated as a world tick.</summary>
        internal void NoteSnapshotApplied(ulong tick) => lastAppliedSnapshotTick = SimulationTickRange.RequireWorld(tick);
        /// <summary>
        /// Restarting the idle clock at the current time means no idle ACK goes out until more than
        /// 250 ms after a reset, and clearing the queue empties the ACK rate window.
        /// </summary>
        private void ResetSnapshotAcknowledgement() {
            lastAppliedSnapshotTick = null;
            lastInputSentAtMs = nowMs();
            separateAckTicks.Clear();
        }
        public event Action<FleetSwitchResultProto> FleetSwitchCompleted;
        public event Action<ControlContextProto, F2TransitionEventsProto> F2TransitionsReceived;
        public event Action<ShipServiceQuoteProto> ShipServiceQuoteReceived;
        public event Action<ShipServiceResultProto> ShipServiceResultReceived;
        /// <summary>
        /// Ship service quote and confirm requests are stamped with the current control context
        /// like other ordinary intents.
        /// </summary>
        public Task<bool> SendShipServiceQuote(ShipServiceQuoteRequestProto request) =>
            SendClientMessage(new ClientMessageProto { ShipServiceQuoteRequest = request });
        public Task<bool> SendShipServiceConfirm(ShipServiceConfirmProto request) =>
            SendClientMessage(new ClientMessageProto { ShipServiceConfirm = request });
        public event Action<FleetInsuranceResultProto> FleetInsuranceCompleted;
        public event Action<F2RestartResultProto> F2RestartResultReceived;
        public event Action<F2ShipDescriptorMessageProto, int> F2ShipDescriptorReceived;
        public event Action<F2Companion> F2OwnerCompanionReceived;

        /// <summary>
        /// Returns false without sending when there is no control context, the module index is
        /// negative, the sequence is zero or the descriptor hash is null or empty.
        /// </summary>
        internal Task<bool> SendF2RestartIntent(int moduleIndex, ulong sequence, ByteString descriptorSha256) {
            if (ControlContext == null || moduleIndex < 0 || sequence == 0 ||
                descriptorSha256 == null || descriptorSha256.IsEmpty) {
                return Task.FromResult(false);
            }
            return SendClientMessage(new ClientMessageProto { F2RestartIntent = new F2RestartIntentProto {
                ModuleIndex = (uint)moduleIndex, Sequence = sequence, DescriptorSha256 = descriptorSha256 } });
        }

        /// <summary>
        /// Requires a control context and non-empty operation and ship instance ids; otherwise
        /// returns false without sending.
        /// </summary>
        public Task<bool> SendFleetInsurance(string operationId, string instanceId) {
            if (ControlContext == null || string.IsNullOrEmpty(operationId) || string.IsNullOrEmpty(instanceId)) {
                return Task.FromResult(false);
            }
            return SendClientMessage(new ClientMessageProto { FleetInsuranceRequest = new FleetInsuranceRequestProto {
                OperationId = operationId, RetireShipInstanceId = instanceId } });
        }

        /// <summary>
        /// Refused unless negotiation succeeded and the environment is ready, and also for a zero
        /// request id, an empty instance id or a non-positive sector id.
        /// </summary>
        internal Task<bool> RequestFleetSkyPreparation(ulong requestId, string instanceId, int sectorId) {
            if (!CanRequestFleetSkyPreparation || requestId == 0 || string.IsNullOrEmpty(instanceId) || sectorId <= 0) {
                return Task.FromResult(false);
            }
            return SendClientMessage(new ClientMessageProto { FleetSkyPrepare = new FleetSkyPrepareRequestProto {
                RequestId = requestId, ShipInstanceId = instanceId, ExpectedSectorId = sectorId } });
        }

        /// <summary>
        /// The public overload sends an expected sector of zero and skips authorization.
        /// </summary>
        public Task<bool> SendFleetSwitch(string instanceId) => SendFleetSwitch(instanceId, 0, null);

        /// <summary>
        /// Builds and sends a fleet-switch ticket bound to a clone of the current context and
        /// generation. The request id is incremented before authorize runs, so a refused
        /// authorization still consumes an id: the first call gets 1, and if it is refused the next
        /// call gets 2. A refused call leaves any previous ticket untouched.
        /// </summary>
        internal Task<bool> SendFleetSwitch(string instanceId, int expectedSector, Func<ulong, bool> authorize) {
            if (ControlContext == null || string.IsNullOrEmpty(instanceId)) {
                return Task.FromResult(false);
            }
            // The context is cloned before the ticket is built so later changes to ControlContext
            // do not alter what the ticket carries.
            var context = ControlContext.Clone();
            ulong requestId = ++fleetRequestId;
            if (authorize != null && !authorize(requestId)) {
                return Task.FromResult(false);
            }
            fleetTicket = new FleetSwitchRequestProto {
                RequestId = requestId, ShipInstanceId = instanceId, ExpectedSectorId = expectedSector };
            fleetTicketContext = context;
            fleetTicketGeneration = generation;
            fleetTicketCompleted = false;
            return SendFleetTicket();
        }

        /// <summary>Resends the outstanding fleet-switch ticket while it still
        /// belongs to this connection generation and session.</summary>
        public Task<bool> RetryFleetSwitch() {
            // A retry is refused after a matching result arrived, after a reconnect changed the
            // generation, or when the current session generation differs from the ticket's.
            if (fleetTicket == null || fleetTicketCompleted || fleetTicketGeneration != generation ||
                fleetTicketContext?.SessionGeneration != ControlContext?.SessionGeneration) {
                return Task.FromResult(false);
            }
            return SendFleetTicket();
        }

        /// <summary>
        /// Passes false so the message carries the ticket's own captured context, reduced to its
        /// triple, rather than the current one; both ticket and context are cloned so the stored
        /// ticket is never mutated by sending.
        /// </summary>
        private Task<bool> SendFleetTicket() =>
            SendClientMessage(new ClientMessageProto {
                FleetSwitch = fleetTicket.Clone(), ControlContext = fleetTicketContext?.Clone() }, false);

        /// <summary>
        /// Clears the field before any await so concurrent sends and a following Connect never
        /// reuse the old socket. An open socket gets a normal close; a native socket still
        /// connecting has its connection cancelled. Exceptions from closing are swallowed.
        /// </summary>
        private async Task CloseInternal() {
            if (socket == null) { return; }
            var localSocket = socket;
            socket = null;
            try {
                if (localSocket.State == WebSocketState.Open) { await localSocket.Close(WebSocketCloseCode.Normal, null); }
                else if (localSocket.State == WebSocketState.Connecting
                    && localSocket is WebSocket nativeSocket)
                {
                    nativeSocket.CancelConnection();
                }
            }
            catch { }
        }

        /// <summary>Send a connection request. The server replies with a
        /// ConnectionAccepted carrying the control context.</summary>
        public Task<bool> SendConnectionRequest() => SendConnectionRequest(true);
        /// <summary>
        /// Resets demo and fleet Sky negotiation, records what this request asks for and sends it.
        /// If sending fails or throws, the finally block clears that state again, but only when no
        /// Connect changed the generation meanwhile, so a newer connection's state is left alone.
        /// </summary>
        internal async Task<bool> SendConnectionRequest(bool requestDemo, bool requestFleetSky = false) {
            if (socket == null) return false;
            ClearDemoSkyInputs();
            demoSkyInputsRequested = requestDemo;
            fleetSkyPreparationRequested = requestFleetSky;
            fleetSkyPreparationNegotiated = false;
            uint requestGeneration = generation;
            // A connection request is exempt from context stamping in SendClientMessage, so it
            // carries no control context.
            var request = new ConnectionRequestProto { PlayerName = config.PlayerName, Version = config.ClientVersion,
                ProtocolVersion = 31u, TransportType = "websocket", RequestDemoSkyInputs = requestDemo,
                FleetSkyPrepare = requestFleetSky };
            var message = new ClientMessageProto { ConnectionRequest = request };
            bool sent = false;
            // sent is assigned only when the await completes, so an exception from the send leaves
            // it false and the finally block rolls back.
            try { return sent = await SendClientMessage(message); }
            finally {
                if (!sent && requestGeneration == generation) {
                    ClearDemoSkyInputs(); fleetSkyPreparationRequested = fleetSkyPreparationNegotiated = false;
                }
            }
        }

        /// <summary>
        /// Drops the input entirely when the simulation is stopped or any frame sequence is above
        /// MaxInputSequence. Otherwise it records the last attempted sequence, context version and
        /// sector before the null and socket checks, so these reflect attempts even when nothing is
        /// sent. lastInputSentAtMs, which holds back idle ACKs, advances only if the send succeeded
        /// and the generation and context triple did not change during it.
        /// </summary>
        public async Task SendInput(PlayerInputProto input) {
            // Nothing is sent once the simulation has stopped or a frame
            // sequence lies outside the valid range.
            if (IsSimulationStopped || (input != null && input.Inputs.Any(frame =>
                frame.SequenceNumber > MaxInputSequence))) { return; }
            // Takes the last frame's sequence; a null input or one with no frames records null.
            LastSendInputAttemptSequence = input == null || input.Inputs.Count == 0 ? null : input.Inputs[input.Inputs.Count - 1].SequenceNumber;
            LastSendInputAttemptContextVersion = ControlContext?.Version; LastSendInputAttemptSector = ControlContext?.SectorId;
            if (input == null) { return; }
            // Piggyback the last applied snapshot tick (zero before any snapshot).
            input.LastAppliedTick = lastAppliedSnapshotTick ?? 0UL;
            if (socket == null) { return; }
            var sendingGeneration = generation;
            var sendingContext = ControlContext;
            // The time is read before the send is awaited, so the recorded value is when sending
            // started.
            var sentAtMs = nowMs();
            var message = new ClientMessageProto { PlayerInput = input };
            // SameContextTriple returns false when either context is null, so no send time is
            // recorded without a control context.
            if (await SendClientMessage(message) && IsCurrentConnection(sendingGeneration)
                && SameContextTriple(sendingContext, ControlContext)) { lastInputSentAtMs = sentAtMs; }
        }

        public ulong? LastSendInputAttemptSequence { get; private set; }
        public ulong? LastSendInputAttemptContextVersion { get; private set; }
        public int? LastSendInputAttemptSector { get; private set; }
        public bool IsSimulationStopped { get; private set; }

        /// <summary>Returns the next exact InputFrame sequence without mutating
        /// transport state.</summary>
        public bool TryPeekNextInputSequence(out ulong sequence) {
            sequence = 0;
            if (outgoingInputSeq >= MaxInputSequence || IsSimulationStopped) {
                return false;
            }
            sequence = outgoingInputSeq + 1;
            return true;
        }

        /// <summary>Returns the next sequence number (monotonically increasing) and
        /// advances the internal counter.</summary>
        public ulong NextInputSequence() {
            // Advancing is delegated to SimulationTickRange.NextSequence; the counter is reset to
            // zero by Connect and by a fleet control change.
            return outgoingInputSeq = ALRALOR.Shared.SimulationTickRange.NextSequence(outgoingInputSeq);
        }

        /// <summary>Send an idle ACK carrying the latest applied snapshot tick.
        /// Only sent for the current applied tick, on an open socket, when no
        /// input was sent for 250 ms; at most four ACKs per 30-tick span.</summary>
        public Task SendAck(ulong lastReceivedTick) {
            // All four conditions must hold; a tick other than the last applied one, a recent
            // input or a socket that is missing or not open returns a completed task without
            // recording anything.
            bool idleAckDue = lastAppliedSnapshotTick.HasValue
                && lastReceivedTick == lastAppliedSnapshotTick.Value
                && nowMs() - lastInputSentAtMs > 250
                && socket != null && socket.State == WebSocketState.Open;
            if (!idleAckDue) {
                return Task.CompletedTask;
            }
            // Pruning stops at the first queued tick that is newer than the current one or less
            // than 30 ticks older, so an entry above the current tick blocks pruning behind it.
            while (separateAckTicks.Count > 0 && lastReceivedTick >= separateAckTicks.Peek()
                && lastReceivedTick - separateAckTicks.Peek() >= 30) {
                separateAckTicks.Dequeue();
            }
            // Four ACKs remain in the window, so this one is skipped and not queued.
            if (separateAckTicks.Count >= 4) {
                return Task.CompletedTask;
            }
            separateAckTicks.Enqueue(lastReceivedTick);
            // The tick is queued and the counters updated before sending, so a send that fails
            // because the socket closed still counts toward the window.
            LastAckedTickForTests = lastReceivedTick; SendAckCallCountForTests++;
            return SendClientMessage(BuildAckMessage(lastReceivedTick));
        }
        internal ulong? LastAckedTickForTests { get; private set; }
        internal int SendAckCallCountForTests { get; private set; }
        /// <summary>
        /// The tick goes through SimulationTickRange.RequireWorld before the message is built, so
        /// every ACK is checked as a world tick.
        /// </summary>
        internal static ClientMessageProto BuildAckMessage(ulong lastReceivedTick)
        {
            SimulationTickRange.RequireWorld(lastReceivedTick);
            return new ClientMessageProto { Ack = new ClientAckProto { LastReceivedTick = lastReceivedTick } };
        }

        // Contract intents: accept (at a station), abandon, deliver and close.
        public Task<bool> SendAcceptContract(uint contractId, uint stationId) => SendClientMessage(BuildAcceptContractMessage(contractId, stationId));
        public Task<bool> SendAbandonContract(uint contractId) => SendClientMessage(BuildAbandonContractMessage(contractId));
        public Task<bool> SendDeliverContract(uint contractId) => SendClientMessage(BuildDeliverContractMessage(contractId));
        public Task<bool> SendCloseContract(uint contractId) => SendClientMessage(BuildCloseContractMessage(contractId));
        internal static ClientMessageProto BuildAcceptContractMessage(uint contractId, uint stationId) =>
            new ClientMessageProto { AcceptContract = new AcceptContractRequestProto {
                ContractId = contractId, StationId = stationId } };
        internal static ClientMessageProto BuildAbandonContractMessage(uint contractId) =>
            new ClientMessageProto { AbandonContract = new AbandonContractRequestProto {
                ContractId = contractId } };
        internal static ClientMessageProto BuildDeliverContractMessage(uint contractId) =>
            new ClientMessageProto { DeliverContract = new DeliverContractRequestProto {
                ContractId = contractId } };
        internal static ClientMessageProto BuildCloseContractMessage(uint contractId) =>
            new ClientMessageProto { CloseContract = new CloseContractRequestProto {
                ContractId = contractId } };

        // Fleet project intents: select, contribute and launch.
        public Task SendSetCurrentProject(int projectId) =>
            SendClientMessage(BuildSetCurrentProjectMessage(projectId));

        internal static ClientMessageProto BuildSetCurrentProjectMessage(int projectId) =>
            new ClientMessageProto {
                SetCurrentProject = new SetCurrentProjectRequestProto { ProjectId = projectId } };

        /// <summary>
        /// The builder replaces a null resource id with an empty string, since protobuf string
        /// fields do not accept null.
        /// </summary>
        public Task<bool> SendContributeToProject(int projectId, string resourceId, long amount) =>
            SendClientMessage(BuildContributeToProjectMessage(projectId, resourceId, amount));

        public Task<bool> SendLaunchProject(int projectId) =>
            SendClientMessage(BuildLaunchProjectMessage(projectId));

        internal static ClientMessageProto BuildContributeToProjectMessage(int projectId,
                                                                           string resourceId,
                                                                           long amount) =>
            new ClientMessageProto {
                ContributeToProject = new ContributeToProjectRequestProto {
                    ProjectId = projectId,
                    ResourceId = resourceId ?? string.Empty,
                    Amount = amount } };

        internal static ClientMessageProto BuildLaunchProjectMessage(int projectId) =>
            new ClientMessageProto {
                LaunchProject = new LaunchProjectRequestProto { ProjectId = projectId } };

        /// <summary>
        /// Acknowledges a gate preview for a jump point and its destination sector.
        /// </summary>
        public Task<bool> SendGatePreviewAck(int jumpPointId, int destinationSectorId) =>
            SendClientMessage(BuildGatePreviewAckMessage(jumpPointId, destinationSectorId));

        internal static ClientMessageProto BuildGatePreviewAckMessage(int jumpPointId, int destinationSectorId) =>
            new ClientMessageProto { GatePreviewAck = new GatePreviewAcknowledgeProto {
                JumpPointId = jumpPointId, DestinationSectorId = destinationSectorId } };

        // Selects a contract as the current target.
        public Task SendSelectContractTarget(uint contractId) =>
            SendClientMessage(BuildSelectContractTargetMessage(contractId));

        /// <summary>
        /// Always sets the target kind to contract alongside the contract id.
        /// </summary>
        internal static ClientMessageProto BuildSelectContractTargetMessage(uint contractId) =>
            new ClientMessageProto {
                SelectTarget = new SelectTargetRequestProto {
                    Kind = TargetKindProto.TargetKindContract,
                    ContractId = contractId } };

        // Dock/undock intents.
        public Task<bool> SendDockRequest(uint stationId) =>
            SendClientMessage(BuildDockRequestMessage(stationId));

        /// <summary>
        /// The counter increases on every call, whether or not the message is sent.
        /// </summary>
        public Task<bool> SendUndockRequest()
        {
            SendUndockRequestCallCountForTests++;
            return SendClientMessage(BuildUndockRequestMessage());
        }
        internal int SendUndockRequestCallCountForTests { get; private set; }

        internal static ClientMessageProto BuildDockRequestMessage(uint stationId) =>
            new ClientMessageProto { DockRequest = new DockRequestProto { StationId = stationId } };

        internal static ClientMessageProto BuildUndockRequestMessage() =>
            new ClientMessageProto { UndockRequest = new UndockRequestProto() };

        public Task SendInspectObjectRequest(string logicalObjectId) =>
            SendClientMessage(BuildInspectObjectRequestMessage(logicalObjectId));

        /// <summary>
        /// A null object id is sent as an empty string.
        /// </summary>
        internal static ClientMessageProto BuildInspectObjectRequestMessage(string logicalObjectId) =>
            new ClientMessageProto {
                InspectObject = new InspectObjectRequestProto {
                    LogicalObjectId = logicalObjectId ?? string.Empty } };

        // Reduces a context to its session generation, version and ship instance.
        private static ControlContextProto OrdinaryControlContext(ControlContextProto context) =>
            context == null ? null : new ControlContextProto {
                SessionGeneration = context.SessionGeneration,
                Version = context.Version,
                ShipInstanceId = context.ShipInstanceId };

        /// <summary>
        /// Returns false when there is no socket or it is not open; otherwise it serializes the
        /// message, awaits the send and returns true, while exceptions from the send reach the
        /// caller. The message's ControlContext is overwritten in place either way, and a missing
        /// current context stamps null.
        /// </summary>
        private async Task<bool> SendClientMessage(ClientMessageProto msg, bool stampCurrentContext = true) {
            // Ordinary intents are stamped with the current context triple;
            // control-plane requests keep their own context, reduced to the triple.
            if (stampCurrentContext && msg.MessageCase != ClientMessageProto.MessageOneofCase.ConnectionRequest)
                msg.ControlContext = OrdinaryControlContext(ControlContext);
            // Control-plane messages keep the context they were built with but are still reduced
            // to session generation, version and ship instance.
            if (!stampCurrentContext)
                msg.ControlContext = OrdinaryControlContext(msg.ControlContext);
            // The socket is read into a local once, so CloseInternal clearing the field during the
            // await does not affect this send.
            var s = socket;
            if (s == null || s.State != WebSocketState.Open) { return false; }
            byte[] data = msg.ToByteArray();
            await s.Send(data);
            return true;
        }

        // A callback belongs to the current connection unless the transport was
        // invalidated or the callback carries an older generation.
        private bool IsCurrentConnection(uint? atGeneration = null)
            => !IsConnectionInvalidated && (!atGeneration.HasValue || atGeneration.Value == generation);

        /// <summary>
        /// Opened is raised before the connection request is sent; the request task is kept so its
        /// outcome can be awaited.
        /// </summary>
        internal void HandleOpen(uint? atGeneration = null) {
            if (!IsCurrentConnection(atGeneration)) return;
            isConnecting = false;
            Opened?.Invoke();
            // Uses the current generation, which equals the captured one after the check above.
            LastConnectionRequestForTests = SendConnectionRequestObservedAsync(generation);
        }

        /// <summary>
        /// Turns the connection request outcome into one event for the generation it was sent on.
        /// Failures become a reason string; the event is suppressed if a newer Connect, Close or
        /// Dispose happened meanwhile, and exceptions thrown by subscribers are logged rather than
        /// propagated.
        /// </summary>
        private async Task SendConnectionRequestObservedAsync(uint requestGeneration) {
            string failure;
            try {
                // The public overload asks for demo Sky inputs and not for fleet Sky preparation.
                failure = await SendConnectionRequest() ? null
                    : ConnectionRequestSocketNotOpenReason;
            }
            catch (Exception exception) {
                // An exception with an empty message is reported by its type name.
                failure = string.IsNullOrEmpty(exception.Message)
                    ? exception.GetType().Name : exception.Message;
            }
            if (!IsCurrentConnection(requestGeneration)) {
                return;
            }
            try {
                if (failure == null) ConnectionRequestSent?.Invoke(requestGeneration);
                else ConnectionRequestFailed?.Invoke(requestGeneration, failure);
            }
            catch (Exception exception) { Debug.LogException(exception); }
        }

        /// <summary>Failure reason reported when the connection request could not
        /// be sent because the socket was not open.</summary>
        public const string ConnectionRequestSocketNotOpenReason = "socket_not_open";

        // Dispatch step for one complete binary WebSocket message; empty frames
        // are ignored. The recursion limit guards the parser against deeply
        // nested messages.
        private const int ProtobufRecursionLimit = 32;

        /// <summary>
        /// Runs each frame through fixed gates, each of which can silently drop it: size limits,
        /// protobuf parsing, asteroid surface, owner companion and tick range checks, the F2
        /// binding check, context fencing, environment readiness and snapshot queueing. Only then
        /// is one event raised by message case. The method also re-enters itself to replay a queued
        /// snapshot after a context config.
        /// </summary>
        internal void ProcessIncomingFrame(byte[] data, uint? atGeneration = null) {
            // Empty frames are ignored before the generation check.
            if (data == null || data.Length == 0) return;
            if (!IsCurrentConnection(atGeneration)) return;
            // A configured limit of zero or less disables the size check.
            int limit = config.MaxIncomingMessageBytes;
            if (limit > 0 && data.Length > limit) {
                // Oversize and parse failures go straight to ErrorRaised, not through HandleError,
                // so isConnecting is not touched.
                ErrorRaised?.Invoke($"incoming message size {data.Length} bytes exceeds limit {limit} — frame dropped");
                return;
            }
            F2Companion ownerCompanion = null;
            ServerMessageProto sMsg;
            try {
                using var stream = new System.IO.MemoryStream(data, writable: false);
                // The parser is limited to the frame's own length and to ProtobufRecursionLimit
                // levels of nesting.
                using var input = CodedInputStream.CreateWithLimits(stream, data.Length, ProtobufRecursionLimit);
                sMsg = new ServerMessageProto();
                sMsg.MergeFrom(input);
            } catch (InvalidProtocolBufferException ex) {
                ErrorRaised?.Invoke("protobuf parse failed: " + ex.Message);
                return;
            } catch (Exception e) {
                ErrorRaised?.Invoke("protobuf parse failed: " + e.Message);
                return;
            }
            // Snapshots and owner companions are exempt from the reliable size limit; all other
            // frames above 65536 bytes are dropped.
            if (sMsg.WorldSnapshot == null && sMsg.DeltaSnapshot == null &&
                sMsg.F2OwnerCompanion.IsEmpty && data.Length > ReliablePayloadLimitBytes) {
                Debug.LogError($"[WebSocketTransport] reliable message size {data.Length} bytes exceeds limit {ReliablePayloadLimitBytes} — frame dropped");
                return;
            }
            // A snapshot whose asteroid surface fails AsteroidSurfaceWire validation is refused
            // whole.
            if ((sMsg.WorldSnapshot != null && !AsteroidSurfaceWire.IsValid(sMsg.WorldSnapshot)) ||
                (sMsg.DeltaSnapshot != null && !AsteroidSurfaceWire.IsValid(sMsg.DeltaSnapshot))) {
                Debug.LogWarning("[WebSocketTransport] unknown or missing asteroid surface; snapshot refused");
                return;
            }
            // An owner companion frame must be at most 240 bytes and decode; the decoded companion
            // is kept for the event raised during dispatch.
            if (sMsg.MessageCase == ServerMessageProto.MessageOneofCase.F2OwnerCompanion &&
                (data.Length > MaxOwnerCompanionFrameBytes ||
                 !F2CompanionCodec.TryDecode(sMsg.F2OwnerCompanion, out ownerCompanion))) {
                return;
            }
            // A world snapshot is dropped if its tick or any entity's last processed sequence is
            // out of range.
            if (sMsg.WorldSnapshot != null && (sMsg.WorldSnapshot.Tick > MaxWorldTick ||
                sMsg.WorldSnapshot.Entities.Any(e => e.LastProcessedSequence > MaxInputSequence))) {
                return;
            }
            // Both delta ticks must be within MaxWorldTick.
            if (sMsg.DeltaSnapshot != null) {
                if (sMsg.DeltaSnapshot.BaseTick > MaxWorldTick ||
                    sMsg.DeltaSnapshot.CurrentTick > MaxWorldTick) {
                    return;
                }
            }
            // A malformed initial F2 binding rejects the whole message before
            // any side effect.
            if (!F2.F2FlightScheduleIngest.IsValidInitialBinding(sMsg.ControlContext?.F2))
                return;
            // The context carried by the frame itself; it may be null.
            var ctx = sMsg.ControlContext;
            // A context config must validate, match the frame's context triple, stage into a ready
            // environment and pass the fence. If an environment is already ready for this token,
            // the staged one must have the same runtime hash or the frame is dropped. A context
            // the fence already accepts keeps the current F2 data; a new triple also resets
            // snapshot acknowledgement.
            if (sMsg.ContextConfig != null) {
                // Refusals are only reported for a fence-accepted context that
                // matches the config's own context triple.
                bool sameVolatileProjection = ctx != null &&
                    controlFence.Accepts(ctx.SessionGeneration, ctx.Version, ctx.ShipInstanceId) &&
                    SameContextTriple(ctx, sMsg.ContextConfig.ControlContext);
                // Validation refusals go to HandleError only when the fence already accepts the
                // frame's context and it matches the config's triple; otherwise they are dropped
                // quietly.
                if (!ContextEnvironmentWire.TryValidate(sMsg, out string environmentRefusal)) {
                    if (sameVolatileProjection) HandleError($"EnvironmentInitialRefused: " +
                        environmentRefusal, generation);
                    return;
                }
                // A config whose embedded context differs from the frame's context is dropped
                // without an error.
                if (!SameContextTriple(ctx, sMsg.ContextConfig.ControlContext)) return;
                var environmentToken = EnvironmentContextToken.Active(generation, ctx);
                ALRALOR.Shared.Proto.PreparedEnvironment staged;
                // Staging failures arrive as ArgumentException and are reported under the same
                // condition as validation refusals.
                try { staged = ContextEnvironmentWire.Stage(sMsg, environmentToken); }
                catch (ArgumentException exception) {
                    if (sameVolatileProjection) HandleError($"EnvironmentInitialRefused: " +
                        exception.Message, generation);
                    return;
                }
                // A staged environment that is not ready for the token is dropped.
                if (!EnvironmentReadiness.IsReady(environmentToken, staged, true)) return;
                // An environment already ready for this token must match the staged runtime hash
                // byte for byte.
                if (EnvironmentReadiness.IsReady(environmentToken, ActiveEnvironment, true)
                    && !ActiveEnvironment.Runtime.Sha256.SequenceEqual(staged.Runtime.Sha256)) return;
                // True when the fence does not yet accept this triple, so the config introduces a
                // new context.
                bool terminalAbsent = !controlFence.Accepts(ctx.SessionGeneration, ctx.Version, ctx.ShipInstanceId);
                // For an already accepted triple, the config must also map to the same token as
                // the current ControlContext.
                if (!terminalAbsent && ControlContext != null &&
                    !environmentToken.Equals(EnvironmentContextToken.Active(generation, ControlContext))) return;
                // The fence must confirm the context, with false as the last argument, before any
                // state changes.
                if (!controlFence.Confirm(ctx.SessionGeneration, ctx.Version, ctx.ShipInstanceId, false))
                    return;
                var sameContextMetadata = ctx.Clone();
                // For an already accepted triple the current F2 data is carried over instead of
                // the config's.
                if (!terminalAbsent) sameContextMetadata.F2 = ControlContext?.F2?.Clone();
                ControlContext = sameContextMetadata;
                // An environment already ready for this token is kept, so only the first ready
                // environment per token is installed.
                if (!EnvironmentReadiness.IsReady(environmentToken, ActiveEnvironment, true))
                    ActiveEnvironment = staged;
                // Snapshot acknowledgement restarts only when the triple is new.
                if (terminalAbsent) ResetSnapshotAcknowledgement();
            } else if (sMsg.ConnectionAccepted != null && ctx != null) {
                // ConnectionAccepted is the only confirmation that passes true as the last
                // argument.
                if (!controlFence.Confirm(ctx.SessionGeneration, ctx.Version, ctx.ShipInstanceId, true))
                    return;
                // A new session drops any outstanding fleet-switch ticket.
                if (ControlContext?.SessionGeneration != ctx.SessionGeneration) {
                    // With a new session the outstanding ticket is dropped and the request counter
                    // starts again from zero.
                    fleetTicket = null;
                    fleetTicketContext = null;
                    fleetRequestId = 0;
                }
                // The context is treated as new when there was none or its session generation
                // differs.
                bool terminalAbsent = ControlContext == null || ControlContext.SessionGeneration != ctx.SessionGeneration;
                // Compares against the previous accepted session; lastSessionGeneration survives
                // Connect, so it spans reconnects.
                StartedNewSession = lastSessionGeneration != null && lastSessionGeneration != ctx.SessionGeneration;
                lastSessionGeneration = ctx.SessionGeneration;
                ControlContext = ctx.Clone();
                // The server's grant counts only when this client asked for fleet Sky preparation.
                fleetSkyPreparationNegotiated = fleetSkyPreparationRequested && sMsg.ConnectionAccepted.FleetSkyPrepare;
                if (demoSkyInputsRequested && sMsg.ConnectionAccepted.DemoSkyInputs)
                    demoSkyRequestContext = EnvironmentContextToken.Active(generation, ControlContext);
                else ClearDemoSkyInputs();
                // Every accepted connection restarts snapshot acknowledgement.
                ResetSnapshotAcknowledgement();
                // Only a new session clears the stopped-simulation flag.
                if (terminalAbsent) IsSimulationStopped = false;
            } else if (ctx != null && (sMsg.FleetSwitchResult != null ||
                sMsg.SectorMigration != null ||
                (sMsg.FleetInsuranceResult?.Success == true && sMsg.FleetInsuranceResult.ControlChanged))) {
                // Control transitions may advance the context triple.
                bool terminalAbsent = !controlFence.Accepts(ctx.SessionGeneration, ctx.Version, ctx.ShipInstanceId);
                // Fleet switch, sector migration and control-changing insurance results may move
                // the context forward only after fence confirmation.
                if (!controlFence.Confirm(ctx.SessionGeneration, ctx.Version, ctx.ShipInstanceId, false))
                    return;
                ControlContext = ctx.Clone();
                // Acknowledgement restarts only for a triple the fence had not yet accepted.
                if (terminalAbsent) ResetSnapshotAcknowledgement();
                // Only a successful switch or a control-changing insurance result on a new triple
                // resets input sequencing and raises FleetControlChanged; a sector migration
                // updates the context without it.
                if (terminalAbsent && (sMsg.FleetSwitchResult?.Success == true ||
                                       (sMsg.FleetInsuranceResult?.Success == true &&
                                        sMsg.FleetInsuranceResult.ControlChanged))) {
                    // A new controlled ship restarts input sequencing.
                    outgoingInputSeq = 0; LastSendInputAttemptSequence = null;
                    // Clearing the last attempt fields keeps them from describing inputs for the
                    // previous ship.
                    LastSendInputAttemptContextVersion = null; LastSendInputAttemptSector = null;
                    // Subscribers get a clone, so changing it cannot alter ControlContext.
                    FleetControlChanged?.Invoke(ctx.Clone());
                }
            } else if (!sMsg.F2OwnerCompanion.IsEmpty && ctx == null) {
                // A context-less owner companion needs an established context.
                if (ControlContext == null) return;
            } else if (ControlContext != null) {
                // Every other frame must carry a fence-accepted context.
                if (ctx == null || !controlFence.Accepts(ctx.SessionGeneration, ctx.Version, ctx.ShipInstanceId))
                    return;
            }
            // Drop demo Sky inputs once their context is no longer active.
            if (demoSkyRequestContext != null && !IsDemoSkyContextActive) ClearDemoSkyInputs();
            // Field checkpoints are consumed here and never reach the dispatch switch or an event;
            // they need a ready environment.
            if (sMsg.FieldCheckpoint != null) {
                if (!IsEnvironmentReady) return;
                // Checks against the reconciliation's current tick, then the last applied snapshot
                // tick, then the checkpoint's own sample tick. For example, with no reconciliation
                // tick and last applied tick 120, 120 is used.
                ulong by = ActiveEnvironment.Reconciliation.CurrentTick ?? lastAppliedSnapshotTick ?? sMsg.FieldCheckpoint.SampleTick;
                if (!FieldCheckpointWire.TryReceive(
                    sMsg, ActiveEnvironment, by, out string checkpointRefusal)) {
                    // Only refusals starting with CanonicalSourceUnavailable raise an error; other
                    // refusals are logged as warnings.
                    if (checkpointRefusal.StartsWith("CanonicalSourceUnavailable", StringComparison.Ordinal))
                        HandleError(checkpointRefusal, generation);
                    else Debug.LogWarning($"[WebSocketTransport] Field checkpoint rejected: {checkpointRefusal}");
                }
                return;
            }
            // A queued snapshot is discarded when there is no context or the current token no
            // longer equals the one it was queued under.
            if (pendingEnvironmentSnapshot != null && (ControlContext == null ||
                !EnvironmentContextToken.Active(generation, ControlContext).Equals(pendingEnvironmentToken))) {
                pendingEnvironmentSnapshot = null;
                pendingEnvironmentToken = null;
            }
            // An invalid sector preview is logged and dropped.
            if (sMsg.SectorPreview != null && !ContextEnvironmentWire.TryValidatePreview(sMsg, out string previewRefusal)) {
                Debug.LogWarning($"[WebSocketTransport] Environment preview rejected: {previewRefusal}");
                return;
            }
            // Snapshots need both a current context and a context on the frame.
            if (sMsg.WorldSnapshot != null || sMsg.DeltaSnapshot != null) {
                // A world snapshot must be for the current sector; delta snapshots are not checked
                // for sector.
                if (ControlContext == null || ctx == null) return;
                // World snapshots for another sector are dropped.
                if (sMsg.WorldSnapshot != null && sMsg.WorldSnapshot.SectorId != ControlContext.SectorId) return;
                // Until the environment is ready, only the newest snapshot is
                // kept and replayed once the context config arrives.
                if (!IsEnvironmentReady) {
                    // Only a strictly newer tick replaces the queued snapshot: with tick 50
                    // queued, a snapshot for 48 or 50 is dropped and one for 51 replaces it.
                    ulong otick = sMsg.WorldSnapshot?.Tick ?? sMsg.DeltaSnapshot.CurrentTick;
                    ulong qtick = pendingEnvironmentSnapshot?.WorldSnapshot?.Tick ?? pendingEnvironmentSnapshot?.DeltaSnapshot?.CurrentTick ?? 0;
                    if (pendingEnvironmentSnapshot == null || otick > qtick) {
                        // The message is cloned so the queued copy is independent of this parse.
                        pendingEnvironmentSnapshot = sMsg.Clone();
                        pendingEnvironmentToken = EnvironmentContextToken.Active(generation, ControlContext);
                    }
                    return;
                }
            }
            // A ClockRangeExhausted client error stops input sending; only an accepted new session
            // clears it.
            if (sMsg.ClientError?.Reason == "ClockRangeExhausted") IsSimulationStopped = true;
            // One event per frame, chosen by the message's oneof case.
            switch (sMsg.MessageCase) {
                case ServerMessageProto.MessageOneofCase.ContextConfig:
                    ContextConfigReceived?.Invoke(sMsg.ContextConfig);
                    // The queue is emptied before the replay, so if the environment is still not
                    // ready the queued snapshot is discarded. The replay re-serializes it and
                    // passes all gates again under the current generation.
                    var queued = pendingEnvironmentSnapshot; pendingEnvironmentSnapshot = null;
                    if (queued != null && IsEnvironmentReady)
                        ProcessIncomingFrame(queued.ToByteArray(), generation);
                    break;
                case ServerMessageProto.MessageOneofCase.F2RestartResult:
                    F2RestartResultReceived?.Invoke(sMsg.F2RestartResult); break;
                case ServerMessageProto.MessageOneofCase.F2ShipDescriptor:
                    // The descriptor event also receives the frame length in bytes.
                    F2ShipDescriptorReceived?.Invoke(sMsg.F2ShipDescriptor, data.Length); break;
                case ServerMessageProto.MessageOneofCase.F2OwnerCompanion:
                    // Delivers the companion decoded during the size check.
                    F2OwnerCompanionReceived?.Invoke(ownerCompanion); break;
                case ServerMessageProto.MessageOneofCase.F2TransitionEvents:
                    F2TransitionsReceived?.Invoke(sMsg.ControlContext, sMsg.F2TransitionEvents); break;
                case ServerMessageProto.MessageOneofCase.ShipServiceQuote:
                    ShipServiceQuoteReceived?.Invoke(sMsg.ShipServiceQuote);
                    break;
                case ServerMessageProto.MessageOneofCase.ShipServiceResult:
                    ShipServiceResultReceived?.Invoke(sMsg.ShipServiceResult);
                    break;
                case ServerMessageProto.MessageOneofCase.FleetInsuranceResult:
                    FleetInsuranceCompleted?.Invoke(sMsg.FleetInsuranceResult);
                    break;
                case ServerMessageProto.MessageOneofCase.FleetSkyPrepare:
                    // Fleet Sky responses are dropped unless negotiation succeeded, the
                    // environment is ready, the frame has a context and it fits the reliable
                    // limit.
                    if (!CanRequestFleetSkyPreparation || ctx == null ||
                        data.Length > ReliablePayloadLimitBytes) break;
                    FleetSkyPreparationReceived?.Invoke(sMsg.FleetSkyPrepare);
                    break;
                case ServerMessageProto.MessageOneofCase.FleetSwitchResult:
                    // Only a result matching the outstanding ticket's request id stops retries,
                    // but FleetSwitchCompleted is raised for every result.
                    if (fleetTicket?.RequestId == sMsg.FleetSwitchResult.RequestId)
                        fleetTicketCompleted = true;
                    FleetSwitchCompleted?.Invoke(sMsg.FleetSwitchResult);
                    break;
                // By this point the context is already confirmed and installed.
                case ServerMessageProto.MessageOneofCase.ConnectionAccepted: Accepted?.Invoke(sMsg.ConnectionAccepted); break;
                // Raised only for snapshots that passed range, sector and readiness checks,
                // including replayed ones.
                case ServerMessageProto.MessageOneofCase.WorldSnapshot: Snapshot?.Invoke(sMsg.WorldSnapshot); break;
                case ServerMessageProto.MessageOneofCase.DeltaSnapshot: DeltaSnapshot?.Invoke(sMsg.DeltaSnapshot); break;
                case ServerMessageProto.MessageOneofCase.Disconnect:
                    DisconnectReceived?.Invoke(sMsg.Disconnect); break;
                case ServerMessageProto.MessageOneofCase.StationProximityEvent:
                    StationProximityReceived?.Invoke(sMsg.StationProximityEvent);
                    break;
                case ServerMessageProto.MessageOneofCase.PlayerSessionSnapshot:
                    PlayerSessionReceived?.Invoke(sMsg.PlayerSessionSnapshot);
                    break;
                case ServerMessageProto.MessageOneofCase.ClientError:
                    ClientErrorReceived?.Invoke(sMsg.ClientError);
                    break;
                // Response to an inspect-object request.
                case ServerMessageProto.MessageOneofCase.InspectObjectResult:
                    InspectObjectResultReceived?.Invoke(sMsg.InspectObjectResult);
                    break;
                // Server-orchestrated sector migration.
                case ServerMessageProto.MessageOneofCase.SectorMigration:
                    SectorMigrationReceived?.Invoke(sMsg.SectorMigration);
                    break;
                case ServerMessageProto.MessageOneofCase.SectorPreview:
                    SectorPreviewReceived?.Invoke(sMsg.SectorPreview);
                    break;
                case ServerMessageProto.MessageOneofCase.ShipTtxUpdate:
                    ShipTtxUpdateReceived?.Invoke(sMsg.ShipTtxUpdate);
                    break;
                case ServerMessageProto.MessageOneofCase.DemoSkyInputs:
                    // Demo inputs are taken only when awaited, for the active context, with a
                    // ready environment, a frame context and a sector matching the current one.
                    if (!DemoSkyInputsPending || !IsDemoSkyContextActive || !IsEnvironmentReady || ctx == null ||
                        sMsg.DemoSkyInputs.SectorId != ControlContext.SectorId) break;
                    // Oversized or incomplete inputs are replaced by an empty set for the same sector.
                    var inputs = sMsg.DemoSkyInputs;
                    // Inputs fitting the reliable limit with exactly four entries are kept; three
                    // entries or an oversize frame store an empty set for the same sector, which
                    // also ends pending.
                    demoSkyInputs = data.Length <= ReliablePayloadLimitBytes && inputs.Inputs.Count == 4
                        ? inputs : new SkyInputsProto { SectorId = inputs.SectorId };
                    DemoSkyInputsReceived?.Invoke(demoSkyInputs, ctx.SessionGeneration);
                    break;
                // Context-bound Sky inputs.
                case ServerMessageProto.MessageOneofCase.SkyInputs:
                    // Passes the frame's session generation, or an empty string when the frame has
                    // no context.
                    SkyInputsReceived?.Invoke(sMsg.SkyInputs, ctx?.SessionGeneration ?? string.Empty);
                    break;
            }
        }

        // Same session generation, version and ship instance.
        private static bool SameContextTriple(ControlContextProto left, ControlContextProto right) =>
            left != null && right != null && left.SessionGeneration == right.SessionGeneration &&
            left.Version == right.Version && left.ShipInstanceId == right.ShipInstanceId;

        /// <summary>
        /// Ignored for a stale generation or an invalidated transport; otherwise ends connecting,
        /// logs endpoint and generations, then raises ErrorRaised.
        /// </summary>
        internal void HandleError(string err, uint? atGeneration = null) {
            if (!IsCurrentConnection(atGeneration)) return;
            isConnecting = false;
            Debug.Log($"[WebSocketTransport] HandleError: '{err}' (url='{endpoint.Url}', generation={generation}, atGen={atGeneration})");
            ErrorRaised?.Invoke(err);
        }
        /// <summary>
        /// Records the close code and drops Sky negotiation but leaves ControlContext and
        /// ActiveEnvironment in place until Connect or Close.
        /// </summary>
        internal void HandleClose(WebSocketCloseCode code, uint? atGeneration = null) {
            if (!IsCurrentConnection(atGeneration)) return;
            isConnecting = false;
            LastCloseCode = code;
            ClearDemoSkyInputs(); fleetSkyPreparationRequested = fleetSkyPreparationNegotiated = false;
            Closed?.Invoke();
        }

        /// <summary>
        /// The generation of the latest Connect, which callbacks and queued work are checked
        /// against.
        /// </summary>
        public uint Generation => generation;

        public WebSocketCloseCode LastCloseCode { get; private set; }

        // Task of the last connection request, exposed for tests.
        internal Task LastConnectionRequestForTests { get; private set; }
        /// <summary>
        /// Reports Closed when there is no socket.
        /// </summary>
        public WebSocketState State => socket?.State ?? WebSocketState.Closed;
        /// <summary>Invalidates the environment and closes the socket; Connect()
        /// starts a new generation.</summary>
        public async Task Close() { InvalidateEnvironment(); await CloseInternal(); }
        /// <summary>
        /// Invalidates at once and starts closing without waiting for it.
        /// </summary>
        public void Dispose() { InvalidateEnvironment();
            _ = CloseInternal(); }
        /// <summary>
        /// Marks the transport invalidated so later callbacks are ignored and drops the
        /// environment, queued snapshot and Sky state. ControlContext is left set until Connect
        /// clears it.
        /// </summary>
        private void InvalidateEnvironment() {
            IsConnectionInvalidated = true;
            ClearDemoSkyInputs(); fleetSkyPreparationRequested = fleetSkyPreparationNegotiated = false;
            ActiveEnvironment = null;
            pendingEnvironmentSnapshot = null;
            pendingEnvironmentToken = null;
            ResetSnapshotAcknowledgement();
        }

        public ConnectionEndpoint Endpoint => endpoint;

        /// <summary>
        /// Uses the public endpoint derived from the config.
        /// </summary>
        public WebSocketTransport(NetworkConfig config, Func<long> nowMsProvider = null)
            : this(config, ConnectionEndpoint.Public(config), nowMsProvider) { }

        /// <summary>
        /// The default factory builds a NativeWebSocket socket from the endpoint URL and a copy of
        /// its headers.
        /// </summary>
        public WebSocketTransport(NetworkConfig config, ConnectionEndpoint endpoint, Func<long> nowMsProvider = null)
            : this(config, endpoint, source => new WebSocket(source.Url, source.CopyHeaders()), nowMsProvider) { }

        internal WebSocketTransport(NetworkConfig config, ConnectionEndpoint endpoint,
                                    Func<ConnectionEndpoint, IWebSocket> socketFactory,
                                    Func<long> nowMsProvider = null) {
            // config, endpoint and socketFactory are required; a missing clock falls back to the
            // system clock.
            this.config = config ?? throw new System.ArgumentNullException(nameof(config));
            this.endpoint = endpoint ?? throw new System.ArgumentNullException(nameof(endpoint));
            // Default clock: current UTC time in Unix milliseconds.
            nowMs = nowMsProvider ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            this.socketFactory = socketFactory ?? throw new System.ArgumentNullException(nameof(socketFactory));
            // Starts the idle timer at construction, so no idle ACK goes out within 250 ms of
            // creation.
            ResetSnapshotAcknowledgement();
        }

        /// <summary>
        /// The generation is bumped before the old socket is closed, so callbacks of the old socket
        /// arriving during the close are dropped. Connection state, input sequencing and the fleet
        /// ticket are then reset before the new socket is built and its handlers bound.
        /// </summary>
        public async Task Connect() {
            generation++;
            ClearDemoSkyInputs(); fleetSkyPreparationRequested = fleetSkyPreparationNegotiated = false;
            LastCloseCode = 0;
            await CloseInternal();
            outgoingInputSeq = 0;
            LastSendInputAttemptSequence = null;
            LastSendInputAttemptContextVersion = null;
            LastSendInputAttemptSector = null;
            fleetRequestId = 0;
            fleetTicket = null;
            fleetTicketContext = null;
            ControlContext = null;
            ActiveEnvironment = null;
            pendingEnvironmentSnapshot = null;
            ResetSnapshotAcknowledgement();
            // A fresh fence means contexts from the previous connection do not constrain this one.
            controlFence = new ALRALOR.Shared.Personal.ControlContextFence();
            IsConnectionInvalidated = false;
            // IsSimulationStopped stays set until a new session is accepted.
            isConnecting = true;
            Debug.Log($"[WebSocketTransport] connecting (generation={generation})");
            // A new socket is built for every Connect.
            socket = socketFactory(endpoint);
            // Each handler captures this generation, so a later Connect makes them stale.
            uint capturedGeneration = generation;
            socket.OnOpen += () => HandleOpen(capturedGeneration);
            socket.OnMessage += (bytes) => ProcessIncomingFrame((byte[])bytes, capturedGeneration);
            socket.OnError += (msg) => HandleError(msg, capturedGeneration);
            socket.OnClose += (code) => HandleClose(code, capturedGeneration);
            // A synchronous failure is reported directly through ErrorRaised; the socket stays
            // assigned.
            try {
                socket.Connect();
            } catch (Exception e) {
                isConnecting = false;
                ErrorRaised?.Invoke(e.Message);
            }
        }

        /// <summary>
        /// Delivers queued callbacks only for the native WebSocket type; other IWebSocket
        /// implementations are skipped. Then offers an idle ACK for the last applied tick, which
        /// SendAck throttles by time and tick window.
        /// </summary>
        public void Pump() {
            if (socket is WebSocket ws) ws.DispatchMessageQueue();
            // Offer an idle ACK for the latest applied tick.
            if (lastAppliedSnapshotTick.HasValue) {
                SendAck(lastAppliedSnapshotTick.Value);
            }
        }

        /// <summary>
        /// Raised from the open handler before the connection request is sent.
        /// </summary>
        public event Action Opened;
        /// <summary>
        /// Raised for oversize or unparseable frames, current-generation socket errors, some
        /// environment and checkpoint refusals, and synchronous Connect failures.
        /// </summary>
        public event Action<string> ErrorRaised;
        public event Action Closed;
        // Raised per connection generation once the connection request was sent or failed.
        public event Action<uint> ConnectionRequestSent;
        /// <summary>
        /// Carries the generation and the failure reason, either
        /// ConnectionRequestSocketNotOpenReason or the exception text.
        /// </summary>
        public event Action<uint, string> ConnectionRequestFailed;
        /// <summary>
        /// Raised after the accepted context passed the fence and was installed.
        /// </summary>
        public event Action<ConnectionAcceptedProto> Accepted;
        /// <summary>
        /// Receives only snapshots for the current sector with a ready environment.
        /// </summary>
        public event Action<WorldSnapshotProto> Snapshot;
        public event Action<DisconnectProto> DisconnectReceived;
        /// <summary>
        /// Delta snapshots pass the same gates except the sector check.
        /// </summary>
        public event Action<WorldDeltaSnapshotProto> DeltaSnapshot;
        public event Action<StationProximityEventProto> StationProximityReceived;
        public event Action<PlayerSessionSnapshotProto> PlayerSessionReceived;
        public event Action<ClientErrorProto> ClientErrorReceived;
        // Response to an inspect-object request.
        public event Action<InspectObjectResultProto> InspectObjectResultReceived;
        // Server-orchestrated sector migration.
        public event Action<SectorMigrationProto> SectorMigrationReceived;
        public event Action<SectorPreviewProto> SectorPreviewReceived;
        /// <summary>
        /// Carries ShipTtxUpdate messages; they pass only the context fencing that applies to all
        /// frames.
        /// </summary>
        public event Action<ShipTtxUpdateProto> ShipTtxUpdateReceived;
        // Context-bound Sky inputs with the session generation they belong to.
        public event Action<SkyInputsProto, string> SkyInputsReceived;
        // Development-only demo Sky inputs for the current connection.
        internal event Action<SkyInputsProto, string> DemoSkyInputsReceived;
    }
}
