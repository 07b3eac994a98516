/*
 * Tests how NumericReferenceEnvironment picks a numeric reference pack (Linux, Windows or shared)
 * from the runtime description, and how it resolves logical fixture paths into a frozen pack
 * directory. Selection is checked through the private SelectPack method, found by reflection. Path
 * resolution is checked against the real checked-in packs and against temporary copies that each
 * test damages in one way. Every damaged case must end in an InvalidOperationException whose
 * message has the "SOURCE_MISMATCH: <pack> numeric reference: <reason>" shape, and must never fall
 * back to the shared file at the logical path.
 */
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Helpers;

[TestFixture]
public sealed class NumericReferenceEnvironmentTests
{
    /// <summary>
    /// Logical path that the shared environment resolves unchanged; the Windows tests use it as
    /// their single sample path.
    /// </summary>
    private const string Legacy = "src/clients/unity/Assets/_Project/Tests/EditMode/F2FlightStepParityVectors.json";
    private const string LinuxDirectory = "src/shared/Tests/Fixtures/NumericReferences/linux-x64-net8";
    private const string Golden = "src/clients/unity/Assets/_Project/Tests/EditMode/F2GoldenSteps/golden.coreclr.json.gz.bytes";
    private const string Wire = "src/shared/Tests/Fixtures/F2WireIdentity/non-f2-world.txt";
    /// <summary>
    /// Five logical paths, each tested against the pack. A pack stores each one flat, under its
    /// file name only, so the manifest's "files" entries and the pack file names are keyed by
    /// Path.GetFileName of these paths.
    /// </summary>
    private static readonly string[] LogicalPaths =
    [
        Legacy,
        "src/clients/unity/Assets/_Project/Tests/EditMode/F2FlightStepParityProductionVectors.json",
        "src/clients/unity/Assets/_Project/Tests/EditMode/F2FlightStepParityWearVectors.json",
        Golden,
        Wire
    ];

    /// <summary>
    /// Only the exact tuple ".NET 8.0.33", X64, non-Mono, non-Unity selects Linux. Another
    /// architecture, major version, patch-less ".NET 8", the look-alike ".NET 80", the Mono flag or
    /// the Unity flag each drop to Shared.
    /// </summary>
    [TestCase(".NET 8.0.33", "X64", false, false, "Linux")]
    [TestCase(".NET 8.0.33", "Arm64", false, false, "Shared")]
    [TestCase(".NET 10.0.11", "X64", false, false, "Shared")]
    [TestCase(".NET 8", "X64", false, false, "Shared")]
    [TestCase(".NET 80", "X64", false, false, "Shared")]
    [TestCase(".NET 8.0.33", "X64", true, false, "Shared")]
    [TestCase("Mono 6.13", "X64", true, false, "Shared")]
    [TestCase(".NET 8.0.33", "X64", false, true, "Shared")]
    public void LinuxSelectionUsesNumericEnvironment(
        string framework, string architecture, bool mono, bool unity, string expected)
    {
        Assert.That(SelectPack(framework, false, true, architecture, mono, unity).ToString(), Is.EqualTo(expected));
    }

    /// <summary>
    /// With the Linux flag off, Windows is chosen only for Windows, ".NET 8.0.33" and X64 with Mono
    /// and Unity off. Non-Windows rows stay Shared even when the framework and architecture match.
    /// </summary>
    [TestCase(".NET 8.0.33", true, "X64", false, false, "Windows")]
    [TestCase(".NET 8.0.22", false, "Arm64", false, false, "Shared")]
    [TestCase(".NET 8.0.22", false, "X64", false, false, "Shared")]
    [TestCase(".NET 8", true, "X64", false, false, "Shared")]
    [TestCase(".NET 80", true, "X64", false, false, "Shared")]
    [TestCase(".NET 8.0.33", true, "Arm64", false, false, "Shared")]
    [TestCase(".NET 10.0.11", true, "X64", false, false, "Shared")]
    [TestCase("Mono 6.13", true, "X64", true, false, "Shared")]
    [TestCase(".NET 8.0.33", true, "X64", false, true, "Shared")]
    public void OtherSelectionPreservesWindowsAndMacOsBehavior(
        string framework, bool windows, string architecture, bool mono, bool unity, string expected)
    {
        Assert.That(SelectPack(framework, windows, false, architecture, mono, unity).ToString(), Is.EqualTo(expected));
    }

