/*
 * Decides which UI roots are active (menu, station shell, flight HUD) and keeps them in step with
 * the session store, fleet preparation and the menu's child screens. Every setter, event handler
 * and lifecycle hook ends in Apply. Apply lazily wires any missing sources, may close open space,
 * builds a request from phase, location and flags, resolves it into a plan, toggles the roots and
 * pushes the plan to the consumers inside them. Unwire tears down all subscriptions and runs
 * before any source change. In the InGame phase it also makes sure an EventSystem with an Input
 * System module exists.
 */
using System;
using ALRALOR.Network;
using ALRALOR.Network.Session;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using ALRALOR.Network.Ui;

namespace ALRALOR.UI
{
    /// <summary>
    /// Единственный сценовый источник решения UI-корней (ADR 37 ч.2 §9, §11): UGUI очеркивает
    /// фон, а Toolkit-корни — меню, станция и диалоги. HUD гасится только решением pure-резолвера.
    /// Смена фазы и локации — только через <see cref="SetPhase"/> / <see cref="SetSession"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UiToolkitRootSwitcher : MonoBehaviour
    {
        [Header("Источник состояния")]
        [Tooltip("Сетевой bootstrap — источник session-стора и SessionReset. Если null — ищется в сцене.")]
        [SerializeField] private NetworkBootstrap networkBootstrap;

        [Header("Фаза сцены")]
        [Tooltip("MainMenu для сцены главного меню, InGame для игровой сцены. Мира за спиной в фазе MainMenu нет, поэтому игровое меню там не показывается.")]
        [SerializeField] private UiShellPhase phase;

        [Header("Корни")]
        [Tooltip("Корень MenuRoot (UIDocument меню). Сериализованная ссылка обязательна.")]
        [SerializeField] private GameObject menuRoot;
        [Tooltip("Корень оболочки станции (UIDocument). Сериализованная ссылка обязательна.")]
        [SerializeField] private GameObject stationShellRoot;
        [Tooltip("Корень полётного HUD (UGUI). В игровой сцене сериализованная ссылка обязательна.")]
        [SerializeField] private GameObject flightHudRoot;

        /// <summary>
        /// Store currently watched; set only in EnsureWired and cleared in Unwire, so null means no
        /// location is known yet and BuildRequest falls back to InFlight.
        /// </summary>
        private PlayerSessionStore session;
        /// <summary>
        /// Holds the session subscription; its IsWired flag is what EnsureWired and Apply check
        /// before trying to wire again.
        /// </summary>
        private readonly UiStateBinder binder = new UiStateBinder();
        /// <summary>
        /// When set, it takes precedence over networkBootstrap as the store source; it is called on
        /// each wiring attempt, so a provider returning null only defers wiring.
        /// </summary>
        private Func<PlayerSessionStore> sessionProvider;
        /// <summary>
        /// Keeps Apply from being added to SessionReset twice, since EnsureWired can run on every
        /// Apply while the binder is unwired.
        /// </summary>
        private bool sessionResetWired;
        private IUiChildScreenSource childScreenSource;
        private IUiWorkspaceCloseSource workspaceCloseSource;
        /// <summary>
        /// Raw flag for open space; the public OpenSpaceOpen also reports true while fleet
        /// preparation holds an overlay.
        /// </summary>
        private bool openSpaceOpen;
        private FleetPreparationState preparation;
        /// <summary>
        /// Only meaningful while open space is open; SetOpenSpace clears it whenever the new value
        /// is false.
        /// </summary>
        private bool openSpaceOnContracts;

        /// <summary>
        /// False while preparation is not wired, because the null-conditional yields null rather
        /// than true.
        /// </summary>
        public bool FleetPreparationHeld => preparation?.HasOverlay == true;

        public event Action<bool> OpenSpaceChanged;

        /// <summary>
        /// The setter always passes onContracts as false; only OpenOpenSpace can request the
        /// contracts variant.
        /// </summary>
        public bool OpenSpaceOpen
        {
            get => openSpaceOpen || FleetPreparationHeld;
            set => SetOpenSpace(value, false);
        }

        public void OpenOpenSpace(bool onContracts) => SetOpenSpace(true, onContracts);

        private void SetOpenSpace(bool value, bool onContracts)
        {
            // While preparation blocks flight exit, both opening and closing are ignored and no
            // event fires.
            if (preparation?.BlocksFlightExit == true) return;
            // Closing while preparation sits in Idle dismisses that operation first; this runs
            // before the equality check, so it happens even if open space was already closed.
            if (!value && preparation?.Stage == FleetPreparationStage.Idle)
                preparation.Dismiss(preparation.OperationId);
            // Opening is refused outside InGame, before the first snapshot, away from InFlight or
            // while the game menu is open; closing skips this check.
            if (value && (phase != UiShellPhase.InGame || session?.HasReceivedSnapshot != true ||
                          session.LocationState != LocationState.InFlight || gameMenuOpen))
                return;
            // An unchanged value means no Apply and no event.
            if (openSpaceOpen == value) return;
            openSpaceOpen = value;
            // For example, OpenOpenSpace(true) stores true here, the OpenSpaceOpen setter stores
            // false, and closing always stores false.
            openSpaceOnContracts = value && onContracts;
            Apply();
            // Raised after Apply, so listeners see the roots already switched.
            OpenSpaceChanged?.Invoke(openSpaceOpen);
        }

        /// <summary>
        /// Opening the game menu does not close open space itself; it only blocks later opens in
        /// SetOpenSpace, and the resolver receives both flags.
        /// </summary>
        public bool GameMenuOpen
        {
            get => gameMenuOpen;
            set
            {
                if (gameMenuOpen == value) return;
                gameMenuOpen = value;
                Apply();
            }
        }

        private bool gameMenuOpen;

        /// <summary>
        /// Also driven by the menu's child-screen source through OnChildScreenOpenChanged; the
        /// equality check keeps repeated notifications from re-running Apply.
        /// </summary>
        public bool ChildScreenOpen
        {
            get => childScreenOpen;
            set
            {
                if (childScreenOpen == value) return;
                childScreenOpen = value;
                Apply();
            }
        }

        private bool childScreenOpen;

        // AGENTS §«Тесты»: текущий план корней наружу без Unity-рантайма.
        public UiRootPlan CurrentPlan => UiRootResolver.Resolve(BuildRequest());

        // Диагностическое чтение проводки binder-а: обвязка UIDocument-меню не берёт
        // вторую подписку на session-стор — она спрашивает switcher-а.
        public bool IsWiredToSession => binder.IsWired;

        /// <summary>Меняет фазу сцены и пересчитывает корни.</summary>
        public void SetPhase(UiShellPhase value)
        {
            // A new phase goes straight to Apply, which also closes open space unless the phase is
            // InGame or preparation holds it.
            if (phase == value) return;
            phase = value;
            Apply();
        }

        /// <summary>Перепроводка корней на актуальные ссылки (обвязки пересобирают дерево).</summary>
        public void SetRoots(GameObject menu, GameObject stationShell, GameObject flightHud)
        {
            // Old sources are dropped before the roots change, because the Ensure methods skip
            // wiring while a source is held; Apply then finds the sources under the new roots.
            UnwireChildScreenSource();
            UnwireWorkspaceCloseSource();
            menuRoot = menu;
            stationShellRoot = stationShell;
            flightHudRoot = flightHud;
            Apply();
        }

        public void SetSource(NetworkBootstrap bootstrap)
        {
            // Unwire must run before the field is replaced, since it removes SessionReset from
            // whatever networkBootstrap points to at that moment; a set session provider still
            // wins over the new bootstrap.
            Unwire();
            networkBootstrap = bootstrap;
            EnsureWired();
            Apply();
        }

        private void OnEnable()
        {
            // Removing before adding keeps exactly one sceneUnloaded handler across repeated
            // enables.
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= OnSceneUnloaded;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;
            EnsurePlayerInputRoute();
            EnsureWired();
            Apply();
        }

        private void Start()
        {
            // Start runs after every scene object's Awake and OnEnable, so anything missing during
            // OnEnable gets another chance here.
            EnsurePlayerInputRoute();
            EnsureWired();
            Apply();
        }

        private void OnDisable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= OnSceneUnloaded;
            Unwire();
        }

