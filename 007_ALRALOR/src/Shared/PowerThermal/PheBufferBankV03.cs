/*
 * Models a thermal energy buffer bank: it validates the bank's profile, maps stored energy to
 * temperature and records energy flows into and out of the bank within one time window. Create
 * opens a transaction at a starting energy. Each Transfer returns a new copy with the flow added,
 * after checking the flow against the stock, capacity, port-rate and conductance limits over the
 * window's seconds, and records the flow as ledger entries.
 */
using System;

namespace ALRALOR.Shared.PowerThermal;

using Math = System.Math;

public sealed class BufferTransactionV03
{
    public BufferBankProfileV03? profile { get; set; }
    public double seconds { get; set; }
    /// <summary>
    /// Stock at the start of the transaction; Transfer requires energyJ to equal this plus inputJ
    /// minus outputJ.
    /// </summary>
    public double originalEnergyJ { get; set; }
    public double energyJ { get; set; }
    public double inputJ { get; set; }
    public double outputJ { get; set; }
    /// <summary>
    /// Running sum of flow energy divided by temperature head over all flows, in J/K.
    /// </summary>
    public double conductanceUsedJPerK { get; set; }
    public string[] flowIds { get; set; } = null!;
    public GovernorLedgerEntryV03[] entries { get; set; } = null!;
}

public sealed class BufferTransferV03
{
    public string id { get; set; } = null!;
    public string ownerId { get; set; } = null!;
    public string otherNodeId { get; set; } = null!;
    public string direction { get; set; } = null!;
    public double energyJ { get; set; }
    public double otherTemperatureK { get; set; }
}

