/*
 * Turns server transition events for one ship into journal entries and supplies HUD text helpers
 * for braking, low reserves, module panels and station services. Bind fixes the control context,
 * Accept queues events whose envelope matches it, and Advance or DescriptorReady trigger Flush,
 * which publishes entries through the Published event. Flush drops events already covered by the
 * per-ship last sequence, emits a gap marker when sequences jump, and silently consumes events
 * that fail its checks. When requireReadout is set, events wait until a fresh readout's tick
 * reaches them.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text;
using ALRALOR.Shared.PowerThermal.Flight; using ALRALOR.Shared.Proto;
namespace ALRALOR.Network.F2;
/// <summary>
/// Accept and Flush do nothing until Bind has set a context, because a null context fails the
/// triple match and Flush returns early.
/// </summary>
public sealed class F2TransitionJournal
{
    /// <summary>
    /// When true, queued events are released only once the applied readout's tick reaches them, and
    /// events at or before the baseline tick are consumed without being published.
    /// </summary>
    private readonly bool requireReadout;
    private bool fresh;
    /// <summary>
    /// Tick of the first fresh readout after a stale period; it is set only on the stale-to-fresh
    /// transition.
    /// </summary>
    private ulong baselineTick;
    private F2ShipReadout applied;
    public F2TransitionJournal(bool requireReadout = false) { this.requireReadout = requireReadout; }
    public void Advance(F2ShipReadout readout, bool isFresh, F2ShipDescriptorProto descriptor)
    {
        // A stale or missing readout drops the queue and the applied readout, so the next fresh
        // readout starts a new baseline.
        if (!isFresh || readout == null) { waiting.Clear(); fresh = false; applied = null; return; }
        if (!fresh) { waiting.Clear(); baselineTick = readout.Tick; }
        fresh = true; applied = readout; Flush(descriptor);
    }
    public event Action<F2JournalEntry> Published;
    private ControlContextProto context;
    /// <summary>
    /// Highest consumed sequence per ship; a missing key reads as 0, so an event with sequence 0 is
    /// never published.
    /// </summary>
    private readonly Dictionary<string, ulong> last = new(StringComparer.Ordinal);
    private readonly List<F2TransitionEventProto> waiting = new();
    public void Bind(ControlContextProto next)
    {
        // Numbering in last survives a change of version or ship within one session and is reset
        // only when the session generation changes.
        if (FleetPreparationState.SameContext(context, next)) return;
        waiting.Clear(); fresh = false; applied = null; if (context?.SessionGeneration != next?.SessionGeneration) last.Clear(); context = next?.Clone(); waiting.Clear();
    }
    public void Accept(ControlContextProto envelope, F2TransitionEventsProto batch, F2ShipDescriptorProto descriptor)
    {
        // Session generation, version and ship must all match the bound context, and the batch
        // must name the same ship.
        if (!SameTriple(context, envelope) || batch.ShipInstanceId != context.ShipInstanceId) return;
        // With requireReadout and no fresh readout, events are not queued, but last advances to
        // their highest sequence so they can never be published later.
        if (requireReadout && !fresh)
        {
            foreach (F2TransitionEventProto e in batch.Events)
            {
                last.TryGetValue(context.ShipInstanceId, out ulong a);
                last[context.ShipInstanceId] = Math.Max(a, e.Sequence);
            }
            return;
        }
        // One event above the bound rejects the whole batch.
        if (batch.Events.Any(e => e.ServerTick > 281474976710654ul)) return;
        waiting.AddRange(batch.Events.Select(e => e.Clone()));
        while (waiting.Count > 256) waiting.RemoveAt(0);
        // Without a descriptor the events stay queued until DescriptorReady or Advance flushes
        // them.
        if (descriptor != null) Flush(descriptor);
    }
    private static bool SameTriple(ControlContextProto left, ControlContextProto right)
        => left != null && right != null && left.SessionGeneration == right.SessionGeneration &&
           left.Version == right.Version && left.ShipInstanceId == right.ShipInstanceId;
    public void DescriptorReady(F2ShipDescriptorProto descriptor) { if (descriptor != null) Flush(descriptor); }
    private void Flush(F2ShipDescriptorProto descriptor)
    {
        if (context == null) return;
        // Events with a later tick than the applied readout stay in waiting for a later flush.
        F2TransitionEventProto[] ready = waiting.Where(r => !requireReadout || (applied != null && r.ServerTick <= applied.Tick)).ToArray();
        foreach (F2TransitionEventProto e in ready)
        {
            last.TryGetValue(context.ShipInstanceId, out ulong previous);
            // Skipped events still sit in ready, so they are removed from waiting below.
            if (e.Sequence <= previous) continue;
            if (requireReadout && (e.ServerTick <= baselineTick || (e.HasModuleIndex && e.ModuleIndex >= applied.Modules.Length))) { last[context.ShipInstanceId] = e.Sequence; continue; }
            // Previous 5 and incoming 8 publish a gap entry carrying sequence 5 before the event
            // itself.
            if (e.Sequence > previous && e.Sequence > previous + 1) Published?.Invoke(new F2JournalEntry { Ship = context.ShipInstanceId, Sequence = previous, Tick = e.ServerTick, Text = "Some events were not received", Gap = true });
            if (e.Kind == F2TransitionKindProto.F2TransitionKindOutputChanged)
            {
                F2ModuleObservation packet = fresh && applied != null && e.HasModuleIndex && e.ModuleIndex < applied.Diagnostics.Length ? applied.Diagnostics[(int)e.ModuleIndex] : null;
                // Example: diagnostics 0.50 and event 0.505 publish; 0.52 is consumed silently.
                // With no fresh readout the packet is null and every output event is consumed.
                bool matchingOutput = packet != null && packet.HasRequest && packet.Causes != 0 && packet.OutputRatio >= 0 && packet.OutputRatio < 1 && e.Value >= 0 && e.Value < 1 && Math.Abs(packet.OutputRatio - e.Value) <= .011;
                if (!matchingOutput) { last[context.ShipInstanceId] = e.Sequence; continue; }
            }
            // A stop event is shown only if the readout panel for that module is red.
            if (requireReadout && e.HasModuleIndex && e.ModuleIndex < applied.Modules.Length && e.Kind == F2TransitionKindProto.F2TransitionKindModuleStopped && applied.Modules[(int)e.ModuleIndex].Square != F2PanelColor.Red) { last[context.ShipInstanceId] = e.Sequence; continue; }
            // Text reads module name, kind label, then reason; an undecodable-to-descriptor
            // reason, or any non-empty reason with a null descriptor, becomes UNKNOWN.
            string module = descriptor != null && e.HasModuleIndex && e.ModuleIndex < descriptor.Modules.Count ? F2ModulePanelBinding.ModuleName(descriptor, (int)e.ModuleIndex) + " · " : "", reason = Encoding.UTF8.GetString(e.Reason.ToByteArray()), code = reason.Length == 0 ? "" : descriptor != null && descriptor.ReasonCodes.Contains(reason) ? F2ModulePanelBinding.Reason(reason) : "UNKNOWN", text = module + KindText((int)e.Kind) + (code.Length > 0 ? " · " + code : "");
            if (e.Kind == F2TransitionKindProto.F2TransitionKindOutputChanged) text += " " + F2ShipReadoutModel.Percent(e.Value);
            Published?.Invoke(new F2JournalEntry { Ship = context.ShipInstanceId, Sequence = e.Sequence, Tick = e.ServerTick, Text = text, Kind = (int)e.Kind });
            last[context.ShipInstanceId] = e.Sequence;
        }
        // Removal happens after the loop because ready is a separate array.
        foreach (F2TransitionEventProto e in ready) waiting.Remove(e);
    }
    public static string KindText(int kind)
    {
        string[] values = { "F2 EVENT", "LIMIT STARTED", "LIMIT CHANGED", "LIMIT CLEARED", "PROTECTION STARTED", "PROTECTION CLEARED", "MODULE STOPPED", "MODULE STARTED", "RESTART RESULT", "FUEL EMPTY", "ENERGY EMPTY", "OUTPUT", "NEAR HEAT LIMIT", "NEAR COLD LIMIT", "INTEGRITY BELOW 10%", "INTEGRITY BELOW 5%", "INTEGRITY 0%", "FIRST FAILURE" };
        // Negative or unknown kinds fall back to the generic label.
        return kind < 0 || kind >= values.Length ? values[0] : values[kind];
    }
}
public static class F2BrakeAvailability
{
    public static float Current(F2FlightSchedule schedule, ulong tick) => schedule == null ? 0 : schedule.AvailabilityAt(tick, 1);
    /// <summary>
    /// The negated comparison also maps NaN to 0.
    /// </summary>
    public static float Acceleration(float nominal, F2FlightSchedule schedule, ulong tick) => !(nominal > 0) || float.IsInfinity(nominal) ? 0 : nominal * Current(schedule, tick);
    public static string Text(F2FlightSchedule schedule, ulong tick, string reason)
    {
        if (schedule == null) return "BRAKING —";
        float value = Current(schedule, tick);
        // Full availability returns an empty string so no brake notice is shown.
        return value <= 0 ? "BRAKE UNAVAILABLE" : value < 1 ? "BRAKING WEAKER" + (string.IsNullOrEmpty(reason) ? "" : " · " + F2ServiceClientState.Reason(reason).ToUpperInvariant()) : "";
    }
}
public sealed class F2LowReserveTransitions
{
    private bool seen; private bool fuel, energy;
    public void Reset() { seen = false; fuel = energy = false; }
    /// <summary>
    /// Bit 1 is fuel, bit 2 energy, and each bit is set only on a false-to-true edge, never on the
    /// first call; false,false then true,false returns 1, then true,true returns 2.
    /// </summary>
    public int Observe(bool fuelLow, bool energyLow)
    {
        int out_ = seen && fuelLow && !fuel ? 1 : 0;
        out_ |= seen && energyLow && !energy ? 2 : 0;
        seen = true; fuel = fuelLow; energy = energyLow;
        return out_;
    }
}
public sealed class F2ModulePanelBinding
{
    private F2ShipReadoutModel model; private readonly HashSet<int> pending = new();
    private readonly Dictionary<int, string> outcomes = new(); private int revision = -1;
    /// <summary>
    /// A new revision discards pending restarts and stored outcomes.
    /// </summary>
    public void Update(F2ShipReadoutModel next) { if (next.Revision != revision) { pending.Clear(); outcomes.Clear(); revision = next.Revision; } model = next; }
    public bool TryRestart(string module, out int index)
    {
        index = -1; if (model?.State != F2ReadoutState.Ready) return false;
        for (int i = 0; i < model.Descriptor.Modules.Count; ++i) if (model.Descriptor.Modules[i].Id == module) { index = i; break; }
        // Unknown id, out-of-range index, a non-button panel or an already pending restart
        // refuses; success marks the module pending until Result.
        if (index < 0 || index >= model.Readout.Modules.Length || !model.Readout.Modules[index].IsButton || pending.Contains(index)) return false;
        pending.Add(index); return true;
    }
    public void Result(int index, string code) { pending.Remove(index); outcomes[index] = code; }
    /// <summary>
    /// The button is disabled while a restart is pending or the readout is not ready.
    /// </summary>
    public F2ModuleMiniPanelState Panel(int index) { var state = F2AppliedPanelProjection.Copy(model.Readout.Modules[index]); if (pending.Contains(index) || model.State != F2ReadoutState.Ready) state.IsButton = false; return state; }
    public string Detail(int index, F2FlightScheduleIngest flight) => Detail(index, flight.Schedule, flight.LastSnapshotTick);
    public string Detail(int index, F2FlightSchedule schedule, ulong tick)
    {
        // A stored restart outcome replaces the diagnostic text until the next revision.
        if (outcomes.TryGetValue(index, out string outcome)) return outcome.ToUpperInvariant();
        F2ModuleObservation item = model.Readout.Diagnostics[index];
        // Bit k maps to Table[k+2]; causes 0b101 list Table[2] and Table[4].
        string causes = string.Join(" · ", Enumerable.Range(2, 16).Where(i => (item.Causes & (1 << (i - 2))) != 0).Select(i => Reason(F2LimitReasonCodes.Table[i], model.Readout.Modules[index].Cause)));
        string output = !item.HasRequest ? "IDLE" : double.IsNaN(item.OutputRatio) ? "—" : F2ShipReadoutModel.Percent(item.OutputRatio);
        return causes + (causes.Length > 0 ? " · " : "") + "OUTPUT " + output;
    }
    public double? Output(int index, F2FlightScheduleIngest flight)
    { F2ModuleObservation value = model?.Readout?.Diagnostics[index]; return value != null && value.HasRequest && !double.IsNaN(value.OutputRatio) ? value.OutputRatio : null; }
    public static string ModuleName(F2ShipDescriptorProto descriptor, int index) => F2ModuleDisplayNames.Name(descriptor, index);
    /// <summary>
    /// Durability failures are refined by cause, other reasons pass through.
    /// </summary>
    public static string Reason(string reason, F2DurabilityCause cause) => reason != "durability-failure" ? Reason(reason) : cause == F2DurabilityCause.Damage ? "DAMAGE" : cause == F2DurabilityCause.Wear ? "WEAR" : Reason(reason);
    public static string Reason(string reason) => reason switch { null or "" or "idle" => "", "cold-derating" => "COLD", "hot-derating" or "critical-hot-stop" => "OVERHEAT", "critical-cold-stop" or "ship-cold-protection" or "tank-cold-protection" => "FROZEN", "resource-reserved" or "resource-empty" => "NO FUEL", "mode-not-permitted" => "OFF", "power-limited" => "POWER LIMITED", _ => F2ServiceClientState.Reason(reason).ToUpperInvariant() };
}
public static class F2ServiceDirectory
{
    public static string Describe(StationServicesProto services) => services == null ? "No services" : (services.FuelSpecies.Count > 0 ? "Fuel: " + string.Join(", ", services.FuelSpecies) : "Fuel not offered") + (services.ChargeElectric ? " · Charge" : " · Charge not offered") + (services.RepairGeneration > 0 ? " · Repair " + services.RepairSize + "/G" + services.RepairGeneration : " · Repair not offered");
    public static string Nearest(WorldDirectoryProto world, F2ShipDescriptorProto descriptor, bool repair, Func<uint, uint, double?> distance)
    {
        if (world == null || descriptor == null) return "—";
        // Unknown distances sort last, and ties break by sector id then station id.
        var nearest = world.Stations.Where(s => s.Services != null && (repair ? s.Services.RepairGeneration > 0 : descriptor.Resources.Any(r => s.Services.FuelSpecies.Contains(r.Id)))).Select(s => new { station = s, metres = distance(s.SectorId, s.StationId) }).OrderBy(x => x.metres ?? double.MaxValue).ThenBy(x => x.station.SectorId).ThenBy(x => x.station.StationId).FirstOrDefault();
        // Distance is shown in kilometres with one decimal, so 12345 m reads 12.3 km.
        return nearest == null ? "No compatible service in this world" : (nearest.station.NameByLocale.TryGetValue("en", out string name) ? name : "Station " + nearest.station.StationId) + (nearest.metres == null ? " · distance unknown" : " · " + (nearest.metres.Value / 1000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " km");
    }
}
