using System;
using System.Collections.Generic;
using System.Linq;

namespace ALRALOR.Shared.PowerThermal.Flight;

/// <summary>One F2.11 transition as sent to the owner (F2TransitionWire.Event).</summary>
public sealed record F2TransitionRecord
{
    public ulong Sequence { get; init; }
    public ulong Tick { get; init; }
    public F2TransitionKind Kind { get; init; }
    /// <summary>Module ordinal in the descriptor order; null when the transition names no module.</summary>
    public int? ModuleIndex { get; init; }
    public string Reason { get; init; } = "";
    public float Value { get; init; }
}

/// <summary>
/// Producer of F2.11 transitions: compares the readout before and after each committed step and
/// records each changed condition once. The first commit only sets the baseline. Output (OUTPUT)
/// is announced per module in episodes: a limited output with a cause starts an episode after a
/// release of at least <see cref="F2HudPresentationPolicy.StageReturnDwellTicks"/> ticks, a drop to a lower
/// five-point band is announced at once, a rise only after it held for the dwell, and a release
/// announces nothing. Undrained output of a module is coalesced into its latest value. Sequence
/// numbers are given at drain time in tick order.
/// </summary>
public sealed class F2TransitionLog
{
    private sealed class Pending
    {
        public ulong Order;
        public ulong Tick;
        public F2TransitionKind Kind;
        public int? ModuleIndex;
        public string Reason = "";
        public float Value;
    }

    private sealed class OutputEpisode
    {
        public bool Active;
        /// <summary>Tick the last episode ended; null while no episode has ended since the baseline.</summary>
        public ulong? ReleasedAt;
        public int AnnouncedBand;
        public int RiseBand = -1;
        public ulong RiseSince;
        public Pending Queued;
    }

    private readonly List<Pending> pending = new();
    private readonly Dictionary<int, OutputEpisode> outputs = new();
    private readonly Dictionary<int, bool> stopped = new();
    private bool baseline;
    private ulong order;
    /// <summary>Last restart result recorded (a named Tick, like every tick the store holds).</summary>
    private readonly record struct RestartMark(ulong Tick, int Module);
    private RestartMark? lastRestart;

    /// <summary>Last sequence number handed out by <see cref="Drain"/>.</summary>
    public ulong Sequence { get; private set; }

    /// <summary>Transitions recorded and not drained yet.</summary>
    public int Count => pending.Count;

    public void Commit(ulong tick, F2ShipReadout before, F2ShipReadout after, double[] availability, int?[] channelModules, bool emit)
    {
        if (before == null || after == null) throw new ArgumentNullException(before == null ? nameof(before) : nameof(after));
        bool first = !baseline;
        baseline = true;
        // Channels: limiting reasons and module stop/start.
        for (int c = 0; c < 4; c++)
        {
            int? module = c < (channelModules?.Length ?? 0) && channelModules[c] is int m && m >= 0 ? m : null;
            string was = Norm(Reason(before, c)), now = Norm(Reason(after, c));
            if (!first && was != now)
            {
                if (was.Length == 0) Add(tick, F2TransitionKind.LimitStarted, module, now);
                else if (now.Length == 0) Add(tick, F2TransitionKind.LimitCleared, module, was);
                else Add(tick, F2TransitionKind.LimitChanged, module, now);
            }
            if (module is int index && index < after.Modules.Length)
            {
                bool down = after.Modules[index]?.Square == F2PanelColor.Red && availability != null && c < availability.Length && availability[c] <= 0d;
                stopped.TryGetValue(index, out bool wasDown);
                if (!first && down != wasDown) Add(tick, down ? F2TransitionKind.ModuleStopped : F2TransitionKind.ModuleStarted, index, down ? now : "");
                stopped[index] = down;
            }
        }
        if (!first)
        {
            bool protectedBefore = (before.Flags & F2ReadoutFlags.ColdProtection) != 0, protectedNow = (after.Flags & F2ReadoutFlags.ColdProtection) != 0;
            if (protectedBefore != protectedNow)
                Add(tick, protectedNow ? F2TransitionKind.ProtectionStarted : F2TransitionKind.ProtectionCleared, null, "ship-cold-protection");
            for (int r = 0; r < after.FuelKg.Length && r < before.FuelKg.Length; r++)
                if (before.FuelKg[r] > 0f && !(after.FuelKg[r] > 0f)) Add(tick, F2TransitionKind.FuelEmpty, null, "resource-empty", r);
            if (before.ChargeJ > 0f && !(after.ChargeJ > 0f)) Add(tick, F2TransitionKind.ChargeEmpty, null, "");
            // Per-module panel and diagnostic conditions.
            for (int i = 0; i < after.Modules.Length && i < before.Modules.Length; i++)
            {
                var p0 = before.Modules[i]; var p1 = after.Modules[i];
                if (p0 == null || p1 == null) continue;
                if (!p0.LowIntegrity && p1.LowIntegrity) Add(tick, F2TransitionKind.IntegrityLow, i, "");
                if (p0.Bar != F2PanelColor.Red && p1.Bar == F2PanelColor.Red) Add(tick, F2TransitionKind.FirstNegative, i, "");
                if (p0.BarPercent > 0 && p1.BarPercent == 0 && p1.Bar != F2PanelColor.Red) Add(tick, F2TransitionKind.IntegrityZero, i, "");
                var d0 = Diagnostic(before, i); var d1 = Diagnostic(after, i);
                if (d0 == null || d1 == null) continue;
                if (!d0.CriticalIntegrity && d1.CriticalIntegrity) Add(tick, F2TransitionKind.IntegrityCritical, i, "");
                if (d0.NearHeatK == null && d1.NearHeatK is double heat) Add(tick, F2TransitionKind.NearHeatLimit, i, "", (float)heat);
                if (d0.NearColdK == null && d1.NearColdK is double cold) Add(tick, F2TransitionKind.NearColdLimit, i, "", (float)cold);
            }
        }
        for (int i = 0; i < after.Diagnostics.Length; i++) Output(tick, i, after.Diagnostics[i], emit, first);
    }

