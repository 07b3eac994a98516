using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.Tests.PowerThermal;

namespace ALRALOR.Shared.Tests.Config;

/// <summary>
/// M063.07 §12.1: <b>server</b>-слой загрузчика каталога кораблей. Проверяет
/// поведение <see cref="ShipCatalogLoader"/>: совпадение коммиченного
/// strizh.json с canon, валидацию (null-секции и scalar-поля, F=ma,
/// конечность и знак тяги, неизвестное поле, обрезанный JSON, null-root),
/// границы директории (пустая/отсутствующая/дубликат/атомарность провала)
/// и полный абсолютный путь в каждом сообщении.
/// </summary>
[TestFixture]
public class ShipCatalogLoaderTests
{
    private static string CommittedStrizhJson => Path.Combine(
        AppContext.BaseDirectory, "Tests", "Fixtures", "Ships", "strizh-literal-v0.8.json");

    private readonly List<string> _tempFiles = new();
    private readonly List<string> _tempDirs = new();

    [SetUp]
    public void SetUp()
    {
        // ShipCatalog is static shared state. Reset here, and again in TearDown, keeps
        // registrations from one test out of the Count == 0 checks in another.
        ShipCatalog.Reset();
    }

    [TearDown]
    public void TearDown()
    {
        ShipCatalog.Reset();
        foreach (string path in _tempFiles)
        {
            if (File.Exists(path)) File.Delete(path);
        }
        _tempFiles.Clear();
        foreach (string path in _tempDirs)
        {
            // Recursive delete is needed because some tests fill these directories with JSON
            // files.
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        _tempDirs.Clear();
    }

    /// <summary>
    /// Побайтовый baseline — смысл (каждое поле, каждое имя, T-14): коммиченный
    /// strizh.json напрямую совпадает с <see cref="ShipCatalogTestData"/> (тот
    /// же canon), tolerance 0.
    /// </summary>
    [Test]
    public void LoadFromFile_CommittedStrizh_MatchesCanon_Tolerance0()
    {
        Assert.That(File.Exists(CommittedStrizhJson), Is.True,
            $"Файл не найден: {CommittedStrizhJson}. Проверь CopyToOutputDirectory (configs/**/*.json).");

        ShipConfig loaded = ShipCatalogLoader.LoadFromFile(CommittedStrizhJson);

        ShipCatalogTestData.AssertEqual(ShipCatalogTestData.CanonStrizh(), loaded);
    }

    /// <summary>
    /// Засевание директории + каталожный геттер: запись, полученная через
    /// <c>ShipCatalog.TryGet</c>, совпадает с canon, к которому применён
    /// квалификационный F2-профиль.
    /// </summary>
    [Test]
    public void LoadDirectory_CommittedShips_RegistersStrizhRetrievable()
    {
        // The shared discovery root can hold more ships, so only a lower bound is asserted.
        Assert.That(ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot), Is.GreaterThanOrEqualTo(1),
            "Как минимум strizh.json загружен.");

        Assert.That(ShipCatalog.TryGet("strizh", out ShipConfig? strizh), Is.True);
        // The expected record is the canon with the strict F2 catalog's
        // qualification profile applied to it.
        F2ShipProfileCatalog f2Startup = F2ShipProfileLoader.LoadFromDirectory(
            F2Thermal034PortTests.DirectoryPath);
        F2ShipProfilePackage startupProfile = f2Startup.Resolve(
            presetId: "strizh", presetRevision: 1, hullId: "strizh",
            use: F2ProfileUse.Qualification);
        // The directory load applies the F2 qualification profile, so comparing against bare canon
        // would fail. The expected record must go through the same ApplyTo.
        ShipConfig expected = startupProfile.Flight.AssemblyTtx.ApplyTo(ShipCatalogTestData.CanonStrizh());
        ShipCatalogTestData.AssertEqual(expected, strizh!);
    }

