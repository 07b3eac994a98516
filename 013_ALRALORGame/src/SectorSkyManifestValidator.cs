/*
 * Checks the sky manifest entries for sectors 1–4 and returns every problem as a readable string
 * instead of throwing, so one run reports all issues. Validate walks the entries in order and
 * applies common field and GUID checks. It then branches: generated entries go through
 * CheckGenerated, whose bake record CheckBraraRo reuses, while all other entries go through
 * CheckAgainstCredits. Disk GUID and bake checks run only when the caller supplies the matching
 * resolver delegates. After the loop, one issue is added for each required sector that has no
 * entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ALRALOR.UI.Menu;

namespace ALRALOR.Game
{
    /// <summary>
    /// Проверки манифеста неба секторов. Validate принимает уже прочитанные
    /// записи и сверяет их с разделом Credits, с GUID файлов на диске и с
    /// записями bake, если для них переданы resolver'ы.
    /// </summary>
    public static class SectorSkyManifestValidator
    {
        /// <summary>Номера секторов, для которых обязан быть вход манифеста: 1–4.</summary>
        public static readonly int[] RequiredSectorIds = { 1, 2, 3, 4 };

        /// <summary>
        /// Exactly 32 lowercase hex characters; an uppercase digit such as 'A' fails because the
        /// pattern is case-sensitive.
        /// </summary>
        private static readonly Regex GuidPattern =
            new Regex("^[0-9a-f]{32}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The pattern is anchored only at the end, so any directory prefix is allowed. The
        /// captured group becomes the set name, and Nebula_123_Cubemap.exr does not match because
        /// exactly two digits must come before '_Cubemap'.
        /// </summary>
        private static readonly Regex NebulaNamePattern =
            new Regex("(Nebula_\\d{2})_Cubemap\\.exr$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Same rule as the GUID pattern, but 64 characters long.
        /// </summary>
        private static readonly Regex BakeKeyPattern =
            new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Joined with the set name to form the Credits entry name; the comparison is ordinal, so
        /// the dash character must match exactly.
        /// </summary>
        private const string CreditsNamePrefix = "Nebula Skyboxes — ";

        /// <summary>
        /// Текст уведомления: имя, строка издателя и строка лицензии,
        /// разделённые переводами строк.
        /// </summary>
        public static string NoticeText(AttributionEntry credit)
        {
            // CheckAgainstCredits compares a manifest notice to this string ordinally, so the
            // notice must use bare \n breaks and these three parts in this order.
            return credit.Name + "\n" + credit.Publisher + "\n" + credit.License;
        }

        /// <summary>
        /// Ищет запись Credits, описывающую набор: «Nebula Skyboxes — &lt;имя&gt;».
        /// </summary>
        public static AttributionEntry FindCreditsEntry(string nebulaName)
        {
            string creditsName = CreditsNamePrefix + nebulaName;
            // Searches sections and entries in catalog order and returns the first exact name
            // match; null means no entry has that name.
            foreach (CreditsSection section in CreditsCatalog.Sections)
                foreach (AttributionEntry entry in section.Entries)
                    if (string.Equals(entry.Name, creditsName, StringComparison.Ordinal))
                        return entry;
            return null;
        }

        /// <summary>Имя набора по пути: «...Nebula_05_Cubemap.exr» → «Nebula_05».</summary>
        public static string NebulaNameFromAssetPath(string assetPath)
        {
            if (string.IsNullOrEmpty(assetPath))
                return string.Empty;
            // Backslashes become forward slashes first, so Windows-style paths match the same way;
            // a failed match returns an empty string, not null.
            Match match = NebulaNamePattern.Match(assetPath.Replace('\\', '/'));
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Полная сверка записей манифеста. Возвращает обнаруженные расхождения.
        /// guidResolver по пути возвращает GUID из .meta, пустая строка — файла
        /// нет; без resolver'а сверка с диском пропускается.
        /// bakeRecordResolver по записи возвращает запись bake
        /// (GeneratedSkyBakeRecord) или null, если её нет; без resolver'а сверка
        /// с записями bake пропускается.
        /// </summary>
        public static List<string> Validate(
            IReadOnlyList<SectorSkyManifest.Entry> entries,
            Func<string, string> guidResolver = null,
            Func<SectorSkyManifest.Entry, GeneratedSkyBakeRecord> bakeRecordResolver = null)
        {
            // The short overload never requires the brararo, so callers that need it must pass
            // true explicitly.
            return Validate(entries, guidResolver, bakeRecordResolver, false);
        }

        /// <summary>
        /// Сверка манифеста. При requireBraraRo запись сгенерированного
        /// сектора обязана нести доставленное небо на скорости; иначе эта
        /// сверка пропускается.
        /// </summary>
        public static List<string> Validate(
            IReadOnlyList<SectorSkyManifest.Entry> entries,
            Func<string, string> guidResolver,
            Func<SectorSkyManifest.Entry, GeneratedSkyBakeRecord> bakeRecordResolver,
            bool requireBraraRo)
        {
            var issues = new List<string>();

            // Tracks the sectors seen so far. When HashSet.Add returns false the entry is a
            // repeat, but it is still checked in full, so its other problems are reported too.
            var entryBySector = new HashSet<int>();
            // A null list yields no per-entry issues, only the four missing-sector issues added
            // after the loop.
            if (entries != null)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    SectorSkyManifest.Entry entry = entries[i];
                    string who = string.Format("sky manifest, sector {0}", entry.SectorId);

                    if (!entryBySector.Add(entry.SectorId))
                        issues.Add(who + ": entry is repeated");

                    // An out-of-range sector still goes through the remaining checks; the helpers
                    // stop their identity checks when SectorSkyIdentity.SectorKey returns an empty
                    // key.
                    if (Array.IndexOf(RequiredSectorIds, entry.SectorId) < 0)
                        issues.Add(who + ": sector is outside combat sectors 1-4");

                    bool isGenerated =
                        entry.Provenance == SectorSkyManifest.SkyProvenance.Generated;
                    // Any provenance other than Generated takes the purchased branch below, so an
                    // unknown value is also checked for license, proof, notice and Credits. The
                    // value is printed through an int cast.
                    if (!isGenerated && entry.Provenance != SectorSkyManifest.SkyProvenance.Purchased)
                        issues.Add(string.Format("{0}: unknown provenance {1}",
                            who, (int)entry.Provenance));

                    RequireText(issues, who, "asset (path)", entry.AssetPath);
                    RequireText(issues, who, "source", entry.Source);
                    // Generated entries need bake metadata instead of license, proof and notice,
                    // which only the other branch requires.
                    if (isGenerated)
                    {
                        GeneratedSkyBakeRecord bake;
                        // The bake record found here is passed on to the brararo check so the
                        // resolver is called only once per entry.
                        CheckGenerated(issues, who, entry, bakeRecordResolver, out bake);
                        if (requireBraraRo)
                            CheckBraraRo(issues, who, entry, bake, bakeRecordResolver != null,
                                guidResolver);
                    }
                    else
                    {
                        RequireText(issues, who, "license", entry.License);
                        RequireText(issues, who, "proof", entry.Proof);
                        RequireText(issues, who, "notice", entry.Notice);
                    }

                    // This checks the format only; when a resolver is given, the GUID is then
                    // compared with the file on disk.
                    if (string.IsNullOrWhiteSpace(entry.AssetGuid))
                        issues.Add(who + ": empty field 'asset (GUID)'");
                    else if (!GuidPattern.IsMatch(entry.AssetGuid))
                        issues.Add(who + ": 'asset (GUID)' is not 32 lowercase hex characters");

                    if (guidResolver != null && !string.IsNullOrWhiteSpace(entry.AssetPath))
                    {
                        // A null from the resolver counts as an empty string, meaning the file is
                        // missing; otherwise the GUID on disk must equal the manifest's exactly.
                        string resolved = guidResolver(entry.AssetPath) ?? string.Empty;
                        if (resolved.Length == 0)
                            issues.Add(who + ": no asset at path '" + entry.AssetPath + "'");
                        else if (!string.Equals(resolved, entry.AssetGuid, StringComparison.Ordinal))
                            issues.Add(who + ": GUID '" + entry.AssetGuid
                                + "' differs from file '" + entry.AssetPath + "' (" + resolved + ")");
                    }

                    if (!isGenerated)
                        CheckAgainstCredits(issues, who, entry);
                }
            }

            // Runs even when entries is null, so a manifest with sectors 1, 2 and 4 gets exactly
            // one issue here, for sector 3.
            foreach (int required in RequiredSectorIds)
            {
                if (!entryBySector.Contains(required))
                    issues.Add(string.Format("sky manifest: no entry for sector {0}", required));
            }

            // An empty list means the manifest passed every check that was enabled.
            return issues;
        }

        private static void RequireText(List<string> issues, string who, string field, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                issues.Add(who + ": empty field '" + field + "'");
        }

        // Запись сгенерированного набора: обязательные поля, идентичность
        // сектора (ключ, путь, GUID, рецепт, профиль вывода) и, если задан
        // bakeRecordResolver, совпадение с записью bake.
        private static void CheckGenerated(List<string> issues, string who,
            SectorSkyManifest.Entry e, Func<SectorSkyManifest.Entry, GeneratedSkyBakeRecord> bakeRecordResolver,
            out GeneratedSkyBakeRecord bake)
        {
            // Assigned first so that the out value is null on every early return, which
            // CheckBraraRo treats as nothing to compare.
            bake = null;
            RequireText(issues, who, "sector key", e.SectorKey);
            RequireText(issues, who, "generator version", e.GeneratorVersion);
            RequireText(issues, who, "bake key", e.BakeKey);
            RequireText(issues, who, "recipe", e.Recipe);
            RequireText(issues, who, "output profile", e.OutputProfile);
            RequireText(issues, who, "bake environment", e.BakeEnvironment);
            // A zero or negative face size is reported with the same wording as an empty text
            // field.
            if (e.FaceSize <= 0)
                issues.Add(who + ": empty field 'face size'");

            string key = SectorSkyIdentity.SectorKey(e.SectorId);
            if (key.Length == 0)
                return; // Сектор вне 1-4 — проблема выше.

            if (!string.IsNullOrWhiteSpace(e.SectorKey)
                && !string.Equals(e.SectorKey, key, StringComparison.Ordinal))
                issues.Add(who + ": sector key '" + e.SectorKey + "' is not '" + key + "'");

            string path = SectorSkyIdentity.GeneratedAssetPath(key);
            string normalizedPath = (e.AssetPath ?? string.Empty).Replace('\\', '/');
            // An empty path is left to the RequireText issue from Validate. A non-empty path must
            // equal the generated path exactly after slash normalisation.
            if (normalizedPath.Length > 0
                && !string.Equals(normalizedPath, path, StringComparison.Ordinal))
            {
                // If the wrong path looks like a purchased Nebula_NN cubemap, the message names
                // that set; otherwise it quotes the path.
                string purchasedCandidate = NebulaNameFromAssetPath(normalizedPath);
                issues.Add(purchasedCandidate.Length > 0
                    ? who + ": identity check failed — purchased sky " + purchasedCandidate
                        + " stands in place of the generated sky '" + path + "'"
                    : who + ": identity check failed — '" + normalizedPath
                        + "' is not the generated sky '" + path + "'");
            }

            // The expected GUID is computed from the sector key, so a manifest GUID that is
            // well-formed but belongs to another asset still fails here.
            string guid = SectorSkyIdentity.GeneratedGuid("nachalo", key);
            if (!string.IsNullOrWhiteSpace(e.AssetGuid)
                && !string.Equals(e.AssetGuid, guid, StringComparison.Ordinal))
                issues.Add(who + ": identity check failed — GUID '" + e.AssetGuid
                    + "' is not the generated sky GUID of the sector (" + guid + ")");

            // Generated entries must use the output profile BakeMasterHdr. A blank value has
            // already been reported above and is not reported a second time.
            if (!string.IsNullOrWhiteSpace(e.OutputProfile)
                && !string.Equals(e.OutputProfile, "BakeMasterHdr", StringComparison.Ordinal))
                issues.Add(who + ": output profile '" + e.OutputProfile
                    + "' is not 'BakeMasterHdr'");

            if (!string.IsNullOrWhiteSpace(e.BakeKey) && !BakeKeyPattern.IsMatch(e.BakeKey))
                issues.Add(who + ": 'bake key' is not 64 lowercase hex characters");

            string recipePath = SectorSkyIdentity.RecipePath(key);
            // The recipe is slash-normalised before the ordinal comparison, so a recipe written
            // with backslashes still matches.
            if (!string.IsNullOrWhiteSpace(e.Recipe)
                && !string.Equals(e.Recipe.Replace('\\', '/'), recipePath, StringComparison.Ordinal))
                issues.Add(who + ": recipe '" + e.Recipe + "' is not '" + recipePath + "'");

            // Without a resolver, or with an empty path, the bake comparison is skipped and bake
            // stays null, which also disables the brararo check.
            if (bakeRecordResolver == null || normalizedPath.Length == 0)
                return;
            // From here each field of the bake record is compared separately, so one stale bake
            // can produce several issues at once.
            bake = bakeRecordResolver(e);
            if (bake == null)
            {
                issues.Add(who + ": no bake record next to '" + normalizedPath
                    + "' — run tools/SkyBake/bake-start-region.py");
                return;
            }
            if (!string.Equals(bake.SectorKey, key, StringComparison.Ordinal))
                issues.Add(who + ": identity check failed — bake record is of sector '"
                    + bake.SectorKey + "'");
            if (!string.Equals(bake.InputHash, e.BakeKey, StringComparison.Ordinal))
                issues.Add(who + ": sky is baked with BakeKey '" + bake.InputHash
                    + "', manifest says '" + e.BakeKey + "'");
            if (!string.Equals(bake.GeneratorVersion, e.GeneratorVersion, StringComparison.Ordinal))
                issues.Add(who + ": sky is baked by generator '" + bake.GeneratorVersion
                    + "', manifest says '" + e.GeneratorVersion + "'");
            if (!string.Equals(bake.OutputProfile, e.OutputProfile, StringComparison.Ordinal))
                issues.Add(who + ": sky is baked with output profile '" + bake.OutputProfile
                    + "', manifest says '" + e.OutputProfile + "'");
            if (bake.FaceSize != e.FaceSize)
                issues.Add(string.Format(
                    "{0}: sky is baked with face size {1}, manifest says {2}",
                    who, bake.FaceSize, e.FaceSize));
            if (!string.Equals(bake.BakeEnvironmentFingerprint, e.BakeEnvironment, StringComparison.Ordinal))
                issues.Add(who + ": sky is baked in environment '" + bake.BakeEnvironmentFingerprint
                    + "', manifest says '" + e.BakeEnvironment + "'");
            // Only file names are compared, because Path.GetFileName drops the directories of the
            // normalised path.
            if (!string.Equals(bake.BackgroundFile, Path.GetFileName(normalizedPath), StringComparison.Ordinal))
                issues.Add(who + ": identity check failed — bake produced '"
                    + bake.BackgroundFile + "', not '" + Path.GetFileName(normalizedPath) + "'");
            if (!bake.BackgroundMatchesBake)
                issues.Add(who + ": identity check failed — sky file differs from the baked one (replaced or damaged); run tools/SkyBake/bake-start-region.py");
            if (!bake.RecipeMatchesBake)
                issues.Add(who + ": recipe changed after the bake — run tools/SkyBake/bake-start-region.py");
            string objectsFile = Path.GetFileName(SectorSkyIdentity.GeneratedObjectsPath(key));
            // The three outcomes exclude each other: a missing objects file name, a different
            // name, or the right name with a content flag that says it differs.
            if (string.IsNullOrEmpty(bake.ObjectsFile))
                issues.Add(who + ": no sector objects data in the bake record — run the objects bake (tools/SkyBake)");
            else if (!string.Equals(bake.ObjectsFile, objectsFile, StringComparison.Ordinal))
                issues.Add(who + ": identity check failed — sector objects data is '"
                    + bake.ObjectsFile + "', expected '" + objectsFile + "'");
            else if (!bake.ObjectsMatchesBake)
                issues.Add(who + ": identity check failed — sector objects data differs from the baked one (replaced, damaged or missing); run the objects bake (tools/SkyBake)");
        }

        // Небо на скорости: доставленное состояние в записи bake, формат и
        // версия данных доставки, профиль, файлы данных и плоскостей 0–3 и
        // стабильные GUID их ассетов.
        private static void CheckBraraRo(List<string> issues, string who,
            SectorSkyManifest.Entry e, GeneratedSkyBakeRecord bake, bool diskChecked,
            Func<string, string> guidResolver)
        {
            string key = SectorSkyIdentity.SectorKey(e.SectorId);
            // Returns with no issues when the sector has no key, when no bake resolver was given
            // (diskChecked comes from bakeRecordResolver != null), or when CheckGenerated found no
            // bake record.
            if (key.Length == 0 || !diskChecked || bake == null)
                return; // Сектор вне 1-4 — проблема выше. Без записи bake сверять нечем.

            // A false delivered flag is reported but the checks go on; a wrong delivery format
            // below ends the method, so none of the file or GUID checks run.
            if (!bake.SpeedDelivered)
                issues.Add(who + ": brararo is not delivered (speedData.deliveredToClients"
                    + " is not true) — run tools/SkyBake/deliver-speed.py");
            if (!string.Equals(bake.SpeedDeliveryFormat, "u2.sky.speed-delivery.v1", StringComparison.Ordinal))
            {
                issues.Add(who + ": no brararo delivery in the bake record (speedData.delivery)"
                    + " — run tools/SkyBake/deliver-speed.py");
                return;
            }
            // The bake's data version and the delivery's data version must both equal this value;
            // one issue covers either mismatch and quotes both.
            string expectedVersion = "sky-speed-spectral-v6-cs-2";
            if (!string.Equals(bake.SpeedDataVersion, expectedVersion, StringComparison.Ordinal)
                || !string.Equals(bake.SpeedDeliveryDataVersion, expectedVersion, StringComparison.Ordinal))
                issues.Add(who + ": brararo data version '"
                    + bake.SpeedDeliveryDataVersion + "' (bake '" + bake.SpeedDataVersion
                    + "'), the client reads '" + expectedVersion
                    + "' — run tools/SkyBake/deliver-speed.py");
            if (!string.Equals(bake.SpeedDeliveryProfile, "H1", StringComparison.Ordinal))
                issues.Add(who + ": brararo profile '" + bake.SpeedDeliveryProfile
                    + "', expected 'H1'");
            // A name mismatch and a content mismatch exclude each other; the GUID check after them
            // runs in either case.
            string dataName = ALRALOR.Shared.Sky.V5.Generation.BraraRoDelivery.DataFileName(key);
            if (!string.Equals(bake.SpeedDataFile, dataName, StringComparison.Ordinal))
                issues.Add(who + ": identity check failed — brararo data is '"
                    + bake.SpeedDataFile + "', expected '" + dataName + "'");
            else if (!bake.SpeedDataMatchesBake)
                issues.Add(who + ": identity check failed — brararo data differs from"
                    + " the delivered one (replaced, damaged, missing or made from"
                    + " another speed12) — run tools/SkyBake/deliver-speed.py");
            CheckSpeedGuid(issues, who, key, SectorSkyIdentity.GeneratedSpeedDataPath(key),
                dataName, guidResolver);
            for (int f = 0; f < 4; f++)
            {
                string planeName = ALRALOR.Shared.Sky.V5.Generation.BraraRoDelivery.PlaneFileName(key, f);
                // Missing array slots read as empty strings, so a record that lists only two plane
                // files gets mismatch issues for planes 2 and 3.
                string recorded = f < bake.SpeedPlaneFiles.Length ? bake.SpeedPlaneFiles[f] : string.Empty;
                if (!string.Equals(recorded, planeName, StringComparison.Ordinal))
                    issues.Add(string.Format("{0}: identity check failed — brararo plane {1} is '{2}', expected '{3}'",
                        who, f, recorded, planeName));
                else if (f >= bake.SpeedPlanesMatchBake.Length || !bake.SpeedPlanesMatchBake[f])
                    issues.Add(who + ": identity check failed — brararo plane '" + planeName
                        + "' differs from the delivered one (replaced, damaged or missing)"
                        + " — run tools/SkyBake/deliver-speed.py");
                // A plane whose match flag lies past the end of a shorter array counts as
                // differing, and each plane's asset GUID is checked whatever its file checks
                // found.
                CheckSpeedGuid(issues, who, key, SectorSkyIdentity.GeneratedSpeedPlanePath(key, f),
                    planeName, guidResolver);
            }
        }

        private static void CheckSpeedGuid(List<string> issues, string who, string key,
            string assetPath, string fileName, Func<string, string> guidResolver)
        {
            // With no resolver there is no way to read GUIDs, so this check is skipped without an
            // issue.
            if (guidResolver == null)
                return;
            string guid = guidResolver(assetPath) ?? string.Empty;
            // The expected GUID is computed from the sector key and the file name, so every data
            // and plane asset has its own fixed GUID.
            string expected = SectorSkyIdentity.GeneratedSpeedGuid("nachalo", key, fileName);
            if (guid.Length == 0)
                issues.Add(who + ": no brararo asset at '" + assetPath
                    + "' — run tools/SkyBake/deliver-speed.py");
            else if (!string.Equals(guid, expected, StringComparison.Ordinal))
                issues.Add(who + ": brararo asset '" + assetPath + "' has GUID " + guid
                    + ", expected the stable GUID " + expected
                    + " (its .meta is not the delivered one)");
        }

        // Сверка записи купленного неба со строкой Credits: имя набора из
        // пути, уведомление и лицензия.
        private static void CheckAgainstCredits(List<string> issues, string who,
            SectorSkyManifest.Entry e)
        {
            if (string.IsNullOrWhiteSpace(e.AssetPath))
                return; // Пустой путь — проблема Validate, сверки нет.

            // Purchased entries are tied to Credits through the Nebula_NN name in their path; a
            // path without that name cannot be matched and ends the check.
            string nebulaName = NebulaNameFromAssetPath(e.AssetPath);
            if (nebulaName.Length == 0)
            {
                issues.Add(who + ": cannot tell the sky from path '" + e.AssetPath
                    + "' (expected Nebula_NN_Cubemap.exr)");
                return;
            }

            // Once a Credits entry is found, the notice and license are compared to it. For
            // example, if its license line reads 'CC BY 4.0', a manifest license 'CC BY' passes
            // the ordinal substring check, while 'cc by' fails.
            AttributionEntry credit = FindCreditsEntry(nebulaName);
            if (credit == null)
            {
                issues.Add(who + ": no entry '" + CreditsNamePrefix + nebulaName
                    + "' in Credits");
                return;
            }

            // Пустое уведомление не сверяется, заполненное обязано совпасть.
            if (!string.IsNullOrWhiteSpace(e.Notice)
                && !string.Equals(e.Notice, NoticeText(credit), StringComparison.Ordinal))
                issues.Add(who + ": notice text differs from Credits for " + nebulaName);

            // license — подстрочная сверка со строкой лицензии в Credits.
            if (!string.IsNullOrWhiteSpace(e.License)
                && credit.License.IndexOf(e.License, StringComparison.Ordinal) < 0)
                issues.Add(who + ": license '" + e.License
                    + "' is not part of the Credits license line for " + nebulaName);
        }
    }
}
