/*
 * Scans the repository for leftover markers of a sector-JSON regeneration path and fails if any
 * remain. It walks six roots under the repo root recursively and keeps files with one of nine
 * extensions. It skips the two guard files, which themselves contain the marker strings, and
 * always adds configs/README.md. Each hit is reported as "relative path: marker".
 */
using System;
using System.IO;
using System.Linq;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Architecture;

[TestFixture]
public sealed class NoWorldContentRegenerationTests
{
    [Category("LeftOut")]
    [Test]
    public void SectorJsonRegenerationIsAbsent()
    {
        string root = SectorTestPaths.RepoRoot();
        string[] guards = new[]
        {
            "src/shared/Tests/Architecture/NoWorldContentRegenerationTests.cs",
            "scripts/tests/world-content-docs.test.py"
        }.Select(path => Path.GetFullPath(Path.Combine(root, path))).ToArray();
        string[] roots = { "src/shared", "src/server", "src/clients/unity/Assets/_Project", "tools/configlint", "scripts", ".github" };
        string[] extensions = { ".cs", ".csproj", ".sh", ".ps1", ".py", ".mjs", ".js", ".yml", ".yaml" };
        string[] markers = { "U2_REGEN_SECTOR_JSON", "SectorJsonParityTests", "RepoPerekrestokJson" };

        // Reparse points are skipped so that symlinked or junctioned directories are not followed,
        // which avoids loops and files being counted twice.
        EnumerationOptions options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        var violations = roots
            .SelectMany(dir => Directory.EnumerateFiles(Path.Combine(root, dir), "*", options))
            .Where(path => !guards.Contains(Path.GetFullPath(path)) &&
                           extensions.Contains(Path.GetExtension(path)))
            .Append(Path.Combine(root, "configs/README.md"))
            .Select(path => (Path: path, Text: File.ReadAllText(path)))
            .SelectMany(file => markers
                .Where(marker => file.Text.Contains(marker, StringComparison.Ordinal))
                .Select(marker => Path.GetRelativePath(root, file.Path) + ": " + marker))
            .ToArray();

        Assert.That(violations, Is.Empty, "ADR-0076: JSON сектора редактируется как источник данных.");
    }
}
