/*
 * Contracts for launching a game: launch states, world modes, and interfaces over each side effect
 * the launch needs, namely starting a personal session, publishing and clearing the connection
 * endpoint, handing off to the gameplay scene, delays, health probes, the local server process and
 * a random source. It also holds outcome enums for copying legacy data and for kinds of launch
 * failure. Putting these behind interfaces lets launch logic run against substitutes in place of
 * real processes and timers.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ALRALOR.Network.Personal
{
    /// <summary>
    /// Numbers are fixed explicitly, so Connected is 5 even though it is listed after Failed; do
    /// not rely on numeric order to mean progress.
    /// </summary>
    public enum GameLaunchState
    {
        Idle = 0,
        StartingPersonal = 1,
        ConnectingPublic = 2,
        EnteringGame = 3,
        Failed = 4,
        Connected = 5,
    }

    public enum GameWorldMode
    {
        Personal = 0,
        Public = 1,
    }

    internal interface IGameLaunchOperations
    {
        /// <summary>
        /// The token cancels the start, and startNewGame is passed through to choose a new game.
        /// </summary>
        Task<GameLaunchSession> StartPersonalAsync(CancellationToken cancellationToken, bool startNewGame);
        void PublishEndpoint(ConnectionEndpoint endpoint);
        /// <summary>
        /// Takes the endpoint so that clearing can be limited to the one that is current.
        /// </summary>
        void ClearEndpointIfCurrent(ConnectionEndpoint endpoint);
        IGameplaySceneHandoff BeginGameplaySceneHandoff(string sceneName);
    }

    internal interface IGameplaySceneHandoff
    {
        /// <summary>
        /// Lets callers see whether scene activation has already passed the point at which
        /// cancelling can undo it.
        /// </summary>
        bool ActivationCommitted { get; }
        Task CompleteAsync(CancellationToken cancellationToken);
        void Cancel();
    }

    internal interface ILocalServerDelay
    {
        Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
    }

    internal interface ILocalServerHealthProbe
    {
        Task<bool> IsHealthyAsync(Uri uri, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Public and disposable, so whoever starts a process owns its disposal; KillTree and
    /// WaitForExitAsync cover shutdown.
    /// </summary>
    public interface ILocalServerProcess : IDisposable
    {
        TextWriter StandardInput { get; }
        TextReader StandardOutput { get; }
        TextReader StandardError { get; }
        bool HasExited { get; }
        int ExitCode { get; }
        void KillTree();
        Task WaitForExitAsync();
    }

    internal interface ILocalServerProcessFactory
    {
        ILocalServerProcess Start(LocalServerProcessStartRequest request);
    }

    internal interface ILocalServerRandomSource
    {
        /// <summary>
        /// Writes into the caller's buffer instead of returning a new array.
        /// </summary>
        void Fill(byte[] destination);
    }

    public interface IWorldEntryPreparationStatusSource
    {
        bool TryReadEntrySectorCount(out int ready, out int total);
        bool TryReadEntryPreparation(out bool neighboring, out string sectorName, out bool readyToEnter);
    }

    internal enum LegacyDataCopyOutcome
    {
        Copied = 0,
        AlreadyCopied = 1,
        CurrentDataExists = 2,
        NoLegacyData = 3,
        NoLegacyLocation = 4,
        Failed = 5,
    }

    internal enum LegacyDataPlatform
    {
        Other = 0,
        Windows = 1,
        MacOS = 2,
        Linux = 3,
    }

    public enum LocalServerLaunchFailureKind
    {
        Generic = 0,
        StateFileLocked = 1,
        StateFileUnreadable = 2,
        UnverifiableSave = 3,
        SaveBackupFailed = 4,
    }
}
