namespace ALRALOR.Shared;

/// <summary>
/// Simulated time of the loop: wall time observed while running. An interval counts only when
/// the observations at both of its ends are unpaused, so a pause (and any jump during it) adds
/// nothing.
/// </summary>
public sealed class SimulationScheduler
{
    private bool _started;
    private double _lastSeconds;
    private bool _lastPaused;

    public double ElapsedSeconds { get; private set; }

    /// <summary>Records an observation and returns the simulated seconds so far.</summary>
    public double Observe(double nowSeconds, bool paused)
    {
        if (_started && !_lastPaused && !paused && nowSeconds > _lastSeconds)
            ElapsedSeconds += nowSeconds - _lastSeconds;
        _started = true;
        _lastSeconds = nowSeconds;
        _lastPaused = paused;
        return ElapsedSeconds;
    }
}
