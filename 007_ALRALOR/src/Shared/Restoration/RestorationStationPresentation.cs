using System;

namespace ALRALOR.Shared.Restoration;

/// <summary>
/// Визуальный профиль клиентского представления разрушенной станции. Профиль состоит из префикса и
/// логического идентификатора объекта восстановления.
/// </summary>
public static class RestorationStationPresentation
{
    /// <summary>Префикс визуального профиля временного представления разрушенной станции.</summary>
    public const string PendingVisualProfilePrefix = "restoration_pending:";

    /// <summary>Визуальный профиль представления разрушенной станции.</summary>
    public static string PendingVisualProfile(string logicalObjectId)
    {
        // A whitespace-only id is refused so that the profile never ends up as the bare prefix.
        if (string.IsNullOrWhiteSpace(logicalObjectId))
            throw new ArgumentException(
                "logicalObjectId разрушенной станции обязан быть задан.", nameof(logicalObjectId));
        // For example, the id "st7" gives "restoration_pending:st7".
        return PendingVisualProfilePrefix + logicalObjectId;
    }

    /// <summary>
    /// Логический идентификатор представления разрушенной станции; ложь, когда профиль — обычный.
    /// </summary>
    public static bool TryGetPendingLogicalObjectId(string visualProfile, out string logicalObjectId)
    {
        // The comparison is ordinal and case-sensitive. A profile that is exactly the prefix, with
        // nothing after it, is treated as an ordinary profile.
        if (visualProfile != null && visualProfile.StartsWith(PendingVisualProfilePrefix, StringComparison.Ordinal)
            && visualProfile.Length > PendingVisualProfilePrefix.Length)
        {
            logicalObjectId = visualProfile[PendingVisualProfilePrefix.Length..];
            return true;
        }

        // The out value is the empty string, never null, when this returns false.
        logicalObjectId = string.Empty;
        return false;
    }
}
