/*
 * NUnit setup fixture outside any namespace, so it runs once for the whole test assembly: it makes
 * a temporary copy of the repository configs tree and points U2_CONTENT_ROOT at it until teardown.
 * WorldContentTestPackage does the copy and the environment swap; with setEnvironment false it
 * only makes a copy and leaves the variable alone.
 */
using System;
using System.IO;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Tests;

/// <summary>
/// Общая подготовка тестов: копия configs во временном каталоге,
/// на которую указывает U2_CONTENT_ROOT на время прогона.
/// </summary>
[SetUpFixture]
public sealed class WorldContentTestSetup
{
    /// <summary>
    /// Lazy builds the root over the test build output directory only on first access to
    /// DiscoveryRoot; it never looks at the temporary copy.
    /// </summary>
    static readonly Lazy<WorldContentRoot> OutputRoot =
        new(() => new WorldContentRoot(AppContext.BaseDirectory));

    WorldContentTestPackage? _package;

    /// <summary>Корень контента в каталоге сборки тестов.</summary>
    internal static WorldContentRoot DiscoveryRoot => OutputRoot.Value;

    [OneTimeSetUp]
    public void SetUp()
    {
        _package = new WorldContentTestPackage(setEnvironment: true);
    }

    [OneTimeTearDown]
    public void TearDown()
    {
        // Null-conditional, because _package stays null if SetUp threw before assigning it.
        _package?.Dispose();
    }
}

/// <summary>
/// Временная копия каталога configs репозитория. При <c>setEnvironment</c>
/// выставляет U2_CONTENT_ROOT на копию и восстанавливает прежнее значение при Dispose.
/// </summary>
public sealed class WorldContentTestPackage : IDisposable
{
    const string ContentRootEnvVar = "U2_CONTENT_ROOT";

    readonly bool _setEnvironment;
    readonly string? _previousRoot;

    public string DirectoryPath { get; }

    public string ConfigsPath => Path.Combine(DirectoryPath, "configs");

    public WorldContentTestPackage(bool setEnvironment = false)
    {
        var repoRoot = SectorTestPaths.RepoRoot();
        // A fresh uniquely named directory per package. U2_CONTENT_ROOT gets this parent
        // directory, not the configs folder inside it.
        DirectoryPath = Directory.CreateTempSubdirectory("u2-content-").FullName;
        CopyTree(Path.Combine(repoRoot, "configs"), ConfigsPath);
        _setEnvironment = setEnvironment;

        if (setEnvironment)
        {
            // Null when the variable was unset; passing that null back in Dispose removes the
            // variable again.
            _previousRoot = Environment.GetEnvironmentVariable(ContentRootEnvVar);
            Environment.SetEnvironmentVariable(ContentRootEnvVar, DirectoryPath);
        }
    }

    /// <summary>
    /// Recursive copy: files of each level first, then each subdirectory under the same name.
    /// </summary>
    public static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);

        foreach (var file in Directory.EnumerateFiles(source))
        {
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        }

        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            CopyTree(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }
    }

    public void Dispose()
    {
        if (_setEnvironment)
            Environment.SetEnvironmentVariable(ContentRootEnvVar, _previousRoot);

        // Recursive delete removes the whole copy, configs included.
        Directory.Delete(DirectoryPath, true);
    }
}
