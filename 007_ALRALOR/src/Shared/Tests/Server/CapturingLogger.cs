using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Захватывающий логгер для тестов: хранит все записи и отдельно предупреждения, а по запросу
/// бросает исключение на записи с заданным фрагментом.
/// </summary>
internal sealed class CapturingLogger<T> : ILogger<T>
{
    /// <summary>
    /// Ловушка: запись, содержащая фрагмент, попадает в журнал, после чего логгер бросает
    /// <see cref="InvalidOperationException"/>. Другие записи проходят обычным путём.
    /// </summary>
    public void ThrowOnLineContaining(string fragment) => _throwOnFragment = fragment;

    /// <summary>
    /// Полный журнал одной записью на строку (<c>[Уровень] текст :: исключение</c>).
    /// </summary>
    public IEnumerable<string> Lines => _lines;

    /// <summary>
    /// Holds only the formatted message, without the level prefix or exception text, for Warning
    /// and every level above it.
    /// </summary>
    public IEnumerable<string> Warnings => _warnings;

    public string Dump()
        => _lines.IsEmpty ? "(пусто)" : string.Join(" | ", _lines);

    /// <summary>Сколько строк журнала (любого уровня) содержат переданный фрагмент.</summary>
    public int CountLinesContaining(string fragment)
        => _lines.Count(l => l.Contains(fragment));

    /// <summary>
    /// Concurrent queues, because code under test may log from several threads at once.
    /// </summary>
    private readonly ConcurrentQueue<string> _lines = new();
    private readonly ConcurrentQueue<string> _warnings = new();
    /// <summary>
    /// Volatile, so a trap set by the test thread is seen by whichever thread logs next.
    /// </summary>
    private volatile string? _throwOnFragment;

    /// <summary>
    /// Scopes are ignored: a null scope is allowed, and scope state is never recorded.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Every level is enabled, so callers that check IsEnabled before logging still reach the
    /// capture.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        // The formatter gets the exception too, but the exception text is added to the line
        // separately below.
        string message = formatter(state, exception);
        _lines.Enqueue(exception == null ? $"[{logLevel}] {message}" : $"[{logLevel}] {message} :: {exception}");

        if (logLevel >= LogLevel.Warning)
            _warnings.Enqueue(message);

        // The throw comes after both queues are written, so the line that set off the trap is
        // still in the journal when the test inspects it.
        if (_throwOnFragment is { } fragment && message.Contains(fragment))
            throw new InvalidOperationException($"ловушка логгера (U2-a31): сработала на записи «{fragment}»");
    }
}
