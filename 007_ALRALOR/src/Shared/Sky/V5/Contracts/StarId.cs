/*
 * Value-type identity for a catalog star, compared and hashed by namespace plus four ordinal
 * strings.
 */
using System;

namespace ALRALOR.Shared.Sky.V5.Contracts
{
    /// <summary>
    /// Canonical semantic identity of a catalog star.
    /// </summary>
    public readonly struct StarId : IEquatable<StarId>
    {
        public int SchemaVersion { get; }
        public StarNamespace Namespace { get; }
        public string SourceVersion { get; }
        public string CatalogRevision { get; }
        public string ScopeKey { get; }
        public string ObjectKey { get; }

        public StarId(int schemaVersion, StarNamespace starNamespace, string sourceVersion,
            string catalogRevision, string scopeKey, string objectKey)
        {
            SchemaVersion = schemaVersion;
            Namespace = starNamespace;
            // Null arguments become empty strings, so a constructed id never holds null in these
            // fields.
            SourceVersion = sourceVersion ?? string.Empty;
            CatalogRevision = catalogRevision ?? string.Empty;
            ScopeKey = scopeKey ?? string.Empty;
            ObjectKey = objectKey ?? string.Empty;
        }

        /// <summary>
        /// SchemaVersion is not compared, so ids that differ only in schema version are equal and
        /// hash alike.
        /// </summary>
        public bool Equals(StarId other)
        {
            return Namespace == other.Namespace &&
                   string.Equals(SourceVersion, other.SourceVersion, StringComparison.Ordinal) &&
                   string.Equals(CatalogRevision, other.CatalogRevision, StringComparison.Ordinal) &&
                   string.Equals(ScopeKey, other.ScopeKey, StringComparison.Ordinal) &&
                   string.Equals(ObjectKey, other.ObjectKey, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is StarId id && Equals(id);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Seeds with the namespace value and folds in each string by multiplying by 397
                // and XORing; unchecked lets overflow wrap. The ?? guards cover default(StarId),
                // whose strings are null.
                var hash = (int)Namespace;
                hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(SourceVersion ?? string.Empty);
                hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(CatalogRevision ?? string.Empty);
                hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(ScopeKey ?? string.Empty);
                return (hash * 397) ^ StringComparer.Ordinal.GetHashCode(ObjectKey ?? string.Empty);
            }
        }

        /// <summary>
        /// Both operators forward to Equals, so == follows the same ordinal rule that ignores
        /// schema version.
        /// </summary>
        public static bool operator ==(StarId left, StarId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(StarId left, StarId right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            // Joins the fields with colons and leaves out SchemaVersion; SkyCatalogValidator uses
            // this text in its duplicate-star message.
            return $"{Namespace}:{SourceVersion}:{CatalogRevision}:{ScopeKey}:{ObjectKey}";
        }
    }
}
