/*
 * Drives the menu-to-gameplay launch: a single Unity component owns a platform-neutral core that
 * either starts a local Personal server or uses a configured Public endpoint. The core then
 * publishes the endpoint and hands off to an additive gameplay-scene load that waits for the
 * handshake and world-entry release before swapping scenes. Each launch is tracked by an
 * incrementing attempt number and a CancellationTokenSource, and a result whose attempt is no
 * longer current is ignored. Failures become player-facing text, and session teardown runs through
 * a disposer delegate that also persists the Personal selection hint.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ALRALOR.Network.Session;
using ALRALOR.Network.World;
using ALRALOR.Shared.Proto;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ALRALOR.Network.Personal
{
    /// <summary>
    /// Marks a failed gameplay handshake.
    /// The message has already been formatted for player-facing presentation.
    /// </summary>
    internal sealed class GameplayConnectionException : Exception
    {
        public GameplayConnectionException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Centralizes player-facing text for one resolved first-handshake result.
    /// It is pure and does not resolve locales or write UI.
    /// </summary>
    internal static class GameplayConnectionFailureMessage
    {
        /// <summary>
        /// Maps each non-accepted outcome to one sentence. For example, VersionMismatch with client
        /// 3 and server 4 yields "Protocol mismatch: client 3, server 4." Reasons other than the
        /// few matched literally are embedded through DisplayReason.
        /// </summary>
        public static string Format(InitialConnectionResult result)
        {
            switch (result.Outcome)
            {
                case InitialConnectionOutcome.Unavailable:
                    // Only the exact reason "request_not_sent" gets the fixed sentence; any other
                    // Unavailable reason, including null, is shown inside parentheses after
                    // sanitizing.
                    return result.Reason == "request_not_sent"
                        ? "The game could not send its sign-in request."
                        : "Server unavailable (" + DisplayReason(result.Reason) +
                            "). Check that it is running and reachable.";

                case InitialConnectionOutcome.HandshakeRejected:
                    if (result.Reason == "handshake_timeout")
                    {
                        return "Server did not complete the handshake.";
                    }
                    if (result.Reason == "closed_before_sign_in")
                    {
                        return "The server closed the connection before sign-in.";
                    }
                    return "Server refused the handshake (" + DisplayReason(result.Reason) + ").";

                case InitialConnectionOutcome.VersionMismatch:
                    // Two separately formatted halves are concatenated, so the two version values
                    // are each rendered with their own ToString.
                    return string.Format(
                        "Protocol mismatch: client {0}, ",
                        result.ClientProtocolVersion) + string.Format(
                        "server {0}.",
                        result.ServerProtocolVersion);

                // Reached for Accepted and for any outcome value not listed above; the scene
                // handoff formats a result only after checking it is not Accepted.
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(result),
                        result.Outcome,
                        "Accepted connections have no failure message.");
            }
        }

        /// <summary>
        /// Turns a raw reason into a bounded display fragment. Null or whitespace becomes
        /// "unspecified reason"; otherwise the text is trimmed, '&lt;' and '&gt;' become '[' and
        /// ']', and anything past 96 characters is cut. For example, "  &lt;eof&gt;  " becomes
        /// "[eof]".
        /// </summary>
        private static string DisplayReason(string reason)
        {
            string display = string.IsNullOrWhiteSpace(reason)
                ? "unspecified reason"
                : reason.Trim();
            display = display
                .Replace('<', '[')
                .Replace('>', ']');

            // A 120-character reason keeps its first 96 characters, with no ellipsis added.
            return display.Length <= 96 ? display : display.Substring(0, 96);
        }
    }

    /// <summary>
    /// Owns one launched personal server and closes it through its disposer.
    /// </summary>
    internal sealed class GameLaunchSession
    {
        /// <summary>
        /// Supplied by whoever started the server; this wrapper adds no once-only guard, so each
        /// DisposeAsync call invokes the delegate again.
        /// </summary>
        private readonly Func<Task> disposeAsync;

        public GameLaunchSession(
            ConnectionEndpoint endpoint,
            Func<Task> disposeAsync)
        {
            Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            this.disposeAsync = disposeAsync
                ?? throw new ArgumentNullException(nameof(disposeAsync));
        }

        public ConnectionEndpoint Endpoint { get; }

        public Task DisposeAsync()
        {
            return disposeAsync();
        }
    }

    /// <summary>
    /// Coordinates menu-owned Gameplay activation and session-owned shutdown.
    /// A World entry may end with only Gameplay resources loaded; the MainMenu
    /// boundary still owns ordinary foreground launch and activation failures.
    /// </summary>
    internal sealed class GameLaunchCoordinatorCore
    {
        private const string EnterGameFailure = "Не удалось открыть игровой мир.";
        private const string PersonalLaunchFailure = "Не удалось запустить персональный мир.";
        /// <summary>
        /// Each LocalServerLaunchFailureKind handled in RunPersonalAsync maps to one of these
        /// texts; unrecognised kinds fall back to PersonalLaunchFailure.
        /// </summary>
        private const string PersonalStateFileLockedFailure =
            "This Private World is already open. Close the other copy and try again.";
        internal const string PersonalStateFileUnreadableFailure =
            "Your save could not be read and was left untouched.";
        internal const string PersonalUnverifiableSaveFailure =
            "Can't check this save. New game keeps a backup.";
        internal const string PersonalSaveBackupFailure =
            "Couldn't back up your save. It was left untouched.";

        private readonly IGameLaunchOperations operations;
        private readonly string gameplaySceneName;
        /// <summary>
        /// Incremented by TryBegin for every accepted launch; an async continuation compares its
        /// captured value against this to tell whether it still owns the coordinator.
        /// </summary>
        private long attempt;
        /// <summary>
        /// Non-null exactly while a launch is in flight; TryBegin refuses new launches while it is
        /// set, and clearing it ends the launch whether it succeeded, failed or was cancelled.
        /// </summary>
        private CancellationTokenSource launchCancellation;
        /// <summary>
        /// Remembered so failure and cancellation paths can withdraw exactly the endpoint this
        /// coordinator published.
        /// </summary>
        private ConnectionEndpoint publishedEndpoint;
        /// <summary>
        /// The Personal session kept after a launch succeeds, until ShutdownSessionAsync or a
        /// failure path disposes it; Public launches never set it.
        /// </summary>
        private GameLaunchSession session;
        private IGameplaySceneHandoff activeSceneHandoff;
        /// <summary>
        /// Memoized teardown task; it stays set after completion until the next TryBegin drops it.
        /// </summary>
        private Task shutdownSessionTask;

        public GameLaunchCoordinatorCore(
            IGameLaunchOperations operations,
            string gameplaySceneName)
        {
            this.operations = operations
                ?? throw new ArgumentNullException(nameof(operations));
            if (string.IsNullOrWhiteSpace(gameplaySceneName))
            {
                throw new ArgumentException(
                    "Gameplay scene name is required.",
                    nameof(gameplaySceneName));
            }

            this.gameplaySceneName = gameplaySceneName;
        }

        /// <summary>
        /// Describes launch or teardown activity for one coordinator instance.
        /// </summary>
        public GameLaunchState State { get; private set; }

        /// <summary>
        /// Names the mode captured by the current launch attempt or session.
        /// </summary>
        public GameWorldMode? ActiveMode { get; private set; }

        /// <summary>
        /// Tells whether the last Personal failure allows starting a new game.
        /// </summary>
        public bool PersonalNewGameOffered { get; private set; }

        /// <summary>
        /// Holds the current player-facing failure text without a launch code.
        /// </summary>
        public string FailureMessage { get; private set; } = string.Empty;

        /// <summary>
        /// Raised synchronously from ChangeState on every transition, including a repeat of the
        /// current state.
        /// </summary>
        public event Action<GameLaunchState> StateChanged;

        /// <summary>
        /// Starts a new Personal launch or returns immediately while busy.
        /// </summary>
        public Task StartPersonalAsync()
        {
            // TryBegin refuses while a launch or a teardown is still running, and then nothing
            // else changes, including ActiveMode.
            if (!TryBegin(
                    GameLaunchState.StartingPersonal,
                    out long launchAttempt,
                    out CancellationToken token))
            {
                return Task.CompletedTask;
            }

            ActiveMode = GameWorldMode.Personal;
            return RunPersonalAsync(launchAttempt, token, false);
        }

        /// <summary>
        /// Starts a Personal launch with a new game when one was offered.
        /// </summary>
        public Task StartPersonalNewGameAsync()
        {
            // The flag is set only after a Personal failure of kind UnverifiableSave, and TryBegin
            // clears it, so one such failure permits one new-game attempt.
            if (!PersonalNewGameOffered)
            {
                return Task.CompletedTask;
            }

            if (!TryBegin(
                    GameLaunchState.StartingPersonal,
                    out long launchAttempt,
                    out CancellationToken token))
            {
                return Task.CompletedTask;
            }

            ActiveMode = GameWorldMode.Personal;
            return RunPersonalAsync(launchAttempt, token, true);
        }

        /// <summary>
        /// Starts a configured Public connection with the same ordering.
        /// </summary>
        public Task StartPublicAsync(ConnectionEndpoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException(nameof(endpoint));
            }

            if (!TryBegin(
                    GameLaunchState.ConnectingPublic,
                    out long launchAttempt,
                    out CancellationToken token))
            {
                return Task.CompletedTask;
            }

            ActiveMode = GameWorldMode.Public;
            // Public launches pass no session, so the failure paths in EnterGameAsync have nothing
            // to dispose.
            return EnterGameAsync(launchAttempt, endpoint, null, token);
        }

        /// <summary>
        /// Does nothing once the scene handoff has committed, when no launch is running, or when
        /// cancellation was already requested.
        /// </summary>
        public void CancelLaunch()
        {
            if (activeSceneHandoff?.ActivationCommitted == true)
            {
                return;
            }

            CancellationTokenSource cancellation = launchCancellation;
            if (cancellation == null || cancellation.IsCancellationRequested)
            {
                return;
            }

            // The handoff is cancelled before the token so its connection withdrawal runs before
            // the awaiting code observes cancellation.
            activeSceneHandoff?.Cancel();
            cancellation?.Cancel();
        }

        /// <summary>
        /// True only while a launch is in flight and its gameplay scene has not yet been committed
        /// as active.
        /// </summary>
        public bool IsLaunchCancellable => launchCancellation != null &&
            activeSceneHandoff?.ActivationCommitted != true;

        /// <summary>
        /// Closes the current session once; concurrent callers share the task.
        /// </summary>
        public async Task ShutdownSessionAsync()
        {
            // The first call starts teardown and later calls await the same task, even after it
            // has finished, until TryBegin clears a completed task for the next launch.
            await (shutdownSessionTask ?? (shutdownSessionTask =
                ShutdownSessionCoreAsync()));
        }

        private async Task ShutdownSessionCoreAsync()
        {
            // Ownership is taken before awaiting, so a second teardown or a failure path finds no
            // session left in the field.
            GameLaunchSession ownedSession = session;
            session = null;

            try
            {
                if (ownedSession != null)
                {
                    await ownedSession.DisposeAsync();
                }
            }
            catch (Exception)
            {
                // A disposer failure is reported as Failed, but the finally block still clears
                // ActiveMode.
                FailureMessage = "Не удалось остановить персональный мир.";
                ChangeState(GameLaunchState.Failed);
            }
            finally
            {
                ActiveMode = null;
            }
        }

        /// <summary>
        /// Starts the local server, keeps the session only if this attempt is still current, then
        /// runs the shared scene entry. On cancellation it returns to Idle; on failure it disposes
        /// whatever was created and moves to Failed with a mapped message.
        /// </summary>
        private async Task RunPersonalAsync(
            long launchAttempt,
            CancellationToken token,
            bool startNewGame)
        {
            GameLaunchSession createdSession = null;

            try
            {
                createdSession = await operations.StartPersonalAsync(token, startNewGame);
                // The server start may complete even though cancellation was requested; throwing
                // here routes to the cancel branch, which disposes the new session.
                token.ThrowIfCancellationRequested();

                // A stale attempt no longer owns state, so its freshly started server is closed
                // and nothing else is touched.
                if (!IsCurrent(launchAttempt))
                {
                    await createdSession.DisposeAsync();
                    return;
                }

                // Stored before the scene handoff so ShutdownSessionAsync can reach the server
                // while the game is being entered.
                session = createdSession;
                // EnterGameAsync catches its own exceptions and disposes createdSession itself on
                // failure, so handoff errors do not reach the catch blocks below.
                await EnterGameAsync(
                    launchAttempt,
                    createdSession.Endpoint,
                    createdSession,
                    token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // createdSession is null when cancellation hit before the server start returned,
                // in which case nothing is disposed.
                await DisposeLaunchSessionAsync(createdSession);
                if (IsCurrent(launchAttempt))
                {
                    ClearPublishedEndpoint();
                    ClearActiveMode(launchAttempt);
                    CompleteIdle(launchAttempt);
                }
            }
            catch (LocalServerLaunchException exception)
            {
                // Launch exceptions come from the start call, so createdSession is still null
                // here; a stale attempt simply stops.
                if (!IsCurrent(launchAttempt))
                {
                    return;
                }

                await DisposeLaunchSessionAsync(createdSession);
                // A launcher failure that coincides with a user cancel is reported as Idle rather
                // than Failed.
                if (token.IsCancellationRequested)
                {
                    ClearPublishedEndpoint();
                    ClearActiveMode(launchAttempt);
                    CompleteIdle(launchAttempt);
                    return;
                }

                string failureMessage = exception.FailureKind switch
                {
                    LocalServerLaunchFailureKind.StateFileLocked =>
                        PersonalStateFileLockedFailure,
                    LocalServerLaunchFailureKind.StateFileUnreadable =>
                        PersonalStateFileUnreadableFailure,
                    LocalServerLaunchFailureKind.UnverifiableSave =>
                        PersonalUnverifiableSaveFailure,
                    LocalServerLaunchFailureKind.SaveBackupFailed =>
                        PersonalSaveBackupFailure,
                    _ => PersonalLaunchFailure,
                };
                // Set before FailCurrent raises Failed, so StateChanged listeners already see
                // whether a new game is offered.
                if (IsCurrent(launchAttempt))
                {
                    PersonalNewGameOffered = exception.FailureKind ==
                        LocalServerLaunchFailureKind.UnverifiableSave;
                }
                FailCurrent(launchAttempt, failureMessage);
            }
            catch (Exception)
            {
                // Includes cancellation exceptions thrown without this token being cancelled,
                // which the filter above lets through; they are treated as ordinary launch
                // failures.
                if (!IsCurrent(launchAttempt))
                {
                    return;
                }

                await DisposeLaunchSessionAsync(createdSession);
                FailCurrent(launchAttempt, PersonalLaunchFailure);
            }
        }

        /// <summary>
        /// Shared by Personal and Public launches: publish the endpoint, enter EnteringGame, and
        /// await the scene handoff. Success moves to Connected and frees the cancellation source
        /// while keeping any session; cancellation returns to Idle; other errors dispose the
        /// session and move to Failed.
        /// </summary>
        private async Task EnterGameAsync(
            long launchAttempt,
            ConnectionEndpoint endpoint,
            GameLaunchSession launchSession,
            CancellationToken token)
        {
            try
            {
                // NetworkBootstrap takes the published endpoint in Awake, so it goes out before
                // the gameplay scene loads.
                publishedEndpoint = endpoint;
                operations.PublishEndpoint(endpoint);
                // Raised after publishing but before the scene load starts, so listeners see
                // EnteringGame while the load and handshake are pending.
                ChangeState(GameLaunchState.EnteringGame);
                // The handoff constructor already starts the additive load and throws if it
                // cannot, which lands in the generic catch below.
                activeSceneHandoff = operations.BeginGameplaySceneHandoff(
                    gameplaySceneName);
                // Completes only after an accepted handshake, the world-entry release, scene
                // activation and the menu unload.
                await activeSceneHandoff.CompleteAsync(token);
                token.ThrowIfCancellationRequested();
                if (!IsCurrent(launchAttempt)) return;
                // Clearing the source ends the launch: TryBegin accepts new launches again and
                // IsLaunchCancellable turns false.
                launchCancellation.Dispose();
                launchCancellation = null;
                ChangeState(GameLaunchState.Connected);
            }
            catch (OperationCanceledException)
            {
                await DisposeLaunchSessionAsync(launchSession);
                if (IsCurrent(launchAttempt))
                {
                    ClearPublishedEndpoint();
                    ClearActiveMode(launchAttempt);
                    CompleteIdle(launchAttempt);
                }
            }
            catch (GameplayConnectionException exception)
            {
                // The exception text is already player-facing and becomes FailureMessage
                // unchanged.
                if (!IsCurrent(launchAttempt)) return;
                await DisposeLaunchSessionAsync(launchSession);
                FailCurrent(launchAttempt, exception.Message);
            }
            catch (Exception)
            {
                if (!IsCurrent(launchAttempt)) return;
                await DisposeLaunchSessionAsync(launchSession);
                FailCurrent(launchAttempt, EnterGameFailure);
            }
        }

        /// <summary>
        /// Admits a launch only when none is in flight and no teardown is running. It then starts a
        /// new attempt with a fresh token, resets the failure text and offer flag, and raises the
        /// start state.
        /// </summary>
        private bool TryBegin(
            GameLaunchState startState,
            out long launchAttempt,
            out CancellationToken token)
        {
            launchAttempt = 0;
            token = default;

            if (launchCancellation != null)
            {
                return false;
            }

            // A launch cannot start while the previous session is still closing.
            if (shutdownSessionTask != null && !shutdownSessionTask.IsCompleted)
            {
                return false;
            }
            // A finished teardown is dropped so the next ShutdownSessionAsync call closes the new
            // session instead of replaying the old task.
            if (shutdownSessionTask?.IsCompleted == true)
            {
                shutdownSessionTask = null;
            }

            // After two accepted launches attempt is 2, so late continuations holding attempt 1
            // fail IsCurrent.
            attempt++;
            launchAttempt = attempt;
            launchCancellation = new CancellationTokenSource();
            // Cleared so CancelLaunch and IsLaunchCancellable do not consult the previous launch's
            // committed flag.
            activeSceneHandoff = null;
            token = launchCancellation.Token;
            FailureMessage = string.Empty;
            PersonalNewGameOffered = false;
            ChangeState(startState);
            return true;
        }

        /// <summary>
        /// Once a launch ends, launchCancellation is null, so every captured attempt, even the
        /// latest one, counts as stale.
        /// </summary>
        private bool IsCurrent(long launchAttempt)
        {
            return launchCancellation != null && attempt == launchAttempt;
        }

        private void CompleteIdle(long launchAttempt)
        {
            if (!IsCurrent(launchAttempt))
            {
                return;
            }

            launchCancellation.Dispose();
            launchCancellation = null;
            ChangeState(GameLaunchState.Idle);
        }

        /// <summary>
        /// Order matters: ClearActiveMode checks IsCurrent, so it must run before the cancellation
        /// source is cleared; FailureMessage is set before Failed is raised.
        /// </summary>
        private void FailCurrent(long launchAttempt, string message)
        {
            if (!IsCurrent(launchAttempt))
            {
                return;
            }

            ClearPublishedEndpoint();
            ClearActiveMode(launchAttempt);
            launchCancellation.Dispose();
            launchCancellation = null;
            FailureMessage = message;
            ChangeState(GameLaunchState.Failed);
        }

        /// <summary>
        /// The field is cleared first, so a second call does not withdraw the endpoint again.
        /// </summary>
        private void ClearPublishedEndpoint()
        {
            ConnectionEndpoint endpoint = publishedEndpoint;
            publishedEndpoint = null;
            if (endpoint != null)
            {
                operations.ClearEndpointIfCurrent(endpoint);
            }
        }

        private void ClearActiveMode(long launchAttempt)
        {
            if (IsCurrent(launchAttempt))
            {
                ActiveMode = null;
            }
        }

        /// <summary>
        /// The session field is cleared only when it holds this exact object, so a different
        /// session stored later is left alone.
        /// </summary>
        private async Task DisposeLaunchSessionAsync(GameLaunchSession launchSession)
        {
            if (launchSession == null)
            {
                return;
            }

            if (ReferenceEquals(session, launchSession))
            {
                session = null;
            }

            await DisposeSilentlyAsync(launchSession);
        }

        private static async Task DisposeSilentlyAsync(GameLaunchSession ownedSession)
        {
            try
            {
                await ownedSession.DisposeAsync();
            }
            catch (Exception)
            {
                // Teardown cannot supersede an existing foreground failure.
            }
        }

        /// <summary>
        /// State is assigned before the event fires, so handlers reading State see the new value.
        /// </summary>
        private void ChangeState(GameLaunchState nextState)
        {
            State = nextState;
            StateChanged?.Invoke(nextState);
        }
    }

    /// <summary>
    /// Owns one successful foreground launch session in MainMenu.
    /// It moves to DontDestroyOnLoad to outlive scene transitions;
    /// rejected duplicate owners never start, cancel, or shut down a launch.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GameLaunchCoordinator : MonoBehaviour
    {
        /// <summary>
        /// Passed to the core and used by the handoff both to load the scene and to find it again
        /// by name.
        /// </summary>
        private const string GameplaySceneName = "Sandbox_MVP0";

        /// <summary>
        /// The first instance to wake claims this; any later instance removes itself in Awake while
        /// the owner is alive.
        /// </summary>
        private static GameLaunchCoordinator owner;

        [SerializeField]
        private NetworkConfig networkConfig;

        private GameLaunchCoordinatorCore core;
        private PersonalSelectionHintStore selectionStore;
        /// <summary>
        /// Captured during a Personal session and handed to the selection store when the session's
        /// disposer runs.
        /// </summary>
        private PersonalSelectionHint selectionBeforeShutdown;
        /// <summary>
        /// Read from the selection store when a Personal launch starts;
        /// TakePersonalSelectionRestore returns it at most once.
        /// </summary>
        private PersonalSelectionHint selectionAfterLaunch;
        private IWorldEntryPreparationStatusSource entryPreparationSource;
        private Func<bool> launchCover;

        /// <summary>
        /// Records the Personal selection to persist when the session closes.
        /// </summary>
        public void CapturePersonalSelection(
            WorldObjectSelectionSnapshot selection,
            PlayerSessionStore session,
            ControlContextProto context,
            int sector)
        {
            // Captures outside a Personal session, including when there is no core, are ignored.
            if (ActiveMode != GameWorldMode.Personal)
            {
                return;
            }

            selectionBeforeShutdown = PersonalSelectionHint.Capture(
                selection,
                session,
                context,
                sector);
            selectionStore?.Discard();
        }

        /// <summary>
        /// Hands out the selection restored by the last Personal launch once.
        /// </summary>
        public PersonalSelectionHint TakePersonalSelectionRestore()
        {
            if (ActiveMode != GameWorldMode.Personal)
            {
                return null;
            }

            // The field is cleared on read, so a second call in the same session returns null.
            PersonalSelectionHint restore = selectionAfterLaunch;
            selectionAfterLaunch = null;
            return restore;
        }

        /// <summary>
        /// Describes the active coordinator's foreground launch or teardown.
        /// A duplicate instance remains Idle and never observes ownership.
        /// </summary>
        public GameLaunchState State => core?.State ?? GameLaunchState.Idle;
        public GameWorldMode? ActiveMode => core?.ActiveMode;
        public string FailureMessage => core?.FailureMessage ?? string.Empty;
        public bool PersonalNewGameOffered => core?.PersonalNewGameOffered ?? false;
        /// <summary>
        /// Receives only transitions of the active coordinator's core. A
        /// rejected duplicate publishes no lifecycle event.
        /// </summary>
        public event Action<GameLaunchState> StateChanged;
        /// <summary>
        /// Static so listeners can follow ownership across instances; raised with the new owner in
        /// Awake and with null in OnDestroy.
        /// </summary>
        public static event Action<GameLaunchCoordinator> OwnerChanged;
        /// <summary>
        /// Raised before teardown starts, from OnDestroy and from both shutdown methods.
        /// </summary>
        public event Action SessionEnding;

        /// <summary>
        /// Only one source may be registered; registering the same source again succeeds, while a
        /// different source is refused until the current one unregisters.
        /// </summary>
        public bool RegisterEntryPreparationSource(
            IWorldEntryPreparationStatusSource source)
        {
            if (entryPreparationSource != null &&
                !ReferenceEquals(entryPreparationSource, source))
            {
                return false;
            }

            entryPreparationSource = source;
            return true;
        }

        public void UnregisterEntryPreparationSource(
            IWorldEntryPreparationStatusSource source)
        {
            if (ReferenceEquals(entryPreparationSource, source))
            {
                entryPreparationSource = null;
            }
        }

        public void RegisterLaunchCover(Func<bool> visible)
        {
            // Replaces any earlier cover delegate without checking.
            launchCover = visible;
        }

        public void UnregisterLaunchCover(Func<bool> visible)
        {
            // Uses delegate equality, so only an equal delegate clears the cover.
            if (launchCover == visible)
            {
                launchCover = null;
            }
        }

        /// <summary>
        /// The cover delegate is consulted only while entering the game; with no cover registered
        /// the result is false.
        /// </summary>
        public bool HasOpaqueLaunchCover =>
            State == GameLaunchState.EnteringGame &&
            (launchCover?.Invoke() ?? false);

        public bool TryReadEntrySectorCount(out int ready, out int total)
        {
            // Outputs are zeroed first, so a false result always leaves 0 and 0 and the source is
            // queried only during EnteringGame.
            ready = total = 0;
            return State == GameLaunchState.EnteringGame &&
                entryPreparationSource != null &&
                entryPreparationSource.TryReadEntrySectorCount(out ready, out total);
        }

        public bool TryReadEntryPreparation(
            out bool neighboring,
            out string sectorName,
            out bool readyToEnter)
        {
            neighboring = false;
            sectorName = string.Empty;
            readyToEnter = false;
            return State == GameLaunchState.EnteringGame &&
                entryPreparationSource != null &&
                entryPreparationSource.TryReadEntryPreparation(
                    out neighboring,
                    out sectorName,
                    out readyToEnter);
        }

        /// <summary>
        /// Resolves the current owner only while it is a live DDOL object.
        /// A destroyed Unity wrapper is treated exactly like an absent owner.
        /// </summary>
        public static GameLaunchCoordinator ResolveOwner()
        {
            // Unity's overloaded != treats a destroyed object as null, and the ternary then
            // returns a true null rather than the destroyed wrapper.
            return owner != null ? owner : null;
        }

        /// <summary>
        /// A duplicate destroys only this component, not its GameObject, and returns before
        /// creating a core, so its properties report Idle and its start methods do nothing.
        /// </summary>
        private void Awake()
        {
            if (owner != null && owner != this)
            {
                if (Application.isPlaying)
                {
                    Destroy(this);
                }
                else
                {
                    DestroyImmediate(this);
                }

                return;
            }

            owner = this;

            if (Application.isPlaying)
            {
                // DontDestroyOnLoad applies only in play mode and keeps the whole GameObject alive
                // across the menu unload.
                DontDestroyOnLoad(gameObject);
            }

            if (networkConfig == null)
            {
                // A serialized reference takes precedence; otherwise the asset named NetworkConfig
                // is loaded from Resources, and a missing asset leaves StartPublicAsync inert.
                networkConfig = Resources.Load<NetworkConfig>("NetworkConfig");
            }

            core = new GameLaunchCoordinatorCore(
                new UnityLaunchOperations(this),
                GameplaySceneName);
            // Core transitions are forwarded to this component's event, so subscribers here see
            // every core state change.
            core.StateChanged += state => StateChanged?.Invoke(state);
            OwnerChanged?.Invoke(this);
        }

        /// <summary>
        /// Only the owner tears down. It announces the session end and ownership loss, then
        /// requests cancellation and shutdown without awaiting them.
        /// </summary>
        private void OnDestroy()
        {
            if (owner != this)
            {
                return;
            }

            SessionEnding?.Invoke();
            entryPreparationSource = null;

            owner = null;
            OwnerChanged?.Invoke(null);

            // These non-blocking calls only request coordinated teardown.
            core?.CancelLaunch();
            core?.ShutdownSessionAsync();
        }

        /// <summary>
        /// Starts a new Personal launch unless one is already in progress.
        /// Failures remain inside the returned task and public coordinator.
        /// </summary>
        public Task StartPersonalAsync()
        {
            return core?.StartPersonalAsync() ?? Task.CompletedTask;
        }

        /// <summary>
        /// Starts a Personal new game after an offered save failure.
        /// </summary>
        public Task StartPersonalNewGameAsync()
        {
            return core?.StartPersonalNewGameAsync() ?? Task.CompletedTask;
        }

        /// <summary>
        /// Starts a Public launch from the authored client network endpoint.
        /// </summary>
        public Task StartPublicAsync()
        {
            // Selection hints are cleared even when the launch is then refused by a missing core,
            // missing config or busy coordinator.
            selectionAfterLaunch = null;
            selectionBeforeShutdown = null;
            if (core == null || networkConfig == null)
            {
                return Task.CompletedTask;
            }

            return core.StartPublicAsync(ConnectionEndpoint.Public(networkConfig));
        }

        public void CancelLaunch()
        {
            core?.CancelLaunch();
        }

        public bool IsLaunchInProgress => core?.IsLaunchCancellable == true;

        /// <summary>
        /// Escape contract for the active foreground menu launch. A finished
        /// activation is no longer owned by this cancellable launch state.
        /// </summary>
        public bool TryCancelLaunchByEscape()
        {
            // Returns false when there is nothing cancellable, including after scene activation
            // has committed, so the caller can handle Escape another way.
            if (core == null || !core.IsLaunchCancellable)
            {
                return false;
            }

            core.CancelLaunch();
            return true;
        }

        /// <summary>
        /// Begins session teardown and returns without blocking the turn.
        /// Use the awaited variant from asynchronous application shutdown.
        /// </summary>
        public void ShutdownSession()
        {
            // The shutdown task is not awaited; SessionEnding fires before teardown starts.
            SessionEnding?.Invoke();
            core?.ShutdownSessionAsync();
        }

        public Task ShutdownSessionAsync()
        {
            SessionEnding?.Invoke();
            return core?.ShutdownSessionAsync() ?? Task.CompletedTask;
        }

        /// <summary>
        /// Adapts the core's operations to Unity: it starts the local server process, publishes the
        /// endpoint through NetworkBootstrap's static methods, and creates scene handoffs.
        /// </summary>
        private sealed class UnityLaunchOperations : IGameLaunchOperations
        {
            private readonly GameLaunchCoordinator coordinator;

            public UnityLaunchOperations(GameLaunchCoordinator coordinator)
            {
                this.coordinator = coordinator;
            }

            /// <summary>
            /// Builds launch options from Unity paths, prepares the selection store for the state
            /// file, and starts the server. The returned session's disposer stops the server and
            /// then records the selection hint; exceptions are logged and rethrown so the core can
            /// map them.
            /// </summary>
            public async Task<GameLaunchSession> StartPersonalAsync(
                CancellationToken cancellationToken,
                bool startNewGame)
            {
                LocalServerSession localSession;

                try
                {
                    var launcher = new LocalServerLauncher();
                    LocalServerLaunchOptions launchOptions =
                        CreatePersonalLaunchOptions(
                            Application.dataPath,
                            Application.persistentDataPath,
                            System.Diagnostics.Process.GetCurrentProcess().Id,
                            cancellationToken);
                    if (startNewGame)
                    {
                        // Rebuilds the same options with the final constructor argument set to
                        // true instead of the false chosen by CreatePersonalLaunchOptions.
                        launchOptions = new LocalServerLaunchOptions(
                            launchOptions.ExecutablePath,
                            launchOptions.WorkingDirectory,
                            launchOptions.StatePath,
                            launchOptions.ParentProcessId,
                            launchOptions.ReadyTimeout,
                            launchOptions.HealthTimeout,
                            launchOptions.CancellationToken,
                            true);
                    }

                    // The store is tied to the state file path, and the restore hint is consumed
                    // before the server starts.
                    coordinator.selectionStore =
                        new PersonalSelectionHintStore(launchOptions.StatePath);
                    coordinator.selectionBeforeShutdown = null;
                    coordinator.selectionAfterLaunch =
                        coordinator.selectionStore.ConsumeBeforeLaunch();
                    Debug.Log(
                        "[GameLaunchCoordinator] private server start: " +
                        $"platform={Application.platform}, " +
                        $"processArchitecture={RuntimeInformation.ProcessArchitecture}, " +
                        "executable='" + launchOptions.ExecutablePath + "', " +
                        $"exists={File.Exists(launchOptions.ExecutablePath)}");
                    // Cancellation reaches the launcher through the token carried inside
                    // launchOptions.
                    localSession = await launcher.StartAsync(launchOptions);
                    Debug.Log(
                        "[GameLaunchCoordinator] private server ready: endpoint='" +
                        localSession.Endpoint.Url + "'");

                    return new GameLaunchSession(
                        localSession.Endpoint,
                        async () =>
                        {
                            // The finally block records the selection even when stopping the
                            // server throws, passing whether the shutdown reported success, and
                            // clears both hints afterwards.
                            try
                            {
                                await localSession.DisposeAsync();
                            }
                            finally
                            {
                                coordinator.selectionStore.CompleteShutdown(
                                    coordinator.selectionBeforeShutdown,
                                    localSession.ShutdownSucceeded);
                                coordinator.selectionBeforeShutdown = null;
                                coordinator.selectionAfterLaunch = null;
                            }
                        });
                }
                catch (LocalServerLaunchException exception)
                {
                    Debug.LogError(
                        "[GameLaunchCoordinator] private server launch failed: " +
                        $"kind={exception.FailureKind}; {exception.Message}");
                    // Rethrown unchanged so the core still sees the FailureKind.
                    throw;
                }
                catch (Exception exception)
                {
                    Debug.LogError(
                        "[GameLaunchCoordinator] private server setup failed: " +
                        exception.GetType().Name + ": " + exception.Message);
                    throw;
                }
            }

            public void PublishEndpoint(ConnectionEndpoint endpoint)
            {
                NetworkBootstrap.SetPendingEndpoint(endpoint);
            }

            public void ClearEndpointIfCurrent(ConnectionEndpoint endpoint)
            {
                NetworkBootstrap.ClearPendingEndpoint(endpoint);
            }

            public IGameplaySceneHandoff BeginGameplaySceneHandoff(string sceneName)
            {
                return new UnityGameplaySceneHandoff(sceneName);
            }
        }

        /// <summary>
        /// Loads Gameplay additively, waits for its single activation outcome,
        /// then makes Gameplay active and unloads the menu only after the
        /// outcome and World release are both satisfied.
        /// </summary>
        private sealed class UnityGameplaySceneHandoff : IGameplaySceneHandoff
        {
            private readonly AsyncOperation operation;
            private readonly Scene previousActiveScene;
            private readonly string sceneName;
            private bool cancelled;

            public bool ActivationCommitted { get; private set; }

            /// <summary>
            /// The active scene is captured before the additive load starts, so it is the menu
            /// scene that is unloaded after activation.
            /// </summary>
            public UnityGameplaySceneHandoff(string sceneName)
            {
                this.sceneName = sceneName;
                previousActiveScene = SceneManager.GetActiveScene();
                operation = SceneManager.LoadSceneAsync(
                    sceneName,
                    LoadSceneMode.Additive);
                // Unity returns null from LoadSceneAsync when the scene cannot be loaded.
                if (operation == null)
                {
                    throw new InvalidOperationException(
                        "Gameplay scene could not be loaded.");
                }
            }

            public async Task CompleteAsync(CancellationToken cancellationToken)
            {
                // The load is polled once per yield without checking the token, so cancellation is
                // observed only after loading finishes.
                while (!operation.isDone)
                {
                    await Task.Yield();
                }

                Scene gameplayScene = SceneManager.GetSceneByName(sceneName);
                if (!gameplayScene.IsValid() || !gameplayScene.isLoaded)
                {
                    throw new InvalidOperationException(
                        "Gameplay scene did not finish loading.");
                }

                try
                {
                    // Cancellation is checked after each await, so a cancel arriving during any
                    // wait turns into OperationCanceledException and triggers the rollback below.
                    ThrowIfCancelled(cancellationToken);
                    NetworkBootstrap bootstrap = FindBootstrap(gameplayScene);
                    InitialConnectionResult connection =
                        await bootstrap.WaitForInitialConnectionOutcomeAsync(
                            cancellationToken);
                    ThrowIfCancelled(cancellationToken);
                    // Any non-accepted handshake becomes a GameplayConnectionException carrying
                    // formatted player text.
                    if (connection.Outcome != InitialConnectionOutcome.Accepted)
                    {
                        throw new GameplayConnectionException(
                            GameplayConnectionFailureMessage.Format(connection));
                    }
                    await bootstrap.WaitForWorldEntryReleaseAsync(cancellationToken);
                    ThrowIfCancelled(cancellationToken);

                    if (!SceneManager.SetActiveScene(gameplayScene))
                    {
                        throw new InvalidOperationException(
                            "Gameplay scene could not become active.");
                    }

                    // Committed before the menu unload, so CancelLaunch becomes a no-op and a
                    // failing unload does not roll back the gameplay scene.
                    ActivationCommitted = true;
                    if (previousActiveScene.IsValid() &&
                        previousActiveScene.isLoaded &&
                        previousActiveScene != gameplayScene)
                    {
                        AsyncOperation unload =
                            SceneManager.UnloadSceneAsync(previousActiveScene);
                        // A null unload operation after commit still propagates as an error, which
                        // EnterGameAsync reports as a failure.
                        if (unload == null)
                        {
                            throw new InvalidOperationException(
                                "Main menu scene could not be unloaded.");
                        }

                        while (!unload.isDone)
                        {
                            await Task.Yield();
                        }
                    }
                }
                catch
                {
                    // Rolls back only an uncommitted, still-loaded gameplay scene: its bootstrap
                    // is told to withdraw its connection attempt and the scene is unloaded before
                    // the original exception is rethrown.
                    if (!ActivationCommitted && gameplayScene.isLoaded)
                    {
                        NetworkBootstrap bootstrap = TryFindBootstrap(gameplayScene);
                        bootstrap?.WithdrawLaunchConnect();

                        AsyncOperation unload =
                            SceneManager.UnloadSceneAsync(gameplayScene);
                        if (unload != null)
                        {
                            while (!unload.isDone)
                            {
                                await Task.Yield();
                            }
                        }
                    }
                    throw;
                }
            }

            private static NetworkBootstrap FindBootstrap(Scene gameplayScene)
            {
                return TryFindBootstrap(gameplayScene)
                    ?? throw new InvalidOperationException(
                        "Gameplay scene has no NetworkBootstrap.");
            }

            /// <summary>
            /// Returns the first NetworkBootstrap found in root order, searching inactive objects
            /// too.
            /// </summary>
            private static NetworkBootstrap TryFindBootstrap(Scene gameplayScene)
            {
                GameObject[] roots = gameplayScene.GetRootGameObjects();
                for (int index = 0; index < roots.Length; index++)
                {
                    NetworkBootstrap bootstrap =
                        roots[index].GetComponentInChildren<NetworkBootstrap>(
                            true);
                    if (bootstrap != null)
                    {
                        return bootstrap;
                    }
                }
                return null;
            }

            /// <summary>
            /// Marks the handoff cancelled so the next ThrowIfCancelled in CompleteAsync throws,
            /// and withdraws the connection attempt right away if the scene is already loaded.
            /// </summary>
            public void Cancel()
            {
                if (ActivationCommitted)
                {
                    return;
                }
                cancelled = true;
                Scene gameplayScene = SceneManager.GetSceneByName(sceneName);
                if (gameplayScene.IsValid() && gameplayScene.isLoaded)
                {
                    NetworkBootstrap bootstrap = TryFindBootstrap(gameplayScene);
                    bootstrap?.WithdrawLaunchConnect();
                }
            }

            /// <summary>
            /// Honours both the handoff's own flag and the launch token.
            /// </summary>
            private void ThrowIfCancelled(CancellationToken cancellationToken)
            {
                if (cancelled || cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }

        internal static LocalServerLaunchOptions CreatePersonalLaunchOptions(
            string applicationDataPath,
            string persistentDataPath,
            int parentProcessId,
            CancellationToken cancellationToken)
        {
            return CreatePersonalLaunchOptions(
                    applicationDataPath,
                    persistentDataPath,
                    parentProcessId,
                    cancellationToken,
                    Application.platform,
                    RuntimeInformation.ProcessArchitecture);
        }

        /// <summary>
        /// Resolves the server executable and state file paths. OSXPlayer requires dataPath to end
        /// in Contents and uses Contents/Resources; every other platform, including the macOS
        /// editor, uses the parent of dataPath. For example, a Windows dataPath of
        /// C:/Game/Game_Data gives C:/Game/U2Server/win-x64/ALRALOR.Server.exe.
        /// </summary>
        internal static LocalServerLaunchOptions CreatePersonalLaunchOptions(
            string applicationDataPath,
            string persistentDataPath,
            int parentProcessId,
            CancellationToken cancellationToken,
            RuntimePlatform platform,
            Architecture processArchitecture)
        {
            if (string.IsNullOrWhiteSpace(applicationDataPath))
            {
                throw new ArgumentException("Application data path is required.",
                    nameof(applicationDataPath));
            }
            if (string.IsNullOrWhiteSpace(persistentDataPath))
            {
                throw new ArgumentException("Persistent data path is required.",
                    nameof(persistentDataPath));
            }

            string sourcePath;
            if (platform == RuntimePlatform.OSXPlayer)
            {
                var dataDirectory = new DirectoryInfo(applicationDataPath);
                if (!string.Equals(dataDirectory.Name, "Contents",
                        StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        "macOS Application.dataPath must point to the app Contents directory.",
                        nameof(applicationDataPath));
                }

                sourcePath = Path.Combine(dataDirectory.FullName, "Resources");
            }
            else
            {
                DirectoryInfo parent = Directory.GetParent(applicationDataPath);
                if (parent == null)
                {
                    throw new ArgumentException(
                        "Player output directory is required.",
                        nameof(applicationDataPath));
                }

                sourcePath = parent.FullName;
            }

            string runtimeIdentifier = ResolvePersonalServerRuntimeIdentifier(
                platform,
                processArchitecture);
            // Only Windows player and editor get the .exe suffix.
            string executableName = platform == RuntimePlatform.WindowsPlayer ||
                platform == RuntimePlatform.WindowsEditor
                    ? "ALRALOR.Server.exe"
                    : "ALRALOR.Server";
            string serverDirectory = Path.Combine(
                sourcePath,
                "U2Server",
                runtimeIdentifier);
            string stateDirectory = Path.Combine(
                persistentDataPath,
                "PersonalWorld");

            // Creates the state directory if it is missing; an existing directory is left as is.
            Directory.CreateDirectory(stateDirectory);

            // The state file is world-state.json in that directory, both timeouts are 15 seconds,
            // and the final argument is false, which StartPersonalAsync replaces for a new game.
            return new LocalServerLaunchOptions(
                Path.Combine(serverDirectory, executableName),
                serverDirectory,
                Path.Combine(stateDirectory, "world-state.json"),
                parentProcessId,
                readyTimeout: TimeSpan.FromSeconds(15),
                healthTimeout: TimeSpan.FromSeconds(15),
                cancellationToken,
                false);
        }

        /// <summary>
        /// Maps platform and architecture to the payload folder name. Windows accepts only X64,
        /// macOS accepts X64 or Arm64, and Linux accepts any architecture in lower case, so Arm64
        /// gives linux-arm64. All other platforms throw PlatformNotSupportedException.
        /// </summary>
        internal static string ResolvePersonalServerRuntimeIdentifier(
            RuntimePlatform platform,
            Architecture processArchitecture)
        {
            if (platform == RuntimePlatform.WindowsPlayer ||
                platform == RuntimePlatform.WindowsEditor)
            {
                if (processArchitecture != Architecture.X64)
                {
                    throw new PlatformNotSupportedException(
                        $"Personal server has no Windows payload for {processArchitecture}.");
                }

                return "win-x64";
            }

            if (platform == RuntimePlatform.OSXPlayer ||
                platform == RuntimePlatform.OSXEditor)
            {
                switch (processArchitecture)
                {
                    case Architecture.X64:
                        return "osx-x64";

                    case Architecture.Arm64:
                        return "osx-arm64";
                }

                throw new PlatformNotSupportedException(
                    $"Personal server has no macOS payload for {processArchitecture}.");
            }

            if (platform == RuntimePlatform.LinuxPlayer || platform == RuntimePlatform.LinuxEditor)
                return "linux-" + processArchitecture.ToString().ToLowerInvariant();

            throw new PlatformNotSupportedException(
                $"Personal server is unavailable on {platform}.");
        }
    }
}
