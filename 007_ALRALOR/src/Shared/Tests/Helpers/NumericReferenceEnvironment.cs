/*
 * Finds the path of a numeric reference file (expected values) for the current runtime. SelectPack
 * picks a pack: only x64 .NET 8 outside Mono and Unity gets the pinned Windows or Linux pack, and
 * everything else uses the shared legacy path. For a pinned pack, ResolveFrozen maps the legacy
 * path to a pack file name. It then checks the manifest's SHA-256, version, environment key and
 * source commits, then the file's own commit and SHA-256. Failures of the caught kinds come back
 * as InvalidOperationException prefixed SOURCE_MISMATCH, while a write request to a pinned pack is
 * refused outright.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ALRALOR.Shared.Tests.Helpers
{
    /// <summary>Единственный разрешатель притяжных числовых ожиданий .NET 8.</summary>
    internal static class NumericReferenceEnvironment
    {
        /// <summary>
        /// Shared uses the legacy path under root as given; Windows and Linux use hash-checked
        /// copies in the matching pack directory.
        /// </summary>
        internal enum ReferencePack { Shared = 0, Windows = 1, Linux = 2 }
        internal const string PackDirectory = "src/shared/Tests/Fixtures/NumericReferences/windows-x64-net8";
        /// <summary>
        /// Must equal the SHA-256 of manifest.json in PackDirectory, written as lowercase hex
        /// without separators.
        /// </summary>
        internal const string ManifestSha256 = "9181d770bd8557ba1d775a944503efe2885275be528d9bd9471042c0a800326d";
        internal const string LinuxPackDirectory = "src/shared/Tests/Fixtures/NumericReferences/linux-x64-net8";
        internal const string LinuxManifestSha256 = "1eb5cb33c0f1f9158dad5b2a8d92e8499cc6b6acb460f123fb82522b3566ce1e";
        /// <summary>
        /// Compared with the manifest's environmentKey, so a pack's manifest must name the matching
        /// environment.
        /// </summary>
        private const string EnvironmentKey = "windows-x64-coreclr-net8";
        private const string LinuxEnvironmentKey = "linux-x64-coreclr-net8";
        /// <summary>
        /// Keys are legacy paths relative to root, matched ordinally and case-sensitively; values
        /// are file names inside a pack. A legacy path missing here cannot be resolved from a
        /// pinned pack.
        /// </summary>
        private static readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["src/clients/unity/Assets/_Project/Tests/EditMode/F2FlightStepParityVectors.json"] = "F2FlightStepParityVectors.json",
            ["src/clients/unity/Assets/_Project/Tests/EditMode/F2FlightStepParityProductionVectors.json"] = "F2FlightStepParityProductionVectors.json",
            ["src/clients/unity/Assets/_Project/Tests/EditMode/F2FlightStepParityWearVectors.json"] = "F2FlightStepParityWearVectors.json",
            ["src/clients/unity/Assets/_Project/Tests/EditMode/F2GoldenSteps/golden.coreclr.json.gz.bytes"] = "golden.coreclr.json.gz.bytes",
            ["src/shared/Tests/Fixtures/F2WireIdentity/non-f2-world.txt"] = "non-f2-world.txt",
        };
        /// <summary>
        /// The manifest must record these commits. non-f2-world.txt must come from WireSource and
        /// every other file from KernelSource.
        /// </summary>
        private const string KernelSource = "af8744eebc40b016b3f40938eda580d578577520";
        private const string WireSource = "5a1cc3e0a7822ac1481bd0a4b686a9cf2409f462";

        /// <summary>
        /// Passes linux as false, so this only tells whether the Windows pack would be chosen.
        /// </summary>
        internal static bool UsesWindowsPack(string framework, bool windows, string architecture, bool mono, bool unity)
            => SelectPack(framework, windows, false, architecture, mono, unity) == ReferencePack.Windows;

        internal static ReferencePack SelectPack(string framework, bool windows, bool linux, string architecture, bool mono, bool unity)
        {
            // Unknown framework or architecture is an error rather than a quiet fallback to
            // Shared.
            if (string.IsNullOrWhiteSpace(framework) || string.IsNullOrWhiteSpace(architecture))
                throw new InvalidOperationException("NUMERIC_ENVIRONMENT_UNKNOWN: framework/architecture");
            // Architecture must be exactly "X64" and the framework must start with ".NET 8."
            // (ordinal comparison); otherwise, or under Mono or Unity, Shared is used.
            if (unity || mono || architecture != "X64" || !framework.StartsWith(".NET 8.", StringComparison.Ordinal))
                return ReferencePack.Shared;
            // x64 .NET 8 on an OS that is neither Windows nor Linux also falls back to Shared.
            return windows ? ReferencePack.Windows : linux ? ReferencePack.Linux : ReferencePack.Shared;
        }
        internal static bool CurrentUsesWindowsPack => CurrentPack == ReferencePack.Windows;
        /// <summary>
        /// Recomputed on each access. Mono is detected by the presence of the Mono.Runtime type.
        /// unity is always false here, so the Unity exclusion applies only when a caller passes it
        /// to SelectPack directly.
        /// </summary>
        internal static ReferencePack CurrentPack => SelectPack(
            RuntimeInformation.FrameworkDescription, RuntimeInformation.IsOSPlatform(OSPlatform.Windows), RuntimeInformation.IsOSPlatform(OSPlatform.Linux),
            RuntimeInformation.ProcessArchitecture.ToString(),
            Type.GetType("Mono.Runtime") != null,
            false);

        internal static string Resolve(string root, string legacyPath, bool forWrite = false)
            => ResolveFor(root, legacyPath, CurrentPack, forWrite);

        /// <summary>
        /// true maps to Windows and false to Shared; this overload never selects Linux.
        /// </summary>
        internal static string ResolveFor(string root, string legacyPath, bool windowsPack, bool forWrite = false)
            => ResolveFor(root, legacyPath, windowsPack ? ReferencePack.Windows : ReferencePack.Shared, forWrite);

        internal static string ResolveFor(string root, string legacyPath, ReferencePack pack, bool forWrite = false)
        {
            // Shared returns the combined path without checking that the file exists.
            return pack switch
            {
                ReferencePack.Shared => Path.Combine(root, legacyPath),
                ReferencePack.Windows => ResolveFrozen(root, legacyPath, forWrite, pack, ManifestSha256),
                ReferencePack.Linux => ResolveFrozen(root, legacyPath, forWrite, pack, LinuxManifestSha256),
                _ => throw new InvalidOperationException("SOURCE_MISMATCH: неизвестный набор " + pack)
            };
        }

        internal static string ResolveFrozen(string root, string legacyPath, bool forWrite, ReferencePack pack, string manifestSha256)
        {
            var (packDirectory, environmentKey, displayName) = pack switch
            {
                ReferencePack.Windows => (PackDirectory, EnvironmentKey, "Windows"),
                ReferencePack.Linux => (LinuxPackDirectory, LinuxEnvironmentKey, "Linux"),
                _ => throw new InvalidOperationException("SOURCE_MISMATCH: неизвестный набор " + pack)
            };
            // Checked before the try block, so this exception is not rewrapped as SOURCE_MISMATCH.
            if (forWrite)
                throw new InvalidOperationException("FROZEN_REFERENCE_WRITE: ожидания записывает только закреплённый исходный код вне Git");
            try
            {
                if (!Files.TryGetValue(legacyPath, out var file))
                    throw new InvalidOperationException("неизвестный эталон " + legacyPath);
                var pinned = Path.Combine(root, packDirectory);
                byte[] manifestBytes = File.ReadAllBytes(Path.Combine(pinned, "manifest.json"));
                // The raw bytes are hashed before parsing, so any change to the manifest fails
                // here even if the JSON is still valid.
                if (Hash(manifestBytes) != manifestSha256)
                    throw new InvalidOperationException("SHA манифеста");
                using var document = JsonDocument.Parse(manifestBytes);
                var root2 = document.RootElement;
                // A missing property throws KeyNotFoundException and a non-string value throws
                // InvalidOperationException; both are caught below.
                if (root2.GetProperty("version").GetString() != "f2-numeric-reference/1"
                    || root2.GetProperty("environmentKey").GetString() != environmentKey
                    || root2.GetProperty("kernel").GetProperty("commit").GetString() != KernelSource
                    || root2.GetProperty("wire").GetProperty("commit").GetString() != WireSource)
                    throw new InvalidOperationException("среда или происхождение ожиданий");
                // The files object is keyed by the pack file name, not the legacy path.
                var entry = root2.GetProperty("files").GetProperty(file);
                string expectedSource = file == "non-f2-world.txt" ? WireSource : KernelSource;
                if (entry.GetProperty("sourceCommit").GetString() != expectedSource)
                    throw new InvalidOperationException("источник " + file);
                string result = Path.Combine(pinned, file);
                // Every call rereads and rehashes the whole file; the method returns the checked
                // path, not the contents.
                string hash = Hash(File.ReadAllBytes(result));
                if (hash != entry.GetProperty("sha256").GetString())
                    throw new InvalidOperationException("SHA " + file);
                return result;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is JsonException
                || exception is KeyNotFoundException || exception is InvalidOperationException || exception is ArgumentException)
            {
                // Only the filtered exception types are wrapped, with the original kept as the
                // inner exception; other types pass through unchanged.
                throw new InvalidOperationException("SOURCE_MISMATCH: " + displayName + " numeric reference: " + exception.Message, exception);
            }
        }
        private static string Hash(byte[] bytes)
        {
            using var sha = SHA256.Create();
            // Lowercase hex without dashes, so it compares directly with the stored hash strings.
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