        private void OnDestroy()
        {
            // Both OnDisable and OnDestroy may run; the steps this class owns in Unwire check or
            // clear their state, so a repeat does nothing for them.
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= OnSceneUnloaded;
            Unwire();
        }

        private void OnSceneUnloaded(UnityEngine.SceneManagement.Scene unloadedScene)
            => EnsurePlayerInputRoute();

        // Если в игровой сцене нет EventSystem, этот компонент создаёт резервный
        // EventSystem и его input-модуль.

        private void EnsurePlayerInputRoute()
        {
            // Nothing is created outside play mode, while disabled, outside the InGame phase or in
            // an unloaded scene.
            if (!Application.isPlaying || !isActiveAndEnabled || phase != UiShellPhase.InGame
                || !gameObject.scene.isLoaded)
                return;

            // Finds an EventSystem in any loaded scene, so one from another scene also suppresses
            // the fallback.
            var eventSystem = FindAnyObjectByType<EventSystem>();
            if (eventSystem == null)
            {
                var go = new GameObject("GameplayEventSystem");
                // Placed in this component's scene and parented under it, so the fallback shares
                // the switcher's lifetime.
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, gameObject.scene);
                go.transform.SetParent(transform, false);
                eventSystem = go.AddComponent<EventSystem>();
                eventSystem.sendNavigationEvents = true;
            }

