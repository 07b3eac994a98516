/*
 * Runs the in-flight pause menu and the "open space" panel, turning keyboard, touch and shortcut
 * events into open and close decisions. Awake or OnEnable looks up any missing scene objects. Once
 * all four required references exist, it builds a GameplayMenuControllerCore around a runtime
 * adapter. OnEnable subscribes to input, presenter and live network events, and OnDisable closes
 * the menu and removes the same subscriptions. Frame stamps and a key-release latch stop the key
 * that closed a panel from reopening something on the same frame or while it is still held. Fleet
 * preparation state can block the exit and keeps the pilot input in menu mode while its overlay
 * shows.
 */
namespace ALRALOR.Game;

using System;
using System.Threading.Tasks;
using ALRALOR.Network;
using ALRALOR.Network.Personal;
using ALRALOR.Network.Session;
using ALRALOR.Network.World;
using ALRALOR.Physics;
using ALRALOR.Shared.Ships;
using ALRALOR.UI;
using ALRALOR.UI.Menu;
using UnityEngine;
using UnityEngine.InputSystem;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

[DisallowMultipleComponent]
public sealed class GameplayMenuController : MonoBehaviour
{
    [SerializeField] private NetworkBootstrap networkBootstrap;
    [SerializeField] private PilotInputController pilotInput;
    [SerializeField] private UiToolkitRootSwitcher rootSwitcher;
    [SerializeField] private MenuRootPresenter presenter;
    /// <summary>
    /// Not serialized: it is filled only by the scene-wide search in ResolveSceneReferences, and it
    /// may stay null.
    /// </summary>
    private MotionGridRenderer motionGrid;

    private GameplayMenuControllerCore core;
    private UnityGameplayMenuRuntime runtime;
    /// <summary>
    /// Frame on which open space closed or the menu was resumed; RequestMenu ignores requests on
    /// that frame, so one Escape press that closes a panel does not also open the pause menu. -1
    /// means none yet.
    /// </summary>
    private int lastClosedFrame = -1;
    /// <summary>
    /// Frame of the last open-space open or close; Update and OnProjectsShortcut skip that frame,
    /// so the press that toggled the panel is not acted on a second time.
    /// </summary>
    private int lastOpenSpaceTransitionFrame = -1;
    /// <summary>
    /// The exact instances subscribed in WireLiveContext, kept so UnwireLiveContext detaches from
    /// those objects even if the bootstrap's properties have changed since.
    /// </summary>
    private PlayerSessionStore wiredSession;
    private RenderSnapshotStore wiredRenderStore;
    private LocalEntityResolver wiredResolver;
    /// <summary>
    /// Set when open space closes while J or Escape is still held, and cleared in Update once both
    /// keys are up.
    /// </summary>
    private bool suppressClosingKeyUntilRelease;

    private void Update()
    {
        // With no keyboard, all keyboard handling stops, including clearing the release latch.
        var keyboard = Keyboard.current;
        if (keyboard is null)
        {
            return;
        }

        // The latch is cleared before the early returns below, so it also resets while preparation
        // blocks the exit.
        if (this.suppressClosingKeyUntilRelease
            && !keyboard.jKey.isPressed && !keyboard.escapeKey.isPressed)
        {
            this.suppressClosingKeyUntilRelease = false;
        }

        // While preparation blocks the exit, Escape can only ask for the pause menu, and J or
        // Escape never close open space here.
        if (this.networkBootstrap?.FleetPreparation.BlocksFlightExit == true)
        {
            if (keyboard.escapeKey.wasPressedThisFrame && this.core?.IsOpen != true)
            {
                this.OnPauseRequested();
            }

            return;
        }

        // Example: if a shortcut opened open space earlier on frame 100, Update on frame 100 sees
        // the transition stamp and returns, so the same J press does not close it again.
        if (this.rootSwitcher?.OpenSpaceOpen != true
            || Time.frameCount == this.lastOpenSpaceTransitionFrame)
        {
            return;
        }

        if (keyboard.jKey.wasPressedThisFrame || keyboard.escapeKey.wasPressedThisFrame)
        {
            this.CloseOpenSpace();
        }
    }