    /// <summary>
    /// Result of a restart intent for a module (−1 for an unknown module). A repeat for the same
    /// module and tick is not recorded again.
    /// </summary>
    public void Restart(ulong tick, int moduleIndex, F2RestartIntentResult result, string reason = "")
    {
        if (lastRestart is { } last && last.Tick == tick && last.Module == moduleIndex) return;
        lastRestart = new RestartMark(tick, moduleIndex);
        Add(tick, F2TransitionKind.RestartResult, moduleIndex >= 0 ? moduleIndex : null, reason ?? "", (float)result);
    }

    /// <summary>Hands out every pending transition in tick order, numbering them from the last sequence on.</summary>
    public F2TransitionRecord[] Drain()
    {
        var ordered = pending.OrderBy(p => p.Tick).ThenBy(p => p.Order).ToArray();
        pending.Clear();
        foreach (var episode in outputs.Values) episode.Queued = null;
        var result = new F2TransitionRecord[ordered.Length];
        for (int i = 0; i < ordered.Length; i++)
        {
            var p = ordered[i];
            result[i] = new F2TransitionRecord { Sequence = ++Sequence, Tick = p.Tick, Kind = p.Kind, ModuleIndex = p.ModuleIndex, Reason = p.Reason, Value = p.Value };
        }
        return result;
    }

    private void Output(ulong tick, int module, F2ModuleObservation observation, bool emit, bool first)
    {
        if (!outputs.TryGetValue(module, out var episode)) outputs[module] = episode = new OutputEpisode();
        double ratio = observation?.OutputRatio ?? double.NaN;
        bool limited = emit && observation != null && observation.HasRequest && observation.Causes != 0 && ratio >= 0d && ratio < 1d;
        if (!limited)
        {
            if (episode.Active) { episode.Active = false; episode.ReleasedAt = tick; }
            episode.RiseBand = -1;
            return;
        }
        int band = Band(ratio);
        if (!episode.Active)
        {
            episode.Active = true;
            episode.RiseBand = -1;
            // The first observation is the baseline, never an event.
            if (first) { episode.AnnouncedBand = band; return; }
            // A release shorter than the dwell resumes the old episode; only a band change is then reported.
            if (episode.ReleasedAt is not ulong released || tick - released >= F2HudPresentationPolicy.StageReturnDwellTicks)
            {
                Announce(tick, module, episode, band, ratio);
                return;
            }
        }
        if (band < episode.AnnouncedBand) { episode.RiseBand = -1; Announce(tick, module, episode, band, ratio); }
        else if (band > episode.AnnouncedBand)
        {
            if (episode.RiseBand != band) { episode.RiseBand = band; episode.RiseSince = tick; }
            else if (tick - episode.RiseSince >= F2HudPresentationPolicy.StageReturnDwellTicks) { episode.RiseBand = -1; Announce(tick, module, episode, band, ratio); }
        }
        else episode.RiseBand = -1;
    }

    private void Announce(ulong tick, int module, OutputEpisode episode, int band, double ratio)
    {
        episode.AnnouncedBand = band;
        if (episode.Queued != null)
        {
            // Coalesced: the undrained record takes the latest value and tick.
            episode.Queued.Tick = tick; episode.Queued.Value = (float)ratio; episode.Queued.Order = ++order;
            return;
        }
        episode.Queued = Add(tick, F2TransitionKind.OutputChanged, module, "", (float)ratio);
    }

    private Pending Add(ulong tick, F2TransitionKind kind, int? module, string reason, float value = 0f)
    {
        var item = new Pending { Order = ++order, Tick = tick, Kind = kind, ModuleIndex = module, Reason = reason ?? "", Value = value };
        pending.Add(item);
        return item;
    }

    /// <summary>Five-point output band: 0.26 → 5, 0.40 → 8.</summary>
    private static int Band(double ratio) => (int)System.Math.Floor(ratio * 100d / 5d);
    private static string Reason(F2ShipReadout readout, int channel) => readout.LimitReasons != null && channel < readout.LimitReasons.Length ? readout.LimitReasons[channel] : "";
    private static string Norm(string reason) => string.IsNullOrEmpty(reason) || reason == "idle" ? "" : reason;
    private static F2ModuleObservation Diagnostic(F2ShipReadout readout, int module) => module < readout.Diagnostics.Length ? readout.Diagnostics[module] : null;
}
