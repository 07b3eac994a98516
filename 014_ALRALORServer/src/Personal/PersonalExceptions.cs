/*
 * Exceptions for loading personal state: one reports a schema version newer than the known one,
 * the other wraps the cause of a failed park migration.
 */
namespace ALRALOR.Server.Personal;

using System;
using System.Globalization;

internal sealed class FuturePersonalStateVersionException : Exception
{
    /// <summary>
    /// Formats the number with invariant culture, so the message reads the same on every locale.
    /// </summary>
    internal FuturePersonalStateVersionException(
        int version)
        : this(version.ToString(CultureInfo.InvariantCulture))
    {
    }

    /// <summary>
    /// The message names version 5 as the known one.
    /// </summary>
    internal FuturePersonalStateVersionException(
        string version)
        : base(
            $"Файл состояния создан будущей версией игры: " +
            $"schemaVersion={version}, известна версия " +
            "5.")
    {
    }
}

internal sealed class PersonalStateMigrationException
    : Exception
{
    internal PersonalStateMigrationException(
        Exception inner)
        : base(
            "Миграция парка не выполнена; исходное " +
            "сохранение оставлено без изменений.",
            inner)
    {
    }
}
