/*
 * Sets up a prepared-view source over two in-memory backend doubles for tests. The constructor
 * finds the repository root, loads a canonical input file, and registers it with the recipe store
 * as the session's own description and input. It then builds the source over a PairAccess that
 * routes each call to one of the two backends. Tests change the public ReadyBackend fields to
 * control readiness, liveness and retention, and read Pins and Releases to check that pins are
 * released. IncludeDestination must run before any destination request, because it sets the
 * destination hash and registers the destination input.
 */
using System;
using System.IO;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Identity;

namespace ALRALOR.Tests.EditMode;

/// <summary>
/// Deterministic ready-cell and retention doubles shared by the prepared-view tests.
/// </summary>
public sealed class SkyV7PreparedViewFixture
{
    private readonly string root;
    private readonly byte[] ownBytes;

    public SkyV7PreparedViewFixture()
    {
        // The search starts from the U2_L5A_REPO variable if it is set, otherwise from the current
        // directory, and climbs through parent directories until one holds ALRALOR.sln.
        var dir = new DirectoryInfo(Environment.GetEnvironmentVariable("U2_L5A_REPO") ?? Environment.CurrentDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "ALRALOR.sln"))) dir = dir.Parent;
        if (dir == null) throw new DirectoryNotFoundException("ALRALOR repository root");
        root = dir.FullName;
        // ownBytes is kept so that IncludeDestination can send the own input again.
        var bytes = ownBytes = File.ReadAllBytes(Path.Combine(root, "src/shared/Tests/Fixtures/sky-v7/input_perekrestok.bin"));
        // The binding hash comes from the same bytes whose hash the own backend reports, so hash
        // checks match by default.
        Binding = new SkyV7Binding(1, "perekrestok", "rev", 1, SkyV7InputHash.FromCanonicalBytes(bytes));
        Recipes.AcceptOwnDescription("session", 1, Binding, "");
        Recipes.AcceptInputs("session", 1, new[] { new SkyV7WireInput(1, Binding, bytes, "") });
        Backend = new ReadyBackend { Hash = Binding.InputHash };
        Control.Confirm("session", 1, "ship-a", true);
        Source = new SkyV7PreparedViewSource<string, object>(Recipes, Control, new PairAccess(Backend, DestinationBackend));
    }

    public SkyV7Binding Binding { get; }
    public ControlContextFence Control { get; } = new();
    public SkyV7RecipeStore Recipes { get; } = new();
    public ReadyBackend Backend { get; }
    /// <summary>
    /// The destination backend's Hash stays at its default value until IncludeDestination assigns
    /// it.
    /// </summary>
    public ReadyBackend DestinationBackend { get; } = new() { Cell = 1, Key = "destination-key" };
    public SkyV7PreparedViewSource<string, object> Source { get; }

    public SkyV7ViewRequest<string> IncludeDestination(bool describe = true)
    {
        var bytes = File.ReadAllBytes(Path.Combine(root, "src/shared/Tests/Fixtures/sky-v7/input_severny.bin"));
        var destination = new SkyV7Binding(2, "severny", "rev", 1, SkyV7InputHash.FromCanonicalBytes(bytes));
        DestinationBackend.Hash = destination.InputHash;
        // The own input, rebuilt from the stored bytes, is sent in the same call as the
        // destination input.
        Recipes.AcceptInputs("session", 1, new[] { new SkyV7WireInput(1, Binding, ownBytes, ""), new SkyV7WireInput(2, destination, bytes, "") });
        // Passing false leaves the destination without a preview description.
        if (describe) Recipes.AcceptPreviewDescription("session", 2, destination, "");
        // ContextGeneration is read after the inputs are accepted, so the request carries the
        // store's current value.
        return new SkyV7ViewRequest<string>("destination-key", destination, "session", Recipes.ContextGeneration, 1, "ship-a");
    }

    /// <summary>
    /// Tests override the session, context or binding to build requests that do not match the
    /// registered state.
    /// </summary>
    public SkyV7ViewRequest<string> Request(string session = "session", int? context = null, SkyV7Binding binding = null)
        => new("canonical-key", binding ?? Binding, session, context ?? Recipes.ContextGeneration, 1, "ship-a");

    private sealed class PairAccess : ISkyV7PreparedViewAccess<string, object>
    {
        private readonly ReadyBackend own;
        private readonly ReadyBackend destination;
        public PairAccess(ReadyBackend own, ReadyBackend destination) { this.own = own; this.destination = destination; }
        /// <summary>
        /// Every key other than "destination-key" maps to the own backend.
        /// </summary>
        private ReadyBackend For(string key) => key == "destination-key" ? destination : own;
        public SkyV7InputHash InputHashOf(string key) => For(key).Hash;
        public int GeneratorVersionOf(string key) => For(key).GeneratorVersion;
        public bool IsResourceAlive(SkyV7ReadyCell<string, object> cell) => For(cell.Key).Alive;
        public bool TryRetain(SkyV7ReadyCell<string, object> cell, out IDisposable pin) => For(cell.Key).TryRetain(cell, out pin);
        /// <summary>
        /// Sector 2 is read from the destination backend and every other sector from the own
        /// backend.
        /// </summary>
        public bool TryReadReady(int sector, out SkyV7ReadyCell<string, object> cell) => (sector == 2 ? destination : own).TryReadReady(sector, out cell);
    }

    public sealed class ReadyBackend : ISkyV7PreparedViewAccess<string, object>
    {
        public string Key = "canonical-key";
        public SkyV7InputHash Hash;
        public int GeneratorVersion = 2;
        public object Resource = new();
        public int Cell;
        public int CellGeneration = 1;
        public int GpuGeneration = 1;
        public bool Ready = true;
        public bool Alive = true;
        public bool RetainAllowed = true;
        public SkyV7ViewParts Parts = SkyV7ViewParts.Complete;
        public int Pins;
        public int Releases;
        public Action OnRetain;
        public Action OnRead;
        public SkyV7InputHash InputHashOf(string key) => Hash;
        public int GeneratorVersionOf(string key) => GeneratorVersion;
        public bool IsResourceAlive(SkyV7ReadyCell<string, object> cell) => Alive;
        public bool TryReadReady(int sector, out SkyV7ReadyCell<string, object> cell)
        {
            // OnRead runs before the cell is built, so a callback that changes Ready or the
            // generations affects this read.
            OnRead?.Invoke();
            // The sector argument is ignored, and when Ready is false the call returns false with
            // a null cell.
            cell = Ready ? new SkyV7ReadyCell<string, object>(Key, Cell, CellGeneration, GpuGeneration, Resource, Parts) : null!;
            return cell != null;
        }

        public bool TryRetain(SkyV7ReadyCell<string, object> cell, out IDisposable pin)
        {
            pin = null!;
            // When retention is refused, the pin is null and Pins is unchanged.
            if (!RetainAllowed) return false;
            Pins++;
            pin = new Pin(this);
            // OnRetain runs after Pins is incremented, so the callback sees the new count.
            OnRetain?.Invoke();
            return true;
        }

        private sealed class Pin : IDisposable
        {
            private ReadyBackend? backend;
            public Pin(ReadyBackend backend) => this.backend = backend;
            public void Dispose()
            {
                // Clearing backend makes a second Dispose do nothing, so Pins counts outstanding
                // pins and Releases counts first disposals only.
                if (backend == null) return;
                backend.Pins--;
                backend.Releases++;
                backend = null;
            }
        }
    }
}