    /// <summary>
    /// M063.07-REOPEN Фаза 2: collision enforcement consumes the player ship's
    /// authored collider envelope rather than a hardcoded radius. Committed
    /// strizh.json (the committed Sputnik player ship) must supply an envelope
    /// of at least <c>sqrt(881.51117) * 0.5</c> m, and the same envelope must
    /// still fit the S gate (the smallest caliber) so a ship built from this
    /// authored contract retains a real transit window against the smallest
    /// gate.
    /// </summary>
    [Test]
    public void CommittedPlayerShip_CollisionEnvelope_CoversDieselPonyAndFitsSmallGate()
    {
        // The minimum radius is half the square root of 881.51117, which is about 14.85 m. The
        // 0.001 slack on the next assert allows for float rounding between this value and the
        // authored one.
        float sputnikRadiusM = MathF.Sqrt(881.51117f) * 0.5f;

        ShipConfig loaded = ShipCatalogLoader.LoadFromFile(CommittedStrizhJson);
        Assert.That(loaded.Geometry.CollisionRadius_m, Is.GreaterThanOrEqualTo(sputnikRadiusM - 0.001f),
            "Авторитетный контур не должен проходить сквозь фактический корпус Спутника.");
        // The full diameter, twice the radius, must be strictly smaller than the S gap width, not
        // just the radius. S is the smallest caliber, so fitting it covers the larger gates too.
        Assert.That(2f * loaded.Geometry.CollisionRadius_m, Is.LessThan(GateGeometry.GapWidth_m(GateCaliber.S)),
            "Фактический контур Спутника обязан проходить минимальный створ S.");

        // Evaluate the real transit predicate: the ship arms on one side of
        // the gate centre and must pass once it reaches the other side.
        Vector2 start = new(0f, 0f);
        // The two probe points sit one radius on either side of the gate centre at the origin,
        // with a zero angle. The first step must arm the predicate, and the second, fed the armed
        // phase, must report a pass.
        Vector2 insideBoundary = new(sputnikRadiusM, 0f);
        Vector2 outsideBoundary = new(-sputnikRadiusM, 0f);
        GateTransitStep armed = GateTransitPredicate.Step(
            GateTransitPhase.Idle, start, 0f,
            GateGeometry.GapWidth_m(GateCaliber.S), insideBoundary, sputnikRadiusM);
        GateTransitStep passed = GateTransitPredicate.Step(
            armed.Phase, start, 0f,
            GateGeometry.GapWidth_m(GateCaliber.S), outsideBoundary, sputnikRadiusM);
        Assert.That(armed.Phase, Is.EqualTo(GateTransitPhase.Armed));
        Assert.That(passed.Passed, Is.True,
            "Sputnik on the gate centreline must complete the real transit predicate.");
    }

    /// <summary>
    /// M063.07 §9.1 F=ma: рассогласованный config даже валидной формы всё
    /// равно не доезжает до статики.
    /// </summary>
    [Test]
    public void LoadFromFile_InconsistentFaMa_FailsValidation_WithPath()
    {
        ShipConfig bad = ShipCatalogTestData.CanonStrizh();
        // 200 is deliberately off from thrust divided by dry mass. The JSON is well formed, so
        // only the F=ma check can reject it.
        bad.Propulsion.AccelerationAtDryMass_mps2.Forward = 200f; // заведомо разнёсся с F=ma
        string path = WriteTempJson(JsonSerializer.Serialize(bad, ConfigJson.Options));

        var ex = Assert.Throws<ArgumentException>(() => ShipCatalogLoader.LoadFromFile(path));

        Assert.That(ex!.Message, Does.Contain("F=ma"),
            "Причина (F=ma) — в сообщении.");
        Assert.That(ex.Message, Does.Contain(path), "Полный путь файла — в сообщении.");
    }

    /// <summary>
    /// Одна null-секция или null-поле ровно за раз: мутируется свежая копия
    /// canon-модели, которая затем сериализуется во временный JSON.
    /// </summary>
    private void AssertLoadRejectsNullNode(Action<ShipConfig> mutate, string expectedNode)
    {
        ShipConfig bad = ShipCatalogTestData.CanonStrizh();
        // Each test nulls exactly one node on a fresh canon copy. Any failure can then be blamed
        // on that node alone, and the name check confirms it.
        mutate(bad);
        string path = WriteTempJson(JsonSerializer.Serialize(bad, ConfigJson.Options));

        var ex = Assert.Throws<ArgumentException>(() => ShipCatalogLoader.LoadFromFile(path));

        Assert.That(ex!.Message, Does.Contain(path), "Полный путь файла в сообщении.");
        Assert.That(ex.Message, Does.Contain(expectedNode), "Имя узла — в сообщении.");
    }

    [Test]
    public void LoadFromFile_NullMeta_ThrowsWithPath() =>
        AssertLoadRejectsNullNode(s => s.Meta = null!, "meta");

    [Test]
    public void LoadFromFile_NullHull_ThrowsWithPath() =>
        AssertLoadRejectsNullNode(s => s.Hull = null!, "hull");

    [Test]
    public void LoadFromFile_NullClassification_ThrowsWithPath() =>
        AssertLoadRejectsNullNode(s => s.Classification = null!, "classification");

