/*
 * Runs the client side of station services: requesting price quotes, confirming them, and
 * re-quoting a single repair item before confirming it. Request sends at most one quote every half
 * second and skips a repeat for an unchanged fingerprint. It sends nothing while a confirm is
 * pending or a price change awaits review. Receive of a quote accepts only the reply to the
 * current request id. Confirm builds a pending operation from the held quote, and Receive of a
 * result clears it when the matching request and operation numbers come back. Every state change
 * raises Changed.
 */
using System;using System.Globalization;using System.Linq;using System.Threading;using ALRALOR.Shared.Proto;
namespace ALRALOR.Network.F2 {
public sealed class F2ServiceClientState {
 /// <summary>
 /// nextRequest is shared by all instances and incremented with Interlocked, so request ids stay
 /// distinct within the process. request holds the id whose reply is expected, and Reset sets it to
 /// 0.
 /// </summary>
 static long nextRequest;ulong request;public string Notice{get;private set;}="";double nextQuote;string? input;ShipServiceLineProto? repairLine;public ShipServiceQuoteProto? Quote{get;private set;}public ShipServiceConfirmProto? Pending{get;private set;}public bool PriceChanged{get;private set;}public event Action? Changed;
 public bool SelectingRepair=>repairLine!=null;
 public void Reset(){Quote=null;Pending=null;repairLine=null;request=0;input=null;nextQuote=0;Notice="";PriceChanged=false;Changed?.Invoke();}
 /// <summary>
 /// While a repair item is being checked, the same repair request id is re-sent at the throttle
 /// rate instead of a new quote.
 /// </summary>
 public ShipServiceQuoteRequestProto? Request(ShipServiceKindProto kind,string fingerprint,double now,string[]? repairs=null){if(Pending!=null||PriceChanged||now<nextQuote)return null;if(SelectingRepair){nextQuote=now+.5;return RepairRequest();}if(input==fingerprint&&Quote!=null)return null;input=fingerprint;nextQuote=now+.5;var value=new ShipServiceQuoteRequestProto{RequestId=request=(ulong)Interlocked.Increment(ref nextRequest),Kind=kind};if(repairs!=null)value.RepairItems.AddRange(repairs);return value;}
 /// <summary>
 /// Works only from an existing repair quote and only for an item listed in it. The line is kept as
 /// the expected price, and a fresh request id is used.
 /// </summary>
 public ShipServiceQuoteRequestProto? RequestRepairItem(string item,double now=0){if(Pending!=null||SelectingRepair||Quote==null||Quote.Kind!=ShipServiceKindProto.ShipServiceKindRepair)return null;var line=Quote.Lines.FirstOrDefault(value=>value.ItemId==item);if(line==null)return null;repairLine=line.Clone();PriceChanged=false;request=(ulong)Interlocked.Increment(ref nextRequest);nextQuote=now+.5;Notice="Checking repair price…";Changed?.Invoke();return RepairRequest();}
 private ShipServiceQuoteRequestProto RepairRequest()=>new(){RequestId=request,Kind=ShipServiceKindProto.ShipServiceKindRepair,RepairItems={repairLine!.ItemId}};
 /// <summary>
 /// A repair check passes only if the reply is ok, of repair kind, carries exactly the expected
 /// line unchanged, and totals its credits. In that case a pending confirm is built and returned at
 /// once. Any mismatch drops the selection and resets quoting, but an insufficient_funds refusal is
 /// kept as Quote so it can be shown.
 /// </summary>
 public ShipServiceConfirmProto? Receive(ShipServiceQuoteProto quote){if(quote.RequestId!=request||Pending!=null)return null;if(repairLine!=null){var expected=repairLine;repairLine=null;if(quote.Ok&&quote.Kind==ShipServiceKindProto.ShipServiceKindRepair&&quote.Lines.Count==1&&quote.Lines[0].Equals(expected)&&quote.TotalCredits==expected.Credits){Quote=quote.Clone();Pending=new(){RequestId=quote.RequestId,OperationNumber=quote.OperationNumber,QuoteDigest=quote.Digest,Kind=quote.Kind,RepairItems={expected.ItemId}};PriceChanged=false;Notice="Pending — retry sends the same operation";Changed?.Invoke();return Pending.Clone();}Quote=!quote.Ok&&quote.Reason=="insufficient_funds"?quote.Clone():null;request=0;input=null;nextQuote=0;PriceChanged=false;Notice=quote.Ok?"Price changed — review and repair again":Reason(quote.Reason);Changed?.Invoke();return null;}Quote=quote.Clone();Notice=quote.Ok?"":Reason(quote.Reason);Changed?.Invoke();return null;}
 /// <summary>
 /// Repeated calls return the same pending operation, so a retry resends the same operation number.
 /// Nothing is built while a repair check runs or without an ok quote.
 /// </summary>
 public ShipServiceConfirmProto? Confirm(string[]? repairs=null){if(Pending!=null)return Pending.Clone();if(SelectingRepair)return null;if(Quote?.Ok!=true)return null;Pending=new(){RequestId=Quote.RequestId,OperationNumber=Quote.OperationNumber,QuoteDigest=Quote.Digest,Kind=Quote.Kind};if(repairs!=null)Pending.RepairItems.AddRange(repairs);PriceChanged=false;Notice="Pending — retry sends the same operation";Changed?.Invoke();return Pending.Clone();}
 /// <summary>
 /// Results for any other request or operation are ignored. After a non-repair result, the server's
 /// fresh quote, if any, becomes current and its id becomes the expected one. After a repair result
 /// the quote is dropped. A quote_changed reason sets PriceChanged only for non-repair results,
 /// which blocks Request until Confirm, a repair check or Reset clears it.
 /// </summary>
 public void Receive(ShipServiceResultProto result){if(Pending==null||result.RequestId!=Pending.RequestId||result.OperationNumber!=Pending.OperationNumber)return;bool repair=Pending.RepairItems.Count>0;Pending=null;input=null;nextQuote=0;Quote=repair?null:result.FreshQuote?.Clone();PriceChanged=!repair&&result.Reason=="quote_changed";if(Quote!=null)request=Quote.RequestId;else request=0;Notice=result.Reason=="quote_changed"?"Price changed — review and confirm again":result.Status==ShipServiceStatusProto.ShipServiceStatusRefused?Reason(result.Reason):"Service completed";Changed?.Invoke();}
 /// <summary>
 /// For example, "bay_is-closed" becomes "bay is closed", and an empty or null reason reads
 /// "Service unavailable".
 /// </summary>
 public static string Reason(string reason)=>reason=="insufficient_funds"?"Insufficient funds":string.IsNullOrEmpty(reason)?"Service unavailable":reason.Replace('_',' ').Replace('-',' ');
 public static string LineText(ShipServiceKindProto kind,ShipServiceLineProto line,F2ShipDescriptorProto? descriptor){
  // Charge and fuel take their capacity from the descriptor, defaulting to 0, which is shown as a
  // dash. Hull repair uses its own after value, so it reads 100%, and other repairs are scaled
  // against 1. A module repair is labelled with its display name, or "Module" if it is not found.
  var item=line.ItemId;double capacity=kind switch{ShipServiceKindProto.ShipServiceKindCharge=>descriptor?.ChargeCapacityJ??0,ShipServiceKindProto.ShipServiceKindFuel=>descriptor?.Resources.FirstOrDefault(r=>r.Id==item)?.CapacityKg??0,_=>item=="hull"?line.After:1};string label=kind switch{ShipServiceKindProto.ShipServiceKindCharge=>"Charge",ShipServiceKindProto.ShipServiceKindFuel=>"Fuel",_=>"Hull"};if(kind==ShipServiceKindProto.ShipServiceKindRepair&&line.ItemId!="hull"){int i=descriptor?.Modules.ToList().FindIndex(m=>m.Id==line.ItemId)??-1;label=i>=0?F2ModulePanelBinding.ModuleName(descriptor!,i):"Module";}
  // Rounds up, with a tiny epsilon so exact values are not pushed over, and caps at 100. The
  // before value is capped at 99 unless it is already full. For example, 995 of 1000 rounds up to
  // 100 but shows 99% before purchase.
  static string percent(double value,double capacity,bool beforePurchase)=>capacity<=0?"—":Math.Min(beforePurchase&&value<capacity?99:100,Math.Ceiling(Math.Max(0,value)*100/capacity-1e-9)).ToString("0",CultureInfo.InvariantCulture)+"%";
  var before=percent(line.Before,capacity,true);var after=percent(line.After,capacity,false);
  // A fuel line reads like "Fuel 40% → 100% · +600 kg · 120 cr". Repair lines put " · " between
  // the label and the percents.
  return label+(kind==ShipServiceKindProto.ShipServiceKindRepair?" · ":" ")+before+" → "+after+(kind==ShipServiceKindProto.ShipServiceKindFuel?" · +"+line.Units.ToString(CultureInfo.InvariantCulture)+" kg":"")+" · "+line.Credits.ToString(CultureInfo.InvariantCulture)+" cr";
 }
}
public static class F2ServiceDirectory {
 /// <summary>
 /// Repair counts as offered only when its generation is above zero, and it shows size and
 /// generation, such as "Repair 2/G3".
 /// </summary>
 public static string Describe(StationServicesProto? services)=>services==null?"No services":(services.FuelSpecies.Count>0?"Fuel: "+string.Join(", ",services.FuelSpecies):"Fuel not offered")+(services.ChargeElectric?" · Charge":" · Charge not offered")+(services.RepairGeneration>0?" · Repair "+services.RepairSize+"/G"+services.RepairGeneration:" · Repair not offered");
 /// <summary>
 /// For repair a station must offer a generation above zero; for fuel it must sell at least one
 /// resource the ship carries. Unknown distances sort last, and ties break on sector and then
 /// station id, so the pick is stable. The name falls back to the station id when there is no "en"
 /// entry.
 /// </summary>
 public static string Nearest(WorldDirectoryProto? world,F2ShipDescriptorProto? descriptor,bool repair,Func<uint,uint,double?> distance){if(world==null||descriptor==null)return "—";var best=world.Stations.Where(s=>s.Services!=null&&(repair?s.Services.RepairGeneration>0:descriptor.Resources.Any(r=>s.Services.FuelSpecies.Contains(r.Id)))).Select(s=>(station:s,metres:distance(s.SectorId,s.StationId))).OrderBy(x=>x.metres??double.MaxValue).ThenBy(x=>x.station.SectorId).ThenBy(x=>x.station.StationId).FirstOrDefault();if(best.station==null)return "No compatible service in this world";return (best.station.NameByLocale.TryGetValue("en",out var name)?name:"Station "+best.station.StationId)+(best.metres==null?" · distance unknown":" · "+(best.metres.Value/1000).ToString("0.0",CultureInfo.InvariantCulture)+" km");}}
}