    /// <summary>
    /// The core is built only when all four required references resolved; otherwise it stays null
    /// and every core?. call does nothing.
    /// </summary>
    private void Awake()
    {
        this.ResolveSceneReferences();
        if (this.networkBootstrap != null
            && this.pilotInput != null
            && this.rootSwitcher != null
            && this.presenter != null)
        {
            var runtime = new UnityGameplayMenuRuntime(
                this,
                this.networkBootstrap,
                this.pilotInput,
                this.rootSwitcher,
                this.presenter);
            this.runtime = runtime;
            this.core = new GameplayMenuControllerCore(runtime, this.ReadMotionGrid, this.ToggleMotionGrid);
        }
    }

    private void OnEnable()
    {
        // Repeats the lookup for the case where Awake could not resolve everything; the null check
        // keeps an existing core, and with it its IsOpen state, from being replaced.
        this.ResolveSceneReferences();
        if (this.core is null
            && this.networkBootstrap != null
            && this.pilotInput != null
            && this.rootSwitcher != null
            && this.presenter != null)
        {
            var runtime = new UnityGameplayMenuRuntime(
                this,
                this.networkBootstrap,
                this.pilotInput,
                this.rootSwitcher,
                this.presenter);
            this.runtime = runtime;
            this.core = new GameplayMenuControllerCore(runtime, this.ReadMotionGrid, this.ToggleMotionGrid);
        }

        if (this.pilotInput != null)
        {
            this.pilotInput.PauseRequested += this.OnPauseRequested;
        }
        if (this.pilotInput != null)
        {
            this.pilotInput.ProjectsRequested += this.OnProjectsRequested;
        }
        ProjectsShortcut.Requested += this.OnProjectsShortcut;
        ALRALOR.Input.TouchInputHub.OpenSpaceRequested += this.OnTouchOpenSpace;
        ALRALOR.Input.MenuRequestHub.Requested += this.OnPauseRequested;
        ALRALOR.Input.MenuRequestHub.OpenRequested += this.OnMenuOpenRequested;
        if (this.rootSwitcher != null)
        {
            this.rootSwitcher.OpenSpaceChanged += this.OnOpenSpaceChanged;
        }
        if (this.motionGrid != null)
        {
            this.motionGrid.ProfileLoaded += this.OnLiveContextChanged;
        }

        if (this.presenter != null)
        {
            this.presenter.ResumeRequested += this.OnResumeRequested;
            this.presenter.MotionGridRequested += this.OnMotionGridRequested;
            this.presenter.ReturnToMainMenuRequested += this.OnReturnRequested;
            this.presenter.ExitGameRequested += this.OnExitRequested;
        }

        // Wired last: WireLiveContext ends by calling OnPreparationChanged, which pushes the
        // initial pilot menu flag and refreshes the view.
        this.WireLiveContext();
    }

    private void OnDisable()
    {
        // The open menu is closed first, while the runtime's pilot input and switcher are still
        // reachable.
        this.core?.UnwindLifecycle();
        if (this.rootSwitcher != null)
        {
            // Open space is closed before its change event is unsubscribed.
            this.rootSwitcher.OpenSpaceOpen = false;
            this.rootSwitcher.OpenSpaceChanged -= this.OnOpenSpaceChanged;
        }
        ProjectsShortcut.Requested -= this.OnProjectsShortcut;
        ALRALOR.Input.TouchInputHub.OpenSpaceRequested -= this.OnTouchOpenSpace;
        ALRALOR.Input.MenuRequestHub.Requested -= this.OnPauseRequested;
        ALRALOR.Input.MenuRequestHub.OpenRequested -= this.OnMenuOpenRequested;
        this.UnwireLiveContext();
        if (this.motionGrid != null)
        {
            this.motionGrid.ProfileLoaded -= this.OnLiveContextChanged;
        }
        if (this.pilotInput != null)
        {
            this.pilotInput.PauseRequested -= this.OnPauseRequested;
        }
        if (this.pilotInput != null)
        {
            this.pilotInput.ProjectsRequested -= this.OnProjectsRequested;
        }

        if (this.presenter != null)
        {
            this.presenter.ResumeRequested -= this.OnResumeRequested;
            this.presenter.MotionGridRequested -= this.OnMotionGridRequested;
            this.presenter.ReturnToMainMenuRequested -= this.OnReturnRequested;
            this.presenter.ExitGameRequested -= this.OnExitRequested;
        }
    }

    private void OnPauseRequested()
    {
        // A pause request may close open space instead of opening the menu; see RequestMenu.
        this.RequestMenu(openMenu: false);
    }

