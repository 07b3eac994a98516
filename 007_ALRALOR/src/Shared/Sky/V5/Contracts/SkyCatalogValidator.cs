/*
 * Validates bright-star catalogs and their constellation graphs, reporting every problem found
 * instead of stopping at the first. Validate checks catalog identity and each star's id encoding,
 * identity fields, uniqueness, match with the catalog declaration, unit direction and finite
 * magnitude. It then checks each constellation edge against the collected star ids.
 * ValidateRevisionHistory runs Validate on a sequence and, for valid catalogs only, compares
 * canonical binary projections so that one source/revision/scope key never names two different
 * contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.Sky.V5.Serialization;

namespace ALRALOR.Shared.Sky.V5.Contracts
{
    using Math = System.Math;
    public static class SkyCatalogValidator
    {
        public static SkyValidationResult Validate(BrightStarCatalog catalog)
        {
            var errors = new List<SkyValidationError>();
            // Filled while scanning stars and reused by the edge loop below, so edges are checked
            // only after every star has been seen.
            var ids = new HashSet<StarId>();
            if (catalog.SchemaVersion != 1)
            {
                Add(errors, "UNKNOWN_SCHEMA_VERSION", "schemaVersion", "Unsupported bright-star catalog schema version.");
            }

            if (string.IsNullOrWhiteSpace(catalog.SourceVersion) ||
                string.IsNullOrWhiteSpace(catalog.CatalogRevision) ||
                string.IsNullOrWhiteSpace(catalog.ScopeKey))
            {
                Add(errors, "INVALID_CATALOG_IDENTITY", "catalog", "Catalog source version, revision and scope are required.");
            }

            // Each star can add several errors, because none of these checks skips the others.
            for (var i = 0; i < catalog.Stars.Count; i++)
            {
                var star = catalog.Stars[i];
                ValidateStarIdEncoding(star.Id, $"stars[{i}].id", errors);
                if (string.IsNullOrWhiteSpace(star.Id.SourceVersion) ||
                    string.IsNullOrWhiteSpace(star.Id.CatalogRevision) ||
                    string.IsNullOrWhiteSpace(star.Id.ScopeKey) ||
                    string.IsNullOrWhiteSpace(star.Id.ObjectKey))
                {
                    Add(errors, "INVALID_CATALOG_IDENTITY", $"stars[{i}].id", "Every StarId semantic identity field is required.");
                }

                // Uses StarId equality, which ignores SchemaVersion, so ids that differ only in
                // schema version count as duplicates.
                if (!ids.Add(star.Id))
                {
                    // Reported at the later index; the first occurrence is not flagged.
                    Add(errors, "DUPLICATE_STAR_ID", $"stars[{i}].id", $"StarId {star.Id} is declared more than once.");
                }

                if (!MatchesDeclaration(star.Id, catalog))
                {
                    Add(errors, "UNDECLARED_CATALOG_REVISION", $"stars[{i}].id", "StarId source, catalog revision or scope differs from the catalog declaration.");
                }

                // The squared length must be within 1e-9 of one: (0.6, 0.8, 0) gives 0.36 + 0.64 =
                // 1 and passes, while (1, 1, 0) gives 2 and fails.
                if (!star.Direction.IsFinite ||
                    Math.Abs(star.Direction.SquaredMagnitude - 1d) > 1e-09)
                {
                    Add(errors, "INVALID_STAR_DIRECTION", $"stars[{i}].direction", "Star direction must be a finite unit vector.");
                }

                if (!double.IsFinite(star.ApparentMagnitude))
                {
                    Add(errors, "INVALID_APPARENT_MAGNITUDE", $"stars[{i}].apparentMagnitude", "Apparent magnitude must be finite.");
                }
            }

            // The graph must declare the same source, revision and scope as the catalog, compared
            // ordinally.
            if (!string.Equals(catalog.Constellations.SourceVersion, catalog.SourceVersion, StringComparison.Ordinal) ||
                !string.Equals(catalog.Constellations.CatalogRevision, catalog.CatalogRevision, StringComparison.Ordinal) ||
                !string.Equals(catalog.Constellations.ScopeKey, catalog.ScopeKey, StringComparison.Ordinal))
            {
                Add(errors, "UNDECLARED_CATALOG_REVISION", "constellations", "Constellation graph declaration must match its bright-star catalog.");
            }

            var edges = new HashSet<UndirectedEdge>();
            for (var i = 0; i < catalog.Constellations.Edges.Count; i++)
            {
                var edge = catalog.Constellations.Edges[i];
                var path = $"constellations.edges[{i}]";
                ValidateStarIdEncoding(edge.First, $"{path}.first", errors);
                ValidateStarIdEncoding(edge.Second, $"{path}.second", errors);
                // Compared with StarId equality, so ids that differ only in schema version also
                // count as the same star.
                if (edge.First == edge.Second)
                {
                    Add(errors, "CONSTELLATION_SELF_EDGE", path, "A constellation edge cannot reference the same star twice.");
                }

                // A missing star on either end adds one error for the edge, not one error per end.
                if (!ids.Contains(edge.First) || !ids.Contains(edge.Second))
                {
                    Add(errors, "CONSTELLATION_MISSING_STAR", path, "Constellations may only reference stars declared by the catalog.");
                }

                // A->B and B->A hash and compare equal through UndirectedEdge, so an edge's
                // reverse also counts as a duplicate.
                if (!edges.Add(new UndirectedEdge(edge.First, edge.Second)))
                {
                    Add(errors, "CONSTELLATION_DUPLICATE_EDGE", path, "An undirected constellation edge is declared more than once.");
                }
            }

            return new SkyValidationResult(errors);
        }

        public static SkyValidationResult ValidateRevisionHistory(IEnumerable<BrightStarCatalog> catalogs)
        {
            var errors = new List<SkyValidationError>();
            // Maps each revision key to the projection of the first valid catalog seen with that
            // key.
            var seenRevisions = new Dictionary<CatalogRevisionKey, byte[]>();
            var index = 0;
            foreach (var catalog in catalogs)
            {
                var result = Validate(catalog);
                // Invalid catalogs add their own errors, whose paths carry no catalogs[index]
                // prefix, and stay out of the revision comparison; index still advances so later
                // paths point at the right position.
                if (!result.IsValid)
                {
                    errors.AddRange(result.Errors);
                    index++;
                    continue;
                }

                var key = new CatalogRevisionKey(
                    catalog.SourceVersion,
                    catalog.CatalogRevision,
                    catalog.ScopeKey);
                var projection = SkyCanonicalBinary.StarCatalogProjection(catalog);
                // A second catalog with the same key and identical bytes passes silently;
                // different bytes add an error, and the first projection stays stored.
                if (seenRevisions.TryGetValue(key, out var existing) &&
                    !existing.SequenceEqual(projection))
                {
                    Add(errors, "UNDECLARED_CATALOG_REVISION", $"catalogs[{index}].catalogRevision", "One catalog revision cannot identify different canonical star or topology content.");
                }
                else
                {
                    seenRevisions[key] = projection;
                }

                index++;
            }

            return new SkyValidationResult(errors);
        }

        private static void ValidateStarIdEncoding(StarId id, string path,
            List<SkyValidationError> errors)
        {
            // Both checks run independently, so one id can add two errors.
            if (id.SchemaVersion != 1)
            {
                Add(errors, "UNKNOWN_SCHEMA_VERSION", path, "Unsupported StarId serialization schema version.");
            }

            if (id.Namespace != StarNamespace.Local && id.Namespace != StarNamespace.Global)
            {
                Add(errors, "UNSUPPORTED_STAR_NAMESPACE", path, "StarId namespace must be LOCAL or GLOBAL.");
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison of the three declaration fields; ObjectKey and
        /// namespace play no part.
        /// </summary>
        private static bool MatchesDeclaration(StarId id, BrightStarCatalog catalog)
        {
            return string.Equals(id.SourceVersion, catalog.SourceVersion, StringComparison.Ordinal) &&
                   string.Equals(id.CatalogRevision, catalog.CatalogRevision, StringComparison.Ordinal) &&
                   string.Equals(id.ScopeKey, catalog.ScopeKey, StringComparison.Ordinal);
        }

        private static void Add(List<SkyValidationError> errors, string code, string path, string message)
        {
            errors.Add(new SkyValidationError(code, path, message));
        }

        /// <summary>
        /// Pair of star ids whose equality ignores order.
        /// </summary>
        private readonly struct UndirectedEdge : IEquatable<UndirectedEdge>
        {
            private readonly StarId _first;
            private readonly StarId _second;

            public UndirectedEdge(StarId first, StarId second)
            {
                _first = first;
                _second = second;
            }

            public bool Equals(UndirectedEdge other)
            {
                return (_first == other._first && _second == other._second) ||
                       (_first == other._second && _second == other._first);
            }

            public override bool Equals(object obj)
            {
                return obj is UndirectedEdge edge && Equals(edge);
            }

            public override int GetHashCode()
            {
                // XOR is symmetric, so (a, b) and (b, a) hash alike, matching Equals; an edge from
                // a star to itself hashes to zero.
                return _first.GetHashCode() ^ _second.GetHashCode();
            }
        }

        /// <summary>
        /// Dictionary key over the three catalog identity strings, with ordinal equality.
        /// </summary>
        private readonly struct CatalogRevisionKey : IEquatable<CatalogRevisionKey>
        {
            private readonly string _sourceVersion;
            private readonly string _catalogRevision;
            private readonly string _scopeKey;

            public CatalogRevisionKey(string sourceVersion, string catalogRevision,
                string scopeKey)
            {
                _sourceVersion = sourceVersion;
                _catalogRevision = catalogRevision;
                _scopeKey = scopeKey;
            }

            public bool Equals(CatalogRevisionKey other)
            {
                return string.Equals(_sourceVersion, other._sourceVersion,
                           StringComparison.Ordinal) &&
                       string.Equals(_catalogRevision, other._catalogRevision,
                           StringComparison.Ordinal) &&
                       string.Equals(_scopeKey, other._scopeKey, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is CatalogRevisionKey key && Equals(key);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    var hash = StringComparer.Ordinal.GetHashCode(_sourceVersion);
                    // Multiplying by 397 before each XOR makes field order count, so swapping the
                    // revision and scope values generally changes the hash.
                    hash = (hash * 397) ^
                           StringComparer.Ordinal.GetHashCode(_catalogRevision);
                    return (hash * 397) ^ StringComparer.Ordinal.GetHashCode(_scopeKey);
                }
            }
        }
    }
}
