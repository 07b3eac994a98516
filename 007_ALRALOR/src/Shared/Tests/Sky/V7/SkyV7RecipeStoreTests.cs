/*
 * Exercises SkyV7RecipeStore, which pairs per-sector input records with own and preview
 * descriptions and reports a per-sector state and reason through Resolve. An input record is
 * canonical bytes plus a binding of sector, recipe key, revision, schema and input hash. Helpers
 * build wires from fixture files. Each test feeds inputs and descriptions in some order under a
 * session and an own sector, then checks the resolved state, the reason and whether TryGetInput
 * yields the record. The tests expect a change of session or own sector to clear earlier inputs
 * and descriptions, and Reset to clear everything. Demo inputs form a separate all-or-nothing
 * snapshot that never feeds Resolve.
 */
using System;
using System.IO;
using System.Linq;
using ALRALOR.Shared.Sky.V7.Contracts;

namespace ALRALOR.Shared.Tests.Sky.V7;

using NUnit.Framework;

using ALRALOR.Shared.Sky.V7;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Identity;

[TestFixture]
public sealed class SkyV7RecipeStoreTests
{
    /// <summary>
    /// Passed with most calls; a different session string makes the store treat the call as a new
    /// context.
    /// </summary>
    const string Session = "session-a";

    static byte[] Bytes(string key)
    {
        // Walks up parent directories from the test output folder until one holds ALRALOR.sln, and
        // reads fixtures relative to that root. For key severny the file is input_severny.bin.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "ALRALOR.sln"))) directory = directory.Parent;
        return File.ReadAllBytes(Path.Combine(directory!.FullName, "src", "shared", "Tests", "Fixtures", "sky-v7", "input_" + key + ".bin"));
    }
    /// <summary>
    /// The hash is taken from the bytes passed in. So Bind(2, "severny", Bytes("tianya")) yields a
    /// binding whose hash cannot match severny's record. Revision is always "rev".
    /// </summary>
    static SkyV7Binding Bind(int sectorId, string key, byte[] bytes, int schema = 1) =>
        new(sectorId, key, "rev", schema, SkyV7InputHash.FromCanonicalBytes(bytes));
    static SkyV7WireInput Wire(int sectorId, string key) => Wire(sectorId, key, Bytes(key));
    /// <summary>
    /// The first argument is the sector the record claims to serve. Here it always equals the
    /// binding's sector, so mismatched wires are built by hand in the tests.
    /// </summary>
    static SkyV7WireInput Wire(int sectorId, string key, byte[] bytes) => new(sectorId, Bind(sectorId, key, bytes), bytes);
    static SkyV7RecipeStore InputsOfPerekrestok(SkyV7RecipeStore? store = null)
    {
        store ??= new();
        // Own sector 1 with records for sectors 1 to 4. Passing an existing store repeats the same
        // context on it.
        store.AcceptInputs(Session, 1, [Wire(1, "perekrestok"), Wire(2, "severny"), Wire(3, "tianya"), Wire(4, "bridgeport")]);
        return store;
    }