    /// <summary>
    /// On Linux, an empty, whitespace or null framework or architecture must throw with the
    /// NUMERIC_ENVIRONMENT_UNKNOWN marker rather than quietly picking Shared.
    /// </summary>
    [TestCase("", "X64")]
    [TestCase(" ", "X64")]
    [TestCase(null, "X64")]
    [TestCase(".NET 8.0.33", "")]
    [TestCase(".NET 8.0.33", " ")]
    [TestCase(".NET 8.0.33", null)]
    public void UnknownLinuxEnvironmentRefusesInsteadOfGuessing(string framework, string architecture)
    {
        Assert.That(Assert.Throws<InvalidOperationException>(() =>
            SelectPack(framework, false, true, architecture, false, false))!.Message,
            Does.Contain("NUMERIC_ENVIRONMENT_UNKNOWN"));
    }

    /// <summary>
    /// Like every test in the LeftOut category here, this reads the checked-in pack under
    /// SectorTestPaths.RepoRoot(). Both resolution routes must land on the pack copy named by the
    /// file name of the logical path.
    /// </summary>
    [Category("LeftOut")]
    [TestCaseSource(nameof(LogicalPaths))]
    public void ValidLinuxPackSelectsFrozenFile(string legacyPath)
    {
        var root = SectorTestPaths.RepoRoot();
        var directory = Path.Combine(root, LinuxDirectory);
        var expected = Path.Combine(directory, Path.GetFileName(legacyPath));

        Assert.That(ResolveLinux(root, legacyPath), Is.EqualTo(expected));
        Assert.That(ResolveManifestCopy(root, legacyPath, directory), Is.EqualTo(expected));
    }

    [Category("LeftOut")]
    [TestCaseSource(nameof(LogicalPaths))]
    public void LinuxPackWithMissingFileFailsWithoutFallback(string legacyPath)
    {
        // Source and target directory are the same, so this is an intact Linux pack in which only
        // the file under test is then removed.
        WithPackCopy(LinuxDirectory, LinuxDirectory, (root, directory) =>
        {
            File.Delete(Path.Combine(directory, Path.GetFileName(legacyPath)));
            AssertMissingFile(() => ResolveLinux(root, legacyPath), Path.GetFileName(legacyPath));
        });
    }

    [Category("LeftOut")]
    [TestCaseSource(nameof(LogicalPaths))]
    public void LinuxPackWithChangedFileByteFailsWithoutFallback(string legacyPath)
    {
        WithPackCopy(LinuxDirectory, LinuxDirectory, (root, directory) =>
        {
            ChangeOneByte(Path.Combine(directory, Path.GetFileName(legacyPath)));
            AssertSourceMismatch(
                () => ResolveLinux(root, legacyPath),
                "SHA " + Path.GetFileName(legacyPath));
        });
    }

    [Category("LeftOut")]
    [Test]
    public void LinuxPackWithMissingManifestFailsWithoutFallback()
    {
        WithPackCopy(LinuxDirectory, LinuxDirectory, (root, directory) =>
        {
            // Without a manifest, every logical path fails, and the message names manifest.json
            // rather than the data file.
            File.Delete(Path.Combine(directory, "manifest.json"));
            foreach (var legacyPath in LogicalPaths)
                AssertMissingFile(() => ResolveLinux(root, legacyPath), "manifest.json");
        });
    }

    [Category("LeftOut")]
    [Test]
    public void LinuxPackWithChangedManifestByteFailsPinnedSha()
    {
        WithPackCopy(LinuxDirectory, LinuxDirectory, (root, directory) =>
        {
            // ResolveLinux checks the manifest against its pinned hash, so any byte change fails
            // there first, with the exact manifest-SHA reason.
            ChangeOneByte(Path.Combine(directory, "manifest.json"));
            foreach (var legacyPath in LogicalPaths)
                AssertSourceMismatch(() => ResolveLinux(root, legacyPath), "SHA манифеста");
        });
    }

