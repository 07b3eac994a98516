/*
 * Keeps one current world-object selection (a gate, station or platform in the current sector) for
 * the flight HUD and publishes it through Snapshot and the Changed event. Each frame, Update
 * rebuilds the candidate list from the render store, keeping only objects that have exactly one
 * live view under worldViewsRoot. RefreshSelection then keeps a still-visible explicit pick, or
 * else tries the server navigation target, then the nearest station in communication range, then
 * the previously selected station. Mouse clicks, touch taps and the pilot's target-cycle event all
 * end in SelectView. A queued personal-mode hint is replayed only while the ship, control version,
 * sector and route baseline match the applied snapshot context; sector changes, new flight
 * episodes and server target changes can cancel it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ALRALOR.Input;
using ALRALOR.Network;
using ALRALOR.Network.Personal;
using ALRALOR.Network.Project;
using ALRALOR.Network.Session;
using ALRALOR.Network.World;
using ALRALOR.Physics;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Restoration;
using ALRALOR.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace ALRALOR.Game
{
    /// <summary>
    /// Initialize resets the tracking flags but not a pending personal restore, and Subscribe keeps
    /// event hooks per instance.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WorldObjectSelectionController : MonoBehaviour,
        IWorldObjectSelectionSource
    {
        /// <summary>
        /// View ids are these bases plus an object id. For example, a station with Id 5 is looked
        /// up as FirstStationViewId + 5, and CollectCandidates, TryFindStation and
        /// TryAutomaticStation must use the same sum. The platform uses its base unchanged.
        /// </summary>
        private const uint FirstStationViewId = 0xF0000000u;
        private const uint PlatformViewId = 0xF1000000u;
        private const uint FirstGateViewId = 0xF3000000u;

        [SerializeField] private NetworkBootstrap networkBootstrap;
        [SerializeField] private UiToolkitRootSwitcher uiOwnership;
        [SerializeField] private PilotInputController pilot;
        [SerializeField] private Camera worldCamera;
        [SerializeField] private Transform worldViewsRoot;

        // 0.27.8: допуск щелчка мышью по объекту мира, ед. полотна HUD, при
        // двух условиях: экранный луч мимо всех объектов и проекция объекта
        // ближе допуска. Ноль или меньше — выключено: щелчок только по
        // попаданию луча. Допуск касания приходит вместе с касанием.
        [Tooltip("Допуск щелчка мышью по объекту мира, ед. полотна HUD (0.27.8): луч мимо всех объектов — " +
            "выбирается объект, чья проекция ближе допуска, как у касания (допуск касания — tapTolerance " +
            "раскладки, 48). Дальняя станция на экране — несколько пикселей, и без допуска щелчок по ней почти всегда мимо.")]
        [SerializeField] [Min(0f)] private float mouseClickTolerance = 32f;

        /// <summary>
        /// Rebuilt from scratch by CollectCandidates, holding at most one entry per view id and
        /// sorted by view id; CycleSelection relies on that order.
        /// </summary>
        private readonly List<ALRALOR.Network.World.WorldObjectSelectionSnapshot> candidates = new List<ALRALOR.Network.World.WorldObjectSelectionSnapshot>();
        /// <summary>
        /// Last server target address seen by RefreshSelection; TargetChanged compares against it,
        /// and only RefreshSelection updates it.
        /// </summary>
        private bool previousHasTarget;
        private NavigationTargetKind previousTargetKind;
        private int previousTargetSector;
        private string previousTargetKey = string.Empty;
        /// <summary>
        /// False means the next RefreshSelection records the server target as a baseline instead of
        /// treating it as a change.
        /// </summary>
        private bool sawServerTarget;
        /// <summary>
        /// True after SelectView or a manual restored hint; such a pick survives only while its key
        /// is still a candidate.
        /// </summary>
        private bool explicitSelection;
        /// <summary>
        /// Sector id seen on the last RefreshSelection, 0 when there is no render store;
        /// ReadServerTarget reports nothing while it is 0.
        /// </summary>
        private int observedSector;
        /// <summary>
        /// Key last reported through the select:auto journal event; empty means no automatic
        /// selection has been reported since the last reset.
        /// </summary>
        private string journaledAutoKey = string.Empty;
        /// <summary>
        /// Baseline for ObserveLocationEpisode; false means the next known location state is only
        /// recorded, not treated as a change.
        /// </summary>
        private bool sawLocation;
        private LocationState observedLocation;
        private double observedLocationEnteredAtMs;
        /// <summary>
        /// The instances whose events are actually hooked, so Unsubscribe detaches from them even
        /// after the serialized fields are reassigned.
        /// </summary>
        private PilotInputController subscribedPilot;
        private NetworkBootstrap subscribedBootstrap;
        /// <summary>
        /// Hint waiting to be applied. While restoredContext is null it has not yet matched a
        /// context; once set, a restore is in progress. personalRestoreClaimed makes the launch
        /// coordinator be asked only once.
        /// </summary>
        private PersonalSelectionHint pendingPersonalSelection;
        private ControlContextProto restoredContext;
        private bool personalRestoreClaimed;

        /// <summary>
        /// Default means no selection; it is replaced only through SetSelection.
        /// </summary>
        public WorldObjectSelectionSnapshot Snapshot { get; private set; }
        /// <summary>
        /// Raised only when one of the six fields compared in SetSelection differs, which includes
        /// a change of plane position.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Stricter than InteractionPresentationAllowed: during Docking the HUD shows the selection
        /// but input is ignored. PlayerSession is read only after the presentation check has proved
        /// it non-null.
        /// </summary>
        public bool InteractionInputAllowed
        {
            get
            {
                return InteractionPresentationAllowed && networkBootstrap.PlayerSession.LocationState == LocationState.InFlight;
            }
        }

        public bool InteractionPresentationAllowed
        {
            get
            {
                // Checked in this order so that a null bootstrap or session is never dereferenced;
                // nothing is allowed before the first session snapshot.
                if (!isActiveAndEnabled || networkBootstrap == null || networkBootstrap.PlayerSession == null ||
                    !networkBootstrap.PlayerSession.HasReceivedSnapshot)
                {
                    return false;
                }
                LocationState state = networkBootstrap.PlayerSession.LocationState;
                // Requires the flight HUD to be active under a plan that does not use UI Toolkit.
                return (state == LocationState.InFlight || state == LocationState.Docking) &&
                    uiOwnership != null && uiOwnership.CurrentPlan.FlightHudActive && !uiOwnership.CurrentPlan.UsesUiToolkit;
            }
        }

        /// <summary>
        /// Unsubscribing first detaches events from the old pilot and bootstrap before the fields
        /// are replaced. The flags are cleared so that the next refresh records the server target
        /// and location as first observations.
        /// </summary>
        public void Initialize(NetworkBootstrap bootstrap, UiToolkitRootSwitcher ui,
            PilotInputController input, Camera camera, Transform viewsRoot)
        {
            Unsubscribe();
            networkBootstrap = bootstrap;
            uiOwnership = ui;
            pilot = input;
            worldCamera = camera;
            worldViewsRoot = viewsRoot;
            sawServerTarget = false;
            explicitSelection = false;
            observedSector = 0;
            sawLocation = false;
            Subscribe();
            RefreshSelection();
            // The selection picked during initialization becomes the journal reference, so it is
            // not reported as an automatic change on the next frame.
            MarkJournalReference();
        }

        /// <summary>
        /// Subscribe is also called from Start and Initialize; the check in Subscribe makes the
        /// repeated calls harmless.
        /// </summary>
        private void OnEnable() { Subscribe(); }

        private void Start()
        {
            Subscribe();
            RefreshSelection();
            MarkJournalReference();
        }

        private void OnDisable() { Unsubscribe(); }

        private void Subscribe()
        {
            // Already hooked to these exact instances, so nothing is added; this prevents
            // duplicate handlers from OnEnable, Start and Initialize.
            if (subscribedPilot == pilot && subscribedBootstrap == networkBootstrap)
            {
                return;
            }

            Unsubscribe();
            subscribedPilot = pilot;
            if (subscribedPilot != null)
            {
                subscribedPilot.TargetCycleRequested += CycleSelection;
            }

            subscribedBootstrap = networkBootstrap;
            if (subscribedBootstrap != null)
            {
                subscribedBootstrap.SectorChanged += OnControlContextChanged;
            }
        }

        /// <summary>
        /// Fires on the bootstrap's sector change. Only a restore that has already accepted a
        /// context is cancelled, so a hint still waiting for its context survives. observedSector
        /// is left for RefreshSelection to update.
        /// </summary>
        private void OnControlContextChanged(int sectorId)
        {
            if (restoredContext != null)
            {
                CancelPersonalRestore();
            }
            explicitSelection = false;
            sawServerTarget = false;
            sawLocation = false;
            SetSelection(default);
        }

        /// <summary>
        /// Uses the pilot that PilotInputController reports as active, not this component's pilot
        /// field.
        /// </summary>
        internal static bool MouseClickReclaimsCapture()
        {
            return MouseClickReclaimsCapture(PilotInputController.ActivePilot);
        }

        internal static bool MouseClickReclaimsCapture(PilotInputController pilot)
        {
            // 0.27.2: при курсоре отпущенном щелчок — действие интерфейса, не
            // охват курса.
            return pilot != null && pilot.MouseCaptureHintWanted;
        }

        /// <summary>
        /// The references are cleared even when they were already null, so the equality check in
        /// Subscribe sees a fresh state.
        /// </summary>
        private void Unsubscribe()
        {
            if (subscribedPilot != null)
            {
                subscribedPilot.TargetCycleRequested -= CycleSelection;
            }
            subscribedPilot = null;
            if (subscribedBootstrap != null)
            {
                subscribedBootstrap.SectorChanged -= OnControlContextChanged;
            }
            subscribedBootstrap = null;
        }

        /// <summary>
        /// Order matters: refresh first, then journal the automatic pick, then handle touch and
        /// mouse input against the refreshed candidates.
        /// </summary>
        private void Update()
        {
            RefreshSelection();
            JournalAutomaticSelection();
            TouchTap tap = default;
            // TryConsumeTap runs first, so a tap is consumed even when interaction is not allowed
            // or the device is not in touch mode; such taps are dropped, not kept for later.
            if (TouchInputHub.TryConsumeTap(out tap) && InteractionInputAllowed &&
                TouchInputHub.DeviceMode == InputDeviceMode.Touch &&
                SelectAtTouchPoint(tap.ScreenPoint, tap.ScreenTolerance))
            {
                TouchInputHub.RaiseJournalEvent("select:touch:" + Snapshot.WorldObjectKey);
            }

            // 0.25.17: InteractionInputAllowed закрывает Action mode (UI Toolkit
            // владелец ввода) — независимо от TouchInputHub.MouseActionsBlocked
            // (касания поглощают и другие состояния полёта).
            if (!InteractionInputAllowed ||
                TouchInputHub.MouseActionsBlocked || MouseClickReclaimsCapture() ||
                Mouse.current == null || !Mouse.current.leftButton.wasPressedThisFrame)
            {
                return;
            }
            // The pointer is over an EventSystem object, so the click belongs to the UI and no
            // world selection happens.
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
            {
                return;
            }

            // Journaled before the hit test, so a click that selects nothing is still recorded.
            TouchInputHub.RaiseJournalEvent("select");
            SelectNearScreenPoint(
                Mouse.current.position.ReadValue(), MouseClickToleranceScreen());
        }

        /// <summary>
        /// Public and also called from CycleSelection and SelectNavigationTarget, so it must stay
        /// safe to call several times within one frame.
        /// </summary>
        public void RefreshSelection()
        {
            // The claim is taken on the first frame the coordinator reports any mode, even a
            // non-personal one, so the coordinator is never asked again.
            if (!personalRestoreClaimed)
            {
                GameLaunchCoordinator personalCoordinator = GameLaunchCoordinator.ResolveOwner();
                if (personalCoordinator != null && personalCoordinator.ActiveMode.HasValue)
                {
                    personalRestoreClaimed = true;
                    if (personalCoordinator.ActiveMode == GameWorldMode.Personal)
                    {
                        QueuePersonalSelectionRestore(personalCoordinator.TakePersonalSelectionRestore());
                    }
                }
            }
            // Candidates are rebuilt before every lookup below, so all matches use this frame's
            // live views.
            CollectCandidates();
            int sector = networkBootstrap == null || networkBootstrap.RenderStore == null ? 0 : networkBootstrap.RenderStore.CurrentSectorId;
            // For example, moving from sector 3 to 4 cancels an accepted restore, clears the
            // explicit pick and the selection, and forces the server target to be re-baselined. A
            // hint that has not yet been accepted stays pending and is then checked against the
            // new sector.
            if (sector != observedSector)
            {
                if (restoredContext != null)
                {
                    CancelPersonalRestore();
                }
                observedSector = sector;
                sawServerTarget = false;
                explicitSelection = false;
                SetSelection(default);
            }
            bool hasAddress = ReadServerTarget(out NavigationTargetAddress address);
            // A target in another sector yields an empty key. An empty key makes both
            // TryAutomaticProject and the keyed TryAutomaticStation fail, leaving only the distant
            // lookup.
            string serverTarget = hasAddress && address.SectorId == observedSector ? address.Key : string.Empty;
            // On the first observation only the baseline is recorded; a later change also cancels
            // an accepted restore.
            if (!sawServerTarget || TargetChanged(hasAddress, address))
            {
                if (sawServerTarget && restoredContext != null)
                {
                    CancelPersonalRestore();
                }
                sawServerTarget = true;
                previousHasTarget = hasAddress;
                previousTargetKind = hasAddress ? address.Kind : NavigationTargetKind.None;
                previousTargetSector = hasAddress ? address.SectorId : 0;
                previousTargetKey = hasAddress ? address.Key : string.Empty;
                // Смена цели сервера сбрасывает явный выбор.
                explicitSelection = false;
            }
            // Смена круга полёта открывает новый episode управления. Владелец
            // местоположения мог уже применить control_status к тому же номеру
            // сектора, из-за чего обычная RouteChanged граница не сработает.
            if (ObserveLocationEpisode())
            {
                explicitSelection = false;
                CancelPersonalRestore();
            }
            // This can set Snapshot and explicitSelection before the priority chain below. A
            // manual hint then survives through the explicit branch, while an automatic one can
            // still be replaced by the chain within this same call.
            TryRestorePersonalSelection();

            // Явный выбор живёт, пока объект видим; иначе первый корректный
            // активный объект маршрута, затем автоцель станции и прежде
            // выбранная станция.
            if (explicitSelection && Snapshot.HasSelection)
            {
                // The candidate copy is used so the plane position stays current; AsManual keeps
                // the manual flag on it.
                foreach (WorldObjectSelectionSnapshot snapshot in candidates)
                {
                    if (snapshot.WorldObjectKey == Snapshot.WorldObjectKey)
                    {
                        SetSelection(snapshot.AsManual());
                        return;
                    }
                }
            }
            explicitSelection = false;
            if (TryDestinationSelection(serverTarget, out WorldObjectSelectionSnapshot preferred))
            {
                SetSelection(preferred);
                return;
            }
            // A null key means any station qualifies, as opposed to the empty-key rejection inside
            // TryAutomaticStation.
            if (TryAutomaticStation(requiredKey: null, out WorldObjectSelectionSnapshot automaticStation))
            {
                SetSelection(automaticStation);
                return;
            }
            // Last fallback: keeps the previously selected station if it is still a candidate,
            // even when it is out of communication range.
            foreach (WorldObjectSelectionSnapshot snapshot in candidates)
            {
                if (snapshot.Kind == WorldObjectSelectionKind.Station &&
                    snapshot.WorldObjectKey == Snapshot.WorldObjectKey)
                {
                    SetSelection(snapshot);
                    return;
                }
            }
            SetSelection(default);
        }

        /// <summary>
        /// Tries a restoration project with the server key first, then a station with that key in
        /// range, then the resolved navigation point; the last step ignores serverTarget.
        /// </summary>
        private bool TryDestinationSelection(string serverTarget,
            out WorldObjectSelectionSnapshot result)
        {
            if (TryAutomaticProject(serverTarget, out result))
            {
                return true;
            }
            if (TryAutomaticStation(serverTarget, out result))
            {
                return true;
            }
            return TryDistantSelection(out result);
        }

        /// <summary>
        /// Drops the explicit pick and any restore so that RefreshSelection falls through to the
        /// server and automatic choices. It returns whether that produced any selection.
        /// </summary>
        public bool SelectNavigationTarget()
        {
            if (!InteractionInputAllowed)
            {
                return false;
            }
            CancelPersonalRestore();
            explicitSelection = false;
            RefreshSelection();
            return Snapshot.HasSelection;
        }

        /// <summary>
        /// Returns an empty string when there is no local ship state or no resolved point, and maps
        /// a null key to an empty one.
        /// </summary>
        private string NavigationPointKey()
        {
            if (networkBootstrap == null || !networkBootstrap.HasLocalShipState)
            {
                return string.Empty;
            }
            NavigationTargetPoint point = NavigationTargetCalculator.Resolve(
                networkBootstrap.PlayerSession, networkBootstrap.RenderStore, networkBootstrap.LocalShipPlanePosition);
            return point.HasPoint ? point.Key ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Takes the first candidate whose key equals the navigation point key. When that candidate
        /// is a station that is missing from the store or has a pending restoration object, the
        /// whole lookup fails instead of moving on to later candidates.
        /// </summary>
        private bool TryDistantSelection(out WorldObjectSelectionSnapshot result)
        {
            result = default;
            if (networkBootstrap == null || !networkBootstrap.HasLocalShipState)
            {
                return false;
            }
            NavigationTargetPoint point = NavigationTargetCalculator.Resolve(networkBootstrap.PlayerSession,
                networkBootstrap.RenderStore, networkBootstrap.LocalShipPlanePosition);
            if (!point.HasPoint)
            {
                return false;
            }
            foreach (WorldObjectSelectionSnapshot snapshot in candidates)
            {
                if (!string.Equals(snapshot.WorldObjectKey, point.Key, StringComparison.Ordinal))
                {
                    continue;
                }
                if (snapshot.Kind == WorldObjectSelectionKind.Station &&
                    (!TryFindStation(snapshot, out StationSnapshot station) ||
                    RestorationStationPresentation.TryGetPendingLogicalObjectId(
                        station.VisualProfile, out string logical)))
                {
                    return false;
                }
                result = snapshot.AsDistant();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches store stations by the same base-plus-id view id sum that CollectCandidates uses;
        /// non-station candidates never match.
        /// </summary>
        private bool TryFindStation(WorldObjectSelectionSnapshot candidate, out StationSnapshot station)
        {
            station = default;
            RenderSnapshotStore store = networkBootstrap == null ? null : networkBootstrap.RenderStore;
            if (store == null || candidate.Kind != WorldObjectSelectionKind.Station)
            {
                return false;
            }
            foreach (StationSnapshot snapshot in store.PeekStationSnapshots())
            {
                if (FirstStationViewId + snapshot.Id == candidate.ViewEntityId)
                {
                    station = snapshot;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Records the current automatic key as already reported; with an explicit pick the
        /// reference is empty.
        /// </summary>
        private void MarkJournalReference()
        {
            journaledAutoKey = explicitSelection ? string.Empty : Snapshot.WorldObjectKey;
        }

        /// <summary>
        /// Journals only a change to a non-empty automatic key. A change to an explicit or empty
        /// selection just resets the reference, so returning to the same automatic key later is
        /// journaled again.
        /// </summary>
        private void JournalAutomaticSelection()
        {
            string key = !explicitSelection && Snapshot.HasSelection ? Snapshot.WorldObjectKey : string.Empty;
            if (string.Equals(key, journaledAutoKey, StringComparison.Ordinal))
            {
                return;
            }
            journaledAutoKey = key;
            if (key.Length > 0)
            {
                TouchInputHub.RaiseJournalEvent("select:auto:" + key);
            }
        }

        /// <summary>
        /// Compares the session's location state and its entry timestamp with the last values seen.
        /// A repeated state with a new timestamp still counts as a change.
        /// </summary>
        private bool ObserveLocationEpisode()
        {
            PlayerSessionStore session = networkBootstrap == null ? null : networkBootstrap.PlayerSession;
            if (session == null || !session.HasReceivedSnapshot || !session.HasKnownLocationState)
            {
                return false;
            }
            LocationState before = observedLocation;
            LocationState state = session.LocationState;
            double entered = session.EnteredStateAtMs;
            // The first known state is only recorded, so startup never counts as a new episode.
            if (!sawLocation)
            {
                sawLocation = true;
                observedLocation = state;
                observedLocationEnteredAtMs = entered;
                return false;
            }
            if (state == observedLocation && entered == observedLocationEnteredAtMs)
            {
                return false;
            }
            observedLocation = state;
            observedLocationEnteredAtMs = entered;
            bool enteredDocked = state == LocationState.Docked;
            // Docked to InFlight returns true, while Docking to InFlight does not. The before
            // value is the last state observed here, which need not be the state the server passed
            // through immediately before.
            bool enteredFlight = state == LocationState.InFlight && before != LocationState.Docking;
            return enteredDocked || enteredFlight;
        }

        /// <summary>
        /// A null requiredKey accepts any station and an empty one fails at once. Stations with a
        /// pending restoration object are skipped, as are stations outside their communication
        /// radius. The nearest remaining station that has a matching candidate wins, and on equal
        /// distances the first one is kept.
        /// </summary>
        private bool TryAutomaticStation(string requiredKey,
            out WorldObjectSelectionSnapshot result)
        {
            result = default;
            if (requiredKey != null && requiredKey.Length == 0)
            {
                return false;
            }
            if (networkBootstrap == null || !networkBootstrap.HasLocalShipState ||
                networkBootstrap.RenderStore == null)
            {
                return false;
            }
            float best = float.PositiveInfinity;
            foreach (StationSnapshot station in networkBootstrap.RenderStore.PeekStationSnapshots())
            {
                if (RestorationStationPresentation.TryGetPendingLogicalObjectId(
                        station.VisualProfile, out _))
                {
                    continue;
                }
                float distance = Vector2.Distance(networkBootstrap.LocalShipPlanePosition, station.Position);
                if (!WithinRange(distance, station.CommunicationZoneRadiusM) || distance >= best)
                {
                    continue;
                }
                foreach (WorldObjectSelectionSnapshot candidate in candidates)
                {
                    if (candidate.Kind == WorldObjectSelectionKind.Station &&
                        candidate.ViewEntityId == FirstStationViewId + station.Id &&
                        (requiredKey == null || string.Equals(candidate.WorldObjectKey, requiredKey, StringComparison.Ordinal)))
                    {
                        best = distance;
                        result = candidate;
                        break;
                    }
                }
            }
            return result.HasSelection;
        }

        /// <summary>
        /// Needs a restoration project in the observed sector with this key and a candidate with
        /// the same key, of any kind, within the project's interaction range.
        /// </summary>
        private bool TryAutomaticProject(string key,
            out WorldObjectSelectionSnapshot result)
        {
            result = default;
            if (string.IsNullOrEmpty(key) || networkBootstrap == null ||
                !networkBootstrap.HasLocalShipState)
            {
                return false;
            }
            foreach (RestorationProjectProto project in networkBootstrap.PlayerSession.RestorationProjects)
            {
                if (project.WorldObjectKey != key || project.SectorId != observedSector)
                {
                    continue;
                }
                foreach (WorldObjectSelectionSnapshot candidate in candidates)
                {
                    if (candidate.WorldObjectKey == key &&
                        WithinRange(Vector2.Distance(networkBootstrap.LocalShipPlanePosition, candidate.PlanePosition),
                        project.InteractionRangeM))
                    {
                        result = candidate;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Range must be positive and finite and distance finite; the bound is inclusive. For
        /// example, a distance of 500 with a range of 500 passes, while any distance with a range
        /// of 0 fails.
        /// </summary>
        private static bool WithinRange(float distance, float range)
        {
            return range > 0 && !float.IsNaN(range) && !float.IsInfinity(range) &&
                !float.IsNaN(distance) && !float.IsInfinity(distance) && distance <= range;
        }

        /// <summary>
        /// Every successful path makes the object the selection. The navigation-point object is
        /// selected as the non-explicit navigation target when RefreshSelection lands on it;
        /// otherwise it becomes a manual pick.
        /// </summary>
        public bool SelectView(uint viewId)
        {
            if (!InteractionInputAllowed)
            {
                return false;
            }
            CancelPersonalRestore();
            CollectCandidates();
            foreach (WorldObjectSelectionSnapshot snapshot in candidates)
            {
                if (snapshot.ViewEntityId != viewId)
                {
                    continue;
                }
                // Объект текущей навигационной точки выбирается как цель
                // навигации, если она его и даёт.
                if (string.Equals(snapshot.WorldObjectKey, NavigationPointKey(), StringComparison.Ordinal))
                {
                    if (SelectNavigationTarget() &&
                        string.Equals(Snapshot.WorldObjectKey, snapshot.WorldObjectKey, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
                // The manual flag is set before SetSelection so that the next RefreshSelection
                // keeps this pick through the explicit branch.
                explicitSelection = true;
                SetSelection(snapshot.AsManual());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves to the candidate after the current key in view-id order, wrapping around. For
        /// example, with 3 candidates and the current one at index 2, the start is index 0; if the
        /// current key is absent, the start is also 0.
        /// </summary>
        public void CycleSelection()
        {
            if (!InteractionInputAllowed)
            {
                return;
            }
            RefreshSelection();
            if (candidates.Count == 0)
            {
                return;
            }
            int start = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].WorldObjectKey == Snapshot.WorldObjectKey)
                {
                    start = (i + 1) % candidates.Count;
                    break;
                }
            }
            // Going through SelectView makes the result a manual pick, unless it is the
            // navigation-point object that RefreshSelection itself chooses.
            SelectView(candidates[start].ViewEntityId);
        }

        /// <summary>
        /// Zero tolerance means only a direct ray hit can select.
        /// </summary>
        public bool SelectAtScreenPoint(Vector2 screenPosition)
        {
            return SelectNearScreenPoint(screenPosition, 0f);
        }

        // Допуск щелчка мышью, ед. полотна (канон HUD 0.27.8): база 1920x1080,
        // в экранные пиксели переводится по меньшему из масштабов камеры.
        private float MouseClickToleranceScreen()
        {
            if (worldCamera == null)
            {
                return 0f;
            }
            // For example, at 1280x720 the scale is about 0.667, so 32 becomes about 21.3 px. At
            // 2560x1080 the smaller scale is 1.0, giving 32 px.
            float scale = Mathf.Min(worldCamera.pixelWidth / 1920f, worldCamera.pixelHeight / 1080f);
            return scale > 0f ? Mathf.Max(0f, mouseClickTolerance) * scale : 0f;
        }

        /// <summary>
        /// The tolerance is passed through as given, in screen pixels, with no conversion.
        /// </summary>
        public bool SelectAtTouchPoint(Vector2 screenPosition, float screenTolerance)
        {
            return SelectNearScreenPoint(screenPosition, screenTolerance);
        }

        // 0.25.17: луч сквозь мир по границам Renderer'ов, без коллайдеров.
        // Ближайший объект под лучом выигрывает; иначе ближайшая проекция в
        // пределах допуска. 0.27.8: допуск и по мыши.
        private bool SelectNearScreenPoint(Vector2 screenPosition, float screenTolerance)
        {
            if (!InteractionInputAllowed || worldCamera == null || worldViewsRoot == null)
            {
                return false;
            }
            CollectCandidates();
            Ray ray = worldCamera.ScreenPointToRay(screenPosition);
            float bestRay = float.PositiveInfinity;
            uint bestRayView = 0;
            // Tests axis-aligned renderer bounds, so a hit can land in an empty corner of a
            // bounding box. The nearest hit across all candidates wins.
            foreach (WorldObjectSelectionSnapshot snapshot in candidates)
            {
                NetworkEntityView view = FindLiveView(snapshot.ViewEntityId);
                if (view == null)
                {
                    continue;
                }
                foreach (Renderer renderer in view.GetComponentsInChildren<Renderer>())
                {
                    if (!renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    if (renderer.bounds.IntersectRay(ray, out float distance) &&
                        distance >= 0f && distance < bestRay)
                    {
                        bestRay = distance;
                        bestRayView = snapshot.ViewEntityId;
                    }
                }
            }
            // The projection fallback runs only when no ray hit was found, and an infinite
            // tolerance is rejected.
            if (bestRayView == 0 && screenTolerance > 0f && !float.IsInfinity(screenTolerance))
            {
                bestRayView = NearestProjectedWithin(screenPosition, screenTolerance);
            }
            // A view id of 0 doubles as no hit.
            return bestRayView != 0 && SelectView(bestRayView);
        }

        /// <summary>
        /// Uses the view's transform position, not its bounds centre. Objects behind the camera (z
        /// at or below 0) are skipped, and a candidate must be strictly closer than the tolerance.
        /// </summary>
        private uint NearestProjectedWithin(Vector2 screenPosition, float tolerance)
        {
            float bestDistance = tolerance;
            uint bestView = 0;
            foreach (WorldObjectSelectionSnapshot snapshot in candidates)
            {
                NetworkEntityView view = FindLiveView(snapshot.ViewEntityId);
                if (view == null)
                {
                    continue;
                }
                Vector3 projected = worldCamera.WorldToScreenPoint(view.transform.position);
                if (projected.z <= 0f)
                {
                    continue;
                }
                float distance = Vector2.Distance(screenPosition, new Vector2(projected.x, projected.y));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestView = snapshot.ViewEntityId;
                }
            }
            return bestView;
        }

        /// <summary>
        /// Fails when the selected view is gone or when two active views share its id.
        /// </summary>
        public bool TryGetWorldPosition(out Vector3 position)
        {
            position = default;
            if (!Snapshot.HasSelection)
            {
                return false;
            }
            NetworkEntityView view = FindLiveView(Snapshot.ViewEntityId);
            if (view == null)
            {
                return false;
            }
            position = view.transform.position;
            return true;
        }

        public bool TryGetWorldBounds(out Bounds bounds)
        {
            bounds = default;
            return Snapshot.HasSelection && TryGetViewBounds(Snapshot.ViewEntityId, out bounds);
        }

        /// <summary>
        /// Searches only the candidates from the last collection, so only objects in the current
        /// sector that have a single live view are found.
        /// </summary>
        public bool TryGetObjectWorldBounds(string worldObjectKey, out Bounds bounds)
        {
            bounds = default;
            if (string.IsNullOrEmpty(worldObjectKey))
            {
                return false;
            }
            foreach (WorldObjectSelectionSnapshot candidate in candidates)
            {
                if (string.Equals(candidate.WorldObjectKey, worldObjectKey, StringComparison.Ordinal))
                {
                    return TryGetViewBounds(candidate.ViewEntityId, out bounds);
                }
            }
            return false;
        }

        // Единое измерение вида для TryGetWorldBounds и TryGetObjectWorldBounds:
        // оболочка только по включённым и активным Renderer'ам самого вида и
        // его детей.
        private bool TryGetViewBounds(uint viewId, out Bounds bounds)
        {
            bounds = default;
            NetworkEntityView view = FindLiveView(viewId);
            if (view == null)
            {
                return false;
            }
            bool any = false;
            foreach (Renderer renderer in view.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // The first renderer seeds the bounds so the default zero bounds at the origin are
                // never encapsulated.
                if (any)
                {
                    bounds.Encapsulate(renderer.bounds);
                }
                else
                {
                    bounds = renderer.bounds;
                }
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Adds gates, then stations, then the platform, then sorts by view id. With no store, a
        /// sector id of 0 or less, or no views root, the list stays empty. Keys are formatted with
        /// the invariant culture so they do not depend on the locale.
        /// </summary>
        private void CollectCandidates()
        {
            candidates.Clear();
            RenderSnapshotStore store = networkBootstrap == null ? null : networkBootstrap.RenderStore;
            if (store == null || store.CurrentSectorId <= 0 || worldViewsRoot == null)
            {
                return;
            }
            string sector = store.CurrentSectorId.ToString(CultureInfo.InvariantCulture);
            foreach (JumpGateSnapshot gate in store.PeekJumpGates())
            {
                Add(OnsiteProjectContext.GateWorldObjectKey(store.CurrentSectorId, gate.Id),
                    WorldObjectSelectionKind.Gate, FirstGateViewId + gate.Id, gate.Position);
            }
            foreach (StationSnapshot station in store.PeekStationSnapshots())
            {
                StationSnapshot captured = station;
                Add("station:" + sector + ":" + captured.Id.ToString(CultureInfo.InvariantCulture),
                    WorldObjectSelectionKind.Station, FirstStationViewId + captured.Id,
                    captured.Position);
            }
            PlatformSnapshot? platform = store.PeekPlatform();
            if (platform.HasValue)
            {
                Add("platform:" + sector, WorldObjectSelectionKind.Platform,
                    PlatformViewId, platform.Value.Position);
            }
            candidates.Sort((a, b) => a.ViewEntityId.CompareTo(b.ViewEntityId));
        }

        /// <summary>
        /// Rejects empty keys, positions that are not finite, and ids that do not have exactly one
        /// live view. A repeated view id keeps the first entry.
        /// </summary>
        private void Add(string key, WorldObjectSelectionKind kind, uint id,
            Vector2 position)
        {
            if (string.IsNullOrEmpty(key) || float.IsNaN(position.x) ||
                float.IsNaN(position.y) || float.IsInfinity(position.x) ||
                float.IsInfinity(position.y) || FindLiveView(id) == null)
            {
                return;
            }
            foreach (WorldObjectSelectionSnapshot candidate in candidates)
            {
                if (candidate.ViewEntityId == id)
                {
                    return;
                }
            }
            candidates.Add(new WorldObjectSelectionSnapshot(key, kind, id, position, false, false));
        }

        /// <summary>
        /// Scans the whole views hierarchy on every call. Two active, enabled views with the same
        /// id count as no view at all.
        /// </summary>
        private NetworkEntityView FindLiveView(uint id)
        {
            if (worldViewsRoot == null)
            {
                return null;
            }
            NetworkEntityView found = null;
            foreach (NetworkEntityView view in worldViewsRoot.GetComponentsInChildren<NetworkEntityView>())
            {
                if (view.EntityId == id && view.isActiveAndEnabled)
                {
                    if (found != null)
                    {
                        return null;
                    }
                    found = view;
                }
            }
            return found;
        }

        /// <summary>
        /// Reports no target while observedSector is 0, even if the session holds an address.
        /// </summary>
        private bool ReadServerTarget(out NavigationTargetAddress address)
        {
            address = default;
            PlayerSessionStore session = networkBootstrap == null ? null : networkBootstrap.PlayerSession;
            return observedSector > 0 && NavigationTargetCalculator.TryResolveAddress(session, out address);
        }

        /// <summary>
        /// Two missing targets count as unchanged; otherwise kind, sector and key are all compared.
        /// </summary>
        private bool TargetChanged(bool hasTarget, NavigationTargetAddress target)
        {
            if (hasTarget != previousHasTarget)
            {
                return true;
            }
            if (!hasTarget)
            {
                return false;
            }
            return target.Kind != previousTargetKind || target.SectorId != previousTargetSector ||
                !string.Equals(target.Key, previousTargetKey, StringComparison.Ordinal);
        }

        private void SetSelection(WorldObjectSelectionSnapshot value)
        {
            // An accepted automatic restore is abandoned when some other automatic, non-empty
            // selection with a different key is applied. Manual selections and clears do not
            // cancel it.
            if (pendingPersonalSelection != null && !pendingPersonalSelection.IsManual &&
                restoredContext != null && value.HasSelection && !value.IsManual &&
                value.WorldObjectKey != pendingPersonalSelection.selectedKey)
            {
                CancelPersonalRestore();
            }
            // When all six fields match, the call returns without raising Changed.
            if (Snapshot.WorldObjectKey == value.WorldObjectKey &&
                Snapshot.Kind == value.Kind && Snapshot.ViewEntityId == value.ViewEntityId &&
                Snapshot.PlanePosition == value.PlanePosition &&
                Snapshot.IsDistant == value.IsDistant && Snapshot.IsManual == value.IsManual)
            {
                return;
            }
            Snapshot = value;
            Changed?.Invoke();
        }

        /// <summary>
        /// Marks the claim so the coordinator is not asked later, and clears restoredContext so the
        /// new hint is validated afresh. A null hint leaves nothing to restore.
        /// </summary>
        public void QueuePersonalSelectionRestore(PersonalSelectionHint hint)
        {
            personalRestoreClaimed = true;
            pendingPersonalSelection = hint;
            restoredContext = null;
        }

        private void CancelPersonalRestore()
        {
            pendingPersonalSelection = null;
            restoredContext = null;
        }

        /// <summary>
        /// Returns and keeps the hint until the session, the applied context, the ship state and
        /// the sector are all available. Any identity or route mismatch cancels it for good.
        /// </summary>
        private void TryRestorePersonalSelection()
        {
            PersonalSelectionHint hint = pendingPersonalSelection;
            if (hint == null)
            {
                return;
            }
            PlayerSessionStore session = networkBootstrap == null ? null : networkBootstrap.PlayerSession;
            ControlContextProto context = networkBootstrap == null ? null : networkBootstrap.AppliedLocalSnapshotContext;
            if (session == null || !session.HasReceivedSnapshot || !session.HasKnownLocationState ||
                context == null || !networkBootstrap.HasLocalShipState || observedSector <= 0)
            {
                return;
            }
            if (!hint.HasValidIntent || hint.shipInstanceId != context.ShipInstanceId ||
                hint.controlVersion != context.Version || hint.sectorId != context.SectorId ||
                hint.sectorId != observedSector || session.ActiveShipInstanceId != context.ShipInstanceId ||
                string.IsNullOrEmpty(context.SessionGeneration) ||
                hint.routeBaseline != PersonalSelectionHint.RouteBaseline(session) ||
                restoredContext != null && (restoredContext.SessionGeneration != context.SessionGeneration ||
                    restoredContext.Version != context.Version || restoredContext.ShipInstanceId != context.ShipInstanceId))
            {
                CancelPersonalRestore();
                return;
            }
            // The first accepted context is pinned; a later context with a different generation,
            // version or ship cancels the restore in the check above.
            if (restoredContext == null)
            {
                restoredContext = context;
            }
            // If the object is not a candidate yet, the hint stays pending and is tried again on
            // later frames. The kind is compared as an int.
            foreach (WorldObjectSelectionSnapshot snapshot in candidates)
            {
                if (snapshot.WorldObjectKey == hint.selectedKey &&
                    (int)snapshot.Kind == hint.selectedKind)
                {
                    explicitSelection = hint.IsManual;
                    SetSelection(hint.IsManual ? snapshot.AsManual() : snapshot);
                    CancelPersonalRestore();
                    return;
                }
            }
        }
    }
}
