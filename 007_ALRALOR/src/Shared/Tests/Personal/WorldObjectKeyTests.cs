/*
 * Checks that world-object keys of the form "kind:sector" or "kind:sector:local" parse into kind
 * and ids and print back byte-for-byte. The factories must emit that same lowercase text. TryParse
 * must accept only text that equals its own serialized form, and the rejected cases are generated
 * by mutating each canonical sample.
 */
using System;
using System.Collections.Generic;

using ALRALOR.Shared.Personal;

using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Personal;

[TestFixture]
public sealed class WorldObjectKeyTests
{
    /// <summary>
    /// Platform keys carry one numeric segment, so their LocalId is expected to read as 0.
    /// </summary>
    [TestCase("gate:1:2", WorldObjectKind.Gate, 1, 2)]
    [TestCase("platform:3", WorldObjectKind.Platform, 3, 0)]
    [TestCase("station:4:7", WorldObjectKind.Station, 4, 7)]
    [TestCase("other:2:1", WorldObjectKind.Other, 2, 1)]
    public void Parse_ValidCanonicalKey_RoundTrips(
        string text,
        WorldObjectKind expectedKind,
        int expectedSectorId,
        int expectedLocalId)
    {
        var key = WorldObjectKey.Parse(text);

        Assert.Multiple(() =>
        {
            Assert.That(key.Kind, Is.EqualTo(expectedKind));
            Assert.That(key.SectorId, Is.EqualTo(expectedSectorId));
            Assert.That(key.LocalId, Is.EqualTo(expectedLocalId));
            // Comparing ToString with the input makes each case a full parse-then-format round
            // trip.
            Assert.That(key.ToString(), Is.EqualTo(text));
        });
    }

    [Test]
    public void Factories_ProduceStableAsciiLowercaseFormat()
    {
        Assert.Multiple(() =>
        {
            Assert.That(WorldObjectKey.Gate(1, 2).ToString(), Is.EqualTo("gate:1:2"));
            Assert.That(WorldObjectKey.Platform(1).ToString(), Is.EqualTo("platform:1"));
            Assert.That(WorldObjectKey.Station(4, 7).ToString(), Is.EqualTo("station:4:7"));
            Assert.That(WorldObjectKey.Other(2, 1).ToString(), Is.EqualTo("other:2:1"));
        });
    }

    /// <summary>
    /// Each sample must come back unchanged, so acceptance and formatting agree on every accepted
    /// string.
    /// </summary>
    [TestCaseSource(nameof(CanonicalSamples))]
    public void TryParse_AcceptedText_IsByteEqualToItsOwnSerializedForm(string text)
    {
        Assert.That(WorldObjectKey.TryParse(text, out var key), Is.True, text);
        Assert.That(key.ToString(), Is.EqualTo(text));
    }

    /// <summary>
    /// Every variant would parse to a known key under a lenient parser but print back differently,
    /// so rejecting them keeps one text per key.
    /// </summary>
    [TestCaseSource(nameof(NonCanonicalVariants))]
    public void TryParse_TextDifferingFromItsCanonicalForm_IsRejected(string text)
    {
        Assert.That(
            WorldObjectKey.TryParse(text, out _),
            Is.False,
            $"'{text}' — не каноническая форма");
    }

    [TestCase("Gate:1:2")]      // только lowercase ASCII
    [TestCase("gate:0:2")]      // SectorId ≥ 1
    [TestCase("gate:1")]        // gate требует два сегмента
    [TestCase("platform:1:2")]  // platform — единственный сегмент
    [TestCase("asteroid:1:2")]  // неизвестный kind
    [TestCase("other:2:0")]     // LocalId ≥ 1
    [TestCase("other:0:1")]
    [TestCase("other:2")]       // station/other требуют LocalId
    [TestCase("")]
    public void TryParse_UnknownOrNonCanonicalForm_ReturnsFalse(string text)
    {
        Assert.That(WorldObjectKey.TryParse(text, out _), Is.False);
    }

    /// <summary>Canonical wire-format samples.</summary>
    private static readonly string[] CanonicalSamples =
    [
        "gate:1:2",
        "gate:10:20",
        "platform:3",
        "platform:12",
        "station:4:7",
        "other:2:1",
        "other:10:20",
    ];

    /// <summary>Everything TryParse must reject because it is not canonical: a known
    /// object plus one parser behaviour the format forbids — case folding, a leading
    /// zero or a sign (segment re-serializes shorter), or surrounding whitespace.</summary>
    private static IEnumerable<string> NonCanonicalVariants()
    {
        // The seven samples give 88 variants: five samples with two numeric segments yield 14 each
        // and the two platform samples yield 9 each.
        foreach (var sample in CanonicalSamples)
        {
            var parts = sample.Split(':');
            // Index starts at 1 so that segment 0, the kind, is not given numeric mutations; it
            // gets case mutations below instead.
            for (var index = 1; index < parts.Length; index++)
            {
                // For example "gate:1:2" becomes "gate:01:2", which a number parser reads as 1 and
                // which prints back as "gate:1:2", one character shorter.
                yield return WithSegment(parts, index, "0" + parts[index]);
                yield return WithSegment(parts, index, "00" + parts[index]);
                yield return WithSegment(parts, index, "+" + parts[index]);
                yield return WithSegment(parts, index, " " + parts[index]);
                yield return WithSegment(parts, index, parts[index] + " ");
            }

            // Full uppercase and first-letter capitals test that the kind matches only exact
            // lowercase and is not case-folded.
            yield return WithSegment(parts, 0, parts[0].ToUpperInvariant());
            yield return WithSegment(parts, 0, char.ToUpperInvariant(parts[0][0]) + parts[0][1..]);
            yield return " " + sample;
            yield return sample + " ";
        }
    }

    private static string WithSegment(string[] parts, int index, string value)
    {
        // The shared parts array is reused for later yields, so each variant edits a copy; editing
        // it in place would carry earlier mutations into later variants.
        var mutated = (string[])parts.Clone();
        mutated[index] = value;
        return string.Join(':', mutated);
    }
}
