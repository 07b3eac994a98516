/*
 * Copies a player's controls settings and save from older data folders into the current data root
 * without overwriting anything already there. LegacyRootCandidates builds the list of folders to
 * search for a platform. Run then handles the controls part before the save part, each through
 * RunPart, which either skips with a reason or copies one directory tree into the current root. A
 * marker file per part, written only after a successful copy, stops that copy from running again
 * on later launches. Each part's outcome is returned as a LegacyDataCopyResult, and both are
 * gathered in a LegacyDataCopyReport that callers can log.
 */
namespace ALRALOR.Network.Personal
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using IOFile = System.IO.File;

    internal static class LegacyDataPathMigration
    {
        internal const string LegacyCompanyName = "U2";
        internal const string LegacyProductName = "Universe Unlimited — антистрессовый космосим";
        /// <summary>
        /// Built by concatenating a run of fifty hyphens, which is not a constant expression, so
        /// this is a static readonly field rather than a const. It names the last macOS candidate
        /// folder.
        /// </summary>
        internal static readonly string LegacyMacBundleIdentifier =
            "com.U2.Universe-Unlimited" + new string('-', 50);
        internal const string PersonalDirectoryName = "PersonalWorld";
        internal const string StateFileName = "world-state.json";
        internal const string UserSettingsDirectoryName = "UserSettings";
        internal const string ControlsFileName = "Controls.json";
        /// <summary>
        /// Marker files are written directly in the current root, one per part, not inside the
        /// part's directory.
        /// </summary>
        internal const string SaveMarkerFileName = "legacy-save-copy.done";
        internal const string ControlsMarkerFileName = "legacy-controls-copy.done";
        /// <summary>
        /// Appended to a target path while its copy is in progress. The temporary file is renamed
        /// onto the target only once it is fully written.
        /// </summary>
        private const string CopyTemporarySuffix = ".legacy-copy.tmp";

        /// <summary>
        /// Describes one copy unit: the directory under a data root, the key file inside it whose
        /// presence means the data exists, and the marker that records a finished copy. Name
        /// appears only in results and log lines.
        /// </summary>
        private sealed class CopyPart
        {
            public CopyPart(
                string name,
                string directoryName,
                string keyFileName,
                string markerFileName)
            {
                this.Name = name;
                this.DirectoryName = directoryName;
                this.KeyFileName = keyFileName;
                this.MarkerFileName = markerFileName;
            }

            public string Name { get; }
            public string DirectoryName { get; }
            public string KeyFileName { get; }
            public string MarkerFileName { get; }
        }

        /// <summary>
        /// Run handles ControlsPart before SavePart, and each is copied, skipped or failed on its
        /// own.
        /// </summary>
        private static readonly CopyPart ControlsPart = new CopyPart(
            "controls settings",
            UserSettingsDirectoryName,
            ControlsFileName,
            ControlsMarkerFileName);
        private static readonly CopyPart SavePart = new CopyPart(
            "save",
            PersonalDirectoryName,
            StateFileName,
            SaveMarkerFileName);

        /// <summary>
        /// Mutable counters shared by CopyTree and the final key-file copy of one part, so a
        /// failure midway still reports how many files were copied before it.
        /// </summary>
        private sealed class CopyTally
        {
            public int Copied;
            public int Kept;
        }

        /// <summary>
        /// Returns candidate legacy roots in the order RunPart searches them, so an earlier entry
        /// wins when several hold data. On Windows and Linux the list is derived from currentRoot.
        /// With "/d/Co/Game", companyRoot is "/d/Co" and companiesRoot is "/d", giving
        /// "/d/&lt;LegacyCompanyName&gt;/&lt;LegacyProductName&gt;" first and
        /// "/d/Co/&lt;LegacyProductName&gt;" second. On macOS the three paths sit under the user's
        /// Library/Application Support. Any other platform gets an empty list.
        /// </summary>
        internal static IReadOnlyList<string> LegacyRootCandidates(
            LegacyDataPlatform platform,
            string currentRoot,
            string userHome)
        {
            switch (platform)
            {
                case LegacyDataPlatform.Windows:
                case LegacyDataPlatform.Linux:
                    {
                        // Trailing separators are trimmed so GetDirectoryName returns the parent
                        // of the product folder, not the folder itself. For example,
                        // "/data/ALRALOR/New/" gives "/data/ALRALOR".
                        var normalizedCurrent = System.IO.Path.GetFullPath(currentRoot).TrimEnd(
                            System.IO.Path.DirectorySeparatorChar,
                            System.IO.Path.AltDirectorySeparatorChar);
                        var companyRoot = System.IO.Path.GetDirectoryName(normalizedCurrent);
                        // Without a parent folder there is nothing to derive a legacy path from,
                        // so the list is empty.
                        if (string.IsNullOrEmpty(companyRoot))
                        {
                            return Array.Empty<string>();
                        }

                        var candidates = new List<string>();
                        var companiesRoot = System.IO.Path.GetDirectoryName(companyRoot);
                        // Without a grandparent the company-level candidate is dropped, and the
                        // sibling product folder under companyRoot becomes the only entry.
                        if (!string.IsNullOrEmpty(companiesRoot))
                        {
                            candidates.Add(System.IO.Path.Combine(
                                companiesRoot,
                                LegacyCompanyName,
                                LegacyProductName));
                        }

                        candidates.Add(System.IO.Path.Combine(companyRoot, LegacyProductName));
                        return candidates;
                    }

                case LegacyDataPlatform.MacOS:
                    {
                        // userHome is needed only here. A blank value gives no candidates, instead
                        // of paths relative to the working directory.
                        if (string.IsNullOrWhiteSpace(userHome))
                        {
                            return Array.Empty<string>();
                        }

                        var support = System.IO.Path.Combine(
                            userHome,
                            "Library",
                            "Application Support");
                        return new[]
                        {
                            System.IO.Path.Combine(support, LegacyCompanyName, LegacyProductName),
                            System.IO.Path.Combine(
                                support,
                                "unity." + LegacyCompanyName + "." + LegacyProductName),
                            System.IO.Path.Combine(support, LegacyMacBundleIdentifier),
                        };
                    }

                default:
                    return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Resolves currentRoot to a full path once, so every marker, key-file and target path, and
        /// the SamePath checks against candidates, use the same form. RunPart catches errors from
        /// its copy phase and reports them as Failed, so a failed controls copy does not stop the
        /// save part from running.
        /// </summary>
        internal static LegacyDataCopyReport Run(
            string currentRoot,
            IReadOnlyList<string> legacyCandidates)
        {
            var current = System.IO.Path.GetFullPath(currentRoot);
            var settings = RunPart(ControlsPart, current, legacyCandidates);
            var save = RunPart(SavePart, current, legacyCandidates);
            return new LegacyDataCopyReport(settings, save);
        }

        /// <summary>
        /// Decides one part's outcome through checks in a fixed order: an existing marker wins over
        /// existing current data, which wins over an empty candidate list, and only then are
        /// candidates searched. For example, a current root that already holds
        /// UserSettings/Controls.json but no marker reports CurrentDataExists and copies nothing,
        /// even if a legacy folder holds other files.
        /// </summary>
        private static LegacyDataCopyResult RunPart(
            CopyPart part,
            string current,
            IReadOnlyList<string> legacyCandidates)
        {
            var marker = System.IO.Path.Combine(current, part.MarkerFileName);
            var currentKeyFile = System.IO.Path.Combine(
                current,
                part.DirectoryName,
                part.KeyFileName);
            if (IOFile.Exists(marker))
            {
                return LegacyDataCopyResult.Skip(
                    part.Name,
                    LegacyDataCopyOutcome.AlreadyCopied,
                    current,
                    marker);
            }

            // Existing current data is never replaced. The key file alone decides, so other files
            // already in the part's directory do not block a copy.
            if (IOFile.Exists(currentKeyFile))
            {
                return LegacyDataCopyResult.Skip(
                    part.Name,
                    LegacyDataCopyOutcome.CurrentDataExists,
                    current,
                    currentKeyFile);
            }

            if (legacyCandidates.Count == 0)
            {
                return LegacyDataCopyResult.Skip(
                    part.Name,
                    LegacyDataCopyOutcome.NoLegacyLocation,
                    current,
                    null);
            }

            var checkedCandidates = new List<string>();
            string source = null;
            // Candidates are tried in list order, and the first whose key file exists becomes the
            // only source; later candidates are neither checked nor listed. A candidate equal to
            // the current root is skipped and left out of checkedCandidates, so a list holding
            // only the current root reports NoLegacyData with an empty checked list.
            foreach (var candidate in legacyCandidates)
            {
                var root = System.IO.Path.GetFullPath(candidate);
                if (SamePath(root, current))
                {
                    continue;
                }

                checkedCandidates.Add(root);
                var keyFile = System.IO.Path.Combine(root, part.DirectoryName, part.KeyFileName);
                if (IOFile.Exists(keyFile))
                {
                    source = root;
                    break;
                }
            }

            if (source == null)
            {
                return LegacyDataCopyResult.NoData(part.Name, current, checkedCandidates);
            }

            // The key file is excluded from CopyTree and copied last, so it appears in the current
            // root only after the rest of the tree is in place. If anything throws before then,
            // neither a marker nor a current key file exists, so the next launch starts the part
            // again. Files copied earlier are then counted as kept.
            var tally = new CopyTally();
            try
            {
                CopyTree(
                    System.IO.Path.Combine(source, part.DirectoryName),
                    System.IO.Path.Combine(current, part.DirectoryName),
                    deferredTopLevelFile: part.KeyFileName,
                    tally);
                CopyFileWithoutOverwrite(
                    System.IO.Path.Combine(source, part.DirectoryName, part.KeyFileName),
                    currentKeyFile,
                    tally);
                // The marker is written only after every file copy has returned. It records the
                // UTC time in round-trip format, the copied count and the source root. Later runs
                // check only that it exists, not what it contains.
                IOFile.WriteAllText(
                    marker,
                    $"{DateTime.UtcNow:O} copied {tally.Copied} file(s) from '{source}'{Environment.NewLine}");
                return LegacyDataCopyResult.Done(
                    part.Name,
                    current,
                    source,
                    tally.Copied,
                    tally.Kept,
                    checkedCandidates);
            }
            catch (Exception error)
            {
                // Any exception from copying or from writing the marker becomes a Failed result
                // that carries the number of files copied so far. The legacy files are only read,
                // never changed.
                return LegacyDataCopyResult.Failure(
                    part.Name,
                    current,
                    source,
                    tally.Copied,
                    error);
            }
        }

        /// <summary>
        /// Copies every file under sourceDirectory to the same relative path under targetDirectory,
        /// except lock and temporary files and the deferred key file at the top level. A missing
        /// source directory copies nothing rather than failing. Files are visited in ordinal order
        /// of their full paths, so repeated runs process them in the same sequence.
        /// </summary>
        private static void CopyTree(
            string sourceDirectory,
            string targetDirectory,
            string deferredTopLevelFile,
            CopyTally tally)
        {
            if (!System.IO.Directory.Exists(sourceDirectory))
            {
                return;
            }

            // The prefix is cut from each found path to get its relative part. Both
            // "/old/UserSettings/" and "/old/UserSettings" give the prefix "/old/UserSettings/",
            // so "/old/UserSettings/keys/a.json" becomes "keys/a.json".
            var prefix = sourceDirectory.TrimEnd(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            foreach (var source in System.IO.Directory.GetFiles(
                sourceDirectory,
                "*",
                SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal))
            {
                var relativePath = source.Substring(prefix.Length);
                // The deferred name is compared to the whole relative path, so only the key file
                // directly inside the part directory is held back. A file of the same name in a
                // subfolder is copied here.
                if (IsServiceFile(relativePath)
                    || (deferredTopLevelFile != null
                        && string.Equals(
                            relativePath,
                            deferredTopLevelFile,
                            StringComparison.Ordinal)))
                {
                    continue;
                }

                CopyFileWithoutOverwrite(
                    source,
                    System.IO.Path.Combine(targetDirectory, relativePath),
                    tally);
            }
        }

        /// <summary>
        /// Matches by ending, ignoring case, so "world.LOCK" and "a.tmp" are both skipped.
        /// </summary>
        private static bool IsServiceFile(string relativePath)
        {
            return relativePath.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)
                || relativePath.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies one file unless the target already exists, in which case the target is left
        /// unchanged and counted as kept. The data goes to a temporary sibling first and is then
        /// moved onto the target, so the target path never holds a partly written file.
        /// </summary>
        private static void CopyFileWithoutOverwrite(
            string source,
            string target,
            CopyTally tally)
        {
            if (IOFile.Exists(target))
            {
                tally.Kept++;
                return;
            }

            var directory = System.IO.Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            var temporary = target + CopyTemporarySuffix;
            // overwrite: true replaces any temporary file left behind by an earlier interrupted
            // run.
            IOFile.Copy(source, temporary, overwrite: true);
            try
            {
                IOFile.Move(temporary, target);
            }
            catch (IOException) when (IOFile.Exists(target))
            {
                // If the target appeared between the existence check and the move, the move throws
                // and the filter catches it. The temporary copy is then removed and the file
                // counts as kept. Any other IO error passes through to RunPart.
                IOFile.Delete(temporary);
                tally.Kept++;
                return;
            }

            tally.Copied++;
        }

        /// <summary>
        /// Compares two paths ignoring case and trailing separators, so "/a/b/" and "/A/B" are
        /// equal. RunPart uses it so the current root is never treated as its own source.
        /// </summary>
        private static bool SamePath(string left, string right)
        {
            return string.Equals(
                left.TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar),
                right.TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Pairs the two part results in the order Run produced them. AnyFailed is true if either part
    /// ended in Failed.
    /// </summary>
    internal sealed class LegacyDataCopyReport
    {
        public LegacyDataCopyReport(
            LegacyDataCopyResult settings,
            LegacyDataCopyResult save)
        {
            this.Settings = settings;
            this.Save = save;
        }

        public LegacyDataCopyResult Settings { get; }
        public LegacyDataCopyResult Save { get; }
        public bool AnyFailed =>
            this.Settings.Outcome == LegacyDataCopyOutcome.Failed
            || this.Save.Outcome == LegacyDataCopyOutcome.Failed;
    }

    /// <summary>
    /// Immutable outcome of one part, built only through the factory methods. Each factory fixes
    /// which fields carry values: EvidencePath only for skips that found a marker or a current key
    /// file, SourceRoot only once a source was chosen, and FailureReason only for Failed.
    /// </summary>
    internal sealed class LegacyDataCopyResult
    {
        private LegacyDataCopyResult(
            string part,
            LegacyDataCopyOutcome outcome,
            string currentRoot,
            string sourceRoot,
            string evidencePath,
            int filesCopied,
            int filesKept,
            IReadOnlyList<string> checkedCandidates,
            string failure)
        {
            this.Part = part;
            this.Outcome = outcome;
            this.CurrentRoot = currentRoot;
            this.SourceRoot = sourceRoot;
            this.EvidencePath = evidencePath;
            this.FilesCopied = filesCopied;
            this.FilesKept = filesKept;
            this.CheckedCandidates = checkedCandidates;
            this.FailureReason = failure;
        }

        public string Part { get; }
        public LegacyDataCopyOutcome Outcome { get; }
        public string CurrentRoot { get; }
        public string SourceRoot { get; }
        public string EvidencePath { get; }
        public int FilesCopied { get; }
        public int FilesKept { get; }
        public IReadOnlyList<string> CheckedCandidates { get; }
        public string FailureReason { get; }

        /// <summary>
        /// Used for the three early exits in RunPart. The evidence is the marker path, the current
        /// key file path, or null when there is no legacy location.
        /// </summary>
        internal static LegacyDataCopyResult Skip(
            string part,
            LegacyDataCopyOutcome outcome,
            string current,
            string evidence)
        {
            return new LegacyDataCopyResult(
                part,
                outcome,
                current,
                null,
                evidence,
                0,
                0,
                Array.Empty<string>(),
                null);
        }

        internal static LegacyDataCopyResult NoData(
            string part,
            string current,
            IReadOnlyList<string> checkedCandidates)
        {
            return new LegacyDataCopyResult(
                part,
                LegacyDataCopyOutcome.NoLegacyData,
                current,
                null,
                null,
                0,
                0,
                checkedCandidates,
                null);
        }

        internal static LegacyDataCopyResult Done(
            string part,
            string current,
            string source,
            int copied,
            int kept,
            IReadOnlyList<string> checkedCandidates)
        {
            return new LegacyDataCopyResult(
                part,
                LegacyDataCopyOutcome.Copied,
                current,
                source,
                null,
                copied,
                kept,
                checkedCandidates,
                null);
        }

        /// <summary>
        /// Reports the files copied before the error, zero kept and no checked candidates. The
        /// reason is the exception's type name and message.
        /// </summary>
        internal static LegacyDataCopyResult Failure(
            string part,
            string current,
            string source,
            int copied,
            Exception error)
        {
            return new LegacyDataCopyResult(
                part,
                LegacyDataCopyOutcome.Failed,
                current,
                source,
                null,
                copied,
                0,
                Array.Empty<string>(),
                $"{error.GetType().Name}: {error.Message}");
        }

        /// <summary>
        /// Formats one log line tagged with the part name. Failed, and any outcome not listed here,
        /// falls to the default message, which reports the partial copy count.
        /// </summary>
        public string ToLogLine()
        {
            var prefix = $"[LegacyDataCopy] {this.Part}: ";
            switch (this.Outcome)
            {
                case LegacyDataCopyOutcome.Copied:
                    return prefix +
                        $"copied {this.FilesCopied} file(s) from '{this.SourceRoot}' to " +
                        $"'{this.CurrentRoot}'; kept {this.FilesKept} existing file(s); " +
                        "legacy data left in place.";
                case LegacyDataCopyOutcome.AlreadyCopied:
                    return prefix + $"skipped: already copied (marker '{this.EvidencePath}').";
                case LegacyDataCopyOutcome.CurrentDataExists:
                    return prefix + $"skipped: already present at '{this.EvidencePath}'.";
                case LegacyDataCopyOutcome.NoLegacyData:
                    return prefix + "skipped: nothing to copy; checked " +
                        string.Join(", ", this.CheckedCandidates.Select(path => $"'{path}'")) +
                        ".";
                case LegacyDataCopyOutcome.NoLegacyLocation:
                    return prefix +
                        $"skipped: no legacy data location on this platform (current '{this.CurrentRoot}').";
                default:
                    return prefix +
                        $"failed after copying {this.FilesCopied} file(s) from '{this.SourceRoot}' to " +
                        $"'{this.CurrentRoot}': {this.FailureReason}. Legacy data left untouched; " +
                        "the copy will be retried on next launch.";
            }
        }
    }
}