    private void OnMenuOpenRequested()
    {
        // An explicit open request skips the open-space close and opens the menu even when open
        // space is showing.
        this.RequestMenu(openMenu: true);
    }

    /// <summary>
    /// Checks run in order: a dedicated-sky preparation block, a pending launch cancel, same-frame
    /// or held-key or already-open suppression, a preparation overlay, and finally the open-space
    /// close for pause requests.
    /// </summary>
    private void RequestMenu(bool openMenu)
    {
        var preparation = this.networkBootstrap?.FleetPreparation;
        if (preparation?.UsesDedicatedSky == true && preparation.BlocksFlightExit)
        {
            return;
        }

        // If the launch coordinator reports that it cancelled a launch, the press is consumed and
        // nothing else happens.
        if (this.ResolveLaunchCoordinator()?.TryCancelLaunchByEscape() == true)
        {
            return;
        }

        if (Time.frameCount == this.lastClosedFrame
            || this.suppressClosingKeyUntilRelease
            || this.core?.IsOpen == true)
        {
            return;
        }
        // With a preparation overlay showing, the menu opens even when open space is open and the
        // request was a pause.
        if (this.networkBootstrap?.FleetPreparation.HasOverlay == true)
        {
            this.core?.Open();
            return;
        }

        if (!openMenu && this.rootSwitcher?.OpenSpaceOpen == true)
        {
            this.CloseOpenSpace();
            return;
        }

        this.core?.Open();
    }

    private void OnProjectsRequested() => ProjectsShortcut.Request();

    private void OnTouchOpenSpace(bool contracts)
    {
        if (contracts)
        {
            ProjectsShortcut.RequestContracts();
            return;
        }
        ProjectsShortcut.Request();
    }

    /// <summary>
    /// Toggles open space: only the "PROJECTS" and "CONTRACTS" tabs are accepted. A second request
    /// while it is open closes it rather than switching the tab.
    /// </summary>
    private void OnProjectsShortcut(string tab)
    {
        if (this.networkBootstrap?.FleetPreparation.BlocksFlightExit == true)
        {
            return;
        }

        if (tab is not ("PROJECTS" or "CONTRACTS") || this.core?.IsOpen == true
            || this.rootSwitcher == null
            || this.suppressClosingKeyUntilRelease
            || Time.frameCount == this.lastOpenSpaceTransitionFrame)
        {
            return;
        }

        if (this.rootSwitcher.OpenSpaceOpen)
        {
            this.CloseOpenSpace();
            return;
        }

        // The argument is true only for the contracts tab.
        this.rootSwitcher.OpenOpenSpace(tab == "CONTRACTS");
    }

    private void CloseOpenSpace()
    {
        if (this.rootSwitcher != null)
        {
            this.rootSwitcher.OpenSpaceOpen = false;
        }
    }

    private void OnOpenSpaceChanged(bool open)
    {
        // Every transition stamps the frame, and a close also stamps lastClosedFrame and arms the
        // latch if J or Escape is still down.
        this.lastOpenSpaceTransitionFrame = Time.frameCount;
        if (!open)
        {
            this.lastClosedFrame = Time.frameCount;
            var keyboard = Keyboard.current;
            this.suppressClosingKeyUntilRelease = keyboard is not null
                && (keyboard.jKey.isPressed || keyboard.escapeKey.isPressed);
        }
        if (this.pilotInput != null)
        {
            // The flag combines three sources, so closing open space does not release pilot input
            // while the pause menu or the preparation overlay still shows.
            this.pilotInput.SetGameMenuOpen(
                open || this.core?.IsOpen == true || this.networkBootstrap?.FleetPreparation.HasOverlay == true);
        }
    }
    /// <summary>
    /// Recomputes the same three-way pilot flag as OnOpenSpaceChanged, then re-renders the menu if
    /// it is open.
    /// </summary>
    private void OnPreparationChanged()
    {
        if (this.pilotInput != null)
        {
            this.pilotInput.SetGameMenuOpen(
                this.rootSwitcher?.OpenSpaceOpen == true
                || this.core?.IsOpen == true
                || this.networkBootstrap?.FleetPreparation.HasOverlay == true);
        }
        this.core?.RefreshView();
    }

    private void OnResumeRequested()
    {
        // Stamping the frame stops a request on the same frame from reopening the menu at once.
        this.lastClosedFrame = Time.frameCount;
        this.core?.Resume();
    }


