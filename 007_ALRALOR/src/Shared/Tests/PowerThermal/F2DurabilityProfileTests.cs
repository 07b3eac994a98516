using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

namespace ALRALOR.Shared.Tests.PowerThermal;

/// <summary>
/// ADR-0066 P1c/D6/D13/D20: границы износных фактов и их данные.  Профиль
/// принимает то, что задано и удовлетворяет закону; изменение этих пределов —
/// новая ревизия данных, новая политика — новый номер политики.
/// </summary>
public class F2DurabilityProfileTests
{
    private const string Strizh = "f2_ship_profile_strizh_v0.1.json";

    private static IDictionary<string, object> Raw() =>
        (IDictionary<string, object>)F2JsonTree.Parse(File.ReadAllText(Path.Combine(F2ShipProfilePackageTests.ProfilesDir, Strizh)));

    private static IDictionary<string, object> D(object raw, params string[] path)
    {
        var current = raw;
        foreach (var key in path)
        {
            current = ((IDictionary<string, object>)current!)[key];
        }

        return (IDictionary<string, object>)current!;
    }

    private static IDictionary<string, object> Module(IDictionary<string, object> raw, string id) =>
        ((object[])D(raw, "durability")["modules"]).Cast<IDictionary<string, object>>().Single(m => (string)m["moduleId"] == id);

    private static void Refused(string label, Action<IDictionary<string, object>> mutate, string code,
                                F2ProfileUse use = F2ProfileUse.Qualification)
    {
        var raw = Raw();
        mutate(raw);
        var refusal = Assert.Throws<F2FlightRefusalException>(() => F2ShipProfilePackage.Parse(raw, use), label);
        Assert.That(refusal!.Code, Is.EqualTo(code), $"{label}: {refusal.Message}");
    }

    private static void Approve(IDictionary<string, object> raw)
    {
        raw["status"] = "approved";
        raw["runtimeAuthorization"] = true;
        raw["qualificationStatus"] = "PASS";
    }

