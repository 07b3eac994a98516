/*
 * Measures how long one GameWorld.Execute tick takes with many ships and fails if the median is
 * too slow. MeasureExecuteMedianMs builds and initializes a world, spawns ships from one test
 * config, runs two untimed ticks, times nine more, tears the world down, and returns the median
 * with the sorted samples as text. One test gates 1000 ships against a 10 ms budget. A second,
 * explicit test checks 10000 ships against 60 ms.
 */
using System;
using System.Diagnostics;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// Бенчмарки производительности ECS-тика.
/// Гейт: медиана 9 стопwatch-прогонов Execute() после прогрева на 1000 сущностях
/// должна быть меньше 10 ms. Стресс-потолок на 10000 сущностях — 60 ms, запуск по требованию.
/// </summary>
[TestFixture]
public class EcsBenchmarkTests
{
    /// <summary>
    /// Per the failure message, 10 ms is under a third of a 30 Hz tick, which is about 33.3 ms.
    /// </summary>
    private const double TickBudgetGateMs = 10.0;
    private const double StressCeilingMs = 60.0;

    private static (double medianMs, string samples) MeasureExecuteMedianMs(int entityCount)
    {
        const float worldBounds = 5000f;
        const float tickRate = 0.016666668f; // 60 Hz
        var world = new GameWorld(worldBounds, tickRate, false);
        world.Initialize();
        const string shipTypeId = "test";
        var testConfig = TestShipConfigFactory.CreateTestShip(
            shipTypeId, "Test", 55f, 80f, 60f, 60f, 10f, 200, 80f, 0.5f, 18f, 13f);
        // Ships are placed at x = i * 100, y = 0, so no two share a position; with 1000 ships x
        // runs from 0 to 99900.
        for (var i = 0; i < entityCount; i++)
            EntityFactory.CreateShip(world.Context, testConfig, new Vector2(i * 100f, 0f));

        // Прогрев (2 тика) + 9 измеренных замеров → МЕДИАНА = 5-й отсортированный.
        world.Execute();
        // Two warm-up ticks run untimed, so first-run costs stay out of the samples.
        world.Execute();
        var samples = new double[9];
        for (var i = 0; i < samples.Length; i++)
        {
            var sw = Stopwatch.StartNew();
            world.Execute();
            sw.Stop();
            samples[i] = sw.Elapsed.TotalMilliseconds;
        }
        world.TearDown();

        Array.Sort(samples);
        // With 9 samples, 9 / 2 = 4, and sorted index 4 is the fifth value, the exact median; an
        // odd count needs no averaging.
        var median = samples[samples.Length / 2];
        // Samples are listed in sorted order to one decimal place for the failure message.
        var distribution = string.Join(", ", Array.ConvertAll(samples, m => m.ToString("F1")));
        return (median, distribution);
    }

    [Test]
    [Category("Performance")]
    public void Benchmark_RealisticSectorLoad_WithinTickBudget()
    {
        var (median, samples) = MeasureExecuteMedianMs(1000);

        Assert.That(
            median,
            Is.LessThan(TickBudgetGateMs),
            $"Медиана {median:F1}ms из 9 прогонов на 1000 сущностях превысила бюджет {TickBudgetGateMs}ms (< 1/3 тика 30 Hz). Замеры: [{samples}]ms");
    }

    /// <summary>
    /// Explicit makes NUnit skip this test unless it is selected by name, so it never blocks a
    /// normal run.
    /// </summary>
    [Test]
    [Explicit("Стресс-потолок 10k, не блокирующий гейт (U2-9ow3); запуск по требованию.")]
    [Category("Performance")]
    public void Benchmark_10kEntities_StressCeiling()
    {
        var (median, samples) = MeasureExecuteMedianMs(10000);

        Assert.That(
            median,
            Is.LessThan(StressCeilingMs),
            $"Медиана {median:F1}ms из 9 прогонов на 10000 сущностях превысила стресс-потолок {StressCeilingMs}ms. Замеры: [{samples}]ms");
    }
}
