/*
 * Supplies restoration tests with a catalog built from the combat sector JSON files, factories for
 * requirement, progress and object entries, and two in-memory stores that record their calls.
 * LoadCombatSectors resolves each file through SectorJsonPath, asserts that it exists and has a
 * sector section, and passes the list to RestorationCatalog.Build. The factories fill defaults, so
 * an entry given no requirements gets 100 credits. Both recording stores log each write call
 * before checking the injected failure, so tests can see attempted writes even when the store
 * throws, and a failing call leaves stored state unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Restoration;

namespace ALRALOR.Shared.Tests.Helpers
{
    /// <summary>Данные для тестов восстановления: реестр из боевых JSON и фабрики прогресса.</summary>
    internal static class RestorationTestData
    {
        /// <summary>Боевые JSON секторов, на которых собран боевой реестр восстановления.</summary>
        internal static readonly string[] CombatSectorFiles =
        {
            "perekrestok.json", "severny.json", "tianya.json", "bridgeport.json",
        };

        /// <summary>
        /// Путь к JSON сектора: perekrestok берётся из <see cref="SectorTestPaths.CommittedPerekrestokJson"/>,
        /// остальные сектора — из configs/sectors рядом со сборкой.
        /// </summary>
        internal static string SectorJsonPath(string fileName)
            => fileName == "perekrestok.json"
                ? SectorTestPaths.CommittedPerekrestokJson
                : Path.Combine(AppContext.BaseDirectory, "configs", "sectors", fileName);

        /// <summary>Загружает боевые сектора тем же загрузчиком, что сервер.</summary>
        internal static List<SectorConfigData> LoadCombatSectors()
        {
            var sectors = new List<SectorConfigData>();
            // Files load in the array's order, so the returned list runs perekrestok, severny,
            // tianya, bridgeport.
            foreach (var file in CombatSectorFiles)
            {
                var path = SectorJsonPath(file);
                // A file missing from the output directory fails the test here with its resolved
                // path, before the loader is reached.
                Assert.That(File.Exists(path), Is.True,
                    $"{file} не найден: {path} (проверь glob configs/** в csproj).");
                var config = SectorConfigLoader.LoadFromFile(path);
                // A file that loads but lacks a sector section stops the test here instead of
                // adding null to the list given to RestorationCatalog.Build.
                Assert.That(config.Sector, Is.Not.Null, $"{file}: секция sector обязана быть заполнена.");
                sectors.Add(config.Sector);
            }

            return sectors;
        }

        /// <summary>Боевой реестр восстановления из четырёх секторов.</summary>
        internal static RestorationCatalog CombatCatalog()
            => RestorationCatalog.Build(LoadCombatSectors());

        /// <summary>Запись требования-кредиты с заданным вкладом.</summary>
        internal static RestorationRequirementEntry Credits(long required, long contributed = 0)
            => new RestorationRequirementEntry(
                "credits", required, contributed, isCredits: true);

        /// <summary>Запись материального требования.</summary>
        internal static RestorationRequirementEntry Material(
            string resourceId, long required, long contributed = 0)
            => new RestorationRequirementEntry(resourceId, required, contributed, isCredits: false);

        /// <summary>Запись прогресса игрока на один объект; без требований — 100 кредитов.</summary>
        internal static RestorationProjectEntry PlayerEntry(
            int projectId,
            string logicalObjectId = "test_object",
            RestorationObjectKind kind = RestorationObjectKind.Station,
            int sectorId = 0,
            params RestorationRequirementEntry[] requirements)
        {
            // Copies the params array into a new list so the default can be appended without
            // touching the caller's array.
            var reqs = new List<RestorationRequirementEntry>(requirements);
            if (reqs.Count == 0)
            {
                // Example: PlayerEntry(7) yields one credits requirement with required 100 and
                // contributed 0.
                reqs.Add(Credits(100));
            }

            return new RestorationProjectEntry(
                projectId,
                logicalObjectId,
                new Dictionary<string, string> { ["ru"] = "Тестовый объект", ["en"] = "Test Object" },
                kind,
                sectorId,
                reqs);
        }

        /// <summary>
        /// Тестовая фабрика данных объекта восстановления: ключ объекта задаётся явно. По умолчанию требование —
        /// 100 кредитов; объект без точки прыжка получает позицию (по умолчанию начало координат).
        /// </summary>
        internal static RestorationObjectData ObjectData(
            int projectId,
            string logicalObjectId,
            string worldObjectKey,
            RestorationObjectKind kind = RestorationObjectKind.Station,
            bool knownFromStart = false,
            int jumpPointIdOrZero = 0,
            Vector2? position = null,
            float interactionRange_m = 5000f,
            params ProjectRequirementData[] requirements)
        {
            // Passing any requirements replaces the default entirely; the default is a single
            // demo-available credits requirement of 100.
            var reqs = requirements.Length > 0
                ? requirements
                : new[]
                {
                    new ProjectRequirementData
                    {
                        ResourceId = "credits",
                        Required = 100,
                        AvailableInDemo = true,
                    },
                };
            // Position is set only when jumpPointIdOrZero is 0: jump point 5 with position (10,
            // 20) still gives a null position, while jump point 0 with no position gives (0, 0).
            return new RestorationObjectData
            {
                ProjectId = projectId,
                LogicalObjectId = logicalObjectId,
                WorldObjectKey = worldObjectKey,
                ObjectKind = kind,
                NameByLocale = new Dictionary<string, string> { ["ru"] = "Объект", ["en"] = "Object" },
                KnownFromStart = knownFromStart,
                JumpPointIdOrZero = jumpPointIdOrZero,
                Position = jumpPointIdOrZero == 0 ? position ?? new Vector2(0f, 0f) : null,
                InteractionRange_m = interactionRange_m,
                Requirements = reqs,
            };
        }
    }

    /// <summary>Хранилище обнаружения мира в тестах: набор обнаруженных ключей и журнал вызовов отметки.</summary>
    internal sealed class RecordingObjectDiscoveryStore : IObjectDiscoveryStore
    {
        /// <summary>
        /// Ordinal comparison means keys that differ only in case count as distinct discoveries.
        /// </summary>
        private readonly HashSet<string> _discovered = new HashSet<string>(StringComparer.Ordinal);

        internal RecordingObjectDiscoveryStore(params string[] alreadyDiscovered)
        {
            foreach (var key in alreadyDiscovered)
            {
                this._discovered.Add(key);
            }
        }

        /// <summary>
        /// Records every MarkDiscovered argument in call order, including duplicates and calls that
        /// then throw.
        /// </summary>
        internal List<string> MarkCalls { get; } = new List<string>();

        /// <summary>Если задан — <see cref="MarkDiscovered"/> бросает это исключение (сбой хранилища).</summary>
        internal Exception MarkDiscoveredFailure { get; set; }

        /// <summary>
        /// Returns the live set, so keys marked later also appear through a collection obtained
        /// earlier.
        /// </summary>
        public IReadOnlyCollection<string> GetDiscovered() => this._discovered;

        public void MarkDiscovered(string logicalObjectId)
        {
            this.MarkCalls.Add(logicalObjectId);
            // The check comes after the log entry, so a failing call is logged but leaves the
            // discovered set unchanged.
            if (this.MarkDiscoveredFailure != null)
            {
                throw this.MarkDiscoveredFailure;
            }

            this._discovered.Add(logicalObjectId);
        }
    }

    /// <summary>Хранилище прогресса восстановления в памяти для тестов.</summary>
    internal sealed class RecordingRestorationProgressStore : IRestorationProgressStore
    {
        /// <summary>
        /// Keys absent from the dictionary read as the default RestorationProgress.
        /// </summary>
        private readonly Dictionary<WorldObjectKey, RestorationProgress> _progress =
            new Dictionary<WorldObjectKey, RestorationProgress>();

        /// <summary>
        /// Each tuple keeps the arguments exactly as passed, logged before the failure check.
        /// </summary>
        internal List<(WorldObjectKey Project, long Contribution, long CreditsBalanceAfter)> Contributions
        {
            get;
        } = new List<(WorldObjectKey, long, long)>();

        internal List<(WorldObjectKey Project, GateCondition Condition)> Completions { get; } =
            new List<(WorldObjectKey, GateCondition)>();

        /// <summary>Если задан — Commit и Complete бросают это исключение (сбой сохранения).</summary>
        internal Exception CommitFailure { get; set; }

        /// <summary>
        /// An unknown key yields default instead of throwing, so the first contribution to a
        /// project starts from zero.
        /// </summary>
        public RestorationProgress GetProgress(WorldObjectKey key)
            => this._progress.TryGetValue(key, out var progress)
                ? progress
                : default;

        /// <summary>
        /// Builds an array snapshot of the keys whose progress has Completed set; completions made
        /// afterwards do not change it.
        /// </summary>
        public IReadOnlyCollection<WorldObjectKey> GetCompleted() =>
            System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(
                        this._progress,
                        pair => pair.Value.Completed),
                    pair => pair.Key));

        public void CommitCreditContribution(WorldObjectKey key, long contribution, long creditsBalanceAfter)
        {
            this.Contributions.Add((key, contribution, creditsBalanceAfter));
            // CommitFailure is shared with Complete, so setting it makes both writes throw after
            // being logged, with progress left untouched.
            if (this.CommitFailure != null)
            {
                throw this.CommitFailure;
            }

            var progress = this.GetProgress(key);
            // Contributions accumulate per key: contributing 30 and then 50 gives
            // ContributedCredits 80, while the balance argument is only logged and Completed keeps
            // its value.
            this._progress[key] = progress with { ContributedCredits = progress.ContributedCredits + contribution };
        }

        public void Complete(WorldObjectKey key, GateCondition condition)
        {
            this.Completions.Add((key, condition));
            if (this.CommitFailure != null)
            {
                throw this.CommitFailure;
            }

            var progress = this.GetProgress(key);
            // Only Completed changes and contributed credits stay as they were; the gate condition
            // is kept only in Completions.
            this._progress[key] = progress with { Completed = true };
        }
    }
}
