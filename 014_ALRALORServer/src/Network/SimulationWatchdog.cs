using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ALRALOR.Server.Network;

/// <summary>
/// Watchdog симуляционного потока. Выделенный фоновый поток (Thread.IsBackground=true)
/// периодически сравнивает монотонную метку последнего тика (Stopwatch-тики) с текущим
/// временем. Если тик не продвигается дольше порога несколько опросов подряд — после
/// прогрева и вне намеренной остановки — процесс завершается через Environment.FailFast,
/// чтобы его перезапустили.
/// </summary>
public sealed class SimulationWatchdog
{
    private readonly ILogger _logger;
    private readonly Func<long> _lastTickProvider;
    private readonly Func<long> _nowProvider;
    private readonly Func<bool> _intentionalStopProvider;
    private readonly long _staleThresholdTicks;
    private readonly long _warmupTicks;
    private readonly TimeSpan _pollInterval;
    private readonly int _consecutiveStrikesToFail;
    /// <summary>Отсчёт от старта watchdog: в течение прогрева застой не засчитывается.</summary>
    private long _startTimestamp;
    private int _consecutiveStale;
    private volatile bool _stop;
    private Thread? _thread;

    public SimulationWatchdog(
        ILogger logger,
        Func<long> lastTickProvider,
        TimeSpan? staleThreshold = null,
        TimeSpan? warmup = null,
        TimeSpan? pollInterval = null,
        int consecutiveStrikesToFail = 3,
        Func<long>? nowProvider = null,
        Func<bool>? intentionalStopProvider = null)
    {
        _logger = logger;
        _lastTickProvider = lastTickProvider;
        // Time is measured in Stopwatch ticks; the last-tick provider must use the same clock.
        _nowProvider = nowProvider ?? (() => Stopwatch.GetTimestamp());
        _intentionalStopProvider = intentionalStopProvider ?? (static () => false);
        _staleThresholdTicks = ToStopwatchTicks(staleThreshold ?? TimeSpan.FromSeconds(10));
        _warmupTicks = ToStopwatchTicks(warmup ?? TimeSpan.FromSeconds(20));
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
        // At least one strike is always required, so zero or a negative value still means fail on
        // the first stale sample.
        _consecutiveStrikesToFail = Math.Max(1, consecutiveStrikesToFail);
        // The start timestamp is set again in Start, so the warmup counts from when polling
        // starts, not from construction.
        _startTimestamp = _nowProvider();
    }

    /// <summary>
    /// Example: at a Stopwatch.Frequency of 10,000,000, 10 s becomes 100,000,000 ticks.
    /// </summary>
    private static long ToStopwatchTicks(TimeSpan time) => (long)(time.TotalSeconds * Stopwatch.Frequency);

    /// <summary>Запускает выделенный background-thread watchdog'а. Повторный вызов — no-op.</summary>
    public void Start()
    {
        // A second Start while the thread exists does nothing; Stop clears _thread so a later
        // Start can run again.
        if (_thread != null)
            return;
        _stop = false;
        _consecutiveStale = 0;
        _startTimestamp = _nowProvider();
        _thread = new Thread(WatchdogLoop)
        {
            IsBackground = true,
            Name = "U2-SimulationWatchdog"
        };
        _thread.Start();
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger,
            "SimulationWatchdog запущен: stale>{Stale:F0}с, warmup={Warmup:F0}с, poll={Poll:F0}с, strikes={Strikes}",
            (double)_staleThresholdTicks / Stopwatch.Frequency, (double)_warmupTicks / Stopwatch.Frequency,
            _pollInterval.TotalSeconds, _consecutiveStrikesToFail);
    }

    /// <summary>Останавливает цикл опроса и ждёт поток до 3 секунд.</summary>
    public void Stop()
    {
        _stop = true;
        // The thread may still be sleeping when Join gives up after 3 s; it exits at its next
        // _stop check.
        _thread?.Join(TimeSpan.FromSeconds(3));
        _thread = null;
    }

    /// <summary>
    /// Предикат «симуляция застряла»: с последнего тика прошло больше порога и остановка
    /// не намеренная.
    /// </summary>
    public bool IsStaleNow() => IsStale(_nowProvider());

    internal bool IsStale(long now) =>
        !_intentionalStopProvider() && now - _lastTickProvider() > _staleThresholdTicks;

    /// <summary>
    /// Учитывает один замер: застой увеличивает счётчик подряд идущих промахов, иначе он
    /// сбрасывается. Возвращает true, когда набрано <c>_consecutiveStrikesToFail</c> промахов подряд.
    /// Отделено от WatchdogLoop/TriggerFailFast для unit-тестов без реального Environment.FailFast.
    /// </summary>
    internal bool RegisterSampleAndShouldFail(long now)
    {
        // During warmup the strike count is cleared, so the count starts from zero once warmup
        // ends.
        if (now - _startTimestamp < _warmupTicks)
        {
            _consecutiveStale = 0;
            return false;
        }
        if (IsStale(now))
        {
            _consecutiveStale++;
            // With defaults of 10 s threshold, 2 s polling and 3 strikes, the process ends after
            // about 16 s without a tick.
            return _consecutiveStale >= _consecutiveStrikesToFail;
        }
        _consecutiveStale = 0;
        return false;
    }

    private void WatchdogLoop()
    {
        while (!_stop)
        {
            Thread.Sleep(_pollInterval);
            // Checked again after sleeping so a Stop issued during the sleep does not trigger a
            // FailFast.
            if (_stop)
                break;
            long now;
            try
            {
                now = _nowProvider();
            }
            catch
            {
                // Исключение провайдера времени не должно убивать поток watchdog'а — замер пропускается.
                continue;
            }
            if (RegisterSampleAndShouldFail(now))
                TriggerFailFast(now);
        }
    }

    /// <summary>
    /// Пишет критический лог и stderr, затем завершает процесс через Environment.FailFast.
    /// </summary>
    private void TriggerFailFast(long now)
    {
        var staleSec = (double)(now - _lastTickProvider()) / Stopwatch.Frequency;
        var thresholdSec = (double)_staleThresholdTicks / Stopwatch.Frequency;
        var message = string.Format(
            "U2-dw1q: sim loop stalled — нет продвижения тика {0:F1}с (порог {1:F0}с, {2} промахов подряд). Watchdog инициирует Environment.FailFast → выход процесса → restart: unless-stopped поднимет контейнер.",
            staleSec, thresholdSec, _consecutiveStrikesToFail);
        Microsoft.Extensions.Logging.LoggerExtensions.LogCritical(_logger,
            "{Message}\nWatchdog stack:\n{Stack}", message, Environment.StackTrace);
        Console.Error.WriteLine(message);
        // The message is flushed to stderr before FailFast, so it reaches the container log even
        // if the logger cannot flush.
        Console.Error.Flush();
        Environment.FailFast(message);
    }
}
