/*
 * Builds the text and ranking for a ship-systems HUD panel. Hud22SystemsModel.Update combines each
 * descriptor module with the readout's panel state and diagnostics at the same index into a
 * Hud22ModuleRow, then ranks the rows that have issues and derives Summary, Primary, Secondary and
 * MoreCount. Several things carry over between calls: the last revision, the previous temperature,
 * when each issue first appeared, near-limit forecasts and the current primary id. All of it is
 * cleared by Reset or when a different descriptor instance arrives. CargoSegments splits a cargo
 * capacity into at most 12 equal-sized cells for a fill gauge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALRALOR.Network.F2;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.HUD
{
    /// <summary>
    /// One gauge cell: its share of capacity and a fill fraction clamped to 0..1.
    /// </summary>
    public readonly struct Hud22CargoCell
    {
        public readonly double CapacityScu;
        public readonly double FillFraction;
        public Hud22CargoCell(double capacityScu, double fillFraction) { CapacityScu = capacityScu; FillFraction = fillFraction; }
    }
    public sealed class Hud22ModuleRow
    {
        public int Index;
        public string Id;
        public string Name;
        public string OutputTag;
        public string OutputText;
        public string Causes;
        public string Recovery;
        public string NearText;
        public string Detail;
        /// <summary>
        /// int.MaxValue means no issue; rows keep it when there is no readout, so they never enter
        /// the ranked issue list.
        /// </summary>
        public int Priority = int.MaxValue;
        public string RecoveryLayoutText = "";
        public string DetailLayoutText = "";
        public F2ModuleMiniPanelState Panel;
        public F2ModuleObservation Observation;
        public bool IsStale;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the bar shows when repair is required, or when the
        /// square is not red (or the module is stopped) and integrity is low, the bar is red, or no
        /// cause bits are set.
        /// </summary>
        public bool ShowBar => Panel is not null
            && (Panel.Action is F2PanelAction.RequiresRepair
            || (Panel.Square != F2PanelColor.Red || Panel.Action == F2PanelAction.Stopped)
            && (Panel.LowIntegrity || Panel.Bar == F2PanelColor.Red || (Observation?.Causes ?? 0) == 0));
        public bool CanRestart => !IsStale && (Panel?.IsButton ?? false);
        public string ActionText => Panel is null ? "NO DATA" : Action(Panel);
        static string Action(F2ModuleMiniPanelState p)
        {
            // Both suffixes are empty when their values are null; Cooldown with RestartPercent 40
            // and SecondsLeft 5 gives "RETRY 40% · 5s".
            string pct = p.RestartPercent is { } rp ? " " + rp + "%" : "";
            string sec = p.SecondsLeft is { } s ? " · " + s + "s" : "";
            return p.Action switch
            {
                F2PanelAction.CoolResume => "COOL TO ≤" + (p.ThresholdK is { } cv ? Hud22SystemsModel.Number(cv) : "—") + " K",
                F2PanelAction.WarmResume => "WARM TO ≥" + (p.ThresholdK is { } wv ? Hud22SystemsModel.Number(wv) : "—") + " K",
                F2PanelAction.Enable => "RESTART" + pct,
                F2PanelAction.Started => "RESTART" + pct + sec,
                F2PanelAction.Starting => "STARTING",
                F2PanelAction.Boot => "STARTING" + sec,
                F2PanelAction.Failed => "FAILED TO START",
                F2PanelAction.Cooldown => "RETRY" + pct + sec,
                F2PanelAction.Running => "RUNNING",
                F2PanelAction.RequiresRepair => "REQUIRES REPAIR",
                _ => ""
            };
        }
        /// <summary>
        /// Alternates the status word and the cause list every period seconds. With period 1,
        /// seconds 2.5 gives slot 2 (even), so the message shows; 3.5 shows the causes. With no
        /// causes, the message always shows.
        /// </summary>
        public string Diagnostic(double seconds, double period)
        {
            if (Panel is null) return "NO DATA";
            if (Panel.Diagnostic == F2PanelDiagnostic.None) return Causes;
            string message = Panel.Diagnostic == F2PanelDiagnostic.Inoperable ? "INOPERABLE" : "FAILURE";
            return Causes.Length <= 0 || ((long)(seconds / period) & 1L) == 0L ? message : Causes;
        }
    }
    public sealed class Hud22SystemsModel
    {
        /// <summary>
        /// primaryId keeps the previous leader first among equal priorities; previousTemperature is
        /// the baseline for judging the temperature trend.
        /// </summary>
        string primaryId; double? previousTemperature;
        F2ShipDescriptorProto descriptor;
        public IReadOnlyList<Hud22ModuleRow> Rows { get; private set; } = Array.Empty<Hud22ModuleRow>();
        public string Summary { get; private set; } = "NO DATA";
        public string Primary { get; private set; } = "";
        public string Secondary { get; private set; } = "";
        public int MoreCount { get; private set; }
        public Hud22ModuleRow PrimaryRow { get; private set; }
        /// <summary>
        /// appeared holds the time each module id first became an issue, used as an ordering
        /// tie-break; near holds the last forecast text per module, kept across updates.
        /// </summary>
        readonly Dictionary<string, double> appeared = new(); readonly Dictionary<string, string> near = new();
        int revision = -1;
        public void Reset() { revision = -1; primaryId = null; previousTemperature = null; appeared.Clear(); near.Clear(); }
        public void Update(F2ShipReadoutModel model, double now)
        {
            // Repeated calls for the same revision and descriptor instance do nothing, so timing
            // and forecast state is not disturbed.
            if (revision == model.Revision && ReferenceEquals(descriptor, model.Descriptor)) return;
            // A new descriptor instance clears all state tied to the old one before rows are
            // rebuilt.
            if (!ReferenceEquals(descriptor, model.Descriptor)) { Reset(); descriptor = model.Descriptor; }
            revision = model.Revision; var rows = new List<Hud22ModuleRow>();
            var readout = model.Readout; double? temperature = (double?)readout?.TemperatureK;
            if (descriptor is not null)
                for (int i = 0; i < descriptor.Modules.Count; i++)
                {
                    var module = descriptor.Modules[i];
                    var row = new Hud22ModuleRow
                    {
                        Index = i, Id = module.Id, Name = F2ModuleDisplayNames.Name(descriptor, i),
                        OutputTag = descriptor.Generator is { Present: true } generator && generator.ModuleIndex == (uint)i ? "CAPACITY" : "OUTPUT",
                        OutputText = "—", Causes = "", Recovery = "", NearText = "", Detail = "NO DATA",
                        IsStale = model.State != F2ReadoutState.Current
                    };
                    row.DetailLayoutText = BandDetails(module.Bands);
                    if (module.Bands is { } layoutBands)
                        row.RecoveryLayoutText = "WARM TO ≥" + Number(layoutBands.WorkLowK) + " K\nCOOL TO ≤" + Number(layoutBands.WorkHighK) + " K";
                    if (readout is not null)
                    {
                        // Panels and diagnostics are read at descriptor index i, so the readout
                        // lists must be at least as long as descriptor.Modules.
                        row.Panel = readout.Modules[i]; row.Observation = readout.Diagnostics[i];
                        var o = row.Observation;
                        row.OutputText = o.HasRequest || row.OutputTag == "CAPACITY" ? double.IsNaN(o.OutputRatio) ? "—"
                            : F2ShipReadoutModel.Percent(o.OutputRatio) : "IDLE";
                        // Bit k of Causes maps to table entry k+2 across 16 bits; Causes 0b101
                        // selects entries 2 and 4.
                        var causes = Enumerable.Range(2, 16).Where(c => (o.Causes & (1 << (c - 2))) != 0)
                            .Select(c => F2ModulePanelBinding.Reason(F2LimitReasonCodes.Table[c], row.Panel.Cause)).ToArray();
                        string allCauses = string.Join(" · ", causes.Distinct());
                        // The short cause list drops "POWER LIMITED", but allCauses keeps it for
                        // the detail text.
                        row.Causes = string.Join(" · ", causes.Where(c => c != "POWER LIMITED").Distinct());
                        var b = module.Bands;
                        if (b is not null)
                        {
                            if ((o.Causes & (F2HudCodec.Cause("hot-derating") | F2HudCodec.Cause("critical-hot-stop"))) != 0) row.Recovery = "COOL TO ≤" + Number(b.WorkHighK) + " K";
                            // This runs after the hot check, so if both hot and cold bits are set,
                            // the warm instruction wins.
                            if ((o.Causes & (F2HudCodec.Cause("cold-derating") | F2HudCodec.Cause("critical-cold-stop"))) != 0) row.Recovery = "WARM TO ≥" + Number(b.WorkLowK) + " K";
                            // The heat limit moves to the critical band when the readout flags
                            // critical-high.
                            double hot = (readout.Flags & F2ReadoutFlags.CriticalHigh) != 0 ? b.CriticalHighK : b.WorkHighK;
                            // Forecasts change only on current readouts with a request and two
                            // known temperatures. A rising temperature checks heat and a falling
                            // one checks cold, while an equal one keeps the old text. With the
                            // limit at 350 K and 343 K rising, the text reads "NEAR HEAT LIMIT · 7
                            // K TO LIMIT".
                            if (model.State == F2ReadoutState.Current && o.HasRequest && previousTemperature is { } prev && temperature is { } t)
                            {
                                if (t > prev) near[row.Id] = hot > t && hot - t <= 10 ? "NEAR HEAT LIMIT · " + Number(hot - t) + " K TO LIMIT" : "";
                                else if (t < prev) near[row.Id] = t > b.WorkLowK && t - b.WorkLowK <= 10 ? "NEAR COLD LIMIT · " + Number(t - b.WorkLowK) + " K TO LIMIT" : "";
                            }
                            // Without a request, any stored forecast is dropped so it does not
                            // linger.
                            if (!o.HasRequest) near.Remove(row.Id);
                            if (near.TryGetValue(row.Id, out var forecast)) row.NearText = forecast;
                            row.Detail = row.DetailLayoutText;
                        }
                        else row.Detail = "TEMPERATURE BANDS UNKNOWN";
                        row.Detail = row.Detail + "\n" + (row.Panel.Bar == F2PanelColor.Red ? "FAILURE RISK " : "INTEGRITY ") + row.Panel.BarPercent + "%\n"
                            + row.OutputTag + " " + row.OutputText + " · THERMAL LIMIT " + (double.IsNaN(o.ThermalRatio) ? "—" : F2ShipReadoutModel.Percent(o.ThermalRatio)) + "\n" + allCauses
                            + (row.Panel.SecondsLeft is { } cooldown ? "\nCOOLDOWN " + cooldown + "s" : "");
                        if (row.OutputTag == "CAPACITY") row.Detail += "\nGENERATOR LOAD —";
                        bool critical = (o.Causes & (F2HudCodec.Cause("critical-hot-stop") | F2HudCodec.Cause("critical-cold-stop"))) != 0;
                        // Supported means the requested output falls short of full while some
                        // present channel targets this module.
                        bool supported = o.HasRequest && o.OutputRatio < 1 && descriptor.Channels.Any(c => c.Present && c.ModuleIndex == (uint)i);
                        // Ladder: 0 critical stop or supported shortfall, 1 offline square, 2 red
                        // bar or zero integrity, 3 other shortfall, 4 near limit, 5 critical
                        // integrity, 6 low integrity.
                        row.Priority = critical || supported ? 0 : row.Panel.Square == F2PanelColor.Red ? 1
                            : row.Panel.Bar == F2PanelColor.Red || row.Panel.BarPercent == 0 ? 2 : o.HasRequest && o.OutputRatio < 1 ? 3
                            : row.NearText.Length > 0 ? 4 : o.CriticalIntegrity ? 5 : row.Panel.LowIntegrity ? 6 : int.MaxValue;
                    }
                    rows.Add(row);
                }
            // Stale readouts do not move the trend baseline.
            if (model.State == F2ReadoutState.Current) previousTemperature = temperature;
            Rows = rows; MoreCount = 0; Primary = Secondary = ""; PrimaryRow = null;
            // Without a readout, the rows carry no issues, and timing and primary state are
            // cleared.
            if (readout is null) { Summary = "NO DATA"; appeared.Clear(); primaryId = null; return; }
            var issues = rows.Where(r => r.Priority < int.MaxValue).ToList();
            var keys = new HashSet<string>(issues.Select(r => r.Id));
            // Ids that are no longer issues are pruned, so an issue that clears and returns gets a
            // fresh appearance time.
            foreach (string key in appeared.Keys.Where(k => !keys.Contains(k)).ToArray()) appeared.Remove(key);
            foreach (var row in issues) if (!appeared.ContainsKey(row.Id)) appeared[row.Id] = now;
            // Order: priority, then the previous primary (to avoid flicker), then earliest
            // appearance, then ordinal id for a stable result.
            issues = issues.OrderBy(r => r.Priority).ThenBy(r => r.Id == primaryId ? 0 : 1).ThenBy(r => appeared[r.Id]).ThenBy(r => r.Id, StringComparer.Ordinal).ToList();
            Summary = model.State == F2ReadoutState.Stale ? "STALE" : issues.Count == 0 ? "READY" : "ATTENTION";
            // MoreCount counts issues beyond the two shown; 5 issues give 3.
            if (issues.Count > 0) { PrimaryRow = issues[0]; primaryId = PrimaryRow.Id; Primary = SummaryText(PrimaryRow); if (issues.Count > 1) Secondary = SummaryText(issues[1]); MoreCount = Math.Max(0, issues.Count - 2); }
            else primaryId = null;
        }
        static string BandDetails(F2DescriptorBandsProto bands)
            => bands is null ? "TEMPERATURE BANDS UNKNOWN"
                : "CRITICAL LOW " + Number(bands.CriticalLowK) + " K · WORK LOW " + Number(bands.WorkLowK) + " K\nWORK HIGH " + Number(bands.WorkHighK) + " K · CRITICAL HIGH " + Number(bands.CriticalHighK) + " K\nRESTART ≥" + Number(bands.RestartColdK) + " K / ≤" + Number(bands.RestartHotK) + " K";
        static string SummaryText(Hud22ModuleRow row)
        {
            // The branches follow the priority ladder: offline first, then integrity for priority
            // 2, then output shortfall, then the forecast, with integrity as the fallback.
            string cause = row.Panel.Square == F2PanelColor.Red ? "OFFLINE · " + row.Causes
                : row.Priority == 2 ? (row.Panel.Bar == F2PanelColor.Red ? "FAILURE RISK " : "INTEGRITY ") + row.Panel.BarPercent + "%"
                : row.Observation.HasRequest && row.Observation.OutputRatio < 1 ? row.OutputTag + " " + row.OutputText + (row.Causes.Length > 0 ? " · " + row.Causes : "")
                : row.NearText.Length > 0 ? row.NearText : "INTEGRITY " + row.Panel.BarPercent + "%";
            return row.Name + " · " + cause;
        }
        /// <summary>
        /// At most one decimal place with the invariant culture: 300 gives "300" and 4.5 gives
        /// "4.5".
        /// </summary>
        public static string Number(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
        /// <summary>
        /// Same segmentation, returning only the fill fractions.
        /// </summary>
        public static double[] CargoCells(double amount, double capacity) => CargoSegments(amount, capacity).Select(cell => cell.FillFraction).ToArray();
        public static Hud22CargoCell[] CargoSegments(double amount, double capacity)
        {
            // Returns no cells for a non-positive, NaN or infinite capacity, or a NaN amount.
            if (!(capacity > 0) || double.IsInfinity(capacity) || double.IsNaN(amount)) return Array.Empty<Hud22CargoCell>();
            double scale = 1d;
            while (Math.Ceiling(capacity / scale) > 12) scale *= 2;
            var cells = new Hud22CargoCell[(int)Math.Ceiling(capacity / scale)];
            for (int i = 0; i < cells.Length; i++)
            {
                double cellCapacity = Math.Min(scale, capacity - i * scale);
                // Each cell fills from the amount above its start. With amount 10 and cell size 4,
                // the fills are 1, 1, 0.5, then 0 for the rest.
                cells[i] = new Hud22CargoCell(cellCapacity, Math.Max(0, Math.Min(1, (amount - i * scale) / cellCapacity)));
            }
            return cells;
        }
    }
}
