/*
 * Projects the server's latest player session snapshot into read-only state the client reads, and
 * never edits that state locally. Apply replaces every projected branch wholesale from one
 * snapshot. It turns the wallet, cargo and cosmetic branches into the small view types declared
 * here, clones most proto branches, maps the location state through LocationStateMapper, and then
 * raises Changed once. Reset returns everything to the pre-snapshot defaults and also raises
 * Changed. RaiseError leaves the state untouched and only forwards a server error to two events. A
 * few client-side flags (FleetStatus, FleetSwitchPending, SessionNotice) are set from outside, and
 * only Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.Session {
    /// <summary>
    /// Кошелёк текущего пилота — проекция ветви Wallet снимка PlayerSessionSnapshot.
    /// </summary>
    public readonly struct PlayerWallet {
        /// <summary>
        /// The default value, all zeros, is what Apply stores when the snapshot has no wallet
        /// branch, and what Reset stores.
        /// </summary>
        public long CreditsBalance { get; }
        public long CreditsReservedDeposit { get; }
        public int ContractsCompletedTotal { get; }

        public PlayerWallet(long creditsBalance, long creditsReservedDeposit, int contractsCompletedTotal) {
            CreditsBalance = creditsBalance;
            CreditsReservedDeposit = creditsReservedDeposit;
            ContractsCompletedTotal = contractsCompletedTotal;
        }
    }

    /// <summary>
    /// Трюм активного корабля — read-only вид ветви CargoHold снимка
    /// PlayerSessionSnapshot. Отсутствующая ветвь означает <see cref="Empty"/>,
    /// а не провал на сервере.
    /// </summary>
    public sealed class PlayerCargoHold {
        /// <summary>
        /// One shared empty dictionary backs Empty. It is exposed only as IReadOnlyDictionary, so
        /// callers cannot add to it through Contents.
        /// </summary>
        static readonly Dictionary<string, float> NoContents = new();
        public static readonly PlayerCargoHold Empty = new(0f, 0f, NoContents);

        public float CapacityScu { get; }
        public float UsedScu { get; }
        public IReadOnlyDictionary<string, float> Contents { get; }

        /// <summary>
        /// The constructor is private, so instances come only from Empty or FromProto.
        /// </summary>
        PlayerCargoHold(float capacityScu, float usedScu, Dictionary<string, float> contents) {
            CapacityScu = capacityScu;
            UsedScu = usedScu;
            Contents = contents;
        }

        /// <summary>
        /// null или трюм без отсека → <see cref="Empty"/>; иначе занятый объём —
        /// сумма содержимого отсека.
        /// </summary>
        public static PlayerCargoHold FromProto(CargoHoldProto proto) {
            // The null-conditional access folds both a missing proto and a proto without a bay
            // into the Empty path.
            var bay = proto?.Bay;
            if (bay == null) {
                return Empty;
            }

            var byName = new Dictionary<string, float>(bay.Contents.Count);
            var used = 0f;
            foreach (var kv in bay.Contents) {
                // Indexer assignment rather than Add, so a repeated key overwrites instead of
                // throwing.
                byName[kv.Key] = kv.Value;
                // UsedScu is computed from the contents, not read from the server. For example,
                // {ore: 2.5, ice: 1.0} gives used = 3.5. Capacity comes from the bay and is not
                // compared with used.
                used += kv.Value;
            }

            return new PlayerCargoHold(bay.CapacityScu, used, byName);
        }
    }

    /// <summary>
    /// Field-for-field value copy of one wear stamp proto; no value is converted or range-checked.
    /// </summary>
    public readonly struct ShipWearStampView {
        public ShipWearStampView(ulong sequence, uint u, uint v, uint kind,
                                uint angularSize, uint severity, uint tangent, uint seed) {
            Sequence = sequence;
            U = u;
            V = v;
            Kind = kind;
            AngularSize = angularSize;
            Severity = severity;
            Tangent = tangent;
            Seed = seed;
        }

        public ulong Sequence { get; }
        public uint U { get; }
        public uint V { get; }
        public uint Kind { get; }
        public uint AngularSize { get; }
        public uint Severity { get; }
        public uint Tangent { get; }
        public uint Seed { get; }
    }

    public sealed class ShipCosmeticStateView {
        /// <summary>
        /// Shared read-only empty list, so every view without stamps reuses it instead of
        /// allocating.
        /// </summary>
        static readonly System.Collections.ObjectModel.ReadOnlyCollection<ShipWearStampView> NoStamps = Array.AsReadOnly(Array.Empty<ShipWearStampView>());
        public static readonly ShipCosmeticStateView Empty = new(string.Empty, string.Empty, 0, 0, NoStamps);

        ShipCosmeticStateView(string shipInstanceId, string hullId, ulong revision,
                            ulong lastSequence, IReadOnlyList<ShipWearStampView> stamps) {
            ShipInstanceId = shipInstanceId;
            HullId = hullId;
            Revision = revision;
            LastSequence = lastSequence;
            Stamps = stamps;
        }

        public string ShipInstanceId { get; }
        public string HullId { get; }
        public ulong Revision { get; }
        public ulong LastSequence { get; }
        public IReadOnlyList<ShipWearStampView> Stamps { get; }

        /// <summary>
        /// Precondition: proto is non-null, because Stamps is read without a null check. The store
        /// always passes either a clone or a fresh proto. Null id strings become empty.
        /// </summary>
        internal static ShipCosmeticStateView FromProto(ShipCosmeticStateProto proto) {
            if (proto.Stamps.Count == 0) {
                return new ShipCosmeticStateView(
                    proto.ShipInstanceId ?? string.Empty,
                    proto.HullId ?? string.Empty,
                    proto.Revision,
                    proto.LastSequence,
                    NoStamps);
            }

            // Stamps are copied into a new array wrapped read-only, so the view keeps no reference
            // to the proto's repeated field.
            var stamps = new ShipWearStampView[proto.Stamps.Count];
            for (var index = 0; index < proto.Stamps.Count; index++) {
                var stamp = proto.Stamps[index];
                stamps[index] = new ShipWearStampView(
                    stamp.Sequence, stamp.U, stamp.V, stamp.Kind,
                    stamp.AngularSize, stamp.Severity, stamp.Tangent, stamp.Seed);
            }

            return new ShipCosmeticStateView(
                proto.ShipInstanceId ?? string.Empty,
                proto.HullId ?? string.Empty,
                proto.Revision,
                proto.LastSequence,
                Array.AsReadOnly(stamps));
        }
    }

    /// <summary>
    /// Хранит последний снимок PlayerSessionSnapshot от сервера. Локальное
    /// состояние — проекция снимка, а не отдельная локальная копия: кошелёк и
    /// активный контракт меняются только со следующим снимком.
    /// </summary>
    public sealed class PlayerSessionStore {
        /// <summary>
        /// Shared empty lists, assigned whenever a snapshot's repeated field is empty, and by
        /// Reset.
        /// </summary>
        static readonly IReadOnlyList<ContractCardProto> EmptyCards = Array.Empty<ContractCardProto>();
        static readonly IReadOnlyList<RestorationProjectProto> EmptyProjects = Array.Empty<RestorationProjectProto>();

        public IReadOnlyList<FleetShipProto> Fleet { get; private set; } = Array.Empty<FleetShipProto>();
        public string ActiveShipInstanceId { get; private set; } = string.Empty;
        public InsurancePreviewProto InsurancePreview { get; private set; }
        /// <summary>
        /// Both of these have public setters that raise no Changed. Apply never touches them, so
        /// they survive snapshots until Reset.
        /// </summary>
        public bool FleetSwitchPending { get; set; }
        public string SessionNotice { get; set; } = string.Empty;

        string fleetStatus = string.Empty;
        public string FleetStatus {
            get => fleetStatus;
            set {
                // Changed fires only on a real change by string equality, so writing the same
                // status twice does not notify twice.
                if (fleetStatus == value) return;
                fleetStatus = value;
                Changed?.Invoke();
            }
        }
        public PlayerWallet Wallet { get; private set; }
        public PlayerCargoHold CargoHold { get; private set; } = PlayerCargoHold.Empty;
        public ActiveContractProto ActiveContract { get; private set; }
        public IReadOnlyList<ContractCardProto> AvailableContracts { get; private set; } = EmptyCards;
        public IReadOnlyList<RestorationProjectProto> RestorationProjects { get; private set; } = EmptyProjects;
        public int CurrentProjectId { get; private set; }
        public CurrentTargetProto CurrentTarget { get; private set; }
        public UndockHeadingResultProto UndockHeadingResult { get; private set; }
        public WorldDirectoryProto WorldDirectory { get; private set; }
        /// <summary>
        /// Private clone of the cosmetics proto that the ShipCosmetics view is built from. Both
        /// Apply and Reset keep it non-null.
        /// </summary>
        ShipCosmeticStateProto shipCosmetics = new();
        public ShipCosmeticStateView ShipCosmetics { get; private set; } = ShipCosmeticStateView.Empty;
        public LocationState LocationState { get; private set; }
        /// <summary>
        /// False both when the snapshot had no LocationContext and when its state value was
        /// unknown. In both cases LocationState reads InFlight.
        /// </summary>
        public bool HasKnownLocationState { get; private set; }
        public uint StationIdOrZero { get; private set; }
        public double EnteredStateAtMs { get; private set; }
        public string PilotName { get; private set; } = string.Empty;
        public bool IsInFtue { get; private set; }
        /// <summary>
        /// Tells the untouched defaults apart from a real snapshot. Only Apply sets it true, and
        /// Reset sets it back to false.
        /// </summary>
        public bool HasReceivedSnapshot { get; private set; }

        /// <summary>
        /// Optional sink for warnings. With null, unknown location states still fall back to
        /// InFlight, just silently.
        /// </summary>
        readonly Action<string> warn;

        public PlayerSessionStore(Action<string> warn = null) =>
            this.warn = warn;

        public event Action Changed;

        public event Action<ClientErrorProto> ErrorReceived;

        public event Action<uint> RequestRejected;

        /// <summary>
        /// A null snapshot is ignored with no Changed. Otherwise no field is merged with the
        /// previous snapshot, and Changed is raised only after every field is written, so handlers
        /// never see a half-applied mix.
        /// </summary>
        public void Apply(PlayerSessionSnapshotProto snapshot) {
            if (snapshot == null) {
                return;
            }
            // Отсутствующие ветви дают пустые значения, а не провал на сервере.
            Wallet = snapshot.Wallet is { } wallet
                ? new PlayerWallet(wallet.CreditsBalance, wallet.CreditsReservedDeposit, wallet.ContractsCompletedTotal)
                : default;
            // A missing CargoHold branch becomes PlayerCargoHold.Empty through FromProto.
            CargoHold = PlayerCargoHold.FromProto(snapshot.CargoHold);
            // A fresh list of cloned ships is built even when the fleet is empty, unlike the
            // contract and project lists below.
            var fleet = new List<FleetShipProto>();
            foreach (var ship in snapshot.Fleet) {
                fleet.Add(ship.Clone());
            }

            Fleet = fleet;
            ActiveShipInstanceId = snapshot.ActiveShipInstanceId;
            InsurancePreview = snapshot.InsurancePreview?.Clone();
            // The active contract is stored as received, without Clone, unlike the neighbouring
            // branches.
            ActiveContract = snapshot.ActiveContract;
            // Пустое repeated-поле — общий пустой список.
            AvailableContracts = snapshot.AvailableContracts.Count == 0
                ? EmptyCards
                : new List<ContractCardProto>(snapshot.AvailableContracts);
            // Each restoration project is cloned, so later edits to the snapshot do not reach the
            // stored list.
            if (snapshot.RestorationProjects.Count == 0) {
                RestorationProjects = EmptyProjects;
            } else {
                var restorationProjects = new List<RestorationProjectProto>(snapshot.RestorationProjects.Count);
                foreach (var project in snapshot.RestorationProjects) {
                    restorationProjects.Add(project.Clone());
                }

                RestorationProjects = restorationProjects;
            }
            CurrentProjectId = snapshot.CurrentProjectId;
            CurrentTarget = snapshot.CurrentTarget?.Clone();
            UndockHeadingResult = snapshot.UndockHeadingResult?.Clone();
            WorldDirectory = snapshot.WorldDirectory?.Clone();
            // A missing cosmetics branch becomes an empty proto, which keeps FromProto's non-null
            // precondition.
            shipCosmetics = snapshot.ShipCosmetics?.Clone() ?? new ShipCosmeticStateProto();
            ShipCosmetics = ShipCosmeticStateView.FromProto(shipCosmetics);
            // Нет LocationContext — InFlight без известного состояния;
            // неизвестное значение — тоже InFlight, с предупреждением.
            var locationContext = snapshot.LocationContext;
            // Set before the branch, so a missing context gives 0.
            EnteredStateAtMs = locationContext?.EnteredStateAtMs ?? 0;
            if (locationContext == null) {
                LocationState = LocationState.InFlight;
                HasKnownLocationState = false;
                StationIdOrZero = 0;
            } else {
                // For example, raw 2 yields Docked with known true, while raw 7 yields InFlight
                // with known false plus the warning below.
                LocationState = LocationStateMapper.FromWire(locationContext.State, out var knownState);
                HasKnownLocationState = knownState;
                if (!knownState) {
                    warn?.Invoke($"[PlayerSessionStore] неизвестный LocationContext.state={locationContext.State} " +
                                 "— fallback InFlight (forward-compat, сервер новее клиента)");
                }

                // The station id is taken as sent even when the state value was unknown.
                StationIdOrZero = locationContext.StationIdOrZero;
            }
            PilotName = snapshot.PilotName ?? string.Empty;
            IsInFtue = snapshot.IsInFtue;
            HasReceivedSnapshot = true;
            Changed?.Invoke();
        }

        /// <summary>
        /// A null error is ignored. Otherwise ErrorReceived fires first, then RequestRejected with
        /// only the request kind. Store state is not changed.
        /// </summary>
        public void RaiseError(ClientErrorProto error) {
            if (error == null) {
                return;
            }
            ErrorReceived?.Invoke(error);
            RequestRejected?.Invoke(error.RequestKind);
        }

        /// <summary>
        /// Clears everything Apply sets plus the externally set flags, then raises Changed once.
        /// </summary>
        public void Reset() {
            Fleet = Array.Empty<FleetShipProto>();
            ActiveShipInstanceId = string.Empty;
            InsurancePreview = null;
            // The backing field is written directly, so the FleetStatus setter does not raise an
            // extra Changed before the final one.
            fleetStatus = string.Empty;
            FleetSwitchPending = false;
            SessionNotice = string.Empty;
            Wallet = default;
            CargoHold = PlayerCargoHold.Empty;
            ActiveContract = null;
            AvailableContracts = EmptyCards;
            RestorationProjects = EmptyProjects;
            CurrentProjectId = 0;
            CurrentTarget = null;
            UndockHeadingResult = null;
            WorldDirectory = null;
            shipCosmetics = new ShipCosmeticStateProto();
            ShipCosmetics = ShipCosmeticStateView.Empty;
            LocationState = LocationState.InFlight;
            HasKnownLocationState = false;
            StationIdOrZero = 0;
            EnteredStateAtMs = 0;
            PilotName = string.Empty;
            IsInFtue = false;
            HasReceivedSnapshot = false;
            Changed?.Invoke();
        }
    }
}