    [Category("LeftOut")]
    [TestCase("malformed-manifest", "Expected depth to be zero at the end of the JSON payload.")]
    [TestCase("version", "среда или происхождение ожиданий")]
    [TestCase("environment", "среда или происхождение ожиданий")]
    [TestCase("windows-environment", "среда или происхождение ожиданий")]
    [TestCase("kernel-source", "среда или происхождение ожиданий")]
    [TestCase("wire-source", "среда или происхождение ожиданий")]
    public void LinuxPackWithDamagedManifestFailsWithoutFallback(string damage, string reason)
    {
        WithPackCopy(LinuxDirectory, LinuxDirectory, (root, directory) =>
        {
            var manifest = Path.Combine(directory, "manifest.json");
            // "{" is cut-off JSON. The expected reason is System.Text.Json's own parser message,
            // compared by prefix, with the JsonException kept as InnerException.
            if (damage == "malformed-manifest")
            {
                File.WriteAllText(manifest, "{");
            }
            else
            {
                var changed = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(manifest))!;
                switch (damage)
                {
                    case "version":
                        changed["version"] = "f2-numeric-reference/2";
                        break;
                    case "environment":
                        changed["environmentKey"] = "linux-arm64-coreclr-net8";
                        break;
                    case "windows-environment":
                        changed["environmentKey"] = "windows-x64-coreclr-net8";
                        break;
                    case "kernel-source":
                        // Forty zeros stand in for a commit string. The version, both
                        // environment-key edits and both commit edits must all produce the same
                        // exact environment/provenance reason.
                        changed["kernel"]!["commit"] = new string('0', 40);
                        break;
                    case "wire-source":
                        changed["wire"]!["commit"] = new string('0', 40);
                        break;
                }
                File.WriteAllText(manifest, changed.ToJsonString());
            }

            foreach (var legacyPath in LogicalPaths)
            {
                // ResolveManifestCopy is used because ResolveLinux would stop at the pinned
                // manifest hash and never reach the field checks.
                var error = AssertSourceMismatch(
                    () => ResolveManifestCopy(root, legacyPath, directory),
                    reason,
                    exactReason: damage != "malformed-manifest");
                if (damage == "malformed-manifest")
                    Assert.That(error.InnerException, Is.InstanceOf<System.Text.Json.JsonException>());
            }
        });
    }

    [Category("LeftOut")]
    [TestCaseSource(nameof(LogicalPaths))]
    public void LinuxPackWithWrongFileSourceCommitIsRejected(string legacyPath)
    {
        WithPackCopy(LinuxDirectory, LinuxDirectory, (root, directory) =>
        {
            var manifest = Path.Combine(directory, "manifest.json");
            var fileName = Path.GetFileName(legacyPath);
            var changed = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(manifest))!;
            // Only this file's sourceCommit entry changes. The expected reason is "источник "
            // followed by the file name, so the error must name the affected file.
            changed["files"]![fileName]!["sourceCommit"] = new string('0', 40);
            File.WriteAllText(manifest, changed.ToJsonString());
            AssertSourceMismatch(
                () => ResolveManifestCopy(root, legacyPath, directory),
                "источник " + fileName);
        });
    }

    [Category("LeftOut")]
    [TestCaseSource(nameof(LogicalPaths))]
    public void LinuxPackWithWrongFileShaIsRejected(string legacyPath)
    {
        WithPackCopy(LinuxDirectory, LinuxDirectory, (root, directory) =>
        {
            var manifest = Path.Combine(directory, "manifest.json");
            var fileName = Path.GetFileName(legacyPath);
            var changed = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(manifest))!;
            changed["files"]![fileName]!["sha256"] = new string('0', 64);
            File.WriteAllText(manifest, changed.ToJsonString());
            AssertSourceMismatch(
                () => ResolveManifestCopy(root, legacyPath, directory),
                "SHA " + fileName);
        });
    }

    [TestCaseSource(nameof(LogicalPaths))]
    public void LinuxWriterCannotReplaceFrozenPack(string legacyPath)
    {
        // The root does not exist, so passing proves that a write request is refused with
        // FROZEN_REFERENCE_WRITE before any file is read.
        Assert.That(Assert.Throws<InvalidOperationException>(() =>
            ResolveLinux("missing-root", legacyPath, forWrite: true))!.Message,
            Does.Contain("FROZEN_REFERENCE_WRITE"));
    }

    [Test]
    public void MissingLinuxPackFailsWithoutFallback()
    {
        // A fresh GUID directory under the temp path does not exist. The .NET
        // DirectoryNotFoundException text is expected as a prefix, and the message must mention
        // manifest.json, so the manifest is what resolution reads first.
        var error = AssertSourceMismatch(
            () => ResolveLinux(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), Legacy),
            "Could not find a part of the path",
            exactReason: false);
        Assert.That(error.InnerException, Is.InstanceOf<DirectoryNotFoundException>());
        Assert.That(error.Message, Does.Contain("manifest.json"));
    }

    [Category("LeftOut")]
    [Test]
    public void WindowsPackInLinuxDirectoryIsRejected()
    {
        // Copies the Windows pack into the Linux directory. The pinned-hash route fails on the
        // manifest hash. The self-hashed route gets past that and must still reject the Windows
        // environment recorded in the manifest.
        WithPackCopy("src/shared/Tests/Fixtures/NumericReferences/windows-x64-net8", LinuxDirectory,
            (root, directory) =>
            {
                foreach (var legacyPath in LogicalPaths)
                {
                    AssertSourceMismatch(() => ResolveLinux(root, legacyPath), "SHA манифеста");
                    AssertSourceMismatch(
                        () => ResolveManifestCopy(root, legacyPath, directory,
                            NumericReferenceEnvironment.ReferencePack.Linux),
                        "среда или происхождение ожиданий");
                }
            });
    }

    [Category("LeftOut")]
    [Test]
    public void LinuxPackInWindowsDirectoryIsRejected()
    {
        // Mirror case: a Linux pack placed in the Windows directory. The public ResolveFor with
        // its third argument true resolves the Windows pack, so the expected prefix names
        // "Windows".
        WithPackCopy(LinuxDirectory, "src/shared/Tests/Fixtures/NumericReferences/windows-x64-net8",
            (root, directory) =>
            {
                foreach (var legacyPath in LogicalPaths)
                {
                    AssertSourceMismatch(
                        () => NumericReferenceEnvironment.ResolveFor(root, legacyPath, true, false),
                        "SHA манифеста",
                        packName: "Windows");
                    AssertSourceMismatch(
                        () => ResolveManifestCopy(root, legacyPath, directory,
                            NumericReferenceEnvironment.ReferencePack.Windows),
                        "среда или происхождение ожиданий",
                        packName: "Windows");
                }
            });
    }

    /// <summary>
    /// Hashes the manifest in directory (SHA-256, lowercase hex) and hands that hash to
    /// ResolveFrozen as the expected manifest SHA. An edited manifest therefore passes its own hash
    /// check, and the test reaches the version, environment, source and per-file checks behind it.
    /// </summary>
    private static string ResolveManifestCopy(
        string root,
        string legacyPath,
        string directory,
        NumericReferenceEnvironment.ReferencePack pack = NumericReferenceEnvironment.ReferencePack.Linux)
    {
        var sourceSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            File.ReadAllBytes(Path.Combine(directory, "manifest.json")))).ToLowerInvariant();
        return NumericReferenceEnvironment.ResolveFrozen(root, legacyPath, false, pack, sourceSha);
    }

    private static object SelectPack(
        string framework, bool windows, bool linux, string architecture, bool mono, bool unity)
    {
        // SelectPack is private and static, so it is found by reflection. The result is typed as
        // object because its enum type is only reached through the reflected call, and its
        // ToString gives "Linux", "Windows" or "Shared".
        var method = typeof(NumericReferenceEnvironment).GetMethod("SelectPack",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        Assert.That(method, Is.Not.Null, "Выбор среды должен различать Linux, Windows и общие файлы");
        return Invoke(method!, [framework, windows, linux, architecture, mono, unity])!;
    }

    private static string ResolveLinux(string root, string legacyPath, bool forWrite = false)
    {
        // Obtains the Linux pack value through SelectPack using the only tuple that selects Linux.
        // Its runtime type is then used to find the matching private ResolveFor overload.
        var pack = SelectPack(".NET 8.0.33", false, true, "X64", false, false);
        // Picks the private overload by exact signature (string, string, pack type, bool), because
        // a public ResolveFor with two bool flags also exists.
        var method = typeof(NumericReferenceEnvironment).GetMethod("ResolveFor",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static,
            null, [typeof(string), typeof(string), pack.GetType(), typeof(bool)], null);
        Assert.That(method, Is.Not.Null, "Разрешение пути должно принимать выбранный набор");
        return (string)Invoke(method!, [root, legacyPath, pack, forWrite])!;
    }

    private static object? Invoke(System.Reflection.MethodInfo method, object?[]? arguments)
    {
        try
        {
            return method.Invoke(null, arguments);
        }
        catch (System.Reflection.TargetInvocationException error) when (error.InnerException != null)
        {
            // MethodInfo.Invoke wraps exceptions in TargetInvocationException. Rethrowing the
            // inner exception with its original stack lets
            // Assert.Throws<InvalidOperationException> see the real type. The filter lets a
            // wrapper with no inner exception pass through unchanged.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            // The compiler does not treat Throw() as ending the path, so this rethrow keeps every
            // path well-formed. Control never reaches it.
            throw;
        }
    }

    private static InvalidOperationException AssertSourceMismatch(
        TestDelegate action,
        string reason,
        bool exactReason = true,
        string packName = "Linux")
    {
        var error = Assert.Throws<InvalidOperationException>(action)!;
        // For example, pack "Linux" and reason "SHA F2FlightStepParityVectors.json" give
        // "SOURCE_MISMATCH: Linux numeric reference: SHA F2FlightStepParityVectors.json".
        var prefix = "SOURCE_MISMATCH: " + packName + " numeric reference: " + reason;
        // Prefix matching is used when the resolver appends a path or an inner exception's text
        // after the reason.
        if (exactReason)
            Assert.That(error.Message, Is.EqualTo(prefix));
        else
            Assert.That(error.Message, Does.StartWith(prefix));
        return error;
    }

    private static void AssertMissingFile(TestDelegate action, string file, string packName = "Linux")
    {
        // "Could not find file" is the start of .NET's FileNotFoundException message. The inner
        // exception type and the file name in the message show which file was absent.
        var error = AssertSourceMismatch(action, "Could not find file", false, packName);
        Assert.That(error.InnerException, Is.InstanceOf<FileNotFoundException>());
        Assert.That(error.Message, Does.Contain(file));
    }

    private static void ChangeOneByte(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // XORs the lowest bit of the middle byte: a 10-byte file changes byte 5, a 1-byte file
        // changes byte 0. An empty file makes this index throw IndexOutOfRangeException.
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(path, bytes);
    }

    private static void WithPackCopy(
        string sourceDirectory,
        string targetDirectory,
        Action<string, string> action)
    {
        // A GUID-named root per call keeps runs from sharing state. The finally block deletes it
        // even when an assertion fails.
        var root = Path.Combine(Path.GetTempPath(), "u2-numeric-reference-" + Guid.NewGuid().ToString("N"));
        var directory = Path.Combine(root, targetDirectory);
        Directory.CreateDirectory(directory);
        try
        {
            // Copies only the top-level files of the source pack. Subdirectories are not copied.
            foreach (var file in Directory.GetFiles(Path.Combine(SectorTestPaths.RepoRoot(), sourceDirectory)))
                File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
            // Places a plain text file at each logical path under the temporary root. If the
            // resolver fell back to the shared location it would find this file and return without
            // error, so each expected error also shows that no fallback happened.
            foreach (var logicalPath in LogicalPaths)
            {
                var target = Path.Combine(root, logicalPath);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllText(target, "Общий эталон не должен скрывать повреждение набора");
            }
            action(root, directory);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// UsesWindowsPack agrees with SelectPack choosing Windows: it is true only for the .NET
    /// 8.0.33, Windows, X64, non-Mono, non-Unity row.
    /// </summary>
    [TestCase(".NET 8.0.33", true, "X64", false, false, true)]
    [TestCase(".NET 8.0.22", false, "Arm64", false, false, false)]
    [TestCase(".NET 8.0.33", true, "Arm64", false, false, false)]
    [TestCase(".NET 10.0.11", true, "X64", false, false, false)]
    [TestCase("Mono 6.13", true, "X64", true, false, false)]
    [TestCase(".NET 8.0.33", true, "X64", false, true, false)]
    public void SelectionUsesNumericEnvironment(
        string framework, bool windows, string architecture, bool mono, bool unity, bool expected)
    {
        Assert.That(
            NumericReferenceEnvironment.UsesWindowsPack(framework, windows, architecture, mono, unity),
            Is.EqualTo(expected));
    }

    [Test]
    public void LegacyEnvironmentDoesNotRequireWindowsPack()
    {
        // With neither the Windows flag nor the write flag set, the logical path is just combined
        // with the root and nothing is read, which is why a nonexistent root still works.
        Assert.That(
            NumericReferenceEnvironment.ResolveFor("missing-root", Legacy, false, false),
            Is.EqualTo(Path.Combine("missing-root", Legacy)));
    }

    [Test]
    public void MissingWindowsPackFailsWithoutFallback()
    {
        // The Windows counterpart of the missing Linux pack check: a nonexistent root must fail on
        // the manifest's directory, not fall back.
        var error = AssertSourceMismatch(
            () => NumericReferenceEnvironment.ResolveFor(
                Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), Legacy, true, false),
            "Could not find a part of the path",
            exactReason: false,
            packName: "Windows");
        Assert.That(error.InnerException, Is.InstanceOf<DirectoryNotFoundException>());
        Assert.That(error.Message, Does.Contain("manifest.json"));
    }

    [Test]
    public void WindowsWriterCannotReplaceFrozenPack()
    {
        // Write requests are refused for the Windows pack too, before the root is checked.
        Assert.That(
            Assert.Throws<InvalidOperationException>(() =>
                NumericReferenceEnvironment.ResolveFor("missing-root", Legacy, true, true))!.Message,
            Does.Contain("FROZEN_REFERENCE_WRITE"));
    }

    [Category("LeftOut")]
    [Test]
    public void ValidPackSelectsFrozenFile()
    {
        // PackDirectory is the directory the public ResolveFor reads when its third argument is
        // true. The result must be that directory plus the file name.
        Assert.That(
            NumericReferenceEnvironment.ResolveFor(SectorTestPaths.RepoRoot(), Legacy, true, false),
            Is.EqualTo(Path.Combine(SectorTestPaths.RepoRoot(),
                NumericReferenceEnvironment.PackDirectory,
                Path.GetFileName(Legacy))));
    }

    [Category("LeftOut")]
    [TestCase("missing-file", "Could not find file")]
    [TestCase("changed-file", "SHA F2FlightStepParityVectors.json")]
    [TestCase("environment", "среда или происхождение ожиданий")]
    [TestCase("source", "среда или происхождение ожиданий")]
    [TestCase("malformed-manifest", "Expected depth to be zero at the end of the JSON payload.")]
    public void DamagedPackFailsWithoutFallback(string damage, string reason)
    {
        // Builds the temporary Windows pack copy inline, with the same GUID-root and
        // finally-delete pattern as WithPackCopy but without placeholders at the logical paths.
        var root = Path.Combine(Path.GetTempPath(), "u2-numeric-reference-" + Guid.NewGuid().ToString("N"));
        var directory = Path.Combine(root, "src/shared/Tests/Fixtures/NumericReferences/windows-x64-net8");
        Directory.CreateDirectory(directory);
        try
        {
            foreach (var file in Directory.GetFiles(Path.Combine(SectorTestPaths.RepoRoot(),
                         "src/shared/Tests/Fixtures/NumericReferences/windows-x64-net8")))
            {
                File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
            }
            var manifest = Path.Combine(directory, "manifest.json");
            var target = Path.Combine(directory, Path.GetFileName(Legacy));
            if (damage == "missing-file")
                File.Delete(target);
            // Appending one space changes the file's hash while the manifest stays as pinned, so
            // the failure must be the per-file SHA reason.
            if (damage == "changed-file")
                File.AppendAllText(target, " ");
            if (damage == "environment")
                File.WriteAllText(manifest, File.ReadAllText(manifest).Replace(
                    "windows-x64-coreclr-net8", "linux-arm64-coreclr-net8"));
            // Text replacement of this literal with forty zeros makes the manifest's source check
            // fail. If the literal is absent, the manifest is left unchanged.
            if (damage == "source")
                File.WriteAllText(manifest, File.ReadAllText(manifest).Replace(
                    "af8744eebc40b016b3f40938eda580d578577520", new string('0', 40)));
            if (damage == "malformed-manifest")
                File.WriteAllText(manifest, "{");

            // Manifest edits go through the self-hashed route so that the pinned manifest hash
            // does not hide the check under test. File damage keeps the manifest intact, so the
            // public ResolveFor reaches the file checks.
            var changedManifest = damage is "environment" or "source" or "malformed-manifest";
            var error = AssertSourceMismatch(() =>
            {
                if (changedManifest)
                    ResolveManifestCopy(root, Legacy, directory, NumericReferenceEnvironment.ReferencePack.Windows);
                else
                    NumericReferenceEnvironment.ResolveFor(root, Legacy, true, false);
            }, reason, exactReason: damage != "missing-file" && damage != "malformed-manifest",
               packName: "Windows");
            if (damage == "missing-file")
            {
                Assert.That(error.InnerException, Is.InstanceOf<FileNotFoundException>());
                Assert.That(error.Message, Does.Contain(Path.GetFileName(Legacy)));
            }
            if (damage == "malformed-manifest")
                Assert.That(error.InnerException, Is.InstanceOf<System.Text.Json.JsonException>());
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Test]
    public void UnknownEnvironmentRefusesInsteadOfGuessing()
    {
        // An empty framework string makes UsesWindowsPack throw rather than return false, matching
        // SelectPack's refusal on Linux.
        Assert.Throws<InvalidOperationException>(() =>
            NumericReferenceEnvironment.UsesWindowsPack("", true, "X64", false, false));
    }
}
