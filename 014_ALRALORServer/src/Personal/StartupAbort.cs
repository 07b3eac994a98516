namespace ALRALOR.Server.Personal;

using System;
using System.Threading;

/// <summary>
/// Предельно простой проверочный язык прерывания старта. Он не содержит отдельного протокола
/// отмены: остановка процесса игры превращается в cancellation от <c>IHostApplicationLifetime</c>,
/// после чего фаза prepare проходит обычный finally-откат.
/// </summary>
public static class StartupAbortGuard
{
    public static void ThrowIfAborted(CancellationToken token, string phase)
    {
        // Only a cancellation that has already been requested throws; the check does not wait, so
        // callers must invoke it between phases.
        if (token.IsCancellationRequested)
        {
            throw new StartupAbortedException(phase);
        }
    }
}

/// <summary>
/// Штатное прекращение старта: игра не нуждается в мире более. Это не авария: кода к стабу не
/// уходит, «не луч» не отправляется, а файл состояния и порты освобождаются обычными finally.
/// Лишь exitcode процесса хоста помечает, что запуск был оборван по просьбе игры.
/// </summary>
public sealed class StartupAbortedException : Exception
{
    /// <summary>
    /// Код выхода процесса хоста, когда старт прекращён по просьбе игры.
    /// </summary>
    public const int ProcessExitCode = 3;

    /// <summary>
    /// Phase only names the step for the message and property; the exit code is the same for every
    /// phase.
    /// </summary>
    public StartupAbortedException(string phase)
        : base($"Запуск приватного мира прекращён: игра закрылась до того, как сервер поднялся (фаза «{phase}»). Мир не открыт, строка готовности не отправлена, порты и файл состояния освобождены.")
    {
        Phase = phase;
    }

    public string Phase { get; }
}
