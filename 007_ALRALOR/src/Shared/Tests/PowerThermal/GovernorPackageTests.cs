/*
 * Checks the governor fixture package by SHA-256. Every artifact listed in intake.json, every
 * source in the snapshot, every manifest entry and the source-binding file must hash to its
 * recorded lowercase hex digest. Any mismatch raises InvalidDataException("SOURCE_MISMATCH"). A
 * second test flips single bits to show that tampering is refused. A third checks that the status
 * counts recorded in reference-results.json stay as pinned.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorPackageTests
{
    /// <summary>
    /// Convert.ToHexString yields uppercase hex, so the result is lowercased to compare with the
    /// recorded digests as plain strings.
    /// </summary>
    internal static string Hash(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
    /// <summary>
    /// Reads the file under the fixture root when it exists. Otherwise it falls back to the text
    /// stored under the same path in intake.json's textArtifacts, encoded as UTF-8. The hash
    /// therefore depends on that exact encoding of the stored string.
    /// </summary>
    private static byte[] Bytes(string path) => File.Exists(Path.Combine(GovernorFixtureV03.Root, path)) ? File.ReadAllBytes(Path.Combine(GovernorFixtureV03.Root, path)) : Encoding.UTF8.GetBytes(GovernorFixtureV03.Json("intake.json").GetProperty("textArtifacts").GetProperty(path).GetString()!);
    /// <summary>
    /// The message text is part of the contract, since TamperedSourceOrHashIsRefused asserts on it.
    /// </summary>
    private static void VerifyHash(string expected, byte[] actual) { if (Hash(actual) != expected) throw new InvalidDataException("SOURCE_MISMATCH"); }
    /// <summary>
    /// Only the file name of the recorded path is kept and is looked up in handoff/source-binding.
    /// </summary>
    private static byte[] SourceBindingBytes(JsonElement sourceBinding) => File.ReadAllBytes(Path.Combine(GovernorFixtureV03.Root, "handoff/source-binding", Path.GetFileName(sourceBinding.GetProperty("path").GetString()!)));

    [Category("LeftOut")]
    [Test]
    public void AllPinsFourteenArtifactsAndTransitiveSourceClosureMatchExactBytes()
    {
        var intake = GovernorFixtureV03.Json("intake.json");
        Assert.That(intake.GetProperty("kernelCommit").GetString(), Is.EqualTo("220a8879a2a0793f9b109d3447719ef6a7cdbcf4"));
        Assert.That(intake.GetProperty("bundleCommit").GetString(), Is.EqualTo("7932267a4d5145ebf6509ef247655188e9a0a6cd"));
        foreach (var item in intake.GetProperty("artifacts").EnumerateArray()) VerifyHash(item.GetProperty("sha256").GetString()!, Bytes(item.GetProperty("path").GetString()!));
        var snapshot = GovernorFixtureV03.Json("source-snapshot.json");
        // ToDictionary throws if two snapshot entries share a path.
        var byPath = snapshot.EnumerateArray().ToDictionary(x => x.GetProperty("path").GetString()!, x => x);
        Assert.That(byPath.Keys.Count(x => x.StartsWith("src/model/governor-v03/")), Is.EqualTo(14));
        // Snapshot sources are hashed from their embedded text, not from files on disk.
        foreach (var item in byPath.Values) VerifyHash(item.GetProperty("sha256").GetString()!, Encoding.UTF8.GetBytes(item.GetProperty("source").GetString()!));
        var m = GovernorFixtureV03.Json("handoff/manifest.json");
        Assert.That(m.GetProperty("artifacts").GetArrayLength(), Is.EqualTo(14));
        foreach (var item in m.GetProperty("artifacts").EnumerateArray())
        {
            var path = item.GetProperty("path").GetString()!;
            // Paths starting with src/ use the snapshot text. Paths starting with tests/ map to
            // conformance/ plus the file name, and all others map to handoff/ plus the file name.
            // For example, tests/x/vectors.json resolves to conformance/vectors.json.
            byte[] actual = path.StartsWith("src/") ? Encoding.UTF8.GetBytes(byPath[path].GetProperty("source").GetString()!) : Bytes(path.StartsWith("tests/") ? "conformance/" + Path.GetFileName(path) : "handoff/" + Path.GetFileName(path));
            VerifyHash(item.GetProperty("sha256").GetString()!, actual);
        }
        var sb = m.GetProperty("sourceBinding");
        VerifyHash(sb.GetProperty("sha256").GetString()!, SourceBindingBytes(sb));
    }

    [Category("LeftOut")]
    [Test]
    public void TamperedSourceOrHashIsRefused()
    {
        // Flipping the lowest bit of the first byte is enough to change the digest.
        var original = File.ReadAllBytes(Path.Combine(GovernorFixtureV03.Root, "conformance/vectors.json")); var hash = Hash(original); original[0] ^= 1;
        Assert.Throws<InvalidDataException>(() => VerifyHash(hash, original));
        Assert.Throws<InvalidDataException>(() => VerifyHash(new string('0', 64), Encoding.UTF8.GetBytes("source")));
        var sb = GovernorFixtureV03.Json("handoff/manifest.json").GetProperty("sourceBinding");
        // SourceBindingBytes returns a freshly read array, so the later bit flip affects only this
        // copy, not the file.
        var spec = SourceBindingBytes(sb);
        var specHash = sb.GetProperty("sha256").GetString()!;
        // Verifying the untouched bytes first shows that the later failure comes from the flip
        // alone.
        VerifyHash(specHash, spec);
        spec[0] ^= 1;
        Assert.That(() => VerifyHash(specHash, spec), Throws.TypeOf<InvalidDataException>().With.Message.EqualTo("SOURCE_MISMATCH"));
    }

    [Category("LeftOut")]
    [Test]
    public void HistoricalLabStatusesRemainSeparateFromCSharpConformance()
    {
        var refs = GovernorFixtureV03.Json("handoff/reference-results.json").GetProperty("tIds").EnumerateArray().ToArray();
        // The 39 distinct ids are made up of 36 PASS entries and the three NOT_RUN ids checked
        // below.
        Assert.That(refs.Select(x => x.GetProperty("id").GetString()).Distinct().Count(), Is.EqualTo(39));
        Assert.That(refs.Count(x => x.GetProperty("status").GetString() == "PASS"), Is.EqualTo(36));
        // Single throws if an id is missing or listed twice.
        foreach (var id in new[] { "T31", "T35", "T36" }) Assert.That(refs.Single(x => x.GetProperty("id").GetString() == id).GetProperty("status").GetString(), Is.EqualTo("NOT_RUN"));
    }
}
