/*
 * Drives the two command-line tools end to end by calling their Main methods with argument arrays,
 * inside a fresh temporary directory for each test. The sky test runs bake and then check with
 * console output captured, then compares the written manifest with the baked cube file and with
 * what check printed. The analyzer test writes a synthetic session and an optional one-metric
 * baseline, then checks the exit code and whether a report file appears.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AnalyzerProgram = ALRALOR.Tools.AnalyzerCli.Program;
using SkyBakeProgram = ALRALOR.Tools.SkyBake.Program;

namespace ALRALOR.Jobs.Tests;

/// <summary>The command-line tools through their Mains.</summary>
[TestFixture, NonParallelizable]
public class ToolJobTests
{
    /// <summary>
    /// Scratch directory for each test: created before it and deleted recursively after it, so
    /// baked files and reports never carry over between cases.
    /// </summary>
    string _dir;

    [SetUp]
    public void MakeDir() => _dir = ServerProcess.TempDir();

    [TearDown]
    public void RemoveDir() => Directory.Delete(_dir, true);

    [Test]
    public void SkyBake_BakesTheSectorSky_AndCheckNamesTheBakedInput()
    {
        var recipe = Path.Combine(AppContext.BaseDirectory, "configs", "sky", "nachalo", "perekrestok.json");
        // Console.SetOut replaces the process-wide writer, so the previous writer is kept and
        // restored in the finally block even if Main throws; the fixture is non-parallel so no
        // other test writes into the capture.
        var output = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        int bake, check;
        try
        {
            bake = SkyBakeProgram.Main(["bake", "--recipe", recipe, "--out", _dir, "--size", "16"]);
            // Check runs without --out, on the same recipe and size; its printed line is compared
            // below with the input hash that bake stored.
            check = SkyBakeProgram.Main(["check", "--recipe", recipe, "--size", "16"]);
        }
        finally { Console.SetOut(output); }
        // The captured console text is the failure message, so a non-zero exit shows what the tool
        // printed.
        Assert.That(bake, Is.EqualTo(0), printed.ToString());
        Assert.That(check, Is.EqualTo(0), printed.ToString());

        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(_dir, "sky-perekrestok.manifest.json")));
        var background = manifest.RootElement.GetProperty("background");
        var cube = File.ReadAllBytes(Path.Combine(_dir, background.GetProperty("file").GetString()!));
        Assert.That(cube.Take(4), Is.EqualTo(new byte[] { 0x76, 0x2f, 0x31, 0x01 }), "OpenEXR magic");
        // The manifest's sha256 must be the lowercase hex SHA-256 of the exact cube bytes on disk.
        Assert.That(Convert.ToHexStringLower(SHA256.HashData(cube)), Is.EqualTo(background.GetProperty("sha256").GetString()));
        Assert.That(background.GetProperty("faceSize").GetInt32(), Is.EqualTo(16));
        Assert.That(File.Exists(Path.Combine(_dir, "sky-perekrestok.speed12.exr")), Is.True, "speed data");
        var inputHash = manifest.RootElement.GetProperty("bakeKey").GetProperty("inputHash").GetString();
        // Ties the two commands together: check must print the same input hash that bake recorded
        // under bakeKey.
        Assert.That(printed.ToString(), Does.Contain("OK nachalo/perekrestok (sector 1): input " + inputHash));
    }

    const string FramesHeader =
        "time_ms,visual_pos_x,visual_pos_y,visual_rot_rad,visual_vel_x,visual_vel_y," +
        "expected_hermite_pos_x,expected_hermite_pos_y,expected_hermite_vel_x,expected_hermite_vel_y," +
        "predicted_pos_x,predicted_pos_y,predicted_vel_x,predicted_vel_y," +
        "input_only_pos_x,input_only_pos_y,input_only_vel_x,input_only_vel_y,render_segment_mode,input_queue_len";

    /// <summary>A steady 1 m/s session gated against a baseline whose frame-jump hard gate sits above or below its jump.</summary>
    [TestCase(1.0, 0, TestName = "AnalyzerCli_CleanSessionAgainstItsBaseline_Exits0")]
    [TestCase(0.001, 3, TestName = "AnalyzerCli_HardGateFires_Exits3AndStillWritesTheReport")]
    [TestCase(null, 2, TestName = "AnalyzerCli_MissingBaseline_Exits2")]
    public void AnalyzerCli_GatesASession(double? jumpHardGateMax, int exitCode)
    {
        var session = Directory.CreateDirectory(Path.Combine(_dir, "session")).FullName;
        var frames = new StringBuilder(FramesHeader + "\n");
        // 120 frames at 120 Hz: frame i is at i·1000/120 ms with x = i/120 m, so speed is 1 m/s
        // and each frame moves 1/120 ≈ 0.00833 m. The visual, Hermite, predicted and input-only
        // columns all agree.
        for (var i = 0; i < 120; i++)
        {
            var x = (i / 120.0).ToString("R", CultureInfo.InvariantCulture);
            frames.Append(CultureInfo.InvariantCulture, $"{i * 1000.0 / 120},{x},0,0,1,0,{x},0,1,0,{x},0,1,0,{x},0,1,0,ApplyInput,0\n");
        }
        File.WriteAllText(Path.Combine(session, "frames.csv"), frames.ToString());
        // Header only: the session has no events.
        File.WriteAllText(Path.Combine(session, "events.csv"),
            "time_ms,event_kind,pre_reconcile_error_m,anti_reversal_clamped,teleport_snap,correction_debt_m_after_event\n");
        var baseline = Path.Combine(_dir, "baseline");
        // A gate of 1.0 sits above the ≈0.00833 m jump, so the gate passes (exit 0). A gate of
        // 0.001 sits below it, so the hard gate fires (exit 3). Null creates no baseline
        // directory, so --baseline names a missing path and is refused (exit 2).
        if (jumpHardGateMax is { } max)
        {
            Directory.CreateDirectory(baseline);
            File.WriteAllText(Path.Combine(baseline, "baseline-metrics.json"), "{\"$schema_version\":\"1.0.0\",\"scenarios\":{\"idle-cruise\":{\"metrics\":{" +
                "\"implementation.max_frame_visual_jump_m\":{\"median\":0,\"p95\":0,\"sigma\":0,\"tolerance_sigma\":2,\"hard_gate_max\":" +
                max.ToString("R", CultureInfo.InvariantCulture) + ",\"$gate_direction\":\"higher_is_violation\"}}}}}");
        }
        var report = Path.Combine(_dir, "report.json");

        // --scenario is passed explicitly because a baseline-metrics.json baseline is refused
        // without it.
        var code = AnalyzerProgram.Main(["--input", session, "--baseline", baseline, "--scenario", "idle-cruise", "--output", report]);

        Assert.That(code, Is.EqualTo(exitCode));
        Assert.That(File.Exists(report), Is.EqualTo(exitCode != 2), "the report is written unless the input is refused");
    }
}
