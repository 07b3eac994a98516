/*
 * Qualifies each ship listed in the profile manifest by running Q-scenarios and checking the
 * receipts they produce. SetUp fills the global ship catalog and fixed presets before building the
 * profile catalog, and TearDown resets both, so each test starts from freshly loaded state. Two
 * tests check windows on one continuing run: a receipt opened with For and closed with Close holds
 * only its own ticks, rows and violations. Smoke, WearRestart and Full gather receipts per ship
 * for Report; WearRestart and Full run only when U2_RUN_F2_QUALIFICATION is "1".
 */
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.PowerThermal.Qualification;

[TestFixture]
[Category("F2Qualification")]
public sealed class F2QualificationTests
{
    private F2ShipProfileCatalog _catalog = null!;

    [SetUp]
    public void SetUp()
    {
        // These loaders fill static catalogs shared by every test; TearDown must reset them, and
        // _catalog is built only after both have loaded.
        ALRALOR.Server.Config.ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        ALRALOR.Server.Config.FixedShipPresetLoader.LoadFromFile(
            System.IO.Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"), null);
        _catalog = F2ShipProfilePackageTests.Catalog();
    }

    [TearDown]
    public void TearDown()
    {
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>
    /// Reads manifest.json on each call and yields one tuple per entry in file order;
    /// presetRevision must be a boxed double, which is truncated to int, so 3.0 gives 3.
    /// </summary>
    internal static IEnumerable<(string PresetId, int Revision, string Hull, string Sha256)> Ships()
    {
        var manifest = (IDictionary<string, object?>)F2JsonTree.Parse(
            File.ReadAllText(Path.Combine(F2ShipProfilePackageTests.ProfilesDir, "manifest.json")))!;
        foreach (IDictionary<string, object?> e in (object[])manifest["entries"]!)
        {
            yield return ((string)e["presetId"]!, (int)(double)e["presetRevision"]!,
                (string)e["hullId"]!, (string)e["sha256"]!);
        }
    }

    [Test]
    public void ClosedReceiptIsWindowSnapshot()
    {
        // Only Rows is serialized, so the snapshot compares row contents, not other receipt
        // fields.
        string Json(F2QualificationReceipt r) => System.Text.Json.JsonSerializer.Serialize(r.Rows);
        double t(Dictionary<string, object> row) => (double)row["t_s"];

        var (preset, revision, hull, sha) = Ships().Last();
        var run = F2QualificationRun.Start(_catalog, (preset, revision, hull, sha), 3, null, "Normal", false, 20261025u);
        var first = F2QualificationReceipt.For("Q-3", "окно 1", run);
        run.Run(90);                                      // ряды 30, 60, 90 … и финал на 90
        first.Close(run, "PASS");
        string snapshot = Json(first);

        var second = F2QualificationReceipt.For("Q-5a", "окно 2", run);
        run.SampleEvery = 20;
        run.Run(60);                                      // ряды 100, 120, 140
        second.Close(run, "COMPARED");

        // Ticks counts only the receipt's own window: 90 for the first and 60 for the second,
        // although the run has advanced 150 in total.
        Assert.That(first.Ticks, Is.EqualTo(90));
        Assert.That(first.Rows.Count, Is.EqualTo(3), "ряды первого окна: 30, 60, 90");
        Assert.That(t(first.Rows[^1]), Is.EqualTo(90 * F2QualificationRun.Dt).Within(1e-12),
            "последняя точка — конец своего сценария");
        // The first receipt, serialized again after 60 more ticks, must match the text taken at
        // its Close.
        Assert.That(Json(first), Is.EqualTo(snapshot), "продолжение run не меняет закрытую квитанцию");
        Assert.That(second.Ticks, Is.EqualTo(60));
        // Every second-window row must lie strictly after tick 90 and no later than tick 150, with
        // 1e-12 slack for floating-point time.
        Assert.That(second.Rows.Select(t), Is.All.GreaterThan(90 * F2QualificationRun.Dt).And
            .All.LessThanOrEqualTo(150 * F2QualificationRun.Dt + 1e-12), "второе окно — только свои ряды");
        Assert.That(second.Rows.Count, Is.EqualTo(3), "ряды второго окна: 100, 120, 140");
        // A closed receipt rejects a second Close with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => first.Close(run, "PASS"), "повторное закрытие запрещено");
    }

    [Test]
    public void SaturatedViolationListDoesNotHideNextWindow()
    {
        // Регрессия (review): после переполнения списка сообщений пустое сообщение прыжка
        // считалось «без нового нарушения», и FAIL следующего окна исчезал.
        var run = F2QualificationRun.Start(_catalog, Ships().Last(), 3, null, "Normal", false, 20261025u);
        var first = F2QualificationReceipt.For("Q-3", "окно 1", run);
        run.Run(3);
        // 57 violations overflow the message list; the failure text asserted below expects seven
        // of them beyond the message cap.
        for (int i = 0; i < 57; i++) run.Violation($"окно 1, нарушение {i}");
        // The window had violations, so the receipt turns FAIL although PASS was requested.
        first.Close(run, "PASS");
        Assert.That(first.Verdict, Is.EqualTo("FAIL"));
        Assert.That(run.Violations.Count, Is.EqualTo(F2QualificationRun.MaxViolationMessages),
            "список сообщений насыщен");
        Assert.That(first.Failures, Has.Some.Contains("ещё 7 нарушений"),
            "счётчик учёл нарушения сверх предела сообщений");

        // Opened after saturation with no new violations, this window must keep the verdict it
        // requests.
        var clean = F2QualificationReceipt.For("Q-5a", "окно 2 без нарушений", run);
        run.Run(3);
        clean.Close(run, "COMPARED");
        Assert.That(clean.Verdict, Is.EqualTo("COMPARED"), "чужие нарушения не переходят в следующее окно");

        var broken = F2QualificationReceipt.For("Q-5a", "окно 3 с нарушением", run);
        run.Run(3);
        // The list is already full, so this violation leaves no new message; the window must still
        // fail through its violation count.
        run.Violation("окно 3: одна dispatch");
        broken.Close(run, "COMPARED");
        Assert.That(broken.Verdict, Is.EqualTo("FAIL"),
            "нарушение нового окна видно и при насыщенном списке");
        Assert.That(broken.Failures, Has.Some.Contains("нарушений окна без сообщения"));
    }

    /// <summary>
    /// Prints the summary and writes receipts only when write is true and U2_F2_RECEIPTS_DIR is set
    /// and non-empty. It then asserts that no receipt is FAIL, listing each failing file with at
    /// most five failures.
    /// </summary>
    private static void Report(IReadOnlyCollection<F2QualificationReceipt> receipts, bool write)
    {
        foreach (var line in F2QualificationReceipt.Summary(receipts)) TestContext.WriteLine(line);
        string receiptsDir = Environment.GetEnvironmentVariable("U2_F2_RECEIPTS_DIR") ?? "";
        if (write && !string.IsNullOrEmpty(receiptsDir))
        {
            foreach (var r in receipts) r.Write(receiptsDir);
        }
        Assert.That(receipts.Where(r => r.Verdict == "FAIL")
                .Select(r => r.FileName + ": " + string.Join("; ", r.Failures.Take(5))), Is.Empty);
    }

    /// <summary>Срез B: Q-4 + Q-1 + Q-9 + Q-8 на окружении 3 K.</summary>
    [Category("LeftOut")]
    [Test]
    public void Smoke()
    {
        var receipts = new List<F2QualificationReceipt>();
        foreach (var ship in Ships())
        {
            receipts.Add(F2QualificationScenarios.Q4(_catalog, ship));
            // Q1 here gets 3.0 and 1.0, while Full passes 60.0 as the last argument for each grid
            // temperature.
            receipts.Add(F2QualificationScenarios.Q1(_catalog, ship, 3.0, 1.0));
            receipts.Add(F2QualificationScenarios.Q9(_catalog, ship));
            receipts.Add(F2QualificationScenarios.Q8(_catalog, ship));
        }
        Report(receipts, write: false);
    }

    /// <summary>Срез C: Q-8 + Q-3/Q-5a + Q-6.</summary>
    [Test]
    public void WearRestart()
    {
        // Any other value, including an unset variable, ignores the test; Assert.Ignore throws, so
        // nothing below runs.
        if (Environment.GetEnvironmentVariable("U2_RUN_F2_QUALIFICATION") != "1")
            Assert.Ignore("Прогон среза C (Q-8, Q-3/Q-5a, Q-6) — только при U2_RUN_F2_QUALIFICATION=1.");
        var receipts = new List<F2QualificationReceipt>();
        foreach (var ship in Ships())
        {
            receipts.Add(F2QualificationScenarios.Q8(_catalog, ship));
            var (q3, q5a) = F2QualificationScenarios.Q3Q5a(_catalog, ship);
            receipts.Add(q3);
            receipts.Add(q5a);
            receipts.Add(F2QualificationScenarios.Q6(_catalog, ship, hot: true));
            receipts.Add(F2QualificationScenarios.Q6(_catalog, ship, hot: false));
        }
        TestContext.WriteLine($"ticks {receipts.Sum(r => r.Ticks)}");
        Report(receipts, write: true);
    }

    /// <summary>Полный набор Q-1…Q-9.</summary>
    [Test]
    public void Full()
    {
        if (Environment.GetEnvironmentVariable("U2_RUN_F2_QUALIFICATION") != "1")
            Assert.Ignore("Полный квалификационный набор F2 — только при U2_RUN_F2_QUALIFICATION=1 (план среза B, B5).");
        var receipts = new List<F2QualificationReceipt>();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        foreach (var ship in Ships())
        {
            // Wraps each scenario so an exception becomes a FAIL receipt tagged with q, s and env
            // instead of aborting the loop; later scenarios and ships still run, and Report shows
            // the failure.
            void Run(string q, string s, double? env, Func<IEnumerable<F2QualificationReceipt>> scenario)
            {
                try { receipts.AddRange(scenario()); }
                catch (Exception exception)
                {
                    var failed = new F2QualificationReceipt { Q = q, Ship = s, EnvironmentK = env, Verdict = "FAIL" };
                    failed.Failures.Add($"исключение: {exception.GetType().Name}: {exception.Message}");
                    receipts.Add(failed);
                }
            }

            // Q-1 runs once per temperature in IdleGridK, each as its own guarded call.
            foreach (double env in F2QualificationScenarios.IdleGridK)
                Run("Q-1", ship.Hull, env, () => new[] { F2QualificationScenarios.Q1(_catalog, ship, env, 60.0) });
            Run("Q-2", ship.Hull, 3.0,
                () => new[] { F2QualificationScenarios.Q2(_catalog, ship) });
            Run("Q-3", ship.Hull, 3.0,
                () => { var (q3, q5a) = F2QualificationScenarios.Q3Q5a(_catalog, ship); return new[] { q3, q5a }; });
            Run("Q-4", ship.Hull, 3.0,
                () => new[] { F2QualificationScenarios.Q4(_catalog, ship) });
            // ангарный сценарий Q-5b — в срезе E отдельным контактом (Q-3′): в среде F2 ангар 300 K ещё
            // не исполнимый контур с уборкой состояния, а механизм board/unboard уже проверен в Q-3
            receipts.Add(F2QualificationScenarios.NotRun("Q-5b", "Контакт ангара 300 K, 10 000 Вт/К", ship.Hull,
                "Контакт ангара исполняет lifecycle-срез (Q3); в срезе B hangarContact только разбирается и хранится."));
            // The 450.0 and 3.0 here label only a FAIL receipt built on exception; the scenario
            // itself is chosen by hot.
            Run("Q-6", ship.Hull, 450.0, () => new[] { F2QualificationScenarios.Q6(_catalog, ship, hot: true) });
            Run("Q-6", ship.Hull, 3.0,
                () => new[] { F2QualificationScenarios.Q6(_catalog, ship, hot: false) });
            Run("Q-7", ship.Hull, 3.0,
                () => new[] { F2QualificationScenarios.Q7(_catalog, ship) });
            Run("Q-8", ship.Hull, 3.0,
                () => new[] { F2QualificationScenarios.Q8(_catalog, ship) });
            Run("Q-9", ship.Hull, 3.0,
                () => new[] { F2QualificationScenarios.Q9(_catalog, ship) });
            // Progress output is written as each ship finishes, with elapsed time since the start.
            TestContext.Progress.WriteLine($"{ship.Hull}: {watch.Elapsed}");
        }
        TestContext.WriteLine($"total {watch.Elapsed}, ticks {receipts.Sum(r => r.Ticks)}");
        Report(receipts, write: true);
    }
}
