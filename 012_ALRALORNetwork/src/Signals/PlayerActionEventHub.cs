/*
 * Defines an immutable player action record, a mapping from action kind to journal name, and a
 * process-wide hub that delivers records to subscribers. Records are built only through named
 * factories over one private constructor. The constructor trims text codes to empty-or-value and
 * zeroes any non-positive or infinite magnitude, so consumers never see null strings or negative
 * distances. Publish drops None-kind records and calls each subscriber separately, logging a
 * handler's exception instead of letting it stop the rest. The shared hub is created lazily and
 * discarded when Unity registers subsystems at play start.
 */
using System;

namespace ALRALOR.Network.Signals {
    /// <summary>
    /// Действие игрока, значимое для журнала и синхронизации. Снимок — то же
    /// состояние мира, этот поток — какие действия ведут к нему. Одно
    /// действие кладётся в поток один раз и только здесь. F2 proof-формат
    /// различается по <see cref="F2Sequence"/> и <see cref="F2Stage"/>.
    /// </summary>
    public readonly struct PlayerActionEvent {
        public PlayerActionKind Kind => kind;
        public uint StationId => stationId;
        public uint ContractId => contractId;
        public int ProjectId => projectId;
        /// <summary>
        /// The getter coalesces as well, so even default(PlayerActionEvent) reports an empty string
        /// rather than null.
        /// </summary>
        public string ResourceId => resourceId ?? string.Empty;
        public long Amount => amount;
        public long CreditsDelta => creditsDelta;
        public int ContractsCompleted => contractsCompleted;
        public uint RequestKind => requestKind;
        /// <summary>
        /// Also coalesced, for the same default-instance reason as ResourceId.
        /// </summary>
        public string ReasonCode => reasonCode ?? string.Empty;
        public double DistanceM => distanceM;
        public double SpeedMps => speedMps;
        public double EnergyJ => energyJ;
        public double StunS => stunS;
        public int SectorId => sectorId;
        public ulong F2Sequence => f2Sequence;
        public int F2Stage => f2Stage;

        // ноль-дефолт для всех "необязательных" полей + named-фабрики,
        // где обязательные параметры проверяются компилятором.
        readonly ulong f2Sequence;
        readonly int f2Stage;
        /// <summary>
        /// Besides project contributions, the F2 factory reuses this field for the ship id and
        /// reasonCode for the free text.
        /// </summary>
        readonly string resourceId;
        readonly string reasonCode;
        readonly PlayerActionKind kind;
        readonly uint stationId;
        readonly uint contractId;
        readonly int projectId;
        readonly long amount;
        readonly long creditsDelta;
        readonly int contractsCompleted;
        readonly uint requestKind;
        readonly double distanceM;
        readonly double speedMps;
        readonly double energyJ;
        readonly double stunS;
        readonly int sectorId;

        /// <summary>
        /// Only kind is required. Each factory names just the fields its action uses, and all the
        /// others stay zero or empty.
        /// </summary>
        PlayerActionEvent(PlayerActionKind kind,
            uint stationId = 0u, uint contractId = 0u, int projectId = 0,
            string resourceId = null, long amount = 0L, long creditsDelta = 0L,
            int contractsCompleted = 0, uint requestKind = 0u,
            string reasonCode = null, double distanceM = 0d, double speedMps = 0d,
            double energyJ = 0d, double stunS = 0d, int sectorId = 0,
            ulong f2Sequence = 0UL, int f2Stage = 0) {
            this.kind = kind;
            this.f2Sequence = f2Sequence;
            this.f2Stage = f2Stage;
            this.stationId = stationId;
            this.contractId = contractId;
            this.projectId = projectId;
            // Example: "  dock_fail " becomes "dock_fail"; null, "" and "   " all become empty.
            this.resourceId = Code(resourceId);
            this.amount = amount;
            this.creditsDelta = creditsDelta;
            this.contractsCompleted = contractsCompleted;
            this.requestKind = requestKind;
            this.reasonCode = Code(reasonCode);
            // Only the double fields are clamped. For example, -3.5 becomes 0, NaN becomes 0
            // because NaN > 0 is false, and 12.0 stays 12.0. Long and int fields are stored
            // unchanged and may be negative.
            this.distanceM = Magnitude(distanceM);
            this.speedMps = Magnitude(speedMps);
            this.energyJ = Magnitude(energyJ);
            this.stunS = Magnitude(stunS);
            this.sectorId = sectorId;
        }

        public static PlayerActionEvent DockReady(uint stationId) =>
            new(PlayerActionKind.DockReady, stationId: stationId);

        public static PlayerActionEvent Docked(uint stationId) =>
            new(PlayerActionKind.Docked, stationId: stationId);

        public static PlayerActionEvent Undocked(uint stationId) =>
            new(PlayerActionKind.Undocked, stationId: stationId);

        public static PlayerActionEvent UndockComplete(uint stationId) =>
            new(PlayerActionKind.UndockComplete, stationId: stationId);

        public static PlayerActionEvent ContractAccepted(uint contractId) =>
            new(PlayerActionKind.ContractAccepted, contractId: contractId);

        public static PlayerActionEvent ContractAcceptRequested(uint contractId) =>
            new(PlayerActionKind.ContractAcceptRequested, contractId: contractId);

        /// <summary>
        /// creditsDelta is not clamped, so a negative payout delta passes through as given.
        /// </summary>
        public static PlayerActionEvent ContractPayout(long creditsDelta, int contractsCompleted) =>
            new(PlayerActionKind.ContractPayout,
                creditsDelta: creditsDelta,
                contractsCompleted: contractsCompleted);

        public static PlayerActionEvent FtueDone() =>
            new(PlayerActionKind.FtueDone);

        /// <summary>
        /// The resource id is trimmed, but amount is stored as given, including zero or negative.
        /// </summary>
        public static PlayerActionEvent ProjectContribution(int projectId, string resourceId, long amount) =>
            new(PlayerActionKind.ProjectContribution,
                projectId: projectId,
                resourceId: resourceId,
                amount: amount);

        public static PlayerActionEvent ProjectLaunched(int projectId) =>
            new(PlayerActionKind.ProjectLaunched, projectId: projectId);

        public static PlayerActionEvent ContractFailed(uint contractId, string reasonCode) =>
            new(PlayerActionKind.ContractFailed, contractId: contractId, reasonCode: reasonCode);

        public static PlayerActionEvent ActionRejected(uint requestKind, string reasonCode) =>
            new(PlayerActionKind.ActionRejected, requestKind: requestKind, reasonCode: reasonCode);

        /// <summary>
        /// sectorId defaults to 0 when the caller has no sector. The distance and speed pass
        /// through Magnitude.
        /// </summary>
        public static PlayerActionEvent DockBrakePrompt(uint stationId, double distanceM,
                double speedMps, int sectorId = 0) =>
            new(PlayerActionKind.DockBrakePrompt,
                stationId: stationId,
                distanceM: distanceM,
                speedMps: speedMps,
                sectorId: sectorId);

        /// <summary>
        /// Both values are clamped, so a collision with NaN energy is recorded as 0 J.
        /// </summary>
        public static PlayerActionEvent Collision(double energyJ, double stunS) =>
            new(PlayerActionKind.Collision, energyJ: energyJ, stunS: stunS);

        public static PlayerActionEvent WorldEntered(int sectorId) =>
            new(PlayerActionKind.WorldEntered, sectorId: sectorId);

        public static PlayerActionEvent DockRequested(uint stationId) =>
            new(PlayerActionKind.DockRequested, stationId: stationId);

        public static PlayerActionEvent DockingStarted(uint stationId) =>
            new(PlayerActionKind.DockingStarted, stationId: stationId);

        public static PlayerActionEvent UndockRequested(uint stationId) =>
            new(PlayerActionKind.UndockRequested, stationId: stationId);

        public static PlayerActionEvent CommZoneLeft(uint stationId, int sectorId = 0) =>
            new(PlayerActionKind.CommZoneLeft, stationId: stationId, sectorId: sectorId);

        // F2 proof: kind обязателен, ship/sequence/stage — необязательные.
        public static PlayerActionEvent F2(PlayerActionKind kind, string text,
                string ship = "", ulong sequence = 0UL, int stage = 0) =>
            new(kind, resourceId: ship, reasonCode: text,
                f2Sequence: sequence, f2Stage: stage);

        // Недостижимые значения вырождают kind в пустое имя: одно место правды
        // про JSONL-представление, ноль вторых таблиц на потребителе.
        public string JournalName => JournalNameOf(Kind);

        /// <summary>
        /// Normalises every text field in one place, so equality checks on ResourceId and
        /// ReasonCode need no trimming by consumers.
        /// </summary>
        static string Code(string value) =>
            string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

        /// <summary>
        /// The explicit infinity check is needed because +Infinity passes the &gt; 0 test.
        /// -Infinity and NaN fail it on their own.
        /// </summary>
        static double Magnitude(double value) =>
            value > 0d && !double.IsPositiveInfinity(value) ? value : 0d;

        /// <summary>
        /// Every named kind maps to one fixed snake_case string. None and any value not listed fall
        /// to the empty string.
        /// </summary>
        public static string JournalNameOf(PlayerActionKind kind) {
            switch (kind) {
                case PlayerActionKind.DockReady: return "dock_ready";
                case PlayerActionKind.Docked: return "docked";
                case PlayerActionKind.Undocked: return "undocked";
                case PlayerActionKind.ContractAccepted: return "contract_accepted";
                case PlayerActionKind.ContractPayout: return "contract_payout";
                case PlayerActionKind.FtueDone: return "ftue_done";
                case PlayerActionKind.ProjectContribution: return "project_contribution";
                case PlayerActionKind.ProjectLaunched: return "project_launched";
                case PlayerActionKind.ContractFailed: return "contract_failed";
                case PlayerActionKind.ActionRejected: return "action_rejected";
                case PlayerActionKind.DockBrakePrompt: return "dock_brake_prompt";
                case PlayerActionKind.Collision: return "collision";
                case PlayerActionKind.WorldEntered: return "world_entered";
                case PlayerActionKind.ContractAcceptRequested: return "contract_accept_requested";
                case PlayerActionKind.DockRequested: return "dock_requested";
                case PlayerActionKind.DockingStarted: return "docking_started";
                case PlayerActionKind.UndockRequested: return "undock_requested";
                case PlayerActionKind.CommZoneLeft: return "comm_zone_left";
                case PlayerActionKind.F2Transition: return "f2_transition";
                case PlayerActionKind.F2ServiceApplied: return "f2_service_applied";
                case PlayerActionKind.F2InsuranceApplied: return "f2_insurance_applied";
                case PlayerActionKind.F2FuelLow: return "f2_fuel_low";
                case PlayerActionKind.F2EnergyLow: return "f2_energy_low";
                case PlayerActionKind.UndockComplete: return "undock_complete";
                default: return string.Empty;
            }
        }
    }

