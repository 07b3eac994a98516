/*
 * Stores launch-guard state as JSON files under one rooted directory: a per-profile capability
 * marker in the root, and per-stamp subdirectories with a locked recovery record and one arm file
 * per attempt. Writes go to an exclusive, disk-flushed staging file, are swapped into place, then
 * read back and checked. Malformed or mismatched records throw rather than being skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ALRALOR.Shared.Sky.V5.Generation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ALRALOR.Game.SkyV7
{
    public sealed class SkyV7LaunchGuardNativeStore : ISkyV7LaunchGuardStore, ISkyV7CapabilityStore
    {
        private readonly string root;
        public SkyV7LaunchGuardNativeStore(string root) => this.root = root;

        /// <summary>Long-lived private capable marker, keyed by the hashed sky profile name (NOT in the versioned stamp directory).</summary>
        private string CapabilityPath(string profile)
        {
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root)) throw new IOException("Guard root unavailable");
            if (string.IsNullOrEmpty(profile)) throw new InvalidDataException("Empty sky profile");
            // The marker name is the lowercase hex SHA-256 of the UTF-8 profile, always 64
            // characters, so any profile text yields a valid file name.
            using (var sha = SHA256.Create())
                return Path.Combine(root, "capable-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(profile))).Replace("-", "").ToLowerInvariant() + ".json");
        }

        public bool ReadCapable(string profile)
        {
            var path = CapabilityPath(profile);
            if (!File.Exists(path)) return false;
            var fact = Read<SkyV7CapabilityFact>(path);
            // A readable file counts only when its schema is 1 and it names the same profile; a
            // missing file gives false, while an unreadable one throws from Read.
            return fact.Schema == 1 && fact.Profile == profile;
        }

        public void WriteCapable(string profile)
        {
            var path = CapabilityPath(profile);
            Directory.CreateDirectory(root);
            var stage = Path.Combine(root, "capable-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                Write(stage, new SkyV7CapabilityFact { Profile = profile });
                if (File.Exists(path)) File.Replace(stage, path, null);
                else File.Move(stage, path);
                // Only Profile is set when writing, so this read-back passes only if
                // SkyV7CapabilityFact's default Schema is 1; the finally block removes the stage
                // if the swap never happened.
                if (!ReadCapable(profile)) throw new IOException("Capability read-back failed");
            }
            finally { if (File.Exists(stage)) File.Delete(stage); }
        }

        private string DirectoryFor(string stamp)
        {
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root)) throw new IOException("Guard root unavailable");
            // \A and \z anchor the whole string, so the stamp must be exactly 64 lowercase hex
            // characters with no trailing newline; the directory is created even on reads.
            if (!Regex.IsMatch(stamp, "\\A[0-9a-f]{64}\\z")) throw new InvalidDataException("Invalid guard stamp");
            var path = Path.Combine(root, stamp);
            Directory.CreateDirectory(path);
            return path;
        }
        private string ArmPath(SkyV7GuardArm arm)
        {
            if (!Regex.IsMatch(arm.Attempt, "\\A[0-9a-f]{32}\\z")) throw new InvalidDataException("Invalid attempt token");
            return Path.Combine(DirectoryFor(arm.Stamp), "arm-" + arm.Attempt + ".json");
        }
        private static T Read<T>(string path) { using (var input = File.OpenRead(path)) return (T)(new DataContractJsonSerializer(typeof(T)).ReadObject(input) ?? throw new InvalidDataException("Empty guard record")); }
        private static void Write<T>(string path, T value) { using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { new DataContractJsonSerializer(typeof(T)).WriteObject(output, value); output.Flush(true); } }

        public T Transaction<T>(string stamp, Func<SkyV7GuardRecovery, T> update)
        {
            var directory = DirectoryFor(stamp); var recoveryPath = Path.Combine(directory, "recovery.json");
            // FileShare.None holds the lock file for the whole read-modify-write, so a second
            // transaction on the same stamp fails with IOException meanwhile; the lock file is
            // never deleted.
            using (new FileStream(Path.Combine(directory, "recovery.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var value = File.Exists(recoveryPath) ? Read<SkyV7GuardRecovery>(recoveryPath) : new SkyV7GuardRecovery();
                value.Validate();
                // The update mutates the loaded record in place; a throw from it or from either
                // Validate leaves the stored record untouched.
                var result = update(value);
                value.Validate();
                var stage = Path.Combine(directory, "recovery-" + Guid.NewGuid().ToString("N") + ".tmp");
                try { Write(stage, value); if (File.Exists(recoveryPath)) File.Replace(stage, recoveryPath, null); else File.Move(stage, recoveryPath); Read<SkyV7GuardRecovery>(recoveryPath).Validate(); }
                finally { if (File.Exists(stage)) File.Delete(stage); }
                return result;
            }
        }
        public IReadOnlyList<SkyV7GuardArm> ReadArms(string stamp)
        {
            var result = new List<SkyV7GuardArm>(); var directory = DirectoryFor(stamp);
            foreach (var path in Directory.GetFiles(directory, "arm-*.json"))
            {
                var arm = Read<SkyV7GuardArm>(path);
                // One bad file fails the whole read; the file name must also equal the path
                // ArmPath rebuilds from the record's own stamp and attempt.
                if (arm.Schema != 1 || !arm.Armed || arm.Stamp != stamp || string.IsNullOrEmpty(arm.Owner) || ArmPath(arm) != path || arm.Epoch < 0 || arm.ProcessId < 0 || arm.ProcessStartTicks < 0) throw new InvalidDataException("Invalid Arm");
                result.Add(arm);
            }
            return result;
        }
        /// <summary>
        /// A second Arm for the same attempt throws because Write uses CreateNew; the read-back
        /// requires Schema 1 and Armed on the arm passed in.
        /// </summary>
        public void Arm(SkyV7GuardArm arm) { var path = ArmPath(arm); Write(path, arm); var read = Read<SkyV7GuardArm>(path); if (read.Schema != 1 || !read.Armed || read.Stamp != arm.Stamp || read.Owner != arm.Owner || read.Attempt != arm.Attempt || read.Epoch != arm.Epoch || read.StartedUtc != arm.StartedUtc || read.ProcessId != arm.ProcessId || read.ProcessStartTicks != arm.ProcessStartTicks) throw new IOException("Arm read-back failed"); }
        /// <summary>
        /// A missing file is a no-op; a file whose owner, attempt or stamp differ stays in place
        /// and throws.
        /// </summary>
        public void Remove(SkyV7GuardArm arm) { var path = ArmPath(arm); if (!File.Exists(path)) return; var read = Read<SkyV7GuardArm>(path); if (read.Owner != arm.Owner || read.Attempt != arm.Attempt || read.Stamp != arm.Stamp) throw new IOException("Foreign Arm"); File.Delete(path); }
    }
}
