/*
 * Detects earlier launches that died during heavy work and records outcomes in recovery state that
 * the store keeps per stamp. The constructor reads capability and this process's identity. In one
 * transaction it counts unaccounted arm records whose process is confirmed dead, then fixes this
 * launch's decision. RunHeavy and EnsureArmed write an arm record before work, and Finish, Quit or
 * the AwaitCleanup callback settle or remove it. Any storage exception sets Cause to Storage and
 * stops further arming and finishing.
 */
namespace ALRALOR.Game.SkyV7;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

[DataContract]
public sealed class SkyV7GuardLaunch
{
   /// <summary>
   /// Recovery epoch at the moment this launch's decision was recorded.
   /// </summary>
   [DataMember] public long Epoch;
   [DataMember] public bool ChoiceRequired;
}

[DataContract]
public sealed class SkyV7GuardRecovery
{
   [DataMember] public int Schema = 1;
   /// <summary>
   /// Attempt ids already settled, so a dead arm is counted at most once across launches.
   /// </summary>
   [DataMember] public List<string> Accounted = [];
   [DataMember] public Dictionary<string, SkyV7GuardLaunch> Launches = [];
   [DataMember] public long Epoch;
   /// <summary>
   /// Capped at 2 by the constructor, which matches the range Validate accepts.
   /// </summary>
   [DataMember] public int ConsecutiveDeaths;
   [DataMember] public double BlockedUntilUtc;

   /// <summary>
   /// Rejects state outside what the guard writes: an unknown schema, null collections, a death
   /// count outside 0..2, a negative epoch, a non-finite or negative block time, or a launch
   /// decision newer than the state epoch. Throwing inside a transaction routes the caller into
   /// Fail.
   /// </summary>
   public void Validate()
   {
      if (Schema != 1 || Accounted == null || Launches == null || ConsecutiveDeaths < 0
         || ConsecutiveDeaths > 2 || Epoch < 0 || double.IsNaN(BlockedUntilUtc)
         || double.IsInfinity(BlockedUntilUtc) || BlockedUntilUtc < 0)
         throw new InvalidDataException("Invalid launch recovery");
      foreach (var (_, value) in Launches)
         if (value == null || value.Epoch < 0 || value.Epoch > Epoch)
            throw new InvalidDataException("Invalid launch decision");
   }
}

[DataContract]
public sealed class SkyV7GuardArm
{
   [DataMember] public int Schema = 1;
   [DataMember] public string Stamp = "";
   [DataMember] public string Owner = "";
   [DataMember] public string Attempt = "";
   [DataMember] public bool Armed = true;
   [DataMember] public long Epoch;
   [DataMember] public double StartedUtc;
   [DataMember] public int ProcessId;
   [DataMember] public long ProcessStartTicks;
}

[DataContract]
public sealed class SkyV7CapabilityFact
{
   [DataMember] public int Schema = 1;
   [DataMember] public string Profile = "";
}

public sealed class SkyV7LaunchGuard
{
   private readonly ISkyV7LaunchGuardStore store;
   private readonly ISkyV7OwnerProbe owners;
   private readonly ISkyV7CapabilityStore capability;
   private readonly string stamp;
   private readonly string launch;
   private readonly string profile;
   private readonly Func<double> now;
   private readonly Action<string> diagnostic;
   private readonly int ownerId;
   private readonly long ownerStart;
   /// <summary>
   /// Non-null only between a successful store.Arm and the removal of that record.
   /// </summary>
   private SkyV7GuardArm arm;
   /// <summary>
   /// Finish resets the death count only while the state epoch still equals this value, that is,
   /// when no death was counted after this launch's decision.
   /// </summary>
   private long epoch;
   private bool closed, storageFailed;
   public bool CleanupPending { get; private set; }
   public bool ChoiceRequired { get; private set; }
   public bool Capable { get; private set; }
   public SkyV7LaunchGuardCause Cause { get; private set; }
   public int ConsecutiveDeaths { get; private set; }
   public bool Armed => arm != null;