    [Category("LeftOut")]
    [Test]
    public void DemoSnapshotIsAtomicContextBoundAndDoesNotGrantGateAccess()
    {
        var store = new SkyV7RecipeStore();
        var wires = new[]
        {
            Wire(10, "perekrestok"),
            Wire(20, "severny"),
            Wire(30, "tianya"),
            Wire(40, "bridgeport")
        };
        // Sets the context to session-a with own sector 30, which the demo calls below must match.
        store.AcceptInputs(Session, 30, [wires[2], wires[0]]);
        store.AcceptOwnDescription(Session, 30, wires[2].Binding);

        Assert.That(store.AcceptDemoInputs(Session, 30, wires), Is.True);
        // The own sector comes first, followed by the others in input order: 30, then 10, 20, 40.
        Assert.That(store.DemoSectors, Is.EqualTo(new[] { 30, 10, 20, 40 }));
        var snapshot = store.DemoSectors;
        var revision = store.Revision;
        // The same set in reverse order leaves the snapshot instance and the revision as they
        // were, so an equal set is a no-op.
        Assert.That(store.AcceptDemoInputs(Session, 30, wires.Reverse().ToArray()), Is.True);
        Assert.That(store.DemoSectors, Is.SameAs(snapshot));
        Assert.That(store.Revision, Is.EqualTo(revision));
        Assert.That(store.AcceptDemoInputs("old", 30, wires), Is.False);
        Assert.That(store.AcceptDemoInputs(Session, 20, wires), Is.False);
        // Only the demo path resolves sector 40. Regular Resolve and TryGetInput still know
        // nothing of it, because the demo grants no gate access.
        Assert.That(store.ResolveDemo(40).Binding, Is.EqualTo(wires[3].Binding));
        Assert.That(store.Resolve(40).State, Is.EqualTo(SkyV7RecipeState.Unknown));
        Assert.That(store.TryGetInput(40, out _), Is.False);

        // Each set is malformed: only three wires; sector 30 twice; sector 30 absent and severny
        // repeated under 50; bridgeport's binding over severny's bytes; bridgeport under both 30
        // and 40.
        foreach (var invalid in new[]
        {
            wires.Take(3).ToArray(),
            new[] { wires[0], wires[1], wires[2], wires[2] },
            new[] { wires[0], wires[1], wires[3], Wire(50, "severny") },
            new[] { wires[0], wires[1], wires[2], new SkyV7WireInput(40, wires[3].Binding, wires[1].CanonicalBytes) },
            new[] { wires[0], wires[1], Wire(30, "bridgeport"), wires[3] }
        })
        {
            Assert.That(store.AcceptDemoInputs(Session, 30, invalid), Is.False);
            // A rejected set also drops the earlier snapshot rather than keeping it, so the valid
            // set is accepted again before the next case.
            Assert.That(store.DemoSectors, Is.Empty);
            Assert.That(store.AcceptDemoInputs(Session, 30, wires), Is.True);
        }
        // A preview description for sector 10, here with a binding that doesn't match that sector,
        // also drops the demo snapshot.
        store.AcceptPreviewDescription(Session, 10, Wire(10, "bridgeport").Binding);
        Assert.That(store.DemoSectors, Is.Empty);
        store.Reset();
        // After Reset there is no context, so even the original session and sector are refused.
        Assert.That(store.AcceptDemoInputs(Session, 30, wires), Is.False);

        store.AcceptInputs("new", 30, [wires[2], wires[0]]);
        Assert.That(store.AcceptDemoInputs("new", 30, wires), Is.True);
        store.AcceptInputs("new", 10, [wires[0]]);
        // Inputs under a different own sector change the context and take the demo snapshot with
        // them.
        Assert.That(store.DemoSectors, Is.Empty);
    }

    [Category("LeftOut")]
    [Test]
    public void DescriptionBeforeInputs_WaitsThenConfirms()
    {
        var store = new SkyV7RecipeStore();
        store.AcceptOwnDescription(Session, 1, Bind(1, "perekrestok", Bytes("perekrestok")));
        // A description that arrives first is kept and waits for inputs.
        Assert.That(store.Resolve(1).State, Is.EqualTo(SkyV7RecipeState.AwaitingInputs));
        InputsOfPerekrestok(store);
        var status = store.Resolve(1);
        Assert.That(status.State, Is.EqualTo(SkyV7RecipeState.Confirmed));
        // The hash of the confirmed record equals the hash of the fixture bytes.
        Assert.That(SkyV7InputHash.Of(status.Input!), Is.EqualTo(SkyV7InputHash.FromCanonicalBytes(Bytes("perekrestok"))));
    }

    [Category("LeftOut")]
    [Test]
    public void InputsBeforeDescription_ResolveWithoutResend()
    {
        var store = InputsOfPerekrestok();
        // Without its own description, the own sector stays Unknown while neighbour records are
        // already retrievable.
        Assert.That(store.Resolve(1).State, Is.EqualTo(SkyV7RecipeState.Unknown), "no description yet");
        Assert.That(store.TryGetInput(2, out var neighbour), Is.True, "neighbour inputs are usable early");
        Assert.That(neighbour, Is.Not.Null);

        store.AcceptOwnDescription(Session, 1, Bind(1, "perekrestok", Bytes("perekrestok")));
        // The neighbour confirms against the record already held; nothing is sent again.
        store.AcceptPreviewDescription(Session, 2, Bind(2, "severny", Bytes("severny")));
        Assert.That(store.Resolve(1).State, Is.EqualTo(SkyV7RecipeState.Confirmed));
        Assert.That(store.Resolve(2).State, Is.EqualTo(SkyV7RecipeState.Confirmed));
    }

    [Category("LeftOut")]
    [Test]
    public void PreviewHashMismatch_IsNotConfirmedWithReason()
    {
        var store = InputsOfPerekrestok();
        // Severny's sector is described with tianya's hash.
        store.AcceptPreviewDescription(Session, 2, Bind(2, "severny", Bytes("tianya")));
        var status = store.Resolve(2);
        Assert.That((status.State, status.Reason), Is.EqualTo((SkyV7RecipeState.NotConfirmed, SkyV7RecipeStore.HashMismatch)));
        Assert.That(status.Input, Is.Null, "no sky is guessed");
    }

