namespace ALRALOR.Server.Personal;

using System;

/// <summary>
/// Отказ запуска приватного мира: сообщение для игрока и код выхода процесса хоста
/// (4 — файл состояния занят, 5 — не читается, 6 — непроверяемое сохранение, 7 — резервная
/// копия не создана, 1 — прочие отказы).
/// </summary>
public sealed class PersonalStartupException : Exception
{
    public const int GenericExitCode = 1;
    public const int StateFileLockedExitCode = 4;
    public const int StateFileUnreadableExitCode = 5;
    public const int F2SaveUnverifiableExitCode = 6;
    public const int SaveBackupFailedExitCode = 7;

    public PersonalStartupException(string message, Exception? inner = null)
        : this(message, GenericExitCode, inner)
    {
    }

    private PersonalStartupException(string message, int exitCode, Exception? inner)
        : base(message, inner)
    {
        ExitCode = exitCode;
    }

    /// <summary>Код выхода процесса хоста для этого отказа.</summary>
    public int ExitCode { get; }

    public static PersonalStartupException StateFileLocked(string message, Exception? inner = null)
        => new(message, StateFileLockedExitCode, inner);

    public static PersonalStartupException StateFileUnreadable(string message, Exception? inner = null)
        => new(message, StateFileUnreadableExitCode, inner);

    public static PersonalStartupException F2SaveUnverifiable(string message, Exception? inner = null)
        => new(message, F2SaveUnverifiableExitCode, inner);

    public static PersonalStartupException SaveBackupFailed(string message, Exception? inner = null)
        => new(message, SaveBackupFailedExitCode, inner);
}

/// <summary>Узлы F2 сохранения не проверяются каталогом этой сборки.</summary>
public sealed class F2SaveUnverifiableException : Exception
{
    public F2SaveUnverifiableException(Exception inner)
        : base("Узлы F2 сохранения не проверяются: " + inner.Message, inner)
    {
    }
}

/// <summary>Профиль F2, записанный в сохранении, недоступен в каталоге этой сборки.</summary>
public sealed class F2ProfileUnavailableException : Exception
{
    public F2ProfileUnavailableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
