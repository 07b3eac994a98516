using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ALRALOR.Shared.Tests.PowerThermal.Qualification;

/// <summary>Квитанция Q-1…Q-10: файл *.json в заданной директории.</summary>
internal sealed class F2QualificationReceipt
{
    /// <summary>
    /// A receipt covers a window of a shared run; the _start fields fix where the window begins.
    /// </summary>
    public string Q = "", Title = "", Ship = "", Verdict = "";
    public double? EnvironmentK;
    public int Ticks;
    public double MsPerTick;
    public string ProfileId = "", Revision = "", Sha256 = "";
    public string PresetId = "";
    public int PresetRevision;
    public readonly List<string> Checks = new();
    public readonly List<string> Failures = new();
    public readonly Dictionary<string, object?> Comparison = new();
    public readonly Dictionary<string, object?> Initial = new();
    public readonly Dictionary<string, object?> Notes = new();
    public List<Dictionary<string, object?>> Rows = new();
    public const string Command = "U2_RUN_F2_QUALIFICATION=1 U2_F2_RECEIPTS_DIR=<dir> U2_F2_CODE_SHA=<sha> dotnet test src/shared/U2.Shared.csproj -c Release --filter FullyQualifiedName~F2QualificationTests";
    public static string CodeSha => Environment.GetEnvironmentVariable("U2_F2_CODE_SHA") ?? "UNSET";

    /// <summary>
    /// Initial values are read at creation, so create the receipt before the ticks it covers.
    /// </summary>
    public static F2QualificationReceipt For(string q, string title, F2QualificationRun run) =>
        new()
        {
            Q = q, Title = title, Ship = run.HullId, EnvironmentK = run.EnvironmentK,
            ProfileId = run.Ship.Package.ProfileId, Revision = run.Ship.Package.Revision,
            Sha256 = run.Sha256, PresetId = run.PresetId, PresetRevision = run.PresetRevision,
            Initial =
            {
                ["temperatureK"] = run.TemperatureK,
                ["soc"] = run.Soc,
                ["fuelKg"] = run.FuelKg,
                ["generatorLatched"] = run.Latched,
                ["environmentK"] = run.EnvironmentK,
            },
            _startTick = run.Ticks,
            _startRows = run.Rows.Count,
            _startViolations = run.Violations.Count,
            _startViolationCount = run.ViolationCount,
            _startMs = run.Clock.Elapsed.TotalMilliseconds,
        };

    public void Check(bool ok, string what)
    {
        (ok ? Checks : Failures).Add(what);
    }

    /// <summary>
    /// Closing twice throws, so one window cannot be reported twice.
    /// </summary>
    public F2QualificationReceipt Close(F2QualificationRun run, string verdictIfOk)
    {
        if (_closed) throw new InvalidOperationException("квитанция " + Q + " уже закрыта");
        _closed = true;
        Ticks = run.Ticks - _startTick;
        MsPerTick = Ticks == 0 ? 0 :
            (run.Clock.Elapsed.TotalMilliseconds - _startMs) / Ticks;
        // Rows are copied so later sampling in the shared run cannot change this receipt.
        Rows = run.Rows.Skip(_startRows).Select(x => new Dictionary<string, object?>(x)).ToList();
        int total = run.ViolationCount - _startViolationCount;
        // Take limits to this window's violations; stored messages can trail the count once the
        // cap is reached.
        var messages = run.Violations.Skip(_startViolations).Take(total).ToList();
        foreach (string m in messages) Failures.Add("инвариант: " + m);
        // Violations past the message cap still fail the receipt through this summary line.
        if (total > messages.Count)
            Failures.Add("инвариант: ещё " + (total - messages.Count) +
                " нарушений окна без сообщения (предел " + F2QualificationRun.MaxViolationMessages +
                " сообщений на прогон)");
        // Any failure, whether from checks or invariants, makes the verdict FAIL, whatever
        // verdictIfOk was passed.
        Verdict = Failures.Count == 0 ? verdictIfOk : "FAIL";
        return this;
    }

    /// <summary>
    /// Only put the environment temperature in the name, so those runs at several
    /// temperatures don't overwrite each other.
    /// </summary>
    public string FileName => Q + "-" + Ship +
        (EnvironmentK != null && (Q == "Q-1" || Q == "Q-6") ? "-" + EnvironmentK.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "K" : "")
        + ".json";

    public void Write(string directory)
    {
        System.IO.Directory.CreateDirectory(directory);
        // Insertion order sets JSON key order, so receipt fields appear in this sequence.
        var order = new Dictionary<string, object?>
        {
            ["label"] = "QUALIFICATION_RECEIPTS (candidate)", ["q"] = Q, ["title"] = Title, ["codeSha"] = CodeSha,
            ["command"] = Command, ["ship"] = Ship,
            ["preset"] = PresetId + "/" + PresetRevision, ["profileId"] = ProfileId,
            ["profileRevision"] = Revision, ["profileSha256"] = Sha256,
            ["environmentK"] = EnvironmentK, ["initial"] = Initial,
            ["verdict"] = Verdict, ["checks"] = Checks, ["failures"] = Failures,
            ["comparison"] = Comparison, ["notes"] = Notes, ["ticks"] = Ticks,
            ["msPerTick"] = System.Math.Round(MsPerTick, 4), ["rows"] = Rows,
        };
        System.IO.File.WriteAllText(System.IO.Path.Combine(directory, FileName),
            JsonSerializer.Serialize(order, new JsonSerializerOptions
            {
                WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }) + "\n");
    }

    public static IEnumerable<string> Summary(IEnumerable<F2QualificationReceipt> receipts) =>
        receipts.Select(r => r.Q + " " + r.Ship + (r.EnvironmentK != null ? " T_env=" + r.EnvironmentK : "") +
            $": {r.Verdict} ({r.Ticks} ticks, {r.MsPerTick:0.###} ms/tick)" +
            (r.Failures.Count > 0 ? " — " + string.Join("; ", r.Failures.Take(3)) : ""));
    bool _closed;
    int _startTick, _startRows, _startViolations, _startViolationCount;
    double _startMs;
}
