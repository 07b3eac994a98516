using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using ALRALOR.Network;
using ALRALOR.Network.Docking;
using ALRALOR.Network.Session;
using ALRALOR.Network.Signals;
using ALRALOR.Network.World;
using ALRALOR.Physics;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Docking affordance button. Shows proximity/dock-state on the HUD
    /// (green/amber/warn traffic light) and sends dock/undock/inspect requests from the
    /// Interact (Enter) action or a mouse click — no station screen UI here.
    ///
    /// PRESENTATION only: station-relative proximity (ship XZ vs station position from
    /// RenderSnapshotStore's latest snapshot), radius membership, zones, stopped-speed gating
    /// all here are UI hints — the server validates every transition on every request. This
    /// class can only gate what it *displays*, never the request path itself.
    ///
    /// Wiring: the session store + SessionReset via NetworkBootstrap, the transport's inspection
    /// results, the pilot's context action and the optional button are each subscribed on their
    /// own and retried from Update() until live.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DockingActionButtonController : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("Сетевой bootstrap — источник позы/скорости корабля, станций (renderStore), session-стора и транспорта. Если null — Awake() ищет в сцене.")]
        [SerializeField] private NetworkBootstrap networkBootstrap;
        [Tooltip("Источник контекстного действия (Enter). Если null — Awake() ищет в сцене.")]
        [SerializeField] private PilotInputController pilot;
        [Tooltip("Корень визуала кнопки (Image+текст) — включается/выключается по видимости. Держать ОТДЕЛЬНЫМ от GameObject контроллера, иначе SetActive(false) убьёт подписки.")]
        [SerializeField] private GameObject content;
        [Tooltip("Икона-светофор кнопки (красится цветом состояния).")]
        [SerializeField] private Image buttonImage;
        [Tooltip("TMP-подсказка под кнопкой (меняется по состоянию).")]
        [SerializeField] private TMPro.TMP_Text hintText;
        [Tooltip("Опциональная UI.Button для клика мышью (эквивалент Enter).")]
        [SerializeField] private Button button;

        [Header("Светофор (Brand Bible §2, без чистых цветов/glow)")]
        [SerializeField] private Color greenColor = new Color(0.478f, 0.667f, 0.322f); // техно-зелёный #7AAA52
        [SerializeField] private Color amberColor = new Color(1f, 0.667f, 0.2f);       // акцентный amber #FFAA33
        [SerializeField] private Color warnColor = new Color(0.824f, 0.231f, 0.173f);  // precision/warn #D23B2C

        [Header("Пороги зон — dev-default (fallback до server-authoritative, ALRALOR-ju3s)")]
        [Tooltip("Client-side FALLBACK для commRadius/speedThreshold — используется ТОЛЬКО когда сервер не прислал значение (standalone/нет станции/непозитив). Сервер шлёт эти пороги в StationSnapshot (теги 10/11, #512); в combined читаем из снапшота, dev — запасной. dockRadius (тег 7) тоже серверный, здесь его НЕТ (0 = отключено, без fallback). НЕ хардкод-литерал в логике: явное помеченное поле.")]
        [SerializeField] private float devCommRadiusM = 5000f;
        [SerializeField] private float devSpeedThresholdMps = 5f;
        [Tooltip("Гистерезис границ зон (client-side визуальное сглаживание, НЕ gameplay-порог): вход по радиусу/порогу, выход по радиусу/порогу × этот множитель — гасит дребезг подсказки/цвета на точной границе. 1 = выключен. Не серверный порог (сервер валидирует стыковку сам); тюнится оператором.")]
        [SerializeField] private float zoneHysteresisFactor = 1.1f;

        public bool ContextActionAvailable { get; private set; }

        /// <summary>
        /// When the object-interaction controller owns the context action, it supplies the rect.
        /// Otherwise a rect is reported only while this button is available, interactable, active
        /// and its icon is shown, so a hidden or disabled button never yields a target rect.
        /// </summary>
        public bool TryGetContextActionScreenRect(out Rect screenRect)
        {
            screenRect = default;
            // Same ownership check as in Render() and OnContextAction(). All three must agree on
            // who owns the action, or the published availability and the click handler would
            // disagree.
            if (objectInteraction != null && objectInteraction.OwnsContextAction)
            {
                return objectInteraction.TryGetPrimaryScreenRect(out screenRect);
            }

            return ContextActionAvailable
                && button != null
                && button.interactable
                && button.gameObject.activeInHierarchy
                && (buttonImage == null || buttonImage.enabled)
                && ObjectInteractionHudView.ScreenRectOf(
                    (RectTransform)button.transform,
                    out screenRect);
        }

        // True while the player is inside a station communication/docking zone (the presented
        // proximity level is Comm or Dock). A pure read of the already-computed lastLevel — it
        // does NOT call ComputeLevel(); safe to call from event callbacks.
        public bool InDockZone => lastLevel == DockingProximityLevel.Approach || lastLevel == DockingProximityLevel.SlowDown || lastLevel == DockingProximityLevel.Ready;

        // Дистанция (м, плоскость X/Z) от корабля до БЛИЖАЙШЕЙ станции по последнему
        // станционному снапшоту; -1 когда позы корабля или станций нет (нет bootstrap/позы/
        // renderStore/станций). Pure read, как InDockZone.
        public float NearestStationDistanceM
        {
            get
            {
                // Same guards as ComputeLevel(), so this getter and the presented level both
                // return "nothing" in the same situations.
                if (networkBootstrap == null || !networkBootstrap.HasLocalShipState || renderStore == null)
                    return -1f;
                Vector2 ship = networkBootstrap.LocalShipPlanePosition;
                // Берём минимальный sqrt (= минимальный sqrMagnitude — sqrt монотонен).
                float bestSqr = float.MaxValue;
                foreach (var s in renderStore.PeekStationSnapshots())
                    bestSqr = Mathf.Min(bestSqr, (ship - s.Position).sqrMagnitude);
                // If no station was seen, bestSqr stays at float.MaxValue, and that sentinel maps
                // back to -1. Example: ship at (0,0) and stations at (30,40) and (100,0) give
                // bestSqr 2500, so the result is 50.
                return bestSqr == float.MaxValue ? -1f : Mathf.Sqrt(bestSqr);
            }
        }

        private void Awake()
        {
            // This is only a lookup. Subscriptions happen in OnEnable/EnsureWired, so an early
            // Render() here sees no session and draws the no-snapshot state.
            if (networkBootstrap == null)
                networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();

            Render();
        }

        // Subscribe in OnEnable, NOT Awake: the component can be disabled and re-enabled, and
        // every hook below must come back live after a disable→enable cycle. EnsureWired() is
        // idempotent and null-safe (see its own guards).
        private void OnEnable()
        {
            EnsureWired();
            ALRALOR.Input.TouchInputHub.HintModeChanged += OnHintModeChanged;
            // Cache the shared hub so OnDisable unsubscribes from the same instance it subscribed
            // to, even if the Shared reference changes later.
            actionHub = PlayerActionEventHub.Shared;
            // commZoneExit gets every player action, so the tracker can tell an exit after an
            // interaction from one without.
            actionHub.ActionOccurred += commZoneExit.OnAction;
            Render();
        }

        // Unsubscribe in OnDisable — mirror of OnEnable.
        private void OnDisable()
        {
            ALRALOR.Input.TouchInputHub.HintModeChanged -= OnHintModeChanged;
            // actionHub is null when OnDisable runs without a matching OnEnable.
            if (actionHub != null)
                actionHub.ActionOccurred -= commZoneExit.OnAction;
            actionHub = null;
            Unwire();
        }

        private void OnHintModeChanged(ALRALOR.Input.InputHintMode _) => Render();

        // Subscribes the session store + SessionReset, the transport, pilot input and button
        // when each is available and not wired yet. Idempotent and null-safe — retried from
        // Update() until wired. Each slot has its own flag so a partial outcome (e.g. pilot not
        // resolved yet, session already wired) wires the missing part on a later retry without
        // double-subscribing whatever's already live. A replaced transport is re-wired.
        private void EnsureWired()
        {
            if (networkBootstrap == null)
                networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();

            if (!sessionWired && networkBootstrap != null)
            {
                // The render store is captured together with the session. If the session is still
                // null, both are fetched again on the next retry.
                session = networkBootstrap.PlayerSession;
                renderStore = networkBootstrap.RenderStore;
                if (session != null)
                {
                    session.Changed += OnStateChanged;
                    session.RequestRejected += OnRequestRejected;
                    // SessionReset is subscribed in the same slot as the session. That way it is
                    // removed together with the session handlers, and a half-wired state can never
                    // reset without also receiving Changed.
                    networkBootstrap.SessionReset += OnSessionReset;
                    sessionWired = true;
                    Render();
                }
            }

            if (networkBootstrap != null)
            {
                var currentTransport = networkBootstrap.Transport;
                // The bootstrap can swap its transport, for example on reconnect. Detach from the
                // old one first, or its inspection replies would keep reaching this controller and
                // the new transport would never be wired.
                if (transportWired && !ReferenceEquals(wiredTransport, currentTransport))
                {
                    if (wiredTransport != null)
                        wiredTransport.InspectObjectResultReceived -= OnInspectObjectResult;
                    wiredTransport = null;
                    transportWired = false;
                }

                if (!transportWired && currentTransport != null)
                {
                    wiredTransport = currentTransport;
                    currentTransport.InspectObjectResultReceived += OnInspectObjectResult;
                    transportWired = true;
                }
            }

            // A pilot reference that Unity has destroyed compares equal to null. Clear the flag so
            // a new PilotInputController is found and subscribed.
            if (pilotWired && pilot == null)
                pilotWired = false;

            if (!pilotWired)
            {
                if (pilot == null)
                    pilot = FindFirstObjectByType<PilotInputController>();
                if (pilot != null)
                {
                    pilot.ContextActionPerformed += OnContextAction;
                    pilotWired = true;
                }
            }

            // The button listener is added once per wiring cycle. Unwire removes it, so an
            // enable→disable→enable cycle never leaves two OnContextAction listeners.
            if (!buttonWired && button != null)
            {
                // Decorative state: no Selectable transition, colour is set by this class.
                button.transition = Selectable.Transition.None;
                // A mouse click takes the same path as the Interact action, so both are resolved
                // by the same context-action rules.
                button.onClick.AddListener(OnContextAction);
                buttonWired = true;
            }
        }

        private void Unwire()
        {
            // Each slot checked on its own flag — mirrors EnsureWired() (independent retries).
            if (sessionWired)
            {
                if (session != null)
                {
                    // Handlers are removed from the references captured at wiring time, not
                    // re-read from the bootstrap, so the exact delegates that were added are the
                    // ones taken off.
                    session.Changed -= OnStateChanged;
                    session.RequestRejected -= OnRequestRejected;
                }
                if (networkBootstrap != null)
                    networkBootstrap.SessionReset -= OnSessionReset;
                sessionWired = false;
            }

            if (transportWired)
            {
                if (wiredTransport != null)
                    wiredTransport.InspectObjectResultReceived -= OnInspectObjectResult;
                wiredTransport = null;
                transportWired = false;
            }

            if (pilotWired)
            {
                if (pilot != null)
                    pilot.ContextActionPerformed -= OnContextAction;
                pilotWired = false;
            }

            if (buttonWired)
            {
                if (button != null)
                    button.onClick.RemoveListener(OnContextAction);
                buttonWired = false;
            }
        }

        private void Update()
        {
            // Retry wiring until every slot is live and the wired transport is still the
            // bootstrap's current one.
            if (!sessionWired || !transportWired
                || !ReferenceEquals(wiredTransport, networkBootstrap?.Transport)
                || !pilotWired || !buttonWired)
                EnsureWired();

            // Throttled proximity check (0.1s), not every frame.
            pollTimer += Time.unscaledDeltaTime;
            if (pollTimer >= PollIntervalS)
            {
                pollTimer = 0f;
                Render();
                // Runs after Render(), so the exit tracker sees this tick's freshly computed
                // state.
                TrackCommZoneExit();
            }
        }

        // «Вышел из коммуникационной зоны без взаимодействия» — edge-детекция в тик-цикле клиента
        // (Update). Дистанция/зона считаются той же геометрией, что ComputeLevel(): корабль vs
        // станция из renderStore.PeekStationSnapshots(), зона = DockingThresholdResolver.Resolve(
        // серверный CommunicationZoneRadiusM, dev-fallback), выход = зона × max(1, zoneHysteresisFactor),
        // рубеж-граница = RetreatCloseDistanceM(). Станция из другого сектора считается
        // отсутствующей; событие несёт сектор трекера.
        private void TrackCommZoneExit()
        {
            uint stationId = commZoneExit.StationId;
            int sectorId = commZoneExit.SectorId;
            // A station id of 0 means no station is being tracked, so there is nothing to observe.
            if (stationId == 0u || networkBootstrap == null || !networkBootstrap.HasLocalShipState
                || renderStore == null)
                return;
            // Корабль уже устремился на станцию — это НЕ выход без взаимодействия.
            if (CommZoneExitTracker.IsObjectApproach(stationId))
                return;
            bool present = false;
            float distance = 0f;
            float commRadiusM = 0f;
            float exitRadiusM = 0f;
            // A sector id of 0 on the tracker matches any current sector.
            bool sameSector = sectorId == 0 || sectorId == renderStore.CurrentSectorId;
            foreach (var s in renderStore.PeekStationSnapshots())
            {
                if (!sameSector || s.Id != stationId)
                    continue;
                present = true;
                distance = Vector2.Distance(networkBootstrap.LocalShipPlanePosition, s.Position);
                commRadiusM = DockingThresholdResolver.Resolve(s.CommunicationZoneRadiusM, devCommRadiusM);
                // The exit radius is never smaller than the comm radius, even if the hysteresis
                // factor is set below 1. Example: comm 5000 m with factor 1.1 gives an exit at
                // 5500 m.
                exitRadiusM = commRadiusM * Mathf.Max(1f, zoneHysteresisFactor);
                break;
            }
            // When the station is absent, the tracker receives present=false with zero distance
            // and radii.
            if (commZoneExit.Observe(present, distance, commRadiusM, exitRadiusM, RetreatCloseDistanceM(),
                    out uint closedStationId))
                PlayerActionEventHub.Shared.Publish(PlayerActionEvent.CommZoneLeft(closedStationId, sectorId));
        }

        // BrakeApproachConfig из ресурсов; без ресурса — значение по умолчанию временного
        // инстанса (ScriptableObject.CreateInstance + DestroyImmediate). Значение кэшируется.
        private float RetreatCloseDistanceM()
        {
            // Cached after the first call, so the resource load and the temporary instance happen
            // at most once per component.
            if (retreatCloseDistanceM.HasValue)
                return retreatCloseDistanceM.Value;
            var config = BrakeApproachConfig.LoadFromResources();
            if (config != null)
            {
                retreatCloseDistanceM = config.RetreatCloseDistanceM;
            }
            else
            {
                var fallback = ScriptableObject.CreateInstance<BrakeApproachConfig>();
                retreatCloseDistanceM = fallback.RetreatCloseDistanceM;
                // The temporary instance exists only to read the default field value. It is
                // destroyed immediately so it is not left behind as a scene-less object.
                UnityEngine.Object.DestroyImmediate(fallback);
            }
            return retreatCloseDistanceM.Value;
        }

        private void OnStateChanged() => Render();

        // Disconnect/reconnect reset: a new session must not be evaluated against the previous
        // session's proximity, dock-ready, comm-zone or inspection state. The fresh server
        // snapshot that follows is applied via session.Changed.
        private void OnSessionReset()
        {
            sm.Reset();
            dockReady.Reset();
            commZoneExit.Reset();
            // lastLevel feeds the hysteresis in DockingProximityModel.Evaluate. Leaving the old
            // level would apply the previous session's zone to the first new evaluation.
            lastLevel = DockingProximityLevel.Far;
            nearestRestorationLogicalObjectId = string.Empty;
            restorationActionVisible = false;
            // Clearing the pending id also makes a late reply to a request from the old session
            // get ignored by OnInspectObjectResult.
            inspectPendingLogicalObjectId = string.Empty;
            inspectSucceededLogicalObjectId = string.Empty;
            inspectRejectedLogicalObjectId = string.Empty;
            Render();
        }

        private void Render()
        {
            // While the object-interaction controller owns the action, this button stays hidden.
            // It only mirrors that controller's primary action, which is available only when
            // visible, enabled and not pending.
            if (objectInteraction != null && objectInteraction.OwnsContextAction)
            {
                SetVisible(false);
                ObjectInteractionHudState objectState = objectInteraction.State;
                PublishContextAction(
                    objectState.Visible && objectState.PrimaryAction.Enabled && !objectState.Pending,
                    objectState.PrimaryAction.Label);
                return;
            }

            LocationState locationState = session?.LocationState ?? LocationState.InFlight;
            bool hasSnapshot = session?.HasReceivedSnapshot ?? false;
            DockingProximityLevel level = ComputeLevel();
            // The restoration prompt needs all of these: being in open space (LocationState.InFlight),
            // a server snapshot, any proximity level above None, and a nearest station that has a
            // pending restoration object.
            restorationActionVisible =
                locationState == LocationState.InFlight
                && hasSnapshot
                && level != DockingProximityLevel.Far
                && !string.IsNullOrEmpty(nearestRestorationLogicalObjectId);

            if (restorationActionVisible)
            {
                // A restoration object is inspected, not docked: the server's
                // InspectObjectRequest decides discovery.
                currentState = DockingUiState.Hidden;
                Apply(RestorationButtonView(nearestRestorationLogicalObjectId));
                PublishDockingContextAction();
                return;
            }

            // The state machine is fed only when no restoration prompt is shown, so its timers and
            // transitions don't advance during inspection.
            currentState = sm.Evaluate(locationState, level, NowMs(), hasSnapshot);
            NoteDockReady(hasSnapshot, nearestStationId);
            Apply(DockingButtonView.From(currentState));
            PublishDockingContextAction();
        }

        private void PublishDockingContextAction()
        {
            switch (DockingInteraction.ResolveContextAction(currentState, restorationActionVisible))
            {
                case DockingContextAction.RequestDock:
                    PublishContextAction(true, "DOCK");
                    break;
                case DockingContextAction.RequestUndock:
                    PublishContextAction(true, "UNDOCK");
                    break;
                case DockingContextAction.RequestRestorationInspect:
                    PublishContextAction(true, "INSPECT");
                    break;
                default:
                    PublishContextAction(false, string.Empty);
                    break;
            }
        }

        private void PublishContextAction(bool available, string label)
        {
            // An empty label always counts as unavailable, so callers never get an available
            // action with no text.
            ContextActionAvailable = available && !string.IsNullOrEmpty(label);
            ContextActionLabel = ContextActionAvailable ? label : string.Empty;
        }

        // Station-relative proximity: nearest station to the ship's 2D position (ship X/Z vs
        // station 2D position from RenderSnapshotStore's latest snapshot). This is a UI HINT
        // only — the server validates every dock/undock request. Returns
        // DockingProximityLevel.Far, rather than guessing a station, when there's no local
        // ship pose yet or no stations in the latest snapshot.
        private DockingProximityLevel ComputeLevel()
        {
            if (networkBootstrap == null || !networkBootstrap.HasLocalShipState || renderStore == null)
            {
                // Every output is cleared here, so a stale station id or restoration id cannot
                // survive losing the ship pose.
                nearestStationId = 0;
                nearestRestorationLogicalObjectId = string.Empty;
                lastLevel = DockingProximityLevel.Far;
                return DockingProximityLevel.Far;
            }

            Vector2 shipPosition = networkBootstrap.LocalShipPlanePosition;
            float shipSpeedMps = networkBootstrap.LocalShipSpeedMps;

            // Nearest station by squared distance; runs inside the Awake()/Update() render
            // path via Render().
            float nearestDistSqr = float.MaxValue;
            uint nearestId = 0;
            float nearestDockRadiusM = 0f;
            float nearestCommRadiusM = 0f;
            float nearestDockSpeedThresholdMps = 0f;
            string nearestVisualProfile = string.Empty;

            foreach (var station in renderStore.PeekStationSnapshots())
            {
                float d = (shipPosition - station.Position).sqrMagnitude;
                // Strict less-than keeps the first station found when two are at the same
                // distance.
                if (d < nearestDistSqr)
                {
                    nearestDistSqr = d;
                    nearestId = station.Id;
                    nearestDockRadiusM = station.DockRadiusM;
                    nearestCommRadiusM = station.CommunicationZoneRadiusM;
                    nearestDockSpeedThresholdMps = station.DockSpeedThresholdMps;
                    nearestVisualProfile = station.VisualProfile;
                }
            }

            nearestStationId = nearestId;
            nearestRestorationLogicalObjectId =
                ALRALOR.Shared.Restoration.RestorationStationPresentation.TryGetPendingLogicalObjectId(
                    nearestVisualProfile,
                    out string logicalObjectId)
                    ? logicalObjectId
                    : string.Empty;
            // nearestId stays 0 when the snapshot list is empty, or when the only stations have id
            // 0.
            if (nearestId == 0)
            {
                lastLevel = DockingProximityLevel.Far;
                return DockingProximityLevel.Far;
            }

            // Server-authoritative thresholds: comm radius (tag 10) + dock speed (tag 11) from
            // the snapshot; dev values are the fallback only when the snapshot carried no value.
            // Zone hysteresis suppresses jitter on the edge.
            float commRadiusM = DockingThresholdResolver.Resolve(nearestCommRadiusM, devCommRadiusM);
            float speedThreshold = ResolveDockSpeedThresholdMps(nearestDockSpeedThresholdMps);

            // The square root is taken once, after the search. Comparing squared distances picks
            // the same nearest station because sqrt is monotonic.
            float distanceM = Mathf.Sqrt(nearestDistSqr);

            // The previous lastLevel is passed in, so the model can apply hysteresis. The result
            // is stored back for the next poll and for InDockZone.
            lastLevel = DockingProximityModel.Evaluate(
                distanceM, shipSpeedMps, commRadiusM, nearestDockRadiusM, speedThreshold, lastLevel, zoneHysteresisFactor);
            return lastLevel;
        }

        private void Apply(DockingButtonView view)
        {
            SetVisible(view.Visible);
            if (buttonImage != null)
                buttonImage.color = ResolveColor(view.Color);
            if (hintText != null)
                // Подсказка адаптируется к текущему TouchInputHub.HintMode.
                hintText.text = ALRALOR.Input.KeyHintText.Adapt(view.HintText, ALRALOR.Input.TouchInputHub.HintMode);
            if (button != null)
                button.interactable = view.Interactable;
        }

        private void SetVisible(bool visible)
        {
            // Toggle the visual wrapper, NOT this.gameObject — see the `content` serialized
            // field tooltip above: SetActive(false) on this component's own GameObject would
            // drop its subscriptions. Falls back to toggling the Image/TMP components directly
            // when no `content` wrapper is wired.
            if (content != null)
            {
                // Skip SetActive when there is no change, to avoid a redundant activation toggle
                // on every 0.1 s poll.
                if (content.activeSelf != visible)
                    content.SetActive(visible);
                return;
            }
            if (buttonImage != null) buttonImage.enabled = visible;
            if (hintText != null) hintText.enabled = visible;
        }

        /// <summary>
        /// Any colour kind other than Green or Warn, including Amber and unknown values, falls back
        /// to amber.
        /// </summary>
        private Color ResolveColor(DockingButtonColorKind kind) => kind switch
        {
            DockingButtonColorKind.Green => greenColor,
            DockingButtonColorKind.Red => warnColor,
            _ => amberColor,
        };

        private void OnContextAction()
        {
            if (objectInteraction != null && objectInteraction.OwnsContextAction)
            {
                objectInteraction.TryInvokePrimaryAction();
                return;
            }

            var transport = networkBootstrap?.Transport;
            switch (DockingInteraction.ResolveContextAction(currentState, restorationActionVisible))
            {
                case DockingContextAction.RequestRestorationInspect:
                    // A second press for the same object while a request is pending sends nothing.
                    // That limits inspections to one request per object in flight.
                    if (transport != null
                        && !string.IsNullOrEmpty(nearestRestorationLogicalObjectId)
                        && inspectPendingLogicalObjectId != nearestRestorationLogicalObjectId)
                    {
                        // Pending means one server inspection request is in flight; only a
                        // matching server reply clears it (OnInspectObjectResult).
                        inspectPendingLogicalObjectId = nearestRestorationLogicalObjectId;
                        // Clearing both earlier outcomes makes RestorationButtonView show
                        // "Inspecting…" rather than a stale success or rejection.
                        inspectSucceededLogicalObjectId = string.Empty;
                        inspectRejectedLogicalObjectId = string.Empty;
                        // The send task is discarded. A failed send leaves the pending id set
                        // until a matching reply or a session reset.
                        _ = transport.SendInspectObjectRequest(nearestRestorationLogicalObjectId);
                        Render();
                    }
                    break;
                case DockingContextAction.RequestDock:
                    // The state machine records the request even when no transport or station is
                    // available, so the UI moves to its requested state either way.
                    sm.RequestDock(NowMs());
                    if (transport != null && nearestStationId != 0)
                    {
                        // The id is copied into a local so the lambda sends the id chosen at click
                        // time, not whatever nearestStationId holds when it runs.
                        uint stationId = nearestStationId;
                        RequestSentSignal.Send(
                            () => transport.SendDockRequest(stationId),
                            PlayerActionEventHub.Shared,
                            PlayerActionEvent.DockRequested(stationId));
                        ALRALOR.Input.TouchInputHub.RaiseJournalEvent("dock_request");
                    }
                    Render();
                    break;
                case DockingContextAction.RequestUndock:
                    sm.RequestUndock(NowMs());
                    if (transport != null)
                    {
                        RequestSentSignal.Send(
                            () => transport.SendUndockRequest(),
                            PlayerActionEventHub.Shared,
                            PlayerActionEvent.UndockRequested(session?.StationIdOrZero ?? 0));
                    }
                    Render();
                    break;
                default:
                    // No dock/undock/inspection context is available. TryRefuseDock only publishes
                    // a refusal when the current state calls for one.
                    TryRefuseDock();
                    break;
            }
        }

        /// <summary>
        /// Публикует событие отказа стыковки, если текущее состояние его предусматривает.
        /// Возвращает true, если событие было опубликовано.
        /// </summary>
        public bool TryRefuseDock()
        {
            if (!DockingInteraction.TryRefusalEvent(currentState, out PlayerActionEvent refusal))
                return false;
            PlayerActionEventHub.Shared.Publish(refusal);
            return true;
        }

        public void SetObjectInteraction(
            ObjectInteractionHudController controller,
            NetworkBootstrap bootstrap)
        {
            objectInteraction = controller;
            if (networkBootstrap != bootstrap)
            {
                // Never mix an old Session/Render/button callback with a newly injected bootstrap.
                Unwire();
                networkBootstrap = bootstrap;
            }
            EnsureWired();
            SetVisible(false);
        }

        // Dev-default only when the server-authoritative value is absent — same fallback policy
        // as the comm radius (DockingThresholdResolver).
        public float ResolveDockSpeedThresholdMps(float serverThresholdMps)
        {
            return DockingThresholdResolver.Resolve(serverThresholdMps, devSpeedThresholdMps);
        }

        /// <summary>
        /// Оценивает состояние стыковки относительно выбранной станции (а не ближайшей).
        /// Ожидающий восстановления объект целью стыковки не бывает. Смена станции сбрасывает
        /// гистерезис; результат проходит через тот же автомат состояний, что и Render().
        /// </summary>
        public DockingUiState EvaluateSelectedStation(uint stationId)
        {
            EnsureWired();

            var level = DockingProximityLevel.Far;
            if (networkBootstrap != null && networkBootstrap.HasLocalShipState && renderStore != null)
            {
                foreach (var station in renderStore.PeekStationSnapshots())
                {
                    // Stations with a pending restoration object are skipped, so selecting one
                    // leaves the level at None.
                    if (station.Id != stationId
                        || ALRALOR.Shared.Restoration.RestorationStationPresentation.TryGetPendingLogicalObjectId(
                            station.VisualProfile,
                            out _))
                        continue;
                    // Switching to a different station drops the old level, so hysteresis from the
                    // previous station cannot widen this one's zones.
                    if (nearestStationId != stationId)
                        lastLevel = DockingProximityLevel.Far;
                    nearestStationId = stationId;
                    level = DockingProximityModel.Evaluate(
                        Vector2.Distance(networkBootstrap.LocalShipPlanePosition, station.Position),
                        networkBootstrap.LocalShipSpeedMps,
                        DockingThresholdResolver.Resolve(station.CommunicationZoneRadiusM, devCommRadiusM),
                        station.DockRadiusM,
                        ResolveDockSpeedThresholdMps(station.DockSpeedThresholdMps),
                        lastLevel,
                        zoneHysteresisFactor);
                    break;
                }
            }

            // If the station is missing or there is no ship pose, level stays None and overwrites
            // lastLevel.
            lastLevel = level;
            bool hasSnapshot = session?.HasReceivedSnapshot ?? false;
            currentState = sm.Evaluate(session?.LocationState ?? LocationState.InFlight, level, NowMs(), hasSnapshot);
            NoteDockReady(hasSnapshot, stationId);
            return currentState;
        }

        // Publishes DockReady when DockReadyTracker reports entry into the DockReady state.
        private void NoteDockReady(bool hasSnapshot, uint stationId)
        {
            if (dockReady.Observe(hasSnapshot, currentState == DockingUiState.Ready, stationId))
                PlayerActionEventHub.Shared.Publish(PlayerActionEvent.DockReady(stationId));
        }

        public bool TryRequestSelectedDock()
        {
            uint stationId = nearestStationId;
            // Re-evaluates the currently selected station before sending, so a dock request goes
            // out only while the state machine says DockReady.
            if (stationId == 0
                || EvaluateSelectedStation(stationId) != DockingUiState.Ready
                || networkBootstrap?.Transport == null)
                return false;

            sm.RequestDock(NowMs());
            objectInteraction?.Refresh();
            _ = SendSelectedDock(stationId);
            ALRALOR.Input.TouchInputHub.RaiseJournalEvent("dock_request");
            return true;
        }

        private async Task SendSelectedDock(uint id)
        {
            try
            {
                var transport = networkBootstrap.Transport;
                // RequestSentSignal.Send returns false on an unsuccessful send. That case and a
                // thrown exception both roll the state machine back through NotifyDockRejected.
                bool success = await RequestSentSignal.Send(
                    () => transport.SendDockRequest(id),
                    PlayerActionEventHub.Shared,
                    PlayerActionEvent.DockRequested(id));
                if (!success) sm.NotifyDockRejected();
            }
            catch (Exception exception)
            {
                sm.NotifyDockRejected();
                Debug.LogWarning($"Dock request failed: {exception.Message}", this);
            }

            // This runs after an await. `this != null` uses Unity's destroyed-object check, so the
            // refresh is skipped if the component was destroyed meanwhile.
            if (this != null) objectInteraction?.Refresh();
        }

        // Server-reject rollback. This controller sends only Dock and Undock requests, so only
        // those two kinds are handled here.
        private void OnRequestRejected(uint requestKind)
        {
            // These are the numeric request kinds the session store reports. Only they are rolled
            // back here, because this controller sends only dock and undock requests.
            if (requestKind == DockRequestKind)
            {
                sm.NotifyDockRejected();
                Render();
            }
            else if (requestKind == UndockRequestKind)
            {
                sm.NotifyUndockRejected();
                Render();
            }
            // Other kinds are handled by the controllers that send them.
        }

        // Per-inspection binding: a reply proves only its reported logical id.
        // Anything else (other object, non-matching/cleared pending) cannot promote this one.
        private void OnInspectObjectResult(ALRALOR.Shared.Proto.InspectObjectResultProto result)
        {
            // A reply is ignored unless it names the object currently pending. Late, foreign or
            // empty replies cannot change the displayed outcome.
            if (result == null || string.IsNullOrEmpty(result.LogicalObjectId)
                || result.LogicalObjectId != inspectPendingLogicalObjectId) return;
            // Clearing the pending id first means a duplicate reply for the same id is ignored.
            inspectPendingLogicalObjectId = string.Empty;
            if (result.Success)
            {
                inspectSucceededLogicalObjectId = result.LogicalObjectId;
                inspectRejectedLogicalObjectId = string.Empty;
            }
            else
            {
                inspectSucceededLogicalObjectId = string.Empty;
                inspectRejectedLogicalObjectId = result.LogicalObjectId;
            }
            Render();
        }

        private DockingButtonView RestorationButtonView(string logicalObjectId)
        {
            // Checked in order: pending, then success, then rejection. Only the default and
            // rejected views keep the button interactable, so a discovered object can't be
            // re-inspected from here.
            if (inspectPendingLogicalObjectId == logicalObjectId)
                return new DockingButtonView(
                    true,
                    DockingButtonColorKind.Amber,
                    false,
                    "Inspecting object…");

            if (inspectSucceededLogicalObjectId == logicalObjectId)
                return new DockingButtonView(
                    true,
                    DockingButtonColorKind.Amber,
                    false,
                    "Restoration project discovered");

            if (inspectRejectedLogicalObjectId == logicalObjectId)
                return new DockingButtonView(
                    true,
                    DockingButtonColorKind.Red,
                    true,
                    "Inspection unavailable\n[Enter] — retry");

            return new DockingButtonView(
                true,
                DockingButtonColorKind.Amber,
                true,
                "Restoration required\n[Enter] — inspect");
        }

        /// <summary>
        /// Milliseconds on the unscaled clock, matching the unscaled poll timer. Example: 2.5 s of
        /// unscaled time gives 2500.0.
        /// </summary>
        private static double NowMs() => Time.unscaledTimeAsDouble * 1000.0;

        public string ContextActionLabel { get; private set; } = string.Empty;

        private readonly DockingUiStateMachine sm = new DockingUiStateMachine();
        private readonly DockReadyTracker dockReady = new DockReadyTracker();
        private readonly CommZoneExitTracker commZoneExit = new CommZoneExitTracker();
        private string nearestRestorationLogicalObjectId = string.Empty;
        private string inspectPendingLogicalObjectId = string.Empty;
        private string inspectSucceededLogicalObjectId = string.Empty;
        private string inspectRejectedLogicalObjectId = string.Empty;
        private DockingProximityLevel lastLevel = DockingProximityLevel.Far;
        private PlayerActionEventHub actionHub;
        private DockingUiState currentState = DockingUiState.Hidden;
        private ObjectInteractionHudController objectInteraction;
        private uint       nearestStationId;
        private bool       restorationActionVisible;
        private PlayerSessionStore session;
        private RenderSnapshotStore renderStore;
        private WebSocketTransport wiredTransport;
        private bool       sessionWired;
        private bool       transportWired;
        private bool       pilotWired;
        private bool       buttonWired;
        private float      pollTimer;
        /// <summary>
        /// A 0.1 s interval means up to about 10 renders and comm-zone checks per second, whatever
        /// the frame rate.
        /// </summary>
        private const float PollIntervalS = 0.1f;

        private float? retreatCloseDistanceM;
        private const uint DockRequestKind = 8u;
        private const uint UndockRequestKind = 9u;
    }
}
