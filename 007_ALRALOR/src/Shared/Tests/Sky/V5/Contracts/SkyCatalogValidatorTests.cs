/*
 * NUnit tests check which validation codes SkyCatalogValidator reports. Validate is run on single
 * catalogs and ValidateRevisionHistory on ordered lists of catalogs. The private Catalog, Star and
 * Id helpers build fixtures that share schema version 1, "local-v1", scope "sector:crossroads" and
 * revision "catalog-a" unless told otherwise. Tests that need a broken value build it inline with
 * those records. The last test reads a JSON fixture from the test output directory instead of
 * using the validator.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Tests.Sky.V5.Contracts;

[TestFixture]
public sealed class SkyCatalogValidatorTests
{
    [Test]
    public void Validate_RejectsMissingSelfAndDuplicateUndirectedEdges()
    {
        // c is never declared as a star, so edge (a,c) is dangling and (a,a) is a self edge. (a,b)
        // and (b,a) count as one undirected pair, so one duplicate. EquivalentTo expects exactly
        // these three codes, once each, with no other errors.
        var a = Id("a"); var b = Id("b"); var c = Id("missing");
        var result = SkyCatalogValidator.Validate(Catalog(
            [Star(a),Star(b)],
            [new(a,c),new(a,a),new(a,b),new(b,a)]));
        Assert.That(result.Errors.Select(error => error.Code), Is.EquivalentTo(new[]
        {
            SkyValidationCodes.ConstellationMissingStar,
            SkyValidationCodes.ConstellationSelfEdge,
            SkyValidationCodes.ConstellationDuplicateEdge,
        }));
    }

    [Test]
    public void Validate_RejectsDuplicateFullStarIdAndUndeclaredRevisionChange()
    {
        var a = Id("a");
        // b keeps every field of Id("b") except its revision, "catalog-b", which the catalog
        // ("catalog-a") does not declare. Adding Star(a) twice separately raises the duplicate
        // code.
        var b = new StarId(1, StarNamespace.Local, "local-v1", "catalog-b", "sector:crossroads", "star:b");
        var result = SkyCatalogValidator.Validate(Catalog([Star(a),Star(a),Star(b)], []));
        Assert.That(result.Errors.Select(error => error.Code), Does.Contain(SkyValidationCodes.DuplicateStarId));
        Assert.That(result.Errors.Select(error => error.Code), Does.Contain(SkyValidationCodes.UndeclaredCatalogRevision));
    }

    [Test]
    public void Validate_RejectsUnknownCatalogOrStarSchemaAndUnsupportedNamespace()
    {
        // Schema 99 is used on both the star and the catalog. The namespace is the integer 99 cast
        // to the enum.
        var a = new StarId(99, (StarNamespace)99, "local-v1", "catalog-a", "sector:crossroads", "star:a");
        var result = SkyCatalogValidator.Validate(new(99, "local-v1", "catalog-a", "sector:crossroads", [Star(a)], new("local-v1", "catalog-a", "sector:crossroads", [])));
        Assert.That(result.Errors.Select(error => error.Code), Does.Contain(SkyValidationCodes.UnknownSchemaVersion));
        Assert.That(result.Errors.Select(error => error.Code), Does.Contain(SkyValidationCodes.UnsupportedStarNamespace));
    }

    [Test]
    public void Validate_AcceptsGraphThatOnlyReferencesDeclaredStars()
    {
        var a = Id("a"); var b = Id("b");
        var result = SkyCatalogValidator.Validate(Catalog([Star(a), Star(b)], [new(a,b)]));
        Assert.That(result.IsValid, Is.True, string.Join("; ", result.Errors));
    }

    [Test]
    public void ValidateRevisionHistory_RejectsChangedDirectionMagnitudeOrTopologyUnderSameRevision()
    {
        var a = Id("a"); var b = Id("b");
        var baseline = Catalog([Star(a),Star(b)], [new(a,b)]);
        // Each variant keeps revision "catalog-a" but differs from the baseline in one way: star
        // a's direction becomes (0,1,0), its magnitude becomes 2, or the edge is dropped.
        foreach (var changed in new[] {
            Catalog([new(a,new(0,1,0),1),Star(b)],[new(a,b)]),
            Catalog([new(a,new(0,0,1),2),Star(b)],[new(a,b)]),
            Catalog([Star(a),Star(b)],[]) })
        {
            // Each variant must pass on its own, so the expected error can only come from
            // comparing it with the baseline.
            Assert.That(SkyCatalogValidator.Validate(changed).IsValid, Is.True);
            var result = SkyCatalogValidator.ValidateRevisionHistory([baseline, changed]);
            Assert.That(result.Errors.Select(error => error.Code), Does.Contain(SkyValidationCodes.UndeclaredCatalogRevision));
        }
    }

    [Test]
    public void ValidateRevisionHistory_AcceptsCanonicalReorderingAndDistinctRevisionWithoutAliasing()
    {
        var a = Id("a"); var b = Id("b");
        var original = Catalog([Star(a),Star(b)], [new(a,b)]);
        // Star order and edge direction are swapped under the same revision. The history is
        // expected to accept this, so neither counts as a change.
        var reordered = Catalog([Star(b),Star(a)], [new(b,a)]);
        var revisedA = Id("a", "catalog-b"); var revisedB = Id("b", "catalog-b");
        var acceptedRevision = Catalog([Star(revisedA),Star(revisedB)], [new(revisedA,revisedB)], "catalog-b");

        var result = SkyCatalogValidator.ValidateRevisionHistory([original, reordered, acceptedRevision]);
        Assert.That(result.IsValid, Is.True, string.Join("; ", result.Errors));
        // Star identity includes the revision, so the same object key under "catalog-b" is a
        // different StarId.
        Assert.That(revisedA, Is.Not.EqualTo(a));
    }

    [Test]
    public void Validate_RejectsIncompleteIdentityAndNonFiniteMagnitude()
    {
        // Every string part of the identity is empty, and the magnitude is NaN, which is not
        // finite.
        var id = new StarId(1, StarNamespace.Local, string.Empty, string.Empty, string.Empty, string.Empty);
        var result = SkyCatalogValidator.Validate(new BrightStarCatalog(1, string.Empty, string.Empty, string.Empty,
            [new(id,new(0,0,1),double.NaN)],new(string.Empty,string.Empty,string.Empty,[])));
        Assert.That(result.Errors.Select(error => error.Code), Does.Contain(SkyValidationCodes.InvalidCatalogIdentity));
        Assert.That(result.Errors.Select(error => error.Code), Does.Contain(SkyValidationCodes.InvalidApparentMagnitude));
    }

    [Test]
    public void DefaultIdentityStarId_ReturnsStableValidationErrorInsteadOfThrowing()
    {
        // A default StarId must give a validation error rather than an exception.
        var result = SkyCatalogValidator.Validate(Catalog([Star(default)],[]));
        Assert.That(result.Errors.Select(error => error.Code), Does.Contain(SkyValidationCodes.InvalidCatalogIdentity));
    }

    [Test]
    public void LocalCatalogFixture_DeclaresStableIdentityAndGraphWithoutCoordinates()
    {
        // The fixture is read from the test output directory, so the JSON file must be copied
        // there at build time.
        var path = Path.Combine(TestContext.CurrentContext.TestDirectory, "Tests", "Fixtures", "Sky", "V5", "Catalogs", "local-crossroads-catalog-v1.json");
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        Assert.That(root.GetProperty("schemaVersion").GetInt32(), Is.EqualTo(SkyContractVersions.Schema));
        Assert.That(root.GetProperty("namespace").GetString(), Is.EqualTo("LOCAL"));
        Assert.That(root.GetProperty("scopeKey").GetString(), Is.EqualTo("sector:crossroads"));
        Assert.That(root.GetProperty("stars").EnumerateArray().Select(value => value.GetProperty("objectKey").GetString()), Is.EquivalentTo(new[] { "star:a", "star:b" }));
        Assert.That(root.TryGetProperty("coordinates", out _), Is.False);
        Assert.That(root.GetProperty("edges").GetArrayLength(), Is.EqualTo(1));
    }

    /// <summary>
    /// The same revision is applied to both the catalog and its constellation graph.
    /// </summary>
    private static BrightStarCatalog Catalog(BrightStar[] stars, ConstellationEdge[] edges, string catalogRevision = "catalog-a")
        => new(1, "local-v1", catalogRevision, "sector:crossroads", stars, new("local-v1", catalogRevision, "sector:crossroads", edges));

    private static BrightStar Star(StarId id) => new(id, new(0,0,1), 1);

    /// <summary>
    /// The "star:" prefix matches the object keys in the JSON fixture, such as "star:a".
    /// </summary>
    private static StarId Id(string objectKey, string catalogRevision = "catalog-a")
        => new(1, StarNamespace.Local, "local-v1", catalogRevision, "sector:crossroads", $"star:{objectKey}");
}
