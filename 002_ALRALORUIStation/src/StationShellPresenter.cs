/*
 * Drives the station meta-screen on a UIDocument. It binds named elements from the document root,
 * subscribes to the network bootstrap's session store, render store, resolver and
 * fleet-preparation state, and re-renders the whole shell when any of them signal. Render reads
 * state into a StationShellInput, builds a view model, writes labels and tab classes, hands off to
 * the workspace and context presenters, and finally shows or hides the fleet-preparation modal.
 * Key and navigation events are caught at the root in the trickle-down phase, so the shell can
 * move card selection, cycle sections with Tab and block input behind the modal. ApplyPlan
 * switches open-space mode and picks the section; undock clicks are guarded by an in-flight flag
 * and an attempt counter.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Input;
using ALRALOR.Network.Ui;
using ALRALOR.Network.World;
using ALRALOR.Network.Session;
using ALRALOR.Network;
using ALRALOR.Network.Project;
using ALRALOR.Network.Station;
using ALRALOR.Network.Signals;
using ALRALOR.Shared.Proto;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using ALRALOR.Network.Personal;
using UnityEngine.InputSystem.UI;



namespace ALRALOR.UI.Station
{
    /// <summary>
    /// Мета-экран станции: верхняя навигационная планка, фиксированная полоса категорий и рабочая область.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(UIDocument))]
    public sealed class StationShellPresenter : MonoBehaviour, IUiRootPlanConsumer, IUiWorkspaceCloseSource
    {
        /// <summary>
        /// Element names that BindRoot looks up with Q. If a UXML element is renamed, its field
        /// stays null and that part of the shell is quietly skipped, because every writer here
        /// checks for null.
        /// </summary>
        public const string TopBarName = "StationTopBar";
        public const string SectionBarName = "SectionBar";
        public const string WorkspaceBodyName = "WorkspaceBody";
        public const string WorkspaceName = "workspace";
        public const string ContextRailName = "context-rail";
        public const string InputHintBarName = "InputHintBar";
        public const string StationIdentityName = "station-identity";
        public const string ShipIdentityName = "ship-identity";
        public const string ShipMetricsName = "ship-metrics";
        public const string BalanceName = "balance";
        public const string UndockButtonName = "undock-button";

        /// <summary>
        /// Names of the top-bar labels that ApplyView fills from StationShellView through SetText.
        /// </summary>
        public const string StationEmblemName = "StationEmblem";
        public const string StationEyebrowName = "StationEyebrow";
        public const string StationNameName = "StationName";
        public const string StationNoteName = "StationNote";
        public const string ShipNameName = "ShipName";
        public const string ShipNoteName = "ShipNote";
        public const string MetricFuelName = "MetricFuel";
        public const string MetricChargeName = "MetricCharge";
        public const string MetricIntegrityName = "MetricIntegrity";
        public const string MetricCargoName = "MetricCargo";
        public const string BalanceValueName = "BalanceValue";
        public const string BalanceDeltaName = "BalanceDelta";

        /// <summary>
        /// Names inside each section slot, and the USS modifier classes that ApplyTabState switches
        /// on and off for each tab.
        /// </summary>
        public const string SectionTabRootName = "SectionTabRoot";
        public const string SectionTabTitleName = "SectionTabTitle";
        public const string SectionTabMetaName = "SectionTabMeta";
        public const string SectionTabClass = "section-tab";
        public const string SectionTabActiveClass = "section-tab--active";
        public const string SectionTabAvailableClass = "section-tab--available";
        public const string SectionTabSoonClass = "section-tab--soon";

        /// <summary>
        /// OnRequestRejected compares against this request kind. Only a rejection carrying it
        /// clears the undock in-flight flag; rejections of any other kind are ignored.
        /// </summary>
        private const uint UndockRequestKind = 9U;

        /// <summary>
        /// Declared non-null with null!, but it can still be null at runtime. EnsureWired fills it
        /// from the scene, and every reader goes through a null check or a null-conditional access.
        /// </summary>
        [Tooltip("Сетевой bootstrap — источник session-стора. Если null — ищется в сцене.")]
        [SerializeField] private NetworkBootstrap networkBootstrap = null!;

        /// <summary>
        /// Calls RenderFromState when the session store changes. It is unwired in OnDisable, in
        /// OnDestroy and before a source swap in SetSource.
        /// </summary>
        private readonly UiStateBinder binder = new UiStateBinder();
        /// <summary>
        /// One entry per catalog section whose slot contains a SectionTabRoot. BindSectionTabs
        /// fills the list and UnbindRoot clears it, so it always matches the currently bound root.
        /// </summary>
        private readonly List<SectionTab> tabs = new List<SectionTab>();
        private readonly StationContractActions contractActions = new StationContractActions();
        /// <summary>
        /// Holds the last payout delta for a 3.0 window. ApplyBalanceDelta asks Visible with the
        /// current unscaled time, and OnAction schedules a second check at 3050 ms, just past that
        /// window, so the delta text clears without waiting for another event.
        /// </summary>
        private readonly SignalFlash payoutFlash = new SignalFlash(3.0);
        /// <summary>
        /// Return and KeypadEnter keys that are currently held. Activation fires only when the set
        /// was empty, so key auto-repeat, or pressing the second Enter key while the first is held,
        /// does not activate twice.
        /// </summary>
        private readonly HashSet<KeyCode> heldActivationKeys = new HashSet<KeyCode>();
        /// <summary>
        /// Arrow keys currently held. HashSet.Add returns false on auto-repeat keydowns, so a held
        /// arrow moves the card selection once per physical press.
        /// </summary>
        private readonly HashSet<KeyCode> heldWorkspaceArrowKeys = new HashSet<KeyCode>();
        /// <summary>
        /// Frame and direction of the last arrow keydown that moved the selection. OnNavigationMove
        /// uses them to swallow the navigation echo of that key in the same frame; -1 means no
        /// pending echo.
        /// </summary>
        private int handledWorkspaceArrowFrame = -1;
        private NavigationMoveEvent.Direction handledWorkspaceArrowDirection;
        /// <summary>
        /// The UI module's move action whose binding mask was overridden, the mask it had before,
        /// and the mask that was applied. RestoreNavigationBindings uses the three together to undo
        /// the override.
        /// </summary>
        private InputAction? keyboardNavigationAction;
        private InputBinding? previousNavigationMask;
        private InputBinding? appliedNavigationMask;
        private UIDocument document = null!;
        /// <summary>
        /// Root that the callbacks are registered on. EnsureBuilt compares it with
        /// document.rootVisualElement to notice when the document has recreated its tree.
        /// </summary>
        private VisualElement? boundRoot;
        private VisualElement? topBar;
        private VisualElement? sectionBar;
        private VisualElement? workspaceBody;
        private VisualElement? workspace;
        private VisualElement? contextRail;
        private VisualElement? inputHintBar;
        private StationWorkspacePresenter? workspacePresenter;
        private StationContextPresenter? contextPresenter;
        private Label? stationEmblem;
        private Label? stationEyebrow;
        private Label? stationName;
        private Label? stationNote;
        private Label? shipName;
        private Label? shipNote;
        private Label? metricFuel;
        private Label? metricCharge;
        private Label? metricIntegrity;
        private Label? metricCargo;
        private Label? balanceValue;
        private Label? balanceDelta;
        private Button? undockButton;
        private Button? menuButton;
        /// <summary>
        /// Pending 500 ms follow-up Render that RenderFromState schedules for the FuelCharge and
        /// Repair sections. It is paused and replaced on every new state render, and paused in
        /// UnbindRoot.
        /// </summary>
        private IVisualElementScheduledItem? deferredServiceRefresh;
        /// <summary>
        /// Built lazily on the first render that needs it, then only hidden or shown. UnbindRoot
        /// removes it from the hierarchy and drops the references to its children.
        /// </summary>
        private VisualElement? fleetModal;
        /// <summary>
        /// Cached delegate for FleetModalCoversWorld, so SetFleetCover gets the same instance on
        /// every render instead of a new allocation.
        /// </summary>
        private Func<bool>? fleetCoverProbe;
        /// <summary>
        /// Frame on which the modal last went from hidden to shown. FleetModalCoversWorld reports
        /// false on that frame and on any earlier one.
        /// </summary>
        private int fleetCoverOpenedFrame;
        private Label? fleetModalTitle;
        private Label? fleetModalStatus;
        private Button? fleetModalCancel;
        private Button? fleetModalRetry;
        private StationSectionKey activeSection = StationSectionCatalog.DefaultSection;
        private IPlayerActionEventSource? actionSource;
        private EventCallback<ClickEvent>? undockClick;
        /// <summary>
        /// The sources that signal handlers are currently attached to. WireSignals compares them
        /// with the bootstrap's current objects to skip rewiring, and UnwireSignals detaches from
        /// exactly these objects.
        /// </summary>
        private PlayerSessionStore? signalSource;
        private NetworkBootstrap? signalBootstrap;
        private RenderSnapshotStore? signalRenderStore;
        private LocalEntityResolver? signalResolver;
        /// <summary>
        /// Set when an undock is sent. It is cleared by a matching rejection, by a not-sent report
        /// for the same attempt, or by ReconcileUndockPending once the session is no longer docked.
        /// </summary>
        private bool undockInFlight;
        private bool openSpaceMode;
        /// <summary>
        /// False until an active plan has been applied since enabling. This makes the first visible
        /// plan count as entering, so the section is picked and focus is set again.
        /// </summary>
        private bool visiblePlanApplied;
        /// <summary>
        /// World of the last plan, recorded even when the shell is hidden, so the next visible plan
        /// can tell where the player came from.
        /// </summary>
        private WorldRootKind lastWorld = WorldRootKind.None;
        /// <summary>
        /// Restricts the UI move action to bindings in the Keyboard&amp;Mouse group while this
        /// shell is bound; bindings in other groups are masked out.
        /// </summary>
        private static readonly InputBinding KeyboardNavigationMask =
            InputBinding.MaskByGroup("Keyboard&Mouse");

        #region Публичный API

        /// <summary>
        /// Raised by an undock click while docked. When there is no subscriber, the attempt is
        /// logged and reported as not sent right away, so the button does not stay disabled.
        /// </summary>
        public event Action? UndockRequested;
        /// <summary>
        /// Raised in open-space mode by Escape, by a navigation cancel, or by the undock button,
        /// whose label then reads close.
        /// </summary>
        public event Action? CloseRequested;
        /// <summary>
        /// Raised only after ShowSection has actually changed the active section and rendered;
        /// guarded or repeated selections do not raise it.
        /// </summary>
        public event Action<StationSectionKey>? SectionSelected;

        private FleetPreparationState? Preparation => networkBootstrap?.FleetPreparation;
        /// <summary>
        /// The modal and the full input lock apply only while the preparation both uses a dedicated
        /// sky and blocks flight exit. When exit is blocked without the dedicated sky, the handlers
        /// below use a narrower guard that lets Escape open the menu.
        /// </summary>
        private bool FleetModalActive => Preparation?.UsesDedicatedSky == true && Preparation.BlocksFlightExit;

        public VisualElement? TopBar => topBar;
        public VisualElement? SectionBar => sectionBar;
        public VisualElement? WorkspaceBody => workspaceBody;
        public VisualElement? Workspace => workspace;
        public VisualElement? ContextRail => contextRail;
        public VisualElement? InputHintBar => inputHintBar;
        public Button? UndockButton => undockButton;
        public StationSectionKey ActiveSection => activeSection;
        /// <summary>
        /// Increases once per undock that is actually attempted. NotifyUndockNotSent matches
        /// against it, so a late report about an older attempt cannot re-enable the button.
        /// </summary>
        internal ulong UndockAttemptId { get; private set; }

        /// <summary>
        /// EnsureWired finds the bootstrap and subscribes before Render reads from it. Render calls
        /// EnsureBuilt again, so the root is picked up even if it was not ready here.
        /// </summary>
        private void OnEnable()
        {
            EnsureBuilt();
            EnsureWired();
            Render();
        }

        /// <summary>
        /// Clearing visiblePlanApplied makes the next plan after re-enabling count as entering, so
        /// the section choice and the focus in ApplyPlan run again.
        /// </summary>
        private void OnDisable()
        {
            visiblePlanApplied = false;
            binder.Unwire();
            UnwireSignals();
            UnbindRoot();
        }

        /// <summary>
        /// Key-up events can be lost while the window is unfocused. Clearing the held sets keeps
        /// the next Enter or arrow press from being treated as a repeat and ignored. Any open
        /// confirmation is closed as well.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus)
            {
                return;
            }

            heldActivationKeys.Clear();
            workspacePresenter?.CloseConfirmation();
            heldWorkspaceArrowKeys.Clear();
            handledWorkspaceArrowFrame = -1;
        }

        /// <summary>
        /// Does the same teardown as OnDisable and also disposes the contract actions, which
        /// OnDisable keeps for a later re-enable.
        /// </summary>
        private void OnDestroy()
        {
            contractActions.Dispose();
            binder.Unwire();
            UnwireSignals();
            UnbindRoot();
        }

        /// <summary>
        /// Picks the section in this order. A preparation overlay forces Fleet. Entering open space
        /// picks Contracts or Storage from the plan. Returning to the station from a world other
        /// than StationShell or None resets to the default; for example, OpenSpaceShell followed by
        /// StationShell gives DefaultSection.
        /// </summary>
        public void ApplyPlan(UiRootPlan plan)
        {
            // Runs before the inactive-plan return, so a stale in-flight undock is cleared even
            // while the shell is hidden.
            ReconcileUndockPending();
            WorldRootKind previousWorld = lastWorld;
            lastWorld = plan.World;
            if (!plan.StationShellActive)
            {
                return;
            }

            bool nextOpenSpace = plan.World == WorldRootKind.OpenSpaceShell;
            // True on the first visible plan and on every mode flip in either direction. It is
            // only acted on together with nextOpenSpace, which means when open space is being
            // entered.
            bool enteredOpenSpace = !visiblePlanApplied || nextOpenSpace != openSpaceMode;
            if (Preparation?.HasOverlay == true)
            {
                activeSection = StationSectionKey.Fleet;
            }
            else if (enteredOpenSpace && nextOpenSpace)
            {
                activeSection = plan.OpenSpaceOnContracts
                    ? StationSectionKey.Contracts
                    : StationSectionKey.Storage;
            }
            else if (!nextOpenSpace && previousWorld != WorldRootKind.StationShell && previousWorld != WorldRootKind.None)
            {
                activeSection = StationSectionCatalog.DefaultSection;
            }

            openSpaceMode = nextOpenSpace;
            visiblePlanApplied = true;

            EnsureBuilt();
            Render();
            // On entering open space the root takes focus so keydown events reach the trickle-down
            // handlers, and MoveSelection(0) selects the first card.
            if (enteredOpenSpace && openSpaceMode)
            {
                boundRoot?.Focus();
                workspacePresenter?.MoveSelection(0);
            }
        }

        /// <summary>
        /// A different bootstrap means different stores. Everything is unwired first, so handlers
        /// from the old source cannot fire into the new state.
        /// </summary>
        public void SetSource(NetworkBootstrap? bootstrap)
        {
            // Сбрасываем wired-состояние под старым источником — иное значение
            // означает смену стора; Render() применяет состояние нового.
            binder.Unwire();
            UnwireSignals();
            // A null argument is accepted; EnsureWired then falls back to searching the scene.
            networkBootstrap = bootstrap!;
            EnsureWired();
            Render();
        }

        /// <summary>
        /// Guards run in order. Only Fleet is reachable while flight exit is blocked. A Ready
        /// preparation is dismissed on any other allowed attempt, even one rejected afterwards for
        /// availability. Unavailable sections and the current section are ignored, so
        /// SectionSelected fires only on a real change.
        /// </summary>
        public void ShowSection(StationSectionKey key)
        {
            if (Preparation?.BlocksFlightExit == true && key != StationSectionKey.Fleet)
            {
                return;
            }
            if (Preparation?.Stage == FleetPreparationStage.Ready)
            {
                Preparation.Dismiss(Preparation.OperationId);
            }
            if (!StationSectionCatalog.Available(key, networkBootstrap?.F2Readout, CurrentServices(), networkBootstrap?.PlayerSession?.LocationState == LocationState.Docked))
            {
                return;
            }
            if (activeSection == key)
            {
                return;
            }

            activeSection = key;
            Render();
            SectionSelected?.Invoke(key);
        }

        /// <summary>
        /// These accessors return null when the section had no bound tab in the current root.
        /// </summary>
        public VisualElement? SectionTabRoot(StationSectionKey key)
        {
            SectionTab? tab = FindTab(key);
            return tab?.Root;
        }

        public Label? SectionTabTitle(StationSectionKey key)
        {
            SectionTab? tab = FindTab(key);
            return tab?.Title;
        }

        public Label? SectionTabMeta(StationSectionKey key)
        {
            SectionTab? tab = FindTab(key);
            return tab?.Meta;
        }

        #endregion

        #region Сборка и привязка

        /// <summary>
        /// UIDocument может пересоздать root (смена PanelSettings/реассемблинг) — private-state презентера
        /// пока не знает про новый root. Поэтому каждый кадр отрисовки перепривязываемся, если root сменился.
        /// </summary>
        private bool EnsureBuilt()
        {
            // The component is cached on first use. RequireComponent guarantees it on the
            // GameObject.
            if (document == null)
            {
                document = GetComponent<UIDocument>();
            }

            VisualElement? root = document != null ? document.rootVisualElement : null;
            // Fast path. When already bound, a null root keeps the old binding and the same root
            // keeps it too; only the keyboard mask is refreshed, because the EventSystem may have
            // changed. If the last bind found no top bar, this fails and binding is retried on
            // every Render.
            if (topBar != null && (root == null || ReferenceEquals(boundRoot, root)))
            {
                EnsureKeyboardNavigation();
                return true;
            }

            // When the document has no root yet, the old bound root is reused. When it has a
            // different root, the shell rebinds to the new one.
            VisualElement? target = root ?? boundRoot;
            if (target == null)
            {
                return false;
            }

            BindRoot(target);
            // Success means the top bar was found. Render treats false as not built and draws
            // nothing.
            return topBar != null;
        }

        private void BindRoot(VisualElement root)
        {
            // Rebinding the same root is skipped only when the earlier bind found the top bar.
            if (ReferenceEquals(boundRoot, root) && topBar != null)
            {
                return;
            }

            // UnbindRoot clears the old root's callbacks, presenters, modal and tab handlers
            // before anything is registered on the new root.
            UnbindRoot();
            boundRoot = root;
            EnsureKeyboardNavigation();
            // Focusable with tabIndex -1, so ApplyPlan can focus the root in code to receive key
            // events while Tab order does not land on it.
            root.focusable = true;
            root.tabIndex = -1;
            // Trickle-down registration lets the root see key and navigation events before their
            // targets, so it can stop them before rows or buttons react.
            root.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
            root.RegisterCallback<KeyUpEvent>(OnRootKeyUp, TrickleDown.TrickleDown);
            root.RegisterCallback<NavigationMoveEvent>(OnNavigationMove, TrickleDown.TrickleDown);
            root.RegisterCallback<NavigationCancelEvent>(OnNavigationCancel, TrickleDown.TrickleDown);
            topBar = root.Q<VisualElement>(TopBarName);
            sectionBar = root.Q<VisualElement>(SectionBarName);
            workspaceBody = root.Q<VisualElement>(WorkspaceBodyName);
            workspace = root.Q<VisualElement>(WorkspaceName);
            contextRail = root.Q<VisualElement>(ContextRailName);
            inputHintBar = root.Q<VisualElement>(InputHintBarName);
            // The presenters take the visualTreeAsset as a constructor argument. Without it
            // workspacePresenter stays null and every workspace call below becomes a no-op.
            if (workspace != null
                && document != null
                && document.visualTreeAsset != null)
            {
                workspacePresenter = new StationWorkspacePresenter(
                    workspace,
                    document.visualTreeAsset,
                    OnSetCurrentProject,
                    OnLaunchProject,
                    contractActions,
                    OnPrimaryHintChanged);
                workspacePresenter.FleetSwitchRequested += instanceId =>
                    networkBootstrap?.PrepareOwnedShip(instanceId);
                workspacePresenter.FleetPreparationRetryRequested += OnPreparationRetry;
                workspacePresenter.FleetPreparationCancelRequested += OnPreparationCancel;
                // FleetSwitchRequested forwards to the bootstrap. Show focuses the ship and
                // switches to Fleet, then renders again, because ShowSection returns without
                // rendering when Fleet is already active.
                workspacePresenter.FleetShowRequested += instanceId =>
                {
                    workspacePresenter.FocusFleetShip(instanceId);
                    ShowSection(StationSectionKey.Fleet);
                    Render();
                };
            }
            if (contextRail != null
                && document != null
                && document.visualTreeAsset != null)
            {
                contextPresenter = new StationContextPresenter(contextRail, document.visualTreeAsset);
            }
            stationEmblem = root.Q<Label>(StationEmblemName);
            stationEyebrow = root.Q<Label>(StationEyebrowName);
            stationName = root.Q<Label>(StationNameName);
            stationNote = root.Q<Label>(StationNoteName);
            shipName = root.Q<Label>(ShipNameName);
            shipNote = root.Q<Label>(ShipNoteName);
            metricFuel = root.Q<Label>(MetricFuelName);
            metricCharge = root.Q<Label>(MetricChargeName);
            metricIntegrity = root.Q<Label>(MetricIntegrityName);
            metricCargo = root.Q<Label>(MetricCargoName);
            balanceValue = root.Q<Label>(BalanceValueName);
            balanceDelta = root.Q<Label>(BalanceDeltaName);
            // The menu button is found by a literal name, not by one of the public constants.
            menuButton = root.Q<Button>("StationMenuButton");
            if (menuButton != null) menuButton.clicked += OnMenuClicked;
            undockButton = root.Q<Button>(UndockButtonName);
            if (undockButton != null)
            {
                // The delegate is stored so UnbindRoot can unregister the same instance.
                undockClick = OnUndockClicked;
                undockButton.RegisterCallback<ClickEvent>(undockClick);
            }

            BindSectionTabs(root);
        }

        /// <summary>
        /// Looks up the move action of the InputSystemUIInputModule on the current EventSystem. If
        /// it differs from the tracked one, the old action's mask is restored and the new one gets
        /// masked. An inactive presenter returns early and masks nothing.
        /// </summary>
        private void EnsureKeyboardNavigation()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            EventSystem? current = EventSystem.current;
            InputSystemUIInputModule? module = current != null
                ? current.GetComponent<InputSystemUIInputModule>()
                : null;
            InputAction? action = module != null ? module.move?.action : null;
            if (ReferenceEquals(keyboardNavigationAction, action))
            {
                return;
            }

            RestoreNavigationBindings();
            if (action == null)
            {
                return;
            }

            keyboardNavigationAction = action;
            // The previous mask is saved before overwriting, so RestoreNavigationBindings can put
            // it back.
            previousNavigationMask = action.bindingMask;
            action.bindingMask = KeyboardNavigationMask;
            // The applied mask is read back from the action, so the later equality check compares
            // against what the action actually holds.
            appliedNavigationMask = action.bindingMask;
        }

        private void RestoreNavigationBindings()
        {
            if (keyboardNavigationAction == null)
            {
                return;
            }

            // Owner могло сменить EventSystem/модуль вне нашего disable path.
            if (Nullable.Equals(keyboardNavigationAction.bindingMask, appliedNavigationMask))
            {
                keyboardNavigationAction.bindingMask = previousNavigationMask;
            }
            keyboardNavigationAction = null;
            previousNavigationMask = null;
            appliedNavigationMask = null;
        }

        /// <summary>
        /// Sections whose slot or tab root is missing are skipped and get no tab.
        /// </summary>
        private void BindSectionTabs(VisualElement root)
        {
            foreach (StationSectionDefinition definition in StationSectionCatalog.Sections)
            {
                VisualElement? slot = root.Q<VisualElement>(StationSectionCatalog.SlotName(definition.Key));
                VisualElement? tabRoot = slot?.Q<VisualElement>(SectionTabRootName);
                if (tabRoot == null)
                {
                    continue;
                }

                SectionTab tab = new SectionTab(
                    definition.Key,
                    tabRoot,
                    tabRoot.Q<Label>(SectionTabTitleName),
                    tabRoot.Q<Label>(SectionTabMetaName));

                // Click handlers go on available sections and on FuelCharge and Repair.
                // ShowSection still checks availability at click time, and picking mode in
                // ApplyTabState stops clicks on soon or no-service tabs.
                if (definition.IsAvailable || definition.Key == StationSectionKey.FuelCharge
                    || definition.Key == StationSectionKey.Repair)
                {
                    StationSectionKey clickKey = definition.Key;
                    // A copy per iteration captures this section's key in the lambda.
                    tab.Click = _ => ShowSection(clickKey);
                    tabRoot.RegisterCallback(tab.Click);
                }

                tabs.Add(tab);
            }
        }

        /// <summary>
        /// Tears down everything BindRoot set up, including the lazily built fleet modal. Held-key
        /// state is reset so keys pressed on the old root cannot block the new one.
        /// </summary>
        private void UnbindRoot()
        {
            deferredServiceRefresh?.Pause();
            deferredServiceRefresh = null;
            RestoreNavigationBindings();
            fleetModal?.RemoveFromHierarchy();
            fleetModal = null;
            fleetModalTitle = fleetModalStatus = null;
            fleetModalCancel = fleetModalRetry = null;
            // Unregistering has to pass the same TrickleDown phase used when registering;
            // otherwise the callbacks would stay attached.
            boundRoot?.UnregisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
            boundRoot?.UnregisterCallback<KeyUpEvent>(OnRootKeyUp, TrickleDown.TrickleDown);
            boundRoot?.UnregisterCallback<NavigationMoveEvent>(OnNavigationMove, TrickleDown.TrickleDown);
            boundRoot?.UnregisterCallback<NavigationCancelEvent>(OnNavigationCancel, TrickleDown.TrickleDown);
            heldActivationKeys.Clear();
            heldWorkspaceArrowKeys.Clear();
            handledWorkspaceArrowFrame = -1;
            if (undockButton != null && undockClick != null)
            {
                undockButton.UnregisterCallback(undockClick);
            }

            undockClick = null;
            undockButton = null;
            if (menuButton != null) menuButton.clicked -= OnMenuClicked;
            menuButton = null;
            // Only tabs that got a click handler in BindSectionTabs have one to remove.
            foreach (SectionTab tab in tabs)
            {
                if (tab.Click != null)
                {
                    tab.Root.UnregisterCallback(tab.Click);
                }
            }

            tabs.Clear();
            boundRoot = null;
            topBar = null;
            sectionBar = null;
            workspaceBody = null;
            workspace = null;
            // The presenters own state tied to the old workspace and rail, so they are disposed
            // and rebuilt on the next bind.
            workspacePresenter?.Dispose();
            workspacePresenter = null;
            contextPresenter?.Dispose();
            contextPresenter = null;
            contextRail = null;
            inputHintBar = null;
            stationEmblem = null;
            stationEyebrow = null;
            stationName = null;
            stationNote = null;
            shipName = null;
            shipNote = null;
            metricFuel = null;
            metricCharge = null;
            metricIntegrity = null;
            metricCargo = null;
            balanceValue = null;
            balanceDelta = null;
        }

        /// <summary>
        /// Order of precedence: the modal lock, then the blocked-exit Escape, then normal handling.
        /// In normal handling every branch that does not return ends by stopping the event;
        /// unhandled keys return and keep propagating.
        /// </summary>
        private void OnRootKeyDown(KeyDownEvent evt)
        {
            if (FleetModalActive)
            {
                // Native focus activation of Cancel/Retry stays reachable. Every
                // other keyboard/navigation event stops before Shell, rows, or
                // contract handlers can run behind the dedicated prompt.
                if (ReferenceEquals(evt.target, fleetModalCancel) || ReferenceEquals(evt.target, fleetModalRetry))
                {
                    // On the modal's own buttons, Enter, Space and Tab pass through, so the
                    // buttons keep their native activation and focus movement.
                    if (evt.keyCode == KeyCode.Return
                        || evt.keyCode == KeyCode.KeypadEnter
                        || evt.keyCode == KeyCode.Space
                        || evt.keyCode == KeyCode.Tab)
                    {
                        return;
                    }
                }
                evt.PreventDefault();
                evt.StopPropagation();
                return;
            }
            // When exit is blocked but the modal is not shown, only Escape is intercepted, turned
            // into a menu request; every other key passes through.
            if (Preparation?.BlocksFlightExit == true)
            {
                if (evt.keyCode == KeyCode.Escape)
                {
                    MenuRequestHub.Raise();
                    evt.PreventDefault();
                    evt.StopPropagation();
                }
                return;
            }

            // Escape closes only in open space. While docked, Escape reaches the final else and is
            // not consumed.
            if (evt.keyCode == KeyCode.Escape && openSpaceMode)
            {
                CloseRequested?.Invoke();
            }
            else if (evt.keyCode == KeyCode.UpArrow || evt.keyCode == KeyCode.DownArrow)
            {
                // Selection moves only when cards exist and the key was not already held. The
                // arrow event is still stopped below, even on auto-repeat or with no cards.
                if (workspacePresenter?.HasCards == true
                    && heldWorkspaceArrowKeys.Add(evt.keyCode))
                {
                    // Records the frame and direction so the navigation event that this same key
                    // produces is not applied a second time.
                    handledWorkspaceArrowFrame = Time.frameCount;
                    handledWorkspaceArrowDirection = evt.keyCode == KeyCode.DownArrow
                        ? NavigationMoveEvent.Direction.Down
                        : NavigationMoveEvent.Direction.Up;
                    workspacePresenter.MoveSelection(evt.keyCode == KeyCode.DownArrow ? 1 : -1);
                }
            }
            else if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                // For example, with Return held, a KeypadEnter keydown sees Count 1 and only joins
                // the set; nothing activates until both keys are released.
                bool firstPrimaryKey = heldActivationKeys.Count == 0;
                heldActivationKeys.Add(evt.keyCode);
                if (firstPrimaryKey)
                {
                    // A route on the focused target takes priority; the selected card is activated
                    // only when no route handled it.
                    if (workspacePresenter?.TryActivateRoute(evt.target as VisualElement) != true)
                    {
                        workspacePresenter?.ActivateSelection();
                    }
                }
            }
            else if (evt.keyCode == KeyCode.Tab)
            {
                // Tab first moves focus inside an open confirmation. Only when that reports false
                // does it cycle sections.
                if (workspacePresenter?.MoveConfirmationFocus() == true)
                {
                    evt.PreventDefault();
                    evt.StopPropagation();
                    return;
                }
                // Finds the active section's index, or 0 if it is not found, then tries the
                // following sections with wrap-around. With five sections and index 3 the order is
                // 4, 0, 1, 2. Modifiers are not checked, and the Tab event is stopped even when no
                // section is available.
                var sections = StationSectionCatalog.Sections;
                int currentIndex = 0;
                for (int i = 0; i < sections.Count; i++)
                {
                    if (sections[i].Key == activeSection)
                    {
                        currentIndex = i;
                    }
                }

                for (int step = 1; step < sections.Count; step++)
                {
                    StationSectionDefinition candidate = sections[(currentIndex + step) % sections.Count];
                    if (StationSectionCatalog.Available(candidate.Key, networkBootstrap?.F2Readout, CurrentServices(), networkBootstrap?.PlayerSession?.LocationState == LocationState.Docked))
                    {
                        ShowSection(candidate.Key);
                        break;
                    }
                }
            }
            else
            {
                return;
            }

            evt.PreventDefault();
            evt.StopPropagation();
        }

        /// <summary>
        /// Releases the held-key entries so the next press counts as new. Arrow and Enter key-ups
        /// are consumed; other keys pass through.
        /// </summary>
        private void OnRootKeyUp(KeyUpEvent evt)
        {
            if (evt.keyCode == KeyCode.UpArrow || evt.keyCode == KeyCode.DownArrow)
            {
                heldWorkspaceArrowKeys.Remove(evt.keyCode);
                evt.PreventDefault();
                evt.StopPropagation();
                return;
            }
            if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter)
            {
                return;
            }

            heldActivationKeys.Remove(evt.keyCode);
            evt.PreventDefault();
            evt.StopPropagation();
        }

        /// <summary>
        /// Callback given to the workspace presenter, so hint changes between full renders reach
        /// the hint bar right away.
        /// </summary>
        private void OnPrimaryHintChanged(string text)
        {
            Label? label = inputHintBar?.Q<Label>("PrimaryInputHint");
            if (label != null)
            {
                label.text = text;
            }
        }

        /// <summary>
        /// Same precedence as keydown. While exit is blocked without the modal, navigation returns
        /// without being consumed or applied.
        /// </summary>
        private void OnNavigationMove(NavigationMoveEvent evt)
        {
            if (FleetModalActive)
            {
                evt.PreventDefault();
                evt.StopPropagation();
                return;
            }
            if (Preparation?.BlocksFlightExit == true)
            {
                // Suppressed Escape/cancel may still arrive as navigation;
                // ordinary navigation must not fall through to the workspace.
                return;
            }
            // Resetting to -1 swallows exactly one echo. Further moves in the same frame are
            // handled normally.
            if (handledWorkspaceArrowFrame == Time.frameCount
                && evt.direction == handledWorkspaceArrowDirection)
            {
                // Keydown is the sole operation; its originating navigation echo
                // must not move the cursor a second time.
                handledWorkspaceArrowFrame = -1;
            }
            else if ((evt.direction == NavigationMoveEvent.Direction.Down
                    || evt.direction == NavigationMoveEvent.Direction.Up)
                && workspacePresenter?.ContainsCardElement(evt.target as VisualElement) == true)
            {
                workspacePresenter.MoveSelection(evt.direction == NavigationMoveEvent.Direction.Down ? 1 : -1);
            }
            else
            {
                return;
            }
            evt.PreventDefault();
            evt.StopPropagation();
        }

        /// <summary>
        /// Cancel is swallowed under the modal, turned into a menu request while exit is blocked,
        /// and closes the shell in open space. While docked it is left alone.
        /// </summary>
        private void OnNavigationCancel(NavigationCancelEvent evt)
        {
            if (FleetModalActive)
            {
                evt.PreventDefault();
                evt.StopPropagation();
                return;
            }
            if (Preparation?.BlocksFlightExit == true)
            {
                MenuRequestHub.Raise();
                evt.PreventDefault();
                evt.StopPropagation();
                return;
            }
            if (!openSpaceMode)
            {
                return;
            }

            evt.PreventDefault();
            evt.StopPropagation();
            CloseRequested?.Invoke();
        }

        /// <summary>
        /// Safe to call repeatedly: the Changed handler is removed before being added so it is
        /// never attached twice, and the binder and WireSignals skip sources that have not changed.
        /// </summary>
        private void EnsureWired()
        {
            if (networkBootstrap == null)
            {
                // FindFirstObjectByType can return null; every later access is guarded.
                networkBootstrap = FindFirstObjectByType<NetworkBootstrap>()!;
            }
            PlayerSessionStore? session = networkBootstrap != null ? networkBootstrap.PlayerSession : null;
            contractActions.Changed -= OnContractActionChanged;
            contractActions.Changed += OnContractActionChanged;
            contractActions.SetSource(networkBootstrap);
            binder.EnsureWired(session, RenderFromState);
            WireSignals(session);
            // WireActions must run after WireSignals, because a rewire in WireSignals calls
            // UnwireSignals, which also detaches and clears the action source.
            WireActions();
        }

        /// <summary>
        /// Subscribes to the shared action hub once. UnwireSignals clears actionSource, which
        /// allows the next call to subscribe again.
        /// </summary>
        private void WireActions()
        {
            if (actionSource != null)
            {
                return;
            }

            actionSource = PlayerActionEventHub.Shared;
            actionSource.ActionOccurred += OnAction;
        }

        /// <summary>
        /// Only contract payouts matter here. The delta is shown at once, and a re-check is
        /// scheduled so it disappears once the flash expires.
        /// </summary>
        private void OnAction(PlayerActionEvent evt)
        {
            if (evt.Kind != PlayerActionKind.ContractPayout)
            {
                return;
            }

            payoutFlash.Show(StationShellViewModel.PayoutDelta(evt.CreditsDelta), Time.unscaledTimeAsDouble);
            ApplyBalanceDelta();
            // Scheduled on the delta label, so no check runs when that label is missing from the
            // root.
            balanceDelta?.schedule.Execute(ApplyBalanceDelta).StartingIn(3050L);
        }

        private void ApplyBalanceDelta()
        {
            SetText(balanceDelta, payoutFlash.Visible(Time.unscaledTimeAsDouble) ?? string.Empty);
        }

        /// <summary>
        /// Skips when all four sources are the same objects as last time. Otherwise it detaches
        /// everything and re-attaches to whatever is non-null now.
        /// </summary>
        private void WireSignals(PlayerSessionStore? session)
        {
            RenderSnapshotStore? renderStore = networkBootstrap != null ? networkBootstrap.RenderStore : null;
            LocalEntityResolver? resolver = networkBootstrap != null ? networkBootstrap.Resolver : null;
            if (ReferenceEquals(signalSource, session)
                && ReferenceEquals(signalBootstrap, networkBootstrap)
                && ReferenceEquals(signalRenderStore, renderStore)
                && ReferenceEquals(signalResolver, resolver))
            {
                return;
            }

            UnwireSignals();
            if (session != null)
            {
                signalSource = session;
                session.RequestRejected += OnRequestRejected;
            }

            if (networkBootstrap != null)
            {
                signalBootstrap = networkBootstrap;
                networkBootstrap.SectorEstablished += OnSectorEstablished;
                // Preparation and sector or resolver changes trigger a plain Render. F2 and
                // service changes go through RenderFromState, which also schedules the delayed
                // service refresh.
                networkBootstrap.FleetPreparation.Changed += Render;
                networkBootstrap.F2PresentationChanged += RenderFromState;
                networkBootstrap.ServicesChanged += RenderFromState;
            }

            if (renderStore != null)
            {
                signalRenderStore = renderStore;
                renderStore.SectorConfigChanged += Render;
                renderStore.SnapshotTimeChanged += OnSnapshotTimeChanged;
            }

            if (resolver != null)
            {
                signalResolver = resolver;
                resolver.Resolved += OnShipResolved;
                resolver.Cleared += Render;
            }
        }

        /// <summary>
        /// Detaches from the objects recorded at subscribe time, not from the bootstrap's current
        /// ones, so swapped-out stores are released correctly.
        /// </summary>
        private void UnwireSignals()
        {
            if (actionSource != null)
            {
                actionSource.ActionOccurred -= OnAction;
                actionSource = null;
            }

            if (signalSource != null)
            {
                signalSource.RequestRejected -= OnRequestRejected;
                signalSource = null;
            }

            if (signalBootstrap != null)
            {
                signalBootstrap.SectorEstablished -= OnSectorEstablished;
                signalBootstrap.FleetPreparation.Changed -= Render;
                signalBootstrap.F2PresentationChanged -= RenderFromState;
                signalBootstrap.ServicesChanged -= RenderFromState;
                signalBootstrap = null;
            }

            if (signalRenderStore != null)
            {
                signalRenderStore.SectorConfigChanged -= Render;
                signalRenderStore.SnapshotTimeChanged -= OnSnapshotTimeChanged;
                signalRenderStore = null;
            }

            if (signalResolver != null)
            {
                signalResolver.Resolved -= OnShipResolved;
                signalResolver.Cleared -= Render;
                signalResolver = null;
            }
        }

        private void OnShipResolved(uint _)
        {
            Render();
        }

        /// <summary>
        /// Contract actions are wired even while disabled, so changes are ignored until the
        /// presenter is active again.
        /// </summary>
        private void OnContractActionChanged()
        {
            if (isActiveAndEnabled)
            {
                Render();
            }
        }

        /// <summary>
        /// Snapshot time ticks update only the deadline displays, not the whole shell.
        /// </summary>
        private void OnSnapshotTimeChanged()
        {
            workspacePresenter?.RefreshDeadlines(signalRenderStore);
            contextPresenter?.RefreshDeadlines(signalRenderStore);
        }

        private void OnSectorEstablished(int _)
        {
            Render();
        }

        /// <summary>
        /// Rejections of other request kinds leave the undock state alone.
        /// </summary>
        private void OnRequestRejected(uint requestKind)
        {
            if (requestKind != UndockRequestKind)
            {
                return;
            }
            undockInFlight = false;
            Render();
        }

        /// <summary>
        /// Renders now, and for FuelCharge or Repair renders again 500 ms later. Each call cancels
        /// the previous pending refresh, so a burst of changes ends in a single trailing render. No
        /// refresh is scheduled while no root is bound.
        /// </summary>
        private void RenderFromState()
        {
            Render();
            deferredServiceRefresh?.Pause();
            deferredServiceRefresh = null;
            if (activeSection == StationSectionKey.FuelCharge || activeSection == StationSectionKey.Repair)
            {
                deferredServiceRefresh = boundRoot?.schedule.Execute(Render).StartingIn(500L);
            }
        }

        /// <summary>
        /// Order matters: undock state is reconciled first so the button reflects the location, the
        /// overlay forces the section before the view is built, the top bar and tabs are written,
        /// then the presenters render, and the modal comes last so its focus handling runs over the
        /// finished tree.
        /// </summary>
        private void Render()
        {
            ReconcileUndockPending();
            if (!EnsureBuilt())
            {
                return;
            }
            if (Preparation?.HasOverlay == true) { activeSection = StationSectionKey.Fleet; }

            PlayerSessionStore? session = networkBootstrap != null ? networkBootstrap.PlayerSession : null;
            ApplyView(StationShellViewModel.Build(ReadState()));
            // Project-lifecycle visibility belongs only to its S-210 row; the Contract
            // tab remains the frozen R05 route to the work, not a second restoration cue.
            ProjectsScreenView projects = ProjectsScreenViewModel.Build(
                ProjectsScreenBinding.BuildInput(session, networkBootstrap?.RenderStore));
            // The Projects tab marker is shown only when the projects view reports a restoration
            // opportunity.
            Label? projectsMarker = SectionTabRoot(StationSectionKey.Projects)?.Q<Label>("SectionAttention");
            if (projectsMarker != null)
            {
                projectsMarker.style.display = projects.HasRestorationOpportunity
                    ? DisplayStyle.Flex : DisplayStyle.None;
            }
            Label? contractsMarker = SectionTabRoot(StationSectionKey.Contracts)?.Q<Label>("SectionAttention");
            if (contractsMarker != null)
            {
                // The Contracts marker always reads 1 and is shown only while the active contract
                // is in the Accepted lifecycle state.
                contractsMarker.text = "1";
                contractsMarker.style.display = session?.ActiveContract?.LifecycleState == ContractLifecycleStateProto.ContractLifecycleStateAccepted
                    ? DisplayStyle.Flex : DisplayStyle.None;
            }
            boundRoot?.EnableInClassList("station-shell--open-space", openSpaceMode);
            // The F2 source and preparation state are pushed before workspace Render, which draws
            // from them.
            workspacePresenter?.SetF2Source(networkBootstrap);
            workspacePresenter?.SetFleetPreparation(Preparation);
            workspacePresenter?.Render(
                session,
                networkBootstrap?.RenderStore,
                activeSection,
                openSpaceMode,
                GameLaunchCoordinator.ResolveOwner()?.ActiveMode,
                networkBootstrap != null && networkBootstrap.HasLocalShipState
                    ? networkBootstrap.LocalShipPlanePosition : null);
            contextPresenter?.Render(
                session,
                activeSection,
                openSpaceMode,
                networkBootstrap?.RenderStore,
                networkBootstrap?.F2Readout);
            contextPresenter?.SetServiceAdvice(session, CurrentServices(), networkBootstrap?.F2Readout);
            Label? backLabel = inputHintBar?.Q<Label>("BackInputHint");
            if (backLabel != null)
            {
                backLabel.text = openSpaceMode ? "Close" : "Back";
            }
            Label? primaryLabel = inputHintBar?.Q<Label>("PrimaryInputHint");
            if (primaryLabel != null)
            {
                // Read after workspace Render so the hint matches the newly rendered section.
                primaryLabel.text = workspacePresenter?.PrimaryInputHint ?? string.Empty;
            }

            RenderFleetModal(session);
        }

        /// <summary>
        /// Hides the modal when it is not active. Otherwise it builds it on first use, sets the
        /// title, status and button text from the preparation state, registers the cover probe and
        /// keeps focus inside the modal.
        /// </summary>
        private void RenderFleetModal(PlayerSessionStore? session)
        {
            if (!FleetModalActive)
            {
                if (fleetModal != null) fleetModal.style.display = DisplayStyle.None;
                return;
            }
            FleetPreparationState preparation = Preparation!;
            // Read before creation and before display is set, so a new or previously hidden modal
            // counts as just opened.
            bool wasHidden = fleetModal == null || fleetModal.style.display == DisplayStyle.None;
            if (fleetModal == null)
            {
                fleetModal = new VisualElement { name = "FleetPreparationModal", focusable = true, tabIndex = -1 };
                fleetModal.AddToClassList("fleet-preparation-modal");
                VisualElement panel = new VisualElement();
                panel.AddToClassList("fleet-preparation-modal__panel");
                fleetModalTitle = new Label();
                fleetModalTitle.AddToClassList("fleet-preparation-modal__title");
                fleetModalStatus = new Label();
                fleetModalStatus.AddToClassList("fleet-preparation-modal__status");
                fleetModalCancel = new Button(OnPreparationCancel) { name = "CancelFleetPreparation" };
                fleetModalRetry = new Button(OnPreparationRetry)
                {
                    name = "RetryFleetConfirmation",
                    text = "Повторить"
                };
                panel.Add(fleetModalTitle);
                panel.Add(fleetModalStatus);
                panel.Add(fleetModalCancel);
                panel.Add(fleetModalRetry);
                fleetModal.Add(panel);
                // Attached under the StationShell element when the root has one, otherwise
                // directly under the root.
                VisualElement attachmentParent = boundRoot!.Q<VisualElement>("StationShell") ?? boundRoot;
                attachmentParent.Add(fleetModal);
            }
            string sector = StationAddressDirectory.ResolveSectorName(
                session?.WorldDirectory,
                preparation.TargetSectorId);
            // When the directory has no name, the numeric sector id is shown instead.
            if (string.IsNullOrEmpty(sector)) sector = preparation.TargetSectorId.ToString();
            fleetModalTitle!.text = preparation.RequestId == 0
                ? "Идёт подготовка сектора «" + sector + "»"
                : "Пересадка в сектор «" + sector + "»";
            // Status precedence: a pending cancel, then a rejection (with the target_changed
            // message handled separately), then any other error showing its own message, then
            // committed, then waiting on a request confirmation, then sky input present, then the
            // final waiting text.
            fleetModalStatus!.text = preparation.FleetCancelPending
                ? "Завершаются отправленные команды подготовки."
                : preparation.Error == FleetPreparationError.Rejected
                    ? (preparation.ErrorMessage == "target_changed" ? "Выбранный борт находится в другом секторе." : "Пересадка отклонена. Управление осталось у прежнего борта.")
                : preparation.Error != FleetPreparationError.None
                    ? preparation.ErrorMessage
                : preparation.IsCommitted
                    ? "Применяются актуальные данные корабля и сектора."
                : preparation.RequestId != 0
                    ? "Ожидается подтверждение пересадки."
                : preparation.HasTargetSkyInput
                    ? "Подготавливается полный вид сектора."
                    : "Ожидается подтверждённый рецепт окружения от сервера.";
            fleetModalCancel!.text = preparation.RequestId == 0 ? "Отменить пересадку" : "Вернуться к списку";
            fleetModalCancel.style.display = preparation.CanCancel ? DisplayStyle.Flex : DisplayStyle.None;
            // Retry is offered only for a request that ended with UnknownConfirmation or Rejected.
            bool retrySource = preparation.RequestId != 0
                && (preparation.Error == FleetPreparationError.UnknownConfirmation
                    || preparation.Error == FleetPreparationError.Rejected);
            fleetModalRetry!.style.display = retrySource ? DisplayStyle.Flex : DisplayStyle.None;
            fleetModal.style.display = DisplayStyle.Flex;
            if (wasHidden)
            {
                // Визуальное перекрытие прошлого UI может образоваться на один
                // кадр позже; coordinator в этот же кадр обязан сохранить Ready,
                // а не показать первый frame под перекрывающим UI.
                fleetCoverOpenedFrame = Time.frameCount;
            }
            // Passes the operation id along with the cached probe, so the coordinator can ask
            // later whether the modal really hides the world.
            preparation.SetFleetCover(
                preparation.OperationId,
                fleetCoverProbe ??= FleetModalCoversWorld);
            // Refocuses when the modal has just opened, when nothing is focused, or when focus is
            // outside the modal. Cancel is preferred, then Retry, then the modal itself.
            if (wasHidden
                || boundRoot?.focusController?.focusedElement is not VisualElement focused
                || !ReferenceEquals(focused, fleetModal) && !fleetModal.Contains(focused))
            {
                VisualElement initialFocus = preparation.CanCancel
                    ? fleetModalCancel!
                    : retrySource ? fleetModalRetry! : fleetModal;
                initialFocus.Focus();
            }
        }

        /// <summary>
        /// True only from the frame after opening, with a fully opaque background and a panel that
        /// draws to display 0 with no render texture. In addition, every element from the modal up
        /// to the root must be displayed, visible, fully opaque and at least as large as the panel
        /// bounds.
        /// </summary>
        private bool FleetModalCoversWorld()
        {
            if (!isActiveAndEnabled
                || !FleetModalActive
                || Time.frameCount <= fleetCoverOpenedFrame
                || fleetModal?.panel == null
                || fleetModal.resolvedStyle.backgroundColor.a < 1f)
            {
                return false;
            }
            // Panels that draw to a render texture or another display are not treated as covering
            // the screen.
            PanelSettings? settings = document?.panelSettings;
            if (settings == null || settings.targetDisplay != 0 || settings.targetTexture != null)
            {
                return false;
            }
            // This rectangle is the bounds of the whole panel's visual tree, not the modal's own
            // box, so the walk below requires every element in the chain to span the full panel.
            // For example, with a 1920x1080 panel, an ancestor 1900 wide fails.
            Rect modalBounds = fleetModal.panel.visualTree.worldBound;
            if (modalBounds.width <= 0f || modalBounds.height <= 0f)
            {
                return false;
            }
            // Walk the exact runtime ownership path from this modal to the UI
            // root: every ancestor must be visible, opaque and cover the panel.
            for (VisualElement? current = fleetModal; current != null; current = current.parent)
            {
                IResolvedStyle style = current.resolvedStyle;
                Rect bounds = current.worldBound;
                if (style.display == DisplayStyle.None
                    || style.visibility != Visibility.Visible
                    || style.opacity < 1f
                    || bounds.xMin > modalBounds.xMin
                    || bounds.yMin > modalBounds.yMin
                    || bounds.xMax < modalBounds.xMax
                    || bounds.yMax < modalBounds.yMax)
                {
                    return false;
                }
            }
            return true;
        }

        private void OnPreparationRetry()
        {
            networkBootstrap?.RetryFleetPreparation();
        }

        private void OnPreparationCancel()
        {
            networkBootstrap?.CancelFleetPreparation();
        }

        /// <summary>
        /// Leaving the docked state ends any pending undock. With no session the flag is left
        /// unchanged.
        /// </summary>
        private void ReconcileUndockPending()
        {
            PlayerSessionStore? session = networkBootstrap != null ? networkBootstrap.PlayerSession : null;
            if (session != null && session.LocationState != LocationState.Docked)
            {
                undockInFlight = false;
            }
        }

        /// <summary>Сервисы станции текущего стора; null — корабль вне станции.</summary>
        private StationServicesProto? CurrentServices()
        {
            NetworkBootstrap? bootstrap = networkBootstrap;
            return bootstrap?.PlayerSession?.WorldDirectory?.Stations.FirstOrDefault(station =>
                    (long)station.SectorId == networkBootstrap.RenderStore?.CurrentSectorId
                    && station.StationId == networkBootstrap.PlayerSession.StationIdOrZero)?.Services;
        }

        private int? CurrentIntegrity() => networkBootstrap?.F2Integrity;

        /// <summary>
        /// Without a session it returns a placeholder with no snapshot received, zero balance and
        /// cargo, and empty labels; only the active section is kept.
        /// </summary>
        private StationShellInput ReadState()
        {
            PlayerSessionStore? session = networkBootstrap != null ? networkBootstrap.PlayerSession : null;
            RenderSnapshotStore? renderStore = networkBootstrap != null ? networkBootstrap.RenderStore : null;
            if (session == null)
            {
                return new StationShellInput(
                    false,
                    string.Empty,
                    string.Empty,
                    0L,
                    0f,
                    0f,
                    0,
                    null,
                    activeSection,
                    string.Empty,
                    string.Empty,
                    false,
                    false,
                    null,
                    null,
                    null);
            }

            string sectorLabel = renderStore != null
                ? renderStore.CurrentSectorName
                : string.Empty;
            string regionLabel = renderStore != null
                ? renderStore.CurrentRegionName
                : string.Empty;
            // The ship label is the resolver's hull id, or empty when there is no resolver.
            string shipLabel = networkBootstrap?.Resolver?.HullId ?? string.Empty;
            string stationName = renderStore != null
                ? StationDirectory.ResolveName(renderStore.PeekStationSnapshots(), session.StationIdOrZero)
                : string.Empty;
            return new StationShellInput(
                session.HasReceivedSnapshot,
                sectorLabel,
                stationName,
                session.Wallet.CreditsBalance,
                session.CargoHold.UsedScu,
                session.CargoHold.CapacityScu,
                session.AvailableContracts.Count,
                null,
                activeSection,
                regionLabel,
                shipLabel,
                openSpaceMode,
                session.ActiveContract != null,
                networkBootstrap?.F2Readout,
                CurrentServices(),
                CurrentIntegrity());
        }

        /// <summary>
        /// Writes the top-bar labels and the balance delta, then updates each tab that exists in
        /// the current root from its section view.
        /// </summary>
        private void ApplyView(StationShellView view)
        {
            SetText(stationEmblem, view.StationEmblem);
            SetText(stationEyebrow, view.StationEyebrow);
            SetText(stationName, view.StationName);
            SetText(stationNote, view.StationNote);
            SetText(shipName, view.ShipName);
            SetText(shipNote, view.ShipNote);
            SetText(metricFuel, view.Fuel);
            SetText(metricCharge, view.Charge);
            SetText(metricIntegrity, view.Integrity);
            SetText(metricCargo, view.Cargo);
            SetText(balanceValue, view.Balance);
            // Re-applied on every render so a visible payout delta survives a full redraw.
            ApplyBalanceDelta();
            if (undockButton != null)
            {
                undockButton.text = openSpaceMode ? "✕ CLOSE" : "UNDOCK";
                // In open space the button acts as close and stays enabled. While docked it is
                // disabled until the in-flight undock is resolved.
                undockButton.SetEnabled(openSpaceMode || !undockInFlight);
            }

            foreach (StationSectionView section in view.Sections)
            {
                SectionTab? tab = FindTab(section.Key);
                if (tab != null)
                {
                    // The whole slot is hidden in open space for Storage, FuelCharge and Repair;
                    // other slots stay shown.
                    VisualElement? rankElement = boundRoot?.Q(StationSectionCatalog.SlotName(section.Key));
                    if (rankElement != null)
                    {
                        rankElement.style.display = openSpaceMode
                            && (section.Key == StationSectionKey.Storage
                                || section.Key == StationSectionKey.FuelCharge
                                || section.Key == StationSectionKey.Repair)
                            ? DisplayStyle.None
                            : DisplayStyle.Flex;
                    }
                    SetText(tab.Title, section.Title);
                    SetText(tab.Meta, section.Meta);
                    ApplyTabState(tab, section);
                }
            }
        }

        /// <summary>
        /// The available class is set only when the tab is not soon, not no-service and not active.
        /// That same condition decides focusability, so only inactive usable tabs take focus.
        /// </summary>
        private static void ApplyTabState(SectionTab tab, StationSectionView section)
        {
            VisualElement root = tab.Root;
            root.EnableInClassList(SectionTabSoonClass, section.IsSoon);
            root.EnableInClassList(SectionTabActiveClass, section.IsActive);
            root.EnableInClassList(
                SectionTabAvailableClass,
                !section.IsSoon && !section.NoService && !section.IsActive);
            root.EnableInClassList("section-tab--no-service", section.NoService);
            VisualElement? chrome = root.Q<VisualElement>("ServiceDashedBorder");
            // The dashed overlay is built once, on the first render where the tab has no service,
            // and is only shown or hidden after that.
            if (chrome == null && section.NoService)
            {
                // Pointer-transparent overlay: desktop :hover stays on root.
                chrome = new VisualElement
                {
                    name = "ServiceDashedBorder",
                    pickingMode = PickingMode.Ignore
                };
                chrome.style.position = Position.Absolute;
                chrome.style.top = chrome.style.bottom = chrome.style.left = chrome.style.right = 0f;
                VisualElement drawing = chrome;
                chrome.generateVisualContent += context =>
                {
                    Painter2D painter = context.painter2D;
                    painter.lineWidth = 1f;
                    // The stroke color is read from the root's resolved top border color at paint
                    // time, so it follows style changes.
                    painter.strokeColor = root.resolvedStyle.borderTopColor;
                    float width = drawing.contentRect.width;
                    float height = drawing.contentRect.height;
                    DashedLine(new Vector2(0f, 0f), new Vector2(width, 0f));
                    DashedLine(new Vector2(width, 0f), new Vector2(width, height));
                    DashedLine(new Vector2(width, height), new Vector2(0f, height));
                    DashedLine(new Vector2(0f, height), new Vector2(0f, 0f));

                    // Each 4px run is its own path, so the gaps between runs stay empty.
                    void DashedLine(Vector2 from, Vector2 to)
                    {
                        float length = Vector2.Distance(from, to);
                        // Draws 4-unit dashes on an 8-unit period. An edge of length 20 gives
                        // dashes at 0–4, 8–12 and 16–20; at length 18 the last dash is clamped to
                        // 16–18. A zero-length edge skips the loop, so the division is never
                        // reached.
                        for (float offset = 0f; offset < length; offset += 8f)
                        {
                            painter.BeginPath();
                            painter.MoveTo(Vector2.Lerp(from, to, offset / length));
                            painter.LineTo(Vector2.Lerp(from, to, Mathf.Min(length, offset + 4f) / length));
                            painter.Stroke();
                        }
                    }
                };
                root.Add(chrome);
            }
            if (chrome != null)
            {
                chrome.style.display = section.NoService ? DisplayStyle.Flex : DisplayStyle.None;
            }
            root.focusable = !section.IsSoon && !section.NoService && !section.IsActive;
            // Soon and no-service tabs ignore the pointer, so their click handlers never fire; the
            // dashed overlay ignores it too, so hover still reaches the root.
            root.pickingMode = section.IsSoon || section.NoService
                ? PickingMode.Ignore : PickingMode.Position;
        }

        private static void OnMenuClicked() { MenuRequestHub.RaiseOpen(); }

        /// <summary>
        /// A blocked exit ignores the click, and a Ready preparation is dismissed first. In open
        /// space the click closes the shell. While docked it sends at most one undock until that
        /// attempt is resolved.
        /// </summary>
        private void OnUndockClicked(ClickEvent _)
        {
            if (Preparation?.BlocksFlightExit == true) { return; }
            if (Preparation?.Stage == FleetPreparationStage.Ready) Preparation.Dismiss(Preparation.OperationId);
            if (openSpaceMode)
            {
                CloseRequested?.Invoke();
                return;
            }

            if (undockInFlight)
            {
                return;
            }

            undockInFlight = true;
            // The attempt id is increased before the event is raised, so a handler can read the id
            // of the attempt it is sending.
            UndockAttemptId++;
            if (undockButton != null)
            {
                undockButton.SetEnabled(false);
            }

            if (UndockRequested != null)
            {
                UndockRequested.Invoke();
            }
            else
            {
                // Without a subscriber nothing can send the request, so the attempt is logged and
                // immediately reported as not sent, which re-enables the button.
                Debug.LogWarning($"[StationUndock] not-sent attempt={UndockAttemptId}: no bridge");
                NotifyUndockNotSent(UndockAttemptId);
            }
        }

        /// <summary>
        /// Сброс брошенной неотправкой попытки ТОЛЬКО для вызвавшей её кнопки.
        /// Сетевой reject идёт через <see cref="OnRequestRejected"/>.
        /// </summary>
        internal void NotifyUndockNotSent(ulong attemptId)
        {
            // Stale reports are ignored. For example, a report for attempt 3 that arrives after
            // attempt 4 started leaves attempt 4 in flight.
            if (!undockInFlight || attemptId != UndockAttemptId)
            {
                return;
            }

            undockInFlight = false;
            if (undockButton != null)
            {
                undockButton.SetEnabled(true);
            }
        }

        /// <summary>
        /// Workspace callback; it does nothing when the bootstrap has no transport.
        /// </summary>
        private void OnSetCurrentProject(int projectId)
        {
            if (networkBootstrap?.Transport != null)
            {
                networkBootstrap.Transport.SendSetCurrentProject(projectId);
            }
        }

        /// <summary>
        /// Sends a launch only when ProjectActionPolicy allows it for the current session and
        /// project.
        /// </summary>
        private void OnLaunchProject(int projectId)
        {
            if (networkBootstrap?.Transport != null
                && ProjectActionPolicy.CanLaunch(networkBootstrap.PlayerSession, projectId))
            {
                networkBootstrap.Transport.SendLaunchProject(projectId);
            }
        }

        /// <summary>
        /// Linear search that returns the first tab with the key, or null when that section had no
        /// slot in the bound root.
        /// </summary>
        private SectionTab? FindTab(StationSectionKey key)
        {
            foreach (SectionTab tab in tabs)
            {
                if (tab.Key == key)
                {
                    return tab;
                }
            }

            return null;
        }

        private static void SetText(Label? label, string value)
        {
            if (label != null)
            {
                label.text = value;
            }
        }

        /// <summary>
        /// Holds one tab's elements and its click delegate, so UnbindRoot can unregister the same
        /// callback instance.
        /// </summary>
        private sealed class SectionTab
        {
            public readonly StationSectionKey Key;
            public readonly VisualElement Root;
            public readonly Label? Title;
            public readonly Label? Meta;
            public EventCallback<ClickEvent>? Click;

            public SectionTab(StationSectionKey key, VisualElement root, Label? title, Label? meta)
            {
                Key = key;
                Root = root;
                Title = title;
                Meta = meta;
            }
        }
        #endregion
    }
}
