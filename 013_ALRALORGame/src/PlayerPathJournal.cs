using UnityEngine;

namespace ALRALOR.Game;

/// <summary>
/// A tester-reportable line trail of the real path a player walks: boot → title → world entry →
/// ship controllable → sky/capture → dock → undock → flight, with the COUNTABLE player actions
/// (accept/dock/undock/sector/contribution/launch/FTUE/collision/stun/reject) on the same line.
/// DEV/ALPHA PLAYER-PATH JOURNAL — observation only, never a gameplay decision.
///
/// Every line is ONE single-line structured payload beginning with <see cref="Tag"/> followed by
/// <c>t=</c>&lt;seconds since launch&gt; and <c>tw=</c>&lt;seconds since the
/// <c>world_entered</c> line&gt;, or <c>-</c> before it. Whitespace and control characters in
/// names and fields become <c>_</c> so a line can never fragment.
/// </summary>
public sealed class PlayerPathJournal
{
    /// <summary>The single prefix of every journal line.</summary>
    public const string Tag = "[ALRALOR-PATH]";

    /// <summary>
    /// Lazily created by Shared and cleared on each Play-mode entry by ResetStatics.
    /// </summary>
    private static PlayerPathJournal shared;

    private readonly System.Func<double> clock;
    private readonly System.Action<string> sink;
    /// <summary>
    /// Set only after the world_entered line has actually reached the sink; after that it never
    /// changes.
    /// </summary>
    private double? worldEnteredAt;
    /// <summary>
    /// Names written by RecordOnce; the set lives as long as this journal instance.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> recordedOnce =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

    /// <summary>Clock + sink are injectable so the grammar is testable without Unity.</summary>
    public PlayerPathJournal(System.Func<double> clock, System.Action<string> sink)
    {
        this.clock = clock ?? throw new System.ArgumentNullException(nameof(clock));
        this.sink = sink ?? throw new System.ArgumentNullException(nameof(sink));
    }

    /// <summary>The process-wide journal (monotonic startup clock, <c>UnityEngine.Debug.Log</c> sink).</summary>
    public static PlayerPathJournal Shared =>
        shared ??= new PlayerPathJournal(() => Time.realtimeSinceStartupAsDouble, line => UnityEngine.Debug.Log(line));

    internal static void SetSharedForTests(PlayerPathJournal value) => shared = value;

    // The journal must not cross a Play-mode boundary: its re-observed edges
    // (ship_controllable, world_entered) would otherwise never log in the next run.
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // The next Shared read builds a fresh journal with an empty once-set and no world-entry
        // time.
        shared = null;
    }

    /// <summary>True once a <c>world_entered</c> line has been recorded.</summary>
    public bool WorldEntered => worldEnteredAt.HasValue;

    /// <summary>Seconds since launch as the journal clock sees it.</summary>
    public double NowSec => clock();

    /// <summary>
    /// Writes one journal line. Records (and keeps) the world-entry time the first time a
    /// <c>world_entered</c> line is recorded; every line carries <c>tw</c> relative to it.
    /// </summary>
    /// <returns>True when the line was handed to the sink.</returns>
    public bool Record(string name, params string[] fields)
    {
        // A null or empty name writes nothing and reports failure.
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        try
        {
            var now = clock();
            var worldEnteredBefore = worldEnteredAt;
            // Only the first world_entered counts: a later one still writes a line, but its tw is
            // measured from the first.
            if (!worldEnteredBefore.HasValue && string.Equals(name, "world_entered", System.StringComparison.Ordinal))
            {
                // The world_entered line itself therefore shows tw=0.000.
                worldEnteredBefore = now;
            }

            sink(Format(name, now, worldEnteredBefore, fields));

            // Only a FULLY emitted line gets to set world-entry: a sink/formatter failure must not
            // leave worldEnteredAt non-null, or every later tw= goes relative to a line nobody saw.
            worldEnteredAt = worldEnteredBefore;
            return true;
        }
        catch (System.Exception)
        {
            // Observability only: a journal failure must never reach gameplay or the frame loop.
            return false;
        }
    }

    /// <summary>
    /// Emits <paramref name="name"/> at most once per session — for steps that are re-observed
    /// every frame.
    /// </summary>
    /// <returns>True when the line was emitted by this call.</returns>
    public bool RecordOnce(string name, params string[] fields)
    {
        // The name is marked only after a successful Record, so a name whose write failed can be
        // tried again.
        if (string.IsNullOrEmpty(name) || recordedOnce.Contains(name))
        {
            return false;
        }

        if (!Record(name, fields))
        {
            return false;
        }

        recordedOnce.Add(name);
        return true;
    }

    /// <summary>Formats one journal line. Exposed for tests of the line grammar.</summary>
    public static string Format(
        string name,
        double nowSec,
        double? worldEnteredAtSec,
        string[] fields)
    {
        var builder = new System.Text.StringBuilder(96);
        // Names and fields are cleaned so that one Record call always produces exactly one line.
        builder.Append(Tag).Append(' ').Append(Clean(name));
        // F3 with invariant culture gives fixed millisecond precision, for example 12.3456 as
        // "12.346".
        builder.Append(" t=").Append(nowSec.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
        builder.Append(" tw=");
        if (worldEnteredAtSec.HasValue)
        {
            // For example, now 75.5 with world entry at 70.25 gives tw=5.250.
            builder.Append((nowSec - worldEnteredAtSec.Value)
                .ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
        }
        else
        {
            builder.Append('-');
        }

        // A null field array and any null or empty fields are skipped, so no stray spaces appear.
        if (fields != null)
        {
            foreach (var field in fields)
            {
                if (!string.IsNullOrEmpty(field))
                {
                    builder.Append(' ').Append(Clean(field));
                }
            }
        }

        return builder.ToString();
    }

    private static string Clean(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var c in value)
        {
            // Each whitespace or control character becomes one underscore: "Deep Space\n" becomes
            // "Deep_Space_".
            builder.Append(char.IsWhiteSpace(c) || char.IsControl(c) ? '_' : c);
        }

        return builder.ToString();
    }
}
