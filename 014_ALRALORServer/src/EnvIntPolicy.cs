namespace ALRALOR.Server;

using System;

/// <summary>
/// Чистая политика чтения положительного целого из переменной окружения: значение, не разобранное
/// как целое, спокойно свёртывается к номинальному значению, а не валит запуск.
/// </summary>
public static class EnvIntPolicy
{
    /// <summary>
    /// Положительное целое из переменной окружения, а при пустоте, нечисле и неположительном
    /// значении — переданное по умолчанию.
    /// </summary>
    public static int ResolvePositive(string envName, int defaultValue)
        => ParsePositive(Environment.GetEnvironmentVariable(envName), defaultValue);

    /// <summary>
    /// Положительное целое из текстового значения без чтения переменной окружения.
    /// Значение, не разобранное как положительное целое, свёртывается к переданному значению.
    /// </summary>
    public static int ParsePositive(string raw, int defaultValue)
        => int.TryParse(raw, out var value) && value > 0 ? value : defaultValue;

    /// <summary>
    /// Переключатель с номинальным значением «выключено»: любое положительное целое — включено,
    /// иное — выключено.
    /// </summary>
    public static bool ParseSwitch(string raw)
        => ParsePositive(raw, 0) > 0;

    /// <summary>
    /// Переключатель из переменной окружения: положительное целое — включено, иное выключено, а
    /// отсутствующая переменная — выключено (номинальное значение переключателя).
    /// </summary>
    public static bool ResolveSwitch(string envName)
        => ParseSwitch(Environment.GetEnvironmentVariable(envName));

    /// <summary>
    /// Переключатель «включено по умолчанию»: <c>1</c> и пустое значение — включено, <c>0</c> —
    /// выключено, а иное — включено, и об этом сообщает <paramref name="unrecognized"/>.
    /// </summary>
    public static bool ParseSwitchDefaultOn(string raw, out bool unrecognized)
    {
        // Assigned before any branch because an out parameter must be set on every return path.
        unrecognized = false;
        // An unset variable arrives as null, and null or whitespace-only text counts as on, just
        // like "1".
        var trimmed = raw?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed == "1") return true;
        if (trimmed == "0") return false;
        // Anything else, including "2" or "yes", stays on but is flagged, so a typo cannot quietly
        // switch the feature off.
        unrecognized = true;
        return true;
    }

    /// <summary>
    /// Переключатель «включено по умолчанию» из переменной окружения, которая выключается только
    /// явным <c>0</c>: переменная не задана либо задана как-то иначе — включено, а неузнанное
    /// значение отмечается в <paramref name="unrecognized"/>.
    /// </summary>
    public static bool ResolveSwitchDefaultOn(string envName, out bool unrecognized)
        => ParseSwitchDefaultOn(Environment.GetEnvironmentVariable(envName), out unrecognized);
}
