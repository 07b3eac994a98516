/*
 * Builds an immutable catalog of ship profile packages from a parsed manifest tree and a
 * file-reading callback, then answers lookups by preset coordinates or by exact profile identity.
 * Load checks the manifest shape and reads each listed file. It verifies the file's SHA-256
 * against the manifest, parses the package in Qualification mode and files the entry into three
 * dictionaries that share the same Entry objects: current preset keys, five-part exact keys and
 * (profileId, profileRevision) keys. A schemaVersion 2 manifest also carries a history list; its
 * rows go into the exact and profile maps but not the current map. Entry.Definition is kept only
 * when Load runs with structureOnly, so DefinesHull and ValidateServiceDefinitions depend on that
 * mode, while the resolve methods re-parse the stored tree on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.PowerThermal.Flight
{
    using Math = System.Math;
    /// <summary>R-9c-5: каталог неизменяемых ship-профилей, принятый на границе.</summary>
    public sealed class F2ShipProfileCatalog
    {
        /// <summary>
        /// Manifests with this schemaVersion must carry a history list; version 1 is also accepted
        /// but must not have one.
        /// </summary>
        public const double SupportedSchemaVersion = 2;

        /// <summary>
        /// Top-level keys of a version 1 manifest; Closed refuses any key outside the set and any
        /// key in the set that is missing or null.
        /// </summary>
        private static readonly HashSet<string> ManifestFields = new HashSet<string>(new[] { "schemaVersion", "source", "entries" }, StringComparer.Ordinal);
        /// <summary>
        /// Version 2 key set: the same keys plus history, which is therefore mandatory at that
        /// version.
        /// </summary>
        private static readonly HashSet<string> ManifestV2Fields = new HashSet<string>(new[] { "schemaVersion", "source", "entries", "history" }, StringComparer.Ordinal);
        /// <summary>
        /// Keys of manifest.source; path must be present, but only packageVersion and commit are
        /// read.
        /// </summary>
        private static readonly HashSet<string> SourceFields = new HashSet<string>(new[] { "packageVersion", "commit", "path" }, StringComparer.Ordinal);
        /// <summary>
        /// Keys every entries or history row must have; all must be non-blank strings except
        /// presetRevision.
        /// </summary>
        private static readonly HashSet<string> EntryFields = new HashSet<string>(new[]
        {
            "presetId", "presetRevision", "hullId", "profileId", "profileRevision", "file", "sha256"
        }, StringComparer.Ordinal);

        /// <summary>
        /// One manifest row whose file passed the hash and package checks; the same instance can be
        /// referenced from all three lookup maps.
        /// </summary>
        private sealed class Entry
        {
            public string ProfileId;
            public string ProfileRevision;
            public string File;
            public string Sha256;
            /// <summary>
            /// True for rows from manifest.entries, false for rows from manifest.history.
            /// </summary>
            public bool IsCurrent;
            /// <summary>
            /// Parsed JSON tree of the package; the resolve methods parse it again for each request
            /// with the requested use.
            /// </summary>
            public object Raw;
            /// <summary>
            /// Private copy of the file bytes; ProfileBytes hands out clones so callers cannot
            /// alter it.
            /// </summary>
            public byte[] Bytes;
            /// <summary>
            /// Set only when Load ran with structureOnly; otherwise it stays null.
            /// </summary>
            public F2ShipProfilePackage Definition;
        }

        /// <summary>
        /// Current rows only, keyed by (presetId, presetRevision, hullId); Count reports the size
        /// of this map.
        /// </summary>
        private readonly Dictionary<(string, int, string), Entry> entries;
        /// <summary>
        /// Current and history rows, keyed by preset coordinates plus profileId and
        /// profileRevision.
        /// </summary>
        private readonly Dictionary<(string, int, string, string, string), Entry> exact;
        /// <summary>
        /// Current and history rows keyed by (profileId, profileRevision); Load refuses a repeat,
        /// so this map and exact always have the same count.
        /// </summary>
        private readonly Dictionary<(string, string), Entry> profiles;

        public string SourcePackageVersion { get; }
        public string SourceCommit { get; }
        public int Count => entries.Count;

        /// <summary>
        /// Lazily yields the governor settings of every stored profile, current and archived,
        /// parsing each package in Persistence mode again on each enumeration.
        /// </summary>
        internal IEnumerable<GovernorProfileV03> EnvironmentProfiles()
        {
            foreach (var entry in profiles.Values)
                yield return F2ShipProfilePackage.Parse(entry.Raw, F2ProfileUse.Persistence).Flight.GovernorUnsafe;
        }

        private F2ShipProfileCatalog(Dictionary<(string, int, string), Entry> entries,
            Dictionary<(string, int, string, string, string), Entry> exact,
            Dictionary<(string, string), Entry> profiles,
            string packageVersion, string commit)
        {
            this.entries = entries;
            this.exact = exact;
            this.profiles = profiles;
            SourcePackageVersion = packageVersion;
            SourceCommit = commit;
        }

        /// <summary>
        /// Builds the refusal but does not throw it; callers write throw Refuse(...).
        /// </summary>
        private static F2FlightRefusalException Refuse(string code, string message)
            => new F2FlightRefusalException(code, message);

        /// <summary>
        /// Checks that raw is a string-keyed object whose keys match fields exactly: an extra key,
        /// a missing key or a null value each refuse with INVALID_PROFILE, naming the dotted path.
        /// </summary>
        private static IDictionary<string, object> Closed(object raw, HashSet<string> fields, string path)
        {
            if (!(raw is IDictionary<string, object> obj))
                throw Refuse("INVALID_PROFILE", $"{path} обязан быть объектом");
            foreach (var key in obj.Keys)
                if (!fields.Contains(key))
                    throw Refuse("INVALID_PROFILE", $"неизвестное поле {path}.{key}");
            foreach (var key in fields)
                if (!obj.ContainsKey(key) || obj[key] == null)
                    throw Refuse("INVALID_PROFILE", $"{path}.{key} отсутствует");
            return obj;
        }

        /// <summary>
        /// Refuses any value that is not a string or is empty or whitespace only; it indexes o[key]
        /// directly, so the key must exist, which Closed guarantees for these callers.
        /// </summary>
        private static string Text(IDictionary<string, object> o, string key, string path)
        {
            if (!(o[key] is string s) || string.IsNullOrWhiteSpace(s))
                throw Refuse("INVALID_PROFILE", $"{path}.{key} обязан быть строкой");
            return s;
        }

        /// <summary>
        /// readFile maps a manifest file path to its bytes, or to null when the file is absent.
        /// structureOnly switches package checking from full Parse to ReadDefinition and makes each
        /// entry keep its Definition.
        /// </summary>
        public static F2ShipProfileCatalog Load(object manifestRaw, Func<string, byte[]> readFile,
            bool structureOnly = false)
        {
            if (readFile == null)
                throw new ArgumentNullException(nameof(readFile));
            // The key set depends on the version: only a numeric schemaVersion equal to 2 permits,
            // and requires, history. A version such as 3 passes Closed with the v1 set and is then
            // refused by the next check.
            bool archive = manifestRaw is IDictionary<string, object> archiveRaw
                && archiveRaw.TryGetValue("schemaVersion", out object pinnedVersion)
                && pinnedVersion is double && (double)pinnedVersion == SupportedSchemaVersion;
            var manifest = Closed(manifestRaw, archive ? ManifestV2Fields : ManifestFields, "manifest");
            if (!(manifest["schemaVersion"] is double version) || (version != 1 && version != SupportedSchemaVersion))
                throw Refuse("INVALID_PROFILE", "неподдерживаемая schemaVersion manifest");
            var source = Closed(manifest["source"], SourceFields, "manifest.source");
            if (!(manifest["entries"] is object[] rows) || rows.Length == 0)
                throw Refuse("INVALID_PROFILE", "manifest.entries обязан быть непустым списком");
            // result becomes the current-key map; exact and profiles collect both current and
            // history rows.
            var result = new Dictionary<(string, int, string), Entry>();
            var exact = new Dictionary<(string, int, string, string, string), Entry>();
            var profiles = new Dictionary<(string, string), Entry>();
            // Validates and files one list; current decides whether rows enter the preset-key map
            // and whether a repeated preset key is refused.
            void load(object[] rows, string prefix, bool current)
            {
                for (var index = 0; index < rows.Length; index++)
                {
                    string path = $"{prefix}[{index}]";
                    var row = Closed(rows[index], EntryFields, path);
                    double rawRevision;
                    // presetRevision arrives as a double and must be a whole number within
                    // 1..int.MaxValue, so 3.0 becomes key revision 3, while 2.5, 0 or 3e9 are
                    // refused.
                    if (!(row["presetRevision"] is double revision) || revision != Math.Truncate(revision)
                        || revision < 1 || revision > int.MaxValue)
                        throw Refuse("INVALID_PROFILE", $"{path}.presetRevision обязан быть целым ≥ 1");
                    rawRevision = revision;
                    var key = (Text(row, "presetId", path), (int)rawRevision, Text(row, "hullId", path));
                    // Only current rows must have unique preset keys; history rows may repeat a
                    // preset key, including a current one, and stay distinct through the profile
                    // identity in exact.
                    if (current && result.ContainsKey(key))
                        throw Refuse("INVALID_PROFILE", $"{path}: повтор ключа пресета");
                    // The manifest hash is lowercased so that it compares correctly with the
                    // lowercase hex from Sha256 whatever its original case.
                    var entry = new Entry
                    {
                        ProfileId = Text(row, "profileId", path),
                        ProfileRevision = Text(row, "profileRevision", path),
                        File = Text(row, "file", path),
                        Sha256 = Text(row, "sha256", path).ToLowerInvariant(),
                        IsCurrent = current
                    };
                    // The hash is checked before parsing, so a file whose bytes differ from the
                    // manifest is refused with PROFILE_HASH_MISMATCH and is never parsed.
                    byte[] bytes = readFile(entry.File);
                    if (bytes == null)
                        throw Refuse("UNKNOWN_PROFILE", $"{path}: файл пакета отсутствует ({entry.File})");
                    string actual = Sha256(bytes);
                    if (actual != entry.Sha256)
                        throw Refuse("PROFILE_HASH_MISMATCH", $"{path}: sha256 {actual} ≠ manifest {entry.Sha256}");
                    entry.Raw = F2JsonTree.Parse(ConfigUtf8.Decode(bytes, entry.File));
                    // Cloned so the catalog's copy does not depend on the array that readFile
                    // returned.
                    entry.Bytes = (byte[])bytes.Clone();
                    // Приём на границе проверяет пакет в режиме Qualification.
                    F2ShipProfilePackage definition;
                    try
                    {
                        definition = structureOnly
                            ? F2ShipProfilePackage.ReadDefinition(entry.Raw, F2ProfileUse.Qualification)
                            : F2ShipProfilePackage.Parse(entry.Raw, F2ProfileUse.Qualification);
                    }
                    catch (F2FlightRefusalException refusal)
                    {
                        // Rethrows with the same code but with the message prefixed by the row
                        // path and file name, so the refusal points at the manifest row.
                        throw Refuse(refusal.Code, $"{path}.file {entry.File}: {refusal.Message}");
                    }
                    if (structureOnly)
                        entry.Definition = definition;
                    // The package must declare the same identity as its manifest row; a row naming
                    // revision 2 whose file declares revision 3 is refused.
                    if (definition.ProfileId != entry.ProfileId || definition.Revision != entry.ProfileRevision)
                        throw Refuse("PROFILE_REVISION_MISMATCH",
                            $"{path}: пакет {definition.ProfileId}@{definition.Revision} ≠ manifest {entry.ProfileId}@{entry.ProfileRevision}");
                    // The package's hull must equal the row's hullId, which ties each profile to
                    // one hull.
                    if (definition.HullId != key.Item3)
                        throw Refuse("INVALID_PROFILE", $"{path}: корпус пакета {definition.HullId} ≠ {key.Item3}");
                    var profileKey = (entry.ProfileId, entry.ProfileRevision);
                    // Profile identity must be unique across current and history rows together, so
                    // no archived row may repeat a current profile.
                    if (profiles.ContainsKey(profileKey))
                        throw Refuse("INVALID_PROFILE", $"{path}: повтор exact identity профиля");
                    profiles[profileKey] = entry;
                    exact[(key.Item1, key.Item2, key.Item3, entry.ProfileId, entry.ProfileRevision)] = entry;
                    if (current)
                        result[key] = entry;
                }
            }
            // Current rows load first, so history rows are checked for identity clashes against
            // them.
            load(rows, "manifest.entries", current: true);
            if (archive)
            {
                // Closed has already ensured that history is present and non-null; here it must
                // also be a list, which may be empty.
                if (!(manifest["history"] is object[] history))
                    throw Refuse("INVALID_PROFILE", "manifest.history обязан быть списком");
                load(history, "manifest.history", current: false);
            }
            // The source strings are checked last, after every file has been read and verified.
            return new F2ShipProfileCatalog(result, exact, profiles,
                Text(source, "packageVersion", "manifest.source"),
                Text(source, "commit", "manifest.source"));
        }

        /// <summary>R-15.1c-2d layout API: профиль обязан принадлежать ровно пресету.</summary>
        public bool DefinesHull(string profileId, string revision, string hullId)
        {
            // Returns false when the identity is unknown, or when Definition is null because the
            // catalog was loaded without structureOnly.
            return profiles.TryGetValue((profileId, revision), out Entry entry)
                && string.Equals(entry.Definition?.HullId, hullId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Architect C2.1: мигрированный archive обязан включать весь entries[] v01
        /// дословно (те же coordinates, file path, sha256) и не содержать
        /// архивных записей сверх них.
        /// </summary>
        public void ValidateHistoryAgainst(F2ShipProfileCatalog archive)
        {
            // Each row of the older catalog must be current there and must appear here as a
            // history row under the same five-part key, with the same hash and its file moved
            // under history/; for example, a.json there must be history/a.json here.
            foreach (var pair in archive.exact)
            {
                if (!pair.Value.IsCurrent || !exact.TryGetValue(pair.Key, out var archived) || archived.IsCurrent)
                    throw Refuse("UNKNOWN_PROFILE",
                        $"В manifest.history нет архивного ключа {pair.Key}.");
                if (archived.File != "history/" + pair.Value.File || archived.Sha256 != pair.Value.Sha256)
                    throw Refuse("PROFILE_HASH_MISMATCH",
                        $"У архивного ключа {pair.Key} расходятся file или sha256: '{archived.File}' и '{pair.Value.File}'.");
            }
            // exact minus entries gives the number of history rows; 5 current rows and 3 history
            // rows give 8 - 5 = 3, which must equal the older catalog's row count, so no history
            // row is left without a partner.
            if (exact.Count - entries.Count != archive.exact.Count)
                throw Refuse("INVALID_PROFILE",
                    "В manifest.history есть записи без пары в history/manifest.json.");
        }

        /// <summary>
        /// Parses the JSON text and reads the package definition in Qualification mode; the result
        /// is discarded, and only a refusal matters.
        /// </summary>
        public static void ValidateProfileDefinition(string json)
            => F2ShipProfilePackage.ReadDefinition(F2JsonTree.Parse(json), F2ProfileUse.Qualification);

        public void ValidateServiceDefinitions(
            object raw,
            IEnumerable<StationAddress> stations,
            IEnumerable<FixedShipPreset> presets,
            F2ProfileUse use = F2ProfileUse.Qualification)
        {
            // Only presets with a positive StarterNumber are checked and passed on.
            var validatedPresets = presets.Where(preset => preset.StarterNumber > 0).ToArray();
            var staticProfiles = validatedPresets.Select(preset =>
            {
                // Looks up current rows only; a missing row or a null Definition (catalog not
                // loaded with structureOnly) refuses.
                if (!entries.TryGetValue((preset.Id, preset.Revision, preset.HullId), out var entry)
                    || entry.Definition == null)
                    throw Refuse("UNKNOWN_PROFILE", $"нет профиля пресета {preset.Id}");
                return F2ShipProfilePackage.ReadDefinition(entry.Raw, use);
            }).ToArray();
            // ToArray above has already run every preset lookup, so a missing profile refuses
            // before the service catalog is read. The delegate maps any stored identity, current
            // or archived, to its Definition, or to null.
            F2StationServiceCatalog.ParseDefinition(raw, use, new F2StationServiceCatalogContext(
                stations, validatedPresets.Select(preset => preset.HullId), staticProfiles,
                (id, revision) => profiles.TryGetValue((id, revision), out var entry) ? entry.Definition : null, null));
        }

        /// <summary>
        /// Resolves by current preset key only, so archived rows cannot be reached here.
        /// </summary>
        public F2ShipProfilePackage Resolve(string presetId, int presetRevision, string hullId, F2ProfileUse use)
        {
            if (!entries.TryGetValue((presetId, presetRevision, hullId), out var entry))
                throw Refuse("UNKNOWN_PROFILE",
                    $"нет профиля для {presetId}/{presetRevision} ({hullId})");
            // Parses afresh on each call with the requested use, so the checks tied to that use
            // run every time.
            return F2ShipProfilePackage.Parse(entry.Raw, use);
        }

        /// <summary>
        /// R-12.0j: identity destination-прибытия = exact (profileId, profileRevision),
        /// не вывод из (presetId, presetRevision, hullId) — G5 запрещает такой вывод.
        /// Пара обязана входить в currentExact или archivedExact, иначе refusal;
        /// пара, корпусно несогласная с пресетом, остаётся отвергнутой.
        /// </summary>
        public F2ShipProfilePackage ResolveExact(string presetId, int presetRevision, string hullId,
            string profileId, string revision, F2ProfileUse use)
        {
            // Requires an exact five-part match over current and history rows, so a valid profile
            // filed under a different preset or hull is refused.
            if (!exact.TryGetValue((presetId, presetRevision, hullId, profileId, revision), out var entry))
                throw Refuse("UNKNOWN_PROFILE",
                    $"нет exact профиля {profileId}@{revision} для {presetId}/{presetRevision} ({hullId})");
            return F2ShipProfilePackage.Parse(entry.Raw, use);
        }

        /// <summary>R-15e: живой FSD ищет консолидированную identity без legacy-гипотезы пресета.</summary>
        public F2ShipProfilePackage ResolveExact(string profileId, string revision, F2ProfileUse use)
        {
            // Looks up by profile identity alone, across current and history rows.
            if (!profiles.TryGetValue((profileId, revision), out var entry))
                throw Refuse("UNKNOWN_PROFILE", $"нет exact профиля {profileId}@{revision}");
            return F2ShipProfilePackage.Parse(entry.Raw, use);
        }

        public byte[] ProfileBytes(string profileId, string revision)
        {
            if (!profiles.TryGetValue((profileId, revision), out var entry))
                throw Refuse("UNKNOWN_PROFILE", $"нет exact профиля {profileId}@{revision}");
            // Returns a copy, so changes made by the caller do not reach the stored bytes.
            return (byte[])entry.Bytes.Clone();
        }

        public static string Sha256(byte[] bytes)
        {
            using var sha = SHA256.Create();
            // Produces lowercase hexadecimal with two characters per byte, giving 64 characters
            // for the 32-byte digest.
            return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }
    }

}
