/*
 * Runs the built server as a child process and drives it the way players and the game do.
 * ServerProcess starts it with the given arguments and environment, collects stdout lines in a
 * queue and stderr in a buffer, and kills it on dispose. The public fixture starts one server on
 * free ports and waits for its health endpoint. A raw WebSocket pilot and the client's launch path
 * both join that server. The personal tests start their own servers and check the ready line, the
 * state-file lock, the stop when stdin closes, and startup errors that print no stack.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using ALRALOR.Game;
using ALRALOR.Network;
using ALRALOR.Network.Personal;
using ALRALOR.Network.World;
using ALRALOR.Server.Personal;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using Google.Protobuf;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ALRALOR.Jobs.Tests;

/// <summary>The built server (ALRALOR.Server.dll from this output, with its configs/) as a child process.</summary>
sealed class ServerProcess : IDisposable
{
    /// <summary>
    /// Started in the constructor and owned until Dispose.
    /// </summary>
    readonly Process _process;
    /// <summary>
    /// Filled from the async stderr reader thread, so every access takes a lock on it.
    /// </summary>
    readonly StringBuilder _stderr = new();
    /// <summary>
    /// Each non-null stdout line is added as it arrives; ReadLine takes lines from it, so what is
    /// left are lines nobody has read.
    /// </summary>
    public readonly BlockingCollection<string> StdoutLines = new();

    public ServerProcess(string args, Dictionary<string, string> env = null)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // The server DLL is taken from the test output directory and run by dotnet.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ALRALOR.Server.dll"));
        // The argument string is split on spaces with empty pieces dropped, so Args below gives
        // three separate arguments.
        foreach (var arg in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) info.ArgumentList.Add(arg);
        // An inherited content root is removed so it cannot reach the child; env can still set it,
        // as Personal_StartupError does.
        info.Environment.Remove("U2_CONTENT_ROOT");
        foreach (var (name, value) in env ?? new()) info.Environment[name] = value;
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) StdoutLines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_stderr) _stderr.AppendLine(e.Data); };
        // Both readers start after the handlers are attached, so no line comes in without a
        // handler.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public StreamWriter Stdin => _process.StandardInput;
    public bool HasExited => _process.HasExited;
    public string Stderr { get { lock (_stderr) return _stderr.ToString(); } }

    /// <summary>The next stdout line, or null once the process has exited (or after <paramref name="ms"/>).</summary>
    public string ReadLine(int ms)
    {
        // Polls the queue 100 ms at a time until ms runs out. Once the process has exited, it
        // allows one more 500 ms take for lines the reader has not queued yet, and then returns
        // null.
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < ms;)
            if (StdoutLines.TryTake(out var line, 100) || (_process.HasExited && StdoutLines.TryTake(out line, 500))) return line;
            else if (_process.HasExited) return null;
        return null;
    }

    public int WaitForExit(int ms)
    {
        // A timeout fails the test with the stderr gathered so far instead of returning an exit
        // code.
        Assert.That(_process.WaitForExit(ms), Is.True, "the server did not exit; stderr:\n" + Stderr);
        _process.WaitForExit(); // drains the redirected streams
        return _process.ExitCode;
    }

    public void Dispose()
    {
        // Only a process that is still running is killed, then given up to 5 s to end.
        if (!_process.HasExited) { _process.Kill(); _process.WaitForExit(5000); }
        _process.Dispose();
    }

    public static int FreeTcpPort()
    {
        // Port 0 lets the system choose a free loopback port. The listener is stopped at once so
        // the server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static int FreeUdpPort()
    {
        // The client is disposed on return, which frees the port for the server.
        using var udp = new UdpClient(0);
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    public static string TempDir()
    {
        // The first 8 hex digits of the GUID make the directory name unique for the run.
        var dir = Path.Combine(Path.GetTempPath(), "u2-jobs-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>The public profile (--network) started once; a raw WebSocket pilot and the client's NetworkBootstrap join it.</summary>
[TestFixture, NonParallelizable]
public class PublicServerJobTests
{
    /// <summary>
    /// Shared by both public tests; the fixture is non-parallel because they use this one server
    /// and the engine host.
    /// </summary>
    ServerProcess _server;
    int _wsPort;

    [OneTimeSetUp]
    public async Task StartServer()
    {
        _wsPort = ServerProcess.FreeTcpPort();
        // The WebSocket and UDP ports are passed through the environment, not as arguments.
        _server = new ServerProcess("--network", new()
        {
            ["U2_WS_PORT"] = _wsPort.ToString(), ["U2_UDP_PORT"] = ServerProcess.FreeUdpPort().ToString(), ["U2_MULTI_SECTOR"] = "on",
        });
        // A 2 s timeout per probe keeps one request that hangs from using up the 30 s wait.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(30) && !_server.HasExited; await Task.Delay(100))
        {
            // Any HTTP response ends the wait, whatever its status. A refused connection throws
            // HttpRequestException and the loop tries again 100 ms later.
            try { await http.GetAsync($"http://127.0.0.1:{_wsPort}/health"); return; }
            catch (HttpRequestException) { }
        }
        // Reached when 30 s pass or the process exits before a probe gets through.
        Assert.Fail("the server did not come up; stderr:\n" + _server.Stderr);
    }

    [OneTimeTearDown]
    public void StopServer() => _server?.Dispose();

    [Test]
    public async Task Public_HealthIsUp_APilotIsAcceptedAndThrustMovesItsShip()
    {
        using var http = new HttpClient();
        Assert.That((await http.GetAsync($"http://127.0.0.1:{_wsPort}/health")).StatusCode, Is.EqualTo(HttpStatusCode.OK));

        using var ws = new ClientWebSocket();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_wsPort}/"), timeout.Token);
        var inbox = new BlockingCollection<ServerMessageProto>();
        // The receive loop runs without being awaited and fills the inbox until the socket closes
        // or the 20 s token cancels.
        _ = ReceiveAll(ws, inbox, timeout.Token);
        await Send(ws, new ClientMessageProto { ConnectionRequest = new ConnectionRequestProto
        {
            PlayerName = "jobs", Version = "0.31.7-unity-mvp0", ProtocolVersion = ClientProtocol.Version, TransportType = "websocket",
        } }, timeout.Token);

        ControlContextProto context = null;
        // Waits up to 5 s for a message, fails the test if none comes, and keeps the latest
        // ControlContext so later inputs can echo it.
        ServerMessageProto Next()
        {
            Assert.That(inbox.TryTake(out var message, 5000, timeout.Token), Is.True, "no message from the server; stderr:\n" + _server.Stderr);
            context = message.ControlContext ?? context;
            return message;
        }
        ServerMessageProto first;
        // Messages before ConnectionAccepted are skipped. A Disconnect among them fails the test
        // with its reason.
        while ((first = Next()).ConnectionAccepted == null)
            Assert.That(first.Disconnect, Is.Null, "refused: " + first.Disconnect);
        var accepted = first.ConnectionAccepted;

        // Null when the message has no snapshot or the snapshot lacks the entity the acceptance
        // named.
        Vector2Proto OwnPosition(ServerMessageProto m) => m.WorldSnapshot?.Entities.FirstOrDefault(e => e.EntityId == accepted.EntityId)?.Transform.Position;
        Vector2Proto start = null, now = null;
        // Blocks until a snapshot holds the own ship, so the distance is measured from a real
        // starting point.
        while ((start = OwnPosition(Next())) == null) { }
        // Full thrust for up to 3 s of frames, as PilotInputController sends them, until the ship has moved 5 m.
        for (ulong sequence = 1; sequence <= 90 && Distance(start, now ?? start) < 5f; sequence++)
        {
            // At most 90 inputs 33 ms apart, about 3 s; the loop ends early once the ship has
            // moved 5 m from its start.
            var input = new PlayerInputProto { ClientId = accepted.ClientId };
            input.Inputs.Add(new InputFrameProto { SequenceNumber = sequence, ControlState = new ControlStateProto { Thrust = 1f }, FlightAssist = true });
            await Send(ws, new ClientMessageProto { PlayerInput = input, ControlContext = ControlContextWire.Ordinary(context) }, timeout.Token);
            // Drains the queued messages without waiting. The position changes only when a message
            // carries the own ship.
            while (inbox.TryTake(out var message)) { context = message.ControlContext ?? context; now = OwnPosition(message) ?? now; }
            await Task.Delay(33);
        }
        Assert.That(Distance(start, now ?? start), Is.GreaterThan(5f), "the own ship did not move on thrust; stderr:\n" + _server.Stderr);
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }

    /// <summary>The stand-in engine boots once a process, so the client's jobs share this one run.</summary>
    [Test]
    public void Client_PublicLaunchOnTheStandIn_CompletesTheHandshake_AndTheGateWindowsAckReadiesTheWarmedGate()
    {
        var data = ServerProcess.TempDir();
        var player = AppContext.BaseDirectory;
        EngineHost.SetPaths(dataPath: Path.Combine(player, "ALRALOR_Data"), persistentDataPath: data,
            streamingAssetsPath: Path.Combine(player, "StreamingAssets"), temporaryCachePath: data);
        EngineHost.ResourcesPath = Path.Combine(player, "Resources");
        EngineHost.Platform = RuntimePlatform.LinuxPlayer;
        EngineHost.MinimumLogLevel = LogType.Warning;
        Application.version = "0.31.7";
        // Await continuations are posted to MainThreadContext and run at the start of each
        // RunFrame on this thread, so engine objects are touched only from here.
        var previous = SynchronizationContext.Current;
        var mainThread = new MainThreadContext();
        SynchronizationContext.SetSynchronizationContext(mainThread);
        EngineHost.FrameStarting += mainThread.Run;
        try
        {
            // The player's NetworkConfig pointed at the started server; the gameplay scene's NetworkBootstrap, flight
            // camera and sky object with the gate window.
            var config = Resources.Load<NetworkConfig>("NetworkConfig");
            // Only serverUrl is overwritten on the loaded asset; its other fields keep their
            // values.
            JsonUtility.FromJsonOverwrite($"{{\"serverUrl\":\"ws://127.0.0.1:{_wsPort}\"}}", config);
            NetworkBootstrap network = null;
            EngineHost.RegisterScene("Sandbox_MVP0", () =>
            {
                network = new GameObject("NetworkBootstrap").AddComponent<NetworkBootstrap>();
                new GameObject("FlightCamera") { tag = "MainCamera" }.AddComponent<Camera>();
                var sky = new GameObject("Sky");
                // Reflection sets the controller's private networkBootstrap field to the scene's
                // bootstrap.
                typeof(SectorSkyboxController).GetField("networkBootstrap", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .SetValue(sky.AddComponent<SectorSkyboxController>(), network);
                sky.AddComponent<GateWindowManager>();
            });
            EngineHost.Boot(typeof(NetworkBootstrap).Assembly);
            // As the menu's PUBLIC WORLD: the launch coordinator loads the gameplay scene and connects.
            _ = new GameObject("GameLaunchCoordinator").AddComponent<GameLaunchCoordinator>().StartPublicAsync();
            // Checks done and steps a 1/60 s frame in turn, sleeping 10 ms between tries, for up
            // to 20 s; it returns true as soon as done holds.
            bool Run(Func<bool> done)
            {
                for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(10))
                    if (done()) return true;
                    else EngineHost.RunFrame(1f / 60f);
                return false;
            }
            // The null check is needed because the scene, and so the bootstrap, may not exist yet
            // when the first checks run.
            Assert.That(Run(() => network?.StateMachine.State == ConnectionState.Connected), Is.True, "not connected; stderr:\n" + _server.Stderr);
            // The new ship spawns 12 km off gate 1, inside its warm-up zone; this server readies the gate only once the
            // gate window has shown its preview and acked it.
            Assert.That(Run(() => network.GateReadiness.Get(1) == GateReadinessState.Ready), Is.True, "gate 1 not ready; stderr:\n" + _server.Stderr);
        }
        finally
        {
            // The host is shut down while the frame pump is still attached; the pump is then
            // detached and the old context restored.
            EngineHost.Shutdown();
            EngineHost.FrameStarting -= mainThread.Run;
            SynchronizationContext.SetSynchronizationContext(previous);
            Directory.Delete(data, true);
        }
    }

    static float Distance(Vector2Proto a, Vector2Proto b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    static Task Send(ClientWebSocket ws, ClientMessageProto message, CancellationToken token) =>
        ws.SendAsync(message.ToByteArray(), WebSocketMessageType.Binary, true, token);

    static async Task ReceiveAll(ClientWebSocket ws, BlockingCollection<ServerMessageProto> inbox, CancellationToken token)
    {
        // Messages larger than 64 KiB arrive in several reads and are put together in the stream.
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var result = await ws.ReceiveAsync(buffer, token);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
                // Only a complete message is parsed. The stream is then emptied for the next one.
                if (!result.EndOfMessage) continue;
                inbox.Add(ServerMessageProto.Parser.ParseFrom(message.ToArray()));
                message.SetLength(0);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException or ObjectDisposedException) { }
    }

    /// <summary>Awaited work continues on the player loop's thread between frames (as the host's UnitySynchronizationContext).</summary>
    sealed class MainThreadContext : SynchronizationContext
    {
        /// <summary>
        /// Post may be called from any thread, so the queue is concurrent.
        /// </summary>
        readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new();
        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
        /// <summary>
        /// Copies share this instance and its queue.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
        public void Run()
        {
            // Only the items queued when Run starts are run. Work posted during the run waits for
            // the next frame, so the loop always ends.
            for (var n = _queue.Count; n > 0 && _queue.TryDequeue(out var work); n--) work.Item1(work.Item2);
        }
    }
}

/// <summary>The personal profile as the game starts it: secret on stdin, one ready line, a locked state file, stdin's close.</summary>
[TestFixture]
public class PersonalServerJobTests
{
    /// <summary>
    /// The test's own process id is passed as the parent pid.
    /// </summary>
    static string Args(string stateFile) => $"--profile=personal --state-file={stateFile} --parent-pid={Environment.ProcessId}";

    [Test]
    public async Task Personal_PrintsOneReadyLine_RefusesASecondCopy_AndStopsWhenStdinCloses()
    {
        var dir = ServerProcess.TempDir();
        var state = Path.Combine(dir, "world.json");
        try
        {
            using var first = new ServerProcess(Args(state));
            // The secret goes to stdin as one line before anything else.
            first.Stdin.WriteLine("secret 0123abcd");
            first.Stdin.Flush();
            var ready = first.ReadLine(30000);
            Assert.That(ready, Is.Not.Null, "no ready line; stderr:\n" + first.Stderr);
            // The ready line must be exactly this JSON. Group 1 is the WebSocket port used for the
            // health check.
            var match = Regex.Match(ready, @"^\{""u2"":""ready"",""wsPort"":(\d+),""udpPort"":(\d+)\}$");
            Assert.That(match.Success, Is.True, ready);
            using (var http = new HttpClient())
                Assert.That((await http.GetAsync($"http://127.0.0.1:{match.Groups[1].Value}/health")).StatusCode, Is.EqualTo(HttpStatusCode.OK));

            // A second server on the same state file must stop with the locked exit code and print
            // nothing on stdout.
            using (var second = new ServerProcess(Args(state)))
            {
                second.Stdin.WriteLine("secret 4567ef");
                second.Stdin.Flush();
                Assert.That(second.WaitForExit(30000), Is.EqualTo(PersonalStartupException.StateFileLockedExitCode), second.Stderr);
                Assert.That(second.StdoutLines, Is.Empty);
            }

            // Closing stdin is the stop signal. A clean stop exits with 0 and leaves the state
            // file on disk.
            first.Stdin.Close();
            Assert.That(first.WaitForExit(15000), Is.EqualTo(0), first.Stderr);
            // ReadLine already took the ready line, so an empty queue means nothing else was
            // printed.
            Assert.That(first.StdoutLines, Is.Empty, "stdout carries the ready line only");
            Assert.That(File.Exists(state), Is.True, "the world is saved on the way out");
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// A null content root passes no environment, so the child runs with no U2_CONTENT_ROOT.
    /// Closing stdin before the secret gives the aborted exit code.
    /// </summary>
    [TestCase(null, StartupAbortedException.ProcessExitCode, "secret", TestName = "Personal_StdinClosedBeforeTheSecret_ExitsAbortedWithoutStack")]
    [TestCase("/nonexistent/u2-content", 1, "U2_CONTENT_ROOT", TestName = "Personal_MissingContentRoot_ExitsWithOneMessageWithoutStack")]
    public void Personal_StartupError(string contentRoot, int exitCode, string named)
    {
        var dir = ServerProcess.TempDir();
        try
        {
            using var server = new ServerProcess(Args(Path.Combine(dir, "world.json")),
                contentRoot == null ? null : new() { ["U2_CONTENT_ROOT"] = contentRoot });
            // Stdin is closed at once, so no secret is ever sent.
            server.Stdin.Close();
            Assert.That(server.WaitForExit(30000), Is.EqualTo(exitCode), server.Stderr);
            // .NET stack frames begin with "   at ", so their absence means no stack was printed.
            Assert.That(server.Stderr, Does.Contain(named).And.Not.Contain("   at "));
            Assert.That(server.StdoutLines, Is.Empty);
        }
        finally { Directory.Delete(dir, true); }
    }
}
