/*
 * Reads repository files as text and checks that the release version, client version, protocol
 * number and edition name agree across Unity project settings, network config source and asset,
 * build script, release manifest, main menu markup, release notes and packaging sources. Each test
 * loads its files through Read, then checks them with regular expressions or with JSON or XML
 * parsing. The constants Version and ClientVersion are the shared expected values.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ALRALOR.Shared.Tests.Network;

public sealed class ClientRelease0310Tests
{
    private const string Version = "0.31.7";
    /// <summary>
    /// Gives "0.31.7-unity-mvp0". This is the same suffix that BuildScript is expected to append to
    /// PlayerSettings.bundleVersion.
    /// </summary>
    private const string ClientVersion = Version + "-unity-mvp0";

    /// <summary>
    /// Walks up from the test output folder until one holding ALRALOR.sln is found, so paths resolve
    /// from the repository root wherever the tests run.
    /// </summary>
    private static string Read(string relative)
    {
        var directory = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
        while (directory != null && !File.Exists(Path.Combine(directory.FullName, "ALRALOR.sln")))
            directory = directory.Parent;

        // If the walk reaches the filesystem root without finding the solution file, directory is
        // null. The test then fails here, before Path.Combine would dereference it.
        Assert.That(directory, Is.Not.Null, "Не найден корень ALRALOR.sln");
        return File.ReadAllText(Path.Combine(directory!.FullName, relative));
    }

    [Category("LeftOut")]
    [Test]
    public void ProjectVersionIs0310ForAllPlayerTargets()
    {
        var settings = Read("src/clients/unity/ProjectSettings/ProjectSettings.asset");

        // In multiline mode, ^ and $ match at each line. The pattern expects exactly two spaces of
        // YAML indentation before the key. If the key is missing, the match fails and the equality
        // check fails rather than throwing.
        Assert.That(Regex.Match(settings, @"(?m)^  bundleVersion: (\S+)\s*$").Groups[1].Value,
            Is.EqualTo(Version));
    }

    [Category("LeftOut")]
    [Test]
    public void NewAndResetNetworkConfigUse0310ClientVersion()
    {
        var source = Read("src/clients/unity/Assets/_Project/Scripts/Network/NetworkConfig.cs");
        // Collects every string literal assigned to clientVersion anywhere in the source. The
        // check does not depend on which member makes the assignment.
        var values = Regex.Matches(source, @"\bclientVersion\s*=\s*""([^""]+)""\s*;")
            .Select(match => match.Groups[1].Value)
            .ToArray();

        // Requires exactly two assignments. Adding or removing one fails the test, even if every
        // value is correct.
        Assert.That(values, Has.Length.EqualTo(2),
            "Начальное значение и ResetToDefaults проверяются отдельно");
        Assert.That(values, Is.All.EqualTo(ClientVersion));
    }

    [Category("LeftOut")]
    [Test]
    public void SerializedProductionConfigHas0310ClientVersion()
    {
        var asset = Read("src/clients/unity/Assets/_Project/Configs/Network/Resources/NetworkConfig.asset");

        Assert.That(Regex.Match(asset, @"(?m)^  clientVersion: (\S+)\s*$").Groups[1].Value,
            Is.EqualTo(ClientVersion));
    }

    [Category("LeftOut")]
    [Test]
    public void SerializedProductionConfigHasProtocol31()
    {
        var asset = Read("src/clients/unity/Assets/_Project/Configs/Network/Resources/NetworkConfig.asset");

        Assert.That(Regex.Match(asset, @"(?m)^  serverProtocolVersion: (\d+)\s*$").Groups[1].Value,
            Is.EqualTo("31"));
    }

    [Category("LeftOut")]
    [Test]
    public void ExplicitProfilesStageClientVersionFromPlayerSettings()
    {
        var build = Read("src/clients/unity/Assets/_Project/Editor/BuildScript.cs");
        // If the declaration text is absent, IndexOf returns -1 and the slice below throws, so the
        // test errors instead of failing an assertion.
        var profileStart = build.IndexOf("private static IDisposable ApplyServerProfile(", StringComparison.Ordinal);
        // The scope runs from the method declaration to the end of the file. Matches in code after
        // ApplyServerProfile therefore also satisfy the checks.
        var scope = build[profileStart..];

        Assert.That(scope, Does.Contain("serialized.FindProperty(\"clientVersion\")"));
        Assert.That(scope, Does.Match(
            @"clientVersion\.stringValue\s*=\s*PlayerSettings\.bundleVersion\s*\+\s*""-unity-mvp0"""));
    }

    [Category("LeftOut")]
    [Test]
    public void MenuAndReleaseNotesUseThePublishedEditionName()
    {
        var directory = ".github/releases/u2-0.31.7";
        using var document = JsonDocument.Parse(Read($"{directory}/release-manifest.json"));
        var metadata = document.RootElement;
        Assert.That(metadata.GetProperty("version").GetString(), Is.EqualTo(Version));
        Assert.That(metadata.GetProperty("protocolVersion").GetInt32(), Is.EqualTo(31));
        var name = metadata.GetProperty("name").GetString();

        Assert.That(name, Is.EqualTo("Doppler Effect"));

        var menu = XDocument.Parse(Read("src/clients/unity/Assets/_Project/UI/Menu/MainMenuScreen.uxml"));
        // The class attribute must equal "brand-eyebrow" exactly, so an element with several
        // classes does not match. Single throws on zero or multiple matches.
        var label = menu.Descendants().Single(element =>
            (string?)element.Attribute("class") == "brand-eyebrow");
        Assert.That((string?)label.Attribute("text"), Is.EqualTo(name));

        // The notes must open with the exact bold heading, e.g. В **Universe Unlimited 0.31.7
        // «Doppler Effect»**.
        Assert.That(Read($"{directory}/release-notes.md"), Does.StartWith($"В **Universe Unlimited {Version} «{name}»**"));
    }

    [Category("LeftOut")]
    [Test]
    public void PackagingMetadataUsesPlayerVersionRatherThanASecondReleasePin()
    {
        var template = Read("src/clients/unity/Assets/WebGLTemplates/U2_16_9/index.html");
        var inventory = Read("src/clients/unity/Assets/_Project/Scripts/Editor/Build/SectorSkyDeliveryBuilder.cs");

        // The template must take productVersion from the PRODUCT_VERSION template variable, and
        // the builder must read Application.version. This way neither hard-codes its own version.
        Assert.That(template, Does.Match(@"productVersion:\s*\{\{\{ JSON\.stringify\(PRODUCT_VERSION\) \}\}\}"));
        Assert.That(inventory, Does.Match(@"version\s*=\s*Application\.version"));
    }
}
