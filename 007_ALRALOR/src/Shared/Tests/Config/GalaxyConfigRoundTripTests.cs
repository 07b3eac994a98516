/*
 * Checks that the galaxy manifest, a single sector entry and jump point data survive a serialize,
 * deserialize and serialize cycle through the shared ConfigJson.Options. Each test builds an
 * object in memory, serializes it and reads it back. Where bit-for-bit equality is checked, the
 * test serializes the result again and compares the two JSON strings. Spot checks of individual
 * properties and substring checks on the raw JSON then fix the field names and enum spellings the
 * file format must use.
 */
using System.Collections.Generic;
using System.Text.Json;

using NUnit.Framework;

using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.Config;

/// <summary>
/// Round-trip-гейт Фазы W-C: GalaxyConfig, GalaxySectorEntry, JumpPointData — все через
/// <see cref="ConfigJson.Options"/>; enum <see cref="GateCaliber"/> и
/// <see cref="GateCondition"/> — строками lowercase-имён членов. Эталон формата one-to-one
/// взят с <c>Tests/Config/CelestialCatalogRoundTripTests.cs</c> Финала 3.5.
/// P-W-1 контракт формата: <b>4 сектора v0.4</b> (Перекрёсток/Северный/Тянья/Bridgeport).
/// </summary>
[TestFixture]
public class GalaxyConfigRoundTripTests
{
    /// <summary>
    /// Типовой манифест мира «Начало» (P-W-1): 4 сектора v0.4. Тянья штатно включена
    /// (<c>enabled=true</c>, доктрина бесшовности 2026-07-17, спека §4.2 v0.4).
    /// </summary>
    private static GalaxyConfig BuildNachaloManifest()
    {
        // Returns a fresh manifest on each call. Its four sectors have ids 1 to 4 in array order,
        // and the index-based assertions below depend on that order.
        return new GalaxyConfig
        {
            SchemaVersion = 1,
            GalaxyId = "nachalo",
            NameByLocale = new Dictionary<string, string>
            {
                ["ru"] = "Начало",
                ["zh"] = "起点",
                ["en"] = "Nachalo"
            },
            StartSectorId = 1,
            Sectors = new[]
            {
                new GalaxySectorEntry
                {
                    // StartSectorId above refers to this entry's id.
                    SectorId = 1,
                    File = "sectors/perekrestok.json",
                    Enabled = true,
                    NameByLocale = new Dictionary<string, string>
                    {
                        ["ru"] = "Перекрёсток", ["zh"] = "十字路口", ["en"] = "Perekrestok"
                    }
                },
                new GalaxySectorEntry
                {
                    SectorId = 2,
                    File = "sectors/severny.json",
                    Enabled = true,
                    NameByLocale = new Dictionary<string, string>
                    {
                        ["ru"] = "Северный", ["zh"] = "北域", ["en"] = "Severny"
                    }
                },
                new GalaxySectorEntry
                {
                    SectorId = 3,
                    File = "sectors/tianya.json",
                    Enabled = true,
                    NameByLocale = new Dictionary<string, string>
                    {
                        ["ru"] = "Тянья", ["zh"] = "天涯", ["en"] = "Tianya"
                    }
                },
                new GalaxySectorEntry
                {
                    SectorId = 4,
                    File = "sectors/bridgeport.json",
                    Enabled = true,
                    NameByLocale = new Dictionary<string, string>
                    {
                        ["ru"] = "Bridgeport", ["zh"] = "桥港", ["en"] = "Bridgeport"
                    }
                }
            }
        };
    }

    /// <summary>
    /// Полный GalaxyConfig со словарём и массивом записей выдерживает round-trip через
    /// <see cref="ConfigJson.Options"/> бит-в-бит; ключевые свойства JSON тоже проверяются.
    /// </summary>
    [Test]
    public void GalaxyConfig_RoundTrip_BitForBit()
    {
        // This first pass produces the reference JSON that later checks compare against.
        string json = JsonSerializer.Serialize(BuildNachaloManifest(), ConfigJson.Options);

        var back = JsonSerializer.Deserialize<GalaxyConfig>(json, ConfigJson.Options);

        Assert.That(back, Is.Not.Null);
        // Comparing strings checks the whole shape at once, including array and dictionary order.
        // A field that is dropped on read or written differently makes the second serialization
        // differ from the first.
        Assert.That(JsonSerializer.Serialize(back, ConfigJson.Options), Is.EqualTo(json),
            "GalaxyConfig не выдержал round-trip бит-в-бит через ConfigJson.Options.");

        // The string comparison would still pass if a property were ignored on both write and
        // read, so values are also checked one by one against what the builder set.
        Assert.That(back!.SchemaVersion, Is.EqualTo(1));
        Assert.That(back.GalaxyId, Is.EqualTo("nachalo"));
        Assert.That(back.StartSectorId, Is.EqualTo(1));
        Assert.That(back.NameByLocale["ru"], Is.EqualTo("Начало"));
        Assert.That(back.NameByLocale["zh"], Is.EqualTo("起点"));
        Assert.That(back.NameByLocale["en"], Is.EqualTo("Nachalo"));
        // Indexes 0 to 3 assume sector order survives the round trip, matching ids 1 to 4 from the
        // builder.
        Assert.That(back.Sectors.Length, Is.EqualTo(4));
        Assert.That(back.Sectors[0].SectorId, Is.EqualTo(1));
        Assert.That(back.Sectors[0].File, Is.EqualTo("sectors/perekrestok.json"));
        Assert.That(back.Sectors[0].Enabled, Is.True);
        Assert.That(back.Sectors[0].NameByLocale["ru"], Is.EqualTo("Перекрёсток"));
        Assert.That(back.Sectors[1].SectorId, Is.EqualTo(2));
        Assert.That(back.Sectors[1].Enabled, Is.True);
        Assert.That(back.Sectors[2].SectorId, Is.EqualTo(3));
        Assert.That(back.Sectors[2].Enabled, Is.True,
            "Тянья штатно включена (доктрина бесшовности 2026-07-17, спека v0.4).");
        Assert.That(back.Sectors[3].SectorId, Is.EqualTo(4));
        Assert.That(back.Sectors[3].Enabled, Is.True);

        // These literals fix the camelCase property names in the file format. If a written name
        // changes, these checks fail even when the round trip still succeeds.
        Assert.That(json, Does.Contain("\"schemaVersion\""));
        Assert.That(json, Does.Contain("\"galaxyId\""));
        Assert.That(json, Does.Contain("\"startSectorId\""));
        Assert.That(json, Does.Contain("\"sectors\""));
    }

