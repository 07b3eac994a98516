using System;
using System.IO;

namespace ALRALOR.Shared.Tests;

/// <summary>Пути к файлам для тестов: каталог сборки тестов и корень репозитория, найденный
/// по первому предку от AppContext.BaseDirectory, содержащему ALRALOR.sln.</summary>
static class SectorTestPaths
{
    private const string RepoRootMarker = "ALRALOR.sln";

    /// <summary>Боевой перекресток: configs/sectors/perekrestok.json.</summary>
    internal static string CommittedPerekrestokJson
        => Path.Combine(AppContext.BaseDirectory, Path.Combine(PerekrestokSegments));

    /// <summary>Контент f3/v2-dev-проверок: configs/sectors/perekrestok-f3-v2-dev.json.</summary>
    internal static string CommittedF3DevSectorJson
        => Path.Combine(AppContext.BaseDirectory, "configs", "sectors", "perekrestok-f3-v2-dev.json");

    internal static string RepoRoot()
    {
        DirectoryInfo directory = new(AppContext.BaseDirectory);

        // Walks up from the build directory. Parent is null above the filesystem root, which ends
        // the loop.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, RepoRootMarker)))
        {
            directory = directory.Parent;
        }

        // Null means the root was reached without finding ALRALOR.sln.
        if (directory is null)
        {
            throw new InvalidOperationException($"Не найден корень репозитория (маркер {RepoRootMarker}) при восхождении от {AppContext.BaseDirectory}. Тесты, читающие файлы из дерева репозитория, работать не могут — чини раскладку сборки, а не отключай проверки.");
        }

        return directory.FullName;
    }

    /// <summary>
    /// Read only when the property is evaluated, so declaring it below that property is fine.
    /// </summary>
    private static readonly string[] PerekrestokSegments = { "configs", "sectors", "perekrestok.json" };
}
