using System.Reflection;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;

// v2.0.143 — СТОП-ДЕФЕКТ: ShipParams уезжали по проводу ПОЛОВИНОЙ полей.
//
//   C2S_JoinRequest.RequestedShipId → MessageS2C_ConnectionAccepted.ShipPhysicsParams
//   собирались из констант клиента и player.mass (сухая масса, пустые трюмы).
//
// «ТТХ корабля едут ОТ СЕРВЕРА и только от сервера». По проводу
// едут ВСЕ численные свойства корабля. ShipParamsBuilder —
// единственный источник их РАСЧЁТА.

namespace ALRALOR.Shared.Tests.Network;

/// <summary>
/// Checks that every numeric ship figure reaches the client exactly as ShipParamsBuilder computed
/// it, and that mass and inertia follow the loaded state.
/// </summary>
[TestFixture]
public class ShipTtxWireTests
{
    private const float Deg2Rad = MathF.PI / 180f;

    /// <summary>
    /// The catalog is reset before and after each test so registrations from one test never leak
    /// into another.
    /// </summary>
    [SetUp]
    public void SetUp() => ShipCatalog.Reset();

    [TearDown]
    public void TearDown() => ShipCatalog.Reset();

    // ---------- контракт: каждое поле типа машет ТЕМ числом, что лежит в типе ----------

    /// <summary>
    /// Round-trip ShipParams → ShipTtxProto → ShipParams обязан сохранять
    /// каждое поле без потерь.
    /// </summary>
    [Test]
    public void WireRoundTrip_PreservesEveryShipParamsField()
    {
        var config = ShipCatalogTestData.CanonStrizh();
        var expected = ShipParamsBuilder.FromShipConfig(config);
        var flightAssist = ShipParamsBuilder.BuildFlightAssist(config);
        var actual = ALRALOR.Shared.Network.ShipTtxMapper.ToShipParams(
            ALRALOR.Shared.Network.ShipTtxMapper.ToProto(in expected, in flightAssist));

        // Assert.Multiple reports every lost field in one run instead of stopping at the first.
        Assert.Multiple(() =>
        {
            Assert.That(actual.MassKg,                  Is.EqualTo(expected.MassKg),                  "mass_kg");
            Assert.That(actual.InertiaKgm2,             Is.EqualTo(expected.InertiaKgm2),             "inertia_kgm2");
            // Без этого ассерта регрессия «по проводу уезжала эффективная инерция»
            // прошла бы МОЛЧА.
            Assert.That(actual.YawTorqueInertiaKgm2,    Is.EqualTo(expected.YawTorqueInertiaKgm2),
                "yaw_torque_inertia_kgm2 (СУХАЯ инерция — без неё груз перестаёт замедлять поворот)");
            Assert.That(actual.ThrustForwardN,          Is.EqualTo(expected.ThrustForwardN),          "thrust_forward_n");
            Assert.That(actual.ThrustReverseN,          Is.EqualTo(expected.ThrustReverseN),          "thrust_reverse_n");
            Assert.That(actual.ThrustLateralN,          Is.EqualTo(expected.ThrustLateralN),          "thrust_lateral_n");
            Assert.That(actual.YawAccelRadPerSec2,      Is.EqualTo(expected.YawAccelRadPerSec2),      "yaw_accel_rad_s2");
            Assert.That(actual.YawOmegaMaxRadPerSec,    Is.EqualTo(expected.YawOmegaMaxRadPerSec),    "yaw_omega_max_rad_s");
            Assert.That(actual.YawStopTimeS,            Is.EqualTo(expected.YawStopTimeS),            "yaw_stop_time_s");
            Assert.That(actual.YawCourseEpsRad,         Is.EqualTo(expected.YawCourseEpsRad),
                "yaw_course_eps_rad (порог закона — единый источник, п. 4)");
            Assert.That(actual.YawAntipodeEpsRad,       Is.EqualTo(expected.YawAntipodeEpsRad),       "yaw_antipode_eps_rad");
        });

        // Счётчик публичных полей ShipParams: добавили поле в ТТХ — тест упадёт,
        // пока его не проведут через маппер и не добавят ассерт выше.
        int shipParamsFieldCount = typeof(ShipParams).GetFields(BindingFlags.Public | BindingFlags.Instance).Length;
        // Reflection counts public instance fields, so adding a field to ShipParams fails here
        // until the mapper and the asserts above are updated.
        Assert.That(shipParamsFieldCount, Is.EqualTo(11),
            "ShipParams получил новое поле? Проведи его через ShipTtxMapper (оба " +
            "направления), добавь ассерт выше и подними счётчик — иначе поле молча " +
            "не доедет до клиента (ровно тот дефект, ради которого ТТХ поехали по проводу).");
    }

