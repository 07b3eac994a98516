using System.Globalization;

namespace ALRALOR.Server.Network;

/// <summary>Политика ack превью ворот: сервер требует ack только при включённом переключателе
/// и у подключения, объявившего версию клиента не ниже минимальной.</summary>
internal static class GatePreviewAckPolicy
{
    /// <summary>Минимальная версия клиента с ack.</summary>
    internal const string MinimumAckClientVersion = "0.27.3";

    /// <summary>Версия A.B.C из объявления клиента (pre-release хвост после '-' отбрасывается);
    /// <c>false</c> при отсутствующем или неразбираемом объявлении.</summary>
    internal static bool TryParseClientVersion(string raw, out (int Major, int Minor, int Patch) version)
    {
        version = default;
        if (string.IsNullOrEmpty(raw))
            return false;
        // Example: "0.27.3-rc1" is parsed as (0, 27, 3).
        var dash = raw.IndexOf('-');
        var main = dash < 0 ? raw : raw[..dash];
        var parts = main.Split('.');
        if (parts.Length != 3)
            return false;
        // NumberStyles.None accepts no signs or spaces, so "+1" and " 1" make the parse fail.
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor) ||
            !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var patch))
            return false;
        version = (major, minor, patch);
        return true;
    }

    private static readonly (int Major, int Minor, int Patch) _minimumVersion = (0, 27, 3);

    /// <summary>Ack требуется, если переключатель включён и версия клиента не ниже пороговой.</summary>
    internal static bool IsAckRequired(bool switchEnabled, string clientVersion)
    {
        // A missing or unparseable version never requires an ack.
        if (!switchEnabled || !TryParseClientVersion(clientVersion, out var version))
            return false;
        // Tuples compare one element at a time, major first, so (0, 28, 0) is at least (0, 27, 3)
        // and (0, 27, 2) is below it.
        return version.CompareTo(_minimumVersion) >= 0;
    }
}
