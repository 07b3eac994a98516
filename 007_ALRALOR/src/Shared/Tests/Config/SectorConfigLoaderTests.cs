/*
 * Tests for SectorConfigLoader.LoadFromFile and for the JSON format that ConfigJson.Options
 * produces and accepts. Most tests start from the known-good sector returned by
 * WorldContentTestData.LoadPerekrestok and serialize it. They then break it in one of two ways: by
 * mutating the object before serialization, or by editing the JSON text afterwards. The result is
 * written to a temp file and loaded. A bad file must fail as an ArgumentException whose message
 * names the full path and the offending field, with the underlying JsonException or IOException
 * kept as the inner exception. Every temp file is recorded in one shared list, and TearDown
 * deletes them after each test.
 */
using System.Text.Json;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.Config;

[TestFixture]
public class SectorConfigLoaderTests
{
    /// <summary>
    /// Paths written by WriteTempJson during the current test; TearDown deletes each one and
    /// empties the list.
    /// </summary>
    private readonly List<string> _tempFiles = new();

    [TearDown]
    public void TearDown()
    {
        // Clean up temporary files regardless of test outcome.
        foreach (var file in _tempFiles)
        {
            if (File.Exists(file)) File.Delete(file);
        }
        // NUnit reuses one fixture instance across the tests in this class, so without this Clear
        // the list would keep growing with paths that are already gone.
        _tempFiles.Clear();
    }

    private string WriteTempJson(string content)
    {
        // The "N" format gives 32 hex digits with no hyphens, so every call gets its own file name
        // and tests never overwrite each other's files.
        var path = Path.Combine(Path.GetTempPath(), $"u2-sector-test-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, content);
        _tempFiles.Add(path);
        return path;
    }

    // ---- helpers for the sanity mutation checks ------------------------------------------

    /// <summary>Serialized JSON of the known-good Перекрёсток sector,
    /// optionally mutated before serialization, so mutation checks build on a correct
    /// base file.</summary>
    private static string SerializePerekrestok(Action<LocationConfig>? mutate = null)
    {
        var config = WorldContentTestData.LoadPerekrestok();
        // The mutation edits the object, not the text, so the serializer still emits well-formed
        // JSON in which only the mutated value differs from the baseline; a null mutate leaves the
        // baseline unchanged.
        mutate?.Invoke(config);
        // The string-editing tests below search this output for needles written as "field": value,
        // with one space after the colon, so they depend on this exact formatting.
        return JsonSerializer.Serialize(config, ConfigJson.Options);
    }

    /// <summary>Replaces a single numeric JSON literal with another. The needle
    /// <c>"field": marker</c> must be present — asserted so the replacement can
    /// never be a silent no-op.</summary>
    private static string ReplaceNumberLiteral(string json, string field, string marker, string literal)
    {
        // For example, field "cPrime_mps" with marker "987654" builds the needle "cPrime_mps":
        // 987654 (field name in quotes) and swaps in the new literal after the same prefix.
        var needle = $"\"{field}\": {marker}";
        Assert.That(json, Does.Contain(needle),
            $"Маркер '{needle}' не найден в сериализованном JSON — тест требует правки.");
        // string.Replace changes every match, so callers first set the field to a distinctive
        // marker value that appears only in the place they mean to edit.
        return json.Replace(needle, $"\"{field}\": {literal}");
    }

    // ---- LoadFromFile: wrap framework exceptions into ArgumentException(fullPath) --------

    [Test]
    public void LoadFromFile_MissingFile_ThrowsArgumentException_WithFullPath()
    {
        // This path is never created, so the loader has to report the missing file itself rather
        // than return a default config.
        var missing = Path.Combine(Path.GetTempPath(), $"u2-missing-{Guid.NewGuid():N}.json");
        var ex = Assert.Throws<ArgumentException>(
            () => SectorConfigLoader.LoadFromFile(missing));
        Assert.That(ex!.Message, Does.Contain(missing),
            "Сообщение об ошибке должно содержать полный путь для диагностики.");
    }

    [Test]
    public void LoadFromFile_TruncatedJson_FailFast_NoSilentDefault()
    {
        var full = SerializePerekrestok();
        // Keeping only the first half of the characters ends the document mid-structure, so
        // parsing must fail with a JsonException rather than produce a partly filled config.
        var truncated = full[..(full.Length / 2)];
        var path = WriteTempJson(truncated);
        var ex = Assert.Throws<ArgumentException>(
            () => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain(path), "Полный путь файла в сообщении.");
        Assert.That(ex.InnerException, Is.InstanceOf<JsonException>(),
            "Детали JsonException должны быть обёрнуты, не потеряны.");
        Assert.That(ex.Message, Does.Contain("line"),
            "Сообщение должно включать номер строки из JsonException.");
    }

    [Test]
    public void LoadFromFile_UnknownField_Stationz_Disallowed()
    {
        // Переименовываем "stations" → "stationz".
        var json = SerializePerekrestok().Replace("\"stations\":", "\"stationz\":");
        var path = WriteTempJson(json);
        var ex = Assert.Throws<ArgumentException>(
            () => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain("stationz"),
            "Имя неизвестного поля должно быть в сообщении об ошибке.");
        Assert.That(ex.InnerException, Is.InstanceOf<JsonException>());
    }

    [Test]
    public void LoadFromFile_JsonNullLiteral_Throws()
    {
        // The literal null is valid JSON and deserializes to a null reference rather than
        // throwing, so the loader has to detect that case itself.
        var path = WriteTempJson("null");
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain(path));
    }