            // An existing EventSystem without the Input System module gets one added, and the
            // pointer behaviour is set every time, even on a module configured elsewhere.
            var module = eventSystem.GetComponent<InputSystemUIInputModule>();
            if (module == null) module = eventSystem.gameObject.AddComponent<InputSystemUIInputModule>();
            ConfigurePointerRoute(module);
        }

        internal static void ConfigurePointerRoute(InputSystemUIInputModule module)
        {
            // Overwrites whatever pointer behaviour the module had.
            module.pointerBehavior = UIPointerBehavior.SingleMouseOrPenButMultiTouchAndTrack;
        }

        /// <summary>Перепроводка на другой session-стор.</summary>
        public void SetSession(PlayerSessionStore store)
            => SetSessionProvider(store == null ? null : (() => store));

        /// <summary>
        /// Источник стора: binder хранит текущий стор, а provider читает его при проводке.
        /// </summary>
        public void SetSessionProvider(Func<PlayerSessionStore> provider)
        {
            // A null provider falls back to the network bootstrap in EnsureWired.
            Unwire();
            sessionProvider = provider;
            EnsureWired();
            Apply();
        }

        private void EnsureWired()
        {
            // Once wired, nothing changes even if the provider or bootstrap now points elsewhere;
            // callers Unwire first to switch.
            if (binder.IsWired) return;
            if (sessionProvider != null)
            {
                var provided = sessionProvider();
                // A null store leaves everything unwired without falling back to the bootstrap;
                // the next Apply asks the provider again.
                if (provided == null) return;
                session = provided;
                binder.EnsureWired(session, Apply);
                return;
            }
            // Looks up the scene only when no reference is set, and the found bootstrap is kept in
            // the field for later calls.
            if (networkBootstrap == null)
                networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();
            if (networkBootstrap == null) return;
            session = networkBootstrap.PlayerSession;
            binder.EnsureWired(session, Apply);
            // Only the bootstrap path subscribes to SessionReset; the provider path never does.
            if (!sessionResetWired)
            {
                networkBootstrap.SessionReset += Apply;
                sessionResetWired = true;
            }
        }

        private void EnsureChildScreenSourceWired()
        {
            // Searches inactive children because the current plan may have disabled the menu. The
            // value is copied without Apply, since this runs inside Apply before the plan is
            // built.
            if (childScreenSource != null || menuRoot == null) return;
            var source = menuRoot.GetComponentInChildren<IUiChildScreenSource>(true);
            if (source == null) return;
            childScreenSource = source;
            source.ChildScreenOpenChanged += OnChildScreenOpenChanged;
            childScreenOpen = source.ChildScreenOpen;
        }

        private void UnwireChildScreenSource()
        {
            if (childScreenSource == null) return;
            childScreenSource.ChildScreenOpenChanged -= OnChildScreenOpenChanged;
            childScreenSource = null;
        }

        private void OnChildScreenOpenChanged(bool open) => ChildScreenOpen = open;

        // Обвязка оболочки станции живёт внутри stationShellRoot и поднимается после
        // корня; подписка берётся лениво в Apply, как у меню.
        private void EnsureWorkspaceCloseSourceWired()
        {
            // Same lazy pattern as the menu source: one subscription, kept until a root change or
            // Unwire.
            if (workspaceCloseSource != null || stationShellRoot == null) return;
            workspaceCloseSource = stationShellRoot.GetComponentInChildren<IUiWorkspaceCloseSource>(true);
            if (workspaceCloseSource != null) workspaceCloseSource.CloseRequested += OnWorkspaceCloseRequested;
        }

        /// <summary>
        /// Goes through the public setter, so a close is ignored while preparation blocks flight
        /// exit and an Idle preparation is dismissed.
        /// </summary>
        private void OnWorkspaceCloseRequested() => OpenSpaceOpen = false;

        private void UnwireWorkspaceCloseSource()
        {
            if (workspaceCloseSource == null) return;
            workspaceCloseSource.CloseRequested -= OnWorkspaceCloseRequested;
            workspaceCloseSource = null;
        }

        private void Unwire()
        {
            // The order matters: SessionReset is removed while networkBootstrap is still set, and
            // the bootstrap field itself is kept so the next EnsureWired reuses it.
            if (preparation != null) preparation.Changed -= OnPreparationChanged;
            preparation = null;
            binder.Unwire();
            UnwireChildScreenSource();
            UnwireWorkspaceCloseSource();
            if (sessionResetWired && networkBootstrap != null) networkBootstrap.SessionReset -= Apply;
            sessionResetWired = false;
            session = null;
        }

        private UiRootRequest BuildRequest()
        {
            // Before any store is wired the location defaults to InFlight; Apply's snapshot check
            // still clears open space unless preparation holds it.
            var location = session?.LocationState ?? LocationState.InFlight;
            // Passes the raw openSpaceOpen and the preparation hold as separate flags.
            return new UiRootRequest(phase, location, gameMenuOpen, childScreenOpen, openSpaceOpen,
                openSpaceOnContracts, FleetPreparationHeld);
        }

        private void EnsurePreparationWired()
        {
            // Wired once; the handler stays subscribed until Unwire.
            if (preparation != null) return;
            if (networkBootstrap == null)
                networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();
            if (networkBootstrap == null) return;
            preparation = networkBootstrap.FleetPreparation;
            preparation.Changed += OnPreparationChanged;
        }

        private void OnPreparationChanged()
        {
            // The Idle path bypasses SetOpenSpace's guards: it clears both flags directly,
            // dismisses the operation and recomputes.
            if (preparation?.Stage == FleetPreparationStage.Idle)
            {
                // Явная отмена скрывает открытое пространство и замешанный маршрут.
                // Если локация оказалась не-World, Apply оставит полёт в HUD и меню.
                openSpaceOpen = false;
                openSpaceOnContracts = false;
                preparation.Dismiss(preparation.OperationId);
                Apply();
                // The false event is raised even if open space was already closed.
                OpenSpaceChanged?.Invoke(false);
                return;
            }
            // Worked case: the hold appears while openSpaceOpen is false, so forcedOpen is true,
            // the flag is set, Apply runs and then listeners hear true; if it was already open, no
            // event fires.
            bool forcedOpen = FleetPreparationHeld && !openSpaceOpen;
            // The flag stays true after the hold ends, so once the overlay goes, Apply's normal
            // checks decide whether open space remains.
            if (FleetPreparationHeld) openSpaceOpen = true;
            Apply();
            if (forcedOpen) OpenSpaceChanged?.Invoke(true);
        }

        private void Apply()
        {
            // Every entry path retries wiring first, so state changes made before the scene is
            // ready still pick up the session once it exists.
            if (!binder.IsWired) EnsureWired();
            EnsurePreparationWired();
            EnsureChildScreenSourceWired();
            EnsureWorkspaceCloseSourceWired();

            // Открытое пространство без корабля — вход только из World. Легитимно
            // сбрасывается только здесь или в OpenSpaceOpen-сеттере; к этому моменту локация
            // должна быть известна, иначе ложный World стартовым снепшотом
            // обошёл бы обязательное первое чтение.
            if (!FleetPreparationHeld && openSpaceOpen && (phase != UiShellPhase.InGame || session?.HasReceivedSnapshot != true ||
                session.LocationState != LocationState.InFlight))
            {
                // The flag is written directly rather than through SetOpenSpace, so that method's
                // preparation checks and dismissal are not applied.
                openSpaceOpen = false;
                OpenSpaceChanged?.Invoke(false);
            }

            // The plan is built fresh from the current request each time; nothing from the
            // previous plan is kept.
            var plan = UiRootResolver.Resolve(BuildRequest());
            // Roots change only when activeSelf differs, so frequent Apply calls do not re-trigger
            // the roots' OnEnable or OnDisable.
            SetActiveIfChanged(menuRoot, plan.MenuRootActive);
            SetActiveIfChanged(stationShellRoot, plan.StationShellActive);
            SetActiveIfChanged(flightHudRoot, plan.FlightHudActive);

            // Live-обновление плана без пересборки корня: потребитель плана
            // ищется и в неактивных потомках корня.
            NotifyConsumer(menuRoot, plan);
            // The flight HUD gets no plan push; only consumers under the menu and station shell
            // roots are told.
            NotifyConsumer(stationShellRoot, plan);
        }

        private static void NotifyConsumer(GameObject root, UiRootPlan plan)
        {
            if (root == null) return;
            // Only the first consumer found under the root, active or not, receives the plan; a
            // missing root or consumer is skipped.
            var consumer = root.GetComponentInChildren<IUiRootPlanConsumer>(true);
            consumer?.ApplyPlan(plan);
        }

        private static void SetActiveIfChanged(GameObject go, bool active)
        {
            // Compares activeSelf rather than activeInHierarchy, so a root under an inactive
            // parent is still set to what the plan says.
            if (go != null && go.activeSelf != active) go.SetActive(active);
        }
    }
}
