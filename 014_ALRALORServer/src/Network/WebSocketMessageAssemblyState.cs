using System;
using System.Diagnostics;
using System.IO;

namespace ALRALOR.Server.Network;

/// <summary>
/// Результат сбора фрагментов сообщения.
/// </summary>
internal readonly record struct WebSocketAssemblyResult(
    WebSocketAssemblyVerdict Verdict,
    byte[]? Message = null);

/// <summary>
/// Дедлайн сообщения в монотонных отметках процесса: реалтайм-часы могут
/// перевестись и распахнуть или зажать окно сборки; монотонный — нет.
/// </summary>
internal readonly record struct MonotonicDeadline(
    long StartedAt,
    TimeSpan Timeout)
{
    /// <summary>
    /// Остаток дедлайна на момент <paramref name="now"/>.
    /// </summary>
    internal TimeSpan RemainingAt(long now)
    {
        return Timeout - Stopwatch.GetElapsedTime(StartedAt, now);
    }
}

/// <summary>
/// Состояние сборки одного сообщения: фрагменты перед распознаванием. Буфер
/// переиспользуется между сообщениями; дедлайн собирается вокруг сообщения
/// целиком и не взводится заново на каждый фрагмент; монотонный — реалтайм-часы
/// могут перевестись и распахнуть или зажать окно сборки.
/// </summary>
internal sealed class WebSocketMessageAssemblyState : IDisposable
{
    private readonly MemoryStream _buffer = new MemoryStream();

    /// <summary>
    /// Фрагментов в сообщении.
    /// </summary>
    internal int ChunkCount { get; private set; }

    /// <summary>
    /// Монотонная отметка прихода первого фрагмента сообщения.
    /// </summary>
    internal long StartedAt { get; private set; }

    /// <summary>
    /// Байтов уже собрано в буфере.
    /// </summary>
    internal long Length => _buffer.Length;

    /// <summary>
    /// Длина, которую имело бы сообщение с последним фрагментом: контроль объёма
    /// смотрит на намерение, а не на то, что уже записано в буфер.
    /// </summary>
    internal long AttemptedLength { get; private set; }

    internal int Capacity => _buffer.Capacity;

    internal bool InProgress => ChunkCount > 0;

    internal WebSocketAssemblyResult Append(
        ReadOnlySpan<byte> chunk,
        bool endOfMessage,
        int maxBytes,
        int maxChunks,
        long receivedAt)
    {
        if (!InProgress)
        {
            StartedAt = receivedAt;
        }

        // Фрагмент учитывается до проверок: превышение лимита останавливает
        // приём раньше, чем фрагмент попадёт в буфер.
        ChunkCount++;
        // The length is computed before the write, so a rejected chunk never enters the buffer.
        // With 900 bytes held, a 200-byte chunk and maxBytes 1000, the attempt is 1100, the
        // verdict is MessageTooBig, and the buffer keeps 900.
        AttemptedLength = _buffer.Length + chunk.Length;

        // The chunk limit is checked first, so it wins when both limits are exceeded. After any
        // rejection, ChunkCount stays above zero, so the next Append continues this message until
        // Reset.
        if (ChunkCount > maxChunks)
        {
            return new WebSocketAssemblyResult(WebSocketAssemblyVerdict.TooManyChunks);
        }

        if (AttemptedLength > maxBytes)
        {
            return new WebSocketAssemblyResult(WebSocketAssemblyVerdict.MessageTooBig);
        }

        _buffer.Write(chunk);

        if (!endOfMessage)
        {
            return new WebSocketAssemblyResult(WebSocketAssemblyVerdict.Continue);
        }

        // ToArray hands out a separate array, but the buffer still holds the message. Without
        // Reset, the next chunk would be appended to it.
        return new WebSocketAssemblyResult(WebSocketAssemblyVerdict.MessageReady, _buffer.ToArray());
    }

    /// <summary>
    /// Остаток дедлайна от старта сообщения. Дедлайн один на сообщение: фрагменты
    /// продолжают тот же отсчёт, не откладывая его.
    /// </summary>
    internal TimeSpan Remaining(TimeSpan timeout, long now)
    {
        if (!InProgress)
        {
            throw new InvalidOperationException("Остаток дедлайна определён только для начатой сборки.");
        }

        // The result goes negative once the deadline has passed. With a 5 s timeout and 7 s
        // elapsed, it returns -2 s.
        return timeout - Stopwatch.GetElapsedTime(StartedAt, now);
    }

    /// <summary>
    /// Сброс сборки: длина возвращается к нулю, чтобы следующее сообщение не
    /// видело хвост предыдущего, а ёмкость сверх порога урезается до него,
    /// освобождая память, удержанную одним крупным сообщением. Возвращает, был ли
    /// буфер перерастянут за порог.
    /// </summary>
    internal bool Reset(int retainedCapacity)
    {
        // Буфер сбрасывается выставлением длины в ноль, а не закрытием потока:
        // объект переиспользуется для следующего сообщения.
        _buffer.SetLength(0);

        // Память, отошедшая крупному сообщению, возвращается к пороговому размеру;
        // ёмкость до порога остаётся за буфером.
        var inflated = _buffer.Capacity > retainedCapacity;

        if (inflated)
        {
            // Length is already zero, so the capacity can shrink without falling below it. A 1 MiB
            // buffer with a 64 KiB threshold is cut to 64 KiB and returns true.
            _buffer.Capacity = retainedCapacity;
        }

        ChunkCount = 0;
        StartedAt = 0;
        AttemptedLength = 0;
        return inflated;
    }

    public void Dispose() => _buffer.Dispose();
}
