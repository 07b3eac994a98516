/*
 * Records the player's world-object selection, either manual or an automatic station pick,
 * together with the ship, control version, sector and a route-baseline string derived from the
 * session's current target. Capture builds a hint only when the selection and session agree with
 * the control context. HasValidIntent is the single validity rule, checked both at capture and
 * when a stored hint is read back.
 */
using UnityEngine;
using System;
using System.Security.Cryptography;
using ALRALOR.Network.Session;
using ALRALOR.Network.World;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.Personal
{
    /// <summary>
    /// JsonUtility writes public fields of [Serializable] classes, so the computed properties
    /// IsManual and HasValidIntent are not serialized.
    /// </summary>
    [Serializable]
    public sealed class PersonalSelectionHint
    {
        public int format;
        public string mode = string.Empty;
        public int mapVersion;
        /// <summary>
        /// Left empty by Capture. PersonalSelectionHintStore fills it when it writes the hint.
        /// </summary>
        public string stateSha256 = string.Empty;
        public string shipInstanceId = string.Empty;
        public ulong controlVersion;
        public int sectorId;
        public int selectedKind;
        public string selectedKey = string.Empty;
        public string routeBaseline = string.Empty;
        public bool IsManual => mode == "manual";

        /// <summary>
        /// Requires format 2 and map version 2, and a mode of manual or automatic-station.
        /// Automatic-station is allowed only with kind 2. The key must parse, lie in the same
        /// sector, and have the object kind that selectedKind names: 1 Gate, 2 Station, 3 Platform.
        /// For example, selectedKind 3 with a key that parses to a Station is invalid.
        /// </summary>
        public bool HasValidIntent
        {
            get
            {
                WorldObjectKey key = default;
                return format == 2 && (IsManual ||
                    (mode == "automatic-station" && selectedKind == 2)) &&
                    mapVersion == 2 &&
                    !string.IsNullOrEmpty(shipInstanceId) &&
                    controlVersion > 0 && sectorId > 0 &&
                    WorldObjectKey.TryParse(selectedKey, out key) &&
                    key.SectorId == sectorId && ((selectedKind == 1 &&
                    key.Kind == WorldObjectKind.Gate) || (selectedKind == 2 &&
                    key.Kind == WorldObjectKind.Station) || (selectedKind == 3 &&
                    key.Kind == WorldObjectKind.Platform)) &&
                    !string.IsNullOrEmpty(routeBaseline);
            }
        }

        /// <summary>
        /// Possible results are "absent" (no session or target), "none", "contract:&lt;id&gt;",
        /// "project:&lt;worldObjectKey&gt;" for a project found in the session list, and "invalid"
        /// otherwise. The result is never empty, so the routeBaseline check in HasValidIntent never
        /// rejects a captured hint.
        /// </summary>
        public static string RouteBaseline(PlayerSessionStore session)
        {
            CurrentTargetProto target = session?.CurrentTarget;
            if (target == null) return "absent";
            if (target.Kind == TargetKindProto.TargetKindNone) return "none";
            if (target.Kind == TargetKindProto.TargetKindContract) return "contract:" + target.ContractId;
            if (target.Kind == TargetKindProto.TargetKindProject)
            {
                foreach (RestorationProjectProto project in session.RestorationProjects)
                    if (project.ProjectId == target.ProjectId)
                        return "project:" + project.WorldObjectKey;
            }
            return "invalid";
        }

        public static PersonalSelectionHint Capture(
            WorldObjectSelectionSnapshot selection,
            PlayerSessionStore session,
            ControlContextProto context,
            int sector)
        {
            // Returns null when nothing is selected, or an automatic selection is not a station.
            // It also returns null if no snapshot has arrived, the context is missing, or the
            // context names a different sector or ship than the session.
            if (!selection.HasSelection || (!selection.IsManual &&
                selection.Kind != WorldObjectSelectionKind.Station)
                || session?.HasReceivedSnapshot != true || context == null ||
                context.SectorId != sector || session.ActiveShipInstanceId != context.ShipInstanceId)
                return null;
            PersonalSelectionHint hint = new PersonalSelectionHint
            {
                format = 2,
                mode = selection.IsManual ? "manual" : "automatic-station",
                mapVersion = 2,
                shipInstanceId = context.ShipInstanceId,
                controlVersion = context.Version,
                sectorId = sector,
                selectedKind = (int)selection.Kind,
                selectedKey = selection.WorldObjectKey,
                routeBaseline = RouteBaseline(session)
            };
            // The fully built hint must still pass HasValidIntent; otherwise null is returned.
            return hint.HasValidIntent ? hint : null;
        }
    }
}
