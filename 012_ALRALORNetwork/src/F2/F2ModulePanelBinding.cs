/*
 * Turns a ship descriptor and readout model into module labels, mini-panel states, restart gating
 * and diagnostic text, and hands out increasing restart intent numbers. F2ModulePanelBinding keeps
 * per-revision state: a set of modules awaiting a restart result and a map of the last result code
 * for each module. Update clears both when it sees a new revision. A restart goes through
 * TryRestart, which marks the module pending so Panel hides its button. Result then clears the
 * pending mark and stores the code, which Detail shows instead of diagnostics.
 * F2RestartIntentSequence numbers those intents above every high-water mark seen for the current
 * session and ship.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
namespace ALRALOR.Network.F2 {
public static class F2ModuleDisplayNames {
 /// <summary>
 /// A duplicate label gets a 1-based ordinal among the modules that share it, and a unique label is
 /// left bare. For example, with three modules all resolving to COOLER, index 2 becomes "COOLER
 /// #3".
 /// </summary>
 public static string Name(F2ShipDescriptorProto descriptor,int index){ string label=BaseName(descriptor,index); if(Enumerable.Range(0,descriptor.Modules.Count).Count(i=>BaseName(descriptor,i)==label)>1) label+=" #"+Enumerable.Range(0,index+1).Count(i=>BaseName(descriptor,i)==label); return label; }
 private static string BaseName(F2ShipDescriptorProto d,int index){
 // Resolution order is: a present thrust channel bound to this module, then a present generator
 // binding, then the module Id, then its Kind, and otherwise UNKNOWN MODULE. Only the first four
 // channels are checked, one for each label.
 string[] ch={"MARCH ENGINE","RETRO THRUSTERS","STRAFE THRUSTERS","TURN THRUSTERS"}; for(int i=0;i<d.Channels.Count&&i<4;i++) if(d.Channels[i].Present&&d.Channels[i].ModuleIndex==index) return ch[i];
 if(d.Generator?.Present==true&&d.Generator.ModuleIndex==index) return "GENERATOR";
 switch(d.Modules[index].Id){case "engine-march":return ch[0];case "engine-retro":return ch[1];case "engine-strafe":return ch[2];case "engine-turn":return ch[3];case "generator":return "GENERATOR";case "hull-systems":return "SHIP SYSTEMS";case "mining-laser":return "MINING LASER";}
 switch(d.Modules[index].Kind){case "sensor":return "SENSORS";case "towing-beam":return "TOWING BEAM";case "generator":return "GENERATOR";case "active-radiator":return "RADIATOR";case "heater":return "HEATER";case "h2-cooler":case "water-cooler":return "COOLER";case "thermoinverter":return "THERMOINVERTER";default:return "UNKNOWN MODULE";}
}}
public sealed class F2ModulePanelBinding {
 private readonly HashSet<int> pending=new(); private readonly Dictionary<int,string> outcomes=new(); private F2ShipReadoutModel? model; private int revision=-1;
 /// <summary>
 /// A new revision drops all in-flight restarts and stored outcomes. The same revision only swaps
 /// the model and keeps them.
 /// </summary>
 public void Update(F2ShipReadoutModel next){ if(next.Revision!=revision){pending.Clear();outcomes.Clear();revision=next.Revision;} model=next;}
 /// <summary>
 /// Fails unless all of these hold: the model is Ready, the Id exists in the descriptor, the
 /// readout has a button panel at that index, and no restart is pending there. On success the index
 /// is marked pending, so a second press is refused until Result.
 /// </summary>
 public bool TryRestart(string module,out int index){index=-1; if(model?.State!=F2ReadoutState.Ready)return false; for(int i=0;i<model.Descriptor!.Modules.Count;i++) if(model.Descriptor.Modules[i].Id==module){index=i;break;} if(index<0||index>=model.Readout!.Modules.Length||!model.Readout.Modules[index].IsButton||pending.Contains(index))return false; pending.Add(index);return true;}
 /// <summary>
 /// The stored code stays until the next revision and takes the place of diagnostic text in Detail.
 /// </summary>
 public void Result(int index,string code){pending.Remove(index);outcomes[index]=code;}
 /// <summary>
 /// The button is turned off while a restart is pending or while the model is not Ready.
 /// </summary>
 public F2ModuleMiniPanelState Panel(int index){var p=F2AppliedPanelProjection.Copy(model!.Readout!.Modules[index]); if(pending.Contains(index)||model.State!=F2ReadoutState.Ready)p.IsButton=false;return p;}
 public string Detail(int index,F2FlightScheduleIngest flight)=>Detail(index,flight.Schedule,flight.LastSnapshotTick);
 /// <summary>
 /// Cause bits 0–15 map to reason table entries 2–17, each converted to display text and joined
 /// with " · ". For example, Causes 0b101 gives the reasons for Table[2] and Table[4]. Output reads
 /// IDLE when there is no request, a dash for a NaN ratio, and a percent otherwise.
 /// </summary>
 public string Detail(int index,F2FlightSchedule? schedule,ulong tick){ if(outcomes.TryGetValue(index,out var result))return result.ToUpperInvariant(); var o=model!.Readout!.Diagnostics[index]; string reasons=string.Join(" · ",Enumerable.Range(2,16).Where(i=>(o.Causes&(1u<<(i-2)))!=0).Select(i=>Reason(F2LimitReasonCodes.Table[i],model.Readout.Modules[index].Cause))); string output=!o.HasRequest?"IDLE":double.IsNaN(o.OutputRatio)?"—":F2ShipReadoutModel.Percent(o.OutputRatio); return reasons+(reasons.Length>0?" · ":"")+"OUTPUT "+output;}
 /// <summary>
 /// Returns null when the model or readout is missing, there is no request, or the ratio is NaN.
 /// </summary>
 public double? Output(int index,F2FlightScheduleIngest flight){var o=model?.Readout?.Diagnostics[index]; return o is{HasRequest:true,OutputRatio:var ratio}&&!double.IsNaN(ratio)?ratio:null;}
 public static string ModuleName(F2ShipDescriptorProto descriptor,int index)=>F2ModuleDisplayNames.Name(descriptor,index);
 /// <summary>
 /// A durability failure is shown as DAMAGE or WEAR depending on the module's cause. Any other
 /// cause or reason falls through to the plain mapping.
 /// </summary>
 public static string Reason(string reason,F2DurabilityCause cause)=>reason=="durability-failure"?(cause==F2DurabilityCause.Damage?"DAMAGE":cause==F2DurabilityCause.Wear?"WEAR":Reason(reason)):Reason(reason);
 /// <summary>
 /// Unlisted codes fall back to the service reason formatting in upper case, so "foo_bar" becomes
 /// "FOO BAR".
 /// </summary>
 public static string Reason(string reason)=>reason switch{"cold-derating"=>"COLD","hot-derating"=>"OVERHEAT","critical-hot-stop"=>"OVERHEAT","critical-cold-stop"or"ship-cold-protection"or"tank-cold-protection"=>"FROZEN","resource-empty"or"resource-reserved"=>"NO FUEL","mode-not-permitted"=>"OFF","power-limited"=>"POWER LIMITED",""or"idle"or null=>"",_=>F2ServiceClientState.Reason(reason).ToUpperInvariant()};}
public sealed class F2RestartIntentSequence {
 /// <summary>
 /// lastIssued is the last number handed out. resultHighWater is the highest intent acknowledged by
 /// results for the tracked session and ship.
 /// </summary>
 private string? session,ship; private ulong lastIssued,resultHighWater;
 /// <summary>
 /// A result for a ship other than the context's is ignored, and the high-water mark only ever
 /// rises.
 /// </summary>
 public void OnResult(ControlContextProto context,F2RestartResultProto? result){if(context==null||result==null||result.ShipInstanceId!=context.ShipInstanceId)return;Track(context);if(result.IntentHighWater>resultHighWater)resultHighWater=result.IntentHighWater;}
 /// <summary>
 /// The next number is one above the largest of the context high-water, the result high-water and
 /// the last issued number. For example, values 5, 7 and 6 give 8.
 /// </summary>
 public bool TryNext(ControlContextProto context,out ulong sequence){sequence=0;if(context?.F2==null)return false;Track(context);sequence=Math.Max(Math.Max(context.F2.IntentHighWater,resultHighWater),lastIssued)+1;lastIssued=sequence;return true;}
 /// <summary>
 /// A change of session generation or ship resets both counters to zero, so numbering restarts from
 /// the new context's high-water.
 /// </summary>
 private void Track(ControlContextProto context){if(session!=context.SessionGeneration||ship!=context.ShipInstanceId){session=context.SessionGeneration;ship=context.ShipInstanceId;lastIssued=resultHighWater=0;}}
 public void Reset(){session=ship=null;lastIssued=resultHighWater=0;}}
}
