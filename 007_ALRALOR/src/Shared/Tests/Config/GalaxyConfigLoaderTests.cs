/*
 * Runs GalaxyConfigLoader.LoadFromFile against manifest and sector JSON written into temporary
 * directories. The tests cover both successful loads and the ArgumentException messages for bad
 * paths, malformed JSON, bad locale values, missing or broken sector files and failed cross-sector
 * validation. Most tests build a root with galaxy/ and sectors/ subfolders through NewConfigsRoot,
 * which records it in _tempRoots so TearDown can delete it after the test. Sector JSON starts from
 * the template sector and is given a new id, rebound restoration keys and reshaped gates.
 * Manifests are built by string concatenation, so any field can be broken on purpose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.Tests.Config;

[TestFixture]
public class GalaxyConfigLoaderTests
{
    /// <summary>
    /// Holds every root handed out by NewConfigsRoot during the current test, so TearDown knows
    /// what to delete.
    /// </summary>
    private readonly List<string> _tempRoots = new();

    [TearDown]
    public void TearDown()
    {
        // The delete is recursive because each root holds subfolders with files. The Exists check
        // skips a root that is already gone, so Directory.Delete is not called on a missing path.
        foreach (var root in _tempRoots)
        {
            if (Directory.Exists(root))
                Directory.Delete(root, recursive: true);
        }
        // Clearing the list stops the next test from revisiting roots that were already deleted.
        _tempRoots.Clear();
    }

    // A package's manifest never has to sit in a galaxy/ folder - sector files
    // still resolve from the package's own sectors/, wherever the manifest is nested.
    [Test]
    public void PackageManifestAtAnotherDepthStillResolvesSectorsFromConfigs()
    {
        using var package = new WorldContentTestPackage(setEnvironment: false);
        var configs = new WorldContentRoot(package.DirectoryPath);
        // Moving the manifest two levels below the root means its relative sectors/ entries can
        // only load if they resolve from the content root rather than from the manifest's own
        // folder.
        Directory.CreateDirectory(configs.Resolve("alternate/region"));
        File.Move(configs.Resolve("galaxy/nachalo.json"), configs.Resolve("alternate/region/nachalo.json"));

        // The manifest path is relative and the file exists only under configs, so the test
        // expects the loader to look it up there.
        var loaded = GalaxyConfigLoader.LoadFromFile("alternate/region/nachalo.json", configs);

        Assert.That(loaded.Manifest.StartSectorId, Is.EqualTo(1));
        // Four sectors load, which shows the sector files still resolve after the move.
        Assert.That(loaded.Sectors, Has.Count.EqualTo(4));
    }

    [Test]
    public void PackageRejectsSectorFileOutsideConfigs()
    {
        using var package = new WorldContentTestPackage(setEnvironment: false);
        var configs = new WorldContentRoot(package.DirectoryPath);
        var manifestPath = configs.Resolve("galaxy/nachalo.json");
        // The copy sits directly in the package directory. Read relative to the manifest's galaxy/
        // folder, "../outside-sector.json" would reach it, but against the content root it climbs
        // above the root, so the loader must reject it instead of loading it.
        var outside = Path.Combine(package.DirectoryPath, "outside-sector.json");
        File.Copy(configs.Resolve("sectors/perekrestok.json"), outside);
        // The ordinal Replace rewrites only that one file reference and leaves the rest of the
        // manifest valid.
        File.WriteAllText(
            manifestPath,
            File.ReadAllText(manifestPath).Replace(
                "sectors/perekrestok.json",
                "../outside-sector.json",
                StringComparison.Ordinal));

        var error = Assert.Throws<ArgumentException>(
            () => GalaxyConfigLoader.LoadFromFile(manifestPath, configs));

        // The message must name both the rejected file and U2_CONTENT_ROOT.
        Assert.That(error!.Message, Does.Contain("outside-sector.json").And.Contain("U2_CONTENT_ROOT"));
    }

    // --- file helpers ----------------------------------------------------

    private string NewConfigsRoot()
    {
        // A GUID in N format (32 hex digits, no dashes) keeps each root unique across tests and
        // runs.
        var root = Path.Combine(Path.GetTempPath(), $"u2-galaxy-test-{Guid.NewGuid():N}");
        // These subfolders match the layout that the manifest entries (sectors/x.json) and
        // ManifestPath expect.
        Directory.CreateDirectory(Path.Combine(root, "galaxy"));
        Directory.CreateDirectory(Path.Combine(root, "sectors"));
        // The root is registered before any file is written, so TearDown removes it even when the
        // test fails partway.
        _tempRoots.Add(root);
        return root;
    }

    private static string ManifestPath(string root)
        => Path.Combine(root, "galaxy", "nachalo.json");

    private static void WriteManifest(string root, string json)
        => File.WriteAllText(ManifestPath(root), json);

    private static void WriteSector(string root, string fileName, string json)
        => File.WriteAllText(Path.Combine(root, "sectors", fileName), json);

    /// <summary>
    /// Parses each restoration key and rebuilds it with the sector's current id, keeping its kind
    /// and local id. Without this, keys copied from the template would still name the template's
    /// sector. Platform keys carry no local id, and unrecognised kinds become Other keys.
    /// </summary>
    private static void RebindRestorationKeys(SectorConfigData sector)
    {
        foreach (var o in sector.RestorationObjects)
        {
            var parsed = WorldObjectKey.Parse(o.WorldObjectKey);
            var bound = parsed.Kind switch
            {
                WorldObjectKind.Gate => WorldObjectKey.Gate(sector.SectorId, parsed.LocalId),
                WorldObjectKind.Platform => WorldObjectKey.Platform(sector.SectorId),
                WorldObjectKind.Station => WorldObjectKey.Station(sector.SectorId, parsed.LocalId),
                _ => WorldObjectKey.Other(sector.SectorId, parsed.LocalId)
            };
            o.WorldObjectKey = bound.ToString();
        }
    }

    /// <summary>
    /// A valid sector whose gates are all inactive, wrecked and lead nowhere,
    /// so such sectors are free manifest filler.
    /// </summary>
    private static string NoGateSectorJson(int sectorId)
    {
        // Each call starts from a freshly loaded template sector before the id is overwritten and
        // the keys are rebound to match it.
        var sector = WorldContentTestData.LoadPerekrestok();
        sector.Sector.SectorId = sectorId;
        RebindRestorationKeys(sector.Sector);
        foreach (var jp in sector.Sector.JumpPoints)
        {
            // With zero destinations and every gate inactive and wrecked, no gate points anywhere.
            // Such a sector gives reciprocity checking nothing to match, so it can sit in any
            // manifest.
            jp.DestinationSectorIdOrNull = 0;
            jp.DestinationJumpPointIdOrNull = 0;
            jp.IsActive = false;
            jp.Condition = GateCondition.wrecked;
        }

        // Serialized with the shared ConfigJson.Options, the same options object the tests use for
        // config JSON.
        return JsonSerializer.Serialize(sector, ConfigJson.Options);
    }

    /// <summary>
    /// A valid sector with exactly one gate, pointed at the requested
    /// destination. <paramref name="destJp"/> is the destination sector's own
    /// jump-point id.
    /// </summary>
    private static string SingleGateSectorJson(int sectorId, int destSector, int destJp)
    {
        var sector = WorldContentTestData.LoadPerekrestok();
        sector.Sector.SectorId = sectorId;
        RebindRestorationKeys(sector.Sector);

        // Only the first template gate is kept, with its own JumpPointId unchanged. A partner
        // sector therefore has to target that id for the link to be mutual.
        var jp = sector.Sector.JumpPoints[0];
        jp.DestinationSectorIdOrNull = destSector;
        jp.DestinationJumpPointIdOrNull = destJp;
        sector.Sector.JumpPoints = new[] { jp };

        var kept = new List<RestorationObjectData>();
        // Objects with JumpPointIdOrZero of 0 belong to no gate and are kept, as are those tied to
        // the surviving gate. Objects for removed gates are dropped, so nothing refers to a gate
        // the sector no longer has.
        foreach (var r in sector.Sector.RestorationObjects)
        {
            if (r.JumpPointIdOrZero == 0 || r.JumpPointIdOrZero == jp.JumpPointId)
                kept.Add(r);
        }
        sector.Sector.RestorationObjects = kept.ToArray();

        return JsonSerializer.Serialize(sector, ConfigJson.Options);
    }

    /// <summary>A hand-written manifest document. Sectors are <c>(id, enabled, file)</c>.</summary>
    private static string ManifestJson(int startSectorId, params (int Id, bool Enabled, string File)[] sectors)
    {
        // Every entry gets fixed ru/en names and en as native locale, so only id, file and enabled
        // vary between tests. File is inserted unescaped and must not contain quotes or
        // backslashes.
        var entries = new List<string>();
        foreach (var s in sectors)
            entries.Add("{\"sectorId\":" + s.Id + ",\"file\":\"" + s.File + "\",\"enabled\":" + (s.Enabled ? "true" : "false")
                        + ",\"nameByLocale\":{\"ru\":\"S\",\"en\":\"S\"},\"nativeLocale\":\"en\"}");

        // schemaVersion 1 and galaxyId "test" are fixed. startSectorId is written unquoted, so it
        // serialises as a JSON number.
        return "{\"schemaVersion\":1,\"galaxyId\":\"test\","
               + "\"nameByLocale\":{\"ru\":\"T\",\"en\":\"T\"},"
               + "\"nativeLocale\":\"en\",\"startSectorId\":" + startSectorId + ","
               + "\"sectors\":[" + string.Join(",", entries) + "]}";
    }

    // --- tests -----------------------------------------------------------

    [Test]
    public void LoadFromFile_MissingManifest_ThrowsWithPath()
    {
        // The random name means the path is not expected to exist, and the message must echo it
        // back.
        var missing = Path.Combine(Path.GetTempPath(), $"u2-galaxy-nope-{Guid.NewGuid():N}.json");
        var ex = Assert.Throws<ArgumentException>(() => GalaxyConfigLoader.LoadFromFile(missing));
        Assert.That(ex!.Message, Does.Contain(missing));
        Assert.That(ex.Message, Does.Contain("not found"));
    }

    [Test]
    public void LoadFromFile_EmptyPath_Throws()
        => Assert.Throws<ArgumentException>(() => GalaxyConfigLoader.LoadFromFile("  "));

    [Test]
    public void LoadFromFile_DirectoryInsteadOfFile_Throws()
    {
        // The galaxy/ folder exists but has no manifest inside, so the loader must tell a
        // directory apart from a missing file.
        var root = NewConfigsRoot();
        // Point it at the directory, not the file.
        var ex = Assert.Throws<ArgumentException>(
            () => GalaxyConfigLoader.LoadFromFile(Path.Combine(root, "galaxy")));
        Assert.That(ex!.Message, Does.Contain("directory"));
    }

    // --- manifest parse failures ----------------------------------------

    [Test]
    public void LoadFromFile_MalformedJson_ThrowsWithPath()
    {
        var root = NewConfigsRoot();
        // The object is unterminated and has unquoted text, so deserialization fails; that failure
        // must surface as a "parse error" naming the file.
        WriteManifest(root, "{ this is not valid json ");

        var ex = Assert.Throws<ArgumentException>(
            () => GalaxyConfigLoader.LoadFromFile(ManifestPath(root)));
        Assert.That(ex!.Message, Does.Contain(ManifestPath(root)));
        Assert.That(ex.Message, Does.Contain("parse error"));
    }

    [Test]
    public void LoadFromFile_UnmappedField_Throws()
    {
        var root = NewConfigsRoot();
        // Apart from one extra property this manifest is plausible, so the throw shows that
        // unmapped fields are rejected rather than ignored.
        WriteManifest(root, "{\"schemaVersion\":1,\"galaxyId\":\"t\",\"nameByLocale\":{\"ru\":\"T\"},"
                            + "\"startSectorId\":1,\"sectors\":[],\"unknownField\":true}");

        Assert.Throws<ArgumentException>(
            () => GalaxyConfigLoader.LoadFromFile(ManifestPath(root)));
    }

    [Test]
    public void LoadFromFile_JsonNull_Throws()
    {
        var root = NewConfigsRoot();
        // System.Text.Json reads a literal null as a null object rather than a parse failure, so
        // the loader reports it separately as "JSON null".
        WriteManifest(root, "null");

        var ex = Assert.Throws<ArgumentException>(
            () => GalaxyConfigLoader.LoadFromFile(ManifestPath(root)));
        Assert.That(ex!.Message, Does.Contain("JSON null"));
    }

    // --- sector load + cross-validation ----------------------------------

    [Test]
    public void LoadFromFile_MissingSectorFile_ThrowsIdentifyingEntry()
    {
        var root = NewConfigsRoot();
        // The sector file is never written, and the error must name the manifest entry that points
        // at it.
        WriteManifest(root, ManifestJson(1, (1, true, "sectors/nope.json")));

        var ex = Assert.Throws<ArgumentException>(
            () => GalaxyConfigLoader.LoadFromFile(ManifestPath(root)));
        Assert.That(ex!.Message, Does.Contain("failed to load"));
        Assert.That(ex.Message, Does.Contain("sectors/nope.json"));
    }

    [Test]
    public void LoadFromFile_BrokenSectorFile_Throws()
    {
        var root = NewConfigsRoot();
        // The file exists but is not valid JSON, and it is reported under the same "failed to
        // load" wording as a missing file.
        WriteSector(root, "broken.json", "{ not a sector }");
        WriteManifest(root, ManifestJson(1, (1, true, "sectors/broken.json")));

        var ex = Assert.Throws<ArgumentException>(
            () => GalaxyConfigLoader.LoadFromFile(ManifestPath(root)));
        Assert.That(ex!.Message, Does.Contain("failed to load"));
    }

    [Test]
    public void LoadFromFile_ManifestViolatesReciprocity_ThrowsFailedValidation()
    {
        var root = NewConfigsRoot();
        // Sector 201's gate targets sector 202, jump point 1, and sector 202's gate targets sector
        // 201, jump point 2. Both sectors keep the template's first gate with the same own id X. X
        // cannot equal both 1 and 2, so the pair can never be mutual and validation fails.
        WriteSector(root, "a.json", SingleGateSectorJson(201, 202, 1));
        WriteSector(root, "b.json", SingleGateSectorJson(202, 201, 2));
        WriteManifest(root, ManifestJson(201, (201, true, "sectors/a.json"), (202, true, "sectors/b.json")));

        var ex = Assert.Throws<ArgumentException>(
            () => GalaxyConfigLoader.LoadFromFile(ManifestPath(root)));
        Assert.That(ex!.Message, Does.Contain("failed validation"));
        Assert.That(ex.Message, Does.Contain("reciprocity is broken"));
    }

    // --- locale leaf / entry values --------------------------------------

    [Test]
    public void LoadFromFile_ManifestNullLocaleValue_ThrowsWithPath()
    {
        var root = NewConfigsRoot();
        // A null leaf inside nameByLocale must be rejected with the manifest path and the field
        // name.
        WriteManifest(root, "{\"schemaVersion\":1,\"galaxyId\":\"t\",\"nameByLocale\":{\"ru\":null},"
                            + "\"startSectorId\":1,\"sectors\":[]}");

        var ex = Assert.Throws<ArgumentException>(
            () => GalaxyConfigLoader.LoadFromFile(ManifestPath(root)));
        Assert.That(ex!.Message, Does.Contain(ManifestPath(root)));
        Assert.That(ex.Message, Does.Contain("nameByLocale"));
    }

    [Test]
    public void LoadFromFile_SectorEntryNullLocaleValue_ThrowsWithPath()
    {
        var root = NewConfigsRoot();
        // The top level is valid and only the first entry's nameByLocale holds a null. The sector
        // file a.json is never written, so this error must be raised before any sector is loaded.
        // The message uses the indexed path sectors[0].nameByLocale.
        WriteManifest(root, "{\"schemaVersion\":1,\"galaxyId\":\"t\",\"nameByLocale\":{\"ru\":\"T\",\"en\":\"T\"},"
                            + "\"nativeLocale\":\"en\",\"startSectorId\":1,\"sectors\":"
                            + "[{\"sectorId\":1,\"file\":\"sectors/a.json\",\"enabled\":true,"
                            + "\"nameByLocale\":{\"ru\":null},\"nativeLocale\":\"ru\"}]}");

        var ex = Assert.Throws<ArgumentException>(
            () => GalaxyConfigLoader.LoadFromFile(ManifestPath(root)));
        Assert.That(ex!.Message, Does.Contain(ManifestPath(root)));
        Assert.That(ex.Message, Does.Contain("sectors[0].nameByLocale"));
    }

    [Test]
    public void LoadFromFile_ManifestEmptyLocaleValue_ThrowsWithPath()
    {
        var root = NewConfigsRoot();
        // An empty string gets its own "non-empty string" message, separate from the null case.
        WriteManifest(root, "{\"schemaVersion\":1,\"galaxyId\":\"t\",\"nameByLocale\":{\"ru\":\"\"},"
                            + "\"startSectorId\":1,\"sectors\":[]}");

        var ex = Assert.Throws<ArgumentException>(
            () => GalaxyConfigLoader.LoadFromFile(ManifestPath(root)));
        Assert.That(ex!.Message, Does.Contain("non-empty string"));
    }

    [Test]
    public void LoadFromFile_ValidManifest_ReturnsSectorsAlignedWithManifest()
    {
        var root = NewConfigsRoot();
        // Both sectors are gateless filler, so cross-validation has nothing to reject. Sector 302
        // is marked disabled.
        WriteSector(root, "a.json", NoGateSectorJson(301));
        WriteSector(root, "b.json", NoGateSectorJson(302));
        WriteManifest(root, ManifestJson(301, (301, true, "sectors/a.json"), (302, false, "sectors/b.json")));

        var loaded = GalaxyConfigLoader.LoadFromFile(ManifestPath(root));

        // The disabled sector still loads and sits at index 1. Sectors therefore follows manifest
        // order and includes disabled entries.
        Assert.That(loaded.Sectors, Has.Count.EqualTo(2));
        Assert.That(loaded.Sectors[0].Sector!.SectorId, Is.EqualTo(301));
        Assert.That(loaded.Sectors[1].Sector!.SectorId, Is.EqualTo(302));
        Assert.That(loaded.Manifest.StartSectorId, Is.EqualTo(301));
    }
}