    [Test]
    public void LoadFromFile_NullPropulsion_ThrowsWithPath() =>
        AssertLoadRejectsNullNode(s => s.Propulsion = null!, "propulsion");

    [Test]
    public void LoadFromFile_NullThrustForce_ThrowsWithPath() =>
        AssertLoadRejectsNullNode(s => s.Propulsion.ThrustForce_MN = null!, "thrustForce_MN");

    [Test]
    public void LoadFromFile_NullFlightAssist_ThrowsWithPath() =>
        AssertLoadRejectsNullNode(s => s.FlightAssist = null!, "flightAssist");

    [Test]
    public void LoadFromFile_NullMediaSprite_ThrowsWithPath() =>
        AssertLoadRejectsNullNode(s => s.Media.Sprite = null!, "media.sprite");

    /// <summary>
    /// Вложенный scalar — не заменяет проверку вложенной секции (см.
    /// <see cref="LoadFromFile_NullMediaSprite_ThrowsWithPath"/>).
    /// </summary>
    [Test]
    public void LoadFromFile_NullMetaName_ThrowsWithPath() =>
        AssertLoadRejectsNullNode(s => s.Meta.Name = null!, "meta.name");

    [Test]
    public void LoadFromFile_NullMetaVersion_ThrowsWithPath() =>
        AssertLoadRejectsNullNode(s => s.Meta.Version = null!, "meta.version");

    [Test]
    public void LoadFromFile_NullClassificationType_ThrowsWithPath() =>
        AssertLoadRejectsNullNode(s => s.Classification.Type = null!, "classification.type");

    [Test]
    public void LoadFromFile_NullSpriteName_ThrowsWithPath() =>
        AssertLoadRejectsNullNode(s => s.Media.Sprite.Name = null!, "media.sprite.name");

    [Test]
    public void LoadFromFile_BlankMetaId_ThrowsWithPath()
    {
        ShipConfig bad = ShipCatalogTestData.CanonStrizh();
        // Whitespace-only counts as blank. The value is not null, so this tests the blank check
        // rather than the null check.
        bad.Meta.Id = "   ";
        string path = WriteTempJson(JsonSerializer.Serialize(bad, ConfigJson.Options));

        var ex = Assert.Throws<ArgumentException>(() => ShipCatalogLoader.LoadFromFile(path));

        Assert.That(ex!.Message, Does.Contain("meta.id"));
        Assert.That(ex.Message, Does.Contain(path), "Полный путь файла в сообщении.");
    }

    [Test]
    public void LoadFromFile_MissingFile_ThrowsWithFullPath()
    {
        // A GUID name makes sure the path does not exist and no test run collides with another.
        string missing = Path.Combine(Path.GetTempPath(), $"u2-missing-ship-{Guid.NewGuid():N}.json");

        var ex = Assert.Throws<ArgumentException>(() => ShipCatalogLoader.LoadFromFile(missing));

        Assert.That(ex!.Message, Does.Contain(missing));
    }

    [Test]
    public void LoadFromFile_TruncatedJson_FailFast_NoSilentDefault()
    {
        string full = File.ReadAllText(CommittedStrizhJson);
        // Cutting the text at half its length always leaves unbalanced JSON. The message must
        // carry the line number, and the JsonException must be kept as the inner exception.
        string path = WriteTempJson(full[..(full.Length / 2)]); // оборванный пополам

        var ex = Assert.Throws<ArgumentException>(() => ShipCatalogLoader.LoadFromFile(path));

        Assert.That(ex!.Message, Does.Contain(path), "Полный путь файла в сообщении.");
        Assert.That(ex.InnerException, Is.InstanceOf<JsonException>(),
            "Детали JsonException должны быть обёрнуты, не потеряны.");
        Assert.That(ex.Message, Does.Contain("line"),
            "Номер строки из JsonException.");
    }

    /// <summary>
    /// Неизвестное поле запрещено. Имя неизвестного поля — частая опечатка в
    /// конфигах дизайнеров (<c>"dryMassTon"</c> вместо канона
    /// <c>"dryMass_t"</c>) — должно быть в сообщении.
    /// </summary>
    [Test]
    public void LoadFromFile_UnknownField_Disallowed()
    {
        string original = File.ReadAllText(CommittedStrizhJson);
        // Renames a real key so the JSON no longer matches any property. With unknown fields
        // disallowed, this must fail with the typo'd name in the message. Valid JSON that gets
        // through silently would have lost the field's value.
        string mutated = original.Replace("\"dryMass_t\":", "\"dryMassZZZ_t\":");
        string path = WriteTempJson(mutated);

        var ex = Assert.Throws<ArgumentException>(() => ShipCatalogLoader.LoadFromFile(path));

        Assert.That(ex!.Message, Does.Contain("dryMassZZZ_t"),
            "Имя неизвестного поля должно быть в сообщении об ошибке.");
        Assert.That(ex.InnerException, Is.InstanceOf<JsonException>());
    }

