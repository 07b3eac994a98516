/*
 * Checks that F2ShipProfileLoader accepts a copy of its default directory and rejects tampered
 * copies with a refusal code. SetUp copies every JSON file under the default directory, keeping
 * relative paths, into a fresh temp directory, so each test edits only its own copy, and TearDown
 * deletes it. Code runs a load that must throw F2FlightRefusalException and returns that
 * exception's code for comparison.
 */
using System.Text.Json.Nodes;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Загрузка каталога профилей F2: копия выходного каталога загружается, а отсутствующий файл, иной sha256,
/// неизвестное поле manifest и путь вне каталога отвергаются кодом отказа.</summary>
[TestFixture]
public sealed class F2ShipProfileLoaderTests
{
    /// <summary>
    /// Assigned in SetUp before each test; null! only silences the nullable warning.
    /// </summary>
    private string _dir = null!;

    [SetUp]
    public void SetUp()
    {
        // A new GUID per test gives each run its own directory, so edits never touch the default
        // files.
        _dir = Path.Combine(Path.GetTempPath(), "u2-f2-profiles-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_dir);
        foreach (var f in Directory.GetFiles(F2ShipProfileLoader.DefaultDirectory(), "*.json", SearchOption.AllDirectories))
        {
            var target = Path.Combine(_dir, Path.GetRelativePath(F2ShipProfileLoader.DefaultDirectory(), f));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(f, target);
        }
    }

    [TearDown]
    public void TearDown() => Directory.Delete(_dir, recursive: true);

    private string Manifest => Path.Combine(_dir, "manifest.json");

    private string Code(Action act)
    {
        // Assert.Throws fails the test if nothing is thrown or a different exception type escapes,
        // so e is set whenever the next line runs.
        var e = Assert.Throws<F2FlightRefusalException>(() => act());
        return e!.Code;
    }

    [Test]
    public void ManifestHashAndPathFailFast()
    {
        Assert.That(F2ShipProfileLoader.LoadFromDirectory(_dir).Count, Is.EqualTo(3), "копия выходного каталога загружается");

        // The untouched manifest text is kept so each later case rewrites the manifest from the
        // same base.
        var good = File.ReadAllText(Manifest);
        File.Delete(Path.Combine(_dir, "f2_ship_profile_strizh_v0.1.json"));
        Assert.That(Code(() => F2ShipProfileLoader.LoadFromDirectory(_dir)), Is.EqualTo("UNKNOWN_PROFILE"), "нет файла пакета");
        // The file is restored from the default directory so that the next case starts from the
        // original bytes.
        File.Copy(Path.Combine(F2ShipProfileLoader.DefaultDirectory(), "f2_ship_profile_strizh_v0.1.json"), Path.Combine(_dir, "f2_ship_profile_strizh_v0.1.json"));

        // Appending one space changes the file's bytes and therefore its sha256.
        File.AppendAllText(Path.Combine(_dir, "f2_ship_profile_strizh_v0.1.json"), " ");
        Assert.That(Code(() => F2ShipProfileLoader.LoadFromDirectory(_dir)), Is.EqualTo("PROFILE_HASH_MISMATCH"), "иной sha256");

        // This relies on the manifest containing exactly "schemaVersion": 2, with that spacing;
        // otherwise Replace changes nothing and no unknown field is added.
        File.WriteAllText(Manifest, good.Replace("\"schemaVersion\": 2,", "\"schemaVersion\": 2, \"unknown\": true,"));
        Assert.That(Code(() => F2ShipProfileLoader.LoadFromDirectory(_dir)), Is.EqualTo("INVALID_PROFILE"), "неизвестное поле manifest");

        File.WriteAllText(Manifest, good.Replace("\"file\": \"f2_ship_profile_strizh_v0.1.json\"", "\"file\": \"../f2_ship_profile_strizh_v0.1.json\""));
        Assert.That(Code(() => F2ShipProfileLoader.LoadFromDirectory(_dir)), Is.EqualTo("INVALID_PROFILE"), "путь вне каталога");

        File.Delete(Manifest);
        Assert.That(Code(() => F2ShipProfileLoader.LoadFromDirectory(_dir)), Is.EqualTo("UNKNOWN_PROFILE"), "нет manifest");
    }

    /// <summary>
    /// The drive prefix appears alone and after a subdirectory, and every form must be refused.
    /// </summary>
    [TestCase("C:outside.json")]
    [TestCase("C:foo")]
    [TestCase("history/C:foo")]
    public void DriveQualifiedNamesAreRejectedBeforeFileLookupOnEveryHost(string file)
    {
        var manifest = File.ReadAllText(Manifest);
        File.WriteAllText(Manifest, manifest.Replace("\"file\": \"f2_ship_profile_strizh_v0.1.json\"", $"\"file\": \"{file}\""));
        Assert.That(Code(() => F2ShipProfileLoader.LoadFromDirectory(_dir)), Is.EqualTo("INVALID_PROFILE"),
            "drive-qualified путь запрещён независимо от semantics текущего host");
    }
}
