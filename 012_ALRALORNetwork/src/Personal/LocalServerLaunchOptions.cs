/*
 * Holds the data passed around when starting a local server child process and reporting on it.
 * Callers fill in LocalServerLaunchOptions, and LocalServerProcessStartRequest carries a snapshot
 * of the path, arguments and environment overrides. Launch failures arrive as
 * LocalServerLaunchException with a diagnostic tail and a failure kind. A running server is held
 * as a LocalServerSession, whose shutdown and diagnostics come from the LocalServerProcessLifetime
 * it wraps.
 */
namespace ALRALOR.Network.Personal
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;

    /// <summary>Non-MonoBehaviour settings for the local server process and its state-path contract.</summary>
    public sealed class LocalServerLaunchOptions
    {
        /// <summary>
        /// Stores every value as given, with no checks. startNewGameOverUnverifiableSave defaults
        /// to false, so a caller must pass true to opt in.
        /// </summary>
        public LocalServerLaunchOptions(
            string executablePath,
            string workingDirectory,
            string statePath,
            int parentProcessId,
            TimeSpan readyTimeout,
            TimeSpan healthTimeout,
            CancellationToken cancellationToken,
            bool startNewGameOverUnverifiableSave = false)
        {
            this.StartNewGameOverUnverifiableSave = startNewGameOverUnverifiableSave;
            this.ExecutablePath = executablePath;
            this.WorkingDirectory = workingDirectory;
            this.StatePath = statePath;
            this.ParentProcessId = parentProcessId;
            this.ReadyTimeout = readyTimeout;
            this.HealthTimeout = healthTimeout;
            this.CancellationToken = cancellationToken;
        }

        public string ExecutablePath { get; }
        public string WorkingDirectory { get; }
        public string StatePath { get; }
        public int ParentProcessId { get; }
        public TimeSpan ReadyTimeout { get; }
        public TimeSpan HealthTimeout { get; }
        public CancellationToken CancellationToken { get; }

        /// <summary>Explicit local-host recovery choice; never a silent random-save fallback.</summary>
        public bool StartNewGameOverUnverifiableSave { get; }
    }

    internal sealed class LocalServerProcessStartRequest
    {
        /// <summary>
        /// Arguments and overrides are copied into new read-only collections, so later changes to
        /// the caller's list or dictionary do not alter the request. The override dictionary is
        /// rebuilt with an ordinal comparer, which makes key lookups case-sensitive whatever
        /// comparer the source used. Null arguments or overrides throw when copied.
        /// </summary>
        public LocalServerProcessStartRequest(
            string executablePath,
            string workingDirectory,
            IEnumerable<string> arguments,
            IReadOnlyDictionary<string, string> environmentOverrides)
        {
            this.ExecutablePath = executablePath;
            this.WorkingDirectory = workingDirectory;
            this.Arguments = Array.AsReadOnly(arguments.ToArray());
            this.EnvironmentOverrides = new ReadOnlyDictionary<string, string>(
                environmentOverrides.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value,
                    StringComparer.Ordinal));
        }

        public string ExecutablePath { get; }
        public string WorkingDirectory { get; }
        public IReadOnlyList<string> Arguments { get; }
        public IReadOnlyDictionary<string, string> EnvironmentOverrides { get; }
    }

    /// <summary>Launch failure with a bounded stdout/stderr tail; callers choose UI/copy formatting.</summary>
    public sealed class LocalServerLaunchException : Exception
    {
        /// <summary>
        /// Exceptions created without a kind are tagged Generic.
        /// </summary>
        internal LocalServerLaunchException(string message, IReadOnlyList<string> diagnosticTail)
            : this(message, diagnosticTail, LocalServerLaunchFailureKind.Generic)
        {
        }

        internal LocalServerLaunchException(
            string message,
            IReadOnlyList<string> diagnosticTail,
            LocalServerLaunchFailureKind kind)
            : base(message)
        {
            // The tail is copied, so the exception's DiagnosticTail stays fixed even if the
            // caller's list changes later.
            this.DiagnosticTail = Array.AsReadOnly(diagnosticTail.ToArray());
            this.FailureKind = kind;
        }

        public IReadOnlyList<string> DiagnosticTail { get; }

        /// <summary>Typed failure kind of the launch.</summary>
        public LocalServerLaunchFailureKind FailureKind { get; }
    }

    /// <summary>Caller-owned handle for a local server child process.</summary>
    public sealed class LocalServerSession : IDisposable
    {
        /// <summary>
        /// The session does not run the process itself. ShutdownSucceeded and DiagnosticTail read
        /// the lifetime's current values on each access.
        /// </summary>
        private readonly LocalServerProcessLifetime lifetime;

        internal LocalServerSession(ConnectionEndpoint endpoint, LocalServerProcessLifetime lifetime)
        {
            this.Endpoint = endpoint;
            this.lifetime = lifetime;
        }

        public ConnectionEndpoint Endpoint { get; }
        public bool ShutdownSucceeded => this.lifetime.ShutdownSucceeded;
        public IReadOnlyList<string> DiagnosticTail => this.lifetime.DiagnosticTail;

        public System.Threading.Tasks.Task DisposeAsync()
            => this.lifetime.ShutdownGracefullyAsync();

        /// <summary>
        /// Blocks until the shutdown task from DisposeAsync completes. GetResult rethrows a failure
        /// as the original exception rather than wrapping it.
        /// </summary>
        public void Dispose()
        {
            this.DisposeAsync().GetAwaiter().GetResult();
        }
    }
}