    [Category("LeftOut")]
    [TestCase("sector")]
    [TestCase("recipe")]
    [TestCase("revision")]
    [TestCase("schema")]
    public void PreviewBindingMismatch_WithTheSameHash_IsNotConfirmed(string changed)
    {
        var store = InputsOfPerekrestok();
        // Each case changes one binding field and keeps severny's real hash, so only the binding
        // comparison can refuse it.
        var binding = new SkyV7Binding(
            changed == "sector" ? 3 : 2,
            changed == "recipe" ? "another" : "severny",
            changed == "revision" ? "another" : "rev",
            changed == "schema" ? 99 : 1,
            SkyV7InputHash.FromCanonicalBytes(Bytes("severny")));
        store.AcceptPreviewDescription(Session, 2, binding);
        var status = store.Resolve(2);
        Assert.That(status.State, Is.EqualTo(SkyV7RecipeState.NotConfirmed));
        Assert.That(status.Reason, Is.Not.Empty);
        Assert.That(status.Input, Is.Null, "a different binding must not confirm this sector");
    }

    [Category("LeftOut")]
    [Test]
    public void InputWithAnotherSectorBinding_IsNotUsable()
    {
        var bytes = Bytes("severny");
        var store = new SkyV7RecipeStore();
        // The wire claims sector 2 while its binding names sector 3.
        store.AcceptInputs(Session, 1, [new(2, Bind(3, "severny", bytes), bytes)]);
        // A null own description on the same session and sector keeps the context and its inputs.
        store.AcceptOwnDescription(Session, 1, null);
        store.AcceptPreviewDescription(Session, 2, Bind(2, "severny", bytes));
        Assert.That(store.TryGetInput(2, out _), Is.False);
        Assert.That(store.Resolve(2).State, Is.EqualTo(SkyV7RecipeState.NotConfirmed));
        // The reason comes from SkyV7Binding, not from the store.
        Assert.That(store.Resolve(2).Reason, Is.EqualTo(SkyV7Binding.InvalidBinding));
    }

    [Category("LeftOut")]
    [Test]
    public void PreviewWithoutInput_IsNotConfirmed()
    {
        var store = new SkyV7RecipeStore();
        store.AcceptOwnDescription(Session, 2, Bind(2, "severny", Bytes("severny")));
        store.AcceptPreviewDescription(Session, 5, Bind(5, "pyaty", Bytes("tianya")));
        // A preview with no inputs in the context waits.
        Assert.That(store.Resolve(5).State, Is.EqualTo(SkyV7RecipeState.AwaitingInputs));
        // Own sector 2 matches the earlier description, so this keeps the context and delivers
        // inputs.
        store.AcceptInputs(Session, 2, [Wire(2, "severny"), Wire(1, "perekrestok")]);
        // Sector 5 is not listed.
        Assert.That((store.Resolve(5).State, store.Resolve(5).Reason),
            Is.EqualTo((SkyV7RecipeState.NotConfirmed, SkyV7RecipeStore.InputMissing)));
    }

    [Test]
    public void DescriptionWithoutSky_IsNoSky()
    {
        var store = new SkyV7RecipeStore();
        Assert.That(store.Resolve(1).State, Is.EqualTo(SkyV7RecipeState.Unknown));
        store.AcceptOwnDescription(Session, 1, null);
        // Before any description the state is Unknown; a null own description turns it into NoSky.
        Assert.That(store.Resolve(1).State, Is.EqualTo(SkyV7RecipeState.NoSky));
    }

    [Category("LeftOut")]
    [Test]
    public void UnknownVersion_IsRejectedWithReason()
    {
        var bytes = Bytes("severny");
        var store = new SkyV7RecipeStore();
        // A newer schema inside the binding.
        store.AcceptOwnDescription(Session, 2, Bind(2, "severny", bytes, 99));
        store.AcceptInputs(
            Session,
            2,
            [new(2, Bind(2, "severny", bytes, 99), bytes)]);
        // Schema 99 appears in both the description and the record's binding.
        Assert.That(
            store.Resolve(2).Reason,
            Is.EqualTo(SkyV7InputCodes.UnknownSchemaVersion));

        // A newer generator version inside the record.
        var newerVersion = (byte[])bytes.Clone();
        // Changes index 4 of a copy, and the binding is rebuilt from the changed bytes. The hashes
        // still agree, so the refusal must come from reading the record.
        newerVersion[4] = 99;
        store.AcceptOwnDescription(Session, 2, Bind(2, "severny", newerVersion));
        store.AcceptInputs(Session, 2, [Wire(2, "severny", newerVersion)]);
        Assert.That((store.Resolve(2).State, store.Resolve(2).Reason),
            Is.EqualTo((SkyV7RecipeState.NotConfirmed, SkyV7InputCodes.UnknownGeneratorVersion)));
        Assert.That(store.TryGetInput(2, out _), Is.False);
    }

