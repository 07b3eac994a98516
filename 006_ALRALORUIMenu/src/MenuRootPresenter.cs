/*
 * Drives the title menu, the in-game pause menu and a shared child-screen shell that all live in
 * one UIDocument, by looking up named elements and toggling USS classes on them. OnEnable makes
 * sure an Input System UI event path exists, attaches to the current GameLaunchCoordinator owner,
 * binds the document root, repaints from the coordinator's state and then shows the remembered
 * screen. Keyboard, hover and click input move a selection on each menu. Activating a world row
 * calls a start delegate taken from the coordinator, and every StateChanged callback repaints both
 * mode cards from scratch. Child screens (keybindings, about, credits) are built once per bound
 * root, owned for disposal, and return to the screen they were opened from. A static plain-sky
 * hint source and change event are shared by all instances and feed the build stamp shown on both
 * menus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using ALRALOR.Input;
using ALRALOR.Network.Personal;
using ALRALOR.Network.Ui;

namespace ALRALOR.UI.Menu
{
    /// <summary>Первый экран: запускает Private World, Public World или выходит.</summary>
    [DisallowMultipleComponent][RequireComponent(typeof(UIDocument))]
    public sealed class MenuRootPresenter : MonoBehaviour, IUiRootPlanConsumer, IUiChildScreenSource
    {
        /// <summary>
        /// Element names that BindRoot queries under the document root; VisibleScreenClass is the
        /// one class SetVisible toggles to show exactly one of the three screens.
        /// </summary>
        public const string MainMenuScreenName = "MainMenuScreen";
        public const string GameMenuScreenName = "GameMenuScreen";
        public const string ChildScreenShellName = "ChildScreenShell";
        public const string VisibleScreenClass = "menu-screen--visible";
        public const string InputActionsResourceName = "PlayerInputActions";
        /// <summary>
        /// Row states exist only as USS class names toggled on the elements; selection, busy,
        /// failed, pressed, disabled and server-full never change inline style.
        /// </summary>
        const string SelectedClass = "menu-item--selected", BusyClass = "menu-item--busy";
        const string FailedClass = "menu-item--failed", PressedClass = "menu-item--pressed";
        const string DisabledClass = "menu-item--disabled", ServerFullClass = "menu-item--server-full";
        const string RetryClass = "mode-action--retry";
        const string BusyScreenClass = "menu-screen--busy";
        const string CancelVisibleClass = "cancel-hint--visible";
        const string GameItemClass = "game-menu-item";
        const string GameCommandClass = "menu-item--command";
        /// <summary>
        /// Ready subtitles are written back by ResetModeCard on every launch-state render, so any
        /// busy or failure text is replaced once the state leaves those cases.
        /// </summary>
        const string PrivateReadySubtitle = "Your world, your progress. Play solo or invite friends.";
        const string PublicReadySubtitle = "Join a persistent world with other players.";
        const string ServerConnectingSubtitle = "Connecting to the server…";
        /// <summary>
        /// Used only while the private world is unavailable: the private subtitle then becomes a
        /// link that arms and opens this page through the two external-link delegates.
        /// </summary>
        const string DownloadPageUrl = "https://play.example/download/";
        const string PrivateBrowserSubtitle = "In the desktop version: <u>play.example/download</u>";
        const string LinkClass = "mode-subtitle--link";
        /// <summary>
        /// allGameMenuItems holds every element carrying the game-menu-item class found at bind;
        /// gameMenuItems is the navigable subset rebuilt by RebuildGameMenuItems, and
        /// gameMenuSelection indexes the subset, not the full list.
        /// </summary>
        readonly List<VisualElement> allGameMenuItems = new List<VisualElement>();
        readonly List<VisualElement> gameMenuItems = new List<VisualElement>();
        /// <summary>
        /// Per-card animation dots and progress bar, filled by CacheBusyIndicator at bind and
        /// cleared at unbind.
        /// </summary>
        readonly List<VisualElement> privateBusyDots = new List<VisualElement>();
        readonly List<VisualElement> publicBusyDots = new List<VisualElement>();
        /// <summary>
        /// The serialized value is overwritten on every OnEnable by
        /// GameLaunchCoordinator.ResolveOwner and on every OwnerChanged notification.
        /// </summary>
        [SerializeField] GameLaunchCoordinator launchCoordinator;
        UIDocument document;
        VisualElement boundRoot, mainMenuScreen, gameMenuScreen, childScreenShell, privateModeItem, publicModeItem;
        VisualElement keybindingsItem, aboutItem, mainFullscreenItem, exitItem, exitSeparator, gameExitItem;
        VisualElement gameFullscreenItem, gameMotionGridItem, cancelHint;
        Label gameMotionGridDescription;
        /// <summary>
        /// Null hides the motion-grid row entirely; true or false shows it with ON or OFF. Only a
        /// change between null and non-null alters the navigable list.
        /// </summary>
        bool? gameMotionGridState;
        /// <summary>
        /// Overrides for BrowserFullscreen.Supported and BrowserFullscreen.Active; null means the
        /// real browser values are read.
        /// </summary>
        bool? fullscreenSupportForTests, fullscreenActiveForTests;
        Label privateSubtitle, publicSubtitle, privateStatus, publicStatus;
        Label privateReason, publicReason, privateAction, publicAction;
        VisualElement privateActionHint, publicActionHint;
        Label buildStamp, gameModeLabel, gameLocationLabel, gameReturnConsequence;
        Label gameBuildStamp;
        VisualElement privateBusyProgress, publicBusyProgress;
        /// <summary>
        /// Repeating scheduler item for the busy dots, created once on the bound root and then
        /// paused or resumed. busyAnimationFrame counts ticks since the last stop.
        /// </summary>
        IVisualElementScheduledItem busyAnimation;
        int busyAnimationFrame;
        /// <summary>
        /// Per-frame scheduler item that keeps re-asserting focus after a screen switch;
        /// focusPanelHandoffCompleted marks that its first forced blur and focus pass has run.
        /// </summary>
        IVisualElementScheduledItem focusHandoff;
        bool focusPanelHandoffCompleted;
        /// <summary>
        /// Bound to the coordinator's methods in RebindLaunchCoordinator and cleared to null when
        /// there is no coordinator; LaunchSelectedAsync silently skips a null starter.
        /// </summary>
        Func<Task> startPersonal, startPersonalNewGame, startPublic;
        /// <summary>At most one Continue…New Game cycle per incident (decisions §3): a decline never
        /// re-offers, because the second offer is then enforced by the honest failure screen.</summary>
        bool newGameOffered;
        internal const string NewGameAction = "NEW GAME";
        /// <summary>
        /// Starts true and is changed only through SetPublicWorldAvailability.
        /// </summary>
        bool publicWorldAvailable = true;
        Action cancelLaunch, quitApplication;
        /// <summary>
        /// Replaceable hooks for the private-row download link; by default they forward to
        /// BrowserLink.
        /// </summary>
        Action<string> armExternalLink = BrowserLink.Arm, openExternalLink = BrowserLink.Open;
        /// <summary>
        /// selection is the highlighted main-menu row; activeLaunchSelection is the world row whose
        /// card shows busy or failure output, and it survives selection changes.
        /// </summary>
        MenuSelection selection, activeLaunchSelection;
        GameLaunchState launchState;
        /// <summary>
        /// Set when a launch is requested or an active state is rendered, and cleared by any
        /// non-active render. While it is set, ActivateSelected refuses to start a second launch.
        /// </summary>
        bool activationPending;
        bool? browserPlatformForTests;
        /// <summary>
        /// Remembered across disable and enable, so OnEnable reopens whichever screen was last
        /// shown.
        /// </summary>
        MenuScreenKind visibleScreen = MenuScreenKind.Main;
        /// <summary>
        /// Frame numbers start at -1, which never matches Time.frameCount, so the Escape guard is
        /// inactive until ShowScreen records a real frame.
        /// </summary>
        int gameMenuSelection, gameMenuOpenedFrame = -1, gameMenuResumeRequestedFrame = -1;
        /// <summary>
        /// While true, the game menu ignores navigation, hover, clicks, pointer presses and
        /// activation, until SetGameMenuCommandInFlight(false) or the next ShowScreen(GameMenu).
        /// </summary>
        bool gameMenuCommandInFlight;
        ChildScreenShellController childShellController;
        AboutBodyController aboutBodyController;
        string controlsRootForTests;
        /// <summary>
        /// Set from clock when a connecting span starts and reset to -1 otherwise. Only its sign is
        /// read, as the gate for refreshing the connecting subtitle on busy ticks.
        /// </summary>
        float connectingSince = -1f;
        Func<float> clock = () => Time.unscaledTime;
        /// <summary>
        /// Screen to restore when the child shell closes. It is recorded only when entering the
        /// child shell from outside, so moving between child pages keeps the first origin.
        /// </summary>
        MenuScreenKind childReturnScreen = MenuScreenKind.Main;
        /// <summary>
        /// Every disposable created for the child shell, in creation order, so ReleaseChildShell
        /// can dispose them newest first.
        /// </summary>
        readonly List<IDisposable> childShellParts = new List<IDisposable>();
        public event Action ResumeRequested;
        public event Action KeybindingsRequested, AboutRequested, MotionGridRequested;
        public event Action ReturnToMainMenuRequested, ExitGameRequested;
        /// <summary>Browser build detection; Exit is absent from upstream web GL.</summary>
        bool IsBrowser => browserPlatformForTests ?? Application.platform == RuntimePlatform.WebGLPlayer;
        /// <summary>Private - desktop-only (decisions §2 A): the personal server must launch as a child
        /// Process, which a browser build cannot do. The row stays, muted, with the download page.</summary>
        bool PrivateWorldAvailable => !IsBrowser;
        /// <summary>
        /// Desktop builds never offer fullscreen; only a browser build asks BrowserFullscreen, or
        /// the override, whether the page supports it.
        /// </summary>
        bool FullscreenAvailable => IsBrowser ? (fullscreenSupportForTests ?? BrowserFullscreen.Supported) : false;
        public MenuScreenKind VisibleScreen => visibleScreen;
        public bool ChildScreenOpen => visibleScreen == MenuScreenKind.Child;
        public event Action<bool> ChildScreenOpenChanged;
        public VisualElement MainMenuScreen => mainMenuScreen;
        public VisualElement GameMenuScreen => gameMenuScreen;
        public VisualElement ChildScreenShell => childScreenShell;
        public ChildScreenShellController ChildShell => childShellController;
        /// <summary>
        /// The order matters here: the input route must exist before the UI takes pointer events,
        /// and the coordinator must be bound before RenderLaunchState reads its state. ShowScreen
        /// runs last so visibility classes and focus match the remembered screen after a rebind.
        /// </summary>
        void OnEnable()
        {
            EnsurePlayerInputRoute();
            if (document == null) document = GetComponent<UIDocument>();
            // Removing the handler before adding it keeps a single subscription across repeated
            // enable cycles.
            GameLaunchCoordinator.OwnerChanged -= OnLaunchCoordinatorOwnerChanged;
            GameLaunchCoordinator.OwnerChanged += OnLaunchCoordinatorOwnerChanged;
            EnsureLaunchCoordinator();
            quitApplication = QuitApplication;
            var root = document.rootVisualElement;
            // A UIDocument whose root is not yet built is bound later and lazily through
            // EnsureScreenRoots.
            if (root != null) BindRoot(root);
            RenderLaunchState(launchCoordinator != null ? launchCoordinator.State : GameLaunchState.Idle,
                launchCoordinator != null ? launchCoordinator.FailureMessage : string.Empty);
            ShowScreen(visibleScreen);
        }
        
        /// <summary>A host without a primary Camera must not reject pointer clicks.</summary>
        static void EnsurePlayerInputRoute()
        {
            // Reuses any EventSystem in the scene or creates one, then adds an
            // InputSystemUIInputModule if missing so pointer and navigation events come from the
            // Input System.
            var eventSystem = UnityEngine.Object.FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>();
            if (eventSystem == null)
            {
                eventSystem = new GameObject("EventSystem",
                    typeof(UnityEngine.EventSystems.EventSystem)).GetComponent<UnityEngine.EventSystems.EventSystem>();
            }
            if (eventSystem.GetComponent<InputSystemUIInputModule>() == null)
                eventSystem.gameObject.AddComponent<InputSystemUIInputModule>();
        }
        /// <summary>
        /// Detaching the coordinator also clears the start and cancel delegates, so a disabled
        /// presenter cannot launch anything. Unbinding removes every element callback registered by
        /// BindRoot.
        /// </summary>
        void OnDisable()
        {
            GameLaunchCoordinator.OwnerChanged -= OnLaunchCoordinatorOwnerChanged;
            RebindLaunchCoordinator(null);
            UnbindRoot();
        }
        /// <summary>
        /// Repeats the OnDisable teardown. After OnDisable has run, the coordinator is already null
        /// and the item lists are already empty.
        /// </summary>
        void OnDestroy()
        {
            GameLaunchCoordinator.OwnerChanged -= OnLaunchCoordinatorOwnerChanged;
            RebindLaunchCoordinator(null);
            UnbindRoot();
        }
        /// <summary>
        /// Switching only on a real change keeps repeated identical plans from resetting focus or
        /// the game-menu selection.
        /// </summary>
        public void ApplyPlan(UiRootPlan plan) { if (plan.Menu != visibleScreen) ShowScreen(plan.Menu); }
        /// <summary>Moving away from the overlay releases the browser's pending fullscreen request.</summary>
        public void ShowScreen(MenuScreenKind screen)
        {
            // Captured before visibleScreen is overwritten. It decides both the
            // ChildScreenOpenChanged notification and whether the game-menu row is kept.
            var wasChildOpen = visibleScreen == MenuScreenKind.Child;
            visibleScreen = screen;
            // Any screen other than the two menus, the child shell included, drops a pending
            // browser fullscreen request.
            if (screen != MenuScreenKind.Main && screen != MenuScreenKind.GameMenu) BrowserFullscreen.Cancel();
            // Lazy bind, so ShowScreen also works when it is called before the root was available
            // in OnEnable.
            EnsureScreenRoots();
            SetVisible(mainMenuScreen, screen == MenuScreenKind.Main);
            SetVisible(gameMenuScreen, screen == MenuScreenKind.GameMenu);
            SetVisible(childScreenShell, screen == MenuScreenKind.Child);
            if (screen == MenuScreenKind.Main)
            {
                // The title screen refreshes its stamp and drops any game-menu highlight before
                // taking focus.
                RefreshBuildStamps();
                ClearGameMenuSelection();
                FocusScreen(mainMenuScreen);
            }
            else if (screen == MenuScreenKind.GameMenu)
            {
                // Frame-scoped guard (codex-fix-scoos-menu 2026-05-14, CHG-20260514-4): record
                // when this menu was opened so the NavigationCancel handler below can ignore
                // the same-frame cancel that ESC's key-up from the ESC-press that switched
                // from the world to the menu would otherwise fire — and instantly close us.
                gameMenuOpenedFrame = Time.frameCount;
                // Forget any prior-cycle Escape delivery so a later cancel after
                // fresh ESC presses and releases is answered.
                gameMenuResumeRequestedFrame = -1;
                // Main-menu highlights are cleared while the pause menu shows, and ApplySelection
                // puts them back when Main is shown again.
                SetSelected(privateModeItem, false);
                SetSelected(publicModeItem, false);
                SetSelected(keybindingsItem, false);
                SetSelected(aboutItem, false);
                SetSelected(mainFullscreenItem, false);
                SetSelected(exitItem, false);
                // Preserve the focused command only while returning from its child screen, whether
                // that return restores the main or in-game root.
                // A resumed session may open the menu directly, with no stale ExitAction.
                if (!wasChildOpen || childReturnScreen != screen) gameMenuSelection = 0;
                // Each opening of the pause menu starts with commands unlocked, even if a previous
                // Return or Exit left the lock set.
                SetGameMenuCommandInFlight(false);
                ApplyGameMenuSelection();
                FocusScreen(gameMenuScreen);
            }
            else if (screen == MenuScreenKind.Child)
            {
                ClearGameMenuSelection();
                FocusScreen(childScreenShell, childShellController?.BackButton);
            }
            else
            {
                // Any other screen kind hides all three roots, so the focus loop is stopped
                // instead of chasing a hidden element.
                StopFocusHandoff();
                ClearGameMenuSelection();
            }
            // Re-applies the main highlight that the GameMenu branch cleared on its way out.
            if (screen == MenuScreenKind.Main) ApplySelection();
            var childOpen = screen == MenuScreenKind.Child;
            // Fires only on transitions into or out of the child shell, not on moves between the
            // two menus.
            if (childOpen != wasChildOpen) ChildScreenOpenChanged?.Invoke(childOpen);
        }
        /// <summary>A local resume overlay: never contains the command which would end the world.</summary>
        public readonly struct GameMenuView
        {
            public GameMenuView(string modeLabel, string locationLabel, string returnConsequence, bool? motionGrid = null)
            { ModeLabel = modeLabel ?? string.Empty; LocationLabel = locationLabel ?? string.Empty;
                ReturnConsequence = returnConsequence ?? string.Empty; MotionGrid = motionGrid; }
            public string ModeLabel { get; }
            public string LocationLabel { get; }
            public string ReturnConsequence { get; }
            public bool? MotionGrid { get; }
        }

        /// <summary>
        /// The numeric values are the order MoveSelection cycles through with its fixed count of 6,
        /// so Fullscreen sits between Keybindings and About in keyboard order.
        /// </summary>
        enum MenuSelection
        {
            Private = 0,
            Public = 1,
            Keybindings = 2,
            Fullscreen = 3,
            About = 4,
            Exit = 5,
        }

        /// <summary>
        /// Labels are re-queried only when still null, so a view rendered before binding fills in
        /// once the root exists. RefreshMotionGridItem runs before RebuildGameMenuItems because the
        /// rebuild filters rows by their inline display style.
        /// </summary>
        public void RenderGameMenu(GameMenuView view)
        {
            EnsureScreenRoots();
            gameModeLabel ??= gameMenuScreen?.Q<Label>("GameModeLabel");
            gameLocationLabel ??= gameMenuScreen?.Q<Label>("GameLocationLabel");
            gameReturnConsequence ??= gameMenuScreen?.Q<Label>("GameReturnConsequence");
            gameBuildStamp ??= gameMenuScreen?.Q<Label>("GameBuildStamp");
            if (gameModeLabel != null) gameModeLabel.text = view.ModeLabel;
            if (gameLocationLabel != null) gameLocationLabel.text = view.LocationLabel;
            if (gameReturnConsequence != null) gameReturnConsequence.text = view.ReturnConsequence;
            // Only appearance or disappearance of the row changes navigation. Flipping ON to OFF
            // only rewrites the description text.
            var motionGridChanged = gameMotionGridState.HasValue != view.MotionGrid.HasValue;
            gameMotionGridState = view.MotionGrid;
            RefreshMotionGridItem();
            if (motionGridChanged) RebuildGameMenuItems();
            RefreshBuildStamps();
        }
        /// <summary>Submission has priority over selection until the world reports the result.</summary>
        public void SetGameMenuCommandInFlight(bool inFlight)
        {
            gameMenuCommandInFlight = inFlight;
            foreach (var item in gameMenuItems)
            {
                var isCommand = item.name == "GameReturnItem" || item.name == "GameExitItem";
                item.EnableInClassList(GameCommandClass, inFlight && isCommand);
            }
        }

        /// <summary>
        /// Example: open About from the pause menu, press Credits, then close. childReturnScreen
        /// stays GameMenu because it was recorded only on the first entry.
        /// </summary>
        public void ShowChildScreen(ChildScreenKind kind)
        {
            EnsureScreenRoots();
            EnsureChildShell();
            // Without a ChildScreenShell element in the document, this request does nothing and no
            // screen changes.
            if (childShellController == null) return;
            if (visibleScreen != MenuScreenKind.Child)
                childReturnScreen = visibleScreen == MenuScreenKind.GameMenu ? MenuScreenKind.GameMenu : MenuScreenKind.Main;
            childShellController.Show(kind);
            ShowScreen(MenuScreenKind.Child);
        }

        /// <summary>
        /// Builds the shell and its three page controllers once per bound root. It needs the shell
        /// element, and ReleaseChildShell undoes it on unbind.
        /// </summary>
        void EnsureChildShell()
        {
            if (childShellController != null || childScreenShell == null) return;
            var version = FormatBuildLabel(Application.version);
            childShellController = Own(new ChildScreenShellController(childScreenShell, version));
            childShellController.Closed += ReturnFromChildScreen;
            var keybindingsConfig = Resources.Load<KeybindingsScreenConfig>("MenuKeybindingsScreenConfig");
            var inputAsset = Resources.Load<InputActionAsset>(InputActionsResourceName);
            var notices = Resources.Load<MenuLicenseNotices>("MenuLicenseNotices");
            // Keybinding rows are read from the Flight action map of the loaded input asset. The
            // config doubles as the suppression source when it implements that interface.
            var reference = new KeybindingReferenceModel(
                new InputAssetKeybindingSource(inputAsset, "Flight"),
                keybindingsConfig as IKeybindingSuppressionSource);
            // A missing config falls back to sensitivity 1, Y not inverted, and a range of 0.1 to
            // 5.
            var settings = new ControlsSettings(
                keybindingsConfig != null ? keybindingsConfig.DefaultSensitivityX : 1f,
                keybindingsConfig != null && keybindingsConfig.DefaultInvertY,
                keybindingsConfig != null ? keybindingsConfig.SensitivityMin : 0.1f,
                keybindingsConfig != null ? keybindingsConfig.SensitivityMax : 5f,
                new ControlsJsonStore(controlsRootForTests));
            Own(new KeybindingsBodyController(childShellController.Body(ChildScreenKind.Keybindings),
                reference, settings, SoundsSettings.Shared));
            Own(new CreditsBodyController(childShellController.Body(ChildScreenKind.Credits), notices));
            aboutBodyController = Own(new AboutBodyController(childShellController.Body(ChildScreenKind.About), version));
            // About's credits button moves to the Credits page without changing childReturnScreen.
            aboutBodyController.CreditsRequested += ShowCredits;
        }

        /// <summary>
        /// Registers a part for reverse-order disposal and passes it through, so construction and
        /// ownership stay on one line.
        /// </summary>
        T Own<T>(T part) where T : IDisposable { childShellParts.Add(part); return part; }

        /// <summary>
        /// Handlers are removed before disposal so a closing controller cannot call back into the
        /// presenter. Parts are disposed newest first: About, Credits, Keybindings, then the shell
        /// they were built on.
        /// </summary>
        void ReleaseChildShell()
        {
            if (aboutBodyController != null)
            {
                aboutBodyController.CreditsRequested -= ShowCredits;
                aboutBodyController = null;
            }
            if (childShellController != null) { childShellController.Closed -= ReturnFromChildScreen; childShellController = null; }
            for (var index = childShellParts.Count - 1; index >= 0; index--) childShellParts[index].Dispose();
            childShellParts.Clear();
        }

        void SetControlsRootForTests(string root) => controlsRootForTests = root;

        void ShowCredits() => ShowChildScreen(ChildScreenKind.Credits);
        void OpenKeybindingsChild() => ShowChildScreen(ChildScreenKind.Keybindings);
        void OpenAboutChild() => ShowChildScreen(ChildScreenKind.About);
        void ReturnFromChildScreen() => ShowScreen(childReturnScreen);
        void EnsureLaunchCoordinator()
        {
            RebindLaunchCoordinator(GameLaunchCoordinator.ResolveOwner());
        }

        void OnLaunchCoordinatorOwnerChanged(GameLaunchCoordinator nextOwner)
        {
            RebindLaunchCoordinator(nextOwner);
            // A replacement presenter may attach into a coordinator still in Launching/Failed; the
            // owner's current state is the only authority for this rebuilt screen's latest render.
            RenderLaunchState(launchCoordinator != null ? launchCoordinator.State : GameLaunchState.Idle,
                launchCoordinator != null ? launchCoordinator.FailureMessage : string.Empty);
        }

        /// <summary>
        /// Delegates are cleared before the null check so that losing the owner leaves no stale
        /// starters. The remove-then-add pair keeps a single StateChanged subscription when the
        /// same coordinator is bound again.
        /// </summary>
        void RebindLaunchCoordinator(GameLaunchCoordinator nextCoordinator)
        {
            if (launchCoordinator != null) launchCoordinator.StateChanged -= OnLaunchStateChanged;
            launchCoordinator = nextCoordinator;
            startPersonal = null;
            startPersonalNewGame = null;
            startPublic = null;
            cancelLaunch = null;
            if (launchCoordinator == null) return;
            launchCoordinator.StateChanged -= OnLaunchStateChanged;
            launchCoordinator.StateChanged += OnLaunchStateChanged;
            startPersonal = launchCoordinator.StartPersonalAsync;
            startPersonalNewGame = launchCoordinator.StartPersonalNewGameAsync;
            startPublic = launchCoordinator.StartPublicAsync;
            cancelLaunch = launchCoordinator.CancelLaunch;
        }

        /// <summary>
        /// mainMenuScreen acts as the bound marker. A previously bound root is preferred over
        /// asking the document again.
        /// </summary>
        void EnsureScreenRoots()
        {
            if (mainMenuScreen != null) return;
            if (document == null) document = GetComponent<UIDocument>();
            var root = boundRoot ?? document?.rootVisualElement;
            if (root != null) BindRoot(root);
        }

        /// <summary>
        /// Rebinding the same root is skipped. Any other root first loses every callback and
        /// child-shell part from the previous bind, then everything is queried again.
        /// </summary>
        void BindRoot(VisualElement root)
        {
            if (ReferenceEquals(boundRoot, root) && mainMenuScreen != null) return;
            UnbindRoot();
            boundRoot = root;
            // Instance events are wired to this presenter's own child-screen openers with
            // remove-then-add so rebinds never stack handlers.
            KeybindingsRequested -= OpenKeybindingsChild; KeybindingsRequested += OpenKeybindingsChild;
            AboutRequested -= OpenAboutChild; AboutRequested += OpenAboutChild;
            // The static event is subscribed per bind and removed in UnbindRoot and when the
            // instance is found destroyed.
            PlainSkyHintChanged -= OnPlainSkyHintChanged; PlainSkyHintChanged += OnPlainSkyHintChanged;
            mainMenuScreen = root.Q<VisualElement>(MainMenuScreenName);
            gameMenuScreen = root.Q<VisualElement>(GameMenuScreenName);
            childScreenShell = root.Q<VisualElement>(ChildScreenShellName);
            privateModeItem = root.Q<VisualElement>("PrivateModeItem");
            publicModeItem = root.Q<VisualElement>("PublicModeItem");
            keybindingsItem = root.Q<VisualElement>("KeybindingsItem"); aboutItem = root.Q<VisualElement>("AboutItem");
            mainFullscreenItem = root.Q<VisualElement>("MainFullscreenItem"); exitItem = root.Q<VisualElement>("ExitItem");
            exitSeparator = root.Q<VisualElement>("ExitSeparator");
            cancelHint = root.Q<VisualElement>("CancelHint");
            // The templates give every card and row the same generic child names. Prefixing them
            // here is what lets the following root-level queries, such as PrivateModeSubtitle,
            // find the right label, so these calls must precede those queries.
            NameModeItemParts(privateModeItem, "Private"); NameModeItemParts(publicModeItem, "Public");
            NameMenuItemParts(keybindingsItem, "Keybindings"); NameMenuItemParts(aboutItem, "About");
            NameMenuItemParts(mainFullscreenItem, "MainFullscreen");
            privateSubtitle = root.Q<Label>("PrivateModeSubtitle");
            publicSubtitle = root.Q<Label>("PublicModeSubtitle");
            privateStatus = root.Q<Label>("PrivateModeStatus");
            publicStatus = root.Q<Label>("PublicModeStatus");
            privateReason = root.Q<Label>("PrivateModeReason");
            publicReason = root.Q<Label>("PublicModeReason");
            privateAction = root.Q<Label>("PrivateModeAction"); publicAction = root.Q<Label>("PublicModeAction");
            privateActionHint = root.Q<VisualElement>("PrivateModeActionHint");
            publicActionHint = root.Q<VisualElement>("PublicModeActionHint");
            buildStamp = root.Q<Label>("BuildStamp");
            gameModeLabel = root.Q<Label>("GameModeLabel"); gameLocationLabel = root.Q<Label>("GameLocationLabel");
            NameMenuItemParts(root.Q<VisualElement>("GameResumeItem"), "GameResume");
            NameMenuItemParts(root.Q<VisualElement>("GameKeybindingsItem"), "GameKeybindings");
            NameMenuItemParts(root.Q<VisualElement>("GameAboutItem"), "GameAbout");
            NameMenuItemParts(root.Q<VisualElement>("GameReturnItem"), "GameReturn"); NameMenuItemParts(root.Q<VisualElement>("GameExitItem"), "GameExit");
            NameMenuItemParts(root.Q<VisualElement>("GameFullscreenItem"), "GameFullscreen");
            gameFullscreenItem = root.Q<VisualElement>("GameFullscreenItem");
            gameMotionGridItem = root.Q<VisualElement>("GameMotionGridItem");
            NameMenuItemParts(gameMotionGridItem, "GameMotionGrid");
            gameMotionGridDescription = gameMotionGridItem?.Q<Label>("GameMotionGridDescription");
            // The XML has no reusable consequence element; keep the old reference's id as the binding.
            Rename(root.Q<VisualElement>("GameReturnDescription"), "GameReturnConsequence");
            gameReturnConsequence = root.Q<Label>("GameReturnConsequence");
            gameBuildStamp = root.Q<Label>("GameBuildStamp");
            // CHG-20260730-6: deterministic presentation layers above the baked XML art.
            MenuVisualLayers.Ensure(root);
            CacheBusyIndicator(privateModeItem, privateBusyDots, out privateBusyProgress);
            CacheBusyIndicator(publicModeItem, publicBusyDots, out publicBusyProgress);
            // Screens must be focusable for KeyDownEvent and NavigationCancelEvent to reach the
            // handlers registered on them.
            if (mainMenuScreen != null)
            {
                mainMenuScreen.focusable = true;
                mainMenuScreen.RegisterCallback<KeyDownEvent>(OnMainMenuKeyDown);
            }
            if (gameMenuScreen != null)
            {
                gameMenuScreen.focusable = true;
                gameMenuScreen.RegisterCallback<KeyDownEvent>(OnGameMenuKeyDown);
                gameMenuScreen.RegisterCallback<NavigationCancelEvent>(OnGameMenuNavigationCancel);
            }
            RegisterItem(privateModeItem); RegisterItem(publicModeItem);
            RegisterItem(keybindingsItem); RegisterItem(aboutItem); RegisterItem(mainFullscreenItem); RegisterItem(exitItem);
            // Clicks on the private subtitle are handled before they bubble to the private row,
            // but only act while the private world is unavailable.
            if (privateSubtitle != null)
            {
                privateSubtitle.RegisterCallback<PointerDownEvent>(OnPrivateLinkPointerDown);
                privateSubtitle.RegisterCallback<ClickEvent>(OnPrivateLinkClick);
            }
            EnsureChildShell();
            // Game rows are found by class rather than by name, so every row in the template is
            // registered, whether it is visible or not.
            allGameMenuItems.AddRange(root.Query<VisualElement>(className: GameItemClass).ToList());
            gameExitItem = root.Q<VisualElement>("GameExitItem");
            foreach (var item in allGameMenuItems) RegisterGameMenuItem(item);
            // Motion-grid and fullscreen visibility are set first because RebuildGameMenuItems
            // keeps only rows whose inline display is not None.
            RefreshMotionGridItem(); RefreshFullscreenItems(); RebuildGameMenuItems();
            // Every bind restarts the title selection at the first available world row, or
            // Keybindings when neither world is available.
            selection = FirstAvailableSelection(); RefreshBuildStamps();
            gameMenuSelection = 0; ClearGameMenuSelection();
            ApplyPlatformLayout(); ApplySelection();
        }
        
        /// <summary>
        /// The browser hides both Exit rows. On desktop the pause-menu Exit gets StyleKeyword.Null
        /// so the stylesheet decides its display, while the title Exit is forced to Flex.
        /// </summary>
        void ApplyPlatformLayout()
        {
            var visible = IsBrowser ? DisplayStyle.None : DisplayStyle.Flex;
            if (exitItem != null) exitItem.style.display = visible;
            if (exitSeparator != null) exitSeparator.style.display = visible;
            if (gameExitItem != null) gameExitItem.style.display = IsBrowser
                ? new StyleEnum<DisplayStyle>(DisplayStyle.None) : new StyleEnum<DisplayStyle>(StyleKeyword.Null);
            // The product's supported path remains in both builds.
            ApplyPrivateWorldAvailability();
        }
        /// <summary>
        /// Mirrors BindRoot. Element fields other than the lists, busy parts and boundRoot keep
        /// their last references after unbinding.
        /// </summary>
        void UnbindRoot()
        {
            PlainSkyHintChanged -= OnPlainSkyHintChanged;
            if (mainMenuScreen != null)
            {
                mainMenuScreen.UnregisterCallback<KeyDownEvent>(OnMainMenuKeyDown);
            }
            if (gameMenuScreen != null)
            {
                gameMenuScreen.UnregisterCallback<KeyDownEvent>(OnGameMenuKeyDown);
                gameMenuScreen.UnregisterCallback<NavigationCancelEvent>(OnGameMenuNavigationCancel);
            }
            UnregisterItem(privateModeItem); UnregisterItem(publicModeItem);
            UnregisterItem(keybindingsItem); UnregisterItem(aboutItem); UnregisterItem(mainFullscreenItem); UnregisterItem(exitItem);
            if (privateSubtitle != null)
            {
                privateSubtitle.UnregisterCallback<PointerDownEvent>(OnPrivateLinkPointerDown);
                privateSubtitle.UnregisterCallback<ClickEvent>(OnPrivateLinkClick);
            }
            ReleaseChildShell();
            foreach (var item in allGameMenuItems) UnregisterGameMenuItem(item);
            allGameMenuItems.Clear(); gameMenuItems.Clear(); StopFocusHandoff();
            StopBusyAnimation(); busyAnimation = null;
            privateBusyDots.Clear(); publicBusyDots.Clear(); privateBusyProgress = null; publicBusyProgress = null;
            boundRoot = null;
        }
        /// <summary>
        /// Game rows share the pressed-state handlers with title rows but have their own hover and
        /// click handlers, which index into gameMenuItems.
        /// </summary>
        void RegisterGameMenuItem(VisualElement item)
        {
            item.RegisterCallback<MouseEnterEvent>(OnGameMenuMouseEnter); item.RegisterCallback<ClickEvent>(OnGameMenuClick);
            item.RegisterCallback<PointerDownEvent>(OnPointerDown); item.RegisterCallback<PointerUpEvent>(OnPointerUp);
            item.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
        }
        void UnregisterGameMenuItem(VisualElement item)
        {
            item.UnregisterCallback<MouseEnterEvent>(OnGameMenuMouseEnter); item.UnregisterCallback<ClickEvent>(OnGameMenuClick);
            item.UnregisterCallback<PointerDownEvent>(OnPointerDown); item.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            item.UnregisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
        }
        void RegisterItem(VisualElement item)
        {
            if (item == null) return;
            item.RegisterCallback<MouseEnterEvent>(OnMouseEnter);
            item.RegisterCallback<ClickEvent>(OnClick);
            item.RegisterCallback<PointerDownEvent>(OnPointerDown);
            item.RegisterCallback<PointerUpEvent>(OnPointerUp);
            item.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
        }
        void UnregisterItem(VisualElement item)
        {
            if (item == null) return;
            item.UnregisterCallback<MouseEnterEvent>(OnMouseEnter);
            item.UnregisterCallback<ClickEvent>(OnClick);
            item.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            item.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            item.UnregisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
        }
        /// <summary>
        /// For a fullscreen row the button rectangle is passed as fractions of the root. Example:
        /// root at x 0 and width 1000, button at x 250 and width 100 gives x 0.25 and width 0.1.
        /// Capturing the pointer routes the release back to this row even outside it.
        /// </summary>
        void OnPointerDown(PointerDownEvent evt)
        {
            if (evt.currentTarget is not VisualElement item || item.ClassListContains(DisabledClass) || gameMenuCommandInFlight) return;
            if ((item == mainFullscreenItem || item == gameFullscreenItem) && boundRoot != null)
            {
                var button = item.worldBound; var root = boundRoot.worldBound;
                BrowserFullscreen.Arm((button.x - root.x) / root.width, (button.y - root.y) / root.height,
                    button.width / root.width, button.height / root.height);
            }
            item.AddToClassList(PressedClass);
            item.CapturePointer(evt.pointerId);
        }
        void OnPointerUp(PointerUpEvent evt)
        {
            // The pressed class is removed on any release; the capture is released only if this
            // row still holds it.
            if (evt.currentTarget is not VisualElement item) return;
            item.RemoveFromClassList(PressedClass);
            if (item.HasPointerCapture(evt.pointerId)) item.ReleasePointer(evt.pointerId);
        }
        /// <summary>
        /// Clears the pressed look when capture is taken away without a PointerUp on the row.
        /// </summary>
        void OnPointerCaptureOut(PointerCaptureOutEvent evt)
        {
            if (evt.currentTarget is VisualElement item) item.RemoveFromClassList(PressedClass);
        }
        void OnPrivateLinkPointerDown(PointerDownEvent evt)
        {
            // Desktop builds must not arm the external-browser overlay.
            if (PrivateWorldAvailable || evt.button != (int)MouseButton.LeftMouse) return;
            // Stopping propagation keeps the press from also reaching the enclosing private row.
            armExternalLink(DownloadPageUrl);
            evt.StopPropagation();
        }
        void OnPrivateLinkClick(ClickEvent evt)
        {
            // Only the muted, browser-side private row acts as a link; on desktop the click
            // bubbles to the row as usual.
            if (PrivateWorldAvailable) return;
            openExternalLink(DownloadPageUrl);
            evt.StopPropagation();
        }
        void OnMouseEnter(MouseEnterEvent evt)
        {
            // Hover moves the highlight, subject to every guard in Select, including the launch
            // lock.
            if (evt.currentTarget is VisualElement item && TrySelection(item, out var value)) Select(value);
        }
        void OnClick(ClickEvent evt)
        {
            if (evt.currentTarget is not VisualElement item || !TrySelection(item, out var value)) return;
            // Disabled rows react to neither clicks nor Enter, though hover may still reach them
            // through Select's own availability check.
            if (item.ClassListContains(DisabledClass)) return;
            Select(value); ActivateSelected();
        }
        void OnMainMenuKeyDown(KeyDownEvent evt)
        {
            // Unhandled keys return early and keep propagating. Handled keys are stopped so no
            // other handler also reacts to them.
            switch (evt.keyCode)
            {
                case KeyCode.S: case KeyCode.DownArrow: MoveSelection(1); break;
                case KeyCode.W: case KeyCode.UpArrow: MoveSelection(-1); break;
                case KeyCode.Return: case KeyCode.KeypadEnter: ActivateSelected(); break;
                // Escape on the title screen only cancels an active launch and is otherwise
                // swallowed.
                case KeyCode.Escape: if (IsActiveLaunch(launchState)) cancelLaunch?.Invoke(); break;
                default: return;
            }
            evt.StopPropagation();
        }
        void OnGameMenuKeyDown(KeyDownEvent evt)
        {
            switch (evt.keyCode)
            {
                case KeyCode.S: case KeyCode.DownArrow: MoveGameMenuSelection(1); break;
                case KeyCode.W: case KeyCode.UpArrow: MoveGameMenuSelection(-1); break;
                case KeyCode.Return: case KeyCode.KeypadEnter: ActivateGameMenuSelection(); break;
                case KeyCode.Escape: RequestGameMenuResume(); break;
                default: return;
            }
            evt.StopPropagation();
        }
        void OnGameMenuNavigationCancel(NavigationCancelEvent evt)
        {
            // NavigationCancel and a KeyDown Escape pass through the same frame guard, so one
            // physical press resumes at most once.
            RequestGameMenuResume();
            evt.StopPropagation();
        }
        /// <summary>ESC presses delivered to the freshly shown menu's KeyDown and NavigationCancel
        /// for the same physical press are one request, not two: the second resume would reopen
        /// the world and immediately re-focus the transparent canvas for gameplay.</summary>
        void RequestGameMenuResume()
        {
            // Both Escape deliveries of one physical press share the frame of ShowScreen.
            var frame = Time.frameCount;
            // Example: the menu opens at frame 120, so Escape deliveries in frame 120 are ignored.
            // A press in frame 130 resumes once and records 130, and its second delivery in that
            // frame is dropped.
            if (frame == gameMenuOpenedFrame || frame == gameMenuResumeRequestedFrame) return;
            gameMenuResumeRequestedFrame = frame;
            ResumeRequested?.Invoke();
        }
        void OnGameMenuMouseEnter(MouseEnterEvent evt)
        {
            // Hover on a row that is currently not navigable finds index -1 and is ignored.
            if (evt.currentTarget is VisualElement item) { var index = gameMenuItems.IndexOf(item); if (index >= 0) SelectGameMenuItem(index); }
        }
        void OnGameMenuClick(ClickEvent evt)
        {
            if (evt.currentTarget is not VisualElement item) return;
            var index = gameMenuItems.IndexOf(item); if (index < 0) return;
            // Stopping the click keeps it from reaching other handlers after the command has been
            // dispatched.
            SelectGameMenuItem(index); ActivateGameMenuSelection(); evt.StopPropagation();
        }
        void MoveGameMenuSelection(int direction)
        {
            if (gameMenuCommandInFlight || gameMenuItems.Count == 0) return;
            // Wraps in both directions. With 4 rows at index 0, moving up gives (0 - 1 + 4) % 4 =
            // 3.
            SelectGameMenuItem((gameMenuSelection + direction + gameMenuItems.Count) % gameMenuItems.Count);
        }
        void SelectGameMenuItem(int index)
        {
            if (gameMenuCommandInFlight || index < 0 || index >= gameMenuItems.Count) return;
            gameMenuSelection = index; ApplyGameMenuSelection();
        }
        void ApplyGameMenuSelection()
        {
            for (var index = 0; index < gameMenuItems.Count; index++) SetSelected(gameMenuItems[index], index == gameMenuSelection);
        }
        void ClearGameMenuSelection()
        {
            foreach (var item in gameMenuItems) SetSelected(item, false);
        }
        void ActivateGameMenuSelection()
        {
            // Commands are dispatched by element name. Return and Exit lock the menu before their
            // listeners run, so a second Enter or click cannot fire them twice. Resume,
            // Keybindings, About, motion grid and fullscreen do not lock.
            if (gameMenuCommandInFlight || gameMenuItems.Count == 0) return;
            var currentName = gameMenuItems[gameMenuSelection].name;
            switch (currentName)
            {
                case "GameResumeItem": ResumeRequested?.Invoke(); break;
                case "GameKeybindingsItem": KeybindingsRequested?.Invoke(); break;
                case "GameAboutItem": AboutRequested?.Invoke(); break;
                case "GameReturnItem": SetGameMenuCommandInFlight(true); ReturnToMainMenuRequested?.Invoke(); break;
                case "GameMotionGridItem": MotionGridRequested?.Invoke(); break;
                case "GameFullscreenItem": BrowserFullscreen.Toggle(); break;
                case "GameExitItem": SetGameMenuCommandInFlight(true); ExitGameRequested?.Invoke(); break;
            }
        }
        void LateUpdate()
        {
            // Track an external fullscreen change while the overlay shows.
            if (boundRoot != null) RefreshFullscreenItems();
        }
        void RefreshFullscreenItems()
        {
            var fullscreenAvailable = FullscreenAvailable;
            // One caption serves both fullscreen rows and follows the active state, or its
            // override.
            var caption = (fullscreenActiveForTests ?? BrowserFullscreen.Active) ? "EXIT FULL SCREEN" : "FULL SCREEN";
            RefreshFullscreenItem(mainFullscreenItem, "MainFullscreenTitle", fullscreenAvailable, caption);
            RefreshFullscreenItem(gameFullscreenItem, "GameFullscreenTitle", fullscreenAvailable, caption);
            // Desktop builds skip the fullscreen row. If it was selected before the
            // failed attempt, return to a command the user can still activate.
            if (!fullscreenAvailable && selection == MenuSelection.Fullscreen)
            {
                selection = FirstAvailableSelection();
                if (visibleScreen == MenuScreenKind.Main) ApplySelection();
            }
            // Desktop menus expose Exit instead of Fullscreen; the browser uses the opposite set.
            if (gameFullscreenItem != null && fullscreenAvailable != gameMenuItems.Contains(gameFullscreenItem)) RebuildGameMenuItems();
        }
        void RefreshMotionGridItem()
        {
            if (gameMotionGridItem != null)
                gameMotionGridItem.style.display = gameMotionGridState.HasValue ? DisplayStyle.Flex : DisplayStyle.None;
            if (gameMotionGridDescription != null)
                gameMotionGridDescription.text = gameMotionGridState == true ? "ON" : "OFF";
        }
        void RebuildGameMenuItems()
        {
            // The selected row is remembered by identity. If it is gone after the rebuild, IndexOf
            // gives -1 and Max clamps it to the first row; for example, a removed fullscreen row
            // at index 3 moves the highlight to index 0.
            var currentItem = gameMenuSelection < gameMenuItems.Count ? gameMenuItems[gameMenuSelection] : null;
            ClearGameMenuSelection(); gameMenuItems.Clear();
            foreach (var item in allGameMenuItems)
            {
                // The browser skips Exit explicitly even though ApplyPlatformLayout also hides it.
                if (item == gameExitItem && IsBrowser) continue;
                if (item.style.display != DisplayStyle.None) gameMenuItems.Add(item);
            }
            gameMenuSelection = Mathf.Max(0, gameMenuItems.IndexOf(currentItem));
            // Highlights are painted only while the pause menu is visible, so hidden menus carry
            // no selected class.
            if (visibleScreen == MenuScreenKind.GameMenu) ApplyGameMenuSelection();
        }
        static void RefreshFullscreenItem(VisualElement item, string titleName, bool show, string caption)
        {
            if (item == null) return;
            // Inline display doubles as the navigability filter for the game-menu rebuild.
            item.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            var title = item.Q<Label>(titleName); if (title != null) title.text = caption;
        }
        /// <summary>Deterministic Unity EditMode harness for fullscreen affordances.</summary>
        void SetFullscreenForTests(bool supported, bool active)
        {
            // Forces both fullscreen values and applies them immediately through the same refresh
            // used each frame.
            fullscreenSupportForTests = supported;
            fullscreenActiveForTests = active;
            RefreshFullscreenItems();
        }

        void MoveSelection(int direction)
        {
            // The count matches the six MenuSelection values. The loop always ends because
            // Keybindings and About are always selectable. Example on desktop: Keybindings (2)
            // moving down skips Fullscreen (3), which needs a browser, and lands on About (4).
            var count = 6;
            var index = (int)selection;
            do index = (index + direction + count) % count; while (!IsSelectable((MenuSelection)index));
            Select((MenuSelection)index);
        }
        bool IsSelectable(MenuSelection value)
        {
            if (value == MenuSelection.Private) return PrivateWorldAvailable;
            if (value == MenuSelection.Public) return publicWorldAvailable;
            if (value == MenuSelection.Fullscreen) return mainFullscreenItem != null && FullscreenAvailable;
            // Exit is selectable everywhere except the browser; every other unlisted row,
            // Keybindings and About, is always selectable.
            return value != MenuSelection.Exit || !IsBrowser;
        }
        /// <summary>The preferred unlocked command for this platform and availability state. The visible
        /// absence of the old Exit action has no observable title equivalent, so parity remains proved.</summary>
        MenuSelection FirstAvailableSelection()
        {
            // Private is preferred when the platform supports it, then Public, then Keybindings as
            // the row that is always present.
            if (PrivateWorldAvailable) return MenuSelection.Private;
            if (publicWorldAvailable) return MenuSelection.Public;
            return MenuSelection.Keybindings;
        }
        void Select(MenuSelection next)
        {
            // Unavailable rows are ignored outright. During an active launch the highlight is
            // frozen, so hover cannot move away from the busy row.
            if (!IsSelectable(next)) return;
            // ADR-0102 §4.4: while launching, the backdrop is inert for Continue — a hover must
            // neither focus a card nor restyle the menu (Cancel is the one resting affordance).
            if (IsActiveLaunch(launchState)) return;
            if (selection == next) return;
            selection = next;
            ApplySelection();
        }
        void ApplySelection()
        {
            // Exactly one title row carries the selected class, or none when selection names a row
            // that is missing from the document.
            SetSelected(privateModeItem, selection == MenuSelection.Private);
            SetSelected(publicModeItem, selection == MenuSelection.Public);
            SetSelected(keybindingsItem, selection == MenuSelection.Keybindings);
            SetSelected(aboutItem, selection == MenuSelection.About);
            SetSelected(mainFullscreenItem, selection == MenuSelection.Fullscreen);
            SetSelected(exitItem, selection == MenuSelection.Exit);
        }
        void ActivateSelected()
        {
            // Fullscreen and Exit act even during a launch. Child pages wait until no launch is
            // active. World rows also wait for any pending activation to settle.
            if (!IsSelectable(selection)) return;
            if (selection == MenuSelection.Fullscreen) { BrowserFullscreen.Toggle(); return; }
            if (selection == MenuSelection.Exit) { quitApplication?.Invoke(); return; }
            // Child screens still suppress navigation during launch; the entry itself is only inert.
            if (TryChildKind(selection, out var childKind)) { if (!IsActiveLaunch(launchState)) ShowChildScreen(childKind); return; }
            if (activationPending || IsActiveLaunch(launchState)) return;
            // Pressing the private row while its failure shows the New Game offer starts the
            // destructive new-game path instead of a plain retry.
            var offerAccepted = selection == MenuSelection.Private && NewGameOfferShown;
            activeLaunchSelection = selection;
            activationPending = true;
            // The task is not awaited. Failures are caught inside LaunchSelectedAsync and rendered
            // as a failed state.
            LaunchSelectedAsync(selection, offerAccepted);
        }
        async Task LaunchSelectedAsync(MenuSelection requested, bool newGame = false)
        {
            try
            {
                // New Game applies only to the private row; the public row always uses
                // startPublic.
                var start = requested == MenuSelection.Private
                    ? (newGame ? startPersonalNewGame : startPersonal)
                    : startPublic;
                if (start != null) await start();
            }
            catch (Exception) { RenderLaunchState(GameLaunchState.Failed, "The world could not be opened."); }
            finally { if (!IsActiveLaunch(launchState)) activationPending = false; }
        }
        void OnLaunchStateChanged(GameLaunchState state)
        {
            // A coordinator without a failure message passes an empty string, which
            // PlayerFailureMessage turns into the generic line.
            RenderLaunchState(state, launchCoordinator?.FailureMessage ?? string.Empty);
        }
        /// <summary>The Continue…New Game offer is real for exactly one incident (decisions §3).</summary>
        bool NewGameOfferShown => launchState == GameLaunchState.Failed
            && activeLaunchSelection == MenuSelection.Private && newGameOffered;

        /// <summary>
        /// The offer flag is read from the coordinator at render time; without a coordinator it is
        /// false.
        /// </summary>
        void RenderLaunchState(GameLaunchState state, string failureMessage)
            => RenderLaunchState(state, failureMessage, launchCoordinator != null
                && launchCoordinator.PersonalNewGameOffered);

        /// <summary>
        /// Each call repaints from scratch: both cards are reset, availability is reapplied, and
        /// then only the branch for the current state adds busy or failure output. newGameOffered
        /// can be true only in Failed.
        /// </summary>
        void RenderLaunchState(GameLaunchState state, string failureMessage, bool offered)
        {
            launchState = state;
            newGameOffered = state == GameLaunchState.Failed && offered;
            // Where the private row cannot launch, a recorded Private launch is redirected to
            // Public so busy and failure output lands on a card that can show it.
            if (activeLaunchSelection == MenuSelection.Private && !PrivateWorldAvailable)
                activeLaunchSelection = MenuSelection.Public;
            // A move from ConnectingPublic to EnteringGame keeps the original start value. Any
            // other state ends the connecting span.
            if (state == GameLaunchState.ConnectingPublic || state == GameLaunchState.EnteringGame) { if (connectingSince < 0f) connectingSince = clock(); }
            else connectingSince = -1f;
            ResetModeCard(privateModeItem, privateSubtitle, privateStatus, privateReason, privateAction, privateActionHint, PrivateReadySubtitle);
            ResetModeCard(publicModeItem, publicSubtitle, publicStatus, publicReason, publicAction, publicActionHint, PublicReadySubtitle);
            cancelHint?.RemoveFromClassList(CancelVisibleClass); mainMenuScreen?.RemoveFromClassList(BusyScreenClass);
            ApplyPublicWorldAvailability();
            ApplyPrivateWorldAvailability();
            if (state == GameLaunchState.StartingPersonal)
            {
                // The state alone decides the owning row, so launches started elsewhere also move
                // the highlight to that row.
                activeLaunchSelection = MenuSelection.Private; selection = MenuSelection.Private;
                SetBusy(privateModeItem, privateSubtitle, privateStatus, "Starting your world…", "STARTING…");
                cancelHint?.AddToClassList(CancelVisibleClass); mainMenuScreen?.AddToClassList(BusyScreenClass); activationPending = true;
            }
            else if (state == GameLaunchState.ConnectingPublic)
            {
                activeLaunchSelection = MenuSelection.Public; selection = MenuSelection.Public;
                SetBusy(publicModeItem, publicSubtitle, publicStatus, ConnectingSubtitle(MenuSelection.Public), "CONNECTING…");
                cancelHint?.AddToClassList(CancelVisibleClass); mainMenuScreen?.AddToClassList(BusyScreenClass); activationPending = true;
            }
            else if (state == GameLaunchState.EnteringGame)
            {
                // EnteringGame keeps whichever row launched and shows the connecting caption on
                // that card.
                selection = activeLaunchSelection;
                if (activeLaunchSelection == MenuSelection.Private)
                    SetBusy(privateModeItem, privateSubtitle, privateStatus, ConnectingSubtitle(MenuSelection.Private), "CONNECTING…");
                else
                    SetBusy(publicModeItem, publicSubtitle, publicStatus, ConnectingSubtitle(MenuSelection.Public), "CONNECTING…");
                cancelHint?.AddToClassList(CancelVisibleClass);
                mainMenuScreen?.AddToClassList(BusyScreenClass);
                activationPending = true;
            }
            else if (state == GameLaunchState.Failed)
            {
                // The highlight moves to the failed row so Enter retries it, or takes the New Game
                // offer when that is shown.
                selection = activeLaunchSelection;
                SetFailed(activeLaunchSelection == MenuSelection.Private ? privateModeItem : publicModeItem,
                    activeLaunchSelection == MenuSelection.Private ? privateSubtitle : publicSubtitle,
                    activeLaunchSelection == MenuSelection.Private ? privateStatus : publicStatus,
                    activeLaunchSelection == MenuSelection.Private ? privateReason : publicReason,
                    activeLaunchSelection == MenuSelection.Private ? privateAction : publicAction,
                    activeLaunchSelection == MenuSelection.Private ? privateActionHint : publicActionHint,
                    PlayerFailureMessage(failureMessage, activeLaunchSelection), FailureReason(failureMessage, activeLaunchSelection));
                // "Continue…New Game" offer: the row's action becomes the existing destructive
                // Personal-World reset, and an armed row reads New Game from the first draw — no
                // second press changes the label mid-visit (checklist §3 rule 4).
                if (NewGameOfferShown && privateAction != null) privateAction.text = NewGameAction;
                activationPending = false;
            }
            else activationPending = false;
            ApplySelection();
            // The animation runs for exactly the three active states.
            SetBusyAnimation(IsActiveLaunch(state));
        }
        void SetBusyAnimation(bool active)
        {
            // The scheduler is created once on the bound root and ticks every 180 ms. Later calls
            // resume it. Without a bound root nothing is scheduled, but one frame is still drawn.
            if (!active) { StopBusyAnimation(); return; }
            if (busyAnimation == null && boundRoot != null)
                busyAnimation = boundRoot.schedule.Execute(OnBusyTick).Every(180);
            else busyAnimation?.Resume();
            AdvanceBusyIndicator();
        }
        /// <summary>WAIT-timer rhythm: one tick advances the indicator and the ready/world
        /// checkbox together — identical labels freezing reads as a stuck caption.</summary>
        void OnBusyTick()
        {
            AdvanceBusyIndicator();
            RefreshConnectingSubtitle();
        }
        void RefreshConnectingSubtitle()
        {
            // Only connecting spans refresh the caption; StartingPersonal keeps its fixed
            // subtitle.
            if (connectingSince < 0f) return;
            var subtitle = activeLaunchSelection == MenuSelection.Private ? privateSubtitle : publicSubtitle;
            if (subtitle != null) subtitle.text = ConnectingSubtitle(activeLaunchSelection);
        }
        /// <summary>Progress is proof, not ornament (ADR-0102/§4.4): while the public path is
        /// still warming world art, the card says so instead of parroting "connecting".</summary>
        /// <summary>The launch coordinator owns the progress read AND the sector-count field (truth
        /// review 2026-06-15); the presenter renders only when an owner is attached. The scan runs per
        /// busy tick only, and it answers "unknown" while any entry incarnation is STALE or when more
        /// than one plausible incarnation is mounted — so no old/neighbour sector is ever named here.
        /// Missing data degrades to the legacy PocketBase line, never a blank caption.</summary>
        string ConnectingSubtitle(MenuSelection launch)
        {
            // Falls back to resolving the owner, so a caption can be built before the presenter is
            // bound to a coordinator.
            var owner = launchCoordinator ?? GameLaunchCoordinator.ResolveOwner();
            if (owner == null || !owner.TryReadEntryPreparation(out var initialWarmup,
                out var currentSectorId, out var entering))
                return ServerConnectingSubtitle;
            // ADR-0102 §4.3: the named count ("Preparing sectors — N of M") beats the generic line.
            if (owner.TryReadEntrySectorCount(out var settled, out var total))
                return $"Preparing sectors — {settled} of {total}";
            if (entering)
                return "Entering the world…";
            // Without a count, the caption names the warm-up kind and appends the sector id only
            // when one is present, then the ellipsis.
            return (initialWarmup ? "Warming up neighboring sector" : "Warming up sector")
                + (string.IsNullOrWhiteSpace(currentSectorId) ? "" : $" {currentSectorId}") + "…";
        }
        void StopBusyAnimation()
        {
            // Pausing keeps the scheduler for reuse. Resetting the frame makes the next run start
            // on the first dot, and clearing inline styles hands opacity and margin back to the
            // stylesheet.
            busyAnimation?.Pause(); busyAnimationFrame = 0;
            ResetBusyIndicator(privateBusyDots, privateBusyProgress); ResetBusyIndicator(publicBusyDots, publicBusyProgress);
        }
        void AdvanceBusyIndicator()
        {
            // Only the card that owns the launch animates.
            var dots = activeLaunchSelection == MenuSelection.Private ? privateBusyDots : publicBusyDots;
            var progress = activeLaunchSelection == MenuSelection.Private ? privateBusyProgress : publicBusyProgress;
            // One bright dot cycles through the card's dots: with 3 dots, frame 4 lights dot 1.
            // Math.Max keeps the modulo valid when a card has no dots.
            var active = busyAnimationFrame % Math.Max(1, dots.Count);
            for (var index = 0; index < dots.Count; index++) dots[index].style.opacity = index == active ? 1f : .24f;
            if (progress != null)
            {
                // The bar steps through margins of 2, 18, 34, 50 and 66 percent, then repeats.
                var percent = busyAnimationFrame % 5 * 16f + 2f;
                progress.style.marginLeft = Length.Percent(percent);
            }
            busyAnimationFrame++;
        }
        static void CacheBusyIndicator(VisualElement item, List<VisualElement> dots, out VisualElement progress)
        {
            // Dots and bar are found by class inside the card, so each card animates only its own
            // parts.
            dots.Clear(); if (item != null) dots.AddRange(item.Query<VisualElement>(className: "busy-dot").ToList());
            progress = item?.Q<VisualElement>(className: "busy-progress");
        }
        static void ResetBusyIndicator(IReadOnlyList<VisualElement> dots, VisualElement progress)
        {
            for (var index = 0; index < dots.Count; index++) dots[index].style.opacity = StyleKeyword.Null;
            if (progress != null) progress.style.marginLeft = StyleKeyword.Null;
        }
        static void ResetModeCard(VisualElement item, Label subtitle, Label status, Label reason, Label action, VisualElement actionHint, string readySubtitle)
        {
            // Clears busy, failed and server-full classes and restores the ready subtitle, ENTER
            // action and non-retry hint.
            item?.RemoveFromClassList(BusyClass); item?.RemoveFromClassList(FailedClass); item?.RemoveFromClassList(ServerFullClass);
            if (subtitle != null) subtitle.text = readySubtitle;
            if (status != null) status.text = string.Empty;
            if (reason != null) reason.text = string.Empty;
            if (action != null) action.text = "ENTER"; actionHint?.RemoveFromClassList(RetryClass);
        }
        static void SetBusy(VisualElement item, Label subtitle, Label status, string subtitleText, string statusText)
        {
            item?.AddToClassList(BusyClass);
            if (subtitle != null) subtitle.text = subtitleText;
            if (status != null) status.text = statusText;
        }
        static void SetFailed(VisualElement item, Label subtitle, Label status, Label reason, Label action, VisualElement actionHint, string failureMessage, string statusText)
        {
            // The server-full class follows the reason text exactly, so only a public failure
            // classified by FailureReason gets it.
            item?.AddToClassList(FailedClass); item?.EnableInClassList(ServerFullClass, statusText == "SERVER FULL");
            // The subtitle carries the player-facing message; status and reason both carry the
            // short uppercase classification.
            if (subtitle != null) subtitle.text = failureMessage;
            if (status != null) status.text = statusText;
            if (reason != null) reason.text = statusText;
            if (action != null) action.text = "RETRY"; actionHint?.AddToClassList(RetryClass);
        }
        static string FailureReason(string failureMessage, MenuSelection active)
        {
            // A private failure is always WORLD START FAILED. A public failure is SERVER FULL when
            // the message contains "full" in any letter case, otherwise CONNECTION FAILED.
            if (active == MenuSelection.Private) return "WORLD START FAILED";
            return failureMessage.IndexOf("full", StringComparison.OrdinalIgnoreCase) >= 0
                ? "SERVER FULL" : "CONNECTION FAILED";
        }
        /// <summary>Current health evidence for the public road; an active launch still owns the row.</summary>
        public void SetPublicWorldAvailability(bool available)
        {
            // Only the highlight is moved off Public. A launch already running keeps its own card
            // state.
            publicWorldAvailable = available;
            if (!available && selection == MenuSelection.Public) selection = FirstAvailableSelection();
            ApplyPublicWorldAvailability();
            ApplySelection();
        }
        /// <summary>The AOT single Exe's unmet private road keeps its honest place and gains the only
        /// useful native action. A browser build has no private-world transport either: it names that
        /// absence and offers the canonical desktop route, with no accidental fallback to public play.</summary>
        void ApplyPrivateWorldAvailability()
        {
            var unavailable = !PrivateWorldAvailable;
            privateModeItem?.EnableInClassList(DisabledClass, unavailable);
            privateSubtitle?.EnableInClassList(LinkClass, unavailable);
            // Where the private world is available, only the two classes are cleared and the card
            // text is left to the launch-state render.
            if (!unavailable) return;
            if (privateSubtitle != null) privateSubtitle.text = PrivateBrowserSubtitle;
            if (privateStatus != null) privateStatus.text = string.Empty;
            if (privateReason != null) privateReason.text = string.Empty;
            if (privateAction != null) privateAction.text = "ENTER";
            privateActionHint?.RemoveFromClassList(RetryClass);
        }
        void ApplyPublicWorldAvailability()
        {
            publicModeItem?.EnableInClassList(DisabledClass, !publicWorldAvailable);
            if (publicWorldAvailable) return;
            // Overwrites the public card's text whenever the row is unavailable; it runs before
            // the state branch in RenderLaunchState.
            if (publicSubtitle != null) publicSubtitle.text = "Public World is not available in this build. Private World is still available.";
            if (publicStatus != null) publicStatus.text = string.Empty;
            if (publicReason != null) publicReason.text = string.Empty;
            if (publicAction != null) publicAction.text = "ENTER";
            publicActionHint?.RemoveFromClassList(RetryClass);
        }
        static bool IsActiveLaunch(GameLaunchState state)
            => state == GameLaunchState.StartingPersonal || state == GameLaunchState.ConnectingPublic || state == GameLaunchState.EnteringGame;
        static bool TrySelection(VisualElement item, out MenuSelection result)
        {
            // Mapping is by element name. Unknown names report false, and the Private value they
            // return is not used.
            switch (item.name)
            {
                case "PrivateModeItem": result = MenuSelection.Private; return true;
                case "PublicModeItem": result = MenuSelection.Public; return true;
                case "KeybindingsItem": result = MenuSelection.Keybindings; return true;
                case "AboutItem": result = MenuSelection.About; return true;
                case "MainFullscreenItem": result = MenuSelection.Fullscreen; return true;
                case "ExitItem": result = MenuSelection.Exit; return true;
                default: result = MenuSelection.Private; return false;
            }
        }
        static bool TryChildKind(MenuSelection value, out ChildScreenKind kind)
        {
            switch (value)
            {
                // Only Keybindings and About open child pages; for other rows the out value is a
                // placeholder.
                case MenuSelection.Keybindings: kind = ChildScreenKind.Keybindings; return true;
                case MenuSelection.About: kind = ChildScreenKind.About; return true;
                default: kind = ChildScreenKind.Keybindings; return false;
            }
        }
        static void SetSelected(VisualElement item, bool selected) { item?.EnableInClassList(SelectedClass, selected); }
        static void NameModeItemParts(VisualElement item, string prefix)
        {
            if (item == null) return;
            // Each generic template name inside a mode card becomes prefix plus name, for example
            // ModeStatus becoming PrivateModeStatus.
            Rename(item.Q<Label>("ModeSubtitle"), prefix + "ModeSubtitle");
            Rename(item.Q<Label>("ModeStatus"), prefix + "ModeStatus");
            Rename(item.Q<Label>("ModeReason"), prefix + "ModeReason");
            Rename(item.Q<Label>("ModeUnavailable"), prefix + "ModeUnavailable");
            Rename(item.Q<VisualElement>("ModeActionHint"), prefix + "ModeActionHint");
            Rename(item.Q<Label>("ModeActionKey"), prefix + "ModeActionKey");
            Rename(item.Q<Label>("ModeAction"), prefix + "ModeAction");
        }
        static void NameMenuItemParts(VisualElement item, string prefix)
        {
            if (item == null) return;
            var title = item.Q<Label>("ItemTitle"); var description = item.Q<Label>("ItemDescription"); var action = item.Q<VisualElement>("ItemAction");
            // A prefix starting with Game marks a pause-menu row and gets game-menu classes; any
            // other prefix gets the child-navigation classes. Example: GameResume gives
            // GameResumeTitle with game-menu-item__title.
            var game = prefix.StartsWith("Game", StringComparison.Ordinal);
            title?.AddToClassList(game ? "game-menu-item__title" : "child-nav-title");
            description?.AddToClassList(game ? "game-menu-item__description" : "child-nav-description");
            action?.AddToClassList(game ? "game-menu-item__hint" : "exit-action");
            Rename(title, prefix + "Title"); Rename(description, prefix + "Description"); Rename(action, prefix + "Action");
        }
        static void Rename(VisualElement element, string name) { if (element != null) element.name = name; }
        static void SetVisible(VisualElement element, bool visible) { element?.EnableInClassList(VisibleScreenClass, visible); }
        /// <summary>
        /// Focus is requested at once and then every frame, because the runtime panel may not
        /// accept focus until its selectable GameObject exists.
        /// </summary>
        void FocusScreen(VisualElement screen, VisualElement focusTarget = null)
        {
            StopFocusHandoff();
            if (screen == null) return;
            var target = focusTarget ?? screen;
            focusPanelHandoffCompleted = false;
            target.Focus();
            focusHandoff = (boundRoot ?? screen).schedule.Execute(() => TryHandOffFocus(screen, target)).Every(0);
        }
        void TryHandOffFocus(VisualElement screen, VisualElement target)
        {
            // Waits, without stopping the loop, until the screen sits on a runtime panel that has
            // a selectable GameObject.
            if (screen.panel is not IRuntimePanel panel || panel.selectableGameObject == null) return;
            var focusedElement = screen.focusController?.focusedElement as VisualElement;
            var hasInteractiveFocus = focusedElement == screen
                || (focusedElement != null && screen.Contains(focusedElement));
            if (!focusPanelHandoffCompleted)
            {
                // The first pass blurs and refocuses so focus is re-registered once the panel can
                // take it.
                if (focusedElement == target) target.Blur();
                target.Focus();
                focusPanelHandoffCompleted = true;
                return;
            }
            // Later passes refocus the target only when focus has left the screen and its
            // descendants, so focus moved within the screen is left alone.
            if (!hasInteractiveFocus) target.Focus();
        }
        void StopFocusHandoff()
        {
            // Pausing and dropping the item ends the per-frame loop; the next FocusScreen starts a
            // new one.
            focusHandoff?.Pause();
            focusHandoff = null;
            focusPanelHandoffCompleted = false;
        }
        static string FormatBuildLabel(string version)
        {
            // A missing commit resource gives an empty commit, which leaves only the version
            // label.
            return FormatBuildLabel(version, true,
                Resources.Load<TextAsset>("U2TestBuildCommit")?.text ?? string.Empty);
        }
        /// <summary>Pure formatting seam so the two build profiles are testable in one Editor
        /// build: the commit provenance stamp (u2-test-build-identity-contract-2026-07-03) is a
        /// test affordance — production title screens stay clean and the resource never ships
        /// in production builds.</summary>
        static string FormatBuildLabel(string version, bool developmentBuild, string commit)
        {
            // A leading v is added only if missing. Example: 1.2.0 with a 40-hex commit gives
            // v1.2.0 · followed by the commit's first 8 characters, while v1.2 stays v1.2.
            var label = (version.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? string.Empty : "v") + version;
            if (!developmentBuild || string.IsNullOrWhiteSpace(commit)) return label;
            commit = commit.Trim();
            // Cohort delivery files store a full lower/upper-case 40-hex SHA-1 commit. Retain its
            // existing test-build short provenance, but never let a malformed or oversized source
            // file widen a Unity uGUI menu row.
            if (!System.Text.RegularExpressions.Regex.IsMatch(commit, "\\A[0-9a-fA-F]{8,40}\\z")) return label;
            return $"{label} · {commit.Substring(0, 8)}";
        }
        /// <summary>
        /// A single static slot shared by every presenter; the last registration wins.
        /// </summary>
        static Func<string> plainSkyHintSource;
        /// <summary>Test-bed seam for the plain-sky selection badge (ADR-0102): the sky layer,
        /// which lives below UI in the dependency graph, registers the current reason text — null
        /// when the player is not in plain sky. Registration-only: menu stamps read it directly.</summary>
        public static void RegisterPlainSkyHintSource(Func<string> source) => plainSkyHintSource = source;
        public static void UnregisterPlainSkyHintSource(Func<string> source)
        { if (plainSkyHintSource == source) plainSkyHintSource = null; }
        static string ReadPlainSkyHint()
        {
            // An exception from the source reads as no hint, so the build stamp still renders.
            try { return plainSkyHintSource?.Invoke(); } catch (Exception) { return null; }
        }
        public static event Action PlainSkyHintChanged;
        public static void NotifyPlainSkyHintChanged()
        {
            // A throwing handler is logged instead of reaching the caller that raised the
            // notification.
            try { PlainSkyHintChanged?.Invoke(); }
            catch (Exception exception) { Debug.LogException(exception); }
        }
        void OnPlainSkyHintChanged()
        {
            // A static event can outlive a destroyed instance in EditMode and interrupt the
            // Test Runner's quiet settle. A live presenter still refreshes immediately.
            if (this == null)
            {
                PlainSkyHintChanged -= OnPlainSkyHintChanged;
                return;
            }
            RefreshBuildStamps();
        }
        static string FormatBuildStamp(string label, string plainSkyHint)
        {
            // A blank hint leaves the plain label; otherwise the hint is appended after plain
            // sky:.
            return string.IsNullOrWhiteSpace(plainSkyHint) ? label : $"{label} · plain sky: {plainSkyHint}";
        }
        void RefreshBuildStamps()
        {
            // Both menus show the same text, so the pause menu and the title screen never disagree
            // about the build or the hint.
            var text = FormatBuildStamp(FormatBuildLabel(Application.version), ReadPlainSkyHint());
            if (buildStamp != null) buildStamp.text = text;
            if (gameBuildStamp != null) gameBuildStamp.text = text;
        }
        /// <summary>The real commit now lives in Resources (staged by the test-build pipeline and
        /// committed evidence); the menu just surfaces it.</summary>
        static string ReadBuildCommit()
        {
            return string.Empty;
        }
        static string PlayerFailureMessage(string message, MenuSelection launchSelection)
        {
            // A blank message gets the generic line. Public-row checks run before the exact-match
            // cases, so a public message containing "full" always reads as server full.
            if (string.IsNullOrWhiteSpace(message)) return "The world could not be opened.";
            if (launchSelection == MenuSelection.Public && message.StartsWith("Server unavailable (", StringComparison.Ordinal)) return "The server did not respond.";
            if (launchSelection == MenuSelection.Public && message.IndexOf("full", StringComparison.OrdinalIgnoreCase) >= 0) return "The server is full.";
            // Three exact coordinator messages are replaced by fixed English lines; the third
            // one's wording depends on which row launched. Any other message is shown unchanged.
            if (message == "Не удалось запустить персональный мир.") return "Your world could not be started.";
            if (message == "Не удалось остановить персональный мир.") return "Your world could not be stopped.";
            if (message == "Не удалось открыть игровой мир.") return launchSelection == MenuSelection.Public ? "The server did not respond." : "Your world could not be opened.";
            return message;
        }
        static void QuitApplication()
        {
            Application.Quit();
        }
        void BindForTests(VisualElement root, Func<Task> personal, Func<Task> shared, Action cancel, Action exit)
        {
            // Injected delegates take the place of coordinator bindings. The Idle render then
            // paints both cards in their ready form.
            startPersonal = personal; startPublic = shared; cancelLaunch = cancel; quitApplication = exit;
            BindRoot(root); RenderLaunchState(GameLaunchState.Idle, string.Empty);
        }
        void RenderLaunchStateForTests(GameLaunchState state, string failureMessage)
            => RenderLaunchState(state, failureMessage);
        void SetNewGameStarterForTests(Func<Task> personalNewGame)
            => startPersonalNewGame = personalNewGame;
        void RenderLaunchStateWithOfferForTests(GameLaunchState state, string failureMessage, bool offered)
            => RenderLaunchState(state, failureMessage, offered);
        /// <summary>Deterministic seam: render the desktop or browser menu without changing process OS.
        /// Availability labels and DisplayStyle are rebuilt from Application.platform on each bind.</summary>
        void SetBrowserPlatformForTests(bool browser)
        {
            // A bound presenter is fully rebound so that platform-dependent layout, availability
            // and the Exit and fullscreen rows are rebuilt. The failure message is not kept across
            // the rebind.
            browserPlatformForTests = browser;
            var root = boundRoot;
            if (root == null) return;
            UnbindRoot(); BindRoot(root); RenderLaunchState(launchState, string.Empty);
        }
        /// <summary>Deterministic seam: record what the download-page link would do on press,
        /// without a device-flip DLL. Production arms pendingAction AND openNow for the page click.</summary>
        void SetExternalLinkForTests(Action<string> arm, Action<string> open)
        { armExternalLink = arm; openExternalLink = open; }
        /// <summary>Deterministic seam for the animation cadence: advances one frame of the path
        /// actually being animated (WYSIWYG observation collapsed an infinite test wait loop).</summary>
        void AdvanceBusyIndicatorForTests() { if (IsActiveLaunch(launchState)) OnBusyTick(); }
        /// <summary>Deterministic seam: controllable clock for the connecting-state checkbox.</summary>
        void SetClockForTests(Func<float> testClock) => clock = testClock;
    }
}
