/*
 * Defines data-contract records for launch recovery, a per-launch choice, an armed launch marker
 * and a capability fact. Only the recovery record validates itself. It throws InvalidDataException
 * when a schema, collection, count, epoch or time field is out of range.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
 
 namespace ALRALOR.Game.SkyV7
 {
     [DataContract]
     public sealed class SkyV7GuardLaunch { [DataMember] public bool ChoiceRequired; [DataMember] public long Epoch; }
     [DataContract]
     public sealed class SkyV7GuardRecovery
     {
         [DataMember] public int Schema=1;
         [DataMember] public List<string> Accounted=new List<string>();
         [DataMember] public Dictionary<string,SkyV7GuardLaunch> Launches=new Dictionary<string,SkyV7GuardLaunch>();
         [DataMember] public int ConsecutiveDeaths;
         [DataMember] public long Epoch;
         [DataMember] public double BlockedUntilUtc;
         public void Validate()
         {
             // ConsecutiveDeaths is held to 0..2, and BlockedUntilUtc must be finite and
             // non-negative.
             if(Schema!=1||Accounted==null||Launches==null||ConsecutiveDeaths<0||ConsecutiveDeaths>2||Epoch<0||double.IsNaN(BlockedUntilUtc)||double.IsInfinity(BlockedUntilUtc)||BlockedUntilUtc<0)
                 throw new InvalidDataException("Invalid launch recovery");
             // Every launch decision must be non-null, with an epoch from 0 up to the recovery's
             // own Epoch.
             foreach(SkyV7GuardLaunch launch in Launches.Values) if(launch==null||launch.Epoch<0||launch.Epoch>Epoch) throw new InvalidDataException("Invalid launch decision");
         }
     }
     [DataContract]
     public sealed class SkyV7GuardArm
     {
         /// <summary>
         /// Schema and the string fields start at 1 and empty, and Armed starts as true when the
         /// record is constructed in code.
         /// </summary>
         [DataMember] public int Schema=1; [DataMember] public string Stamp=""; [DataMember] public string Owner=""; [DataMember] public string Attempt=""; [DataMember] public long Epoch;
         [DataMember] public double StartedUtc; [DataMember] public int ProcessId; [DataMember] public long ProcessStartTicks; [DataMember] public bool Armed=true;
     }
     [DataContract]
     public sealed class SkyV7CapabilityFact { [DataMember] public int Schema=1; [DataMember] public string Profile=""; }
 }