    [Test]
    public void RefusalMatrix()
    {
        Assert.DoesNotThrow(() => F2ShipProfilePackage.Parse(Raw(), F2ProfileUse.Qualification), "исходный пакет валиден");
        var approved = Raw();
        Approve(approved);
        Assert.DoesNotThrow(() => F2ShipProfilePackage.Parse(approved, F2ProfileUse.Runtime), "фикстура: допущенная копия грузится в Runtime");

        Refused("нет раздела (Qualification)", r => r.Remove("durability"), "DURABILITY_DATA_MISSING");
        Refused("нет раздела (Runtime)", r => { Approve(r); r.Remove("durability"); }, "DURABILITY_DATA_MISSING", F2ProfileUse.Runtime);
        Refused("нет tauFailS", r => D(r, "durability").Remove("tauFailS"), "DURABILITY_DATA_MISSING");
        Refused("нет exposureBasis", r => D(r, "durability").Remove("exposureBasis"), "DURABILITY_DATA_MISSING");
        Refused("нет скорости износа", r => Module(r, "engine-march").Remove("wearPerEquivalentS"), "DURABILITY_DATA_MISSING");
        Refused("нет tauRestartS", r => D(r, "durability").Remove("tauRestartS"), "DURABILITY_DATA_MISSING");
        Refused("нет policyVersion", r => D(r, "durability").Remove("policyVersion"), "DURABILITY_DATA_MISSING");
        Refused("нет overrunWearMultiplierAtCritical", r => Module(r, "engine-march").Remove("overrunWearMultiplierAtCritical"), "DURABILITY_DATA_MISSING");
        Refused("нет emergencyDepthFraction", r => Module(r, "engine-march").Remove("emergencyDepthFraction"), "DURABILITY_DATA_MISSING");
        Refused("нет class", r => Module(r, "engine-march").Remove("class"), "DURABILITY_DATA_MISSING");
        Refused("нет модуля", r => D(r, "durability")["modules"] = ((object[])D(r, "durability")["modules"])
            .Where(m => (string)((IDictionary<string, object>)m)["moduleId"] != "generator").ToArray(), "DURABILITY_DATA_MISSING");

        Refused("неизвестное поле раздела", r => D(r, "durability")["calendarWear"] = 1.0, "INVALID_DURABILITY_DATA");
        Refused("неизвестное поле модуля", r => Module(r, "engine-march")["floor"] = 1.0, "INVALID_DURABILITY_DATA");
        Refused("повтор модуля", r =>
        {
            var modules = (object[])D(r, "durability")["modules"];
            D(r, "durability")["modules"] = modules.Concat(new[] { modules[0] }).ToArray();
        }, "INVALID_DURABILITY_DATA");
        Refused("чужой модуль", r => Module(r, "engine-march")["moduleId"] = "engine-ghost", "INVALID_DURABILITY_DATA");
        Refused("класс hull", r => D(Module(r, "engine-march"), "class")["value"] = "hull", "INVALID_DURABILITY_DATA");
        Refused("класс armor", r => D(Module(r, "engine-march"), "class")["value"] = "armor", "INVALID_DURABILITY_DATA");
        Refused("vital не у vitalModuleIds", r => D(Module(r, "engine-march"), "class")["value"] = "vital", "INVALID_DURABILITY_DATA");
        Refused("vital-модуль без vital", r => D(Module(r, "hull-systems"), "class")["value"] = "repairable-active", "INVALID_DURABILITY_DATA");

        Refused("tauFailS < 1/30", r => D(r, "durability", "tauFailS")["value"] = 0.01, "INVALID_DURABILITY_DATA");
        Refused("tauRestartS < 1/30", r => D(r, "durability", "tauRestartS")["value"] = 0.0, "INVALID_DURABILITY_DATA");
        Refused("e = 0", r => D(Module(r, "engine-march"), "emergencyDepthFraction")["value"] = 0.0, "INVALID_DURABILITY_DATA");
        Refused("износ < 0", r => D(Module(r, "engine-march"), "wearPerEquivalentS")["value"] = -1e-6, "INVALID_DURABILITY_DATA");
        Refused("износ NaN", r => D(Module(r, "engine-march"), "wearPerEquivalentS")["value"] = double.NaN, "INVALID_DURABILITY_DATA");
        Refused("износ ∞", r => D(Module(r, "engine-march"), "wearPerEquivalentS")["value"] = double.PositiveInfinity, "INVALID_DURABILITY_DATA");
        Refused("k < 1", r => D(Module(r, "engine-march"), "overrunWearMultiplierAtCritical")["value"] = 0.5, "INVALID_DURABILITY_DATA");
        Refused("единица", r => D(r, "durability", "tauFailS")["unit"] = "ms", "INVALID_DURABILITY_DATA");
        Refused("нет sourceRef", r => D(r, "durability", "tauFailS").Remove("sourceRef"), "DURABILITY_DATA_MISSING");
        Refused("exposureBasis вне перечисления", r => D(r, "durability", "exposureBasis")["value"] = "calendar", "INVALID_DURABILITY_DATA");
        Refused("политика", r => D(r, "durability")["policyVersion"] = "u2-durability/synthetic/1", "INVALID_DURABILITY_DATA");
        Refused("candidateRange", r => D(Module(r, "engine-march"), "wearPerEquivalentS")["candidateRange"] = new object[] { 1.0 }, "INVALID_DURABILITY_DATA");

        // producer-контракт модели (P3): в pure P1 модель не подключена, профиль
        // непригоден для боевого полёта до её внедрения — отказ, а не дефолт
        var cooler = Assert.Throws<F2FlightRefusalException>(() => F2SyntheticFlightProfiles.ProductionFlight(
            new F2SyntheticFlightProfiles.ProductionOptions { WithCooler = true }, 0.9, 1.0, 0.0));
        Assert.That(cooler!.Code, Is.EqualTo("UNSUPPORTED_DURABILITY_KIND"), cooler.Message);

        // профиль полёта всегда несёт durability — собран фикстурой, сетом ключей
        // и границей VR: пустой профиль состояния нет ни в одном пути загрузки
        var bare = Assert.Throws<F2FlightRefusalException>(() => F2FlightProfile.Create(
            F2SyntheticFlightProfiles.Governor(), "x", new F2PropulsionChannel(F2SyntheticFlightProfiles.Forward, 1.0),
            null, null, null, null, null, null));
        Assert.That(bare!.Code, Is.EqualTo("DURABILITY_DATA_MISSING"), "профиль полёта без durability");
    }

