/*
 * Records and checks a golden stream of F2 flight steps for CoreCLR .NET 8. WriteGolden runs only
 * when U2_F2_WRITE_GOLDEN is "coreclr". It records fourteen scenarios, stores their inputs as a
 * gzip corpus, replays that corpus, and writes per-scenario hashes to a second gzip file. Three
 * read-only tests then check the files: the golden header must match the runtime, source tag,
 * field-list version and corpus hash; every recorded step must reproduce; and the corpus must hold
 * the expected scenarios and step modes. The golden file depends on the corpus, because its
 * corpusSha is the SHA-256 of the exact corpus text.
 */
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using ALRALOR.Shared.Tests.PowerThermal.Qualification;

namespace ALRALOR.Shared.Tests.PowerThermal;

using Math = System.Math;

[TestFixture]
[NonParallelizable]
public sealed class F2GoldenStepStreamTests
{
    public const string Dir = "src/clients/unity/Assets/_Project/Tests/EditMode/F2GoldenSteps/";
    public const string SourceSha = "af8744eeb";
    /// <summary>
    /// IncludeFields is needed because the corpus and hash types are read through lowercase public
    /// fields (hashes.runtime, corpus.scenarios), which System.Text.Json skips by default.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
    /// <summary>
    /// Order matters: CorpusCoversScenarios compares this array element by element with the
    /// scenario order that Scenarios() produces.
    /// </summary>
    internal static readonly string[] ScenarioNames =
    {
        "flight_diesel_pony", "flight_severin_mir", "flight_strizh",
        "parity_synthetic", "parity_production", "parity_wear",
        "coast", "deficit", "fuelout", "chargeout", "latch", "restart", "collision", "replay",
    };

