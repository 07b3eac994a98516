// The client's host: what Unity's player does for ALRALOR.Client, on the UnityEngine stand-in. It sets the player's
// paths, screen and platform, registers the two scenes (Scenes.cs), boots, loads "MainMenu" and runs the player loop
// at a steady rate; the terminal stands in for the screen (the UI's text view) and the devices (commands below).
using System.Collections.Concurrent;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace ALRALOR.ClientHost;

/// <summary>
/// Runs the player loop on the main thread while a background thread queues command lines. Commands
/// run between frames. A wait or until holds back the commands after it until its frames have
/// passed or its text has shown.
/// </summary>
static class Program
{
    const string Usage = """
        ALRALOR client host. Options: --data DIR (player data; default <user data>/ALRALOR), --script FILE (commands
        from a file; default standard input), --fps N (default 60), --screen WxH (default 1920x1080), --watch (print
        the screen whenever it changes, at most once a second), --log FILE|- (engine log; default <data>/Player.log),
        --telemetry TAG|- (record the own ship's smoothness telemetry into <data>/U2/telemetry/<stamp>_TAG; - for no tag),
        --preview (load the ship preview bench, SputnikPreview, instead of the main menu), --url URL (the page's
        address, Application.absoluteURL, as a WebGL build's page would give it).
        Commands, one a line:
          press KEY | release KEY | tap KEY   a key down / up / down for one frame (w, s, a, d, q, e, space, esc, enter, tab, f, …;
                                              mouse0 / mouse1 / mouse2: the left / right / middle mouse button)
          hover NAME | click NAME             the pointer onto / a click on a UI element, by the [name] the screen shows
                                              (or a path of names, Parent/Child, where a name is shared; click also
                                              takes an OnGUI button's caption)
          set NAME VALUE                      a slider dragged to VALUE (its range shows beside it), or a toggle set to 1 / 0
          mouse DX [DY]                       the mouse moved by DX, DY pixels (right, up) in one frame
          scroll DY                           the mouse wheel turned by DY in one frame (up, away from the user: zoom in)
          touch X Y [N] | drag X Y [N]        finger N (1 or 2, default 1) down at / dragged to screen pixel X, Y (from the
          lift [N]                            bottom left; the first touch adds the touchscreen) / lifted
          wait N | wait Ns                    let N frames (or N seconds) run
          until TEXT [N]                      wait until the screen shows TEXT (at most N seconds, default 60)
          screen                              print the screen
          quit                                quit the game (as its Exit does)
        """;

    /// <summary>
    /// The reader thread fills this queue and the loop on the main thread drains it, hence a
    /// concurrent queue.
    /// </summary>
    static readonly ConcurrentQueue<string> s_Commands = new ConcurrentQueue<string>();
    /// <summary>
    /// The reader thread and the Ctrl+C handler set these flags and the loop reads them. Volatile
    /// makes sure the loop sees their latest values.
    /// </summary>
    static volatile bool s_InputEnded, s_Interrupted;
    /// <summary>
    /// Installed as the main thread's synchronization context. Work posted to it runs at the start
    /// of each frame.
    /// </summary>
    static readonly MainThreadContext s_Context = new MainThreadContext();

