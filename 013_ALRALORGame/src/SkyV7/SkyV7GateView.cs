/*
 * Points the camera at a jump gate chosen by a 1-based ordinal in WebGL development builds.
 * TryResolve reads the ordinal from the page query. TrySelect ranks the gates that have a
 * destination by their distance from the ship, and TryForcedDestination uses Ordinal to report the
 * chosen gate's destination sector. ApplyIfRequested places the camera CameraStandoffM out along
 * the Target gate's rotation and turns it to face that gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ALRALOR.Network;
using ALRALOR.Network.World;
using UnityEngine;
 
 namespace ALRALOR.Game.SkyV7
 {
     /// <summary>
     /// Ordinal 1..N indexes the gates with a destination, ordered by range from the ship, then by gate id.
     /// The camera only observes an existing gate; it never sends a transit or changes route state.
     /// </summary>
     internal static class SkyV7GateView
     {
         internal const float CameraStandoffM = 900f;
         static bool parsed; static int ordinal;
         /// <summary>
         /// When OrdinalForTests is set, it overrides the stored ordinal.
         /// </summary>
         internal static int Ordinal { get { return OrdinalForTests ?? ordinal; } }
         internal static int? OrdinalForTests;
         internal static JumpGateSnapshot? Target;
 
         internal static bool TryResolve(bool webgl, bool development, string query, out int resolvedOrdinal, out string reason)
         {
             resolvedOrdinal = 0; reason = "";
             string value = null;
             bool present = false;
             // Every query part is scanned, so with repeated skyGateView keys the last one wins.
             // For example, "?a=1&skyGateView=3" yields 3.
             foreach (string part in (query ?? "").TrimStart('?').Split('&'))
             {
                 if (part.Length == 0) continue;
                 int separator = part.IndexOf('=');
                 string key = separator < 0 ? part : part.Substring(0, separator);
                 if (key != "skyGateView") continue;
                 present = true;
                 // A bare key with no '=' gives an empty value, which then fails parsing and sets
                 // a reason.
                 value = separator < 0 ? "" : part.Substring(separator + 1);
             }
             // An absent key returns false with an empty reason, unlike the rejected cases below.
             if (!present) return false;
             if (!webgl || !development) { reason = "окно Ворот под параметром доступно только WebGL Development"; return false; }
             int number;
             if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < 1)
             { reason = "skyGateView задаётся целым числом от 1"; return false; }
             resolvedOrdinal = number;
             return true;
         }
 
         internal static bool TrySelect(IEnumerable<JumpGateSnapshot> gates, Vector2 ship, int requestedOrdinal, out JumpGateSnapshot gate)
         {
             gate = default(JumpGateSnapshot);
             if (gates == null || requestedOrdinal < 1) return false;
             var destinations = new List<(float Range, JumpGateSnapshot Gate)>();
             foreach (JumpGateSnapshot candidate in gates)
             {
                 // Gates with no positive destination sector, and gates at a NaN or infinite
                 // range, are left out of the ranking.
                 if (candidate.DestinationSectorId <= 0) continue;
                 float range = (candidate.Position - ship).magnitude;
                 if (float.IsNaN(range)||float.IsInfinity(range)) continue;
                 destinations.Add((range, candidate));
             }
             if (requestedOrdinal > destinations.Count) return false;
             // Ties in range fall back to gate id, so an ordinal picks the same gate each time,
             // and ordinal 2 means the second nearest.
             destinations.Sort((a, b) => a.Range != b.Range ? a.Range.CompareTo(b.Range) : a.Gate.Id.CompareTo(b.Gate.Id));
             gate = destinations[requestedOrdinal - 1].Gate;
             return true;
         }
 
         internal static bool TryForcedDestination(RenderSnapshotStore world, Vector2 ship,
             out int destinationSector)
         {
             destinationSector = 0;
             int requested = Ordinal; JumpGateSnapshot gate;
             // Fails when no ordinal is set, the world is missing or the ordinal exceeds the
             // number of ranked gates.
             if (requested < 1||world==null||!TrySelect(world.PeekJumpGates(), ship, requested, out gate)) return false;
             destinationSector = gate.DestinationSectorId; return true;
         }
 
         internal static Vector3 CameraPosition(Vector2 gatePlanePos, float gateRotationDeg, float standoffM)
         {
             const float rad = Mathf.PI / 180f;
             float r = gateRotationDeg * rad;
             // Unit vector of the gate's rotation in the plane, where 0° points along the plane's
             // x axis and 90° along its y axis. The camera sits standoffM from the gate in that
             // direction at height 0.
             Vector2 outward = new Vector2(Mathf.Cos(r), Mathf.Sin(r));
             return PlaneMapping.PlanePositionToWorld(gatePlanePos + outward * standoffM, 0f);
         }
 
         internal static void ApplyIfRequested(Transform camera)
         {
             if (camera==null||Ordinal<1||Target==null) return;
             JumpGateSnapshot gate=Target.Value;
             Vector3 position=CameraPosition(gate.Position,gate.RotationDeg,CameraStandoffM);
             Vector3 toGate=PlaneMapping.PlanePositionToWorld(gate.Position,0f)-position;
             // Skips when the camera and gate are less than 0.001 units apart, because
             // LookRotation has no usable direction there.
             if (toGate.sqrMagnitude<1e-6f) return;
             camera.SetPositionAndRotation(position,Quaternion.LookRotation(toGate.normalized,Vector3.up));
         }
     }
 }