    [Test]
    public void AnchorsAreData()
    {
        var package = F2ShipProfilePackage.Parse(Raw(), F2ProfileUse.Qualification);
        var d = package.Flight.Durability;
        var raw = Raw();

        // якоря — данные пакета, не закон: D20 задан в файле, завтра меняется файлом
        Assert.That(d.PolicyVersion, Is.EqualTo(F2DurabilityProfile.PolicyVersionV1));
        Assert.That(d.TauFailS, Is.EqualTo((double)D(raw, "durability", "tauFailS")["value"]).And.EqualTo(60));
        Assert.That(d.TauRestartS, Is.EqualTo((double)D(raw, "durability", "tauRestartS")["value"]).And.EqualTo(10));
        Assert.That(d.RestartCooldownTicks, Is.EqualTo(300), "C_tau = ceil(10·30)");
        Assert.That(d.ExposureBasis, Is.EqualTo(F2ExposureBasis.EquivalentFullLoad), "кандидат D20 в данных");

        var governor = package.Flight.Governor;
        // профиль распределения: покрытие полное и однозначное, по возрастанию id
        Assert.That(d.Modules.Select(m => m.ModuleId), Is.EqualTo(governor.modules.Select(m => m.id).OrderBy(x => x, StringComparer.Ordinal)), "покрытие полное, по возрастанию id");
        foreach (var m in d.Modules)
        {
            var j = Module(raw, m.ModuleId);
            Assert.That(m.EmergencyDepthFraction, Is.EqualTo((double)D(j, "emergencyDepthFraction")["value"]).And.EqualTo(1.0), m.ModuleId);
            Assert.That(m.WearPerEquivalentS, Is.EqualTo((double)D(j, "wearPerEquivalentS")["value"]), m.ModuleId);
            Assert.That(m.OverrunWearMultiplierAtCritical, Is.EqualTo((double)D(j, "overrunWearMultiplierAtCritical")["value"]), m.ModuleId);
            Assert.That(m.IsVital, Is.EqualTo(governor.modes.vitalModuleIds.Contains(m.ModuleId)), m.ModuleId);
            var module = governor.modules.Single(x => x.id == m.ModuleId);
            double rated = module.kind == "generator"
                ? governor.electrical.sources.Single(s => s.moduleId == m.ModuleId).maxOutputW.value
                : module.capW!.value;
            Assert.That(m.RatedW, Is.EqualTo(rated), "номинал из governor: " + m.ModuleId);
            Assert.That(m.CriticalHighK, Is.EqualTo(module.temperatures.criticalHighK.value), "тепловые границы — из того же профиля");
        }
    }

    [Test]
    public void NewRevisionNeedsNoCode()
    {
        // acceptance D13: пригодный для запуска профиль меняет владелец данных
        // (смена ревизии), а не правил длин и исчерпания
        var edited = Raw();
        D(edited, "governorProfile")["revision"] = "q1-test.3";
        D(edited, "durability", "tauFailS")["value"] = 30.0;
        D(edited, "durability", "tauRestartS")["value"] = 5.0;
        D(edited, "durability", "exposureBasis")["value"] = "active-work-time";
        D(Module(edited, "engine-march"), "wearPerEquivalentS")["value"] = 2e-6;
        D(Module(edited, "engine-march"), "emergencyDepthFraction")["value"] = 0.5;
        D(Module(edited, "engine-march"), "overrunWearMultiplierAtCritical")["value"] = 3.0;
        var bytes = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(edited));
        var manifest = new Dictionary<string, object?>
        {
            ["schemaVersion"] = 1.0,
            ["source"] = new Dictionary<string, object?> { ["packageVersion"] = "u2-f2-ship-profiles/0.5", ["commit"] = "test", ["path"] = "test" },
            ["entries"] = new object?[] { new Dictionary<string, object?>
                { ["presetId"] = "strizh", ["presetRevision"] = 1.0, ["hullId"] = "strizh", ["profileId"] = "f2-profile:strizh",
                  ["profileRevision"] = "q1-test.3", ["file"] = "copy.json", ["sha256"] = F2ShipProfileCatalog.Sha256(bytes) },
            },
        };
        var d = F2ShipProfileCatalog.Load(manifest, file => file == "copy.json" ? bytes : null)
                                    .Resolve("strizh", 1, "strizh", F2ProfileUse.Qualification).Flight.Durability;
        Assert.That(d.TauFailS, Is.EqualTo(30.0));
        Assert.That(d.RestartCooldownTicks, Is.EqualTo(150));
        Assert.That(d.ExposureBasis, Is.EqualTo(F2ExposureBasis.ActiveWorkTime));
        var march = d.Module("engine-march");
        Assert.That(march.WearPerEquivalentS, Is.EqualTo(2e-6));
        Assert.That(march.EmergencyDepthFraction, Is.EqualTo(0.5));
        Assert.That(march.OverrunWearMultiplierAtCritical, Is.EqualTo(3.0));
    }
}