    [Test]
    public void LoadFromFile_SerializedPerekrestok_Loads()
    {
        var path = WriteTempJson(SerializePerekrestok());
        var config = SectorConfigLoader.LoadFromFile(path);
        Assert.That(config.Name, Is.EqualTo("Sector Crossroads"));
        Assert.That(config.BoundaryMode, Is.EqualTo(BoundaryMode.RadialSoft));
        Assert.That(config.Sector, Is.Not.Null);
        // The baseline sector holds three stations; this is the count after a full
        // serialize-then-load round trip.
        Assert.That(config.Sector!.Stations.Length, Is.EqualTo(3));
    }

    [Test]
    public void Vector2_ReadsExactValues()
    {
        // The property names are the lowercase "x" and "y" that the converter reads.
        var v = JsonSerializer.Deserialize<Vector2>("{\"x\":1.5,\"y\":-2.25}", ConfigJson.Options);
        Assert.That(v.X, Is.EqualTo(1.5f));
        Assert.That(v.Y, Is.EqualTo(-2.25f));
    }

    [Test]
    public void Vector2_RoundTrip_IsBitExact()
    {
        // 0.1f has no exact decimal form and 97137.336f has many significant digits, so exact
        // equality only holds if the converter writes enough digits to restore the same float
        // bits.
        var original = new Vector2(0.1f, 97137.336f);
        var json = JsonSerializer.Serialize(original, ConfigJson.Options);
        var restored = JsonSerializer.Deserialize<Vector2>(json, ConfigJson.Options);
        // Exact equality (no tolerance): 0.1f and large floats must round-trip losslessly.
        Assert.That(restored.X, Is.EqualTo(original.X));
        Assert.That(restored.Y, Is.EqualTo(original.Y));
    }

    [Test]
    public void Vector2_MissingY_Throws()
    {
        // Absent "y" must fail (no silent default).
        Assert.Throws<JsonException>(
            () => JsonSerializer.Deserialize<Vector2>("{\"x\":1}", ConfigJson.Options));
    }

    [Test]
    public void Vector2_MissingX_Throws()
    {
        // Absent "x" must fail (no silent default).
        Assert.Throws<JsonException>(
            () => JsonSerializer.Deserialize<Vector2>("{\"y\":1}", ConfigJson.Options));
    }

    [Test]
    public void Vector2_UnknownField_Throws()
    {
        // Unknown field "z" must throw JsonException (no silent skip of typos).
        Assert.Throws<JsonException>(
            () => JsonSerializer.Deserialize<Vector2>("{\"x\":1,\"y\":2,\"z\":3}", ConfigJson.Options));
    }

