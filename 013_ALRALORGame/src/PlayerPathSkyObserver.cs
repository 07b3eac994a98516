using ALRALOR.Network.World;

namespace ALRALOR.Game;

/// <summary>
/// Journals the background <see cref="SectorSkyDelivery"/> lifecycle: sky load start,
/// ready-with-duration, and failure with a short reason. Observes the delivery's sector events
/// only — it starts no downloads and reads no time source beyond the journal's clock.
/// </summary>
public sealed class PlayerPathSkyObserver
{
    private readonly PlayerPathJournal journal;
    /// <summary>
    /// Start time per sector id, removed when that sector becomes ready; a failed load keeps its
    /// entry, so a retry measures from the first start.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, double> startedAt = new();

    private SectorSkyDelivery attached;

    public PlayerPathSkyObserver(PlayerPathJournal journal)
    {
        this.journal = journal ?? throw new System.ArgumentNullException(nameof(journal));
    }

    /// <summary>Subscribes to <paramref name="delivery"/>.</summary>
    public void Attach(SectorSkyDelivery delivery)
    {
        if (ReferenceEquals(attached, delivery))
        {
            return;
        }

        Detach();
        if (delivery == null)
        {
            return;
        }

        attached = delivery;
        delivery.LoadStarted += OnLoadStarted;
        delivery.SkyReady += OnSkyReady;
        delivery.LoadFailed += OnLoadFailed;
    }

    /// <summary>Drops the subscription.</summary>
    public void Detach()
    {
        if (attached == null)
        {
            return;
        }

        attached.LoadStarted -= OnLoadStarted;
        attached.SkyReady -= OnSkyReady;
        attached.LoadFailed -= OnLoadFailed;
        attached = null;
    }

    public void OnLoadStarted(int sectorId)
    {
        // A duplicate start keeps the FIRST clock so the reported duration measures the real
        // wait, not the last retry.
        if (!startedAt.ContainsKey(sectorId))
        {
            // Uses the journal clock so the duration matches the t= values on the lines.
            startedAt[sectorId] = journal.NowSec;
        }

        journal.Record("sky_load_started", Sector(sectorId));
    }

    public void OnSkyReady(int sectorId)
    {
        if (startedAt.TryGetValue(sectorId, out var started))
        {
            startedAt.Remove(sectorId);
            // Seconds to rounded milliseconds: a start at 10.0 and ready at 12.3456 gives ms=2346.
            var milliseconds = (long)System.Math.Round((journal.NowSec - started) * 1000d);
            journal.Record(
                "sky_ready",
                Sector(sectorId),
                "ms=" + milliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return;
        }

        // A sky that became ready without a recorded start in this process.
        journal.Record("sky_ready", Sector(sectorId));
    }

    public void OnLoadFailed(int sectorId, string reason)
    {
        journal.Record("sky_failed", Sector(sectorId), "reason=" + ShortReason(reason));
    }

    private static string Sector(int sectorId)
    {
        return "sector=" + sectorId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string ShortReason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return "unknown";
        }

        var trimmed = reason.Trim();
        // Caps the reason at 60 characters so a long error cannot crowd the line.
        return trimmed.Length <= 60 ? trimmed : trimmed[..60];
    }
}
