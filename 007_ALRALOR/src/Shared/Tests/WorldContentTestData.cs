using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;

namespace ALRALOR.Shared.Tests;

/// <summary>
/// Контент мира для тестов: боевой перекресток и фикстуры локаций.
/// </summary>
static class WorldContentTestData
{
    /// <summary>
    /// Боевой перекресток: configs/sectors/perekrestok.json из каталога сборки тестов.
    /// </summary>
    internal static LocationConfig LoadPerekrestok()
    {
        // Resolved under the test build directory, not the repository root.
        return SectorConfigLoader.LoadFromFile(SectorTestPaths.CommittedPerekrestokJson);
    }

    /// <summary>
    /// Путь к фикстуре локации: Tests/Fixtures/Locations в каталоге сборки тестов.
    /// </summary>
    internal static string LocationFixturePath(string file)
        => Path.Combine(AppContext.BaseDirectory, "Tests", "Fixtures", "Locations", file);

    /// <summary>Загрузка фикстуры локации: boundarySize_m читается из поля и удаляется ДО десериализации, затем присваивается профилю.</summary>
    internal static LocationConfig LoadLocation(string file)
    {
        // AsObject throws unless the root is an object. A missing boundarySize_m makes GetValue
        // throw on null.
        JsonObject json = JsonNode.Parse(File.ReadAllText(LocationFixturePath(file))).AsObject();
        float boundarySize = json["boundarySize_m"].GetValue<float>();
        // The field is removed after reading, so the deserializer never receives it. The read
        // value is assigned afterwards.
        json.Remove("boundarySize_m");
        LocationConfig profile = JsonSerializer.Deserialize<LocationConfig>(json, ConfigJson.Options);
        profile.BoundarySize_m = boundarySize;
        return profile;
    }
}
