/*
 * Starts the game server and runs it until it is told to stop. It resolves the profile and checks
 * the content package, then loads the ships, the galaxy and the sector worlds. Next it binds the
 * UDP and WebSocket listeners and runs the simulation loop with a watchdog. Main sends Console.Out
 * to stderr but keeps the real stdout writer, so Run can print the one readiness line for the
 * personal profile. A single CancellationTokenSource is cancelled by the signal handlers and by
 * the stdin and parent watchers; it drives both the stage checkpoints during startup and the final
 * shutdown. Run only ever returns 0, and every startup failure reaches Main as an exception.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Server.Personal;
using ALRALOR.Server.Sky;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Restoration;
using Microsoft.Extensions.Logging;

namespace ALRALOR.Server;

/// <summary>
/// Точка входа сервера. Два профиля:
/// <list type="bullet">
/// <item>публичный (<c>--network</c>): WebSocket и /health на U2_WS_PORT (по умолчанию 8080) на всех
/// интерфейсах, UDP на U2_UDP_PORT (по умолчанию 7777);</item>
/// <item>личный (<c>--profile=personal --state-file=&lt;путь&gt; --parent-pid=&lt;pid&gt;</c>): строка
/// <c>secret &lt;hex&gt;</c> на stdin, свободные порты на loopback, одна строка готовности на stdout,
/// выход с кодом 0 при закрытии stdin или смерти родителя.</item>
/// </list>
/// Ошибки старта печатаются одним сообщением (без стека) и завершают процесс своим кодом:
/// 3 — старт прерван игрой, 4–7 — файл состояния (см. PersonalStartupException), 1 — остальное.
/// </summary>
public static class Program
{
    /// <summary>
    /// Every world steps by the F2 flight canonical step, whether it runs under the world manager
    /// or as the single console world.
    /// </summary>
    private const float SimulationStep = ALRALOR.Shared.PowerThermal.Flight.F2FlightStep.CanonicalStep;
    /// <summary>
    /// The physics rate and the snapshot rate are both handed to NetworkGameLoop.
    /// </summary>
    private const float PhysicsRateHz = 30f;
    private const float SnapshotRateHz = 30f;
    /// <summary>
    /// In the personal profile this value is only the port passed to the relay constructor; the
    /// port it really listens on comes from TryStartOnExactPort later.
    /// </summary>
    private const int DefaultWsPort = 8080;
    private const int DefaultUdpPort = 7777;
    /// <summary>
    /// Run trims this variable with NonEmpty, so a blank value reaches the validator as null.
    /// </summary>
    private const string ExpectedRevisionEnv = "U2_EXPECTED_CONTENT_REVISION";

    public static int Main(string[] args)
    {
        // stdout несёт только строку готовности личного профиля: всё, что мир и библиотеки пишут
        // в Console.Out, уходит в stderr.
        var stdout = Console.Out;
        // Must run before the logger and any world or library code, since after it any plain
        // Console.Out write lands on stderr and only the captured writer reaches the real stdout.
        Console.SetOut(Console.Error);
        using var loggerFactory = LoggerFactory.Create(builder => builder
            .SetMinimumLevel(LogLevel.Information)
            .AddProvider(new StderrLoggerProvider()));
        var log = loggerFactory.CreateLogger("ALRALOR.Server");
        // Exceptions that match none of the catch clauses or filters are not handled here and
        // leave Main unhandled.
        try
        {
            return Run(args, loggerFactory, log, stdout);
        }
        catch (StartupAbortedException ex)
        {
            // This message is printed without the "Сервер не запущен" prefix and without inner
            // causes.
            Console.Error.WriteLine(ex.Message);
            return StartupAbortedException.ProcessExitCode;
        }
        catch (PersonalStartupException ex)
        {
            // The exit code comes from the exception itself, and the message carries its inner
            // causes through DescribeFailure.
            Console.Error.WriteLine(DescribeFailure(ex));
            return ex.ExitCode;
        }
        catch (Exception ex) when (F2ActivationGate.IsStartupFailure(ex) || IsStartupError(ex))
        {
            Console.Error.WriteLine("Сервер не запущен: " + DescribeFailure(ex));
            return 1;
        }
    }

    /// <summary>
    /// The numbered stage comments below follow the startup order, and later stages use objects
    /// built by earlier ones. For example, the F2 gate result feeds the galaxy load and the world
    /// options, and the world manager feeds the sky catalog and the message processor.
    /// </summary>
    private static int Run(string[] args, ILoggerFactory loggerFactory, ILogger log, TextWriter stdout)
    {
        // 1-2. Профиль и корень пакета контента.
        var mode = ServerProfileResolver.Resolve(args);
        // Без U2_CONTENT_ROOT пакетом служит каталог сборки сервера: csproj кладёт туда configs/ и
        // world-content.json.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(WorldContentRoot.EnvVar))
            && Directory.Exists(Path.Combine(AppContext.BaseDirectory, "configs")))
            Environment.SetEnvironmentVariable(WorldContentRoot.EnvVar, AppContext.BaseDirectory);
        // Must come after the fallback above, because FromEnvironment reads the variable that may
        // have just been set.
        var root = WorldContentRoot.FromEnvironment();

        // Личный профиль: секрет приходит первой строкой stdin; закрытие stdin до строки
        // готовности прерывает старт (код 3), после неё — штатная остановка.
        using var lifetime = new CancellationTokenSource();
        // SIGTERM/SIGINT (docker stop, Ctrl+C) — штатная остановка с сохранением, а не обрыв.
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; lifetime.Cancel(); });
        // Setting context.Cancel to true suppresses the default termination, so the main thread
        // wakes from WaitOne and runs the shutdown block, which saves the state.
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; lifetime.Cancel(); });
        // Stays null in the public profile and is passed to the relay as it is.
        string? launchSecret = null;
        if (mode.IsPersonal)
        {
            // Read before the watchers start, because the stdin watcher also reads Console.In and
            // would otherwise swallow the secret line.
            launchSecret = ReadLaunchSecret();
            // Cancellation before readiness is caught by the ThrowIfAborted checkpoints; after
            // readiness it releases the WaitOne further down.
            WatchStdinAndParent(mode.ParentProcessId, lifetime, log);
        }

        // 3. Пакет: паспорт world-content.json, sha256 всех файлов configs/ и полная проверка пакета
        // (схемы, секторы, галактики, корабли, пресеты, профили и каталог услуг, небо) до загрузки мира.
        var expectedRevision = NonEmpty(Environment.GetEnvironmentVariable(ExpectedRevisionEnv));
        // The second argument is passed as null, and expectedRevision is null when the environment
        // variable is unset or blank.
        var package = WorldContentPackageValidator.Validate(root, null, args, expectedRevision);
        log.LogInformation("Контент: {Root}, ревизия {Revision}, sha256 {Sha}",
            root.DirectoryPath, package.Passport.Revision, package.Passport.Sha256);
        // A cancellation that arrived during validation stops startup at this checkpoint, tagged
        // "content"; each later checkpoint carries its own stage name.
        StartupAbortGuard.ThrowIfAborted(lifetime.Token, "content");

        // 4-5. Режим запуска, каталог кораблей и стартовые пресеты (до шлюза и каталога услуг).
        var boot = BootModeResolver.Resolve(args, root);
        // The profile has the final say on gates-all-open, and the with-expression writes the
        // result back into boot, so SelectSectors and CreateWorldManager see the resolved value.
        var gatesAllOpen = mode.ResolveGatesAllOpen(boot.GatesAllOpen);
        boot = boot with { GatesAllOpen = gatesAllOpen };
        // The ship directory is the last --ships-dir= argument if there is one, otherwise "ships",
        // and both are resolved under the content root.
        var shipCount = ShipCatalogLoader.LoadCatalogOrFail(
            ResolveShipsDirectory(args, root), WorldContentRoot.EnvVar, root.Resolve("f2-ship-profiles"), root);
        FixedShipPresetLoader.LoadFromFile(root.Resolve("ship-presets/f1.json"), root);
        log.LogInformation("Каталог кораблей: {Count} конфиг(ов)", shipCount);

        // 6. Шлюз включения F2: null — мир работает без F2.
        var f2 = F2ActivationGate.Open(args, root, log);

        // 7. Галактика; в личном профиле — под замком файла состояния, с сохранением поверх baseline.
        using var stateLock = mode.IsPersonal ? StateFileLock.Acquire(mode.StateFilePath!) : null;
        // Stays null in the public profile, which makes state null, and then every store and
        // callback handed to MessageProcessor is null as well.
        PersonalWorldBootstrapResult? personal = null;
        LoadedGalaxy galaxy;
        if (mode.IsPersonal)
        {
            // The start-new option is recognised only as the exact argument string; any other
            // spelling is ignored.
            personal = PersonalWorldBootstrap.Load(
                boot.GalaxyPath,
                PersonalBaselinePathResolver.Resolve(args, root),
                mode.StateFilePath!,
                warning => log.LogWarning("{Warning}", warning),
                f2?.Persistence,
                args.Contains("--unverifiable-save=start-new"));
            galaxy = personal.Galaxy;
            log.LogInformation("{Startup}", personal.DescribeStartup());
        }
        else
        {
            // The public profile reads the galaxy file straight from boot.GalaxyPath, with no
            // baseline and no state file.
            galaxy = GalaxyConfigLoader.LoadFromFile(boot.GalaxyPath, root);
        }
        foreach (var warning in galaxy.Warnings)
            log.LogWarning("Галактика: {Warning}", warning);
        StartupAbortGuard.ThrowIfAborted(lifetime.Token, "world");

        // 8-9. Миры секторов: контейнер комнат при U2_MULTI_SECTOR=on, иначе один стартовый сектор.
        var rooms = boot.MultiSectorEnabled
            ? galaxy.SelectSectors(boot.GatesAllOpen).Values.ToArray()
            : new[] { GameWorldManager.SelectStartSector(galaxy) };
        // Null when the F2 gate did not open; the worlds are then built without the F2 adapter.
        var f2Options = f2?.CreateWorldOptions(rooms);
        // Non-null only in multi-sector mode, and this choice decides whether a sky catalog is
        // loaded and which teardown path runs at shutdown.
        GameWorldManager? manager = null;
        GameWorld startWorld;
        if (boot.MultiSectorEnabled)
        {
            manager = boot.CreateWorldManager(galaxy, SimulationStep, f2Adapter: f2Options);
            manager.Initialize();
            startWorld = manager.StartWorld;
        }
        else
        {
            // In single-sector mode rooms holds exactly one element, the start sector.
            startWorld = BootMode.CreateConsoleWorld(rooms[0], SimulationStep, f2Adapter: f2Options);
            startWorld.Initialize();
        }
        log.LogInformation("Миры: {Count} сектор(ов), стартовый {Start}, все ворота открыты: {Open}",
            rooms.Length, startWorld.LocationConfig.Sector.SectorId, gatesAllOpen);

        // 10. Небо, предложения контрактов, объекты восстановления.
        var sky = manager is null
            ? null
            : SkyCatalog.LoadForGalaxy(root, galaxy.Manifest, manager.Router, message => log.LogInformation("{Sky}", message));
        var offers = ContractOfferCatalogLoader.LoadDefault(root);
        var restoration = RestorationCatalog.Build(galaxy.Sectors.Select(s => s.Sector));

        // 11. UDP (в личном профиле — свободный порт на loopback).
        var bindAddress = mode.UdpBindAddress ?? IPAddress.Any;
        // In the personal profile this is assigned inside the bind callback, so after
        // BindWithRetry returns it holds the candidate whose Start succeeded.
        UdpServer? udp = null;
        int udpPort;
        if (mode.IsPersonal)
        {
            // Each attempt probes a free port and starts a server on it; a candidate that fails is
            // disposed before the next attempt, so no failed socket stays open.
            udpPort = EphemeralPortProber.BindWithRetry(
                EphemeralPortProber.ProbeFreeUdpPort,
                port =>
                {
                    var candidate = new UdpServer(port, loggerFactory.CreateLogger<UdpServer>(), bindAddress);
                    if (candidate.Start()) { udp = candidate; return true; }
                    candidate.Dispose();
                    return false;
                },
                EphemeralPortProber.ResolveProbeAttempts(),
                "UDP");
        }
        else
        {
            // Reads U2_UDP_PORT through the positive-integer policy and falls back to 7777.
            udpPort = EnvIntPolicy.ResolvePositive("U2_UDP_PORT", DefaultUdpPort);
            udp = new UdpServer(udpPort, loggerFactory.CreateLogger<UdpServer>(), bindAddress);
            if (!udp.Start())
                throw new InvalidOperationException($"UDP-порт {udpPort} занят.");
        }
        var cm = udp!.GetConnectionManager();

        // 12-13. Обработчик сообщений.
        var state = personal?.State;
        // The one personal state object serves as the store for discovery, restoration, contracts,
        // ship poses and navigation. The contract reward callback saves it at once, and the player
        // seed is read from it each time the provider is called.
        var processor = new MessageProcessor(
            loggerFactory.CreateLogger<MessageProcessor>(),
            cm,
            startWorld,
            udp,
            allowRestart: IsOn(Environment.GetEnvironmentVariable("U2_ALLOW_RESTART")),
            worldManager: manager,
            gatesAllOpen: gatesAllOpen,
            isPersonalProfile: mode.IsPersonal,
            restorationCatalog: restoration,
            objectDiscoveryStore: state,
            playerSessionSeedProvider: state is null ? null : () => state.PlayerSeed,
            contractRewardDurableMoment: state is null ? null : _ => state.Save(),
            restorationProgressStore: state,
            contractProgressStore: state,
            gateReadinessRequiresClientAck: EnvIntPolicy.ResolveSwitchDefaultOn("U2_GATE_READINESS_REQUIRE_CLIENT_ACK", out var ackSwitchUnrecognized),
            contractOfferCatalog: offers,
            shipPoseStore: state,
            navigationStore: state,
            skyCatalog: sky);
        // The flag comes from the out parameter inside the constructor call, so the warning can
        // only be logged once the processor has been built.
        if (ackSwitchUnrecognized)
            log.LogWarning("U2_GATE_READINESS_REQUIRE_CLIENT_ACK не распознана; выключатель остаётся включённым.");
        // UDP is already started at this point, and incoming messages reach the processor only
        // from this subscription on.
        udp.MessageReceived += processor.ProcessMessage;

        // 14. WebSocket и /health.
        var wsMaxMessageBytes = WsMaxMessageBytes();
        var wsMaxFragments = WsMaxFragments();
        var wsMaxEmptyMessages = WsMaxEmptyMessages();
        var wsAssemblyTimeoutMs = WsAssemblyTimeoutMs();
        var wsFirstMessageStallTimeoutMs = WsFirstMessageStallTimeoutMs();
        var wsReceiveStallTimeoutMs = WsReceiveStallTimeoutMs();
        var wsPreAuthHandshakeTimeoutMs = WsPreAuthHandshakeTimeoutMs();
        // The personal profile holds 0 here until the probe below replaces it with the port that
        // actually bound.
        var wsPort = mode.IsPersonal ? 0 : EnvIntPolicy.ResolvePositive("U2_WS_PORT", DefaultWsPort);
        // The using makes sure the relay is disposed if a later startup step throws; on the normal
        // path it is disposed explicitly during shutdown.
        using var relay = new WebSocketRelay(
            loggerFactory.CreateLogger<WebSocketRelay>(),
            udp,
            port: mode.IsPersonal ? DefaultWsPort : wsPort,
            maxMessageBytes: wsMaxMessageBytes,
            maxFragmentsPerMessage: wsMaxFragments,
            assemblyTimeout: TimeSpan.FromMilliseconds(wsAssemblyTimeoutMs),
            maxConsecutiveEmptyMessages: wsMaxEmptyMessages,
            receiveStallTimeout: TimeSpan.FromMilliseconds(wsReceiveStallTimeoutMs),
            firstMessageStallTimeout: TimeSpan.FromMilliseconds(wsFirstMessageStallTimeoutMs),
            preAuthHandshakeTimeout: TimeSpan.FromMilliseconds(wsPreAuthHandshakeTimeoutMs),
            maxConnections: mode.ResolveMaxConnections(WebSocketRelay.DefaultMaxConnections),
            launchSecret: launchSecret,
            loopbackOnly: mode.IsPersonal,
            contentRevision: package.Passport.Revision,
            contentSha256: package.Passport.Sha256);
        udp.AttachWebSocketRelay(relay);
        StartupAbortGuard.ThrowIfAborted(lifetime.Token, "listeners");
        if (mode.IsPersonal)
        {
            // A false result lets BindWithRetry try another probed port, while an
            // HttpListenerException is rethrown as the exception built by PermanentBindFailure.
            wsPort = EphemeralPortProber.BindWithRetry(
                EphemeralPortProber.ProbeFreeTcpPort,
                port =>
                {
                    try { return relay.TryStartOnExactPort(port); }
                    catch (HttpListenerException ex) { throw EphemeralPortProber.PermanentBindFailure("WebSocket", ex); }
                },
                EphemeralPortProber.ResolveProbeAttempts(),
                "WebSocket");
        }
        else if (!relay.TryStartOnExactPort(wsPort))
        {
            throw new InvalidOperationException($"WebSocket-порт {wsPort} занят.");
        }

        // 15-16. Цикл симуляции и сторож зависания.
        var loop = new NetworkGameLoop(
            loggerFactory.CreateLogger<NetworkGameLoop>(), startWorld, udp, cm, processor,
            SnapshotRateHz, PhysicsRateHz, manager);
        // This flag is written by the main thread and read by the watchdog through Volatile, so a
        // stall during a deliberate stop is treated as intentional.
        var stopping = false;
        // The watchdog reads the loop's last tick timestamp, and it treats a stall as intentional
        // once stopping is set or the loop reports a stop reason.
        var watchdog = new SimulationWatchdog(
            loggerFactory.CreateLogger<SimulationWatchdog>(),
            () => loop.LastTickTimestamp,
            intentionalStopProvider: () => Volatile.Read(ref stopping) || loop.SimulationStopReason != null);
        // The relay asks the watchdog whether the simulation is stale, and it reports the stop
        // reason with the tick, for example "reason last_tick=1200".
        relay.SetSimulationStaleProvider(watchdog.IsStaleNow);
        relay.SetSimulationStopReasonProvider(() =>
            loop.SimulationStopReason is { } reason ? $"{reason} last_tick={loop.GetCurrentTick()}" : null);
        loop.Start();
        watchdog.Start();

        // 17. Готовность.
        if (mode.IsPersonal)
        {
            // This is the last abort point; once the readiness line is out, a closed stdin means a
            // normal stop.
            StartupAbortGuard.ThrowIfAborted(lifetime.Token, "ready");
            // The doubled braces in the interpolated string produce literal braces, giving for
            // example {"u2":"ready","wsPort":50001,"udpPort":50002}. The flush pushes the line out
            // right away.
            stdout.WriteLine($"{{\"u2\":\"ready\",\"wsPort\":{wsPort},\"udpPort\":{udpPort}}}");
            stdout.Flush();
        }
        log.LogInformation("Сервер готов: WebSocket/health :{Ws}, UDP :{Udp}, профиль {Profile}",
            wsPort, udpPort, mode.Profile);

        // In the public profile only SIGTERM or SIGINT can release this wait, because the stdin
        // and parent watchers run only for the personal profile.
        lifetime.Token.WaitHandle.WaitOne();

        // 18. Остановка.
        log.LogInformation("Остановка сервера");
        // The stop flag is set first so the watchdog sees the stop as intentional; then the
        // watchdog, the loop and the listeners stop before the worlds are torn down.
        Volatile.Write(ref stopping, true);
        watchdog.Stop();
        loop.Stop();
        relay.Dispose();
        udp.Dispose();
        manager?.TearDown();
        // The manager tears down its own worlds, so the start world is torn down directly only in
        // single-world mode.
        if (manager is null) startWorld.TearDown();
        // The state is saved last, after the worlds have stopped; in the public profile state is
        // null and nothing is saved.
        state?.Save();
        return 0;
    }

    // ------------------------------------------------------------------
    // Пороги WebSocket из окружения (пусто или не число — значение по умолчанию).
    // ------------------------------------------------------------------

    private static int WsMaxMessageBytes() => ResolvePositiveEnvInt(WebSocketRelay.EnvMaxMessageBytes, WebSocketRelay.DefaultMaxMessageBytes);

    private static int WsMaxFragments() => ResolvePositiveEnvInt(WebSocketRelay.EnvMaxFragmentsPerMessage, WebSocketRelay.DefaultMaxFragmentsPerMessage);

    private static int WsMaxEmptyMessages() => ResolvePositiveEnvInt(WebSocketRelay.EnvMaxConsecutiveEmptyMessages, WebSocketRelay.DefaultMaxConsecutiveEmptyMessages);

    private static int WsAssemblyTimeoutMs() => ResolvePositiveEnvInt(WebSocketRelay.EnvAssemblyTimeoutMs, WebSocketRelay.DefaultAssemblyTimeoutMs);

    private static int WsFirstMessageStallTimeoutMs() => ResolvePositiveEnvInt(WebSocketRelay.EnvFirstMessageStallTimeoutMs, WebSocketRelay.DefaultFirstMessageStallTimeoutMs);

    private static int WsReceiveStallTimeoutMs() => ResolvePositiveEnvInt(WebSocketRelay.EnvReceiveStallTimeoutMs, WebSocketRelay.DefaultReceiveStallTimeoutMs);

    /// <summary>
    /// This value is parsed by the relay's own parser instead of the positive-integer policy that
    /// the other limits use.
    /// </summary>
    private static int WsPreAuthHandshakeTimeoutMs() => WebSocketRelay.ParsePreAuthHandshakeTimeoutMs(Environment.GetEnvironmentVariable(WebSocketRelay.EnvPreAuthHandshakeTimeoutMs));

    private static int ResolvePositiveEnvInt(string name, int fallback) => EnvIntPolicy.ResolvePositive(name, fallback);

    // ------------------------------------------------------------------
    // Личный профиль: stdin и родительский процесс.
    // ------------------------------------------------------------------

    private static string ReadLaunchSecret()
    {
        // A null line means stdin closed before any input arrived, which aborts startup with the
        // stage name "secret".
        var line = Console.In.ReadLine();
        if (line is null)
            throw new StartupAbortedException("secret");
        const string prefix = "secret ";
        // The prefix must match "secret " exactly, case included, and the rest must not be blank;
        // for example "secret  X1 " yields "X1" after the trim.
        if (!line.StartsWith(prefix, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(line[prefix.Length..]))
            throw new PersonalStartupException("Первая строка stdin должна быть «secret <hex>».");
        return line[prefix.Length..].Trim();
    }

    private static void WatchStdinAndParent(int parentPid, CancellationTokenSource lifetime, ILogger log)
    {
        // This background thread drains stdin until end of stream or an IOException and then
        // cancels the lifetime; being a background thread, it never keeps the process alive.
        var stdinWatcher = new Thread(() =>
        {
            try
            {
                while (Console.In.ReadLine() is not null) { }
            }
            catch (IOException) { }
            log.LogInformation("stdin закрыт");
            lifetime.Cancel();
        }) { IsBackground = true, Name = "stdin-watch" };
        stdinWatcher.Start();

        // A parent pid of zero or below turns off parent watching, so only stdin can end the
        // personal server.
        if (parentPid <= 0) return;
        var parentWatcher = new Thread(() =>
        {
            // The parent is checked once a second, and WaitOne on the token's handle returns early
            // on cancellation, so the thread ends promptly.
            while (!lifetime.IsCancellationRequested)
            {
                if (!IsProcessAlive(parentPid))
                {
                    log.LogInformation("Родительский процесс {Pid} завершился", parentPid);
                    lifetime.Cancel();
                    return;
                }
                lifetime.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
            }
        }) { IsBackground = true, Name = "parent-watch" };
        parentWatcher.Start();
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id; that case and
    /// InvalidOperationException both count as the parent being gone.
    /// </summary>
    private static bool IsProcessAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Мелочи.
    // ------------------------------------------------------------------

    private static string ResolveShipsDirectory(string[] args, WorldContentRoot root)
    {
        const string prefix = "--ships-dir=";
        // The prefix is matched without regard to case, and the last matching argument wins; for
        // example "--ships-dir=alt" resolves as root.Resolve("alt").
        var option = args.LastOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return option is null ? root.Resolve("ships") : root.Resolve(option[prefix.Length..]);
    }

    private static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// After trimming, "1" must match exactly, while "true", "on" and "yes" match in any case; null
    /// or any other text counts as off.
    /// </summary>
    private static bool IsOn(string? value) =>
        value is not null && (value.Trim().Equals("1", StringComparison.Ordinal)
            || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Trim().Equals("on", StringComparison.OrdinalIgnoreCase)
            || value.Trim().Equals("yes", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only these exception types become a clean "not started" message with exit code 1; any other
    /// type escapes Main.
    /// </summary>
    private static bool IsStartupError(Exception ex) =>
        ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException
            or FormatException or System.Text.Json.JsonException or HttpListenerException
            or System.Net.Sockets.SocketException or NotSupportedException or SkyCatalogException;

    /// <summary>Сообщение ошибки с цепочкой причин, без стека.</summary>
    private static string DescribeFailure(Exception ex)
    {
        // Inner messages are compared only with the outer message, not with the text built so far.
        // For example, outer "A: B" with inner "B" gives "A: B", and with inner "C" gives "A: B ←
        // C".
        var text = new StringBuilder(ex.Message);
        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
        {
            if (!ex.Message.Contains(inner.Message, StringComparison.Ordinal))
                text.Append(" ← ").Append(inner.Message);
        }
        return text.ToString();
    }

    /// <summary>Журнал в stderr: stdout личного профиля занят строкой готовности.</summary>
    private sealed class StderrLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// One lock shared by every logger stops lines written from different threads from
        /// interleaving on stderr.
        /// </summary>
        private static readonly object Gate = new();

        public ILogger CreateLogger(string categoryName) => new StderrLogger(categoryName);

        public void Dispose()
        {
        }

        private sealed class StderrLogger(string category) : ILogger
        {
            /// <summary>
            /// Keeps the part after the last dot, so "ALRALOR.Server.Network.UdpServer" becomes
            /// "UdpServer"; a name with no dot gives an index of -1 and stays whole.
            /// </summary>
            private readonly string _category = category[(category.LastIndexOf('.') + 1)..];

            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            /// <summary>
            /// Every level except None is enabled here, and the Information minimum set on the
            /// factory filters the rest.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
                Func<TState, Exception?, string> formatter)
            {
                if (!IsEnabled(logLevel)) return;
                var line = $"{DateTime.UtcNow:HH:mm:ss.fff} {Level(logLevel)} {_category}: {formatter(state, exception)}";
                // Only the exception's type name and message are appended, never its stack trace.
                if (exception != null) line += " | " + exception.GetType().Name + ": " + exception.Message;
                lock (Gate) Console.Error.WriteLine(line);
            }

            /// <summary>
            /// Critical, and any value not listed, prints as "crit".
            /// </summary>
            private static string Level(LogLevel level) => level switch
            {
                LogLevel.Trace => "trce",
                LogLevel.Debug => "dbug",
                LogLevel.Information => "info",
                LogLevel.Warning => "warn",
                LogLevel.Error => "fail",
                _ => "crit",
            };
        }
    }
}