    /// <summary>
    /// Null means no renderer was found, and it is passed to the view as unknown.
    /// </summary>
    private bool? ReadMotionGrid() => this.motionGrid == null ? null : this.motionGrid.MenuState;

    private bool ToggleMotionGrid() => this.motionGrid != null && this.motionGrid.TryToggle();
    private void OnMotionGridRequested() => this.core?.ToggleMotionGrid();

    /// <summary>
    /// The returned task is discarded; failures are logged inside the core's RunCommandAsync.
    /// </summary>
    private void OnReturnRequested() => this.core?.ReturnToMainMenuAsync();

    private void OnExitRequested() => this.core?.ExitGameAsync();

    private void OnLiveContextChanged() => this.core?.RefreshView();
    private void OnSectorChanged(int _) => this.core?.RefreshView();
    private void OnShipResolved(uint _) => this.core?.RefreshView();

    /// <summary>
    /// Subscribes to the objects the bootstrap exposes right now. FleetPreparation is dereferenced
    /// without a null check, so it must exist whenever networkBootstrap does.
    /// </summary>
    private void WireLiveContext()
    {
        if (this.networkBootstrap == null)
        {
            return;
        }
        this.wiredSession = this.networkBootstrap.PlayerSession;
        this.wiredRenderStore = this.networkBootstrap.RenderStore;
        this.wiredResolver = this.networkBootstrap.Resolver;
        if (this.wiredSession is not null)
        {
            this.wiredSession.Changed += this.OnLiveContextChanged;
        }

        if (this.wiredRenderStore is not null)
        {
            this.wiredRenderStore.SectorConfigChanged += this.OnLiveContextChanged;
        }

        if (this.wiredResolver is not null)
        {
            this.wiredResolver.Resolved += this.OnShipResolved;
            this.wiredResolver.Cleared += this.OnLiveContextChanged;
        }

        this.networkBootstrap.SectorChanged += this.OnSectorChanged;
        this.networkBootstrap.SessionReset += this.OnLiveContextChanged;
        this.networkBootstrap.LocalShipStateAvailabilityChanged += this.OnLiveContextChanged;
        this.networkBootstrap.FleetPreparation.Changed += this.OnPreparationChanged;
        this.OnPreparationChanged();
    }

    private void UnwireLiveContext()
    {
        if (this.wiredSession is not null)
        {
            this.wiredSession.Changed -= this.OnLiveContextChanged;
        }

        if (this.wiredRenderStore is not null)
        {
            this.wiredRenderStore.SectorConfigChanged -= this.OnLiveContextChanged;
        }

        if (this.wiredResolver is not null)
        {
            this.wiredResolver.Resolved -= this.OnShipResolved;
            this.wiredResolver.Cleared -= this.OnLiveContextChanged;
        }

        if (this.networkBootstrap != null)
        {
            this.networkBootstrap.SectorChanged -= this.OnSectorChanged;
            this.networkBootstrap.SessionReset -= this.OnLiveContextChanged;
            this.networkBootstrap.LocalShipStateAvailabilityChanged -= this.OnLiveContextChanged;
            this.networkBootstrap.FleetPreparation.Changed -= this.OnPreparationChanged;
        }
        // The stored references are cleared so the next WireLiveContext starts from the
        // bootstrap's current objects.
        this.wiredSession = null;
        this.wiredRenderStore = null;
        this.wiredResolver = null;
    }

    /// <summary>
    /// Only missing references are filled: the switcher comes from this object, the presenter from
    /// its children (inactive ones included), and the rest from anywhere in the scene.
    /// </summary>
    private void ResolveSceneReferences()
    {
        this.networkBootstrap ??= FindFirstObjectByType<NetworkBootstrap>();
        this.pilotInput ??= FindFirstObjectByType<PilotInputController>();
        this.rootSwitcher ??= GetComponent<UiToolkitRootSwitcher>();
        this.presenter ??= GetComponentInChildren<MenuRootPresenter>(includeInactive: true);
        this.motionGrid ??= FindFirstObjectByType<MotionGridRenderer>();
    }

    private GameLaunchCoordinator ResolveLaunchCoordinator()
        => GameLaunchCoordinator.ResolveOwner();

