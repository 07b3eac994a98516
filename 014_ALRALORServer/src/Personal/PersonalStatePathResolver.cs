/*
 * Builds the default state-file path for a named world under the user's local application data,
 * after checking that the name can serve as a file name.
 */
namespace ALRALOR.Server.Personal;

using System;
using System.IO;

/// <summary>
/// Файл состояния приватного мира по умолчанию: в каталоге данных пользователя,
/// <c>&lt;LocalApplicationData&gt;/ALRALOR/personal/&lt;мир&gt;.json</c>.
/// </summary>
public static class PersonalStatePathResolver
{
    public static string ResolveDefault(string worldName = "default")
    {
        // Rejects blank names and names with any character the platform forbids in file names,
        // such as a slash in "a/b", so each world stays one file in the personal folder.
        if (string.IsNullOrWhiteSpace(worldName) || worldName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new PersonalStartupException($"Имя мира «{worldName}» непригодно для файла состояния. Старт отменён.");
        var baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // When the platform reports no local data folder, the file goes under the application's
        // own directory instead.
        if (string.IsNullOrEmpty(baseDirectory))
            baseDirectory = AppContext.BaseDirectory;
        return Path.Combine(baseDirectory, "ALRALOR", "personal", worldName + ".json");
    }
}