    [Category("LeftOut")]
    [Test]
    public void TamperedTruncatedOrUnboundInputs_AreRejected()
    {
        var bytes = Bytes("tianya");
        // The binding is hashed from the unmodified bytes, so flipping the last byte's low bit
        // breaks only the hash check.
        var tampered = (byte[])bytes.Clone(); tampered[^1] ^= 1;          // hash mismatch
        // Bound to the truncated bytes themselves, so the hash agrees and the decoder's code is
        // reported.
        var truncated = bytes.Take(bytes.Length - 3).ToArray();            // decoder rejects it too
        // TryFromWire refuses a 31-byte hash, and its out value is then used as an unusable
        // binding.
        Assert.That(SkyV7Binding.TryFromWire(3, "tianya", "rev", 1, new byte[31], out var bad), Is.False);
        var store = new SkyV7RecipeStore();
        // Each settles exactly one sector with a hash-valid Tianya.
        store.AcceptInputs(Session, 1, [
            new(2, Bind(2, "tianya", bytes), tampered),
            Wire(3, "tianya", truncated),
            new(4, bad!, bytes)]);
        // Every sector gets the same correct tianya preview, so the three reasons differ only by
        // the wire's own fault.
        foreach (var sectorId in new[] { 2, 3, 4 })
            store.AcceptPreviewDescription(Session, sectorId, Bind(sectorId, "tianya", bytes));
        Assert.That(store.Resolve(2).Reason, Is.EqualTo(SkyV7RecipeStore.HashMismatch));
        Assert.That(store.Resolve(3).Reason, Is.EqualTo(SkyV7InputCodes.TruncatedRecord));
        Assert.That(store.Resolve(4).Reason, Is.EqualTo(SkyV7Binding.InvalidBinding));
    }

    [Category("LeftOut")]
    [Test]
    public void SyntheticFifthSector_IsAcceptedWithoutClientChanges()
    {
        var store = new SkyV7RecipeStore();
        // Sector 5 under key pyaty, carrying tianya's bytes, goes through the same path as sectors
        // 1 to 4.
        store.AcceptInputs(Session, 5, [Wire(5, "pyaty", Bytes("tianya"))]);
        store.AcceptOwnDescription(Session, 5, Bind(5, "pyaty", Bytes("tianya")));
        Assert.That(store.Resolve(5).State, Is.EqualTo(SkyV7RecipeState.Confirmed));
    }

    [Category("LeftOut")]
    [Test]
    public void ContextChange_ClearsStaleState()
    {
        var store = InputsOfPerekrestok();
        store.AcceptOwnDescription(Session, 1, Bind(1, "perekrestok", Bytes("perekrestok")));
        // Kept to tell a repeated context from a new one.
        var generation = store.ContextGeneration;

        // A repeat of the same context changes nothing.
        store.AcceptOwnDescription(Session, 1, Bind(1, "perekrestok", Bytes("perekrestok")));
        // Repeating the same session and own sector keeps the generation and the confirmed state.
        InputsOfPerekrestok(store);
        Assert.That(store.ContextGeneration, Is.EqualTo(generation), "repeats of the same context keep it");
        Assert.That(store.Resolve(1).State, Is.EqualTo(SkyV7RecipeState.Confirmed));

        // New inputs: the session moved to another place; everything resets.
        store.AcceptInputs(Session, 2, [Wire(2, "severny"), Wire(1, "perekrestok")]);
        Assert.That(store.ContextGeneration, Is.GreaterThan(generation));
        Assert.That(store.Resolve(1).State, Is.EqualTo(SkyV7RecipeState.Unknown), "the old sector description is gone");
        Assert.That(store.TryGetInput(3, out _), Is.False, "old neighbours are gone");
        store.AcceptOwnDescription(Session, 2, Bind(2, "severny", Bytes("severny")));
        Assert.That(store.Resolve(2).State, Is.EqualTo(SkyV7RecipeState.Confirmed));

        // A new session on the same place resets the inputs of the old session too.
        store.AcceptOwnDescription("session-b", 2, Bind(2, "severny", Bytes("severny")));
        Assert.That(store.Resolve(2).State, Is.EqualTo(SkyV7RecipeState.AwaitingInputs), "inputs of the old session are gone");

        // Stale preview description after an input reset does not pollute.
        Assert.That(store.AcceptPreviewDescription(Session, 1, Bind(1, "perekrestok", Bytes("perekrestok"))), Is.False);
        Assert.That(store.Resolve(1).State, Is.EqualTo(SkyV7RecipeState.Unknown));

        store.Reset();
        // After Reset there is no session generation, the sector is 0 and every sector resolves to
        // Unknown.
        Assert.That((store.SessionGeneration, store.SectorId, store.Resolve(2).State),
            Is.EqualTo(((string?)null, 0, SkyV7RecipeState.Unknown)));
    }
}