    /// <summary>
    /// Returns an empty string when the hull is not in the catalog, and BuildView then leaves out
    /// the "aboard" part.
    /// </summary>
    internal static string ResolveShipDisplayName(string hullId)
        => ShipPresentationCatalog.TryResolve(hullId, out var presentation)
            ? presentation.ShortName
            : string.Empty;

    /// <summary>
    /// Adapter that gives the core live world values for the view and applies its open and close
    /// decisions to the pilot input, the root switcher and the presenter.
    /// </summary>
    private sealed class UnityGameplayMenuRuntime : IGameplayMenuRuntime
    {
        private readonly GameplayMenuController owner;
        private readonly NetworkBootstrap network;
        private readonly PilotInputController pilot;
        private readonly UiToolkitRootSwitcher switcher;
        private readonly MenuRootPresenter menuPresenter;

        public UnityGameplayMenuRuntime(
            GameplayMenuController owner,
            NetworkBootstrap network,
            PilotInputController pilot,
            UiToolkitRootSwitcher switcher,
            MenuRootPresenter menuPresenter)
        {
            this.owner = owner;
            this.network = network;
            this.pilot = pilot;
            this.switcher = switcher;
            this.menuPresenter = menuPresenter;
        }

        /// <summary>
        /// Falls back to Public when no launch coordinator resolves.
        /// </summary>
        public GameWorldMode ActiveMode
            => this.owner.ResolveLaunchCoordinator()?.ActiveMode
                ?? GameWorldMode.Public;

        /// <summary>
        /// Without a session this counts as in flight, so the view shows the sector line.
        /// </summary>
        public LocationState LocationState
            => this.network.PlayerSession?.LocationState ?? LocationState.InFlight;

        public string SectorName
            => this.network.RenderStore?.CurrentSectorName ?? string.Empty;

        public string ShipDisplayName
            => ResolveShipDisplayName(this.network.Resolver?.HullId);

        /// <summary>
        /// Station id 0 is passed when there is no session.
        /// </summary>
        public string StationName
            => this.network.RenderStore is null
                ? string.Empty
                : ALRALOR.Network.Station.StationDirectory.ResolveName(
                    this.network.RenderStore.PeekStationSnapshots(),
                    this.network.PlayerSession?.StationIdOrZero ?? 0);

        public void SetPilotMenuOpen(bool open)
        {
            if (this.pilot != null)
            {
                // The pilot stays in menu mode while open space is open, even after the core
                // closes the menu; the switcher is used here without a null check.
                this.pilot.SetGameMenuOpen(open || this.switcher.OpenSpaceOpen);
            }
        }

        public void SetOverlayOpen(bool open)
        {
            if (this.switcher != null)
            {
                this.switcher.GameMenuOpen = open;
            }
        }

        public void RenderGameMenu(MenuRootPresenter.GameMenuView view)
        {
            this.menuPresenter.RenderGameMenu(view);
        }

        public void SetCommandInFlight(bool inFlight)
        {
            this.menuPresenter.SetGameMenuCommandInFlight(inFlight);
        }

        /// <summary>
        /// Before the network goes down, the selection is refreshed and handed to the coordinator
        /// with the session, the applied snapshot context and the sector id (0 if none), and only
        /// then is the network shutdown awaited.
        /// </summary>
        public Task ShutdownNetworkAsync()
        {
            var selection = UnityEngine.Object.FindFirstObjectByType<WorldObjectSelectionController>();
            selection?.RefreshSelection();
            var coordinator = this.owner.ResolveLaunchCoordinator();
            if (coordinator is not null)
            {
                coordinator.CapturePersonalSelection(
                    selection == null ? default : selection.Snapshot,
                    this.network.PlayerSession,
                    this.network.AppliedLocalSnapshotContext,
                    this.network.RenderStore?.CurrentSectorId ?? 0);
            }
            return this.network.ShutdownAsync();
        }

        public Task ShutdownSessionAsync()
            => this.owner.ResolveLaunchCoordinator()?.ShutdownSessionAsync() ?? Task.CompletedTask;

        /// <summary>
        /// Polls the load operation, yielding between checks, until Unity reports that it is done.
        /// </summary>
        public async Task LoadSceneAsync(string sceneName)
        {
            var operation = SceneManager.LoadSceneAsync(sceneName);
            while (!operation.isDone)
            {
                await Task.Yield();
            }
        }

        public void QuitApplication() => Application.Quit();

        public void LogException(Exception exception)
        {
            Debug.LogException(exception, this.owner);
        }
    }
}