   public SkyV7LaunchGuard(ISkyV7LaunchGuardStore store, ISkyV7OwnerProbe owners, string stamp,
      string launch, Func<double> now, Action<string> diagnostic = null,
      ISkyV7CapabilityStore capability = null, string profile = "")
   {
      this.store = store;
      this.owners = owners;
      this.stamp = stamp;
      this.launch = launch;
      this.now = now;
      this.diagnostic = diagnostic;
      this.capability = capability;
      this.profile = profile;
      // A capability read that throws counts as not capable.
      if (capability != null)
      {
         try
         {
            Capable = capability.ReadCapable(profile);
         }
         catch (Exception)
         {
            Capable = false;
         }
      }
      try
      {
         // A zero pid and start make OwnerState return Unknown for this process's arm records, so
         // later launches never count them as deaths.
         if (!owners.TryCurrent(out ownerId, out ownerStart))
         {
            ownerId = 0;
            ownerStart = 0;
         }
      }
      catch (Exception)
      {
         ownerId = 0;
         ownerStart = 0;
      }
      try
      {
         store.Transaction(stamp, state =>
         {
            state.Validate();
            // A launch id already in state reuses its stored decision, so building the guard again
            // for the same launch does not recount deaths.
            if (!state.Launches.TryGetValue(launch, out SkyV7GuardLaunch value))
            {
               bool choice = false;
               // Only arms confirmed Dead are settled here; Unknown or live owners stay
               // unaccounted for later launches. For example, deaths=1 with two dead arms gives
               // min(2,2)=2, then min(2,3)=2, and the epoch rises by 2.
               foreach (SkyV7GuardArm previous in store.ReadArms(stamp))
                  if (!state.Accounted.Contains(previous.Attempt) && OwnerState(previous) == SkyV7OwnerState.Dead)
                  {
                     state.Accounted.Add(previous.Attempt);
                     choice = true;
                     state.ConsecutiveDeaths = Math.Min(2, state.ConsecutiveDeaths + 1);
                     state.Epoch++;
                  }
               value = new SkyV7GuardLaunch
               {
                  ChoiceRequired = choice,
                  Epoch = state.Epoch
               };
               state.Launches.Add(launch, value);
            }
            ChoiceRequired = value.ChoiceRequired;
            epoch = value.Epoch;
            Cause = value.ChoiceRequired ? SkyV7LaunchGuardCause.PreviousDeath : SkyV7LaunchGuardCause.None;
            ConsecutiveDeaths = state.ConsecutiveDeaths;
            return true;
         });
      }
      catch (Exception error)
      {
         Fail(error);
      }
   }

   private SkyV7OwnerState OwnerState(SkyV7GuardArm previous)
   {
      // Missing process identity or a probe that throws yields Unknown, which never counts as a
      // death.
      if (previous.ProcessId <= 0 || previous.ProcessStartTicks <= 0)
         return SkyV7OwnerState.Unknown;
      try
      {
         return owners.Check(previous.ProcessId, previous.ProcessStartTicks);
      }
      catch (Exception)
      {
         return SkyV7OwnerState.Unknown;
      }
   }

