/*
 * Protects the sky launch from repeated crashes by keeping a per-build recovery state and one
 * "arm" record per attempt. A launch arms before heavy work and removes its record when it
 * finishes or quits, so a record whose process has since died shows that the previous run crashed.
 * When a new launch starts, dead owners are counted, the epoch advances and the user is asked to
 * choose. SkyV7LaunchGuardNativeStore keeps this state as JSON files in a directory per stamp,
 * written through temp files, a lock file and read-back checks. The rest of the file holds related
 * helpers: decision and hint text, probe variants, measurement policy, frame budget statistics and
 * a Metal GPU timer backed by a native plugin.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// Every store and probe call is wrapped so that failures become state (Cause = Storage,
    /// Unknown owner, Capable false) rather than exceptions; only the work passed to RunHeavy can
    /// throw out of the guard.
    /// </summary>
    public sealed class SkyV7LaunchGuard
    {
        readonly ISkyV7LaunchGuardStore store;
        readonly ISkyV7OwnerProbe owners;
        readonly ISkyV7CapabilityStore? capability;
        readonly string stamp;
        readonly string launch;
        readonly string profile;
        readonly Func<double> now;
        readonly Action<string>? diagnostic;
        readonly int ownerId;
        readonly long ownerStart;
        /// <summary>
        /// The record this instance has persisted and not yet removed; null before arming, after
        /// Finish or Quit, or when arming failed.
        /// </summary>
        SkyV7GuardArm? arm;
        /// <summary>
        /// Generation taken from this launch's first-seen entry; Finish resets the death count only
        /// if the stored epoch still matches it.
        /// </summary>
        long epoch;
        bool closed;
        /// <summary>
        /// Latches the first storage failure so the diagnostic is written once, and makes
        /// EnsureArmed and Finish skip the store from then on.
        /// </summary>
        bool storageFailed;

        public bool CleanupPending { get; private set; }
        public bool ChoiceRequired { get; private set; }
        public bool Capable { get; private set; }
        public SkyV7LaunchGuardCause Cause { get; private set; } = SkyV7LaunchGuardCause.None;
        public int ConsecutiveDeaths { get; private set; }
        public bool Armed => arm != null;

        public SkyV7LaunchGuard(ISkyV7LaunchGuardStore store, ISkyV7OwnerProbe owners,
            string stamp, string launch, Func<double> now,
            Action<string>? diagnostic = null, ISkyV7CapabilityStore? capability = null, string profile = "")
        {
            this.store = store;
            this.owners = owners;
            this.stamp = stamp;
            this.launch = launch;
            this.now = now;
            this.diagnostic = diagnostic;
            this.capability = capability;
            this.profile = profile;
            if (capability != null)
            {
                // A capability store that throws counts as "not known capable", never as a
                // construction failure.
                try { Capable = capability.ReadCapable(profile); }
                catch (Exception) { Capable = false; }
            }
            // A zero id and start are stored in later arm records, and OwnerState treats such
            // records as Unknown, so they are never counted as deaths.
            try { if (!owners.TryCurrent(out ownerId, out ownerStart)) { ownerId = 0; ownerStart = 0L; } }
            catch (Exception) { ownerId = 0; ownerStart = 0L; }
            try
            {
                store.Transaction(stamp, state =>
                {
                    state.Validate();
                    // The scan runs only the first time this launch id is seen for the stamp;
                    // constructing again with the same launch reuses the stored entry, so the
                    // choice and epoch stay stable across reconstructions.
                    if (!state.Launches.TryGetValue(launch, out var first))
                    {
                        var previousDied = false;
                        foreach (var previous in store.ReadArms(stamp))
                        {
                            // Attempts already accounted (finished, or counted dead by an earlier
                            // launch) are skipped so one crash is not counted twice.
                            if (state.Accounted.Contains(previous.Attempt)) continue;
                            if (OwnerState(previous) == SkyV7OwnerState.Dead)
                            {
                                state.Accounted.Add(previous.Attempt);
                                previousDied = true;
                                // The count saturates at 2: with 2 already stored, another dead
                                // owner gives Math.Min(2, 3) = 2, while the epoch still increases.
                                state.ConsecutiveDeaths = Math.Min(2,
                                    state.ConsecutiveDeaths + 1);
                                state.Epoch++;
                            }
                        }
                        first = new SkyV7GuardLaunch { ChoiceRequired = previousDied, Epoch = state.Epoch };
                        state.Launches.Add(launch, first);
                    }
                    ChoiceRequired = first.ChoiceRequired;
                    epoch = first.Epoch;
                    Cause = first.ChoiceRequired ? SkyV7LaunchGuardCause.PreviousDeath
                        : SkyV7LaunchGuardCause.None;
                    ConsecutiveDeaths = state.ConsecutiveDeaths;
                    return true;
                });
            }
            catch (Exception error) { Fail(error); }
        }

        SkyV7OwnerState OwnerState(SkyV7GuardArm previous)
        {
            // Records made without an owner identity cannot be checked, so they stay Unknown and
            // are left out of the death count.
            if (previous.ProcessId <= 0 || previous.ProcessStartTicks <= 0) return SkyV7OwnerState.Unknown;
            try { return owners.Check(previous.ProcessId, previous.ProcessStartTicks); }
            catch (Exception) { return SkyV7OwnerState.Unknown; }
        }

        public static string Stamp(string client, string generator)
        {
            // Always hash a length-prefixed envelope.
            using var sha = SHA256.Create();
            // The length prefix keeps different splits apart: client "ab" with generator "c"
            // hashes "2:abc", while "a" with "bc" hashes "1:abc". The output is 64 lowercase hex
            // chars, the form DirectoryFor requires.
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                client.Length + ":" + client + generator))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Only code 1 depends on time: with blockedUntilUtc 200, now 100 gives WeeklyBlock and now
        /// 300 gives PreviousDeath; unknown codes give None.
        /// </summary>
        public static SkyV7LaunchGuardCause BrowserCause(int code, double blockedUntilUtc, double now) =>
            code == 1 ? (now < blockedUntilUtc ? SkyV7LaunchGuardCause.WeeklyBlock : SkyV7LaunchGuardCause.PreviousDeath)
            : code == 2 ? SkyV7LaunchGuardCause.GraphicsLost
            : code == 3 ? SkyV7LaunchGuardCause.Storage : SkyV7LaunchGuardCause.None;

        public void ReportDecision()
        {
            // Passes 0 for the block time; the cause set by the constructor is only PreviousDeath,
            // None or Storage, so the until field prints "none".
            EmitDecision(diagnostic, () => DecisionLine(false, Cause, 0, Capable, ChoiceRequired));
        }

        /// <summary>
        /// A false capable flag prints "unknown", not "no", because the guard cannot tell a missing
        /// fact from an unreadable one.
        /// </summary>
        public static string DecisionLine(bool minimal, SkyV7LaunchGuardCause cause, double blockedUntilUtc,
            bool capable, bool choiceRequired) =>
            DecisionLine(minimal, cause, blockedUntilUtc) +
            " capable=" + (capable ? "yes" : "unknown") +
            " choice=" + (choiceRequired ? "required" : "none");

        public static string DecisionLine(bool minimal, SkyV7LaunchGuardCause cause, double blockedUntilUtc)
        {
            var reason = cause switch
            {
                SkyV7LaunchGuardCause.PreviousDeath => "previous-death",
                SkyV7LaunchGuardCause.WeeklyBlock => "weekly-block",
                SkyV7LaunchGuardCause.Storage => "storage-failure",
                SkyV7LaunchGuardCause.GraphicsLost => "webgl-context-lost",
                _ => "none"
            };
            // The until field is filled only for WeeklyBlock; NaN, negative or values above
            // 253402300799 print "invalid" instead of being converted, and valid seconds are
            // scaled to milliseconds and printed as UTC.
            var until = cause != SkyV7LaunchGuardCause.WeeklyBlock ? "none"
                : double.IsNaN(blockedUntilUtc) || blockedUntilUtc < 0 || blockedUntilUtc > 253402300799d
                    ? "invalid"
                : DateTimeOffset.FromUnixTimeMilliseconds((long)(blockedUntilUtc * 1000))
                    .UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            return "launch-guard decision=" + (minimal ? "minimal" : "full") +
                " cause=" + reason + " until=" + until;
        }

        /// <summary>
        /// The line is built lazily inside the try, so nothing is evaluated without a sink, and
        /// exceptions from formatting or from the sink are swallowed.
        /// </summary>
        static internal void EmitDecision(Action<string>? diagnostic, Func<string> line)
        {
            if (diagnostic == null) return;
            try { diagnostic(line()); }
            catch (Exception) { }
        }

        void Fail(Exception error)
        {
            // Cause is overwritten on every failure, but the diagnostic line is written only for
            // the first.
            Cause = SkyV7LaunchGuardCause.Storage;
            if (storageFailed) return;
            storageFailed = true;
            diagnostic?.Invoke("launch-guard storage failure: " + error.GetType().Name);
        }

        public bool EnsureArmed()
        {
            // False means "do not run heavy work": the guard is closed or waiting for an
            // AwaitCleanup callback.
            if (closed || CleanupPending) return false;
            // After a storage failure this returns true without arming, so work still runs, just
            // without crash protection.
            if (arm != null || storageFailed) return true;
            // The "N" format gives 32 lowercase hex chars, which ArmPath requires; the owner id
            // and start let later launches tell whether this process is still alive.
            var record = new SkyV7GuardArm
            {
                Stamp = stamp,
                Owner = launch,
                Attempt = Guid.NewGuid().ToString("N"),
                Epoch = epoch,
                StartedUtc = now(),
                ProcessId = ownerId,
                ProcessStartTicks = ownerStart
            };
            try
            {
                store.Arm(record);
                arm = record;
            }
            catch (Exception error)
            {
                // arm stays null, so the next call tries to arm again unless the storage failure
                // latch stops it.
                Fail(error);
                // A persisted record may exist even when arming failed. Try one owned cleanup.
                try { store.Remove(record); } catch (Exception) { }
            }
            return true;
        }

        public void MarkCapable()
        {
            // The fact is written at most once per instance; on a write failure Capable stays
            // false, so a later call tries again.
            if (Capable || capability == null) return;
            try
            {
                capability.WriteCapable(profile);
                Capable = true;
            }
            catch (Exception) { }
        }

        public bool RunHeavy(Action work)
        {
            // The arm is created before the work and is not removed here; if work throws, the
            // record stays and the next launch can count the crash.
            if (!EnsureArmed()) return false;
            work();
            return true;
        }

        public void Finish(bool success, bool complete)
        {
            // Incomplete runs leave the arm in place on purpose, and a closed guard or failed
            // store does nothing.
            if (!complete || arm == null || closed || storageFailed) return;
            var own = arm;
            try
            {
                store.Transaction(stamp, state =>
                {
                    state.Validate();
                    // An old owner's success cannot clear a newer generation or a block.
                    if (!state.Accounted.Contains(own.Attempt)) state.Accounted.Add(own.Attempt);
                    // Example: armed at epoch 3 while another launch counted a crash and moved the
                    // state to 4; this success no longer clears the deaths or the block. An
                    // unsuccessful finish only accounts the attempt.
                    if (success && state.Epoch == own.Epoch)
                    {
                        state.ConsecutiveDeaths = 0;
                        state.BlockedUntilUtc = 0;
                        ConsecutiveDeaths = 0;
                    }
                    return true;
                });
                // Runs only after the state is published; if the transaction throws, the record
                // stays and arm is kept.
                store.Remove(own);
                arm = null;
            }
            catch (Exception error) { Fail(error); }
        }

        public void Quit()
        {
            // Set first so that EnsureArmed and Finish refuse from now on, even if the removal
            // below fails.
            closed = true;
            if (arm == null)
            {
                diagnostic?.Invoke("launch-guard quit armed=false removed=false reason=not-armed");
                return;
            }
            string result;
            // Quitting removes the record without touching the recovery state, so neither the
            // death count nor a block is reset.
            try { store.Remove(arm); arm = null; result = "removed=true reason=removed"; }
            catch (Exception error) { Fail(error); result = "removed=false reason=remove-failed:" + error.GetType().Name; }
            diagnostic?.Invoke("launch-guard quit armed=true " + result);
        }

        public Action AwaitCleanup()
        {
            var own = arm;
            // Blocks EnsureArmed until the returned callback runs; the arm captured now is the one
            // the callback may finish.
            CleanupPending = true;
            return () =>
            {
                CleanupPending = false;
                // Only finish when the arm has not been replaced in the meantime.
                if (ReferenceEquals(arm, own)) Finish(false, true);
            };
        }
    }

    /// <summary>Emits at most one launch-guard decision.</summary>
    public sealed class SkyV7LaunchGuardDecisionLatch
    {
        /// <summary>
        /// Set before emitting, so a report that fails is still not retried.
        /// </summary>
        public bool Reported { get; private set; }
        public void Observe(int status, Func<SkyV7LaunchGuardCause> cause, Func<double> blockedUntilUtc,
            Func<bool> capable, Func<bool> choiceRequired, Action<string> diagnostic)
        {
            // Status 0 is ignored; the first nonzero status reports, and a negative status selects
            // the minimal form. The value delegates run only then.
            if (Reported || status == 0) return;
            Reported = true;
            SkyV7LaunchGuard.EmitDecision(diagnostic, () => SkyV7LaunchGuard.DecisionLine(
                status < 0, cause(), blockedUntilUtc(), capable(), choiceRequired()));
        }
    }

    public readonly struct SkyV7PlainSkyHint
    {
        public readonly SkyV7PlainSkyCause Cause;
        public readonly string Text;
        SkyV7PlainSkyHint(SkyV7PlainSkyCause cause, string text) { Cause = cause; Text = text; }
        public static SkyV7PlainSkyHint Resolve(SkyV7LaunchGuardCause guard, double blockedUntilUtc,
            string? entryAbortReason, bool entryTimedOut)
        {
            // Guard causes take priority over entry results, in the order checked here; the
            // default is None with empty text.
            if (guard == SkyV7LaunchGuardCause.GraphicsLost)
                return new(SkyV7PlainSkyCause.GraphicsLost, "graphics lost");
            if (guard == SkyV7LaunchGuardCause.PreviousDeath)
                return new(SkyV7PlainSkyCause.GuardR36, "guard (R36)");
            if (guard == SkyV7LaunchGuardCause.WeeklyBlock)
                return new(SkyV7PlainSkyCause.WeeklyBlock, BlockedText(blockedUntilUtc));
            if (guard == SkyV7LaunchGuardCause.Storage)
                return new(SkyV7PlainSkyCause.Storage, "storage");
            if (!string.IsNullOrEmpty(entryAbortReason))
                return entryAbortReason == "backend-unsupported" || entryAbortReason == "native-backend-unsupported"
                    ? new(SkyV7PlainSkyCause.NotSupported, "not supported")
                    : new(SkyV7PlainSkyCause.BuildFailed, "build failed");
            if (entryTimedOut) return new(SkyV7PlainSkyCause.EntryTimeout, "entry timeout");
            return new(SkyV7PlainSkyCause.None, "");
        }

        static string BlockedText(double blockedUntilUtc)
        {
            // Same range check as DecisionLine, but it shows only the UTC date, or just "blocked"
            // when the value is out of range.
            return double.IsNaN(blockedUntilUtc) || blockedUntilUtc < 0 || blockedUntilUtc > 253402300799d
                ? "blocked"
                : "blocked until "
                + DateTimeOffset.FromUnixTimeMilliseconds((long)(blockedUntilUtc * 1000))
                    .UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    public sealed class SkyV7LaunchGuardNativeStore : ISkyV7LaunchGuardStore, ISkyV7CapabilityStore
    {
        readonly string root;
        public SkyV7LaunchGuardNativeStore(string root) => this.root = root;

        string CapabilityPath(string profile)
        {
            // The root must be an absolute path; an empty or relative root throws, and callers
            // turn that into Capable false.
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root))
                throw new IOException("Guard root unavailable");
            if (string.IsNullOrEmpty(profile))
                throw new InvalidDataException("Empty sky profile");
            using var sha = SHA256.Create();
            // Hashing the profile makes any profile string a fixed-length hex file name.
            var key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(profile)))
                .Replace("-", "").ToLowerInvariant();
            return Path.Combine(root, "capable-" + key + ".json");
        }
        public bool ReadCapable(string profile)
        {
            var path = CapabilityPath(profile);
            return File.Exists(path)
                && Read<SkyV7CapabilityFact>(path) is { Schema: 1 } fact && fact.Profile == profile;
        }
        public void WriteCapable(string profile)
        {
            var path = CapabilityPath(profile);
            Directory.CreateDirectory(root);
            // Written to a unique temp file and then swapped in, so a reader sees the old file or
            // the complete new one; the read-back proves the result.
            var temp = Path.Combine(root, "capable-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                Write(temp, new SkyV7CapabilityFact { Profile = profile });
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                if (!ReadCapable(profile)) throw new IOException("Capability read-back failed");
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        string DirectoryFor(string stamp)
        {
            // One persistent root simplifies cleanup; the stamp separates build generations.
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root))
                throw new IOException("Guard root unavailable");
            // Only 64 lowercase hex chars are accepted, exactly what Stamp produces, so a stamp
            // cannot add path separators or parent segments.
            if (!Regex.IsMatch(stamp, @"\A[0-9a-f]{64}\z")) throw new InvalidDataException("Invalid guard stamp");
            var directory = Path.Combine(root, stamp);
            // Creates the directory as a side effect, so even ReadArms and Remove make the stamp
            // directory exist.
            Directory.CreateDirectory(directory);
            return directory;
        }
        string ArmPath(SkyV7GuardArm arm)
        {
            // The attempt is held to 32 lowercase hex chars before it becomes part of a file name.
            if (!Regex.IsMatch(arm.Attempt, @"\A[0-9a-f]{32}\z")) throw new InvalidDataException("Invalid attempt token");
            return Path.Combine(DirectoryFor(arm.Stamp), "arm-" + arm.Attempt + ".json");
        }

        static T Read<T>(string path)
        {
            using var stream = File.OpenRead(path);
            // A null deserialisation is an error, so callers never receive a null record.
            return (T)(new DataContractJsonSerializer(typeof(T)).ReadObject(stream)
                ?? throw new InvalidDataException("Empty guard record"));
        }
        static void Write<T>(string path, T value)
        {
            // FileMode.Create truncates an existing file; Flush(true) forces the data to disk
            // before the caller moves or replaces it.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value!);
                stream.Flush(true);
            }
        }

        public T Transaction<T>(string stamp, Func<SkyV7GuardRecovery, T> update)
        {
            var directory = DirectoryFor(stamp);
            var recovery = Path.Combine(directory, "recovery.json");
            // The exclusive handle is held for the whole read, update and write, so transactions
            // on one stamp cannot interleave; a competing open fails and the exception reaches the
            // caller.
            using var _ = new FileStream(Path.Combine(directory, "recovery.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // A missing file starts from a new default state.
            var state = File.Exists(recovery) ? Read<SkyV7GuardRecovery>(recovery) : new SkyV7GuardRecovery();
            state.Validate();
            // Validate runs on both sides of the update; if the update or a check throws, nothing
            // is written and the stored state is unchanged.
            var result = update(state);
            state.Validate();
            // Durably publish the new whole state before returning.
            var temp = Path.Combine(directory, "recovery-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                Write(temp, state);
                if (File.Exists(recovery)) File.Replace(temp, recovery, null);
                else File.Move(temp, recovery);
                // The result is returned only after the published file reads back and validates.
                Read<SkyV7GuardRecovery>(recovery).Validate();
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return result;
        }

        public IReadOnlyList<SkyV7GuardArm> ReadArms(string stamp)
        {
            var list = new List<SkyV7GuardArm>();
            foreach (var path in Directory.GetFiles(DirectoryFor(stamp), "arm-*.json"))
            {
                var arm = Read<SkyV7GuardArm>(path);
                // One malformed record fails the whole scan, and the constructor then reports
                // Storage. The path check ties each file name to its own stamp and attempt.
                if (arm.Schema != 1 || !arm.Armed || arm.Stamp != stamp
                    || string.IsNullOrEmpty(arm.Owner) || ArmPath(arm) != path
                    || arm.Epoch < 0 || arm.ProcessId < 0 || arm.ProcessStartTicks < 0)
                    throw new InvalidDataException("Invalid Arm");
                list.Add(arm);
            }
            return list;
        }

        public void Arm(SkyV7GuardArm arm)
        {
            var path = ArmPath(arm);
            Write(path, arm);
            var readBack = Read<SkyV7GuardArm>(path);
            // Each persisted field is compared with the record written; any difference throws,
            // which makes EnsureArmed try to remove the record.
            if (readBack.Schema != 1 || !readBack.Armed || readBack.Stamp != arm.Stamp
                || readBack.Owner != arm.Owner || readBack.Attempt != arm.Attempt
                || readBack.Epoch != arm.Epoch || readBack.StartedUtc != arm.StartedUtc
                || readBack.ProcessId != arm.ProcessId
                || readBack.ProcessStartTicks != arm.ProcessStartTicks)
                throw new IOException("Arm read-back failed");
        }
        public void Remove(SkyV7GuardArm arm)
        {
            var path = ArmPath(arm);
            // A missing file counts as already removed.
            if (!File.Exists(path)) return;
            var existing = Read<SkyV7GuardArm>(path);
            // A file with the same name but another owner, attempt or stamp is refused, not
            // deleted.
            if (existing.Owner != arm.Owner || existing.Attempt != arm.Attempt || existing.Stamp != arm.Stamp)
                throw new IOException("Foreign Arm");
            File.Delete(path);
        }
    }

    public sealed class SkyV7ProcessOwnerProbe : ISkyV7OwnerProbe
    {
        public bool TryCurrent(out int processId, out long startTicks)
        {
            try
            {
                using var process = Process.GetCurrentProcess();
                // The id together with the UTC start ticks identify this process instance, so a
                // later process that reuses the id is not taken for it.
                processId = process.Id; startTicks = process.StartTime.ToUniversalTime().Ticks;
                if (processId > 0 && startTicks > 0) return true;
            }
            catch (Exception) { }
            processId = 0; startTicks = 0; return false;
        }

        public SkyV7OwnerState Check(int processId, long startTicks)
        {
            Process process;
            try { process = Process.GetProcessById(processId); }
            catch (ArgumentException) { return SkyV7OwnerState.Dead; }
            catch (Exception) { return SkyV7OwnerState.Unknown; }
            using (process)
            {
                try
                {
                    // A matching id with a different start time means the id was reused, so the
                    // recorded owner is Dead.
                    return process.StartTime.ToUniversalTime().Ticks == startTicks
                        ? SkyV7OwnerState.Alive : SkyV7OwnerState.Dead;
                }
                catch (Exception) { return SkyV7OwnerState.Unknown; }
            }
        }
    }

    public static class SkyV7MacroProbePlan
    {
        /// <summary>
        /// Ten variants; unset fields take the constructor defaults: size 2048, grid 0, steps 112,
        /// hr 5, fb 6, no jitter, no density.
        /// </summary>
        public static Variant[] Variants() => new[]
        {
            new Variant("base"),
            new Variant("base-jit05", jitter: 0.5f),
            new Variant("hr4-fb4", hr: 4, fb: 4),
            new Variant("field128", grid: 128),
            new Variant("field128-hr4-fb4", grid: 128, hr: 4, fb: 4),
            new Variant("field128-steps84", grid: 128, steps: 84),
            new Variant("density128", grid: 128, density: true),
            new Variant("base-1024", size: 1024),
            new Variant("base-jit05-1024", size: 1024, jitter: 0.5f),
            new Variant("field96", size: 1024, grid: 96)
        };
        /// <summary>
        /// Only grids 96 and 128 are accepted, computed in long: 128 gives 128³ × 10 = 20,971,520
        /// bytes and 96 gives 8,847,360; any other value throws.
        /// </summary>
        public static long FieldBytes(int grid) => grid is 96 or 128
            ? (long)grid * grid * grid * 10L : throw new ArgumentOutOfRangeException(nameof(grid));
        public sealed class Variant
        {
            public readonly string Name; public readonly int Size, Grid, Steps, Hr, Fb; public readonly float Jitter; public readonly bool Density;
            public Variant(string name, int size = 2048, int grid = 0, int steps = 112, int hr = 5, int fb = 6, float jitter = 0f, bool density = false)
            {
                Name = name; Size = size; Grid = grid; Steps = steps; Hr = hr; Fb = fb; Jitter = jitter; Density = density;
            }
        }
    }

    public readonly struct SkyV7MeasureOptions : IEquatable<SkyV7MeasureOptions>
    {
        public bool RuntimeRequested { get; }
        public bool PreviewAllowed { get; }
        public int ResidentCells { get; }
        public string Volume { get; }
        public bool FieldEnabled { get; }
        public SkyV7MeasureOptions(bool runtimeRequested, bool previewAllowed,
            int residentCells, string volume, bool fieldEnabled)
        {
            RuntimeRequested = runtimeRequested;
            PreviewAllowed = previewAllowed;
            ResidentCells = residentCells;
            Volume = volume;
            FieldEnabled = fieldEnabled;
        }
        /// <summary>
        /// Value equality over all five fields; Volume uses ordinal string equality, and two null
        /// volumes are equal.
        /// </summary>
        public bool Equals(SkyV7MeasureOptions other) => RuntimeRequested == other.RuntimeRequested &&
            PreviewAllowed == other.PreviewAllowed && ResidentCells == other.ResidentCells &&
            Volume == other.Volume && FieldEnabled == other.FieldEnabled;
        public override bool Equals(object? obj) => obj is SkyV7MeasureOptions other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(RuntimeRequested, PreviewAllowed,
            ResidentCells, Volume, FieldEnabled);
    }

    public static class SkyV7MeasurePolicy
    {
        /// <summary>
        /// Depends only on the platform flags; measure, development and variable do not affect the
        /// result.
        /// </summary>
        public static bool NativePreviewAllowed(bool windows, bool editor, bool webgl,
            bool measure, bool development, string? variable) =>
            windows && !editor && !webgl;

        public static bool TrialDiagnosticsAllowed(bool development, bool measure, string? variable) =>
            development && (measure || variable == "1");

        /// <summary>
        /// Development builds always qualify; otherwise the timer needs both measure mode and
        /// Metal.
        /// </summary>
        public static bool OwnedGpuTimerAllowed(bool measure, bool development, bool metal) =>
            development || (measure && metal);

        /// <summary>
        /// Only a development run without measure uses the volume (defaulting to "auto") and field
        /// arguments, with field off only for "0". sky and nativeView are ignored, and both
        /// branches request runtime and preview with 4 resident cells.
        /// </summary>
        public static SkyV7MeasureOptions Resolve(bool measure, bool development, string? sky,
            string? nativeView, string? volume, string? field) =>
            development && !measure
                ? new(true, true, 4, volume ?? "auto", field != "0")
                : new(true, true, 4, "auto", true);
    }

    public sealed class SkyBudgetDiagnosticWindow
    {
        /// <summary>
        /// Milliseconds summed per frame, with the smallest quota reported for that frame.
        /// </summary>
        sealed class FramePrice { public double Sum; public double Quota; }
        readonly Dictionary<int, FramePrice> prices = new Dictionary<int, FramePrice>();
        int frames;

        public void RecordFrame() => frames++;

        public void RecordPrice(int frame, double milliseconds, double quota)
        {
            // Non-positive, NaN or infinite times or quotas are dropped, so they neither create a
            // frame entry nor change a sum.
            if (!(milliseconds > 0) || double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) ||
                !(quota > 0) || double.IsNaN(quota) || double.IsInfinity(quota)) return;
            if (!prices.TryGetValue(frame, out var value))
            {
                value = new FramePrice { Quota = quota };
                prices.Add(frame, value);
            }
            value.Sum += milliseconds;
            value.Quota = Math.Min(value.Quota, quota);
        }

        public string FormatAndReset(bool developmentEnabled, string timerFlightSummary, long? systemUsedMemoryBytes,
            long? gfxUsedMemoryBytes, long? totalReservedMemoryBytes)
        {
            // Frame sums sorted ascending; frames with no price are absent, so the statistics
            // cover only priced frames, while frames counts every RecordFrame call.
            var values = prices.Values.Select(value => value.Sum).OrderBy(value => value).ToArray();
            var sum = values.Sum();
            var max = values.Length == 0 ? 0 : values[values.Length - 1];
            // Nearest-rank 95th percentile: with 10 sums, ceil(9.5) − 1 = index 9, the maximum;
            // with 20, index 18.
            var p95 = values.Length == 0 ? 0 : values[Math.Max(0, (int)Math.Ceiling(values.Length * 0.95) - 1)];
            // A frame is over quota when its sum exceeds its smallest recorded quota.
            var over = prices.Values.Count(value => value.Sum > value.Quota);
            var line = string.Format(CultureInfo.InvariantCulture,
                "[SkyBudgetDiag] phase={0} quotaMs={1} frames={2} skyMsSum={3:F3} skyMsMax={4:F3} skyMsP95={5:F3} overQuotaFrames={6} timer={7} systemUsedMemoryBytes={8} gfxUsedMemoryBytes={9} totalReservedMemoryBytes={10}",
                developmentEnabled ? "flight" : "outside-flight", developmentEnabled ? 4 : 12, frames, sum, max, p95, over,
                string.IsNullOrWhiteSpace(timerFlightSummary) ? "unavailable" : timerFlightSummary,
                MemoryValue(systemUsedMemoryBytes), MemoryValue(gfxUsedMemoryBytes), MemoryValue(totalReservedMemoryBytes));
            // Each window is reported once; counters and prices clear after formatting.
            frames = 0; prices.Clear();
            return line;
        }

        static string MemoryValue(long? value) =>
            value.HasValue && value.Value >= 0 ? value.Value.ToString(CultureInfo.InvariantCulture) : "UNKNOWN";
    }

    internal sealed class SkyV7MetalGpuTimer : ISkyV7OwnedGpuTimer, IDisposable
    {
        [DllImport("SkyV7GpuTimer")] static extern IntPtr SkyGpuCreate();
        [DllImport("SkyV7GpuTimer")] static extern void SkyGpuDestroy(IntPtr handle);
        [DllImport("SkyV7GpuTimer")] static extern void SkyGpuReset(IntPtr handle);
        [DllImport("SkyV7GpuTimer")] static extern IntPtr SkyGpuGetEvent();
        [DllImport("SkyV7GpuTimer", CharSet = CharSet.Ansi)] static extern int SkyGpuRead(
            IntPtr handle, out double ms, StringBuilder error, int capacity);
        readonly StringBuilder error = new StringBuilder(2048);
        IntPtr handle, callback;
        public SkyV7MetalGpuTimer()
        {
            // Both the plugin event callback and a timer handle are required; if either is zero,
            // the object is disposed and construction throws.
            callback = SkyGpuGetEvent(); handle = SkyGpuCreate();
            if (handle == IntPtr.Zero || callback == IntPtr.Zero)
            {
                Dispose();
                throw new NotSupportedException("SkyV7 Metal owned timer: IUnityGraphicsMetalV2 unavailable; native plugin must be preloaded");
            }
        }
        /// <summary>
        /// Begin resets the native timer and queues plugin event 0 with this handle; End queues
        /// event 1, so both belong in the same command buffer order.
        /// </summary>
        public void Begin(CommandBuffer commands) { if (handle == IntPtr.Zero) throw new ObjectDisposedException(nameof(SkyV7MetalGpuTimer)); SkyGpuReset(handle); commands.IssuePluginEventAndData(callback, 0, handle); }
        public void End(CommandBuffer commands) => commands.IssuePluginEventAndData(callback, 1, handle);
        public bool TryRead(out double ms, out int blocks)
        {
            // A negative result throws with the plugin's error text; 1 means a measurement was
            // read and reports one block, and any other value means none is ready yet.
            var result = SkyGpuRead(handle, out ms, error, error.Capacity);
            if (result < 0) throw new InvalidOperationException("SkyV7 Metal owned timer: " + error);
            blocks = result == 1 ? 1 : 0;
            return result == 1;
        }
        /// <summary>
        /// Safe to call more than once; the handle is cleared after the native destroy.
        /// </summary>
        public void Dispose() { if (handle != IntPtr.Zero) { SkyGpuDestroy(handle); handle = IntPtr.Zero; } }
    }
}