    // ---------- регрессия «спавн-корабль без ω_max/τ_stop» (ADR-0041) ----------

    /// <summary>
    /// Спавн-корабль не может иметь нулевые угловые ТТХ. FromShipConfig
    /// берёт паспорт из каталога — регрессия ловится на месте.
    /// </summary>
    [Test]
    public void SpawnShipParams_CarryPositiveAngularTtx_NotFailOpenZeros()
    {
        // ResolveDefault needs a registered ship; the catalog is empty after Reset.
        ShipCatalog.Register(ShipCatalogTestData.CanonStrizh());

        var p = ShipParamsBuilder.FromShipConfig(ShipCatalog.ResolveDefault());

        // A zero ceiling or stop time would remove the limit or damper entirely, so zero counts as
        // a missing value, not a valid one.
        Assert.That(p.YawOmegaMaxRadPerSec, Is.GreaterThan(0f),
            "ω_max спавн-корабля = 0 ⇒ потолка нет вовсе (fail-open). Поле не заполнено.");
        Assert.That(p.YawStopTimeS, Is.GreaterThan(0f),
            "τ_stop спавн-корабля = 0 ⇒ демпфера нет вовсе (fail-open). Поле не заполнено.");
        Assert.That(p.YawAccelRadPerSec2, Is.GreaterThan(0f),
            "α_ном спавн-корабля не может быть нулевым.");
    }

    [Test]
    public void WireTtx_CarriesEffectiveInertia_NotDryPassportInertia()
    {
        // Разнесение инерций. По проводу в одном сообщении обязаны ехать ОБЕ:
        //
        //   InertiaKgm2          = ПОЛНАЯ ТЕКУЩАЯ инерция — ею интегрирует сервер;
        //   YawTorqueInertiaKgm2 = СУХАЯ инерция паспорта — фиксация «тяги поворота» (ADR-0016 v1.1).

        // Паспортный корпус Стрижа напрямую из ShipConfig.
        var config       = ALRALOR.Shared.Tests.Helpers.ShipCatalogTestData.CanonStrizh();
        // DryMass_t is in tonnes; times 1000 gives kilograms, the unit ShipParams uses.
        float dryMassKg       = config.Hull.DryMass_t * 1000f;
        float dryInertiaKgm2  = ShipParamsBuilder.ComputeInertiaKgm2(
            dryMassKg, config.Geometry.Length_m, config.Geometry.Width_m);

        // «Эффективное состояние» (груз + топливо) — масса и инерция УВЕЛИЧЕНЫ от сухих.
        float liveMassKg      = dryMassKg       * 1.5f;
        // Mass ×1.5 and inertia ×2 make live values differ from dry ones and from each other, so
        // swapping any two of them fails an assert.
        float liveInertiaKgm2 = dryInertiaKgm2  * 2f;

        // Build takes live mass and inertia separately from the config, while the yaw torque
        // inertia still comes from the dry passport.
        ShipParams built = ShipParamsBuilder.Build(config, liveMassKg, liveInertiaKgm2);

        var flightAssist = ShipParamsBuilder.BuildFlightAssist(config);
        var proto           = ALRALOR.Shared.Network.ShipTtxMapper.ToProto(in built, in flightAssist);
        var overWire        = ALRALOR.Shared.Network.ShipTtxMapper.ToShipParams(proto);

        Assert.That(overWire.InertiaKgm2, Is.EqualTo(liveInertiaKgm2),
            "По проводу обязана идти ТЕКУЩАЯ инерция (та, которой интегрирует " +
            "сервер), а не паспортная сухая.");
        Assert.That(overWire.MassKg,      Is.EqualTo(liveMassKg),
            "По проводу обязана идти ТЕКУЩАЯ масса.");
        Assert.That(overWire.YawTorqueInertiaKgm2, Is.EqualTo(dryInertiaKgm2),
            "А вот «тяга поворота» фиксирована СУХОЙ инерцией (ADR-0016 v1.1) — она статична " +
            "и обязана остаться сухой.");
        // Effective angular acceleration = nominal α × dry inertia / live inertia; with live
        // inertia twice the dry value, α_eff is half of α_nom.
        float alphaServer = built.YawAccelRadPerSec2 * built.YawTorqueInertiaKgm2 / built.InertiaKgm2;
        float alphaClient = overWire.YawAccelRadPerSec2 * overWire.YawTorqueInertiaKgm2 / overWire.InertiaKgm2;
        // A tolerance is used because the client repeats the float division on its own copy of the
        // values.
        Assert.That(alphaClient, Is.EqualTo(alphaServer).Within(1e-6f),
            "α_эф клиента обязано совпасть с серверным — иначе предсказание тормозит по вранью.");
    }

