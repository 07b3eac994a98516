/*
 * Wraps a started System.Diagnostics.Process as an ILocalServerProcess. It exposes the process's
 * redirected streams and exit state, and turns the Exited event into a task that WaitForExitAsync
 * returns. The factory subscribes the handler before Start and then calls ObserveStartedProcess.
 * That call completes the task when the process has already exited by the time Start returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ALRALOR.Network.Personal
{
    internal sealed class SystemLocalServerProcess : ILocalServerProcess
    {
        private readonly Process process;
        /// <summary>
        /// Completed only by OnExited or ObserveStartedProcess; TrySetResult makes the second
        /// completion a no-op. RunContinuationsAsynchronously keeps awaiters off the thread that
        /// raises Exited.
        /// </summary>
        private readonly TaskCompletionSource<bool> exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private bool disposed;

        public SystemLocalServerProcess(Process process)
        {
            this.process = process ?? throw new ArgumentNullException(nameof(process));
            this.process.Exited += OnExited;
        }

        public TextWriter StandardInput => process.StandardInput;

        public TextReader StandardOutput => process.StandardOutput;

        public TextReader StandardError => process.StandardError;

        public bool HasExited => process.HasExited;

        public int ExitCode => process.ExitCode;

        internal void ObserveStartedProcess()
        {
            if (process.HasExited)
                exited.TrySetResult(true);
        }

        public void KillTree()
        {
            // The HasExited check skips the Kill call for a process that is already gone.
            if (!process.HasExited)
                process.Kill();
        }

        public Task WaitForExitAsync() => exited.Task;

        public void Dispose()
        {
            // Repeated Dispose calls return here; the handler is detached before the Process
            // itself is disposed.
            if (disposed)
                return;
            disposed = true;
            process.Exited -= OnExited;
            process.Dispose();
        }

        private void OnExited(object sender, EventArgs eventArgs) => exited.TrySetResult(true);
    }
}
