/*
 * Maps a quality level to fixed mesh-density counts: Full uses four layers and 1200 arcs, Low uses
 * two layers and 512 arcs, and any other value throws.
 */
using System;
namespace ALRALOR.Game.Fields{
public readonly struct SolarWindVisualProfile{
 /// <summary>
 /// Only two-layer profiles pack two depth sets into each mesh.
 /// </summary>
 public int DepthSetsPerMesh=>Layers==2?2:1;
 public readonly int Layers,Arcs,AlongSegments,CrossSegments;
 /// <summary>
 /// Four-layer profiles double the body resolution, 512×32 against 256×16.
 /// </summary>
 public int BodyAngularSegments=>Layers==4?512:256;
 public int BodyCrossSegments=>Layers==4?32:16;
 public const float AngularRate=.0032f;
 public const int PrimaryMacroArcs=128;
 public const float BodyHalfHeightM=750;
 SolarWindVisualProfile(int layers,int arcs,int along,int cross){Layers=layers;Arcs=arcs;AlongSegments=along;CrossSegments=cross;}
 public static SolarWindVisualProfile For(SolarWindQuality quality){switch(quality){case SolarWindQuality.Full:return new SolarWindVisualProfile(4,1200,5,8);case SolarWindQuality.Low:return new SolarWindVisualProfile(2,512,4,6);default:throw new ArgumentOutOfRangeException(nameof(quality));}}}}
