/*
 * Builds the on-site view for the selected world object once its physical object and restoration
 * project both resolve without ambiguity. The physical object is found in the render store through
 * a key prefix and the current sector. The project must be the only one bound to that key, must
 * match its sector and kind, and must also be the only known project with its id. Distance, free
 * credits, the possible credit contribution and launch readiness come from ProjectActionPolicy.
 * Any failed check returns default.
 */
using ALRALOR.Network.Session;
using ALRALOR.Network.World;
using ALRALOR.Shared.Proto;
using UnityEngine;
using System;
using System.Globalization;
namespace ALRALOR.Network.Project
{
    public static class OnsiteProjectContext
    {
        /// <summary>
        /// A second project with the same key, or a project whose sector or kind differs from the
        /// physical object, returns default instead of choosing one.
        /// </summary>
        public static OnsiteProjectView Build(PlayerSessionStore session,RenderSnapshotStore render,string selectedWorldObjectKey,Vector2 shipPosition){if(session==null||!session.HasReceivedSnapshot||render==null||render.CurrentSectorId<=0||string.IsNullOrEmpty(selectedWorldObjectKey)||!Finite(shipPosition))return default;if(!TryFindPhysicalObject(render,selectedWorldObjectKey,out var kind,out var objectId,out var position))return default;RestorationProjectProto project=null;foreach(var item in session.RestorationProjects)if(string.Equals(item.WorldObjectKey,selectedWorldObjectKey,StringComparison.Ordinal)){if(project!=null||item.SectorId!=render.CurrentSectorId||item.ObjectKind!=kind)return default;project=item;}if(project==null||!ReferenceEquals(project,ProjectActionPolicy.FindKnown(session,project.ProjectId))||!Finite(project.InteractionRangeM)||project.InteractionRangeM<=0f)return default;var distance=Vector2.Distance(shipPosition,position);if(!Finite(distance))return default;var credits=ProjectActionPolicy.FreeCredits(session);return new OnsiteProjectView(new ProjectCardRow(project,new ProjectsScreenInput(true,session.RestorationProjects,session.CurrentProjectId,credits,session.CurrentTarget)),selectedWorldObjectKey,objectId,position,distance,project.InteractionRangeM,credits,ProjectActionPolicy.CreditContribution(project,credits),ProjectActionPolicy.CanLaunch(session,project.ProjectId));}
        /// <summary>
        /// Keys are rebuilt from the current sector, so a key for another sector never matches. An
        /// unknown prefix, zero matches or several matches returns false. A platform match leaves
        /// objectId at 0.
        /// </summary>
        public static bool TryFindPhysicalObject(RenderSnapshotStore render,string key,out RestorationObjectKindProto kind,out uint objectId,out Vector2 position){kind=RestorationObjectKindProto.RestorationObjectKindUnspecified;objectId=0;position=default;var matches=0;var sector=render.CurrentSectorId;if(key.StartsWith("gate:",StringComparison.Ordinal)){kind=RestorationObjectKindProto.RestorationObjectKindGate;foreach(var gate in render.PeekJumpGates())if(string.Equals(GateWorldObjectKey(sector,gate.Id),key,StringComparison.Ordinal)){matches++;objectId=gate.Id;position=gate.Position;}}else if(key.StartsWith("station:",StringComparison.Ordinal)){kind=RestorationObjectKindProto.RestorationObjectKindStation;foreach(var station in render.PeekStationSnapshots())if(string.Equals(StationWorldObjectKey(sector,station.Id),key,StringComparison.Ordinal)){matches++;objectId=station.Id;position=station.Position;}}else if(key.StartsWith("platform:",StringComparison.Ordinal)){kind=RestorationObjectKindProto.RestorationObjectKindPlatform;var platform=render.PeekPlatform();if(platform!=null&&string.Equals(PlatformWorldObjectKey(sector),key,StringComparison.Ordinal)){matches++;position=platform.Value.Position;}}return matches==1&&Finite(position);}
        /// <summary>
        /// Example: sector 3 and gate 17 give "gate:3:17". Ids that are zero or above int.MaxValue,
        /// or a sector of zero or less, give an empty string.
        /// </summary>
        public static string GateWorldObjectKey(int sectorId,uint gateId)=>sectorId>0&&gateId!=0&&gateId<=int.MaxValue?("gate:"+sectorId.ToString(CultureInfo.InvariantCulture)+":"+gateId.ToString(CultureInfo.InvariantCulture)):string.Empty;
        public static string StationWorldObjectKey(int sectorId,uint stationId)=>sectorId>0&&stationId!=0&&stationId<=int.MaxValue?("station:"+sectorId.ToString(CultureInfo.InvariantCulture)+":"+stationId.ToString(CultureInfo.InvariantCulture)):string.Empty;
        /// <summary>
        /// Platforms have no id, so the key carries only the sector, for example "platform:3".
        /// </summary>
        public static string PlatformWorldObjectKey(int sectorId)=>sectorId>0?("platform:"+sectorId.ToString(CultureInfo.InvariantCulture)):string.Empty;
        private static bool Finite(Vector2 position)=>Finite(position.x)&&Finite(position.y);
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
    }
}