    static int Main(string[] args)
    {
        string data = null, script = null, log = null;
        int fps = 60, width = 1920, height = 1080;
        bool watch = false;
        string firstScene = Scenes.MainMenu;
        for (int i = 0; i < args.Length; i++)
        {
            // Next consumes the following argument and advances i, so an option's value is never
            // taken for an option. An option given last without a value throws.
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
            switch (args[i])
            {
                case "--data": data = Next(); break;
                case "--script": script = Next(); break;
                case "--log": log = Next(); break;
                case "--fps": fps = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--watch": watch = true; break;
                case "--telemetry":
                    var tag = Next();
                    Scenes.ExportTelemetry = true;
                    // A tag of "-" still records telemetry but with an empty tag.
                    Scenes.TelemetrySessionTag = tag == "-" ? "" : tag;
                    break;
                case "--preview": firstScene = Scenes.ShipPreview; break;
                case "--url": Application.absoluteURL = Next(); break;
                // "1280x720" gives width 1280 and height 720. A value without an x throws on
                // size[1].
                case "--screen":
                    var size = Next().Split('x');
                    width = int.Parse(size[0], CultureInfo.InvariantCulture);
                    height = int.Parse(size[1], CultureInfo.InvariantCulture);
                    break;
                // Any unrecognised argument, -h and --help included, prints the usage and ends the
                // host: help exits with 0, anything else with 2.
                default: Console.Error.WriteLine(Usage); return args[i] is "-h" or "--help" ? 0 : 2;
            }
        }

        // The player's folders: the build output stands for the player directory, where the client's build copies
        // Resources/ and StreamingAssets/, and this project's build puts the personal server (U2Server/).
        string player = AppContext.BaseDirectory;
        // A relative --data is resolved against the current directory, so every path derived from
        // it is absolute.
        data = Path.GetFullPath(data ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALRALOR"));
        bool mac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX), windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        // On macOS the data path lies inside the app bundle's Contents, elsewhere in ALRALOR_Data
        // beside the binary.
        EngineHost.SetPaths(
            dataPath: mac ? Path.Combine(player, "ALRALOR.app", "Contents") : Path.Combine(player, "ALRALOR_Data"),
            persistentDataPath: data,
            streamingAssetsPath: Path.Combine(player, "StreamingAssets"),
            temporaryCachePath: Path.Combine(Path.GetTempPath(), "ALRALOR"));
        EngineHost.ResourcesPath = Path.Combine(player, "Resources");
        // Any platform that is neither Windows nor macOS is reported as Linux.
        EngineHost.Platform = windows ? RuntimePlatform.WindowsPlayer : mac ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        EngineHost.SetScreen(width, height);
        // The project's user layers (its tag manager): the names the client looks up.
        LayerMask.Define(8, ALRALOR.Game.RenderLayers.Landmark);
        LayerMask.Define(9, ALRALOR.Game.RenderLayers.GatePreview);
        LayerMask.Define(10, ALRALOR.Game.RenderLayers.SkyBodies);
        Application.version = "0.31.7";

        // Engine log to a file (as Unity's Player.log); errors also show here in one line.
        log ??= Path.Combine(data, "Player.log");
        // With "-" the engine log goes to no file, and errors are not echoed to the console
        // either, because the echo handler is added only inside this branch.
        if (log != "-")
        {
            EngineHost.LogWriter = new StreamWriter(log, append: false) { AutoFlush = true };
            Application.logMessageReceived += (message, _, type) =>
            {
                // Only an error's first line is echoed, so stack traces stay in the log file.
                if (type is LogType.Error or LogType.Exception or LogType.Assert)
                    Console.Error.WriteLine("! " + message.Split('\n')[0]);
            };
        }

        // Awaited work continues on the main thread between frames, as with Unity's synchronization context.
        SynchronizationContext.SetSynchronizationContext(s_Context);
        // Running the posted work at each frame start makes awaited code resume between frames on
        // this thread.
        EngineHost.FrameStarting += s_Context.Run;

        Scenes.Register();
        SceneManager.sceneLoaded += (scene, _) =>
        {
            Console.WriteLine($"[scene {scene.name} loaded]");
            // The screen is printed ten frames after the load rather than during it.
            s_PrintAtFrame = Time.frameCount + 10;
            // The own ship's state as the server last sent it, for the screen's heading line.
            var network = Object.FindFirstObjectByType<ALRALOR.Network.NetworkBootstrap>();
            // Subscribes once for each new NetworkBootstrap instance. The same instance found
            // again after another scene load is not subscribed twice, and a new instance clears
            // the previous ship line.
            if (network == null || network == s_Network) return;
            s_ServerShip = null;
            (s_Network = network).LocalSnapshotForReconcile += (position, velocity, rotation, _, tick, _) =>
                s_ServerShip = FormattableString.Invariant($"ship (server tick {tick}) at ({position.x:0.0}, {position.y:0.0}) m, velocity ({velocity.x:0.0}, {velocity.y:0.0}) m/s, heading {rotation * Mathf.Rad2Deg:0} deg");
        };
        Console.WriteLine($"ALRALOR client host · data {data} · log {log} · type 'screen', 'click NAME', 'press w', 'quit' (--help)");
        EngineHost.Boot(typeof(ALRALOR.Network.NetworkBootstrap).Assembly);
        SceneManager.LoadScene(firstScene);

        // Ctrl+C quits as the game's Exit does (a second one stops the host at once).
        Console.CancelKeyPress += (_, e) => { e.Cancel = !s_Interrupted; s_Interrupted = true; };
        // Reading on a background thread keeps a blocking console read from stalling frames, and
        // the thread does not keep the process alive once Main returns.
        var reader = new Thread(() => ReadCommands(script)) { IsBackground = true };
        reader.Start();
        Run(fps, watch);
        StopAndWaitForChildren();
        return 0;
    }

