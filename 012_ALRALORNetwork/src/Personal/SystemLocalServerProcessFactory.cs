/*
 * Launches the local server process. CreateStartInfo turns a start request into a ProcessStartInfo
 * with no shell or window, all three standard streams redirected, and a filtered environment.
 * Start wraps the Process before starting it, so the Exited handler is attached in time. If Start
 * fails or throws, the wrapper is disposed, which also disposes the Process, and the exception is
 * rethrown.
 */
using System;
using System.Diagnostics;

namespace ALRALOR.Network.Personal
{
    internal sealed class SystemLocalServerProcessFactory : ILocalServerProcessFactory
    {
        public ILocalServerProcess Start(LocalServerProcessStartRequest request)
        {
            var startInfo = CreateStartInfo(request);
            var process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };
            // The constructor subscribes Exited here, while the process cannot yet have exited;
            // EnableRaisingEvents above is required for that event to fire.
            var wrapped = new SystemLocalServerProcess(process);
            try
            {
                if (!process.Start())
                    throw new InvalidOperationException("Local server process did not start.");
                // Covers a process that exits before this line, so WaitForExitAsync still
                // completes.
                wrapped.ObserveStartedProcess();
                return wrapped;
            }
            catch
            {
                wrapped.Dispose();
                throw;
            }
        }

        internal static ProcessStartInfo CreateStartInfo(LocalServerProcessStartRequest request)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = request.ExecutablePath,
                WorkingDirectory = request.WorkingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList passes each argument as a separate item, so values with spaces need no
            // manual quoting.
            foreach (var argument in request.Arguments)
                startInfo.ArgumentList.Add(argument);

            // These three variables are dropped from the inherited environment before overrides
            // apply. The child process sees them only when the request's overrides set them.
            startInfo.Environment.Remove("U2_GALAXY_FILE");
            startInfo.Environment.Remove("U2_LOCATION");
            startInfo.Environment.Remove("U2_EXPECTED_CONTENT_REVISION");
            foreach (var variable in request.EnvironmentOverrides)
                startInfo.Environment[variable.Key] = variable.Value;

            return startInfo;
        }
    }
}
