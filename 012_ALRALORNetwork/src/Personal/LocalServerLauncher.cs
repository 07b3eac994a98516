/*
 * Starts a local server child process, sends it a freshly generated secret on stdin, waits for one
 * JSON ready line on stdout, then polls an HTTP health endpoint on the reported WebSocket port
 * until it answers 200, and returns a session holding the endpoint and the process lifetime. While
 * the launch runs, stderr is drained in the background into a bounded tail that redacts the
 * secret. That tail is appended to any launch failure. Once the process has started, every failure
 * or cancellation disposes the lifetime, which kills the process tree and waits for exit, and
 * certain child exit codes become specific failure kinds. Process start, health probing,
 * randomness and delays are injected interfaces, so every wait can be driven without real
 * processes or timers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ALRALOR.Network.Personal
{
    /// <summary>
    /// Launches one local host child, waits for its one-line ready contract,
    /// confirms TCP health, and owns the resulting child-process lifetime.
    /// The ready line is diagnostic output; authenticated health confirms the
    /// local process before the WebSocket client reports normal connection.
    /// </summary>
    public sealed class LocalServerLauncher
    {
        /// <summary>
        /// 32 random bytes become a 43-character secret: base64 gives 44 characters ending in one
        /// '=', and GenerateSecret trims the '='.
        /// </summary>
        private const int SecretByteCount = 32;
        /// <summary>
        /// Child exit codes that PendingExitFailure turns into specific failure kinds; any other
        /// code, including the -1 fallback, maps to Generic.
        /// </summary>
        private const int StateFileLockedExitCode = 4;
        private const int StateFileUnreadableExitCode = 5;
        private const int UnverifiableSaveExitCode = 6;
        private const int SaveBackupFailedExitCode = 7;
        /// <summary>
        /// Appended to the child's arguments only when options.StartNewGameOverUnverifiableSave is
        /// set.
        /// </summary>
        internal const string StartNewGameArgument = "--unverifiable-save=start-new";

        private readonly ILocalServerProcessFactory processFactory;
        private readonly ILocalServerHealthProbe healthProbe;
        private readonly ILocalServerRandomSource randomSource;
        private readonly ILocalServerDelay delay;

        public LocalServerLauncher()
            : this(
                  new SystemLocalServerProcessFactory(),
                  new HttpLocalServerHealthProbe(),
                  new CryptographicLocalServerRandomSource(),
                  new SystemLocalServerDelay())
        {
        }

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException naming it.
        /// </summary>
        internal LocalServerLauncher(
            ILocalServerProcessFactory processFactory,
            ILocalServerHealthProbe healthProbe,
            ILocalServerRandomSource randomSource,
            ILocalServerDelay delay)
        {
            this.processFactory = processFactory != null
                ? processFactory
                : throw new ArgumentNullException(nameof(processFactory));
            this.healthProbe = healthProbe != null
                ? healthProbe
                : throw new ArgumentNullException(nameof(healthProbe));
            this.randomSource = randomSource != null
                ? randomSource
                : throw new ArgumentNullException(nameof(randomSource));
            this.delay = delay != null ? delay : throw new ArgumentNullException(nameof(delay));
        }

        /// <summary>
        /// Validation runs before anything is spawned, so bad options surface as argument
        /// exceptions and no process is started. On success the returned session takes over the
        /// lifetime, and nothing here disposes it. On failure the child is cleaned up before the
        /// exception leaves this method.
        /// </summary>
        public async Task<LocalServerSession> StartAsync(LocalServerLaunchOptions options)
        {
            ValidatedLaunchOptions validated = Validate(options);
            options.CancellationToken.ThrowIfCancellationRequested();

            // The secret is created before launch because the same value is written to stdin,
            // redacted from stderr by the tail, and placed in the returned endpoint.
            string secret = GenerateSecret();
            List<string> arguments = new List<string>
            {
                "--profile=personal",
                "--state-file=" + validated.StatePath,
                "--parent-pid=" + validated.ParentProcessId
            };
            if (options.StartNewGameOverUnverifiableSave)
            {
                arguments.Add(StartNewGameArgument);
            }

            // The content root is a world-content folder beside the executable, not inside the
            // working directory.
            Dictionary<string, string> environment = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["U2_MULTI_SECTOR"] = "on",
                ["U2_CONTENT_ROOT"] = Path.Combine(
                    Path.GetDirectoryName(validated.ExecutablePath),
                    "world-content")
            };
            LocalServerProcessStartRequest startRequest = new LocalServerProcessStartRequest(
                validated.ExecutablePath,
                validated.WorkingDirectory,
                arguments,
                environment);

            ILocalServerProcess process;
            try
            {
                // A null from the factory is turned into an exception so it takes the same failure
                // path as a start that throws.
                process = processFactory.Start(startRequest)
                    ?? throw new InvalidOperationException("Process factory returned null.");
            }
            catch (Exception launchFailure)
            {
                // Cancellation wins here: if the caller's token is cancelled, they get
                // OperationCanceledException instead of a launch exception. The launch exception
                // carries no diagnostics because stderr was never attached.
                options.CancellationToken.ThrowIfCancellationRequested();
                throw new LocalServerLaunchException(
                    "Local server process could not be started: "
                        + launchFailure.GetType().Name + ": " + launchFailure.Message,
                    Array.Empty<string>());
            }

            // Draining starts before anything is written to stdin, so stderr lines printed during
            // startup land in the tail.
            BoundedDiagnosticTail tail = new BoundedDiagnosticTail(secret);
            Task stderrDrain = DrainStandardErrorAsync(process.StandardError, tail);
            LocalServerProcessLifetime lifetime = new LocalServerProcessLifetime(
                process,
                stderrDrain,
                tail,
                delay);

            try
            {
                // The secret travels as one "secret <value>" line and is flushed, so it leaves the
                // writer's buffer before the ready wait begins.
                await process.StandardInput.WriteAsync("secret " + secret + "\n")
                    .ConfigureAwait(false);
                await process.StandardInput.FlushAsync().ConfigureAwait(false);

                string readyLine = await WaitForReadyLineAsync(
                    process,
                    validated.ReadyTimeout,
                    options.CancellationToken).ConfigureAwait(false);
                LocalServerReadyMessage ready;
                try
                {
                    ready = LocalServerReadyMessage.Parse(readyLine);
                }
                catch (FormatException)
                {
                    // Only FormatException is converted. The reader never passes null here,
                    // because WaitForReadyLineAsync throws when stdout ends.
                    throw PendingFailure("Local server returned an invalid ready line.");
                }

                await WaitForHealthAsync(
                    process,
                    ready.WsPort,
                    validated.HealthTimeout,
                    options.CancellationToken).ConfigureAwait(false);
                // Cancellation and exit are checked once more after health succeeds, so a child
                // that died right after answering is not returned as a live session.
                options.CancellationToken.ThrowIfCancellationRequested();
                if (process.HasExited)
                {
                    throw PendingExitFailure(process, "Local server exited after health check");
                }

                return new LocalServerSession(
                    ConnectionEndpoint.Personal(ready.WsPort, secret),
                    lifetime);
            }
            catch (OperationCanceledException)
                when (options.CancellationToken.IsCancellationRequested)
            {
                // Only cancellations of the caller's own token reach here. An
                // OperationCanceledException from the internal linked sources, without caller
                // cancellation, falls through to the generic catch. The child is cleaned up before
                // a new exception tied to the caller's token is thrown.
                await lifetime.DisposeAsync().ConfigureAwait(false);
                throw new OperationCanceledException(options.CancellationToken);
            }
            catch (PendingLocalServerLaunchException failure)
            {
                // Disposal awaits the stderr drain, so the tail read by CreateFailure includes
                // everything the child wrote before it exited.
                await lifetime.DisposeAsync().ConfigureAwait(false);
                options.CancellationToken.ThrowIfCancellationRequested();
                throw CreateFailure(failure.Message, tail, failure.FailureKind);
            }
            catch
            {
                // Any other exception, such as a failed stdin write or a faulted stdout read,
                // becomes a Generic failure. Its message is not carried over.
                await lifetime.DisposeAsync().ConfigureAwait(false);
                options.CancellationToken.ThrowIfCancellationRequested();
                throw CreateFailure(
                    "Local server launch failed.",
                    tail,
                    LocalServerLaunchFailureKind.Generic);
            }
        }

        /// <summary>
        /// Races a single stdout line read against process exit and the ready timeout. Exit takes
        /// priority: even if a line was read, a child that has already exited fails with its exit
        /// code. For example, with readyTimeout of 5 s and no output, the timeout task wins and a
        /// Generic "ready timeout elapsed" failure results.
        /// </summary>
        private async Task<string> WaitForReadyLineAsync(
            ILocalServerProcess process,
            TimeSpan readyTimeout,
            CancellationToken cancellationToken)
        {
            using CancellationTokenSource waitCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                Task<string> readTask = process.StandardOutput.ReadLineAsync();
                Task exitTask = process.WaitForExitAsync();
                Task timeoutTask = delay.DelayAsync(readyTimeout, waitCancellation.Token);
                // When several tasks are already finished, the order is fixed explicitly: exit
                // first, then the read, then the timeout. The choice is not left to Task.WhenAny.
                Task completed = exitTask.IsCompleted || readTask.IsCompleted
                        || timeoutTask.IsCompleted
                    ? exitTask.IsCompleted ? exitTask
                        : readTask.IsCompleted ? (Task)readTask : timeoutTask
                    : await Task.WhenAny(readTask, exitTask, timeoutTask).ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();
                // exitTask is checked directly as well, because it may have finished after WhenAny
                // returned a different task.
                if (exitTask.IsCompleted || completed == exitTask)
                {
                    throw PendingExitFailure(process, "Local server exited before ready");
                }
                if (completed == timeoutTask)
                {
                    throw PendingFailure("Local server ready timeout elapsed.");
                }

                // Neither exit nor timeout won, so the read task is complete. Awaiting it yields
                // the line, or rethrows a read failure into StartAsync's generic catch.
                string line = await readTask.ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (exitTask.IsCompleted)
                {
                    throw PendingExitFailure(process, "Local server exited before ready");
                }
                // A null line means stdout ended. The code waits up to StdoutEndExitGrace (3 s)
                // for the exit, so the failure can carry the exit code and its mapped kind. A
                // child still running after the grace period gives a Generic failure.
                if (line == null)
                {
                    if (!process.HasExited && !exitTask.IsCompleted)
                    {
                        Task endGrace = delay.DelayAsync(StdoutEndExitGrace, waitCancellation.Token);
                        await Task.WhenAny(exitTask, endGrace).ConfigureAwait(false);
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    if (exitTask.IsCompleted || process.HasExited)
                    {
                        throw PendingExitFailure(
                            process,
                            "Local server stdout closed before ready");
                    }
                    throw PendingFailure("Local server stdout closed before ready.");
                }
                return line;
            }
            finally
            {
                // Cancelling the linked source stops the pending timeout and grace delays. The
                // stdout read and exit wait are not tied to this token.
                waitCancellation.Cancel();
            }
        }

        /// <summary>
        /// Sends GET /health on loopback at the reported port, with HealthPollInterval between
        /// failed probes. It returns on the first 200. It fails on exit or on the single overall
        /// timeout, and rethrows caller cancellation. Probe errors are retried until one of those
        /// ends the wait.
        /// </summary>
        private async Task WaitForHealthAsync(
            ILocalServerProcess process,
            int wsPort,
            TimeSpan healthTimeout,
            CancellationToken cancellationToken)
        {
            // The port comes from the parsed ready line, so it is already within 1–65535.
            Uri uri = new Uri("http://127.0.0.1:" + wsPort + "/health");
            using CancellationTokenSource healthCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                // The timeout starts once, before the loop, so it bounds the whole health wait
                // rather than each probe.
                Task timeoutTask = delay.DelayAsync(healthTimeout, healthCancellation.Token);
                Task exitTask = process.WaitForExitAsync();
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (exitTask.IsCompleted)
                    {
                        throw PendingExitFailure(process, "Local server exited during health wait");
                    }

                    // The probe gets the linked token, so a probe still in flight when the method
                    // leaves is cancelled by the finally block.
                    Task<bool> probeTask = healthProbe.IsHealthyAsync(uri, healthCancellation.Token);
                    // Unlike the ready wait, an elapsed timeout is preferred over a probe that has
                    // also completed.
                    Task completed = exitTask.IsCompleted || timeoutTask.IsCompleted
                            || probeTask.IsCompleted
                        ? exitTask.IsCompleted ? exitTask
                            : timeoutTask.IsCompleted ? timeoutTask : probeTask
                        : await Task.WhenAny(probeTask, exitTask, timeoutTask).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();

                    if (exitTask.IsCompleted || completed == exitTask)
                    {
                        throw PendingExitFailure(
                            process,
                            "Local server exited during health wait");
                    }
                    if (completed == timeoutTask)
                    {
                        throw PendingFailure("Local server health timeout elapsed.");
                    }

                    bool healthy;
                    try
                    {
                        // Only caller cancellation escapes. Any other probe exception, including a
                        // cancellation from the linked source alone, counts as unhealthy and the
                        // loop retries.
                        healthy = await probeTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                        when (cancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch
                    {
                        healthy = false;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    if (exitTask.IsCompleted)
                    {
                        throw PendingExitFailure(
                            process,
                            "Local server exited during health wait");
                    }
                    if (healthy)
                    {
                        return;
                    }

                    // The pause between probes is also raced against exit and the overall timeout,
                    // so neither has to wait for the next probe.
                    Task pollTask = delay.DelayAsync(
                        HealthPollInterval,
                        healthCancellation.Token);
                    completed = exitTask.IsCompleted || timeoutTask.IsCompleted
                            || pollTask.IsCompleted
                        ? exitTask.IsCompleted ? exitTask
                            : timeoutTask.IsCompleted ? timeoutTask : pollTask
                        : await Task.WhenAny(pollTask, exitTask, timeoutTask).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (exitTask.IsCompleted || completed == exitTask)
                    {
                        throw PendingExitFailure(
                            process,
                            "Local server exited during health wait");
                    }
                    if (completed == timeoutTask)
                    {
                        throw PendingFailure("Local server health timeout elapsed.");
                    }
                }
            }
            finally
            {
                healthCancellation.Cancel();
            }
        }

        /// <summary>
        /// Base64url without padding leaves only letters, digits, '-' and '_'. With 32 bytes the
        /// result is always 43 characters.
        /// </summary>
        private string GenerateSecret()
        {
            byte[] raw = new byte[SecretByteCount];
            randomSource.Fill(raw);
            return Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Reads stderr until end of stream and adds each line to the tail. All exceptions are
        /// swallowed, so the returned task never faults and disposal can await it.
        /// </summary>
        private static async Task DrainStandardErrorAsync(
            TextReader reader,
            BoundedDiagnosticTail tail)
        {
            try
            {
                while (true)
                {
                    string line = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (line == null)
                    {
                        return;
                    }
                    tail.Add(line);
                }
            }
            catch
            {
                // stderr closes naturally when the child process is disposed.
            }
        }

        /// <summary>
        /// Any exception from reading ExitCode yields -1, which PendingExitFailure maps to Generic.
        /// </summary>
        private static int SafeExitCode(ILocalServerProcess process)
        {
            try { return process.ExitCode; } catch { return -1; }
        }

        private static PendingLocalServerLaunchException PendingFailure(string message)
        {
            return new PendingLocalServerLaunchException(
                message,
                LocalServerLaunchFailureKind.Generic);
        }

        /// <summary>
        /// For example, exit code 4 before ready gives "Local server exited before ready with code
        /// 4." with kind StateFileLocked.
        /// </summary>
        private static PendingLocalServerLaunchException PendingExitFailure(
            ILocalServerProcess process,
            string message)
        {
            int exitCode = SafeExitCode(process);
            return new PendingLocalServerLaunchException(
                message + " with code " + exitCode + ".",
                exitCode switch
                {
                    StateFileLockedExitCode => LocalServerLaunchFailureKind.StateFileLocked,
                    StateFileUnreadableExitCode => LocalServerLaunchFailureKind.StateFileUnreadable,
                    UnverifiableSaveExitCode => LocalServerLaunchFailureKind.UnverifiableSave,
                    SaveBackupFailedExitCode => LocalServerLaunchFailureKind.SaveBackupFailed,
                    _ => LocalServerLaunchFailureKind.Generic
                });
        }

        /// <summary>
        /// Appends the redacted tail joined by " | " and also attaches it as a list. With an empty
        /// tail the message is left unchanged.
        /// </summary>
        private static LocalServerLaunchException CreateFailure(
            string message,
            BoundedDiagnosticTail tail,
            LocalServerLaunchFailureKind kind = LocalServerLaunchFailureKind.Generic)
        {
            IReadOnlyList<string> diagnostics = tail.Snapshot();
            return new LocalServerLaunchException(
                diagnostics.Count == 0
                    ? message
                    : message + " Child diagnostic tail: "
                        + string.Join(" | ", diagnostics),
                diagnostics,
                kind);
        }

        /// <summary>
        /// All paths must be rooted, and they are normalized. The executable and working directory
        /// must exist. The state path only needs an existing parent directory and must not itself
        /// be a directory. The parent PID and both timeouts must be strictly positive.
        /// </summary>
        private static ValidatedLaunchOptions Validate(LocalServerLaunchOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            string executablePath = ValidateAbsolutePath(
                options.ExecutablePath,
                nameof(options.ExecutablePath));
            if (!File.Exists(executablePath))
            {
                throw new ArgumentException(
                    "Local server executable does not exist.",
                    nameof(options.ExecutablePath));
            }

            string workingDirectory = ValidateAbsolutePath(
                options.WorkingDirectory,
                nameof(options.WorkingDirectory));
            if (!Directory.Exists(workingDirectory))
            {
                throw new ArgumentException(
                    "Local server working directory does not exist.",
                    nameof(options.WorkingDirectory));
            }

            string statePath = ValidateAbsolutePath(
                options.StatePath,
                nameof(options.StatePath));
            string stateDirectory = Path.GetDirectoryName(statePath);
            // The state file itself may be missing. A root path such as "C:\" has no directory
            // name and is rejected.
            if (string.IsNullOrEmpty(stateDirectory)
                || !Directory.Exists(stateDirectory)
                || Directory.Exists(statePath))
            {
                throw new ArgumentException(
                    "Local server state path must name a file in an existing directory.",
                    nameof(options.StatePath));
            }
            if (options.ParentProcessId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(options.ParentProcessId));
            }
            if (options.ReadyTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(options.ReadyTimeout));
            }
            if (options.HealthTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(options.HealthTimeout));
            }

            return new ValidatedLaunchOptions(
                executablePath,
                workingDirectory,
                statePath,
                options.ParentProcessId,
                options.ReadyTimeout,
                options.HealthTimeout);
        }

        private static string ValidateAbsolutePath(string path, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            {
                throw new ArgumentException("An absolute path is required.", parameterName);
            }
            try
            {
                // GetFullPath normalizes segments such as "..". Any exception from it becomes an
                // ArgumentException carrying the caller's parameter name.
                return Path.GetFullPath(path);
            }
            catch
            {
                throw new ArgumentException("Path is invalid.", parameterName);
            }
        }

        /// <summary>
        /// The pause after a failed health probe, and the time allowed for the child to exit once
        /// stdout has closed without a ready line.
        /// </summary>
        internal static readonly TimeSpan HealthPollInterval = TimeSpan.FromMilliseconds(50);
        internal static readonly TimeSpan StdoutEndExitGrace = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Internal carrier for a message and failure kind, thrown only inside StartAsync's try
        /// block. It is always caught there and rethrown as LocalServerLaunchException with the
        /// diagnostic tail.
        /// </summary>
        private sealed class PendingLocalServerLaunchException : Exception
        {
            public PendingLocalServerLaunchException(
                string message,
                LocalServerLaunchFailureKind kind) : base(message)
            {
                FailureKind = kind;
            }

            public LocalServerLaunchFailureKind FailureKind { get; }
        }

        private sealed class ValidatedLaunchOptions
        {
            public ValidatedLaunchOptions(
                string executablePath,
                string workingDirectory,
                string statePath,
                int parentProcessId,
                TimeSpan readyTimeout,
                TimeSpan healthTimeout)
            {
                ExecutablePath = executablePath;
                WorkingDirectory = workingDirectory;
                StatePath = statePath;
                ParentProcessId = parentProcessId;
                ReadyTimeout = readyTimeout;
                HealthTimeout = healthTimeout;
            }

            public string ExecutablePath { get; }
            public string WorkingDirectory { get; }
            public string StatePath { get; }
            public int ParentProcessId { get; }
            public TimeSpan ReadyTimeout { get; }
            public TimeSpan HealthTimeout { get; }
        }
    }

    /// <summary>
    /// Owns the started child. Cleanup runs once: whichever of DisposeAsync or
    /// ShutdownGracefullyAsync is called first picks the mode, and every later call gets the same
    /// task. A dispose after a graceful shutdown therefore does not start a second cleanup. The
    /// lock makes that first-call choice atomic.
    /// </summary>
    internal sealed class LocalServerProcessLifetime
    {
        internal static readonly TimeSpan GracefulExitTimeout = TimeSpan.FromSeconds(2);

        private readonly ILocalServerProcess process;
        private readonly Task stderrDrain;
        private readonly BoundedDiagnosticTail tail;
        private readonly ILocalServerDelay delay;
        private readonly object gate = new object();
        private Task cleanupTask;

        /// <summary>
        /// True only when cleanup took the graceful path, no kill was attempted, and the child
        /// exited with code 0.
        /// </summary>
        public bool ShutdownSucceeded { get; private set; }

        public LocalServerProcessLifetime(
            ILocalServerProcess process,
            Task stderrDrain,
            BoundedDiagnosticTail tail,
            ILocalServerDelay delay)
        {
            this.process = process;
            this.stderrDrain = stderrDrain;
            this.tail = tail;
            this.delay = delay != null ? delay : throw new ArgumentNullException(nameof(delay));
        }

        public IReadOnlyList<string> DiagnosticTail => tail.Snapshot();

        public Task DisposeAsync()
        {
            lock (gate)
            {
                cleanupTask ??= CleanupCoreAsync(false);
                return cleanupTask;
            }
        }

        public Task ShutdownGracefullyAsync()
        {
            lock (gate)
            {
                cleanupTask ??= CleanupCoreAsync(true);
                return cleanupTask;
            }
        }

        /// <summary>
        /// Disposes the child's stdin, then waits up to GracefulExitTimeout (2 s) for exit. It
        /// returns quietly either way and leaves any kill to CleanupCoreAsync.
        /// </summary>
        private async Task WaitForGracefulExitAsync()
        {
            try { process.StandardInput.Dispose(); } catch { }
            using CancellationTokenSource timeoutCancellation = new CancellationTokenSource();
            try
            {
                if (process.HasExited) return;
                Task exit = process.WaitForExitAsync();
                Task timeout = delay.DelayAsync(GracefulExitTimeout, timeoutCancellation.Token);
                await Task.WhenAny(exit, timeout).ConfigureAwait(false);
            }
            catch
            {
                // KillTree remains the authoritative process-boundary cleanup.
            }
            finally { timeoutCancellation.Cancel(); }
        }

        /// <summary>
        /// Fixed order: the optional graceful wait, a tree kill if the child is still running, a
        /// wait for exit, awaiting the stderr drain, recording ShutdownSucceeded, then disposing
        /// the process. Every step swallows its own errors, so cleanup never faults.
        /// </summary>
        private async Task CleanupCoreAsync(bool graceful)
        {
            if (graceful) await WaitForGracefulExitAsync().ConfigureAwait(false);
            bool killed = false;
            try
            {
                // killed is set before KillTree runs, so even a kill attempt that throws makes
                // ShutdownSucceeded false.
                if (!process.HasExited) { killed = true; process.KillTree(); }
            }
            catch
            {
                // A process may exit between HasExited and KillTree.
            }

            try
            {
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
            catch
            {
                // Disposal waits for the final state, but never throws.
            }

            try
            {
                await stderrDrain.ConfigureAwait(false);
            }
            catch
            {
                // stderr draining is diagnostic only.
            }
            try
            {
                ShutdownSucceeded = graceful && !killed && process.HasExited && process.ExitCode == 0;
            }
            catch { ShutdownSucceeded = false; }
            try { process.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Keeps the most recent 32 redacted stderr lines, each capped at 512 characters. The lock is
    /// needed because the drain task adds lines while failure paths take snapshots.
    /// </summary>
    internal sealed class BoundedDiagnosticTail
    {
        private const int MaxLines = 32;
        private const int MaxCharactersPerLine = 512;
        private const string Redacted = "[REDACTED]";

        private readonly string secret;
        private readonly object gate = new object();
        private readonly Queue<string> lines = new Queue<string>();

        public BoundedDiagnosticTail(string secret)
        {
            this.secret = secret;
        }

        public void Add(string line)
        {
            string sanitized = Sanitize(line);
            // Redaction runs before truncation. Cutting first could leave part of the secret that
            // Replace would then miss.
            if (sanitized.Length > MaxCharactersPerLine)
            {
                sanitized = sanitized.Substring(0, MaxCharactersPerLine);
            }

            lock (gate)
            {
                lines.Enqueue(sanitized);
                while (lines.Count > MaxLines)
                {
                    lines.Dequeue();
                }
            }
        }

        public IReadOnlyList<string> Snapshot()
        {
            lock (gate)
            {
                return new ReadOnlyCollection<string>(lines.ToArray());
            }
        }

        /// <summary>
        /// A line containing the header name or "secret " (any case) is replaced entirely.
        /// Otherwise each exact occurrence of the secret becomes "[REDACTED]".
        /// </summary>
        private string Sanitize(string line)
        {
            if (line.IndexOf("X-U2-Launch-Secret", StringComparison.OrdinalIgnoreCase) >= 0
                || line.IndexOf("secret ", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Redacted;
            }
            // The empty check is needed because string.Replace throws on an empty search string.
            return string.IsNullOrEmpty(secret) ? line : line.Replace(secret, Redacted);
        }
    }

    /// <summary>
    /// Uses one shared static HttpClient and returns once headers arrive. Only status 200 counts as
    /// healthy. Connection errors propagate as exceptions, which WaitForHealthAsync treats as
    /// unhealthy.
    /// </summary>
    internal sealed class HttpLocalServerHealthProbe : ILocalServerHealthProbe
    {
        private static readonly HttpClient Client = new HttpClient();

        public async Task<bool> IsHealthyAsync(Uri uri, CancellationToken cancellationToken)
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
            using HttpResponseMessage response = await Client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            return (int)response.StatusCode == 200;
        }
    }

    internal sealed class CryptographicLocalServerRandomSource : ILocalServerRandomSource
    {
        /// <summary>
        /// A new generator is created and disposed on each call, filling the whole destination
        /// array.
        /// </summary>
        public void Fill(byte[] destination)
        {
            using RandomNumberGenerator generator = RandomNumberGenerator.Create();
            generator.GetBytes(destination);
        }
    }

    internal sealed class SystemLocalServerDelay : ILocalServerDelay
    {
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            // Cancelling the token ends the delay as a cancelled task, which the callers' WhenAny
            // races treat like any other completion.
            return Task.Delay(delay, cancellationToken);
        }
    }

    /// <summary>
    /// Exact Personal V1 handshake emitted by the local server after authenticated stdin.
    /// The parser rejects malformed or extra fields, leading zeros,
    /// and out-of-range ports before userland learns a local address.
    /// </summary>
    public sealed class LocalServerReadyMessage
    {
        /// <summary>
        /// Requires this exact key order with no whitespace. Each port is 1–5 digits with no
        /// leading zero. \z, unlike $, also rejects a trailing newline. Values such as 70000 match
        /// the pattern and are rejected later by IsPort.
        /// </summary>
        private static readonly Regex ReadyPattern = new Regex(
            "^\\{\\\"u2\\\":\\\"ready\\\",\\\"wsPort\\\":([1-9][0-9]{0,4}),"
            + "\\\"udpPort\\\":([1-9][0-9]{0,4})\\}\\z",
            RegexOptions.CultureInvariant);

        public int WsPort { get; }
        public int UdpPort { get; }

        private LocalServerReadyMessage(int wsPort, int udpPort)
        {
            WsPort = wsPort;
            UdpPort = udpPort;
        }

        /// <summary>
        /// Parses the single reserved ready line.
        /// Exactly <c>{"u2":"ready","wsPort":N,"udpPort":M}</c> with
        /// decimal ports in
        /// range 1–65535 is accepted. UDP remains reserved for a later milestone.
        /// </summary>
        /// <exception cref="FormatException">Malformed reserved ready-line shape.</exception>
        public static LocalServerReadyMessage Parse(string line)
        {
            if (line == null)
            {
                throw new FormatException("Ready line is missing.");
            }
            Match match = ReadyPattern.Match(line);
            // NumberStyles.None accepts digits only, and five digits cannot overflow int. IsPort
            // is what rejects 65536 through 99999.
            if (!match.Success
                || !int.TryParse(
                    match.Groups[1].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int wsPort)
                || !int.TryParse(
                    match.Groups[2].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int udpPort)
                || !IsPort(wsPort) || !IsPort(udpPort))
            {
                throw new FormatException("Ready line has an invalid reserved shape.");
            }

            return new LocalServerReadyMessage(wsPort, udpPort);
        }

        private static bool IsPort(int value)
        {
            return value >= 1 && value <= 65535;
        }
    }
}
