/*
 * Round-trip tests for the module mini-panel codec: a panel state goes through Encode into a byte
 * buffer and back through Decode, and F2PanelCodec.Same must hold between the two. Module id and
 * restart thresholds are not read from the bytes; each Decode call is given them. States come from
 * three sources: an exhaustive enum sweep, panel models that Build derives from hand-made wear
 * states, and the readouts of the anchor fixture stores. SetUp loads the ship catalog and presets
 * that these models need, and TearDown resets both.
 */
using System;
using System.IO;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using ALRALOR.Shared.Tests.Network;
using static ALRALOR.Shared.PowerThermal.Flight.F2PanelAction;
using static ALRALOR.Shared.PowerThermal.Flight.F2PanelColor;
using static ALRALOR.Shared.PowerThermal.Flight.F2PanelDiagnostic;
using static ALRALOR.Shared.PowerThermal.Flight.F2DurabilityCause;
using static ALRALOR.Shared.PowerThermal.Flight.F2PanelCodec;
using static ALRALOR.Shared.PowerThermal.Flight.F2DurabilityStatus;
using static ALRALOR.Shared.PowerThermal.Flight.F2AttemptResult;
using static ALRALOR.Shared.PowerThermal.Flight.F2ModuleMiniPanelModel;
using static ALRALOR.Shared.Tests.PowerThermal.F2Fixture.F2SyntheticFlightProfiles;

namespace ALRALOR.Shared.Tests.PowerThermal;

/// <summary>
/// Кодек мини-панели модуля: состояние, которое записал сервер, клиент читает без потерь.
/// Секунды насыщаются на 65534.
/// </summary>
[TestFixture]
public sealed class F2PanelCodecTests
{
    /// <summary>
    /// Passed to every RoundTrip decode. The enum sweep sets ThresholdK to ColdK for WarmUp and
    /// HotK for CoolDown so the decoded threshold can match.
    /// </summary>
    const double ColdK = 230.0;
    const double HotK = 690.0;