    [Test]
    public void LoadFromFile_JsonNullLiteral_Throws()
    {
        // A literal null root deserializes to null, not an exception. The loader has to turn it
        // into an ArgumentException that names the path.
        string path = WriteTempJson("null");

        var ex = Assert.Throws<ArgumentException>(() => ShipCatalogLoader.LoadFromFile(path));

        Assert.That(ex!.Message, Does.Contain(path));
    }

    [Test]
    public void LoadFromFile_ThrustOverflowsToInfinity_FailsValidation()
    {
        string original = File.ReadAllText(CommittedStrizhJson);
        // Swaps the forward thrust literal for 1e40, which is past float's maximum of about
        // 3.4e38, so it becomes infinity when read into a float field. The loader must reject it
        // as not finite. The Replace must find the literal exactly as written, spacing included,
        // or the file stays unchanged and the test fails.
        string mutated = original.Replace("\"forward\": 2.95", "\"forward\": 1e40"); // float-позиция, не double
        string path = WriteTempJson(mutated);

        var ex = Assert.Throws<ArgumentException>(() => ShipCatalogLoader.LoadFromFile(path));

        Assert.That(ex!.Message, Does.Contain("finite"));
        Assert.That(ex.Message, Does.Contain(path), "Полный путь файла в сообщении.");
    }

    [Test]
    public void LoadFromFile_MissingRequiredSection_Throws()
    {
        JsonObject json = JsonNode.Parse(File.ReadAllText(CommittedStrizhJson))!.AsObject();
        // Removing the key, as opposed to setting it to null, must be caught by the deserializer's
        // required-member handling. That is why a JsonException inner exception is expected.
        json.Remove("classification");
        string path = WriteTempJson(json.ToJsonString());

        var ex = Assert.Throws<ArgumentException>(() => ShipCatalogLoader.LoadFromFile(path));

        Assert.That(ex!.InnerException, Is.InstanceOf<JsonException>(),
            "Отсутствие required-секции — JsonException, обёрнут в ArgumentException.");
        Assert.That(ex.Message, Does.Contain(path), "Полный путь файла в сообщении.");
        Assert.That(ex.Message, Does.Contain("classification"), "Имя пропущенной секции — в сообщении.");
    }

    [Test]
    public void LoadFromFile_MissingScalarField_Throws()
    {
        JsonObject json = JsonNode.Parse(File.ReadAllText(CommittedStrizhJson))!.AsObject();
        json["classification"]!.AsObject().Remove("size");
        string path = WriteTempJson(json.ToJsonString());

        var ex = Assert.Throws<ArgumentException>(() => ShipCatalogLoader.LoadFromFile(path));

        Assert.That(ex!.InnerException, Is.InstanceOf<JsonException>());
        Assert.That(ex.Message, Does.Contain(path), "Полный путь файла в сообщении.");
    }

    /// <summary>
    /// Явный <c>"size": null</c> должен давать обычный ArgumentException с
    /// именем поля и полным путём, а не NullReferenceException.
    /// </summary>
    [Test]
    public void LoadFromFile_NullScalarSize_FailsValidation_NotNRE()
    {
        JsonObject json = JsonNode.Parse(File.ReadAllText(CommittedStrizhJson))!.AsObject();
        // An explicit null for a scalar must come back as a named validation error, not a
        // NullReferenceException later on.
        json["classification"]!.AsObject()["size"] = null;
        string path = WriteTempJson(json.ToJsonString());

        var ex = Assert.Throws<ArgumentException>(() => ShipCatalogLoader.LoadFromFile(path));

        Assert.That(ex!.Message, Does.Contain("size").IgnoreCase);
        Assert.That(ex.Message, Does.Contain(path), "Полный путь файла в сообщении.");
    }

    [Test]
    public void LoadFromFile_NegativeReverseThrust_FailsValidation()
    {
        ShipConfig bad = ShipCatalogTestData.CanonStrizh();
        bad.Propulsion.ThrustForce_MN.Reverse = -1f;
        string path = WriteTempJson(JsonSerializer.Serialize(bad, ConfigJson.Options));

        var ex = Assert.Throws<ArgumentException>(() => ShipCatalogLoader.LoadFromFile(path));

        Assert.That(ex!.Message, Does.Contain("must not be negative"));
        Assert.That(ex.Message, Does.Contain(path), "Полный путь файла в сообщении.");
    }

