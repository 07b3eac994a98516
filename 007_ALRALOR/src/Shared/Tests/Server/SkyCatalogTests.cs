using Google.Protobuf;
using NUnit.Framework;
using System.Net.WebSockets;
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Server.Sky;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Sky.V7;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Contracts;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Т010: global discovery of the configured sky_v7 directory. The catalog ends
/// with the set of inputs reachable from the configured map and is never empty
/// merely because a process has a configured or owned sector.
/// </summary>
[TestFixture]
public sealed class SkyCatalogTests
{
    // configs/sky/nachalo/v7/.

    static readonly string ConfigsDir = Path.Combine(AppContext.BaseDirectory, "configs");
    static readonly string GalaxyPath = Path.Combine(ConfigsDir, "galaxy", "nachalo.json");
    static readonly string NachaloSky = Path.Combine(ConfigsDir, "sky", "nachalo");

    // Nachalo ids, recipe keys and golden hashes recorded by W1; these recipes
    // stay bound, so unrelated sky tuning leads to another test constant, not to changed
    // logic of the catalog.
    static readonly (int Id, string Key, string Hash)[] Nachalo =
    [
        (1, "perekrestok", "47e7adf1ed4cae6e11388ab5b34f9dca4b91bd401d19681e8d0feb5ca1043c16"),
        (2, "severny", "f930fc350275e61d1ea24006a4d6da6f26923daab246e37eb00544a7cedd0dc3"),
        (3, "tianya", "d0b463c77b9ffbe0fcddf9cc6efd33c7359e19830bc9de0ec1ba85bc53cb6373"),
        (4, "bridgeport", "5c259d49dc14f1b23a65171b74e3194db0186fc543e8f7d081b8a52816abc4f1"),
    ];

    static readonly int[] NachaloIds = [1, 2, 3, 4];

    static readonly (int From, int To)[] NachaloEdges =
    [
        (1, 2), (2, 1),
        (1, 3), (3, 1),
        (1, 4), (4, 1),
    ];

    static (GalaxyConfig Manifest, IGalaxyRouter Galaxy) RealGalaxy()
    {
        var loaded = GalaxyConfigLoader.LoadFromFile(GalaxyPath);
        var enabled = new Dictionary<int, LocationConfig>();
        // Manifest sectors and loaded sector configs are parallel arrays, so index i pairs them;
        // disabled sectors are left out of the router.
        for (var i = 0; i < loaded.Manifest.Sectors.Length; i++)
            if (loaded.Manifest.Sectors[i].Enabled)
                enabled[loaded.Manifest.Sectors[i].SectorId] = loaded.Sectors[i];

        return (loaded.Manifest, new InProcessGalaxyRouter(loaded.Manifest, enabled));
    }

    static SkyCatalog LoadNachalo(List<string>? log = null)
    {
        var (manifest, galaxy) = RealGalaxy();
        return SkyCatalog.LoadForGalaxy(
            WorldContentRoot.FromEnvironment(),
            manifest,
            galaxy,
            line => log?.Add(line));
    }

    /// <summary>T010: nachalo binds all four sectors and the bytes are the golden files exactly.</summary>
    [Category("LeftOut")]
    [Test]
    public void Nachalo_LoadsFourSectorsWithGoldenInputs()
    {
        var catalog = LoadNachalo();

        Assert.That(catalog.SectorIds, Is.EqualTo(new[] { 1, 2, 3, 4 }));
        foreach (var (id, key, hash) in Nachalo)
        {
            Assert.That(catalog.TryGetBinding(id, out var binding), Is.True, key);
            Assert.That((binding.SectorId, binding.RecipeKey, binding.SchemaVersion, binding.InputHash.Value,
                    binding.CatalogRevision),
                Is.EqualTo((id, key, SkyV7Versions.Schema, hash, catalog.Revision)), key);

            Assert.That(catalog.TryGetEntry(id, out var entry), Is.True);
            // Golden files are read from the source tree, not the build output, so a stale copy in
            // the output directory cannot hide a change.
            var golden = File.ReadAllBytes(Path.Combine(FixtureDir(), $"input_{key}.bin"));
            Assert.That(entry.CanonicalBytes.ToArray(), Is.EqualTo(golden), key);
            // The stored hash must be recomputable from the canonical bytes alone.
            Assert.That(SkyV7InputHash.FromCanonicalBytes(entry.CanonicalBytes.ToArray()), Is.EqualTo(entry.InputHash));
        }

        // An unknown id returns false instead of throwing.
        Assert.That(catalog.TryGetBinding(99, out _), Is.False);
    }