   /// <summary>
   /// The length prefix keeps client and generator apart: ("ab","c") hashes "2:abc" while
   /// ("a","bc") hashes "1:abc". The result is lowercase hex.
   /// </summary>
   public static string Stamp(string client, string generator)
   {
      using SHA256 sha = SHA256.Create();
      return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(client.Length + ":" + client + generator))).Replace("-", "").ToLowerInvariant();
   }

   /// <summary>
   /// Code 1 is a weekly block while now is before blockedUntilUtc and a previous death afterwards;
   /// unknown codes give None.
   /// </summary>
   public static SkyV7LaunchGuardCause BrowserCause(int code, double blockedUntilUtc, double now)
   {
      return code switch
      {
         1 when now < blockedUntilUtc => SkyV7LaunchGuardCause.WeeklyBlock,
         1 => SkyV7LaunchGuardCause.PreviousDeath,
         2 => SkyV7LaunchGuardCause.GraphicsLost,
         3 => SkyV7LaunchGuardCause.Storage,
         _ => SkyV7LaunchGuardCause.None,
      };
   }

   /// <summary>
   /// Passes 0 as the block time because this guard's Cause is only ever None, PreviousDeath or
   /// Storage, so the until field prints none.
   /// </summary>
   public void ReportDecision() => EmitDecision(diagnostic, () => DecisionLine(false, Cause, 0, Capable, ChoiceRequired));
   public static string DecisionLine(bool minimal, SkyV7LaunchGuardCause cause, double blockedUntilUtc,
      bool capable, bool choiceRequired)
      => DecisionLine(minimal, cause, blockedUntilUtc) + " capable=" + (capable ? "yes" : "unknown")
         + " choice=" + (choiceRequired ? "required" : "none");
   public static string DecisionLine(bool minimal, SkyV7LaunchGuardCause cause, double blockedUntilUtc)
   {
      string value = cause switch
      {
         SkyV7LaunchGuardCause.PreviousDeath => "previous-death",
         SkyV7LaunchGuardCause.WeeklyBlock => "weekly-block",
         SkyV7LaunchGuardCause.Storage => "storage-failure",
         SkyV7LaunchGuardCause.GraphicsLost => "webgl-context-lost",
         _ => "none",
      };
      // blockedUntilUtc is in Unix seconds and is scaled to milliseconds. The upper bound is the
      // last second DateTimeOffset can hold, keeping FromUnixTimeMilliseconds in range. NaN and
      // both infinities print invalid.
      string until = cause != SkyV7LaunchGuardCause.WeeklyBlock ? "none"
         : (double.IsNaN(blockedUntilUtc) || blockedUntilUtc < 0
            || blockedUntilUtc > 253_402_300_799d
               ? "invalid"
               : DateTimeOffset.FromUnixTimeMilliseconds((long)(blockedUntilUtc * 1000)).UtcDateTime
                  .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
      return "launch-guard decision=" + (minimal ? "minimal" : "full") + " cause=" + value
         + " until=" + until;
   }

   /// <summary>
   /// The line is built only when a sink exists, and exceptions from building or emitting it are
   /// swallowed.
   /// </summary>
   internal static void EmitDecision(Action<string> diagnostic, Func<string> line)
   {
      if (diagnostic == null)
         return;
      try
      {
         diagnostic(line());
      }
      catch (Exception)
      {
      }
   }

   /// <summary>
   /// Cause becomes Storage on every call, but the diagnostic is emitted only once. storageFailed
   /// also stops later arming and finishing.
   /// </summary>
   private void Fail(Exception error)
   {
      Cause = SkyV7LaunchGuardCause.Storage;
      if (storageFailed)
         return;
      storageFailed = true;
      diagnostic?.Invoke("launch-guard storage failure: " + error.GetType().Name);
   }

   /// <summary>
   /// Returns false only when closed or awaiting cleanup. After a storage failure it returns true
   /// without arming, so the work still runs but is unguarded.
   /// </summary>
   public bool EnsureArmed()
   {
      if (closed || CleanupPending)
         return false;
      if (arm != null || storageFailed)
         return true;
      var candidate = new SkyV7GuardArm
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
         store.Arm(candidate);
         arm = candidate;
      }
      catch (Exception error)
      {
         Fail(error);
         // Removes any partly written arm on a best-effort basis; removal errors are ignored, and
         // the method still reports true.
         try
         {
            store.Remove(candidate);
         }
         catch (Exception)
         {
         }
      }
      return true;
   }
   public void MarkCapable()
   {
      if (Capable || capability == null)
         return;
      try
      {
         capability.WriteCapable(profile);
         Capable = true;
      }
      catch (Exception)
      {
      }
   }

   /// <summary>
   /// If work throws, the exception propagates and the arm record stays in place.
   /// </summary>
   public bool RunHeavy(Action work)
   {
      if (!EnsureArmed())
         return false;
      work();
      return true;
   }

   /// <summary>
   /// Does nothing unless the work completed and this guard holds a live arm without a storage
   /// failure.
   /// </summary>
   public void Finish(bool success, bool complete)
   {
      if (!complete || arm == null || closed || storageFailed)
         return;
      SkyV7GuardArm own = arm;
      try
      {
         store.Transaction(stamp, state =>
         {
            state.Validate();
            if (!state.Accounted.Contains(own.Attempt))
               state.Accounted.Add(own.Attempt);
            // A failed finish still settles the attempt, so it is not later counted as a death,
            // but only a success in the same epoch clears the death count and the block.
            if (success && state.Epoch == own.Epoch)
            {
               state.ConsecutiveDeaths = 0;
               state.BlockedUntilUtc = 0;
               ConsecutiveDeaths = 0;
            }
            return true;
         });
         // The arm is removed only after the transaction succeeds; if either step throws, arm
         // stays set and storageFailed blocks further Finish calls.
         store.Remove(own);
         arm = null;
      }
      catch (Exception error)
      {
         Fail(error);
      }
   }

   /// <summary>
   /// Closing first means EnsureArmed and Finish do nothing afterwards, even when removal fails.
   /// </summary>
   public void Quit()
   {
      closed = true;
      if (arm == null)
      {
         diagnostic?.Invoke("launch-guard quit armed=false removed=false reason=not-armed");
         return;
      }
      string reason;
      try
      {
         store.Remove(arm);
         arm = null;
         reason = "removed=true reason=removed";
      }
      catch (Exception error)
      {
         Fail(error);
         reason = "removed=false reason=remove-failed:" + error.GetType().Name;
      }
      diagnostic?.Invoke("launch-guard quit armed=true " + reason);
   }

   /// <summary>
   /// Blocks arming until the returned callback runs. The callback settles the captured arm as a
   /// failure only if that same arm is still held.
   /// </summary>
   public Action AwaitCleanup()
   {
      SkyV7GuardArm own = arm;
      CleanupPending = true;
      return () =>
      {
         CleanupPending = false;
         if (ReferenceEquals(arm, own))
            Finish(false, true);
      };
   }
}
