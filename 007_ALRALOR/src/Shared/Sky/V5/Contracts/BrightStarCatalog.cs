/*
 * Holds the data shapes for a bright star catalog: unit-sphere directions, stars with apparent
 * magnitudes, and a constellation graph whose edges link stars by StarId. Each collection is
 * copied into a read-only list when it is built. The catalog and its graph each carry their own
 * source version, revision and scope key, and the request struct carries the same three values.
 */
namespace ALRALOR.Shared.Sky.V5.Contracts;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

/// <summary>
/// Stores any three doubles; nothing here normalizes them, so callers such as
/// GalaxyComponent.IsValid check IsFinite and SquaredMagnitude themselves.
/// </summary>
public readonly struct SkyDirection : IEquatable<SkyDirection>
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public SkyDirection(double x, double y, double z) { X = x; Y = y; Z = z; }
    public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
    public double SquaredMagnitude => X * X + Y * Y + Z * Z;
    /// <summary>
    /// double.Equals treats NaN as equal to NaN, unlike ==, so directions holding NaN still compare
    /// equal to themselves.
    /// </summary>
    public bool Equals(SkyDirection other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
    public override bool Equals(object? obj) => obj is SkyDirection direction && Equals(direction);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
}

public sealed class BrightStar
{
    public StarId Id { get; }
    public SkyDirection Direction { get; }
    public double ApparentMagnitude { get; }
    public BrightStar(StarId id, SkyDirection direction, double apparentMagnitude)
    { Id = id; Direction = direction; ApparentMagnitude = apparentMagnitude; }
}

/// <summary>
/// Refers to stars only by StarId; nothing here checks that both ids appear in a catalog's Stars.
/// </summary>
public readonly struct ConstellationEdge
{
    public StarId First { get; }
    public StarId Second { get; }
    public ConstellationEdge(StarId first, StarId second) { First = first; Second = second; }
}

public sealed class ConstellationGraph
{
    public string SourceVersion { get; }
    public string CatalogRevision { get; }
    public string ScopeKey { get; }
    public IReadOnlyList<ConstellationEdge> Edges { get; }
    public ConstellationGraph(string sourceVersion, string catalogRevision, string scopeKey, IEnumerable<ConstellationEdge> edges)
    {
        SourceVersion = sourceVersion ?? string.Empty;
        CatalogRevision = catalogRevision ?? string.Empty;
        ScopeKey = scopeKey ?? string.Empty;
        // Edges are copied once, so the graph stays fixed even if the caller's sequence changes
        // later.
        Edges = new ReadOnlyCollection<ConstellationEdge>(new List<ConstellationEdge>(edges ?? Array.Empty<ConstellationEdge>()));
    }
}

public sealed class BrightStarCatalog
{
    public int SchemaVersion { get; }
    public string SourceVersion { get; }
    public string CatalogRevision { get; }
    public string ScopeKey { get; }
    public IReadOnlyList<BrightStar> Stars { get; }
    public ConstellationGraph Constellations { get; }
    public BrightStarCatalog(int schemaVersion, string sourceVersion, string catalogRevision, string scopeKey,
        IEnumerable<BrightStar> stars, ConstellationGraph constellations)
    {
        SchemaVersion = schemaVersion;
        SourceVersion = sourceVersion ?? string.Empty;
        CatalogRevision = catalogRevision ?? string.Empty;
        ScopeKey = scopeKey ?? string.Empty;
        Stars = new ReadOnlyCollection<BrightStar>(new List<BrightStar>(stars ?? Array.Empty<BrightStar>()));
        // Stored as given, possibly null; its version fields are not compared with the catalog's
        // here.
        Constellations = constellations;
    }
}

public readonly struct BrightStarSourceRequest
{
    public string SourceVersion { get; }
    public string CatalogRevision { get; }
    public string ScopeKey { get; }
    public BrightStarSourceRequest(string sourceVersion, string catalogRevision, string scopeKey)
    { SourceVersion = sourceVersion; CatalogRevision = catalogRevision; ScopeKey = scopeKey; }
}
