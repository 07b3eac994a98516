using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ALRALOR.Server.Network;

/// <summary>
/// Watchdog «sim-loop stalled»: фоновый daemon-поток вне сим-потока каждые ~2с (pollInterval) читает
/// Stopwatch-timestamp последнего сим-тика. Если тик старше порога (default 10с) <c>consecutiveStrikesToFail</c>
/// раз подряд (default 3), пишет одну FATAL-строку со stack-trace и зовёт Environment.FailFast — немедленный
/// выход процесса без graceful-shutdown. Первые warmup-секунды (default 20с) после создания/старта не считаются.
/// Во время умышленной остановки (intentionalStopProvider) стейл не засчитывается.
/// Рестарт делает политика контейнера restart: unless-stopped.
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

    private long _startTimestamp;       // точка отсчёта warmup: задаётся в конструкторе, пересбрасывается в Start()
    private int _consecutiveStale;       // подряд идущие stale-наблюдения; сбрасывается на свежем тике и во время warmup
    private volatile bool _stop;
    private Thread? _thread;

    /// <summary>
    /// Создаёт watchdog. <paramref name="lastTickProvider"/> — отдаёт Stopwatch-timestamp последнего
    /// сим-тика. <paramref name="nowProvider"/> — источник «сейчас»
    /// (default Stopwatch.GetTimestamp); инжектируется в тестах для детерминированной имитации столла.
    /// <paramref name="intentionalStopProvider"/> — true во время умышленной остановки: тогда стейл
    /// не засчитывается; default возвращает false.
    /// </summary>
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
        _nowProvider = nowProvider ?? Stopwatch.GetTimestamp;
        _intentionalStopProvider = intentionalStopProvider ?? (static () => false);
        _staleThresholdTicks = ToStopwatchTicks(staleThreshold ?? TimeSpan.FromSeconds(10));
        _warmupTicks = ToStopwatchTicks(warmup ?? TimeSpan.FromSeconds(20));
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
        // A value of zero or below is clamped to 1, so one stale observation is then enough to
        // fail.
        _consecutiveStrikesToFail = Math.Max(1, consecutiveStrikesToFail);
        // Точка отсчёта warmup — момент создания компонента; Start() пересбрасывает её.
        _startTimestamp = _nowProvider();
    }

    /// <summary>
    /// Converts to Stopwatch ticks rather than TimeSpan ticks because every timestamp compared here
    /// comes from Stopwatch.GetTimestamp; for example, 10s at a 1 GHz frequency is 10,000,000,000.
    /// </summary>
    private static long ToStopwatchTicks(TimeSpan ts) => (long)(ts.TotalSeconds * Stopwatch.Frequency);

    /// <summary>Запускает фоновый поток. Идемпотентно.</summary>
    public void Start()
    {
        // A second Start() while the thread exists does nothing; Stop() clears _thread, which
        // makes a later restart possible.
        if (_thread != null) return;
        _stop = false;
        _consecutiveStale = 0;
        _startTimestamp = _nowProvider();
        _thread = new Thread(WatchdogLoop) { IsBackground = true, Name = "U2-SimulationWatchdog" };
        _thread.Start();
        _logger.LogInformation(
            "SimulationWatchdog запущен: stale>{Stale:F0}с, warmup={Warmup:F0}с, poll={Poll:F0}с, strikes={Strikes}",
            (double)_staleThresholdTicks / Stopwatch.Frequency,
            (double)_warmupTicks / Stopwatch.Frequency,
            _pollInterval.TotalSeconds,
            _consecutiveStrikesToFail);
    }

    /// <summary>Просит фоновый поток остановиться и ждёт его до 3с. Идемпотентно.</summary>
    public void Stop()
    {
        _stop = true;
        _thread?.Join(TimeSpan.FromSeconds(3));
        // _thread is cleared even if Join timed out, so a new Start() can create a second thread
        // while the old one is still finishing its sleep.
        _thread = null;
    }

    /// <summary>True, если сим-цикл сейчас «подвис» (последний сим-тик старше порога).</summary>
    public bool IsStaleNow() => IsStale(_nowProvider());

    /// <summary>True, если нет умышленной остановки и последний сим-тик старше порога.</summary>
    internal bool IsStale(long now)
        => !_intentionalStopProvider()
        && (now - _lastTickProvider()) > _staleThresholdTicks;

    /// <summary>
    /// Учитывает одно наблюдение (тестируемо): во время warmup счётчик сбрасывается, на stale растёт,
    /// на свежем тике сбрасывается.
    /// </summary>
    /// <returns>true — набралось N stale-наблюдений подряд, пора вызывать FailFast.</returns>
    internal bool RegisterSampleAndShouldFail(long now)
    {
        // Warmup is measured from _startTimestamp, so a server that has not yet ticked is never
        // counted stale; with the defaults no strike can occur before 20s, and FailFast needs at
        // least three stale polls after that.
        if ((now - _startTimestamp) < _warmupTicks)
        {
            _consecutiveStale = 0;
            return false;
        }
        if (IsStale(now))
        {
            _consecutiveStale++;
            // With the defaults (10s threshold, 2s poll, 3 strikes), a stall is reported roughly
            // 14-16s after the last tick: the first stale poll comes just past 10s, then two more
            // follow 2s apart.
            return _consecutiveStale >= _consecutiveStrikesToFail;
        }
        _consecutiveStale = 0;
        return false;
    }

    private void WatchdogLoop()
    {
        while (!_stop)
        {
            // Sleeping before the first sample means the flag is checked again after waking, so
            // Stop() during the sleep ends the loop without taking a sample.
            Thread.Sleep(_pollInterval);
            if (_stop) break;
            long now;
            // If the clock provider throws, that poll is skipped and the strike count is left as
            // it was.
            try { now = _nowProvider(); }
            catch { continue; }
            if (RegisterSampleAndShouldFail(now))
            {
                TriggerFailFast(now);
            }
        }
    }

    private void TriggerFailFast(long now)
    {
        // The stall length is read again here, so the logged value can be slightly larger than the
        // one that triggered the failure.
        var stallSec = (double)(now - _lastTickProvider()) / Stopwatch.Frequency;
        var staleSec = (double)_staleThresholdTicks / Stopwatch.Frequency;
        var message =
            $"U2-dw1q: sim loop stalled — нет продвижения тика {stallSec:F1}с " +
            $"(порог {staleSec:F0}с, {_consecutiveStrikesToFail} промахов подряд). " +
            "Watchdog инициирует Environment.FailFast → выход процесса → restart: unless-stopped поднимет контейнер.";

        _logger.LogCritical("{Message}\nWatchdog stack:\n{Stack}", message, Environment.StackTrace);
        // Дублируем в stderr — лог контейнера читает stderr независимо от ILogger.
        Console.Error.WriteLine(message);
        Console.Error.Flush();

        // FailFast ends the process without running finally blocks or flushing loggers, which is
        // why stderr is written and flushed first.
        Environment.FailFast(message);
    }
}
