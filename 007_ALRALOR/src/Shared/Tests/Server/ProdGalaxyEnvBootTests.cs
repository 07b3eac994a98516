/*
 * These tests drive server startup along one route: `BootModeResolver.Resolve` turns CLI args and
 * environment variables into a `BootMode`, `GalaxyConfigLoader.LoadFromFile` reads the galaxy
 * manifest, and `BootMode.CreateWorldManager` builds the worlds. They check several things: the
 * removed galaxy variable fails startup, the gates flag accepts only known spellings, the CLI and
 * environment gate sources combine, and the manifest yields the expected number of worlds.
 * Environment variables are shared by the whole process, which is why the fixture is non-parallel.
 * SetUp saves and clears the three variables before each test, and TearDown puts them back
 * afterwards.
 */
using System;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Config;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// Боевой путь запуска — ENTRYPOINT `dotnet U2.Server.dll --network`. Эти тесты проходят те же шаги,
    /// что и старт сервера: <see cref="BootModeResolver.Resolve"/> → <see cref="GalaxyConfigLoader.LoadFromFile"/>
    /// → создание <see cref="GameWorldManager"/>, единым маршрутом: env → `BootMode` → менеджер миров.
    /// </summary>
    [TestFixture]
    [NonParallelizable]
    public class ProdGalaxyEnvBootTests
    {
        /// <summary>
        /// These are the three variable names the boot path reads. Each test sets them directly on
        /// the current process.
        /// </summary>
        private const string GalaxyEnv = "U2_GALAXY_FILE";
        private const string GatesEnv = "U2_GATES_ALL_OPEN";
        private const string MultiEnv = "U2_MULTI_SECTOR";

        /// <summary>
        /// This is recomputed on every access from the content root. It is the path the resolver
        /// must return when no galaxy CLI option is given.
        /// </summary>
        private static string ProdManifestPath => Root.Resolve("galaxy/nachalo.json");
        /// <summary>
        /// This holds the value from before the test, or null if the variable was absent. TearDown
        /// then passes null back, which removes the variable rather than leaving an empty one.
        /// </summary>
        private string? _originalGalaxy;
        private string? _originalGates;
        private string? _originalMulti;

        [SetUp]
        public void SetUp()
        {
            // The originals must be captured before the clearing below, or TearDown would have
            // nothing to restore.
            _originalGalaxy = Environment.GetEnvironmentVariable(GalaxyEnv);
            _originalGates = Environment.GetEnvironmentVariable(GatesEnv);
            _originalMulti = Environment.GetEnvironmentVariable(MultiEnv);
            // Чистим — каждый тест сам выставляет нужное значение, чтобы не зависеть от прогонов.
            Environment.SetEnvironmentVariable(GalaxyEnv, null);
            Environment.SetEnvironmentVariable(GatesEnv, null);
            Environment.SetEnvironmentVariable(MultiEnv, null);
        }

        [TearDown]
        public void TearDown()
        {
            // Without this restore, a value such as "opne" would leak into later fixtures in the
            // same process and make them fail on their own resolver calls.
            Environment.SetEnvironmentVariable(GalaxyEnv, _originalGalaxy);
            Environment.SetEnvironmentVariable(GatesEnv, _originalGates);
            Environment.SetEnvironmentVariable(MultiEnv, _originalMulti);
        }

        /// <summary>
        /// This is rebuilt from the environment on each use. No test here changes
        /// `U2_CONTENT_ROOT`, so every call sees the same root.
        /// </summary>
        private static WorldContentRoot Root => WorldContentRoot.FromEnvironment();

        /// <summary>
        /// `params` lets each test pass CLI arguments exactly as the entrypoint would, with the
        /// content root already bound.
        /// </summary>
        private static BootMode Resolve(params string[] args) => BootModeResolver.Resolve(args, Root);

        /// <summary>
        /// `U2_GALAXY_FILE` удалён: тихий откат на дефолт на боевом пути прячет опечатку в стенде
        /// и угадывание, по какому миру бежал сервер. Любое непустое значение — в том числе из одних
        /// пробелов — обязано валить старт с понятной миграционной подсказкой.
        /// </summary>
        [TestCase("configs/galaxy/other.json")]
        [TestCase("   ")]
        public void LegacyGalaxyEnvFailsEvenWithCli(string raw)
        {
            // A valid `--galaxy-file` is passed as well, so the test shows that the legacy
            // variable is rejected even when another galaxy source exists. The all-spaces case
            // shows that whitespace counts as non-empty.
            Environment.SetEnvironmentVariable(GalaxyEnv, raw);

            var ex = Assert.Throws<ArgumentException>(
                () => Resolve("--galaxy-file=galaxy/nachalo.json"));
            // The message must name both the removed variable and its replacement,
            // `U2_CONTENT_ROOT`.
            Assert.That(ex!.Message, Does.Contain(GalaxyEnv).And.Contain("U2_CONTENT_ROOT"));
        }

        [TestCase(null)]
        [TestCase("")]
        public void AbsentOrEmptyLegacyGalaxyEnvKeepsGalaxyManifest(string? raw)
        {
            // On .NET, both null and "" remove the variable, so both cases reach the resolver as
            // "absent".
            Environment.SetEnvironmentVariable(GalaxyEnv, raw);

            // With no galaxy option on the command line, `GalaxyPath` falls back to
            // galaxy/nachalo.json under the content root.
            Assert.That(Resolve("--network").GalaxyPath, Is.EqualTo(ProdManifestPath));
        }

        /// <summary>
        /// Боевой путь валит старт на невалидном `U2_GATES_ALL_OPEN` — это тот же контракт, что у
        /// `U2_MULTI_SECTOR`: тихий откат на дефолт прячет опечатку в переменной окружения, и
        /// разработчик проверяет противоположное тому, что запустил.
        /// </summary>
        [TestCase("1", true)]
        [TestCase("true", true)]
        [TestCase("TRUE", true)]
        [TestCase("yes", true)]
        [TestCase("0", false)]
        [TestCase("false", false)]
        [TestCase("off", false)]
        [TestCase("", false)]
        [TestCase(null, false)]
        public void GatesAllOpenEnv_ParsedLikeMultiSectorFlag(string? raw, bool expected)
        {
            // This calls the parser directly, bypassing the resolver. The case table expects "1",
            // "true", "TRUE" and "yes" to give true, and "0", "false", "off", "" and null to give
            // false.
            Environment.SetEnvironmentVariable(GatesEnv, raw);

            Assert.That(GameWorldManager.ResolveGatesAllOpenEnabled(), Is.EqualTo(expected),
                $"U2_GATES_ALL_OPEN='{raw}' должен давать {expected} (дефолт off)");
        }

        [TestCase("opne")]
        [TestCase("да")]
        [TestCase("1 1")]
        public void GatesAllOpenEnv_GarbageValue_FailsFast(string raw)
        {
            // Any value outside both accepted lists must throw instead of falling back to off. "1
            // 1" shows that a value is not split or partly matched.
            Environment.SetEnvironmentVariable(GatesEnv, raw);

            var ex = Assert.Throws<ArgumentException>(() => GameWorldManager.ResolveGatesAllOpenEnabled());
            Assert.That(ex!.Message, Does.Contain(GatesEnv));
        }

        /// <summary>
        /// Флаг открытых ворот приходит и из окружения, и CLI-флагом `--gates-all-open`: контейнер в проде
        /// не получает `CMD`-аргументов, так что там флаг — ТОЛЬКО через окружение, и мы это не ломаем.
        /// </summary>
        [Test]
        public void BootMode_GatesFromEnvOnly_True()
        {
            // No `--gates-all-open` argument is passed, so the environment alone must set
            // `GatesAllOpen`.
            Environment.SetEnvironmentVariable(GatesEnv, "1");

            Assert.That(Resolve("--network").GatesAllOpen, Is.True,
                "боевой стек подаёт режим ТОЛЬКО через окружение — CLI-флага в контейнере нет");
        }

        [Test]
        public void BootMode_GatesFromCliOnly_True()
        {
            Assert.That(Resolve("--network", "--gates-all-open").GatesAllOpen, Is.True,
                "локальный запуск подаёт флаг аргументом");
        }

        [Test]
        public void BootMode_GatesFromBothSources_True()
        {
            Environment.SetEnvironmentVariable(GatesEnv, "1");

            // `--network` is left out here, so resolving the gates flag does not depend on it.
            Assert.That(Resolve("--gates-all-open").GatesAllOpen, Is.True);
        }

        [Test]
        public void BootMode_GatesFromNeitherSource_False()
        {
            Assert.That(Resolve("--network").GatesAllOpen, Is.False);
        }

        [Test]
        public void BootMode_GatesEnvZero_NoCliFlag_False()
        {
            // An explicit "0" must behave the same as an absent variable.
            Environment.SetEnvironmentVariable(GatesEnv, "0");

            Assert.That(Resolve("--network").GatesAllOpen, Is.False);
        }

        [Test]
        public void BootMode_GalaxyAndMultiSector_Composed()
        {
            // Multi-sector comes from the environment, while the galaxy path uses the default.
            // Both must be set on the same `BootMode`.
            Environment.SetEnvironmentVariable(MultiEnv, "1");

            var boot = Resolve("--network");
            Assert.That(boot.GalaxyPath, Is.EqualTo(ProdManifestPath));
            Assert.That(boot.MultiSectorEnabled, Is.True);
        }

        [Test]
        public void BootMode_EmptyGalaxy_GarbageMultiSector_FailsFast()
        {
            // An empty galaxy value counts as absent, as shown above. The failure therefore has to
            // come from "tru", and the message must name the multi-sector variable.
            Environment.SetEnvironmentVariable(GalaxyEnv, "");
            Environment.SetEnvironmentVariable(MultiEnv, "tru");

            var ex = Assert.Throws<ArgumentException>(() => Resolve("--network"));
            Assert.That(ex!.Message, Does.Contain(MultiEnv));
        }

        [Test]
        public void BootMode_CliGatesFlag_GarbageGatesEnv_FailsFast()
        {
            // The CLI flag already turns gates on, yet the invalid environment value still throws.
            // The environment is checked even when the CLI decides the result.
            Environment.SetEnvironmentVariable(GatesEnv, "opne");

            var ex = Assert.Throws<ArgumentException>(() => Resolve("--gates-all-open"));
            Assert.That(ex!.Message, Does.Contain(GatesEnv));
        }

        [Test]
        public void BootMode_GatesOff_GarbageMultiSector_FailsFast()
        {
            // Setting gates to off does not skip validation of the multi-sector value.
            Environment.SetEnvironmentVariable(GatesEnv, "0");
            Environment.SetEnvironmentVariable(MultiEnv, "enabled");

            Assert.Throws<ArgumentException>(() => Resolve("--network"));
        }

        [Test]
        public void GatesAllOpenEnv_CanBeTurnedOffWithoutRebuild()
        {
            // The two calls in the same process give different results, so the variable is read on
            // each call and not cached.
            Environment.SetEnvironmentVariable(GatesEnv, "1");
            Assert.That(GameWorldManager.ResolveGatesAllOpenEnabled(), Is.True);

            Environment.SetEnvironmentVariable(GatesEnv, "0");
            Assert.That(GameWorldManager.ResolveGatesAllOpenEnabled(), Is.False);
        }

        [TestCase(false, 4, TestName = "ProdManifest_Boots_FourWorlds_WhenGatesClosed")]
        [TestCase(true, 4, TestName = "ProdManifest_Boots_FourWorlds_WhenGatesAllOpen")]
        public void ProdManifest_WorldCount_AndStartSectorIsPerekrestok(bool gatesAllOpen, int expectedWorlds)
        {
            // This loads the production manifest directly, without the resolver. The gates flag is
            // passed as the fourth argument instead of being read from the environment, and the
            // other arguments are fixed values.
            var manager = GameWorldManager.LoadFromFile(ProdManifestPath, 1f / 30f, false, gatesAllOpen, null, null, null);

            Assert.That(manager.Worlds.Count, Is.EqualTo(expectedWorlds));
            // The manager's start sector and the start world's own sector id must both be 1.
            Assert.That(manager.StartSectorId, Is.EqualTo(1), "стартовый сектор манифеста");
            Assert.That(manager.StartWorld.LocationConfig.Sector?.SectorId, Is.EqualTo(1),
                "мир стартового сектора — «Перекрёсток» (sectorId=1), спавн игрока не уезжает");
        }

        [Test]
        public void BootPath_GatesAllOpen_LoadsAllFourWorlds()
        {
            Environment.SetEnvironmentVariable(MultiEnv, "1");
            Environment.SetEnvironmentVariable(GatesEnv, "1");

            var boot = Resolve("--network");
            Assert.That(boot.GatesAllOpen, Is.True);
            // This uses the overload that takes the content root, the same one the server startup
            // path goes through.
            var galaxy = GalaxyConfigLoader.LoadFromFile(boot.GalaxyPath, Root);
            var manager = boot.CreateWorldManager(galaxy);

            Assert.That(manager.Worlds.Count, Is.EqualTo(4),
                "под флагом подняты ВСЕ 4 сектора манифеста (с 2026-07-17 все enabled; "
                + "подъём disabled-секторов флагом стережёт фикстурный тест ниже)");
            Assert.That(manager.StartWorld.LocationConfig.Sector?.SectorId, Is.EqualTo(1));
        }

        [Test]
        public void BootPath_GatesClosed_LoadsAllEnabledWorlds()
        {
            Environment.SetEnvironmentVariable(MultiEnv, "1");
            Environment.SetEnvironmentVariable(GatesEnv, "0");

            var boot = Resolve("--network");
            Assert.That(boot.GatesAllOpen, Is.False);
            var galaxy = GalaxyConfigLoader.LoadFromFile(boot.GalaxyPath, Root);

            // With gates closed, the world count equals the number of enabled sectors in the
            // manifest.
            Assert.That(boot.CreateWorldManager(galaxy).Worlds.Count, Is.EqualTo(4),
                "без флага — все enabled-сектора манифеста; с 2026-07-17 в «Начале» их 4");
        }

        /// <summary>
        /// На боевом манифесте все сектора enabled, и исход от флага не зависит. Здесь фикстурный
        /// манифест с disabled-сектором: число поднятых миров ДОЛЖНО быть функцией флага.
        /// </summary>
        [TestCase("0", 2, TestName = "BootPath_FixtureManifest_GatesClosed_SkipsDisabledSector")]
        [TestCase("1", 3, TestName = "BootPath_FixtureManifest_GatesAllOpen_LoadsDisabledSector")]
        public void BootPath_FixtureManifest_GatesFlagControlsDisabledSectors(string gatesEnvValue, int expectedWorlds)
        {
            Environment.SetEnvironmentVariable(MultiEnv, "1");
            Environment.SetEnvironmentVariable(GatesEnv, gatesEnvValue);

            var boot = Resolve("--network");
            // This uses the fixture manifest path from the test helpers and the overload without a
            // content root.
            var galaxy = GalaxyConfigLoader.LoadFromFile(Helpers.GalaxyTestFixtures.FixtureManifestPath);

            // Gates "0" gives 2 worlds and "1" gives 3. The flag therefore brings up exactly one
            // extra world, the disabled sector.
            Assert.That(boot.CreateWorldManager(galaxy).Worlds.Count, Is.EqualTo(expectedWorlds),
                "флаг открытых ворот управляет подъёмом disabled-секторов на boot-пути");
        }
    }
}
