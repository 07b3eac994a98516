/*
 * Builds per-module HUD rows and an attention summary from a ship readout and its descriptor.
 * Update rebuilds the rows only when the readout revision or the descriptor object changes, and it
 * resets tracked state when the descriptor is swapped. Each row gets output, cause, recovery and
 * near-limit text plus a priority. Rows with a finite priority are sorted, and the first two
 * become Primary and Secondary. First-seen times, near-limit notes, the last primary id and the
 * last Ready temperature carry over between calls to keep ordering and trend detection stable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALRALOR.Network.F2;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.HUD;

public sealed class Hud22SystemsModel
{
    public IReadOnlyList<Hud22ModuleRow> Rows { get; private set; } = Array.Empty<Hud22ModuleRow>();
    public string Summary { get; private set; } = "NO DATA";
    public string Primary { get; private set; } = "";
    public string Secondary { get; private set; } = "";
    public int MoreCount { get; private set; }
    public Hud22ModuleRow? PrimaryRow { get; private set; }
    /// <summary>
    /// Maps a module id to the time it first entered the attention list, which serves as a sort
    /// tiebreak. Entries are dropped once the module leaves the list.
    /// </summary>
    private readonly Dictionary<string, double> appeared = new();
    /// <summary>
    /// Holds the last near-limit note for each module id so the note survives updates in which the
    /// temperature is unchanged.
    /// </summary>
    private readonly Dictionary<string, string> near = new();
    /// <summary>
    /// -1 makes the next Update rebuild, unless the readout revision is itself -1.
    /// </summary>
    private int revision = -1;
    private string? primaryId;
    private double? previousTemperature;
    private F2ShipDescriptorProto? descriptor;

    public void Reset()
    {
        revision = -1;
        primaryId = null;
        previousTemperature = null;
        appeared.Clear();
        near.Clear();
    }

    public void Update(F2ShipReadoutModel model, double now)
    {
        // The descriptor is compared by reference, so a new but equal descriptor object still
        // triggers a full reset.
        if (revision == model.Revision && ReferenceEquals(descriptor, model.Descriptor))
        {
            return;
        }
        if (!ReferenceEquals(descriptor, model.Descriptor))
        {
            Reset();
            descriptor = model.Descriptor;
        }
        revision = model.Revision;
        var next = new List<Hud22ModuleRow>();
        var ship = model.Readout;
        var temperature = ship?.TemperatureK is { } value ? (double?)value : null;
        if (descriptor is not null)
        {
            for (var i = 0; i < descriptor.Modules.Count; i++)
            {
                var module = descriptor.Modules[i];
                // OutputTag is CAPACITY only for the module the descriptor names as its present
                // generator. Every row is marked stale whenever the readout state is not Ready.
                var row = new Hud22ModuleRow
                {
                    Index = i,
                    Id = module.Id,
                    Name = F2ModuleDisplayNames.Name(descriptor, i),
                    OutputTag = descriptor.Generator?.Present == true && descriptor.Generator.ModuleIndex == (uint)i ? "CAPACITY" : "OUTPUT",
                    OutputText = "—",
                    Causes = "",
                    Recovery = "",
                    NearText = "",
                    Detail = "NO DATA",
                    IsStale = model.State != F2ReadoutState.Ready,
                    DetailLayoutText = BandDetails(module.Bands)
                };
                if (module.Bands != null)
                {
                    // Lists both recovery directions, whatever the current causes are.
                    row.RecoveryLayoutText = "WARM TO ≥" + Number(module.Bands.WorkLowK) + " K\nCOOL TO ≤" + Number(module.Bands.WorkHighK) + " K";
                }
                if (ship is not null)
                {
                    // Panels and diagnostics are read at the descriptor's module index i.
                    row.Panel = ship.Modules[i];
                    var observation = ship.Diagnostics[i];
                    row.Observation = observation;
                    // Shows IDLE when the module has no request, unless it is the generator. A NaN
                    // ratio shows a dash.
                    row.OutputText = observation.HasRequest || row.OutputTag == "CAPACITY"
                        ? (double.IsNaN(observation.OutputRatio) ? "—" : F2ShipReadoutModel.Percent(observation.OutputRatio))
                        : "IDLE";
                    // Bits 0 to 15 of Causes map to table entries 2 to 17. For example, bit 3
                    // selects Table[5]. Detail gets the full list, while row.Causes leaves out
                    // POWER LIMITED.
                    var names = Enumerable.Range(2, 16)
                        .Where(c => (observation.Causes & (1 << (c - 2))) != 0)
                        .Select(c => F2ModulePanelBinding.Reason(F2LimitReasonCodes.Table[c], row.Panel.Cause));
                    var causes = string.Join(" · ", names.Distinct());
                    row.Causes = string.Join(" · ", names.Distinct().Where(c => c != "POWER LIMITED"));
                    if (module.Bands is { } bands)
                    {
                        if ((observation.Causes & (F2HudCodec.Cause("hot-derating") | F2HudCodec.Cause("critical-hot-stop"))) != 0)
                        {
                            row.Recovery = "COOL TO ≤" + Number(bands.WorkHighK) + " K";
                        }
                        // If both hot and cold bits are set, the cold hint wins because it is
                        // assigned last.
                        if ((observation.Causes & (F2HudCodec.Cause("cold-derating") | F2HudCodec.Cause("critical-cold-stop"))) != 0)
                        {
                            row.Recovery = "WARM TO ≥" + Number(bands.WorkLowK) + " K";
                        }
                        // With MilitaryHotOverride, the heat limit moves from the work band to the
                        // critical band.
                        var high = (ship.Flags & F2ReadoutFlags.MilitaryHotOverride) != 0 ? bands.CriticalHighK : bands.WorkHighK;
                        // The trend needs a Ready readout, an active request, and both this
                        // temperature and the previous Ready one. Rising checks the heat limit and
                        // falling checks the cold limit. An unchanged temperature keeps the stored
                        // note.
                        if (model.State == F2ReadoutState.Ready && observation.HasRequest && previousTemperature is { } previous && temperature is { } current)
                        {
                            if (current > previous)
                            {
                                // Example: high=350 and current=343 give "NEAR HEAT LIMIT · 7 K TO
                                // LIMIT". At 338 the gap is 12, so an empty note is stored.
                                near[module.Id] = high > current && high - current <= 10
                                    ? "NEAR HEAT LIMIT · " + Number(high - current) + " K TO LIMIT"
                                    : "";
                            }
                            else if (current < previous)
                            {
                                near[module.Id] = current > bands.WorkLowK && current - bands.WorkLowK <= 10
                                    ? "NEAR COLD LIMIT · " + Number(current - bands.WorkLowK) + " K TO LIMIT"
                                    : "";
                            }
                        }
                        if (!observation.HasRequest)
                        {
                            // Without a request the note is discarded, so trend notes only apply
                            // to working modules.
                            near.Remove(module.Id);
                        }
                        if (near.TryGetValue(module.Id, out var note))
                        {
                            row.NearText = note;
                        }
                        row.Detail = row.DetailLayoutText;
                    }
                    else
                    {
                        row.Detail = "TEMPERATURE BANDS UNKNOWN";
                    }
                    // Detail stacks the band text, integrity or failure risk, output with thermal
                    // limit, the full cause list, and a cooldown line when present.
                    row.Detail = row.Detail + "\n"
                        + (row.Panel.Bar == F2PanelColor.Red ? "FAILURE RISK " : "INTEGRITY ") + row.Panel.BarPercent + "%\n"
                        + row.OutputTag + " " + row.OutputText + " · THERMAL LIMIT "
                        + (double.IsNaN(observation.ThermalRatio) ? "—" : F2ShipReadoutModel.Percent(observation.ThermalRatio))
                        + "\n" + causes + (row.Panel.SecondsLeft is { } seconds ? "\nCOOLDOWN " + seconds + "s" : "");
                    if (row.OutputTag == "CAPACITY")
                    {
                        row.Detail += "\nGENERATOR LOAD —";
                    }
                    // The priority ladder runs from 0 (critical stop, or a module on a power
                    // channel running below full output) down to 6 (low integrity). int.MaxValue
                    // means the row needs no attention.
                    var stopped = (observation.Causes & (F2HudCodec.Cause("critical-hot-stop") | F2HudCodec.Cause("critical-cold-stop"))) != 0;
                    var power = observation.HasRequest && observation.OutputRatio < 1 && descriptor.Channels.Any(c => c.Present && c.ModuleIndex == (uint)i);
                    row.Priority = stopped || power ? 0
                        : row.Panel.Square == F2PanelColor.Red ? 1
                        : row.Panel.Bar == F2PanelColor.Red || row.Panel.BarPercent == 0 ? 2
                        : observation.HasRequest && observation.OutputRatio < 1 ? 3
                        : row.NearText.Length > 0 ? 4
                        : observation.CriticalIntegrity ? 5
                        : row.Panel.LowIntegrity ? 6
                        : int.MaxValue;
                }
                next.Add(row);
            }
        }
        if (model.State == F2ReadoutState.Ready)
        {
            // Only Ready temperatures are stored, so the trend always compares against the last
            // Ready value.
            previousTemperature = temperature;
        }
        Rows = next;
        MoreCount = 0;
        Primary = Secondary = "";
        PrimaryRow = null;
        // Rows built from the descriptor are still published without a readout, but attention
        // tracking is cleared.
        if (ship is null)
        {
            Summary = "NO DATA";
            appeared.Clear();
            primaryId = null;
            return;
        }
        var attention = next.Where(r => r.Priority < int.MaxValue).ToList();
        var attentionKeys = new HashSet<string>(attention.Select(r => r.Id));
        // The keys are copied with ToArray first, because removing from the dictionary while
        // enumerating it would throw.
        foreach (var key in appeared.Keys.Where(k => !attentionKeys.Contains(k)).ToArray())
        {
            appeared.Remove(key);
        }
        foreach (var row in attention)
        {
            if (!appeared.ContainsKey(row.Id))
            {
                appeared[row.Id] = now;
            }
        }
        // Sorts by priority first. At equal priority the previous primary stays ahead, then the
        // earliest-appearing row, then the id in ordinal order, which keeps the primary from
        // flickering between frames.
        attention = attention
            .OrderBy(r => r.Priority)
            .ThenBy(r => r.Id == primaryId ? 0 : 1)
            .ThenBy(r => appeared[r.Id])
            .ThenBy(r => r.Id, StringComparer.Ordinal)
            .ToList();
        // STALE overrides the other states. Non-Ready states other than Stale still report READY
        // or ATTENTION.
        Summary = model.State == F2ReadoutState.Stale ? "STALE" : attention.Count == 0 ? "READY" : "ATTENTION";
        if (attention.Count > 0)
        {
            PrimaryRow = attention[0];
            primaryId = PrimaryRow.Id;
            Primary = SummaryText(PrimaryRow);
            if (attention.Count > 1)
            {
                Secondary = SummaryText(attention[1]);
            }
            // For example, five attention rows leave MoreCount at 3.
            MoreCount = Math.Max(0, attention.Count - 2);
        }
        else
        {
            primaryId = null;
        }
    }

    private static string BandDetails(F2DescriptorBandsProto? bands)
        => bands is null ? "TEMPERATURE BANDS UNKNOWN"
        : "CRITICAL LOW " + Number(bands.CriticalLowK) + " K · WORK LOW " + Number(bands.WorkLowK) + " K\nWORK HIGH " + Number(bands.WorkHighK) + " K · CRITICAL HIGH " + Number(bands.CriticalHighK) + " K\nRESTART ≥" + Number(bands.RestartColdK) + " K / ≤" + Number(bands.RestartHotK) + " K";

    private static string SummaryText(Hud22ModuleRow row)
    {
        // Status is chosen in order: offline with its causes, integrity for priority 2, reduced
        // output with causes, the near-limit note, and otherwise integrity.
        var status = row.Panel.Square == F2PanelColor.Red ? "OFFLINE · " + row.Causes
            : row.Priority == 2 ? (row.Panel.Bar == F2PanelColor.Red ? "FAILURE RISK " : "INTEGRITY ") + row.Panel.BarPercent + "%"
            : row.Observation.HasRequest && row.Observation.OutputRatio < 1 ? row.OutputTag + " " + row.OutputText + (row.Causes.Length > 0 ? " · " + row.Causes : "")
            : row.NearText.Length > 0 ? row.NearText
            : "INTEGRITY " + row.Panel.BarPercent + "%";
        return row.Name + " · " + status;
    }

    /// <summary>
    /// Gives at most one decimal in invariant culture. For example, 12.0 gives "12" and 7.5 gives
    /// "7.5".
    /// </summary>
    public static string Number(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns only each cell's fill fraction, in the same order as CargoSegments.
    /// </summary>
    public static double[] CargoCells(double amount, double capacity)
        => CargoSegments(amount, capacity).Select(cell => cell.FillFraction).ToArray();

    public static Hud22CargoCell[] CargoSegments(double amount, double capacity)
    {
        // Rejects zero, negative, NaN or infinite capacity, and a NaN amount, returning no cells.
        if (!(capacity > 0) || double.IsInfinity(capacity) || double.IsNaN(amount))
        {
            return Array.Empty<Hud22CargoCell>();
        }
        var unit = 1d;
        // Doubles the cell size until at most 12 cells remain. For capacity 30, units 1 and 2 give
        // 30 and 15 cells, and unit 4 gives 8 cells.
        while (Math.Ceiling(capacity / unit) > 12)
        {
            unit *= 2;
        }
        var result = new Hud22CargoCell[(int)Math.Ceiling(capacity / unit)];
        for (var index = 0; index < result.Length; index++)
        {
            // The last cell may be partial. With capacity 30 and unit 4 it holds 30 - 28 = 2.
            var top = Math.Min(unit, capacity - index * unit);
            // The fill is clamped to 0 to 1. An amount of 9 with unit 4 gives 1, 1, 0.25 and then
            // zeros, and a negative amount leaves every cell empty.
            result[index] = new Hud22CargoCell(top, Math.Max(0, Math.Min(1, (amount - index * unit) / top)));
        }
        return result;
    }
}
