/*
 * Checks that the power-thermal (F2) runtime stays off by default and is confined to a fixed set
 * of files. Most checks read repository sources as text rather than running them. Each scan
 * resolves paths from SectorTestPaths.RepoRoot(), turns backslashes into forward slashes and
 * compares them with literal relative paths, so moving or renaming a listed file makes a test fail
 * rather than pass unnoticed. AdapterConsumers is the shared allowlist:
 * KernelHasNoJsonUnityServerIoOrNewConsumers enforces it and also fails on stale entries, and
 * HudUsesOnlyRowModelTypes takes its HUD file set from it. HudForbiddenTypes builds a blacklist of
 * type names by reflection, which HasHudTypeReference then matches against HUD sources.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorNoActivationTests
{
    /// <summary>
    /// Pins six files to fixed hash strings. Each file is read as raw bytes under the repo root,
    /// hashed with GovernorPackageTests.Hash and compared exactly, so any byte change fails, with
    /// the file path as the assertion message.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void ProtocolAndHistoricalShipInputsAreByteIdenticalToIntegrationBase()
    {
        // Keys are repo-relative paths joined to the root. A missing file makes File.ReadAllBytes
        // throw instead of failing an assertion.
        var expected = new Dictionary<string, string>
        {
            ["src/shared/Network/ProtocolVersion.cs"] = "62f61904a75da47f9f9f51631347084b158b8e8690711c86059a4f005cd9245b",
            ["src/shared/Proto/ecs.proto"] = "7d62860c714655f5a0d9b76f41c44c62905f2871a40f27be973315e0ee56ec5c",
            ["src/server/Personal/PersonalWorldStateDocument.cs"] = "e3cd85dcb2e9bae42ea5af819e062038e1f4cc28f5885d3f9cb208a15c305d9f",
            ["src/shared/Tests/Fixtures/Ships/diesel_pony-literal-f1.json"] = "2cd821b5684a96058af79dbd950bd952fa58de9e466e3530567f47ba33c21f2e",
            ["src/shared/Tests/Fixtures/Ships/strizh-literal-v0.8.json"] = "74fb47b3b02e79ef51266f8ac9192620733107ac5f60b6a625f62f35e076c3c9",
            ["src/shared/Tests/Fixtures/Ships/severin_mir-literal-f1.json"] = "788ff22acd2a56509dce5bfa83a951640cc4150b4beefade4519dfa171423a22",
        };
        foreach (var pair in expected)
            Assert.That(GovernorPackageTests.Hash(File.ReadAllBytes(Path.Combine(SectorTestPaths.RepoRoot(), pair.Key))),
                Is.EqualTo(pair.Value), pair.Key);
    }

    /// <summary>
    /// Works in two halves. First, a default-built world must expose no F2 adapter and never attach
    /// a runtime to a ship. Then a source scan must show that only the activation gate constructs
    /// the F2 pieces.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void DefaultRuntimeHasNoF2ActivationOrSyntheticResolver()
    {
        var root = SectorTestPaths.RepoRoot();
        // A LocationConfig built with no arguments is the default runtime here, and its F2Adapter
        // must stay null.
        var world = new GameWorld(new LocationConfig());
        Assert.That(world.F2Adapter, Is.Null);
        var ctx = TestShipConfigFactory.CreateTestShip();
        var ship = world.CreatePlayerEntity(1, ctx);
        // One Execute pass gives every system a chance to attach a runtime before
        // hasPowerThermalRuntime is checked.
        world.Execute();
        Assert.That(ship.hasPowerThermalRuntime, Is.False);
        Assert.That(F2FleetAdmission.Seeds(world), Is.False);
        // Admission with a starter fleet is attempted explicitly. Without an adapter it must still
        // leave the ship without a runtime, and the lifecycle tick at the same time value 1000
        // must return 0.
        F2FleetAdmission.Admit(world, ship, OwnedFleetData.Starter("gen:primary"), "gen", false, 1000);
        Assert.That(ship.hasPowerThermalRuntime, Is.False);
        Assert.That(F2FleetAdmission.TickLifecycle(world, 1000), Is.EqualTo(0));
        Assert.That(F2FleetBinding.FromSource(ship), Is.Null, "обычный корабль не даёт F2 binding");
        // Combining the root with the gate path and taking the relative path again yields the
        // gate's repo-relative path with forward slashes, so it can be compared directly with
        // normalized below.
        var gate = Path.GetRelativePath(root, Path.Combine(root, "src/server/Config/F2ActivationGate.cs")).Replace('\\', '/');
        foreach (var scanRoot in new[] { "src/server", "src/shared", "src/clients/unity/Assets/_Project" })
        {
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, scanRoot), "*.cs", SearchOption.AllDirectories))
            {
                var normalized = Path.GetRelativePath(root, file).Replace('\\', '/');
                // Test sources and anything under /Scripts/Shared/ are left out of the scan.
                if (normalized.Contains("/Tests/") || normalized.Contains("/Scripts/Shared/")) continue;
                var source = File.ReadAllText(file);
                // FleetActivation.cs must hold exactly one FromSource expression that builds an
                // F2FleetBinding: a Split into two pieces means exactly one occurrence. That
                // occurrence is then removed, so the marker check below does not flag its "new
                // F2FleetBinding".
                if (normalized == "src/shared/ECS/FleetActivation.cs")
                {
                    Assert.That(source.Split("public static F2FleetBinding? FromSource(GameEntity source) => source.hasPowerThermalRuntime ? new F2FleetBinding(source.powerThermalRuntime.Store, source.powerThermalRuntime.Key.SessionGeneration) : null;").Length, Is.EqualTo(2), "наследование binding ровно в FromSource");
                    source = source.Replace("public static F2FleetBinding? FromSource(GameEntity source) => source.hasPowerThermalRuntime ? new F2FleetBinding(source.powerThermalRuntime.Store, source.powerThermalRuntime.Key.SessionGeneration) : null;", string.Empty);
                }
                // The span of the FromCatalog factory, from its signature up to the first
                // constructor after it, may contain exactly one "new F2GameAdapterOptions". The
                // span is cut out before the marker checks for the same reason.
                if (normalized == "src/shared/ECS/F2GameAdapterOptions.cs")
                {
                    var from = source.IndexOf("public static F2GameAdapterOptions FromCatalog(", StringComparison.Ordinal);
                    var to = source.IndexOf("public F2GameAdapterOptions(", from, StringComparison.Ordinal);
                    Assert.That(from >= 0 && to > from, Is.True);
                    Assert.That(source[from..to].Split("new F2GameAdapterOptions").Length, Is.EqualTo(2));
                    source = source.Remove(from, to - from);
                }
                // Every marker must be absent from every scanned file, except the gate file, which
                // must contain exactly two of them: "F2GameAdapterOptions.FromCatalog(" and "new
                // F2ShipRuntimeStore". Because the test compares booleans for equality, the gate
                // also fails if it lacks either of those two.
                var gateFile = normalized == gate;
                foreach (var marker in new[] { "new F2GameAdapterOptions", "F2GameAdapterOptions.FromCatalog(", "F2SyntheticFlightProfiles", "new F2ShipRuntimeStore", "new F2FleetBinding", ".Seed(" })
                    Assert.That(source.Contains(marker), Is.EqualTo(gateFile && (marker == "F2GameAdapterOptions.FromCatalog(" || marker == "new F2ShipRuntimeStore")), normalized + " " + marker);
                // F2FleetAdmission.cs and the insurance message handler are exempt from both
                // checks below. F2ShipRuntimeStore.cs may name SeedFromCheckpoint(, and
                // F2GameAdapterOptions.cs may name FleetProfiles. The ".Seed(" marker above does
                // not match ".SeedFromCheckpoint(", hence the separate check.
                if (normalized != "src/shared/ECS/F2FleetAdmission.cs" && normalized != "src/server/Network/MessageProcessor.Insurance.cs")
                {
                    if (normalized != "src/shared/ECS/F2ShipRuntimeStore.cs")
                        Assert.That(source.Contains("SeedFromCheckpoint("), Is.False, normalized + " засевает F2 вне входа");
                    if (normalized != "src/shared/ECS/F2GameAdapterOptions.cs")
                        Assert.That(source.Contains("FleetProfiles"), Is.False, normalized + " читает источник профилей парка");
                }
            }
        }
    }

    /// <summary>
    /// Hull and preset names must not appear, in any letter case, in the power-thermal kernel or in
    /// F2-prefixed files of the ECS, systems and server config folders.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void F2RuntimeHasNoHullOrPresetLiterals()
    {
        var root = SectorTestPaths.RepoRoot();
        // The ECS enumeration is recursive, so Systems files can be found twice. Distinct drops
        // entries whose path strings are identical before the count check.
        var files = Directory.EnumerateFiles(Path.Combine(root, "src/shared/PowerThermal"), "*.cs", SearchOption.AllDirectories)
            .Concat(Directory.EnumerateFiles(Path.Combine(root, "src/shared/ECS"), "F2*.cs", SearchOption.AllDirectories))
            .Concat(Directory.EnumerateFiles(Path.Combine(root, "src/shared/ECS/Systems"), "F2*.cs", SearchOption.AllDirectories))
            .Concat(Directory.EnumerateFiles(Path.Combine(root, "src/server/Config"), "F2*.cs", SearchOption.AllDirectories))
            .Distinct().ToArray();
        // Requiring more than five files stops the test passing with nothing checked if the
        // patterns ever match too few files.
        Assert.That(files.Length, Is.GreaterThan(5));
        foreach (var file in files)
        {
            var source = File.ReadAllText(file);
            // The entry "Мир\"" includes a closing quote, so it matches only that word directly
            // followed by a quote character, not every identifier that contains it.
            foreach (var literal in new[] { "strizh", "severin_mir", "severin-mir", "diesel_pony", "diesel-pony", "f1_mir_fixed", "f1_pony_fixed", "sputnik", "Спутник", "Мир\"", "Пони" })
                Assert.That(source.Contains(literal, StringComparison.OrdinalIgnoreCase), Is.False, Path.GetRelativePath(root, file) + " содержит литерал корпуса " + literal);
        }
    }

    /// <summary>
    /// Kernel sources under src/shared/PowerThermal must not name the serializers, engine
    /// namespace, file IO, DateTime.Now, Random construction or the server namespace. After that,
    /// only allowlisted files may mention the kernel namespace.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void KernelHasNoJsonUnityServerIoOrNewConsumers()
    {
        var root = SectorTestPaths.RepoRoot();
        var kernelFiles = Directory.GetFiles(Path.Combine(root, "src/shared/PowerThermal"), "*.cs", SearchOption.AllDirectories);
        foreach (var file in kernelFiles)
        {
            var source = File.ReadAllText(file);
            foreach (var forbidden in new[] { "System.Text.Json", "Newtonsoft", "UnityEngine", "System.IO", "DateTime.Now", "Random(", "ALRALOR.Server" })
                Assert.That(source.Contains(forbidden), Is.False, file + " " + forbidden);
        }

        // The comparison is ordinal, so a path that differs only in letter case counts as a
        // different, unlisted file.
        var allowedConsumers = new HashSet<string>(AdapterConsumers, StringComparer.Ordinal);
        string[] consumerScanRoots = ["src/server", "src/shared/ECS", "src/clients/unity/Assets/_Project"];
        foreach (var consumerRoot in consumerScanRoots)
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root, consumerRoot), "*.cs", SearchOption.AllDirectories))
        {
            if (file.Replace('\\', '/').Contains("/Scripts/Shared/")) continue;
            var source = File.ReadAllText(file);
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            // The kernel type name is banned outright in every scanned file, allowlisted or not.
            Assert.That(source.Contains("GovernorKernelV03"), Is.False, file);
            // Contains on the namespace string also catches sub-namespaces such as .Flight and
            // fully qualified names, not just using directives.
            if (!allowedConsumers.Contains(relative))
                Assert.That(source.Contains("ALRALOR.Shared.PowerThermal"), Is.False, file);
        }
        // Reverse check: every allowlist entry must still mention the namespace, so dead entries
        // fail. File.ReadAllText throws if an entry's file no longer exists.
        foreach (var consumer in AdapterConsumers)
            Assert.That(File.ReadAllText(Path.Combine(root, consumer)).Contains("ALRALOR.Shared.PowerThermal"), Is.True, "устаревшая запись allowlist: " + consumer);
    }

    /// <summary>
    /// Scans non-test server sources, skipping build output. Only F2ActivationGate.cs may construct
    /// F2PersonalPersistence, and only it and F2PersonalPersistence.cs may name the Qualification
    /// or Runtime profile uses.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void ProductionBootstrapCreatesNoF2Options()
    {
        var root = SectorTestPaths.RepoRoot();
        var serverFiles = Directory.EnumerateFiles(Path.Combine(root, "src", "server"), "*.cs", SearchOption.AllDirectories);
        foreach (var file in serverFiles)
        {
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            // StartsWith runs on the forward-slash path, and obj and bin folders are skipped so
            // copies in build output are not counted.
            if (relative.StartsWith("src/server/Tests/", StringComparison.Ordinal) || relative.Contains("/obj/") || relative.Contains("/bin/")) continue;
            var source = File.ReadAllText(file);
            // Comparing for equality makes the rule two-sided: the gate must contain the
            // construction and every other file must not.
            Assert.That(source.Contains("new F2PersonalPersistence("), Is.EqualTo(relative == "src/server/Config/F2ActivationGate.cs"), relative + ": опции F2-персистентности создаёт только шлюз");
            if (relative != "src/server/Personal/F2PersonalPersistence.cs" && relative != "src/server/Config/F2ActivationGate.cs")
                Assert.That(source.Contains("F2ProfileUse.Qualification") || source.Contains("F2ProfileUse.Runtime"), Is.False, relative + ": разрешение Use выбирает только шлюз");
        }
        var program = File.ReadAllText(Path.Combine(root, "src", "server", "Program.cs"));
        // A Split length of 2 means Program.cs contains exactly one call of
        // "F2ActivationGate.Open(".
        Assert.That(program.Split("F2ActivationGate.Open(").Length, Is.EqualTo(2), "Program.cs зовёт шлюз ровно один раз");
        // Each permitted spelling in Program.cs is stripped: gate calls, the f2 variable and its
        // members, named arguments and several fixed phrases. Contains is case-sensitive, so the
        // test fails only if an uppercase "F2" remains after stripping.
        Assert.That(program.Replace("F2ActivationGate.", string.Empty).Replace("f2?.", string.Empty).Replace("f2Options", string.Empty).Replace("f2Adapter:", string.Empty)
            .Replace("f2:", string.Empty).Replace("var f2 =", string.Empty).Replace("F2 F10", string.Empty).Replace("F1-путь", string.Empty).Replace("без F2", string.Empty)
            .Replace("включения F2", string.Empty).Replace("F2.", string.Empty).Contains("F2"), Is.False, "Program.cs знает F2 только через шлюз");
    }

    /// <summary>
    /// Repo-relative, forward-slash paths of the files allowed to mention the PowerThermal
    /// namespace. Entries are compared ordinally, and each must exist and still mention the
    /// namespace. The HUD scan also selects its files from this list.
    /// </summary>
    internal static readonly string[] AdapterConsumers =
    [
        "src/server/Tests/Personal/F2PersonalRestartServiceTests.cs",
        "src/clients/unity/Assets/_Project/Scripts/Network/Contract/ContractsScreenViewModel.cs",
        "src/clients/unity/Assets/_Project/Scripts/Network/F2/F2BrakeAvailability.cs",
        "src/clients/unity/Assets/_Project/Scripts/Network/F2/F2ModulePanelBinding.cs",
        "src/clients/unity/Assets/_Project/Scripts/Network/F2/F2TransitionJournal.cs",
        "src/clients/unity/Assets/_Project/Scripts/Network/F2/F2TripWire.cs",
        "src/clients/unity/Assets/_Project/Scripts/Network/F2/StationIntegrityAggregate.cs",
        "src/clients/unity/Assets/_Project/Scripts/Network/F2/F2ShipReadoutModel.cs",
        "src/clients/unity/Assets/_Project/Scripts/UI/Station/StationWorkspacePresenter.Services.cs",
        "src/shared/ECS/F2FleetAdmission.cs",
        "src/shared/ECS/F2GameAdapterOptions.cs",
        "src/shared/ECS/F2ShipRuntimeStore.cs",
        "src/shared/ECS/GameWorld.cs",
        "src/shared/ECS/Systems/CargoMassSystem.cs",
        "src/shared/ECS/Systems/F2FlightSystem.cs",
        "src/server/Config/F2ShipProfileLoader.cs",
        "src/server/Config/F2StationServiceCatalogLoader.cs",
        "src/shared/ECS/ShipServiceTransaction.cs",
        "src/server/Network/MessageProcessor.Services.cs",
        "src/server/Network/MessageProcessor.Insurance.cs",
        "src/server/Config/F2ActivationGate.cs",
        "src/server/Tests/Personal/F2ActivationGateTests.cs",
        "src/server/Tests/Personal/F2RuntimeFlightTests.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/StationServiceFlow_Tests.cs",
        "src/server/Config/ShipCatalogLoader.cs",
        "src/server/Tests/Personal/F2Thermal034PersistenceTests.cs",
        "src/server/Personal/F2PersonalPersistence.cs",
        "src/server/Personal/F2ShipCheckpointJsonConverter.cs",
        "src/server/Personal/PersonalWorldStateDocument.cs",
        "src/server/Tests/Personal/F2PowerThermalPersistenceTests.cs",
        "src/server/Tests/Personal/F2ServiceLedgerPersistenceTests.cs",
        "src/server/Tests/Personal/F2PersistenceCostMeasurement.cs",
        "src/server/Tests/Personal/F2PersonalRestartIntegrationTests.cs",
        "src/server/Tests/Personal/Hud22ShowFixtureTests.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/F2FlightStepParity_Tests.cs",
        "src/clients/unity/Assets/_Project/Scripts/Network/F2/F2FlightScheduleIngest.cs",
        "src/clients/unity/Assets/_Project/Scripts/Network/F2/F2ShipDescriptorCache.cs",
        "src/clients/unity/Assets/_Project/Scripts/Network/F2/F2ShipReadoutIngest.cs",
        "src/clients/unity/Assets/_Project/Scripts/Network/NetworkBootstrap.cs",
        "src/clients/unity/Assets/_Project/Scripts/Physics/Prediction/PredictionEngine.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/F2FlightSchedule_Tests.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/F2TraceRig.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/F2TauDelivery_Tests.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/F2ShipReadout_Tests.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/F2ContextContinuity_Tests.cs",
        "src/clients/unity/Assets/_Project/Scripts/HUD/F2ModulePanelContracts.cs",
        "src/clients/unity/Assets/_Project/Scripts/HUD/F2ModuleRowText.cs",
        "src/clients/unity/Assets/_Project/Scripts/HUD/Hud22SystemsModel.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/Hud22Attention_Tests.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/Hud22Installation_Tests.cs",
        "src/clients/unity/Assets/_Project/Scripts/HUD/Hud22Controller.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/Hud21PanelDetailsTests.cs",
        "src/clients/unity/Assets/_Project/Scripts/HUD/ModuleDiagnosticsController.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/SystemsPanelModuleRows_Tests.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/HudCompiledTypeInvariant_Tests.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/ShipBodyResponseBinding_Tests.cs",
        "src/clients/unity/Assets/_Project/Tests/EditMode/PredictionEngine_StepAcceleration_Tests.cs"
    ];
    /// <summary>
    /// Simple names of the types the HUD may use. HudForbiddenTypes requires each one to exist in
    /// the PowerThermal.Flight namespace and removes them from the forbidden set.
    /// </summary>
    internal static readonly string[] RowModelTypes =
    [
        "F2ModuleMiniPanelModel", "F2ModuleMiniPanelState", "F2PanelColor", "F2PanelAction",
        "F2PanelDiagnostic", "F2DurabilityCause", "F2ModuleObservation", "F2HudCodec",
        "F2ShipReadout", "F2ReadoutFlags", "F2LimitReasonCodes"
    ];
    /// <summary>
    /// Collects simple type names from the shared assembly: every type in a PowerThermal namespace,
    /// plus ECS types whose name starts with F2 or contains PowerThermal.
    /// </summary>
    internal static HashSet<string> HudForbiddenTypes()
    {
        var assembly = typeof(GovernorKernelV03).Assembly;
        // Both types must live in one assembly, because only the kernel's assembly is scanned, and
        // otherwise the ECS adapter types would be missed.
        Assert.That(typeof(GameWorld).Assembly, Is.SameAs(assembly), "PowerThermal и ECS — одна сборка .NET");
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var type in assembly.GetTypes())
        {
            var ns = type.Namespace ?? string.Empty;
            // Names containing '<' and compiler-generated types are skipped, since source code
            // cannot name them.
            if (type.Name.Contains('<') || type.IsDefined(typeof(CompilerGeneratedAttribute), false)) continue;
            // The generic arity suffix is dropped, so a name like Foo`1 becomes Foo, matching how
            // source text writes the type.
            var declared = type.Name.Split('`')[0];
            var powerThermal = ns == "ALRALOR.Shared.PowerThermal" || ns.StartsWith("ALRALOR.Shared.PowerThermal.", StringComparison.Ordinal);
            var fleetAdapter = (ns == "ALRALOR.Shared.ECS" || ns.StartsWith("ALRALOR.Shared.ECS.", StringComparison.Ordinal))
                && (declared.StartsWith("F2", StringComparison.Ordinal)
                    || declared.Contains("PowerThermal", StringComparison.Ordinal));
            if (powerThermal || fleetAdapter) result.Add(declared);
        }
        foreach (var allowed in RowModelTypes)
            Assert.That(assembly.GetTypes().Any(t => t.Name == allowed && t.Namespace == "ALRALOR.Shared.PowerThermal.Flight"), Is.True, "тип модели строки есть в сборке: " + allowed);
        // Row model types are removed only after their existence check, so the HUD may reference
        // them.
        result.ExceptWith(RowModelTypes);
        return result;
    }

    /// <summary>
    /// The HUD files are the allowlisted consumers under Scripts/HUD plus four EditMode test files.
    /// None of them may mention any forbidden type name.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void HudUsesOnlyRowModelTypes()
    {
        var root = SectorTestPaths.RepoRoot();
        var forbidden = HudForbiddenTypes();
        // This precondition guards the scan: if the reflection filter stopped finding these core
        // types, the scan below could pass while checking nothing relevant.
        Assert.That(forbidden, Does.Contain("F2ShipRuntimeStore").And.Contain("F2FlightStep").And.Contain("GovernorKernelV03")
            .And.Contain("F2FleetBinding").And.Contain("F2RuntimeKey").And.Contain("PowerThermalRuntimeComponent"),
            "предусловие: запрещённые типы найдены");
        var hudAssemblySources = Directory.EnumerateFiles(Path.Combine(root, "src/clients/unity/Assets/_Project/Scripts/HUD"), "*.cs", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(root, path).Replace('\\', '/')).ToArray();
        // Only allowlisted HUD scripts are scanned, so HUD scripts missing from AdapterConsumers
        // are not in this set.
        var hudFiles = AdapterConsumers.Where(path => hudAssemblySources.Contains(path, StringComparer.Ordinal)).Concat(new[]
        {
            "src/clients/unity/Assets/_Project/Tests/EditMode/SystemsPanelModuleRows_Tests.cs",
            "src/clients/unity/Assets/_Project/Tests/EditMode/Hud22Attention_Tests.cs",
            "src/clients/unity/Assets/_Project/Tests/EditMode/Hud22Installation_Tests.cs",
            "src/clients/unity/Assets/_Project/Tests/EditMode/Hud21PanelDetailsTests.cs"
        }).ToArray();
        Assert.That(hudFiles, Is.Not.Empty);
        foreach (var relative in hudFiles)
        {
            var source = File.ReadAllText(Path.Combine(root, relative));
            foreach (var type in forbidden)
                Assert.That(HasHudTypeReference(source, type), Is.False, relative + " ссылается на " + type + " — HUD видит только модель строки");
        }
    }

    /// <summary>
    /// Removes Header attribute captions before a whole-word match. A type named only inside an
    /// inspector caption string is therefore not a reference, while any other mention still is.
    /// </summary>
    private static bool HasHudTypeReference(string source, string type)
    {
        // Matches [Header(...)] or [UnityEngine.HeaderAttribute(...)] whose single argument is a
        // regular string literal (with escapes) or a verbatim one (with doubled quotes). Arguments
        // using nameof or interpolation do not match, so they stay in the text and are checked.
        var withoutInspectorCaptions = Regex.Replace(
            source,
            @"\[(?:UnityEngine\.)?Header(?:Attribute)?\s*\(\s*(?:""(?:\\.|[^""\\])*""|@""(?:""""|[^""])*"")\s*\)\s*\]",
            " ");
        // The \b word boundaries stop partial matches. For example, "Parameters" is not found
        // inside "ParametersView", but it is found inside a quoted "Parameters".
        return Regex.IsMatch(withoutInspectorCaptions, @"\b" + type + @"\b");
    }
    /// <summary>
    /// These cases pin the caption rule: only a plain or verbatim string caption is ignored.
    /// nameof, interpolation, a using alias, typeof and a type name inside an ordinary string
    /// argument all count as references.
    /// </summary>
    [TestCase("[Header(\"Parameters\")] float radius;", false)]
    [TestCase("[UnityEngine.HeaderAttribute(@\"Parameters\")] float radius;", false)]
    [TestCase("[Header(\"Parameters\")] Parameters value;", true)]
    [TestCase("[Header(nameof(Parameters))] float radius;", true)]
    [TestCase("[Header($\"{new Parameters()}\")] float radius;", true)]
    [TestCase("using Alias = ALRALOR.Shared.PowerThermal.GovernorKernelV03.Parameters;", true)]
    [TestCase("var t = typeof(Parameters);", true)]
    [TestCase("var t = System.Type.GetType(\"Parameters\");", true)]
    public void HudTypeGuardDistinguishesInspectorCaptionFromTypeUsage(string source, bool forbidden)
    {
        Assert.That(HasHudTypeReference(source, "Parameters"), Is.EqualTo(forbidden));
    }

    /// <summary>
    /// Uses reflection to require that GovernorKernelV03 exposes exactly one public static method,
    /// Step, with a single parameter, leaving no second public entry point.
    /// </summary>
    [Test]
    public void PublicStepHasNoClockOrValidationBypass()
    {
        var methods = typeof(GovernorKernelV03).GetMethods(BindingFlags.Public | BindingFlags.Static);
        Assert.That(methods.Select(x => x.Name), Is.EqualTo(new[] { "Step" }));
        // Indexing methods[0] relies on the previous assertion having proven there is exactly one
        // method.
        Assert.That(methods[0].GetParameters().Length, Is.EqualTo(1));
    }
}