    /// <summary>T010: the revision is a pure function of the catalog contents.</summary>
    [Test]
    public void Revision_IsDeterministic()
    {
        var a = LoadNachalo();
        var b = LoadNachalo();

        Assert.That(a.Revision, Is.EqualTo(b.Revision));
        // The revision is 64 lowercase hex characters, the text form of a 256-bit hash.
        Assert.That(a.Revision, Does.Match("^[0-9a-f]{64}$"));
    }

    /// <summary>N35: one sector and its exact official neighbours, own sector first, ids ascending.</summary>
    [Test]
    public void SectorAndNeighbours_AreOrderedOwnFirstThenNeighboursAscending()
    {
        var catalog = LoadNachalo();

        Assert.That(catalog.InputsForSectorAndNeighbours(1).Select(e => e.SectorId), Is.EqualTo(new[] { 1, 2, 3, 4 }));
        Assert.That(catalog.InputsForSectorAndNeighbours(2).Select(e => e.SectorId), Is.EqualTo(new[] { 2, 1 }));
        Assert.That(catalog.InputsForSectorAndNeighbours(4).Select(e => e.SectorId), Is.EqualTo(new[] { 4, 1 }));
        // A sector without sky gives an empty list, not an exception.
        Assert.That(catalog.InputsForSectorAndNeighbours(99), Is.Empty, "a sector without sky has no inputs");

        // The bound and message are checked even though nachalo cannot approach it.
        Assert.That(catalog.EstimatedInputsMessageBytes(1), Is.LessThanOrEqualTo(SkyCatalog.MaxInputsMessageBytes));
    }

    /// <summary>T010: the primary star colour is reachable from the catalog itself.</summary>
    [Test]
    public void PrimaryStarColour_IsReachableFromTheCatalog()
    {
        Assert.That(LoadNachalo().TryGetEntry(2, out var severny), Is.True);
        var sun = severny.Input.CelestialObjects.Single(o => o.Id == severny.Input.PrimaryCelestialObjectId);

        Assert.That(sun.Emission.LinearColor.B, Is.EqualTo(1.0));
        Assert.That(sun.Emission.TemperatureKelvin, Is.EqualTo(25000));
    }

    /// <summary>W4 should know what Empty is; no sky means no binding.</summary>
    [Test]
    public void Empty_HasNoSectors()
    {
        Assert.That(SkyCatalog.Empty.SectorIds, Is.Empty);
        Assert.That(SkyCatalog.Empty.TryGetBinding(1, out _), Is.False);
        Assert.That(SkyCatalog.Empty.InputsForSectorAndNeighbours(1), Is.Empty);
    }

    /// <summary>
    /// T010 reports the catalog size, sector count and revision. The actual log
    /// goes through <see cref="SkyCatalog.LoadForGalaxy"/>; this line is its text.
    /// </summary>
    [Test]
    public void LoadLine_NamesSectorCountAndRevision()
    {
        var catalog = LoadNachalo();
        Assert.That(catalog.Describe(), Does.Contain("sectors=4").And.Contain(catalog.Revision));
    }