    /// <summary>
    /// Файл или директория — <c>File.Exists</c> молча возвращает false для
    /// директории; сообщение должно нести полный путь и причину.
    /// </summary>
    [Test]
    public void LoadFromFile_PathIsDirectory_ThrowsWithFullPath()
    {
        string dir = NewTempDir();

        // File.Exists returns false for a directory. Without a separate check, a directory would
        // be reported as a missing file with no reason given.
        var ex = Assert.Throws<ArgumentException>(() => ShipCatalogLoader.LoadFromFile(dir));

        Assert.That(ex!.Message, Does.Contain(dir));
        Assert.That(ex.Message, Does.Contain("directory"));
    }

    // ---------------- directory scan (1.C #6/#7: fail-fast, атомарность) ----------------

    [Test]
    public void LoadDirectory_MissingDir_ThrowsWithFullPath()
    {
        string missingDir = Path.Combine(Path.GetTempPath(), $"u2-no-ships-{Guid.NewGuid():N}");

        var ex = Assert.Throws<ArgumentException>(
            () => ShipCatalogLoader.LoadDirectory(missingDir, contentRoot: null));  // ADR 0004 #21: явный null вместо nullable-дефолта API

        Assert.That(ex!.Message, Does.Contain(missingDir));
    }

    [Test]
    public void LoadDirectory_EmptyDir_FailFast()
    {
        string dir = NewTempDir();

        var ex = Assert.Throws<ArgumentException>(
            () => ShipCatalogLoader.LoadDirectory(dir, contentRoot: null));  // ADR 0004 #21: явный null вместо nullable-дефолта API

        Assert.That(ex!.Message, Does.Contain(dir));
        Assert.That(ex.Message, Does.Contain("no *.json").IgnoreCase);
        // An empty directory is an error, not a load of zero ships, and it registers nothing.
        Assert.That(ShipCatalog.Count, Is.EqualTo(0));
    }

    [Test]
    public void LoadDirectory_DuplicateShipId_FailFast()
    {
        string dir = NewTempDir();
        string canonJson = File.ReadAllText(CommittedStrizhJson);
        File.WriteAllText(Path.Combine(dir, "strizh.json"), canonJson);
        // Same content under two file names gives two records with one id. The duplicate must be
        // caught across files, and nothing may be registered.
        File.WriteAllText(Path.Combine(dir, "strizh_copy.json"), canonJson);

        var ex = Assert.Throws<ArgumentException>(
            () => ShipCatalogLoader.LoadDirectory(dir, contentRoot: null));  // ADR 0004 #21: явный null вместо nullable-дефолта API

        Assert.That(ex!.Message, Does.Contain("duplicate").IgnoreCase);
        Assert.That(ex.Message, Does.Contain("strizh"));
        Assert.That(ShipCatalog.Count, Is.EqualTo(0),
            "Частично засеянного каталога быть не должно."); // 1.C #7 атомарность
    }

    [Test]
    public void LoadDirectory_OneInvalidFile_FailFast_NoPartialRegistration()
    {
        string dir = NewTempDir();
        File.WriteAllText(Path.Combine(dir, "strizh.json"), File.ReadAllText(CommittedStrizhJson));
        // A valid file sits beside a broken one. Whichever is read first, the catalog must stay
        // empty, so registration has to wait until every file has loaded.
        File.WriteAllText(Path.Combine(dir, "broken.json"), "{ this is not valid json");

        Assert.Throws<ArgumentException>(
            () => ShipCatalogLoader.LoadDirectory(dir, contentRoot: null));  // ADR 0004 #21: явный null вместо nullable-дефолта API

        Assert.That(ShipCatalog.Count, Is.EqualTo(0),
            "Провал любого файла директории не должен оставлять частично засеянный каталог.");
    }

    // ---------------- Помощники: temp-файлы и temp-директории ----------------

    /// <summary>
    /// Пишет содержимое во временный JSON-файл, который удаляется в
    /// <see cref="TearDown"/>.
    /// </summary>
    private string WriteTempJson(string content)
    {
        string path = Path.Combine(Path.GetTempPath(), $"u2-ship-test-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, content);
        _tempFiles.Add(path);
        return path;
    }

    private string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), $"u2-ships-dir-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        _tempDirs.Add(dir);
        return dir;
    }
}