    // ---------- ConnectionAccepted везёт ЭФФЕКТИВНУЮ, не паспортную ----------

    [Test]
    public void ConnectionAccepted_BuildsEffectiveTtx_FromLiveMass_NotConfigPassport()
    {
        // Первый TTX обязан нести ship.mass живого состояния, а не паспорт.
        var simContext = new ALRALOR.Shared.ECS.GameContext();

        var config = ALRALOR.Shared.Tests.Helpers.ShipCatalogTestData.CanonStrizh();
        var playerEntity = ALRALOR.Shared.ECS.EntityFactory.CreateShip(
            simContext, config, ALRALOR.Shared.Math.Vector2.Zero, 0f);
        // Живое состояние: масса ×1.5, инерция ×2 от паспортной.
        float dryInertia = playerEntity.mass.Inertia_kgm2;
        // Only the entity's mass component is changed; config keeps the passport values, so a
        // result that matches config shows the wrong source.
        playerEntity.mass.Mass_kg *= 1.5f;
        playerEntity.mass.Inertia_kgm2 = dryInertia * 2f;
        // This is the server path that fills ConnectionAccepted, so the first TTX the client gets
        // must already reflect live inertia.
        var ttx = ALRALOR.Server.Network.MessageProcessor.BuildShipTtx(playerEntity, config);

        Assert.That(ttx.InertiaKgm2,
            Is.EqualTo(dryInertia * 2f).Within(0.001f),
            "ConnectionAccepted обязан нести ТЕКУЩУЮ инерцию (ту, которой интегрирует " +
            "сервер), а не паспортную сухую.");

        Assert.That(ttx.YawTorqueInertiaKgm2,
            Is.EqualTo(dryInertia).Within(0.001f),
            "«Тяга поворота» фиксирована СУХОЙ инерцией (ADR-0016 v1.1) — она обязана остаться сухой.");

        // Destroy entities created in this context so nothing outlives the test.
        simContext.DestroyAllEntities();
    }

    [Test]
    public void SpawnShip_IsCatalogStrizh_WithAdr0041AngularTtx()
    {
        ShipCatalog.Register(ShipCatalogTestData.CanonStrizh());

        var config = ShipCatalog.ResolveDefault();
        var p = ShipParamsBuilder.FromShipConfig(config);

        Assert.That(config.Meta.Id, Is.EqualTo("strizh"));
        // 48 °/s² in radians via Deg2Rad; Within(1e-5f) absorbs float rounding of the conversion.
        Assert.That(p.YawAccelRadPerSec2, Is.EqualTo(48f * Deg2Rad).Within(1e-5f),
            "α_ном Стрижа = 48 °/с²");
        Assert.That(p.YawOmegaMaxRadPerSec, Is.EqualTo(48f * Deg2Rad).Within(1e-5f),
            "ω_max Стрижа = 48 °/с (класс S по ADR-0041)");
        Assert.That(p.YawStopTimeS, Is.EqualTo(1.0f).Within(1e-5f),
            "τ_stop Стрижа = 1.0 с");
        // With ω_max = 48 °/s and α_nom = 48 °/s², τ_stop = ω_max / α_nom = 1.0 s.
        Assert.That(p.YawStopTimeS, Is.EqualTo(p.YawOmegaMaxRadPerSec / p.YawAccelRadPerSec2).Within(1e-4f),
            "τ_stop обязан соответствовать гайдлайну ω_max/α_ном.");
    }
}