    /// <summary>Directory of the real golden files (found via the csproj so as not to depend on the output dir).</summary>
    static string FixtureDir()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walk up from the output directory until the shared csproj is found; if it is never
        // found, dir becomes null and the dereference below throws.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName,
                   "ALRALOR.sln")))
            dir = dir.Parent;
        return Path.Combine(dir!.FullName, "src", "shared", "Tests", "Fixtures", "sky-v7");
    }

    // Synthetic catalogs: sandbox copies of nachalo's sky files, edited per test.

    /// <summary>W4: a new sector without catalog code appears by adding a file.</summary>
    [Test]
    public void SyntheticFifthSector_GetsABindingWithoutCodeChanges()
    {
        using var sandbox = new Sandbox();
        sandbox.AddSector("tianya", id: 5, key: "pyaty");

        var catalog = sandbox.Load([1, 2, 3, 4, 5],
            [.. NachaloEdges, (5, 1), (1, 5)]);

        Assert.That(catalog.TryGetBinding(5, out var binding), Is.True);
        Assert.That(binding.RecipeKey, Is.EqualTo("pyaty"));
        // The new sector joins the neighbourhoods where its edges allow it.
        Assert.That(catalog.InputsForSectorAndNeighbours(5).Select(e => e.SectorId), Is.EqualTo(new[] { 5, 1 }));
        Assert.That(catalog.InputsForSectorAndNeighbours(1).Select(e => e.SectorId), Is.EqualTo(new[] { 1, 2, 3, 4, 5 }));
        // Adding a fifth sector changes the content, so the revision has to differ from nachalo's.
        Assert.That(catalog.Revision, Is.Not.EqualTo(LoadNachalo().Revision), "the revision follows the content");
    }

    /// <summary>T010: the revision follows the content, not the directory it was loaded from.</summary>
    [Test]
    public void Revision_FollowsContentNotLocation()
    {
        using var sandbox = new Sandbox();
        Assert.That(sandbox.Load(NachaloIds, NachaloEdges).Revision, Is.EqualTo(LoadNachalo().Revision));

        sandbox.Write(Path.Combine("v7", "severny.json"),
            sandbox.Read(Path.Combine("v7", "severny.json")).Replace("-35.0", "-34.0"));
        Assert.That(sandbox.Load(NachaloIds, NachaloEdges).Revision, Is.Not.EqualTo(LoadNachalo().Revision));
    }

    /// <summary>W4: a recipe error (bad reference) fails with the file and the code.</summary>
    [Test]
    public void RecipeError_FailsWithFileAndCode()
    {
        using var sandbox = new Sandbox();
        // Skybox is resolved to bridgeport while its galaxy section defines bindings from severny.
        sandbox.Write(Path.Combine("v7", "bridgeport.json"),
            sandbox.Read(Path.Combine("v7", "severny.json")).Replace("../severny.json", "../bridgeport.json"));

        var error = Assert.Throws<SkyCatalogException>(() => sandbox.Load(NachaloIds, NachaloEdges));
        Assert.That(error.Message, Does.Contain("bridgeport.json").And.Contain(SkyV7InputCodes.InvalidLook));
    }

    /// <summary>T010's fourth requirement: a sector without v7 yields an empty set and a log line.</summary>
    [Test]
    public void SectorWithoutV7File_HasNoBindingAndIsLogged()
    {
        using var sandbox = new Sandbox();
        sandbox.Delete(Path.Combine("v7", "tianya.json"));

        var log = new List<string>();
        var catalog = sandbox.Load(NachaloIds, NachaloEdges, log);

        Assert.That(catalog.TryGetBinding(3, out _), Is.False);
        Assert.That(catalog.SectorIds, Is.EqualTo(new[] { 1, 2, 4 }));
        Assert.That(catalog.InputsForSectorAndNeighbours(1).Select(e => e.SectorId), Is.EqualTo(new[] { 1, 2, 4 }));
        Assert.That(log, Has.Some.Contains("sector 3"));
    }

    /// <summary>Contradiction between file and manifest: a v7 file for a sector that is absent from the configured space.</summary>
    [Category("LeftOut")]
    [Test]
    public void V7FileForSectorOutsideTheGalaxy_Fails()
    {
        using var sandbox = new Sandbox();

        // Sector 3 is left out of the configured ids while tianya.json still binds sector 3, so
        // the file contradicts the manifest.
        var error = Assert.Throws<SkyCatalogException>(() => sandbox.Load([1, 2, 4], NachaloEdges));
        Assert.That(error.Message, Does.Contain("tianya.json").And.Contain("3"));
    }

    /// <summary>Invariant: the file name must match the recipe's sectorKey.</summary>
    [Test]
    public void V7FileNameMustMatchTheRecipeKey()
    {
        using var sandbox = new Sandbox();
        // tianya.json renamed to other.json: the sector still has no file (tianya),
        // but the recipe inside other.json still names tianya.
        sandbox.Write(Path.Combine("v7", "other.json"),
            sandbox.Read(Path.Combine("v7", "tianya.json")));
        sandbox.Delete(Path.Combine("v7", "tianya.json"));

        var error = Assert.Throws<SkyCatalogException>(() => sandbox.Load(NachaloIds, NachaloEdges));
        Assert.That(error.Message, Does.Contain("other.json").And.Contain("tianya"));
    }

    /// <summary>Invariant: two sky files for one sector.</summary>
    [Test]
    public void TwoSkiesForOneSector_Fail()
    {
        using var sandbox = new Sandbox();
        sandbox.AddSector("tianya", id: 3, key: "pyaty");   // sector 3 already has tianya

        var error = Assert.Throws<SkyCatalogException>(() => sandbox.Load(NachaloIds, NachaloEdges));
        Assert.That(error.Message, Does.Contain("sector 3"));
    }

    /// <summary>Invariant: one record larger than B2 — the whole catalog drops.</summary>
    [Test]
    public void RecordOverB2_Fails()
    {
        using var sandbox = new Sandbox();
        // 70000 bytes in one name exceeds the 64 KiB (65536-byte) per-record limit by itself.
        sandbox.Bloat("severny", 70000);        // > 64 KiB per record

        var error = Assert.Throws<SkyCatalogException>(() => sandbox.Load(NachaloIds, NachaloEdges));
        Assert.That(error.Message, Does.Contain("severny.json")
            .And.Contain(SkyV7InputCodes.RecordTooLarge));
    }

    /// <summary>Invariant B3: one sector and its neighbours do not fit into one frame.</summary>
    [Test]
    public void SectorWithNeighboursOverTheMessageLimit_Fails()
    {
        using var sandbox = new Sandbox();
        // Each record fits B2, but sector 1 together with its neighbours does not fit into 64 KiB.
        sandbox.Bloat("severny", 20000);
        sandbox.Bloat("tianya", 20000);

        var error = Assert.Throws<SkyCatalogException>(() => sandbox.Load(NachaloIds, NachaloEdges));
        Assert.That(error.Message, Does.Contain("sector 1")
            .And.Contain(SkyCatalog.MaxInputsMessageBytes.ToString()));

        // A neighbourhood consisting of two records passes — only the overrun killed the catalog.
        Assert.That(sandbox.Load(NachaloIds, new[] { (1, 4), (4, 1) }).SectorIds, Has.Count.EqualTo(4));
    }

    /// <summary>
    /// Startup validates the same encoded message shape the server can emit on handshake or
    /// resync after attaching a live ControlContext, rather than stopping at the input sum.
    /// </summary>
    [Test]
    public void MessageNearTheLimit_WithControlEnvelope_FitsTheStartupBound()
    {
        using var sandbox = new Sandbox();
        // Two 15 KiB canonical records keep B2 green while remaining under the B3
        // catalog-size heuristic without a live ControlContext.
        sandbox.Bloat("severny", 15000);
        sandbox.Bloat("tianya", 15000);
        var catalog = sandbox.Load(NachaloIds, NachaloEdges);
        var message = SkyWire.BuildInputsMessage(catalog, 1);
        // Maximum values and 32-character strings make the envelope as large as its fields allow,
        // which is the worst case the startup bound must absorb.
        message.ControlContext = new ControlContextProto
        {
            SessionGeneration = new string('a', 32),
            Version = ulong.MaxValue,
            ShipInstanceId = new string('b', 32),
            EntityId = uint.MaxValue,
            SectorId = 1,
            HullId = "strizh",
            PresetId = "strizh_civilian",
            PresetRevision = int.MaxValue,
            ClientId = uint.MaxValue,
            CPrimeMps = 3000f,
            ShipTtx = new ShipTtxProto(),
        };
        // Every float and uint32 field is set to its maximum so each one takes its widest
        // encoding; any field added to ShipTtxProto later is filled the same way without editing
        // this test.
        foreach (var field in ShipTtxProto.Descriptor.Fields.InFieldNumberOrder())
        {
            if (field.FieldType == Google.Protobuf.Reflection.FieldType.Float)
                field.Accessor.SetValue(message.ControlContext.ShipTtx, float.MaxValue);
            else if (field.FieldType == Google.Protobuf.Reflection.FieldType.UInt32)
                field.Accessor.SetValue(message.ControlContext.ShipTtx, uint.MaxValue);
        }
        var encodedSize = message.ToByteArray().Length;
        TestContext.Out.WriteLine(
            $"synthetic near-limit sky_inputs with control envelope: {encodedSize} B; " +
            $"startup bound {catalog.EstimatedInputsMessageBytes(1)} B");

        // The floor proves the synthetic message really sits near the 64 KiB limit; without it the
        // test could pass with a small message and prove nothing about the envelope.
        Assert.That(encodedSize, Is.GreaterThan(60 * 1024));
        // The startup estimate must cover the full encoded message, including a maximal
        // ControlContext, so a catalog accepted at startup cannot later produce an oversized frame
        // on handshake or resync.
        Assert.That(encodedSize, Is.LessThanOrEqualTo(catalog.EstimatedInputsMessageBytes(1)));
        Assert.That(encodedSize, Is.LessThanOrEqualTo(SkyCatalog.MaxInputsMessageBytes));

        // The extra 2000 bytes push the same neighbourhood of sector 1 over the limit once the
        // envelope allowance is counted, so the bound is shown to be tight from both sides.
        sandbox.Bloat("bridgeport", 2000);       // the same catalog marginally crosses the global limit
        Assert.That(() => sandbox.Load(NachaloIds, NachaloEdges), Throws.TypeOf<SkyCatalogException>(),
            "the same catalog must fail startup when the complete message crosses the limit");
    }

    /// <summary>T010: catalog absence exists (log + empty), an unreadable directory does not.</summary>
    [Test]
    public void MissingSkyDirectory_Fails()
    {
        var error = Assert.Throws<SkyCatalogException>(() =>
            SkyCatalog.Load(Path.Combine(AppContext.BaseDirectory, "no-such-sky", "v7"), NachaloIds, [], _ => { }));
        Assert.That(error.Message, Does.Contain("no-such-sky"));
    }

    /// <summary>A region whose sectors all lack v7 files gives an empty catalog and one log line per sector.</summary>
    [Test]
    public void RegionWithoutV7Files_GivesAnEmptyCatalog()
    {
        using var sandbox = new Sandbox();
        foreach (var (_, key, _) in Nachalo)
            sandbox.Delete(Path.Combine("v7", $"{key}.json"));

        var log = new List<string>();
        var catalog = sandbox.Load(NachaloIds, NachaloEdges, log);

        Assert.That(catalog.SectorIds, Is.Empty);
        // Exactly one line per sector: four missing files give four lines, not a single summary
        // line.
        Assert.That(log.Count(l => l.Contains("has no v7 sky file")), Is.EqualTo(4));
    }

    /// <summary>A temp-copy of nachalo; specific-error tests change one file.</summary>
    sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// A fresh GUID folder per sandbox keeps tests apart even when they run in parallel or a
        /// previous run left files behind.
        /// </summary>
        public string Root { get; } = Path.Combine(AppContext.BaseDirectory, "sky-catalog-tmp",
            Guid.NewGuid().ToString("N"));

        public string V7 => Path.Combine(Root, "v7");

        public Sandbox()
        {
            // The galaxy-level recipe files go to Root and the v7 files to Root/v7, because v7
            // files refer to them as "../key.json".
            Directory.CreateDirectory(V7);
            foreach (var f in Directory.GetFiles(NachaloSky, "*.json"))
                File.Copy(f, Path.Combine(Root, Path.GetFileName(f)));
            foreach (var f in Directory.GetFiles(Path.Combine(NachaloSky, "v7"), "*.json"))
                File.Copy(f, Path.Combine(V7, Path.GetFileName(f)));
        }

        public void Write(string relative, string text) => File.WriteAllText(Path.Combine(Root, relative), text);
        public string Read(string relative) => File.ReadAllText(Path.Combine(Root, relative));
        public void Delete(string relative) => File.Delete(Path.Combine(Root, relative));

        /// <summary>An official sector: copy of <paramref name="fromKey"/> with a new id and recipe key.</summary>
        public void AddSector(string fromKey, int id, string key)
        {
            var skyFile = Read(fromKey + ".json");
            var sourceId = Nachalo.Single(s => s.Key == fromKey).Id;

            // The sector id and key are rewritten by exact text match, so this depends on the
            // source file's JSON formatting, with a space after each colon.
            Write(key + ".json",
                skyFile
                    .Replace($"\"sectorId\": {sourceId},", $"\"sectorId\": {id},")
                    .Replace($"\"sectorKey\": \"{fromKey}\"", $"\"sectorKey\": \"{key}\""));

            // The v7 copy must point at the new recipe file; otherwise it would still reference
            // the source sector's recipe.
            Write(Path.Combine("v7", key + ".json"),
                Read(Path.Combine("v7", fromKey + ".json"))
                    .Replace("../" + fromKey + ".json", "../" + key + ".json"));
        }

        /// <summary>Grows the record without breaching JSON readability. The name changes, not the sun,
        /// because the sun colour is asserted by another test by id.</summary>
        public void Bloat(string key, int n)
            => Write(key + ".json", Read(key + ".json").Replace("sun:main", "sun:" + new string('x', n)));

        public SkyCatalog Load(
            int[] sectorIds,
            (int From, int To)[] edges,
            List<string>? log = null)
            => SkyCatalog.Load(V7, sectorIds,
                edges.Select(e => new GalaxyEdge(e.From, 1, e.To, 1)).ToList(),
                line => { log?.Add(line); });

        /// <summary>
        /// Recursive delete removes the sandbox even after tests have added or deleted files in it.
        /// </summary>
        public void Dispose() => Directory.Delete(Root, recursive: true);
    }
}