    [Test]
    public void LoadFromFile_StationPosition_SurvivesRoundTripExactly()
    {
        var path = WriteTempJson(SerializePerekrestok());
        var config = SectorConfigLoader.LoadFromFile(path);
        // The first station in the baseline; the test checks that its position values (16000,
        // 4000) survive serialization and reloading.
        var aurora = config.Sector!.Stations[0];
        Assert.That(aurora.Position.X, Is.EqualTo(16_000f),
            "Позиция НЕ должна молча стать (0,0).");
        Assert.That(aurora.Position.Y, Is.EqualTo(4_000f));
    }

    // ---- no obsolete serialized fields; enums as strings; readable text -------------------

    [Test]
    public void Serialize_OmitsObsoleteBoundarySize()
    {
        // boundarySize_m is marked [Obsolete] and must not appear in the output at all.
        Assert.That(SerializePerekrestok(), Does.Not.Contain("boundarySize_m"),
            "[Obsolete]-свойство не должно сериализоваться.");
    }

    [Test]
    public void LoadFromFile_ObsoleteFieldInJson_Disallowed()
    {
        // Load must NOT silently accept an obsolete field as configuration.
        var json = SerializePerekrestok().Replace(
            "\"cPrime_mps\":", "\"boundarySize_m\": 1.0, \"cPrime_mps\":");
        var path = WriteTempJson(json);
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain("boundarySize_m"));
    }

    [Test]
    public void Serialize_EnumsAsStrings()
    {
        var json = SerializePerekrestok();
        // Enums must be written by name; the numeric-enum test below checks that reading numbers
        // is also refused.
        Assert.That(json, Does.Contain("\"RadialSoft\""), "BoundaryMode — строкой.");
        Assert.That(json, Does.Contain("\"Mining\""), "StationSpecialization — строкой.");
    }

    [Test]
    public void Serialize_OmitsComputedGetOnlyProperties()
    {
        Assert.That(SerializePerekrestok(), Does.Not.Contain("isToroidal"));
    }

    [Test]
    public void Serialize_LocalizedNames_ReadableNotEscaped()
    {
        var json = SerializePerekrestok();
        Assert.That(json, Does.Contain("Аврора"));
        Assert.That(json, Does.Contain("奥罗拉"));
        Assert.That(json, Does.Not.Contain("\\u041F"), "Кириллица не должна экранироваться.");
    }

    [Test]
    public void Serialize_LocaleKeys_NotCamelCased()
    {
        var json = SerializePerekrestok();
        Assert.That(json, Does.Contain("\"ru\":"));
        Assert.That(json, Does.Contain("\"zh\":"));
        Assert.That(json, Does.Contain("\"en\":"));
    }

    [Test]
    public void LoadFromFile_DockRadiusZero_FailsSanityCheck()
    {
        // A zero radius is valid JSON, so the loader's post-parse sanity check must reject it,
        // naming the C# property DockRadius_m rather than the camel-cased JSON key.
        var path = WriteTempJson(SerializePerekrestok(c => c.Sector!.Stations[0].DockRadius_m = 0f));
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain("DockRadius_m"));
        Assert.That(ex.Message, Does.Contain(path), "Полный путь файла в сообщении.");
    }

    [Test]
    public void LoadFromFile_CPrimeZero_FailsSanityCheck()
    {
        var path = WriteTempJson(SerializePerekrestok(c => c.CPrime_mps = 0f));
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain("CPrime_mps"));
    }

    // ---- overflow: numbers that overflow float to Infinity --------------------------------
    // "1e40" — JSON-валидный токен, который при разборе во float переполняется до Infinity.

    [Test]
    public void LoadFromFile_CPrimeOverflowsToInfinity_FailsSanityCheck()
    {
        // The value is first set to the distinctive 987654 so the needle is unique, then replaced
        // with 1e40. That is above float's maximum of about 3.4e38, so it reads as Infinity, and
        // the sanity check must reject the non-finite value.
        var json = ReplaceNumberLiteral(SerializePerekrestok(c => c.CPrime_mps = 987654f),
            "cPrime_mps", "987654", "1e40");
        var path = WriteTempJson(json);
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain("CPrime_mps"));
    }

    [Test]
    public void LoadFromFile_DockRadiusOverflowsToInfinity_FailsSanityCheck()
    {
        var json = ReplaceNumberLiteral(SerializePerekrestok(c => c.Sector!.Stations[0].DockRadius_m = 654321f),
            "dockRadius_m", "654321", "1e40");
        var path = WriteTempJson(json);
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain("DockRadius_m"));
    }

    [Test]
    public void LoadFromFile_StationPositionOverflowsToInfinity_RejectedByConverter()
    {
        // A distinctive x of 123456 on the first station gives a needle that only that position
        // matches. Here the Vector2 converter itself rejects the overflow, so the inner exception
        // is JsonException rather than a sanity-check failure.
        var json = ReplaceNumberLiteral(
            SerializePerekrestok(c => c.Sector!.Stations[0].Position = new Vector2(123456f, 60000f)),
            "x", "123456", "1e40");
        var path = WriteTempJson(json);
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.InnerException, Is.InstanceOf<JsonException>());
        Assert.That(ex.Message, Does.Contain(path), "Полный путь файла в сообщении.");
    }

    [Test]
    public void LoadFromFile_BareNaNLiteral_RejectedByStrictNumberHandling()
    {
        // The same marker approach as above, but the replacement is a bare NaN token instead of a
        // large number.
        var json = ReplaceNumberLiteral(SerializePerekrestok(c => c.CPrime_mps = 987654f),
            "cPrime_mps", "987654", "NaN");
        var path = WriteTempJson(json);
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        // Голый токен NaN не является валидным JSON-числом — парсер отказывает.
        Assert.That(ex!.InnerException, Is.InstanceOf<JsonException>());
    }

    [Test]
    public void LoadFromFile_DuplicateStationIds_FailsSanityCheck()
    {
        // The second station's Id is set to 1, which the test expects to clash with another
        // station. The message must mention Id and the repeated value.
        var path = WriteTempJson(SerializePerekrestok(c => c.Sector!.Stations[1].Id = 1));
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain("Id").IgnoreCase);
        Assert.That(ex.Message, Does.Contain("1"), "Дублирующийся Id — в сообщении.");
    }

    [Test]
    public void LoadFromFile_NumericEnumToken_Rejected()
    {
        var baseline = SerializePerekrestok();
        // The needle is checked for first so that a change in the serializer's format fails loudly
        // instead of silently skipping the replacement.
        var needle = "\"boundaryMode\": \"RadialSoft\"";
        Assert.That(baseline, Does.Contain(needle),
            "Маркер boundaryMode не найден в сериализованном JSON — тест требует правки.");
        // 999 is a number where a name is expected, so the enum converter must refuse integer
        // tokens rather than cast them to an undefined enum value.
        var path = WriteTempJson(baseline.Replace(needle, "\"boundaryMode\": 999"));
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain(path), "Полный путь файла в сообщении.");
        Assert.That(ex.InnerException, Is.InstanceOf<JsonException>());
    }

    // ---- null robustness ------------------------------------------------------------------
    // A literal JSON null in any node must be rejected explicitly, with an error that names
    // the node and the full file path.

    /// <summary>Applies mutation to the known-good baseline, writes it to a temp file
    /// and asserts that loading gives <see cref="ArgumentException"/> whose Message
    /// contains BOTH the file path and the <paramref name="expectedNode"/>.</summary>
    private void AssertLoadRejectsNullNode(Action<LocationConfig> mutate, string expectedNode)
    {
        // The expected node names use the camel-cased JSON path in quotes with indexes, for
        // example 'sector.stations[0]'; for deeper nodes the tests match only the tail, such as
        // nameByLocale[ru].
        var path = WriteTempJson(SerializePerekrestok(mutate));
        var ex = Assert.Throws<ArgumentException>(
            () => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain(path), "Полный путь файла в сообщении.");
        // Both the path and the node name are asserted, so a generic "null value" error that does
        // not locate the problem fails the test.
        Assert.That(ex.Message, Does.Contain(expectedNode), "Имя узла — в сообщении.");
    }

    [Test]
    public void LoadFromFile_SectorNull_ThrowsWithPath()
        => AssertLoadRejectsNullNode(c => c.Sector = null, "'sector'");

    [Test]
    public void LoadFromFile_StationsNull_ThrowsWithPath()
        => AssertLoadRejectsNullNode(c => c.Sector!.Stations = null!, "'sector.stations'");

    [Test]
    public void LoadFromFile_NullStationElement_ThrowsWithPath()
        => AssertLoadRejectsNullNode(c => c.Sector!.Stations[0] = null!, "'sector.stations[0]'");

    [Test]
    public void LoadFromFile_ZonesNull_ThrowsWithPath()
        => AssertLoadRejectsNullNode(c => c.Sector!.Zones = null!, "'sector.zones'");

    [Test]
    public void LoadFromFile_JumpPointsNull_ThrowsWithPath()
        => AssertLoadRejectsNullNode(c => c.Sector!.JumpPoints = null!, "'sector.jumpPoints'");

    [Test]
    public void LoadFromFile_DecorationsNull_ThrowsWithPath()
        => AssertLoadRejectsNullNode(c => c.Sector!.Decorations = null!, "'sector.decorations'");

    [Test]
    public void LoadFromFile_StationNameByLocaleNull_ThrowsWithPath()
        => AssertLoadRejectsNullNode(c => c.Sector!.Stations[0].NameByLocale = null!, "nameByLocale");

    [Test]
    public void LoadFromFile_StationProducedCargoIdsNull_ThrowsWithPath()
        => AssertLoadRejectsNullNode(c => c.Sector!.Stations[0].ProducedCargoIds = null!, "producedCargoIds");

    [Test]
    public void LoadFromFile_JumpPointSignTextNull_ThrowsWithPath()
        => AssertLoadRejectsNullNode(c => c.Sector!.JumpPoints[0].SignTextByLocale = null!, "signTextByLocale");

    /// <summary>
    /// This nulls one dictionary value, not the whole dictionary, so the check must look inside the
    /// map and report the key it failed on.
    /// </summary>
    [Test]
    public void LoadFromFile_StationNameByLocaleNullValue_ThrowsWithPath()
        => AssertLoadRejectsNullNode(c => c.Sector!.Stations[0].NameByLocale["ru"] = null!, "nameByLocale[ru]");

    [Test]
    public void LoadFromFile_JumpPointSignTextNullValue_ThrowsWithPath()
        => AssertLoadRejectsNullNode(c => c.Sector!.JumpPoints[0].SignTextByLocale["ru"] = null!, "signTextByLocale[ru]");

    /// <summary>
    /// The list exists but its first element is null, so the element check must report the index.
    /// </summary>
    [Test]
    public void LoadFromFile_StationProducedCargoIdNullElement_ThrowsWithPath()
        => AssertLoadRejectsNullNode(c => c.Sector!.Stations[0].ProducedCargoIds[0] = null!, "producedCargoIds[0]");

    [Test]
    public void LoadFromFile_NullClusterElement_ThrowsWithPath()
        => AssertLoadRejectsNullNode(
            c => c.AsteroidField!.Clusters[0] = null!,
            "clusters[0]");

    // ---- file IO failures: wrapped into ArgumentException with the full path ---------------

    [Test]
    public void LoadFromFile_PathIsDirectory_ThrowsArgumentException_WithFullPath()
    {
        // The directory is not tracked in _tempFiles, so this test removes it itself in the
        // finally block; a non-recursive Directory.Delete works because the directory stays empty.
        var dir = Path.Combine(Path.GetTempPath(), $"u2-sector-dir-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        try
        {
            var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(dir));
            Assert.That(ex!.Message, Does.Contain(dir), "Полный путь — в сообщении.");
            // The message must say that the path is a directory, not just that reading failed.
            Assert.That(ex.Message, Does.Contain("directory"), "Причина (директория) — в сообщении.");
        }
        finally { Directory.Delete(dir); }
    }

    [Test]
    public void LoadFromFile_RadialSoftWithoutRadialSoftWall_ThrowsWithPath()
        => AssertLoadRejectsNullNode(c => c.RadialSoftWall = null!, "'radialSoftWall'");

    [Test]
    public void LoadFromFile_SoftWallModeWithoutSoftWall_ThrowsWithPath()
        => AssertLoadRejectsNullNode(
            c => { c.BoundaryMode = BoundaryMode.SoftWall; c.SoftWall = null!; },
            "'softWall'");

    [Test]
    public void LoadFromFile_RadialSoftWallRadiusZero_FailsSanityCheck()
    {
        var path = WriteTempJson(SerializePerekrestok(c => c.RadialSoftWall!.Radius_m = 0f));
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain("Radius_m"));
        Assert.That(ex.Message, Does.Contain(path), "Полный путь файла в сообщении.");
    }

    [Test]
    public void LoadFromFile_RadialSoftWallRadiusOverflowsToInfinity_FailsSanityCheck()
    {
        var json = ReplaceNumberLiteral(
            SerializePerekrestok(c => c.RadialSoftWall!.Radius_m = 112233f),
            "radius_m", "112233", "1e40");
        var path = WriteTempJson(json);
        Assert.That(
            Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path))!.Message,
            Does.Contain("Radius_m"));
    }

    [Test]
    public void LoadFromFile_SoftWallActivationDistanceZero_FailsSanityCheck()
    {
        var path = WriteTempJson(SerializePerekrestok(
            c => { c.BoundaryMode = BoundaryMode.SoftWall;
                   // The mode switch is needed so that the SoftWall section is the one being
                   // checked; a zero activation distance must fail the sanity check.
                   c.SoftWall = new SoftWallConfig { ActivationDistance_m = 0f }; }));
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain("ActivationDistance_m"));
        Assert.That(ex.Message, Does.Contain(path), "Полный путь файла в сообщении.");
    }

    [Test]
    public void LoadFromFile_SoftWallModeWithValidSoftWall_Loads()
    {
        var path = WriteTempJson(SerializePerekrestok(
            c => { c.BoundaryMode = BoundaryMode.SoftWall; c.SoftWall = new SoftWallConfig(); }));
        var config = SectorConfigLoader.LoadFromFile(path);
        Assert.That(config.BoundaryMode, Is.EqualTo(BoundaryMode.SoftWall));
        Assert.That(config.SoftWall, Is.Not.Null);
    }

    [Test]
    public void LoadFromFile_FileLockedExclusively_WrapsIOExceptionWithPath()
    {
        // Держим файл эксклюзивно: File.Exists==true, но чтение → IOException
        // (sharing violation). Обёртка обязана дать ArgumentException с полным путём.
        var path = WriteTempJson(SerializePerekrestok());
        // FileShare.None makes the loader's own open fail with IOException while File.Exists still
        // returns true. The using declaration keeps the lock until the method returns, which
        // releases it before TearDown deletes the file.
        using var locked = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain(path), "Полный путь — в сообщении.");
        Assert.That(ex.InnerException, Is.InstanceOf<IOException>(),
            "Исходная IO-ошибка должна быть сохранена как inner exception.");
    }

    [Test]
    public void LoadFromFile_StationOutsideBounds_FailsViaValidator()
    {
        // Loader runs the full Validator too — a station outside the sector bounds
        // must be caught, not pass silently.
        var path = WriteTempJson(SerializePerekrestok(
            c => c.Sector!.Stations[0].Position = new Vector2(500_000f, 0f)));
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain("outside sector bounds"));
        Assert.That(ex.Message, Does.Contain(path), "Полный путь файла — в сообщении.");
    }

    [Test]
    public void LoadFromFile_UndockExitDistanceNotAboveDockRadius_FailsViaValidator()
    {
        // Setting the exit distance equal to the dock radius keeps it positive and finite, so it
        // passes the sanity check; the Validator requires it to be strictly greater than the
        // radius.
        var path = WriteTempJson(SerializePerekrestok(
            c => c.Sector!.Stations[0].UndockExitDistance_m = c.Sector!.Stations[0].DockRadius_m));
        // UndockExitDistance = DockRadius passes sanity (>0 finite), fails Validator.
        var ex = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path));
        Assert.That(ex!.Message, Does.Contain("UndockExitDistance_m"));
    }
}