    /// <summary>
    /// Шина действий игрока: один шов — и локальная логика отклика по
    /// <see cref="ActionOccurred"/>, и журнал клиента.
    /// </summary>
    public sealed class PlayerActionEventHub : IPlayerActionEventSource {
        /// <summary>
        /// Backing field for Shared, created on first read.
        /// </summary>
        static PlayerActionEventHub shared;

        public event Action<PlayerActionEvent> ActionOccurred;

        public static PlayerActionEventHub Shared => shared ?? (shared = new PlayerActionEventHub());

        /// <summary>
        /// Lets tests install their own hub. Setting null makes the next Shared read create a new
        /// one.
        /// </summary>
        internal static void SetSharedForTests(PlayerActionEventHub value) => shared = value;

        /// <summary>
        /// Runs when Unity registers subsystems at play start, so a hub and its subscribers from an
        /// earlier session are not reused.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => shared = null;

        public void Publish(PlayerActionEvent evt) {
            // None is dropped before any handler runs, so a default-initialised event never
            // reaches the journal.
            if (evt.Kind == PlayerActionKind.None) {
                return;
            }

            // The delegate is read once, so subscribing or unsubscribing inside a handler does not
            // change who receives this event.
            var handlers = ActionOccurred;
            if (handlers == null) {
                return;
            }

            // Handlers run one by one in subscription order. Calling the multicast delegate
            // directly would abort the remaining handlers at the first exception.
            foreach (var handler in handlers.GetInvocationList()) {
                try {
                    ((Action<PlayerActionEvent>)handler).Invoke(evt);
                } catch (Exception exception) {
                    // The exception is logged, not rethrown, so Publish returns normally and later
                    // handlers still receive the event.
                    UnityEngine.Debug.LogException(exception);
                }
            }
        }
    }
}