public static class GovernorBufferBankV03
{
    public static void Validate(BufferBankProfileV03 p)
    {
        GovernorConservationV03.StableId(p.id);
        GovernorConservationV03.UniqueIds(p.memberIds);
        GovernorConservationV03.UniqueIds(p.compatibleModuleIds);
        var cap = GovernorConservationV03.Finite(p.capacityJ.value, "capacity");
        foreach (var v in new[] { p.inputW, p.outputW, p.sharedW, p.conductanceWPerK }) GovernorConservationV03.Finite(v.value, "bank cap");
        var m = p.temperatureByEnergy;
        // The map must span exactly 0 to the capacity with at least two points, so every legal
        // energy falls in some segment.
        if (m.Length < 2 || cap <= 0 || m[0].energyJ.value != 0 || m[^1].energyJ.value != cap) throw new ArgumentOutOfRangeException("temperature map endpoints");
        for (var i = 0; i < m.Length; i++)
        {
            GovernorConservationV03.Finite(m[i].energyJ.value, "map energy");
            GovernorConservationV03.Finite(m[i].temperatureK.value, "map temperature");
            // Energies strictly increase, so no segment has zero width, and temperatures never
            // fall as energy rises.
            if (i > 0 && (m[i].energyJ.value <= m[i - 1].energyJ.value || m[i].temperatureK.value < m[i - 1].temperatureK.value)) throw new ArgumentOutOfRangeException("nonmonotonic temperature map");
        }
    }
    public static double Temperature(BufferBankProfileV03 p, double energy)
    {
        Validate(p); GovernorConservationV03.Finite(energy, "buffer energy"); if (energy < 0) throw new ArgumentOutOfRangeException("buffer underflow"); if (energy > p.capacityJ.value) throw new ArgumentOutOfRangeException("buffer overflow");
        var m = p.temperatureByEnergy;
        // Linear interpolation in the first segment whose upper end reaches energy; with points (0
        // J, 300 K) and (100 J, 400 K), 25 J gives 325 K.
        for (var i = 1; i < m.Length; i++) if (energy <= m[i].energyJ.value) return GovernorConservationV03.Finite(m[i - 1].temperatureK.value + (m[i].temperatureK.value - m[i - 1].temperatureK.value) * ((energy - m[i - 1].energyJ.value) / (m[i].energyJ.value - m[i - 1].energyJ.value)), "buffer temperature");
        throw new ArgumentOutOfRangeException("buffer map");
    }
    public static BufferTransactionV03 Create(BufferBankProfileV03? p, double energy, double seconds)
    {
        GovernorConservationV03.Finite(seconds, "seconds"); GovernorConservationV03.Finite(energy, "initial energy");
        // Computing the temperature here only checks that energy lies within 0 to capacity; with
        // no bank, the stock must be zero.
        if (p is not null) Temperature(p, energy); else if (energy != 0) throw new ArgumentOutOfRangeException("energy without buffer");
        return GovernorSchemaV03.Copy(new BufferTransactionV03 { profile = p, seconds = seconds, originalEnergyJ = energy, energyJ = energy, inputJ = 0, outputJ = 0, conductanceUsedJPerK = 0, flowIds = [], entries = [] });
    }
    public static BufferTransactionV03 Transfer(BufferTransactionV03 tx, BufferTransferV03 f)
    {
        GovernorConservationV03.StableId(f.id); GovernorConservationV03.StableId(f.ownerId); GovernorConservationV03.StableId(f.otherNodeId);
        // Flow ids must be unique within the transaction.
        GovernorConservationV03.UniqueIds([.. tx.flowIds, f.id]); GovernorConservationV03.Finite(f.energyJ, "flow"); GovernorConservationV03.Finite(f.otherTemperatureK, "other temperature");
        if (f.direction is not "in" and not "out") throw new ArgumentOutOfRangeException("direction");
        _ = GovernorConservationV03.Finite(tx.seconds, "seconds"); GovernorConservationV03.Finite(tx.originalEnergyJ, "original stock"); GovernorConservationV03.Finite(tx.inputJ, "input"); GovernorConservationV03.Finite(tx.outputJ, "output"); GovernorConservationV03.Finite(tx.conductanceUsedJPerK, "conductance use");
        var next = GovernorSchemaV03.Copy(tx);
        next.flowIds = [.. tx.flowIds, f.id];
        // Without a bank only zero-energy flows are accepted, and the flow id is still appended.
        if (tx.profile is null) { if (f.energyJ != 0 || tx.energyJ != 0 || tx.originalEnergyJ != 0 || tx.inputJ != 0 || tx.outputJ != 0) throw new ArgumentOutOfRangeException("no buffer"); return next; }
        // The head uses the temperature at the starting stock, not the current one, so every flow
        // in one transaction sees the same bank temperature.
        var p = tx.profile; var temp = Temperature(p, tx.originalEnergyJ);
        if (tx.energyJ != tx.originalEnergyJ + tx.inputJ - tx.outputJ) throw new ArgumentOutOfRangeException("invalid transaction energy");
        var head = f.direction == "in" ? f.otherTemperatureK - temp : temp - f.otherTemperatureK;
        // Energy moves only downhill: incoming energy needs a hotter other node and outgoing
        // energy a colder one; zero-energy flows skip this check.
        if (f.energyJ > 0 && head <= 0) throw new ArgumentOutOfRangeException("temperature head");
        var input = GovernorConservationV03.Finite(tx.inputJ + (f.direction == "in" ? f.energyJ : 0), "input");
        var output = GovernorConservationV03.Finite(tx.outputJ + (f.direction == "out" ? f.energyJ : 0), "output");
        var energy = GovernorConservationV03.Finite(tx.originalEnergyJ + input - output, "underflow");
        if (Math.Abs(energy - tx.originalEnergyJ - (input - output)) > GovernorTolerancesV03.Conservation(GovernorConservationV03.Finite(2 * (input + output), "buffer throughput"))) throw new ArgumentOutOfRangeException("buffer energy precision");
        // A flow of 50 J across a 50 K head uses 1 J/K of conductance.
        var use = GovernorConservationV03.Finite(tx.conductanceUsedJPerK + (f.energyJ == 0 ? 0 : f.energyJ / head), "conductance");
        // Output is limited by the starting stock, so energy received in the same transaction
        // cannot be sent out again; this also keeps energy from going negative.
        if (energy > p.capacityJ.value || output > tx.originalEnergyJ) throw new ArgumentOutOfRangeException("buffer stock or capacity");
        // Input and output each have their own rate limit and their sum a shared one, all scaled
        // by the window length.
        if (input > GovernorConservationV03.Finite(p.inputW.value * tx.seconds, "input budget") || output > GovernorConservationV03.Finite(p.outputW.value * tx.seconds, "output budget") || input + output > GovernorConservationV03.Finite(p.sharedW.value * tx.seconds, "shared budget")) throw new ArgumentOutOfRangeException("buffer port");
        if (use > GovernorConservationV03.Finite(p.conductanceWPerK.value * tx.seconds, "conductance budget")) throw new ArgumentOutOfRangeException("bank conductance");
        next.energyJ = energy; next.inputJ = input; next.outputJ = output; next.conductanceUsedJPerK = use;
        // Ledger entries run from the other node to the bank for incoming flows and from the bank
        // to the other node for outgoing ones.
        next.entries = [.. tx.entries, .. GovernorConservationV03.TransferEntries(f.id, f.ownerId, f.direction == "in" ? f.otherNodeId : p.id, f.direction == "in" ? p.id : f.otherNodeId, f.energyJ)];
        return next;
    }
}
