/*
 * Checks StarId equality: the first constructor argument, a schema version per the test name, is
 * left out of Equals and GetHashCode, while namespace and catalog revision both take part.
 */
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Tests.Sky.V5.Contracts;

[TestFixture]
public sealed class StarIdTests
{
    [Test]
    public void SemanticEquality_ExcludesSchemaVersion()
    {
        StarId schemaOne = new(1, StarNamespace.Local, "local-v1", "catalog-a", "sector:crossroads", "star:7");
        StarId schemaTwo = new(2, StarNamespace.Local, "local-v1", "catalog-a", "sector:crossroads", "star:7");

        Assert.That(schemaTwo, Is.EqualTo(schemaOne));
        // Matching hash codes keep two IDs that differ only in schema version in the same
        // dictionary or set entry.
        Assert.That(schemaTwo.GetHashCode(), Is.EqualTo(schemaOne.GetHashCode()));
    }

    [Test]
    public void SemanticEquality_DistinguishesNamespaceAndCatalogRevision()
    {
        StarId localRevisionOne = Create(StarNamespace.Local, "catalog-a");
        StarId globalRevisionOne = Create(StarNamespace.Global, "catalog-a");
        StarId localRevisionTwo = Create(StarNamespace.Local, "catalog-b");

        Assert.That(globalRevisionOne, Is.Not.EqualTo(localRevisionOne));
        Assert.That(localRevisionTwo, Is.Not.EqualTo(localRevisionOne));
    }

    /// <summary>
    /// Fixes schema version 1 and every other argument, so each comparison differs in exactly one
    /// field.
    /// </summary>
    private static StarId Create(StarNamespace starNamespace, string catalogRevision) =>
        new(1, starNamespace, "local-v1", catalogRevision, "sector:crossroads", "star:7");
}
