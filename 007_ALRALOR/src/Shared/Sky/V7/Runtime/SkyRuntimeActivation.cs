/*
 * Creates at most one SkyRuntimeDriver from a validated store profile. Configure stores a valid
 * profile, or null when the profile is invalid, and a profile can be replaced only while no driver
 * exists. GetDriver builds the driver lazily on its first call, provided the backend is supported
 * and a profile is set. Stop disposes the driver, which lets Configure accept a new profile again;
 * Dispose does the same once and then makes every later call return false or null.
 */
using System;
using ALRALOR.Shared.Sky.V7.Delivery;

namespace ALRALOR.Shared.Sky.V7.Runtime
{
    /// <summary>Own r29 driver; allocation waits for the first current-art entry.</summary>
    public sealed class SkyRuntimeActivation : IDisposable
    {
        readonly SkyV7RecipeStore source;
        readonly ISkyBuildBackend backend;
        readonly Func<double> now;
        readonly Action<string> log;
        SkyStoreSettings settings;
        bool missingLogged, disposed;

        public SkyRuntimeDriver Driver { get; private set; }

        public SkyRuntimeActivation(SkyV7RecipeStore source, ISkyBuildBackend backend,
            Func<double> now, Action<string> log = null)
        {
            this.source = source;
            this.backend = backend;
            this.now = now;
            this.log = log;
        }

        public static bool IsValid(SkyStoreSettings value)
        {
            // Size must be 1024 or 2048, and Tile must be a power of two no larger than Size. For
            // example, 256 & 255 is 0 and passes, while 384 & 383 is 256 and fails. The frame
            // budget must be a finite positive number.
            return value != null &&
                (value.Size == 1024 || value.Size == 2048) &&
                (value.Format == SkyCellFormat.Rgba16F ||
                    value.Format == SkyCellFormat.R11G11B10F) &&
                value.Tile > 0 && value.Tile <= value.Size &&
                (value.Tile & (value.Tile - 1)) == 0 &&
                value.FrameBudgetMs > 0 &&
                !double.IsNaN(value.FrameBudgetMs) &&
                !double.IsInfinity(value.FrameBudgetMs);
        }

        /// <summary>Null admits no GPU path; an active profile cannot change at runtime.</summary>
        public bool Configure(SkyStoreSettings value)
        {
            if (disposed) return false;
            // Configuring again with a valid profile equal field by field to the current one
            // returns true even while a driver is running, so repeating a setup call is harmless.
            if (IsValid(value) && settings != null &&
                settings.Size == value.Size && settings.Format == value.Format &&
                settings.Tile == value.Tile && settings.FrameBudgetMs == value.FrameBudgetMs)
                return true;
            // Any different profile, including an invalid or null one, is refused while a driver
            // exists; the caller has to Stop first.
            if (Driver != null) return false;
            Stop();
            settings = IsValid(value) ? value : null;
            // The once-only missing-profile message in GetDriver is re-armed each time a new
            // profile, valid or not, is applied.
            missingLogged = false;
            log?.Invoke(settings == null ? "[SkyV7] profile-invalid; no GPU"
                : "[SkyV7] profile requested size=" + value.Size +
                " format=" + value.Format + " budgetMs=" + value.FrameBudgetMs);
            return settings != null;
        }

        public SkyRuntimeDriver GetDriver()
        {
            // An unsupported backend returns null before the profile check, so the missing-profile
            // message is logged only when the backend is supported.
            if (disposed || !backend.Supported) return null;
            if (settings == null)
            {
                if (!missingLogged)
                {
                    missingLogged = true;
                    log?.Invoke("[SkyV7] profile-missing; no GPU");
                }
                return null;
            }
            if (Driver == null)
            {
                // The driver receives the settings instance stored by Configure. Its creation is
                // logged, and the log message says allocation is still pending entry.
                Driver = new SkyRuntimeDriver(source, backend, settings, now, log);
                log?.Invoke("[SkyV7] profile actual size=" + settings.Size +
                    " format=" + settings.Format + "; allocation pending entry");
            }
            return Driver;
        }

        public void Stop()
        {
            Driver?.Dispose();
            Driver = null;
        }

        public void Dispose()
        {
            if (disposed) return;
            Stop();
            disposed = true;
        }
    }
}