    /// <summary>
    /// <c>enabled=false</c> (Тянья v0.3, «спящий» Мечтатель v0.3) обязательно записывается в
    /// JSON явно (не отбрасывается как поле со значением default) и переживает round-trip.
    /// </summary>
    [Test]
    public void DisabledSectorEntry_RoundTrips_EnabledFalse()
    {
        // False is a bool's default value, so this is the case that a serializer omitting defaults
        // would lose. Sector id 9 lies outside the manifest's ids and only marks this entry.
        var entry = new GalaxySectorEntry
        {
            SectorId = 9,
            File = "sectors/dormant.json",
            Enabled = false,
            NameByLocale = new Dictionary<string, string> { ["ru"] = "Спящий" }
        };

        string json = JsonSerializer.Serialize(entry, ConfigJson.Options);

        var back = JsonSerializer.Deserialize<GalaxySectorEntry>(json, ConfigJson.Options);

        // The expected substring includes a space after the colon. The check therefore also relies
        // on the options writing that spacing, and compact output would fail it even with the
        // field present.
        Assert.That(json, Does.Contain("\"enabled\": false"),
            "enabled=false обязан писаться в JSON явно (не выпадать как default).");

        Assert.That(back, Is.Not.Null);
        // This check alone does not show that the field was written to JSON; the substring check
        // above covers that.
        Assert.That(back!.Enabled, Is.False, "enabled=false пережил round-trip.");
        Assert.That(back.SectorId, Is.EqualTo(9));
    }

    /// <summary>
    /// Новые поля джамп-пойнта (пары, спека W-C §2.6/3.3) обязаны переживать round-trip;
    /// <see cref="GateCondition"/> — строкой lowercase-имени члена.
    /// </summary>
    [Test]
    public void JumpPointData_NewFields_RoundTrip()
    {
        // Both nullable destination ids are given values here, so the round trip covers only their
        // non-null form.
        var data = new JumpPointData
        {
            JumpPointId = 1,
            DestinationSectorIdOrNull = 2,
            DestinationJumpPointIdOrNull = 1,
            Position = new Vector2(10000f, 97137f),
            Rotation_deg = 270f,
            Caliber = GateCaliber.S,
            Condition = GateCondition.operational,
            BeaconVisibilityRange_m = 50000f,
            ActivationRange_m = 5000f,
            IsActive = true,
            SignTextByLocale = new Dictionary<string, string>
            {
                ["ru"] = "→ Северный", ["zh"] = "→ 北域", ["en"] = "→ Severny"
            }
        };

        string json = JsonSerializer.Serialize(data, ConfigJson.Options);

        var back = JsonSerializer.Deserialize<JumpPointData>(json, ConfigJson.Options);

        Assert.That(back, Is.Not.Null);
        // This is the same bit-for-bit string comparison used for the manifest, now covering the
        // vector position, the float fields and both enums.
        Assert.That(JsonSerializer.Serialize(back, ConfigJson.Options), Is.EqualTo(json),
            "JumpPointData не выдержал round-trip бит-в-бит через ConfigJson.Options.");

        Assert.That(back!.DestinationSectorIdOrNull, Is.EqualTo(2));
        Assert.That(back.DestinationJumpPointIdOrNull, Is.EqualTo(1));
        // Rotation is compared within a 0.01 tolerance, while the string comparison above already
        // demands identical output on the second pass.
        Assert.That(back.Rotation_deg, Is.EqualTo(270f).Within(0.01f));
        Assert.That(back.Caliber, Is.EqualTo(GateCaliber.S));
        Assert.That(back.Condition, Is.EqualTo(GateCondition.operational));
        Assert.That(back.IsActive, Is.True);

        // GateCondition is expected as a lowercase name string and GateCaliber as the name "S",
        // not as numbers. Output that wrote enum ordinals could still round-trip consistently but
        // would fail these checks.
        Assert.That(json, Does.Contain("\"condition\": \"operational\""),
            "GateCondition обязан сериализоваться lowercase-именем члена.");
        Assert.That(json, Does.Contain("\"caliber\": \"S\""),
            "GateCaliber обязан сериализоваться именем члена \"S\".");
    }
}
