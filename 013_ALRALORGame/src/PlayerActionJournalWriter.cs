/*
 * Turns each player-action event from an attached source into one journal line. Attach subscribes
 * Write to the source's ActionOccurred. Write then hands the event's journal name and the strings
 * from Fields to the journal's Record. Fields chooses a field set by event kind; kinds it does not
 * list get an empty array, so their line carries only the name and timestamps. Only one source is
 * held at a time, and attaching another first detaches the previous one.
 */
using ALRALOR.Network.Signals;

namespace ALRALOR.Game;

/// <summary>
/// Player-action edges → the <c>[ALRALOR-PATH]</c> journal (DEV/ALPHA PLAYER-PATH JOURNAL). Separated
/// from <see cref="PlayerActionDetector"/> so the "what happens to the edges" and "which edges
/// come out" halves can be tested independently of each other and of Unity.
/// </summary>
public sealed class PlayerActionJournalWriter
{
    private readonly PlayerPathJournal journal;
    /// <summary>
    /// The source currently subscribed, or null. Detach uses it to remove the same handler it
    /// added.
    /// </summary>
    private IPlayerActionEventSource attached;

    public PlayerActionJournalWriter(PlayerPathJournal journal)
    {
        this.journal = journal ?? throw new System.ArgumentNullException(nameof(journal));
    }

    /// <summary>Subscribes to <paramref name="source"/>.</summary>
    public void Attach(IPlayerActionEventSource source)
    {
        // Attaching the same source again returns here, so Write is never subscribed twice and no
        // event writes two lines.
        if (ReferenceEquals(attached, source))
        {
            return;
        }

        // Detaching first means that switching to a new source, or to null, stops lines from the
        // old one.
        Detach();
        if (source == null)
        {
            return;
        }

        attached = source;
        source.ActionOccurred += Write;
    }

    /// <summary>Drops the subscription.</summary>
    public void Detach()
    {
        if (attached == null)
        {
            return;
        }

        attached.ActionOccurred -= Write;
        attached = null;
    }

    /// <summary>
    /// Public so an event can be journaled directly without a source. The bool from Record (false
    /// on an empty name or a sink failure) is dropped here.
    /// </summary>
    public void Write(PlayerActionEvent evt) => journal.Record(evt.JournalName, Fields(evt));

    /// <summary>
    /// The tester-facing field set per edge. An edge with no listed fields writes a bare line.
    /// </summary>
    public static string[] Fields(PlayerActionEvent evt)
    {
        // Several kinds share one field set; for example, a Docked event with StationId 7 yields
        // "station=7". The F2 kinds reuse ResourceId as the ship and ReasonCode as the text.
        return evt.Kind switch
        {
            PlayerActionKind.F2Transition
                or PlayerActionKind.F2ServiceApplied
                or PlayerActionKind.F2InsuranceApplied
                or PlayerActionKind.F2FuelLow
                or PlayerActionKind.F2EnergyLow
                => new[]
                {
                    "ship=" + evt.ResourceId,
                    "sequence=" + evt.F2Sequence.ToString(),
                    "text=" + evt.ReasonCode,
                },
            PlayerActionKind.UndockRequested
                or PlayerActionKind.UndockComplete
                or PlayerActionKind.DockingStarted
                or PlayerActionKind.Docked
                or PlayerActionKind.Undocked
                or PlayerActionKind.DockRequested
                or PlayerActionKind.ContractAcceptRequested
                or PlayerActionKind.DockReady
                => new[] { "station=" + Number(evt.StationId) },
            PlayerActionKind.ContractAccepted
                or PlayerActionKind.ContractFailed
                => new[] { "contract=" + Number(evt.ContractId) },
            PlayerActionKind.ContractPayout => new[]
            {
                "credits=" + Number(evt.CreditsDelta),
                "completed=" + Number(evt.ContractsCompleted),
            },
            PlayerActionKind.ProjectContribution => new[]
            {
                "project=" + Number(evt.ProjectId),
                "resource=" + OrUnknown(evt.ResourceId),
                "delta=" + Number(evt.Amount),
            },
            PlayerActionKind.ProjectLaunched => new[] { "project=" + Number(evt.ProjectId) },
            PlayerActionKind.ActionRejected => new[]
            {
                "kind=" + ActionRejectionText.KindName(evt.RequestKind),
                "reason=" + OrUnknown(evt.ReasonCode),
            },
            PlayerActionKind.DockBrakePrompt => new[]
            {
                "dist=" + Decimal(evt.DistanceM),
                "speed=" + Decimal(evt.SpeedMps),
            },
            PlayerActionKind.Collision => new[]
            {
                "energy_j=" + Decimal(evt.EnergyJ),
                "stun_s=" + Decimal(evt.StunS),
            },
            PlayerActionKind.WorldEntered => new[] { "sector=" + Number(evt.SectorId) },
            _ => System.Array.Empty<string>(),
        };
    }

    private static string Number(long value)
    {
        // The invariant culture keeps the journal text the same whatever the player's locale.
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Decimal(double value)
    {
        // "0.###" keeps at most three decimals and drops trailing zeros, so 2.5 gives "2.5",
        // 1.23456 gives "1.235" and 4.0 gives "4".
        return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Expects a non-null value. An empty string becomes "unknown" so a field never ends as a bare
    /// "resource=" or "reason=".
    /// </summary>
    private static string OrUnknown(string value) => value.Length == 0 ? "unknown" : value;
}