    internal static string Root()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binary until it finds the directory holding ALRALOR.sln. Reaching the
        // filesystem root without it throws.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "ALRALOR.sln")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new InvalidOperationException("корень репозитория не найден");
    }

    internal static string ReadGz(string name)
    {
        // Only the golden hash file goes through NumericReferenceEnvironment.Resolve for reading;
        // every other name is taken straight from Dir under the repository root.
        var path = name == "golden.coreclr.json.gz.bytes"
            ? NumericReferenceEnvironment.Resolve(Root(), Dir + name, false)
            : Path.Combine(Root(), Dir, name);
        // The file is decompressed and decoded as UTF-8 into one string, so the text hashed at
        // read time is the same text that WriteGz was given.
        using var gz = new System.IO.Compression.GZipStream(File.OpenRead(path), System.IO.Compression.CompressionMode.Decompress);
        using var reader = new StreamReader(gz, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    internal static void WriteGz(string name, string text)
    {
        using var file = File.Create(NumericReferenceEnvironment.Resolve(Root(), Dir + name, forWrite: true));
        using var gz = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionLevel.SmallestSize);
        // UTF8Encoding(false) writes no byte-order mark, so the stored bytes are exactly the UTF-8
        // of the text.
        var bytes = new System.Text.UTF8Encoding(false).GetBytes(text);
        gz.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Returns a string such as ".NET 8.0.x"; the tests only check its ".NET 8" prefix.
    /// </summary>
    internal static string Runtime() => System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;

    [Category("LeftOut")]
    [Test]
    public void HeaderMatchesRuntime()
    {
        var hashes = JsonSerializer.Deserialize<F2GoldenHashes>(ReadGz("golden.coreclr.json.gz.bytes"), Json)!;
        Assert.That(hashes.runtime, Does.StartWith(".NET 8"), "эталон записан на CoreCLR .NET 8");
        Assert.That(Runtime(), Does.StartWith(".NET 8"), "сравнение — на том же рантайме (другой рантайм — отказ, а не пропуск)");
        Assert.That(hashes.sourceSha, Is.EqualTo(SourceSha));
        Assert.That(hashes.fieldListVersion, Is.EqualTo(F2GoldenCanon.FieldListVersion), "перечень полей версии 1");
        // Any change to the corpus text, even whitespace, changes this SHA-256 and fails the check
        // until the golden file is written again.
        Assert.That(hashes.corpusSha, Is.EqualTo(F2GoldenCanon.Sha256(ReadGz("inputs.json.gz.bytes"))), "эталон записан на этом корпусе");
    }

    [Category("LeftOut")]
    [Test]
    public void EveryRecordedStepReproducesBitExactOnCoreClr()
    {
        var corpus = JsonSerializer.Deserialize<F2GoldenCorpus>(ReadGz("inputs.json.gz.bytes"), Json)!;
        var golden = JsonSerializer.Deserialize<F2GoldenHashes>(ReadGz("golden.coreclr.json.gz.bytes"), Json)!;
        // Compare returns the list of mismatches and reports through count how many records it
        // checked; the test passes only when that list is empty.
        var failures = F2GoldenRunner.Compare(corpus, golden, out var count);
        TestContext.WriteLine($"записей: {count}");
        Assert.That(failures, Is.Empty);
    }

    [Category("LeftOut")]
    [Test]
    public void CorpusCoversScenarios()
    {
        var corpus = JsonSerializer.Deserialize<F2GoldenCorpus>(ReadGz("inputs.json.gz.bytes"), Json)!;
        Assert.That(corpus.scenarios.Select(s => s.name), Is.EqualTo(ScenarioNames));
        Assert.That(corpus.sourceSha, Is.EqualTo(SourceSha));
        // Gathers every non-empty mode across all scenarios, removes duplicates and sorts
        // ordinally, so the corpus must contain at least one plain, one anchor and one replay
        // step, and no other mode.
        var modes = corpus.scenarios.SelectMany(s => s.steps).Select(s => s.mode).Where(m => !string.IsNullOrEmpty(m)).Distinct()
            .OrderBy(m => m, StringComparer.Ordinal).ToArray();
        Assert.That(modes, Is.EqualTo(new[] { "anchor", "plain", "replay" }), "граница без доказательства, якорь и перепрогон");
        foreach (var scenario in corpus.scenarios)
        {
            Assert.That(scenario.steps[0].mode, Is.EqualTo("plain"), $"{scenario.name}: первый шаг — полный вход");
            // A step must have a mode exactly when it carries a non-empty state s; this is the
            // same rule Encode follows when it marks boundaries.
            Assert.That(scenario.steps.All(x => string.IsNullOrEmpty(x.mode) == (x.s is null || x.s.Length == 0)), Is.True, $"{scenario.name}: S — только на границе");
        }
    }

    /// Запись корпуса и эталона CoreCLR — разовая команда при U2_F2_WRITE_GOLDEN=coreclr:
    ///   dotnet test ALRALOR.sln --filter F2GoldenStepStreamTests.WriteGolden
    [Test]
    public void WriteGolden()
    {
        if (Environment.GetEnvironmentVariable("U2_F2_WRITE_GOLDEN") != "coreclr")
        {
            Assert.Ignore("запись корпуса и эталона CoreCLR: U2_F2_WRITE_GOLDEN=coreclr (только на коде ядра af8744eeb)");
        }

        // The recording helpers run between this fixture's SetUp and TearDown. TearDown sits in
        // finally so it also runs when recording throws.
        var bench = new F2ReplayReferenceTests();
        bench.SetUp();
        List<Recorded> recorded;
        try { recorded = Scenarios(); }
        finally { bench.TearDown(); }
        // An ordinal SortedDictionary keeps the package order fixed, which keeps the corpus JSON
        // and its hash stable. Several diesel_pony scenarios share one package, and that package
        // is stored once.
        var packages = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var r in recorded.Where(r => r.Package is not null))
        {
            packages[r.Package!] = File.ReadAllText(Path.Combine(F2ShipProfilePackageTests.ProfilesDir, r.Package!));
        }

        var corpusJson = JsonSerializer.Serialize(new F2GoldenCorpus
        {
            version = "f2-golden-corpus/1",
            sourceSha = SourceSha,
            packages = packages.Select(p => new F2GoldenPackage { key = p.Key, text = p.Value }).ToArray(),
            scenarios = recorded.Select(Encode).ToArray(),
        }, Json);
        // The hashes come from the corpus after a JSON round trip, not from the in-memory objects.
        // They are therefore computed from exactly what a reader of the file will get.
        var back = JsonSerializer.Deserialize<F2GoldenCorpus>(corpusJson, Json)!;
        var golden = new F2GoldenHashes
        {
            runtime = Runtime(),
            sourceSha = SourceSha,
            fieldListVersion = F2GoldenCanon.FieldListVersion,
            corpusSha = F2GoldenCanon.Sha256(corpusJson),
        };
        // A single dictionary is shared by all Profile calls in the loop below.
        var profiles = new Dictionary<string, F2FlightProfile>(StringComparer.Ordinal);
        var scenarios = new List<F2GoldenScenarioHashes>();
        // Zip pairs each scenario with its recording by position; Encode is applied in recording
        // order, so the positions line up.
        foreach (var (scenario, r) in back.scenarios.Zip(recorded))
        {
            var steps = F2GoldenRunner.Run(scenario, F2GoldenRunner.Profile(back, scenario, profiles)).ToList();
            // Тот же цикл, что у проверчика: записан ровно тот лог, что воспроизводится из корпуса.
            var replayed = steps.Where(e => e.Result is not null).ToList();
            // The number of replayed steps that have a result must equal the recorded log length.
            // Each of their Next state bits must then match the recording.
            Assert.That(replayed.Count, Is.EqualTo(r.Log.Count), scenario.name);
            for (var k = 0; k < replayed.Count; k++)
            {
                Assert.That(F2ReplayReferenceTests.StateBits(replayed[k].Result!.Next), Is.EqualTo(r.Log[k].Next),
                    $"{scenario.name} шаг {k}: корпус не воспроизводит мир");
            }

            scenarios.Add(F2GoldenRunner.Hashes(scenario, steps));
            TestContext.WriteLine($"{scenario.name}: шагов {scenario.steps.Length}, записей {steps.Count}, границ {scenario.steps.Count(s => !string.IsNullOrEmpty(s.mode))}, событий {scenario.steps.Count(s => s.ev)}");
        }

        golden.scenarios = scenarios.ToArray();
        // The corpus is written first, and corpusSha was computed from this same string, so the
        // pair matches HeaderMatchesRuntime's check.
        WriteGz("inputs.json.gz.bytes", corpusJson);
        WriteGz("golden.coreclr.json.gz.bytes", JsonSerializer.Serialize(golden, Json));
        foreach (var name in new[] { "inputs.json.gz.bytes", "golden.coreclr.json.gz.bytes" })
        {
            // Logs the size of each written file.
            TestContext.WriteLine($"{name}: {new FileInfo(Path.Combine(Root(), Dir, name)).Length} байт");
        }
    }

    /// <summary>
    /// Builds the scenarios in the same order as ScenarioNames: three hull flights, three parity
    /// vector files, then coast, deficit, fuelout, chargeout, latch, restart, collision and replay.
    /// </summary>
    private static List<Recorded> Scenarios()
    {
        var scenarios = new List<Recorded>();
        foreach (var hull in new[] { "diesel_pony", "severin_mir", "strizh" })
        {
            scenarios.Add(World($"flight_{hull}", hull, 300, F2ReplayReferenceTests.Fly));
        }

        scenarios.Add(Parity("parity_synthetic", "F2FlightStepParityVectors.json"));
        scenarios.Add(Parity("parity_production", "F2FlightStepParityProductionVectors.json"));
        scenarios.Add(Parity("parity_wear", "F2FlightStepParityWearVectors.json"));
        scenarios.Add(World("coast", "diesel_pony", 300, F2ReplayReferenceTests.Coast));
        // At tick 100 every resource mass is capped at 0.08, then flight goes on for the rest of
        // the 400 ticks.
        scenarios.Add(World("deficit", "diesel_pony", 400, Edit(100, g =>
        {
            foreach (var amount in g.resourceMassKg) amount.massKg = Math.Min(amount.massKg, 0.08);
        })));
        scenarios.Add(World("fuelout", "diesel_pony", 600, Edit(100, g =>
        {
            foreach (var amount in g.resourceMassKg) amount.massKg = Math.Min(amount.massKg, 0.01);
        })));
        // Empties every resource and scales stored charge by 0.0001, so little energy remains from
        // tick 100 on.
        scenarios.Add(World("chargeout", "diesel_pony", 600, Edit(100, g =>
        {
            foreach (var amount in g.resourceMassKg) amount.massKg = 0;
            g.electricalChargeJ *= 0.0001;
        })));
        scenarios.Add(World("latch", "diesel_pony", 500, (t, r) =>
        {
            F2ReplayReferenceTests.Fly(t, r);
            var dispatch = r.Store.Profile(r.Key).GeneratorDispatch;
            if (t == 100)
            {
                // At tick 100 the charge is set to half of OnSoc times capacity. At tick 200 it is
                // set to the midpoint of OnSoc and OffSoc, for example (0.3 + 0.8) / 2 = 0.55 of
                // capacity.
                F2ReplayReferenceTests.EditStores(r, g => g.electricalChargeJ = r.CapacityJ * dispatch.OnSoc * 0.5);
            }

            if (t == 200)
            {
                F2ReplayReferenceTests.EditStores(r, g => g.electricalChargeJ = r.CapacityJ * (dispatch.OnSoc + dispatch.OffSoc) / 2.0);
            }
        }));
        scenarios.Add(World("restart", "diesel_pony", 600, (t, r) =>
        {
            F2ReplayReferenceTests.Fly(t, r);
            // The first module with IsVital false is chosen. It is damaged at tick 100 to its
            // current R plus half its EmergencyDepthFraction, then restarted at tick 200.
            var module = r.Store.Profile(r.Key).Durability.Modules.First(m => !m.IsVital);
            if (t == 100)
            {
                r.Store.QueueDamage(r.Key, module.ModuleId, r.Store.DurabilityState(r.Key).Module(module.ModuleId).R + module.EmergencyDepthFraction / 2.0);
            }

            if (t == 200)
            {
                var result = r.Store.SubmitRestart(new F2ModuleRestartIntent
                {
                    SessionGeneration = r.Key.SessionGeneration, ShipInstanceId = r.Key.ShipInstanceId,
                    ControlVersion = 1, ModuleId = module.ModuleId, Sequence = 1,
                }, r.Key, 1, out _);
                // The restart intent must be accepted as Queued; otherwise recording stops with a
                // failed assertion.
                Assert.That(result, Is.EqualTo(F2RestartIntentResult.Queued));
            }
        }));
        scenarios.Add(World("collision", "diesel_pony", 400, (t, r) =>
        {
            F2ReplayReferenceTests.Fly(t, r);
            if (t == 200)
            {
                // At tick 200 both linear and angular velocity are halved.
                r.Entity.ReplaceVelocity(r.Entity.velocity.Linear * 0.5f, r.Entity.velocity.Angular * 0.5f);
            }
        }));
        var replay = World("replay", "diesel_pony", 300, Edit(100, g =>
        {
            foreach (var amount in g.resourceMassKg) amount.massKg = Math.Min(amount.massKg, 0.08);
        }));
        // Marks every 30th step from 15 as a replay boundary; with a 300-entry log this gives 15,
        // 45, …, 285.
        for (var i = 15; i < replay.Log.Count; i += 30)
        {
            replay.Replay.Add(i);
        }

        scenarios.Add(replay);
        return scenarios;
    }

    /// <summary>
    /// Returns a callback that flies on every tick and applies the edit to the governor stores only
    /// on the given tick, after Fly has run.
    /// </summary>
    private static Action<int, F2QualificationRun> Edit(int tick, Action<GovernorStateV03> edit) => (t, r) =>
    {
        F2ReplayReferenceTests.Fly(t, r);
        if (t == tick)
        {
            F2ReplayReferenceTests.EditStores(r, edit);
        }
    };

    private static Recorded World(string name, string hull, int ticks, Action<int, F2QualificationRun> beforeTick)
    {
        var run = F2ReplayReferenceTests.Start(hull);
        // The package path is the first entry whose hull matches; First throws if no entry exists
        // for the hull.
        var package = F2ShipProfilePackageTests.Entries().First(e => e.Hull == hull).Path;
        return new Recorded
        {
            Name = name,
            Package = package,
            Log = F2ReplayReferenceTests.Record(run, ticks, beforeTick),
        };
    }

    /// <summary>
    /// Replays a parity vector file row by row through F2FlightStep.Step. Each row's input, result,
    /// C value, and state bits before and after are logged. There is no package, so this scenario
    /// adds nothing to the packages map, and Encode stores an empty package name.
    /// </summary>
    private static Recorded Parity(string name, string file)
    {
        var fixture = JsonSerializer.Deserialize<F2ParityVectors>(
            File.ReadAllText(Path.Combine(Root(), "src/clients/unity/Assets/_Project/Tests/EditMode", file)), Json)!;
        var profile = F2ParityTrace.Profile(fixture);
        var state = F2ParityTrace.InitialState(fixture, profile);
        var log = new List<F2ReplayReferenceTests.Rec>();
        foreach (var row in fixture.rows)
        {
            var input = F2ParityTrace.StepInput(fixture, profile, state, row);
            var output = F2FlightStep.Step(input);
            log.Add(new F2ReplayReferenceTests.Rec
            {
                Tick = input.State.Tick,
                Input = input,
                Result = output,
                C = F2ReplayReferenceTests.CompareC(input),
                S = F2ReplayReferenceTests.StateBits(input.State),
                Next = F2ReplayReferenceTests.StateBits(output.Next),
                Lifecycle = F2LifecycleStateV1.Initial(),
            });
            // The next row must start from this step's output, with the row's intent applied to
            // durability afterwards; swapping these two lines would feed the intent into the wrong
            // state.
            state = output.Next;
            state.Durability = F2ParityTrace.ApplyIntent(row, profile, state.Durability);
        }

        // В корпус попадают только входы, без строк эталона
        var without = JsonSerializer.Deserialize<F2ParityVectors>(JsonSerializer.Serialize(fixture, Json), Json)!;
        without.rows = Array.Empty<F2ParityRow>();
        return new Recorded { Name = name, Parity = without, Log = log };
    }

    private static F2GoldenScenario Encode(Recorded r)
    {
        // Границы по правилу записи: непустой s, первый воспроизводимый шаг, перепрогон.
        var boundarySet = F2ReplayReferenceTests.Boundaries(r.Log, true).Select(b => b.Item1).ToHashSet();
        var steps = new List<F2GoldenStep>();
        for (var k = 0; k < r.Log.Count; k++)
        {
            var rec = r.Log[k];
            // Every step carries its pilot input and starts with an empty mode; context, state and
            // node are added only when the checks below require them.
            var step = new F2GoldenStep { p = F2GoldenCodec.Pilot(rec.Input.Pilot), mode = "" };
            var boundary = k == 0 || boundarySet.Contains(k) || r.Replay.Contains(k);
            // Context is written on the first step and whenever C differs from the previous
            // record; other steps reuse the last written context.
            if (k == 0 || rec.C != r.Log[k - 1].C)
            {
                step.c = F2GoldenCodec.Context(rec.Input);
            }

            if (boundary)
            {
                // Step 0 is always plain, even if it is also a replay index. Later boundaries are
                // replay when listed in Replay, and anchor otherwise.
                step.mode = k == 0 ? "plain" : r.Replay.Contains(k) ? "replay" : "anchor";
                step.s = F2GoldenCodec.State(rec.Input.State);
                step.node = F2GoldenCodec.Node(rec.Input.State, rec.Input.Profile, rec.Lifecycle);
            }

            // A step is flagged as an event at every boundary, and wherever the result signature
            // differs from the previous step's.
            step.ev = boundary || (k > 0 && Signature(rec.Result!) != Signature(r.Log[k - 1].Result!));
            steps.Add(step);
        }

        return new F2GoldenScenario
        {
            name = r.Name,
            package = r.Package ?? "",
            hasParity = r.Parity is not null,
            parity = r.Parity,
            steps = steps.ToArray(),
        };
    }

    // Событие — то, что заводчик заметит: прогон законов, смена защёлки, ресурс ушёл ниже порога, модуль.
    private static string Signature(F2FlightStepResult r)
    {
        var g = r.Next.PeekGovernor;
        var empty = g.resourceMassKg.Sum(a => a.massKg) <= 0.000001;
        return $"{r.LawEvaluations}|{r.Next.Adapter.GeneratorLatched}|{empty}|{string.Join(",", r.Next.Durability.Modules.Select(m => $"{m.Durability}:{m.LastAttemptResult}"))}";
    }

    /// <summary>
    /// Holds one recorded scenario. Hull runs set Package and leave Parity null; parity runs set
    /// Parity and leave Package null. Replay holds the log indices that Encode marks as replay
    /// boundaries.
    /// </summary>
    private sealed class Recorded
    {
        public string Name = "";
        public string? Package;
        public F2ParityVectors? Parity;
        public List<F2ReplayReferenceTests.Rec> Log = new();
        public HashSet<int> Replay = new();
    }
}
