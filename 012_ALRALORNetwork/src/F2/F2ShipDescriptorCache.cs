/*
 * Validates ship descriptors and caches them by the SHA-256 hex of their bytes, then resolves the
 * current descriptor from a context binding. Accept rejects an envelope or message over 65536
 * bytes, a hash mismatch, a parse failure or a wrong shape, counting accepted and refused messages
 * and keeping the refusal code. Bind and Refresh look up the bound hash, so a binding that arrives
 * before its descriptor yields null until Refresh runs after acceptance. ResetConnection empties
 * the cache but leaves the counters.
 */
using System;using System.Collections.Generic;using System.Security.Cryptography;using System.Text;using Google.Protobuf;using ALRALOR.Shared.Proto;
namespace ALRALOR.Network.F2 {
public sealed class F2ShipDescriptorCache {
 readonly Dictionary<string,F2ShipDescriptorProto> bySha=new(StringComparer.Ordinal);public F2ShipDescriptorProto? Current{get;private set;}public string? CurrentSha{get;private set;}public int Accepted,Refused;public string? LastRefusal{get;private set;}
 public bool Accept(F2ShipDescriptorMessageProto message,int envelopeBytes){LastRefusal=Refuse(message,envelopeBytes);if(LastRefusal!=null){Refused++;return false;}Accepted++;return true;}
 /// <summary>
 /// The hash covers the raw descriptor bytes before parsing. The descriptor must have exactly four
 /// channels and at most 16 modules. A valid descriptor replaces any earlier entry with the same
 /// hash.
 /// </summary>
 string? Refuse(F2ShipDescriptorMessageProto message,int envelopeBytes){if(message==null||message.Descriptor_==null||message.Descriptor_.IsEmpty||message.DescriptorSha256==null)return "EMPTY";if(envelopeBytes>65536||message.CalculateSize()>65536)return "TOO_BIG";byte[] bytes=message.Descriptor_.ToByteArray();string hash;using(var sha=SHA256.Create())hash=Hex(sha.ComputeHash(bytes));if(!string.Equals(hash,Hex(message.DescriptorSha256.ToByteArray()),StringComparison.Ordinal))return "SHA_MISMATCH";F2ShipDescriptorProto parsed;try{parsed=F2ShipDescriptorProto.Parser.ParseFrom(bytes);}catch(InvalidProtocolBufferException){return "PARSE_FAILED";}if(parsed.Channels.Count!=4||parsed.Modules.Count>16)return "SHAPE";bySha[hash]=parsed;return null;}
 public void Bind(F2ContextBindingProto? binding){CurrentSha=binding?.DescriptorSha256==null||binding.DescriptorSha256.Length==0?null:Hex(binding.DescriptorSha256.ToByteArray());Current=CurrentSha!=null&&bySha.TryGetValue(CurrentSha,out var descriptor)?descriptor:null;}
 public void Refresh(){Current=CurrentSha!=null&&bySha.TryGetValue(CurrentSha,out var descriptor)?descriptor:null;}
 public void ResetConnection(){bySha.Clear();Current=null;CurrentSha=null;LastRefusal=null;}
 public bool Contains(string? sha)=>sha!=null&&bySha.ContainsKey(sha);
 public static string Hex(byte[] bytes){var s=new StringBuilder(bytes.Length*2);foreach(var b in bytes)s.Append(b.ToString("x2"));return s.ToString();}
}}
