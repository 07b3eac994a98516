/*
 * Decodes a wire readout against its descriptor into an F2ShipReadout and returns null on any
 * inconsistency rather than a partial value. Modules use eight bytes each, and each module's three
 * diagnostic bytes combine with its last panel byte into one 32-bit word.
 */
using System;using System.Linq;using Google.Protobuf;using ALRALOR.Shared.PowerThermal.Flight;using ALRALOR.Shared.Proto;
namespace ALRALOR.Network.F2 {
public static class F2ShipReadoutIngest {
 public static F2ShipReadout? Decode(F2ShipReadoutProto? p,F2ShipDescriptorProto? descriptor,ulong tick){
  // Rejects schema versions other than 1, zero modules, more than 16 modules or 3 resources, and
  // mismatched buffer lengths. It also rejects a differing reason table and negative, NaN or
  // infinite fuel, charge or temperature.
  if(p==null||descriptor==null||p.HudSchemaVersion!=1||descriptor.HudSchemaVersion!=1||descriptor.Modules.Count==0||descriptor.Modules.Count>16||descriptor.Resources.Count>3||p.FuelKg.Count!=descriptor.Resources.Count||p.Modules.Length!=descriptor.Modules.Count*8||p.ModuleDiagnostics.Length!=descriptor.Modules.Count*3||p.LimitReasons.Length!=4||p.Flags>=32||!F2HudCodec.ValidElectric(p.ElectricSupply)||!descriptor.ReasonCodes.SequenceEqual(F2LimitReasonCodes.Table)||p.FuelKg.Any(x=>!Finite(x)||x<0)||!Finite(p.ChargeJ)||p.ChargeJ<0||!Finite(p.TemperatureK)||p.TemperatureK<=0)return null;
  var raw=p.Modules.ToByteArray();var value=new F2ShipReadout{Tick=tick,HudSchemaVersion=p.HudSchemaVersion,ElectricSupply=p.ElectricSupply,FuelKg=p.FuelKg.ToArray(),ChargeJ=p.ChargeJ,TemperatureK=p.TemperatureK,Flags=(F2ReadoutFlags)p.Flags,Modules=new F2ModuleMiniPanelState[descriptor.Modules.Count],Diagnostics=new F2ModuleObservation[descriptor.Modules.Count]};
  for(int i=0;i<4;i++){if(p.LimitReasons[i]>=descriptor.ReasonCodes.Count)return null;value.LimitReasons[i]=F2LimitReasonCodes.Reason(p.LimitReasons[i],descriptor.ReasonCodes);}
  // Panel byte 7 is the low byte and the diagnostic bytes fill the higher ones. For example, 0x12
  // with diagnostics 0x34, 0x56 and 0x78 packs to 0x78563412.
  try{for(int i=0;i<descriptor.Modules.Count;i++){var m=descriptor.Modules[i];int o=i*8;if(raw[o+1]>100||raw[o+2]>99||raw[o+3]>10||((raw[o]>>5)&3)>2||!Enum.IsDefined(typeof(F2DurabilityCause),(int)raw[o+4]))return null;value.Modules[i]=F2PanelCodec.Decode(raw,o,m.Id,m.Bands?.RestartColdK??0,m.Bands?.RestartHotK??0);uint packed=raw[o+7];for(int l=0;l<3;l++)packed|=(uint)p.ModuleDiagnostics[i*3+l]<<(8*(l+1));value.Diagnostics[i]=F2HudCodec.Unpack(packed);}}
  catch(ArgumentException){return null;}
  return value;
 }
 static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
}}