    static void ReadCommands(string script)
    {
        // Without --script, commands come from standard input.
        using var input = script != null ? new StreamReader(script) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null) s_Commands.Enqueue(line);
        // The flag is set only after every line is queued, so the loop's end-of-input check cannot
        // run ahead of the last commands.
        s_InputEnded = true;
    }

    // ---- the player loop and the commands ----

    static int s_Fps, s_WaitFrames, s_PrintAtFrame = -1;
    static string s_UntilText;
    static float s_UntilDeadline;
    static readonly List<Action> s_TapRelease = new List<Action>();
    static readonly Vector2[] s_Fingers = new Vector2[2];
    static string s_LastPrinted, s_ServerShip;
    static ALRALOR.Network.NetworkBootstrap s_Network;
    static float s_LastWatch = -1f;

    static void Run(int fps, bool watch)
    {
        s_Fps = fps;
        float step = 1f / fps;
        var clock = Stopwatch.StartNew();
        long frames = 0;
        while (true)
        {
            // Commands run back to back within one frame until one of them starts a wait or an
            // until. The rest stay queued for later frames.
            while (s_WaitFrames == 0 && s_UntilText == null && s_Commands.TryDequeue(out var line))
                Execute(line.Trim());
            // End of input quits (after what was asked has run).
            if ((s_Interrupted || (s_InputEnded && s_Commands.IsEmpty && s_WaitFrames == 0 && s_UntilText == null)) && !EngineHost.QuitRequested)
                Application.Quit();

            if (!EngineHost.RunFrame(step)) break;
            frames++;

            // Taps pressed by this frame's commands are released after the frame has run, so a tap
            // is held for exactly one frame.
            foreach (var release in s_TapRelease) release();
            s_TapRelease.Clear();
            // "wait 3" holds commands back for three frames, as the counter goes 3, 2, 1, 0.
            if (s_WaitFrames > 0) s_WaitFrames--;
            // The until text is checked every tenth frame, six times a second at 60 fps. A match
            // and a timeout both clear it and print the screen.
            if (s_UntilText != null && Time.frameCount % 10 == 0)
            {
                if (UiHost.ScreenText().Contains(s_UntilText, StringComparison.OrdinalIgnoreCase)) { s_UntilText = null; PrintScreen(); }
                else if (Time.unscaledTime > s_UntilDeadline) { Console.WriteLine($"[until: '{s_UntilText}' not shown in time]"); s_UntilText = null; PrintScreen(); }
            }
            if (Time.frameCount == s_PrintAtFrame) PrintScreen();
            // --watch compares the screen at most once per second of unscaled time and prints it
            // only when the text has changed.
            if (watch && Time.unscaledTime - s_LastWatch >= 1f)
            {
                s_LastWatch = Time.unscaledTime;
                if (UiHost.ScreenText() != s_LastPrinted) PrintScreen();
            }

            // Steady rate: each frame starts on its tick; a late frame does not make the next ones hurry.
            var next = TimeSpan.FromSeconds(frames * (double)step);
            // At 60 fps, frame 120 is due at 2 s, so after 1.99 s the loop sleeps 10 ms. When the
            // loop falls more than 0.25 s behind, the schedule restarts from now instead of
            // running frames without pause to catch up.
            var ahead = next - clock.Elapsed;
            if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
            else if (ahead < TimeSpan.FromSeconds(-0.25)) { clock.Restart(); frames = 0; }
        }
    }

    static void Execute(string line)
    {
        // Blank lines and lines starting with # are skipped, so scripts can carry comments.
        if (line.Length == 0 || line.StartsWith('#')) return;
        int space = line.IndexOf(' ');
        // The verb is case-insensitive and the rest of the line, trimmed, is the argument: "Click
        // Start" gives verb click and arg Start.
        string verb = (space < 0 ? line : line[..space]).ToLowerInvariant(), arg = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (verb)
        {
            case "press":
            case "release":
            case "tap":
                // mouse0 / mouse1 / mouse2: the left / right / middle button.
                if (arg is "mouse0" or "mouse1" or "mouse2")
                {
                    // arg[5] is the digit after "mouse", so mouse2 gives button 2.
                    int button = arg[5] - '0';
                    InputHost.SetMouseButton(button, verb != "release");
                    // A tapped button's release is queued and runs after the next frame.
                    if (verb == "tap") s_TapRelease.Add(() => InputHost.SetMouseButton(button, false));
                    return;
                }
                if (!InputHost.TryParseKey(arg, out var key)) { Console.WriteLine($"[no key '{arg}']"); return; }
                InputHost.SetKey(key, verb != "release");
                if (verb == "tap") s_TapRelease.Add(() => InputHost.Release(key));
                return;
            case "hover":
            case "click":
                // A UI Toolkit element is looked up first. If none matches, the raw name is passed
                // to the string overloads of Click and Hover.
                var element = Find(arg);
                bool done = element != null ? (verb == "click" ? UiHost.Click(element) : Hover(element))
                    : verb == "click" ? UiHost.Click(arg) : Hover(arg);
                if (!done) Console.WriteLine($"[no '{arg}' on the screen]");
                return;
            case "set":
                // The value is the last word, so a name may contain spaces: "set Master Volume
                // 0.5" sets "Master Volume" to 0.5.
                int cut = arg.LastIndexOf(' ');
                if (cut < 0 || !float.TryParse(arg[(cut + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    Console.WriteLine("[set NAME VALUE]");
                    return;
                }
                if (!UiHost.SetValue(arg[..cut], value)) Console.WriteLine($"[no slider or toggle '{arg[..cut]}' on the screen]");
                return;
            case "mouse":
                var delta = Numbers(arg);
                // Contains finds NaN because it compares with Equals, under which NaN equals NaN,
                // unlike with ==.
                if (delta.Length is < 1 or > 2 || delta.Contains(float.NaN)) { Console.WriteLine("[mouse DX [DY]]"); return; }
                InputHost.MovePointer(new Vector2(delta[0], delta.Length > 1 ? delta[1] : 0f));
                return;
            case "scroll":
                var wheel = Numbers(arg);
                if (wheel.Length != 1 || float.IsNaN(wheel[0])) { Console.WriteLine("[scroll DY]"); return; }
                InputHost.Scroll(new Vector2(0f, wheel[0]));
                return;
            case "touch":
            case "drag":
            case "lift":
                // The finger's number follows the position (lift: alone); finger 1 when there is none.
                var numbers = Numbers(arg);
                // count is the number of coordinates before the finger number. "touch 100 200 2"
                // and "lift 2" give finger index 1, while "touch 100 200" and "lift" give 0.
                int count = verb == "lift" ? 0 : 2;
                int finger = numbers.Length > count ? (int)numbers[count] - 1 : 0;
                // The command is rejected for too few numbers, one number too many, a word that is
                // not a number, or a finger other than 1 or 2.
                if (numbers.Length < count || numbers.Length > count + 1 || numbers.Contains(float.NaN) || finger is < 0 or > 1)
                {
                    Console.WriteLine(verb == "lift" ? "[lift [N]: N is 1 or 2]" : $"[{verb} X Y [N]: N is 1 or 2]");
                    return;
                }
                // Lift keeps the stored position, so a finger is lifted where it last touched or
                // was dragged.
                if (verb != "lift") s_Fingers[finger] = new Vector2(numbers[0], numbers[1]);
                InputHost.EnableTouchscreen(true);
                InputHost.SetTouch(verb != "lift", s_Fingers[finger], finger);
                return;
            case "wait":
                bool seconds = arg.EndsWith('s');
                // An unreadable amount waits one frame. "wait 2s" at 60 fps gives 120 frames, and
                // "wait 0.001s" rounds to 0 and is raised to 1.
                if (!float.TryParse(seconds ? arg[..^1] : arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount)) amount = 1;
                s_WaitFrames = Math.Max(1, seconds ? (int)Math.Round(amount * s_Fps) : (int)amount);
                return;
            case "until":
                // "until TEXT [N]": the last word is a time limit when it is a number.
                float limit = 60f;
                int last = arg.LastIndexOf(' ');
                // last > 0 keeps a single word as the text. "until Ready 5" waits up to 5 s for
                // Ready, but "until 5" looks for the text 5 with the 60 s limit, and "until Level
                // 2" takes 2 as the limit.
                if (last > 0 && float.TryParse(arg[(last + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var given)) { limit = given; arg = arg[..last]; }
                s_UntilText = arg;
                s_UntilDeadline = Time.unscaledTime + limit;
                return;
            case "screen":
            case "p":
                PrintScreen();
                return;
            case "quit":
            case "exit":
                Application.Quit();
                return;
            default:
                Console.WriteLine($"[unknown command '{line}'; --help lists them]");
                return;
        }
    }

    /// <summary>The numbers of a command's argument (NaN for a word that is none).</summary>
    static float[] Numbers(string arg) => arg.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(n => float.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : float.NaN).ToArray();

    /// <summary>A UI Toolkit element by name, or by a path of names ("SectionSlotContracts/SectionTabRoot") where one
    /// name stands for several elements.</summary>
    static UnityEngine.UIElements.VisualElement Find(string path)
    {
        // Each later name is searched below the element found so far, and a name missing anywhere
        // along the path yields null.
        var names = path.Split('/');
        var element = UiHost.FindElement(names[0]);
        for (int i = 1; i < names.Length && element != null; i++) element = UnityEngine.UIElements.UQueryExtensions.Q(element, names[i]);
        return element;
    }

    /// <summary>The pointer onto a UI element: hover events for UI Toolkit, and the pointer's position at its centre.</summary>
    static bool Hover(UnityEngine.UIElements.VisualElement element)
    {
        UiHost.Hover(element);
        var c = element.worldBound.center;
        // worldBound counts y downward from the top, while the pointer takes screen pixels counted
        // from the bottom, hence Screen.height minus y.
        InputHost.SetPointer(new Vector2(c.x, Screen.height - c.y));
        return true;
    }

    static bool Hover(string name)
    {
        var go = UiHost.FindUiObject(name);
        // Only objects with a RectTransform can be hovered this way. Any other object is reported
        // as not on the screen.
        if (go == null || go.transform is not RectTransform rect) return false;
        InputHost.SetPointer(rect.TransformPoint(rect.rect.center));
        return true;
    }

    static void PrintScreen()
    {
        string text = UiHost.ScreenText();
        // Remembered so that --watch prints only when the text differs from the last print.
        s_LastPrinted = text;
        var scenes = string.Join(", ", Enumerable.Range(0, SceneManager.sceneCount).Select(i => SceneManager.GetSceneAt(i).name));
        Console.WriteLine($"--- {Time.unscaledTime:0.0} s · frame {Time.frameCount} · {scenes} ---");
        if (s_Network != null)
            Console.WriteLine($"network {s_Network.StateMachine?.State}" + (s_ServerShip != null ? " · " + s_ServerShip : ""));
        Console.Write(text.Length > 0 ? text : "(nothing shown)\n");
        Console.Out.Flush();
    }

    // ---- quitting ----

    /// <summary>After the engine has shut down (the client asks its personal server to stop), the awaited teardown
    /// keeps running on the main thread until the processes the client started have exited (at most 10 s).</summary>
    static void StopAndWaitForChildren()
    {
        // Children are collected before shutdown, so any of them that exit during it are still
        // waited on and reported.
        var children = ChildProcesses();
        if (EngineHost.IsRunning) EngineHost.Shutdown();
        var clock = Stopwatch.StartNew();
        // The wait lasts up to 10 s when there are children and does not run at all without them.
        // Continuations keep running so awaited teardown can finish.
        while (clock.Elapsed < TimeSpan.FromSeconds(children.Count > 0 ? 10 : 1) && children.Any(Alive))
        {
            s_Context.Run();
            Thread.Sleep(20);
        }
        foreach (var child in children)
            Console.WriteLine(Alive(child) ? $"[process {child} still running]" : $"[process {child} stopped]");
        Console.WriteLine("[quit]");
    }

    static bool Alive(int pid)
    {
        // GetProcessById throws ArgumentException when no process has that id, which counts as not
        // alive.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; } catch (ArgumentException) { return false; }
    }

    /// <summary>This process's children (Linux: from /proc); elsewhere none are known.</summary>
    static List<int> ChildProcesses()
    {
        var result = new List<int>();
        // Without /proc no children are found, so there is nothing to wait for after shutdown.
        if (!Directory.Exists("/proc")) return result;
        int self = Environment.ProcessId;
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out int pid)) continue;
            try
            {
                string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                // The process name in stat sits in parentheses and may hold spaces, so fields are
                // split after the last ")". "1234 (my proc) S 42 ..." gives state S and parent 42.
                var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
                if (int.Parse(fields[1], CultureInfo.InvariantCulture) == self) result.Add(pid);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return result;
    }

    /// <summary>Runs posted continuations on the main thread, once per frame (Unity's UnitySynchronizationContext).</summary>
    sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> m_Queue = new();
        /// <summary>
        /// The thread that created the context. Send runs work inline only on this thread.
        /// </summary>
        readonly int m_Thread = Environment.CurrentManagedThreadId;

        public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));

        /// <summary>
        /// From any other thread, Send posts the work and blocks until the next Run executes it.
        /// The finally releases the waiter even when the callback throws.
        /// </summary>
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == m_Thread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        /// <summary>
        /// Returning itself makes every copy share the one queue.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;

        public void Run()
        {
            // Only the items queued when Run starts are run. Work posted by those callbacks waits
            // for the next frame, so a continuation that reposts itself cannot hold up a frame
            // forever.
            for (int n = m_Queue.Count; n > 0 && m_Queue.TryDequeue(out var work); n--)
            {
                // An exception in one callback is logged and the remaining items still run.
                try { work.Callback(work.State); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
