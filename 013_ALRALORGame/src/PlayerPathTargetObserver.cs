using ALRALOR.Network.World;

namespace ALRALOR.Game;

/// <summary>
/// Journals what the navigation controller is AIMING at (ZERO PLAYER NAVIGATION GUIDANCE):
/// one line each time the selected target's kind, key or via-gate flag changes, so a tester can
/// see where the destination arrow points.
/// </summary>
public sealed class PlayerPathTargetObserver
{
    private readonly PlayerPathJournal journal;
    private bool hasLast;
    private NavigationTargetKind lastKind;
    private bool lastViaGate;
    private string lastKey = string.Empty;

    public PlayerPathTargetObserver(PlayerPathJournal journal)
    {
        this.journal = journal ?? throw new System.ArgumentNullException(nameof(journal));
    }

    /// <summary>The observable selection fields of one resolved target.</summary>
    public void Observe(NavigationTargetPoint point)
    {
        // Only kind, key and via-gate are compared; a moved point with the same selection writes
        // nothing.
        if (hasLast && point.Kind == lastKind && point.ViaGate == lastViaGate && string.Equals(point.Key, lastKey, System.StringComparison.Ordinal))
        {
            return;
        }

        // The selection is remembered even when nothing is written, so the boot default does not
        // show up later as a change.
        var first = !hasLast;
        hasLast = true;
        lastKind = point.Kind;
        lastKey = point.Key;
        lastViaGate = point.ViaGate;

        // The opening selection without a point is the boot default, not news.
        if (first && !point.HasPoint)
        {
            return;
        }

        journal.Record(
            "target_marker",
            "kind=" + KindName(point.Kind),
            "key=" + (point.Key.Length == 0 ? "-" : point.Key),
            "via_gate=" + (point.ViaGate ? "1" : "0"));
    }

    private static string KindName(NavigationTargetKind kind)
    {
        return kind switch
        {
            NavigationTargetKind.Project => "project",
            NavigationTargetKind.Contract => "contract",
            _ => "none",
        };
    }
}
