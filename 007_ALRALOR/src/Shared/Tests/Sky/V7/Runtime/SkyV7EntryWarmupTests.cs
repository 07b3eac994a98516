/*
 * Tests that verified sector inputs are saved as encoded recipe records, reloaded by a later
 * warmup that shares the same storage, and turned into program submissions and prewarm steps on a
 * fake backend. Each test wires a recipe server's VerifiedInputAccepted event to a fresh warmup
 * through Start, feeds wire inputs for up to four sectors, then calls Tick until it reports no
 * remaining work. An in-memory storage can hold a read open through a TaskCompletionSource, and
 * the backend records the order in which program keys were opened and which finished prewarming.
 * Assertions cover submission order, rejection of mismatched galaxy, revision, schema, hash or
 * binding, and that saved records never change server-side recipe state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NUnit.Framework;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;
using ALRALOR.Shared.Sky.V7.Serialization;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime;

[TestFixture]
public sealed class SkyV7EntryWarmupTests
{
    /// <summary>
    /// Sector ids are 1-based: Wire and Key index this array with sector - 1, so sector 1 loads
    /// "perekrestok" and sector 4 loads "bridgeport".
    /// </summary>
    static readonly string[] Sectors = ["perekrestok", "severny", "tianya", "bridgeport"];
    /// <summary>
    /// Records are keyed by (scope, identity), so merging the same identity again replaces the
    /// record instead of adding one.
    /// </summary>
    sealed class Storage : ISkyV7WarmRecipeStorage
    {
        public readonly Dictionary<(string, string), string> Records = new();
        /// <summary>
        /// Checked on every Read call: while set, Read returns this task instead of the stored
        /// records, so a test can keep a read unresolved and complete it later.
        /// </summary>
        public TaskCompletionSource<string[]>? Pending;
        public Task<string[]> Read(string scope) => Pending?.Task ?? Task.FromResult(Records.Where(pair => pair.Key.Item1 == scope).Select(pair => pair.Value).ToArray());
        public Task<bool> Merge(string scope, string identity, string record)
        {
            Records[(scope, identity)] = record;
            return Task.FromResult(true);
        }
    }
    sealed class Backend : FakeSkyBuildBackend, ISkyEntryProgramBackend, ISkyEntryWorkRetirement, ISkyBuildBackend
    {
        public bool RestrictProgramWork { get; set; } = true;
        /// <summary>
        /// Prefixes every program key, so a different profile gives keys that differ from an
        /// earlier run even when the input hash is the same.
        /// </summary>
        public string Profile = "current";
        public readonly List<string> Submitted = new();
        public readonly HashSet<string> Drawn = new();
        public SkyEntryFenceState EntryFence { get; set; } = SkyEntryFenceState.Completed;
        /// <summary>
        /// Maps the engine key given to OpenEngine to its program key, so PrewarmStep can mark the
        /// right program as drawn.
        /// </summary>
        readonly Dictionary<string, string> keys = new();
        public string ProgramKey(SkyV7EngineParams parameters) => Profile + "|" + parameters.InputHash;
        /// <summary>
        /// A program only counts as openable in flight after its prewarm has finished.
        /// </summary>
        public bool CanOpenEngineInFlight(SkyV7EngineParams parameters) => Drawn.Contains(ProgramKey(parameters));
        public void SetProgramEntryPhase(bool warming, bool stopped) { }
        /// <summary>
        /// Calls the base fake first, then records the program key in submission order.
        /// </summary>
        void ISkyBuildBackend.OpenEngine(string key, string look, SkyV7EngineParams parameters)
        {
            base.OpenEngine(key, look, parameters);
            keys[key] = ProgramKey(parameters);
            Submitted.Add(keys[key]);
        }
        int ISkyBuildBackend.PrewarmStep(string key, int cell)
        {
            var result = base.PrewarmStep(key, cell);
            // A zero result from the base step is treated as finished prewarming.
            if (result == 0) Drawn.Add(keys[key]);
            return result;
        }
    }
    /// <summary>
    /// Revision and schema only change the binding; the bytes and input hash stay those of the
    /// loaded sector, so overriding them creates a pure metadata mismatch.
    /// </summary>
    static SkyV7WireInput Wire(int sector, string revision = "rev", int schema = 1)
    {
        var (input, inputHash) = FakeSkyInputSource.Load(Sectors[sector - 1]);
        return new SkyV7WireInput(sector, new SkyV7Binding(sector, Sectors[sector - 1], revision, schema, inputHash), SkyV7InputCodec.Serialize(input), "");
    }
    /// <summary>
    /// Recomputes the expected key the same way the backend does, so it follows the backend's
    /// current Profile.
    /// </summary>
    static string Key(Backend backend, int sector)
    {
        var input = FakeSkyInputSource.Load(Sectors[sector - 1]).Input;
        return backend.ProgramKey(SkyV7EngineParams.Derive(input));
    }
    /// <summary>
    /// Each call builds a new warmup and server, standing in for a new process; only the storage
    /// argument carries over. Begin runs before the subscription, so every accepted input reaches
    /// an already started warmup.
    /// </summary>
    static (SkyV7EntryWarmup Warmup, SkyV7RecipeStore Server) Start(ISkyV7WarmRecipeStorage storage, string galaxy = "nachalo")
    {
        var warmup = new SkyV7EntryWarmup(storage, _ => { });
        warmup.Begin(galaxy, true);
        var server = new SkyV7RecipeStore();
        server.VerifiedInputAccepted += warmup.Accept;
        return (warmup, server);
    }
    /// <summary>
    /// Budgets stay fixed at 1024 and 128; the test fails if Tick still reports work after 150
    /// calls.
    /// </summary>
    static void Complete(SkyV7EntryWarmup warmup, Backend backend, bool ownOnly = false)
    {
        for (var tick = 0; tick < 150; tick++)
            if (!warmup.Tick(backend, backend, 1024, 128, ownOnly)) return;
        Assert.Fail("Прогрев не завершился");
    }
    [Test]
    public void FirstSectorInput_PersistsAllFourBindingsAndBytes()
    {
        var storage = new Storage();
        var (warmup, server) = Start(storage);
        var backend = new Backend();
        var inputs = Enumerable.Range(1, 4).Select(sector => Wire(sector)).ToArray();
        server.AcceptInputs("a", 1, inputs);
        // Repeating sectors 1 and 2 must leave four records, because each identity is merged over
        // its earlier record.
        server.AcceptInputs("a", 1, [Wire(1), Wire(2)]);
        Assert.That(storage.Records.Count, Is.EqualTo(4));
        foreach (var record in storage.Records.Values)
        {
            // The expected scope is galaxy, schema version and revision joined by "|".
            Assert.That(SkyV7WarmRecipeStore.TryDecode("nachalo|" + SkyV7Versions.Schema + "|rev",
                "nachalo", record, out var decoded, out _), Is.True);
            Assert.That(decoded!.Binding, Is.EqualTo(inputs[decoded.SectorId - 1].Binding));
            Assert.That(decoded.CanonicalBytes, Is.EqualTo(inputs[decoded.SectorId - 1].CanonicalBytes));
        }
        Complete(warmup, backend);
        // All four sectors are submitted in ascending order after a sector 1 entry.
        Assert.That(backend.Submitted, Is.EqualTo(Enumerable.Range(1, 4).Select(sector => Key(backend, sector))));
        Assert.That(backend.Log!.Where(line => line.StartsWith("touch ")), Is.EqualTo(new[] { "touch 0", "touch 1" }));
        // Persisting sector 3 locally does not make the server know it.
        Assert.That(server.Resolve(3).State, Is.EqualTo(SkyV7RecipeState.Unknown));
    }
    [TestCase(2)]
    [TestCase(3)]
    [TestCase(4)]
    public void NewProcessOuterSpawn_ReusesRecipesAndDerivesCurrentOpenKeys(int sector)
    {
        var storage = new Storage();
        var (_, priorServer) = Start(storage);
        priorServer.AcceptInputs("old", 1, Enumerable.Range(1, 4).Select(i => Wire(i)));
        // The second Start shares the storage that the prior server filled with all four sectors.
        var (warmup, server) = Start(storage);
        // The changed profile proves the keys are derived from the current backend, not taken from
        // the saved records.
        var backend = new Backend { Profile = "updated" };
        server.AcceptInputs("new", sector, [Wire(1), Wire(sector)]);
        Assert.That(warmup.Ready(backend), Is.False);
        Assert.That(backend.Drawn, Is.Empty);
        Complete(warmup, backend);
        // The entry sector is submitted first, then sector 1, before any saved-only sector.
        Assert.That(backend.Submitted.Take(2), Is.EqualTo(new[] { Key(backend, sector), Key(backend, 1) }));
        Assert.That(backend.Drawn, Is.EquivalentTo(Enumerable.Range(1, 4).Select(i => Key(backend, i))));
        Assert.That(warmup.Ready(backend), Is.True);
        // The remaining saved sector was warmed but never added to the server's inputs.
        Assert.That(server.TryGetInput(sector == 2 ? 3 : 2, out _), Is.False);
    }
    [TestCase("different", "rev", 1)]
    [TestCase("nachalo", "new", 1)]
    [TestCase("nachalo", "rev", 2)]
    public void GalaxyOrSchemaOrRevisionMismatch_IsNotWarmed(string galaxy, string revision, int schema)
    {
        var storage = new Storage();
        var (_, firstServer) = Start(storage);
        // In every case one side differs: galaxy "different", revision "new" on the entry inputs,
        // or schema 2 on the saved record, so saved sector 3 must not be submitted.
        firstServer.AcceptInputs("prior", 1, [Wire(3, schema: schema)]);
        var (warmup, server) = Start(storage, galaxy);
        server.AcceptInputs("entry", 2, [Wire(2, revision), Wire(1, revision)]);
        var backend = new Backend();
        Complete(warmup, backend);
        Assert.That(backend.Submitted, Is.EqualTo(new[] { Key(backend, 2), Key(backend, 1) }));
    }
    [Test]
    public void SavedRecipeOnly_DoesNotConfirmBuildPreviewOrAck()
    {
        var storage = new Storage();
        var (_, priorServer) = Start(storage);
        priorServer.AcceptInputs("prior", 1, [Wire(3)]);
        var (warmup, server) = Start(storage);
        var backend = new Backend();
        server.AcceptInputs("entry", 2, [Wire(2), Wire(1)]);
        server.AcceptPreviewDescription("entry", 3, Wire(3).Binding, "");
        // A second server with empty storage receives the same inputs and preview, giving the
        // state a saved recipe must not alter.
        var withoutHint = Start(new Storage()).Server;
        withoutHint.AcceptInputs("entry", 2, [Wire(2), Wire(1)]);
        withoutHint.AcceptPreviewDescription("entry", 3, Wire(3).Binding, "");
        Complete(warmup, backend);
        // The saved sector 3 is prewarmed, yet the server state below must match the run without a
        // saved record.
        Assert.That(backend.Drawn, Does.Contain(Key(backend, 3)));
        Assert.That(server.TryGetInput(3, out _), Is.False);
        Assert.That(server.Resolve(3).State, Is.EqualTo(withoutHint.Resolve(3).State));
        Assert.That(server.Resolve(3).State, Is.Not.EqualTo(SkyV7RecipeState.Confirmed));
    }
    [Test]
    public void LateSkyInputs_OutrankSavedHintsWithinRemainingBudget()
    {
        var storage = new Storage();
        var (_, priorServer) = Start(storage);
        priorServer.AcceptInputs("prior", 1, [Wire(3), Wire(4)]);
        var (warmup, server) = Start(storage);
        var backend = new Backend();
        server.AcceptInputs("entry", 2, [Wire(2), Wire(1)]);
        // With ownOnly set the run stops early and the warmup is not ready.
        Complete(warmup, backend, true);
        Assert.That(warmup.Ready(backend), Is.False);
        server.AcceptInputs("entry", 2, [Wire(4)]);
        // Marking sector 1 drawn by hand leaves the late live sector 4 and the saved sector 3 as
        // candidates for the next Tick.
        backend.Drawn.Add(Key(backend, 1));
        Assert.That(warmup.Tick(backend, backend, 1024, 128, false), Is.True);
        // Sector 4, which arrived live, is submitted ahead of saved sector 3, and sector 1 is
        // never submitted.
        Assert.That(backend.Submitted, Is.EqualTo(new[] { Key(backend, 2), Key(backend, 4) }));
    }
    [Test]
    public void ReadPending_BlocksSuccessWithinOriginalDeadline_AndLateReadDoesNotWarm()
    {
        // The read never completes during the first run, so readiness cannot be reached.
        var storage = new Storage { Pending = new TaskCompletionSource<string[]>() };
        var (warmup, server) = Start(storage);
        var backend = new Backend();
        server.AcceptInputs("entry", 2, [Wire(2), Wire(1)]);
        Complete(warmup, backend);
        Assert.That(warmup.Ready(backend), Is.False);
        warmup.End(backend);
        // Completing the read after End must not lead to submissions beyond the two entry sectors.
        storage.Pending.SetResult([SkyV7WarmRecipeStore.Encode("nachalo", Wire(3))]);
        Complete(warmup, backend);
        Assert.That(backend.Submitted, Has.Count.EqualTo(2));
    }
    [Test]
    public void LegacyOuterSpawn_RestartWithPair_ContinuesUntilFullSetIsPersisted()
    {
        var storage = new Storage();
        var (warmup, server) = Start(storage);
        var backend = new Backend();
        // The first process sees only the pair (3, 1), so only two records exist afterwards.
        server.AcceptInputs("old", 3, [Wire(3), Wire(1)]);
        Complete(warmup, backend);
        Assert.That(backend.Drawn, Has.Count.EqualTo(2));
        warmup.End(backend);

        var (restart, restartServer) = Start(storage);
        var newBackend = new Backend();
        restartServer.AcceptInputs("outer", 3, [Wire(3), Wire(1)]);
        Complete(restart, newBackend);
        Assert.That(newBackend.Drawn, Has.Count.EqualTo(2));
        restart.End(newBackend);

        // After End no further programs are drawn, but the full set is still persisted, reaching
        // four records.
        restartServer.AcceptInputs("outer", 1, Enumerable.Range(1, 4).Select(sector => Wire(sector)));
        Complete(restart, newBackend);
        Assert.That(newBackend.Drawn, Has.Count.EqualTo(2));
        Assert.That(storage.Records, Has.Count.EqualTo(4));

        var (fresh, freshServer) = Start(storage);
        var freshBackend = new Backend();
        // A fresh process entering at sector 4 now finds all four records and draws each of them.
        freshServer.AcceptInputs("new", 4, [Wire(4), Wire(1)]);
        Complete(fresh, freshBackend);
        Assert.That(freshBackend.Drawn, Has.Count.EqualTo(4));
    }
    [Test]
    public void ContextSwitch_IgnoresOldReadCompletion()
    {
        var pending = new TaskCompletionSource<string[]>();
        var storage = new Storage { Pending = pending };
        var (warmup, server) = Start(storage);
        // The "old" context's read is still pending when the context switches to revision "new".
        server.AcceptInputs("old", 1, [Wire(1)]);
        storage.Pending = null;
        server.AcceptInputs("current", 2, [Wire(2, "new")]);
        // The stale read completes only after the switch and must be ignored; even old sector 1 is
        // not submitted.
        pending.SetResult([SkyV7WarmRecipeStore.Encode("nachalo", Wire(3))]);
        var backend = new Backend();
        Complete(warmup, backend);
        Assert.That(backend.Submitted, Is.EqualTo(new[] { Key(backend, 2) }));
    }
    [Test]
    public void StoredRecordMustMatchCurrentRevisionAndCanonicalHash()
    {
        var scope = SkyV7WarmRecipeStore.Scope("nachalo", Wire(2).Binding);
        // Rejected three ways: revision "wrong", galaxy "separate", and sector 1 bytes under
        // sector 3's binding, whose hash cannot match.
        Assert.That(SkyV7WarmRecipeStore.TryDecode(scope, "nachalo",
            SkyV7WarmRecipeStore.Encode("nachalo", Wire(3, "wrong")), out _, out _), Is.False);
        Assert.That(SkyV7WarmRecipeStore.TryDecode(scope, "separate",
            SkyV7WarmRecipeStore.Encode("nachalo", Wire(3)), out _, out _), Is.False);
        var wrongHash = new SkyV7WireInput(3,
            Wire(3).Binding, Wire(1).CanonicalBytes, "");
        Assert.That(SkyV7WarmRecipeStore.TryDecode(scope, "nachalo",
            SkyV7WarmRecipeStore.Encode("nachalo", wrongHash), out _, out _), Is.False);
    }
    [Test]
    public void InvalidCanonicalHashOrBinding_IsNotPersistedOrWarmed()
    {
        var storage = new Storage();
        var (warmup, server) = Start(storage);
        var valid = Wire(1);
        server.AcceptInputs("entry", 1,
            [valid,
             new SkyV7WireInput(2, Wire(2).Binding, valid.CanonicalBytes, ""),
             new SkyV7WireInput(3, Wire(4).Binding, Wire(4).CanonicalBytes, "")]);
        var backend = new Backend();
        Complete(warmup, backend);
        Assert.That(storage.Records, Has.Count.EqualTo(1));
        Assert.That(backend.Submitted, Is.EqualTo(new[] { Key(backend, 1) }));
    }
    [Test]
    public async Task LaterPair_DoesNotEraseOtherRecipes_AfterNativeRestart()
    {
        // A unique temp directory keeps runs from sharing native records.
        var directory = Path.Combine(
            Path.GetTempPath(), "sky-warm-" + System.Guid.NewGuid().ToString("N"));
        try
        {
            // Any failure reported by the native store fails the test.
            var storage = new SkyV7WarmRecipeNativeStore(
                directory, reason => Assert.Fail(reason));
            var scope = SkyV7WarmRecipeStore.Scope("nachalo", Wire(1).Binding);
            Start(storage).Server.AcceptInputs("prior", 1,
                Enumerable.Range(1, 4).Select(sector => Wire(sector)));
            Assert.That((await storage.Read(scope)), Has.Length.EqualTo(4));
            // A second store instance on the same directory stands in for a restarted native
            // process.
            var restarted = new SkyV7WarmRecipeNativeStore(
                directory, reason => Assert.Fail(reason));
            Start(restarted).Server.AcceptInputs("outer", 4, [Wire(4), Wire(1)]);
            // Merging the later pair must keep all four earlier records in the scope.
            Assert.That((await restarted.Read(scope)), Has.Length.EqualTo(4));
        }
        finally
        {
            // Deletes the directory recursively even when an assertion fails.
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }
}