    [SetUp]
    public void SetUp()
    {
        // Both loaders fill shared catalogs, so TearDown must reset them or later tests would see
        // this data.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs",
            "ship-presets", "f1.json"));
    }

    [TearDown]
    public void TearDown()
    {
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>
    /// Offset 8 in a 16-byte buffer leaves exactly 8 bytes, the same stride the store test gives
    /// each module. A non-zero offset checks that Encode and Decode both honour it.
    /// </summary>
    static F2ModuleMiniPanelState RoundTrip(F2ModuleMiniPanelState s)
    {
        var bytes = new byte[16];
        Encode(s, bytes, 8);
        return Decode(bytes, 8, s.ModuleId, ColdK, HotK);
    }

    /// <summary>
    /// Used only in assertion messages, so a failure shows both states field by field.
    /// </summary>
    static string Text(F2ModuleMiniPanelState s) =>
        $"{s.ModuleId} sq={s.Square} bar={s.Bar} {s.BarPercent}% restart={s.RestartPercent} {s.Action} s={s.SecondsLeft} T={s.ThresholdK} btn={s.IsButton} {s.Diagnostic}/{s.Cause}";

    // ---- действия × диагностики × причины — кодек не теряет ни одного сочетания ----

    [Test]
    public void EveryActionDiagnosticCauseSurvivesCodec()
    {
        // Counts the combinations and also varies the other fields. For example, n=3 gives Square
        // Red, Bar Red, BarPercent 3 and RestartPercent 4.
        int n = 0;
        foreach (F2PanelAction a in Enum.GetValues(typeof(F2PanelAction)))
        foreach (F2PanelDiagnostic d in Enum.GetValues(typeof(F2PanelDiagnostic)))
        foreach (F2DurabilityCause c in Enum.GetValues(typeof(F2DurabilityCause)))
        {
            // Only countdown actions carry SecondsLeft. n % 500 stays far below the 65534 cap, so
            // this test never saturates.
            bool seconds = a is RestartCooldown or StartingCountdown or RetryWait;
            var s = new F2ModuleMiniPanelState
            {
                ModuleId = "m" + n,
                Square = n % 2 == 0 ? Green : Red,
                Bar = n % 3 == 0 ? Red : Green,
                BarPercent = n % 101,
                RestartPercent = n % 3 == 0 ? 1 + n % 99 : null,
                Action = a,
                SecondsLeft = seconds ? n % 500 : null,
                ThresholdK = a switch { WarmUp => ColdK, CoolDown => HotK, _ => null },
                IsButton = a == RestartReady,
                Diagnostic = d,
                Cause = c,
            };
            var back = RoundTrip(s);
            Assert.That(F2PanelCodec.Same(s, back), Is.True, $"{Text(s)} ≠ {Text(back)}");
            n++;
        }
        // 11 × 3 × 5 = 165. Adding an enum member makes this fail until the expected counts are
        // updated.
        Assert.That(n, Is.EqualTo(11 * 3 * 5));
    }

    // ---- SecondsLeft насыщается на 65534 ----

    [Test]
    public void SecondsSaturation()
    {
        (int? given, int? expected)[] cases =
        {
            (0, 0), (1, 1), (65534, 65534), (65535, 65534), (1_000_000, 65534), (null, null),
        };
        // Values of 65535 and above decode as 65534, and null stays null.
        foreach (var (given, expected) in cases)
        {
            var s = new F2ModuleMiniPanelState
            {
                ModuleId = "x", Action = RestartCooldown, SecondsLeft = given, BarPercent = 50,
            };
            Assert.That(RoundTrip(s).SecondsLeft, Is.EqualTo(expected), $"seconds {given}");
        }
    }

    // ---- именно отображаемое, не сырой R: boundaries 0 / −1e-9 / аварийный пол ----

    static F2ModuleDurabilityProfile Profile(string id = "m")
    {
        // Renames the first synthetic module so the profile lookup matches the wear state's id.
        // EmergencyDepth 0.5 is the floor reached by the R = −0.5 case.
        var governor = Governor();
        governor.modules[0].id = id;
        return Durability(governor, new DurabilityOptions { EmergencyDepth = 0.5, TauRestartS = 10.0 }).Module(id);
    }

    static void AssertModel(F2ModuleWearStateV1 m, double t0, long tick, string hint)
    {
        // Builds the panel the server would show at temperature t0 and tick, then checks that the
        // client sees the same panel after the codec.
        var server = Build(m, Profile(m.ModuleId), t0, tick, 30);
        var client = RoundTrip(server);
        Assert.That(F2PanelCodec.Same(server, client), Is.True, $"{hint}: {Text(server)} ≠ {Text(client)}");
    }

    [Test]
    public void BoundariesCooldownAndLongIntervals()
    {
        Assert.Multiple(() =>
        {
            AssertModel(Edv(0.0), 400.0, 1000, "R = 0 (зелёная полоса 1 %)");
            AssertModel(Edv(-1e-9, EmergencyStopped, next: 1000), 400.0, 1000, "R = −1e-9 (красная 1 %, RESTART 99 %)");
            AssertModel(Edv(-0.5, EmergencyStopped, next: 1000), 400.0, 1000, "аварийный пол (красная 99 %)");

            // next is 300 ticks ahead of tick 1000. The hint reads this as 10 s, consistent with
            // the 30 passed to Build being ticks per second.
            AssertModel(Edv(-0.1, EmergencyStopped, next: 1300), 400.0, 1000, "cooldown до: RESTART · 10s");
            AssertModel(Edv(-0.1, EmergencyStopped, next: 1000), 400.0, 1000, "cooldown после: кнопка");
            // 36 × 60 × 30 = 64800 ticks before the current tick, which is 36 minutes at 30 ticks
            // per second.
            AssertModel(Edv(-0.1, EmergencyStopped, next: 1000, lastAttempt: 1000 - 36L * 60 * 30, result: Failed), 400.0, 1000, "давняя попытка ≥ 36 мин — без FAILED TO START");
            // 216000 ticks ahead is 7200 s, so the countdown runs in hours and stays below the
            // seconds cap.
            AssertModel(Edv(-0.1, EmergencyStopped, next: 217_000L, armed: true), 400.0, 1000, "док ≥ 1 ч: отсчёт в часах (насыщение не достигнуто)");

            AssertModel(Edv(0.5, EmergencyStopped, next: 1000), 700.0, 1000, "COOL DOWN < T (порог горячий)");
            AssertModel(Edv(0.5, EmergencyStopped, next: 1000), 200.0, 1000, "WARM UP > T (порог холодный)");
            AssertModel(Edv(0.5, F2DurabilityStatus.Inoperable), 400.0, 1000, "terminal");
            AssertModel(Edv(0.9, F2DurabilityStatus.Running, lastAttempt: 990, result: F2AttemptResult.Started), 400.0, 1000, "RUNNING после запуска");
        });
    }

    // ---- закрытая модель store.Readout едет кодеком без потерь ----

    [Test]
    public void StoreReadoutSurvivesCodecOnFixtures()
    {
        // Counts decoded modules across all fixtures. The final check requires more than 100, so
        // an empty or shrunken fixture set fails.
        int modules = 0;
        foreach (var fx in F2AnchorFixtures.All())
        {
            var readout = fx.Store.Readout(fx.Key, 1761503600000L, 1000ul);
            const int stride = 8;
            var bytes = new byte[readout.Modules.Length * stride];
            // Every module is encoded before any is decoded, so a record that spills past its
            // 8-byte slot corrupts a neighbour and breaks its comparison.
            for (int i = 0; i < readout.Modules.Length; i++)
                Encode(readout.Modules[i], bytes, i * stride);
            for (int i = 0; i < readout.Modules.Length; i++)
            {
                var p = fx.Profile.Durability.Module(readout.Modules[i].ModuleId);
                // Thresholds come from each module's own durability profile, as the client would
                // supply them.
                var back = Decode(bytes, i * stride, readout.Modules[i].ModuleId, p.RestartColdK, p.RestartHotK);
                Assert.That(F2PanelCodec.Same(readout.Modules[i], back), Is.True, $"{fx.Name}: {Text(readout.Modules[i])} ≠ {Text(back)}");
                modules++;
            }
        }
        Assert.That(modules, Is.GreaterThan(100));
    }

    /// <summary>
    /// Defaults to module id "m", matching Profile's default. Cause is None only while Running and
    /// Wear for every other status.
    /// </summary>
    internal static F2ModuleWearStateV1 Edv(double r, F2DurabilityStatus status = F2DurabilityStatus.Running,
        long next = 0L, long lastAttempt = 0L, F2AttemptResult result = F2AttemptResult.None, bool armed = false) =>
        new F2ModuleWearStateV1
        {
            ModuleId = "m",
            R = r,
            Durability = status,
            Cause = status == F2DurabilityStatus.Running ? F2DurabilityCause.None : F2DurabilityCause.Wear,
            NextAttemptTick = next,
            LastAttemptTick = lastAttempt,
            LastAttemptResult = result,
            RestartArmed = armed,
        };
}
