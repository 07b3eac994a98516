/*
 * Assembles the sector description a client gets on its first sync from the ECS entities of the
 * loaded sector. It reads the sector config first, then the stations, natural zones, at most one
 * abandoned platform, jump points and decorations, and sorts each list by id. Names, region names,
 * sky, C′ and the environment hash come from settable lookups; a missing lookup or entry only
 * leaves its field unset. When ProjectAllRoutesOperational is on, jump points that have a
 * destination can be sent as operational and active, with their sign texts rebuilt from manifest
 * names. A separate set of client ids records which clients must redo first sync after a sector
 * change, until each id is consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.ECS.Serialization
{
    /// <summary>
    /// Initial Sync: описание сектора (<see cref="SectorConfigProto"/>) из сущностей, созданных
    /// SectorInitializationSystem, с именами из манифеста галактики, привязкой неба и средой.
    /// Сектор без конфига даёт null.
    /// </summary>
    public sealed class WorldSnapshotInitialSyncGate
    {
        /// <summary>Версия схемы описания сектора (2 — с декорациями).</summary>
        public const int SchemaVersion = 2;

        /// <summary>
        /// Sign texts are read as a name, optionally followed by this separator and a status tail;
        /// the arrow goes before names built from the manifest.
        /// </summary>
        private const string SignArrow = "→ ";
        private const string StatusSeparator = " · ";

        /// <summary>
        /// Client ids waiting for a fresh first sync; adding an id twice keeps one entry, so a
        /// single ConsumeRearm clears it.
        /// </summary>
        private readonly HashSet<uint> _rearmedClients = new();

        /// <summary>Имена секторов манифеста по локалям (ключ — sectorId; слот ru несёт native-имя).</summary>
        public IReadOnlyDictionary<int, IReadOnlyDictionary<string, string>>? DestinationSectorNamesByLocale { get; set; }

        /// <summary>Имя региона (галактики) по локалям.</summary>
        public IReadOnlyDictionary<string, string>? RegionNamesByLocale { get; set; }

        /// <summary>Под «все ворота открыты» ворота с соседом идут на провод рабочими и активными.</summary>
        public bool ProjectAllRoutesOperational { get; set; }

        /// <summary>Хеш среды сектора (environment_ref).</summary>
        public Func<int, byte[]>? EnvironmentRefForSector { get; set; }

        /// <summary>Привязка неба сектора.</summary>
        public Func<int, SkyBindingProto?>? SkyBindingForSector { get; set; }

        /// <summary>C′ секторов галактики.</summary>
        public IReadOnlyDictionary<int, float>? SectorCPrimeMps { get; set; }

        /// <summary>Клиент сменил сектор: его первая синхронизация начинается заново.</summary>
        public void RearmForSectorChange(uint clientId) => _rearmedClients.Add(clientId);

        /// <summary>Снимает пометку повторной синхронизации; true — клиент был помечен.</summary>
        public bool ConsumeRearm(uint clientId) => _rearmedClients.Remove(clientId);

        /// <summary>
        /// Returns null when no entity carries a sector config; if several do, the first one the
        /// context enumerates is used.
        /// </summary>
        public SectorConfigProto? BuildSectorConfigSnapshot(GameContext context)
        {
            ArgumentNullException.ThrowIfNull(context);
            var sectorEntity = context.GetEntities(GameMatcher.SectorConfig).FirstOrDefault();
            if (sectorEntity == null) return null;
            var sector = sectorEntity.sectorConfig;
            var proto = new SectorConfigProto
            {
                SectorId = sector.SectorId,
                Name = sector.Name ?? string.Empty,
                RadiusM = sector.Radius_m,
                SchemaVersion = SchemaVersion,
            };
            // Only the soft radial mode gets a boundary message; any other mode sends none and
            // leaves just RadiusM.
            if (sector.BoundaryMode == BoundaryMode.RadialSoft)
                proto.Boundary = new RadialBoundaryConfigProto
                {
                    RadiusM = sector.Radius_m,
                    ActivationDistanceM = sector.BoundaryActivationDistance_m,
                    MaxReturnAccelMps2 = sector.BoundaryMaxReturnAccel_mps2,
                    CurveExponent = sector.BoundaryCurveExponent,
                };

            // Each entity list is sorted by its id, so two builds of the same sector give the same
            // order however the context enumerates its entities.
            foreach (var entity in context.GetEntities(GameMatcher.StationConfig).OrderBy(e => e.stationConfig.Id))
            {
                var station = entity.stationConfig;
                var wire = new StationConfigProto
                {
                    Id = station.Id,
                    Position = Vector(station.Position),
                    RotationDeg = station.Rotation_deg,
                    Specialization = (int)station.Specialization,
                    DockRadiusM = station.DockRadius_m,
                    VisualProfile = station.VisualProfile ?? string.Empty,
                    ShipConfigRef = ShipConfigRef(entity),
                    CommunicationZoneRadiusM = station.CommunicationZoneRadius_m,
                    DockSpeedThresholdMps = station.DockSpeedThreshold_mps,
                };
                wire.NameByLocale.Add(station.NameByLocale);
                wire.ProducedCargoIds.Add(station.ProducedCargoIds);
                proto.Stations.Add(wire);
            }

            foreach (var entity in context.GetEntities(GameMatcher.NaturalZone).OrderBy(e => e.naturalZone.ZoneId))
            {
                var zone = entity.naturalZone;
                proto.Zones.Add(new NaturalZoneProto
                {
                    ZoneId = zone.ZoneId,
                    ZoneType = (int)zone.ZoneType,
                    Center = Vector(zone.Center),
                    RadiusM = zone.Radius_m,
                    VisibilityRangeM = zone.VisibilityRange_m,
                    Seed = zone.Seed,
                    DensityHint = zone.DensityHint,
                });
            }

            // Only one platform is sent; further platform entities are ignored.
            var platform = context.GetEntities(GameMatcher.AbandonedPlatform).FirstOrDefault();
            if (platform != null)
                proto.Platform = new AbandonedPlatformProto
                {
                    Position = Vector(platform.abandonedPlatform.Position),
                    RotationDeg = platform.abandonedPlatform.Rotation_deg,
                    SizeM = platform.abandonedPlatform.Size_m,
                    ShipConfigRef = ShipConfigRef(platform),
                };

            foreach (var entity in context.GetEntities(GameMatcher.JumpPoint).OrderBy(e => e.jumpPoint.JumpPointId))
                proto.JumpPoints.Add(JumpPoint(entity.jumpPoint));

            foreach (var entity in context.GetEntities(GameMatcher.Decoration).OrderBy(e => e.decoration.Id))
            {
                var decoration = entity.decoration;
                proto.Decorations.Add(new DecorationProto
                {
                    DecorationId = decoration.Id,
                    Position = Vector(decoration.Position),
                    RotationDeg = decoration.Rotation_deg,
                    VisualProfile = decoration.VisualProfile ?? string.Empty,
                    ShipConfigRef = ShipConfigRef(entity),
                    SizeM = decoration.Size_m,
                });
            }

            // Manifest names are written one entry per locale; missing lookups skip these steps
            // without clearing anything.
            if (Names(sector.SectorId) is { } sectorNames)
                foreach (var (locale, name) in sectorNames) proto.NameByLocale[locale] = name;
            if (RegionNamesByLocale != null)
                foreach (var (locale, name) in RegionNamesByLocale) proto.RegionNameByLocale[locale] = name;
            if (SkyBindingForSector?.Invoke(sector.SectorId) is { } sky)
                proto.Sky = sky;
            if (SectorCPrimeMps != null && SectorCPrimeMps.TryGetValue(sector.SectorId, out var cPrime))
                proto.CPrimeMps = cPrime;
            // ByteString.CopyFrom copies the array, so later changes to the returned hash do not
            // alter the built message.
            if (EnvironmentRefForSector?.Invoke(sector.SectorId) is { } environment)
                proto.EnvironmentRef = ByteString.CopyFrom(environment);
            return proto;
        }

        /// <summary>
        /// With the flag on, a gate to sector 7 that is inactive or not operational is sent as
        /// active and operational, with rebuilt signs; a gate with destination 0, or one already
        /// operational and active, goes out as authored.
        /// </summary>
        private JumpPointProto JumpPoint(JumpPointComponent jp)
        {
            // Only a gate the projection actually changes is rebuilt; an operational gate keeps its
            // authored signs.
            var projected = ProjectAllRoutesOperational && jp.DestinationSectorIdOrNull != 0
                && !(jp.Condition == GateCondition.operational && jp.IsActive);
            var wire = new JumpPointProto
            {
                JumpPointId = jp.JumpPointId,
                DestinationSectorId = jp.DestinationSectorIdOrNull,
                DestinationJumpPointId = jp.DestinationJumpPointIdOrNull,
                Position = Vector(jp.Position),
                BeaconVisibilityRangeM = jp.BeaconVisibilityRange_m,
                ActivationRangeM = jp.ActivationRange_m,
                IsActive = projected || jp.IsActive,
                RotationDeg = jp.Rotation_deg,
                Caliber = (int)jp.Caliber,
                Condition = (int)(projected ? GateCondition.operational : jp.Condition),
            };
            // Names are looked up only for gates with a destination; they fill
            // DestinationNameByLocale and drive the sign rewrite.
            var names = jp.DestinationSectorIdOrNull != 0 ? Names(jp.DestinationSectorIdOrNull) : null;
            if (names != null)
                foreach (var (locale, name) in names) wire.DestinationNameByLocale[locale] = name;

            // Null authored signs act as an empty map, which also leaves the native text below
            // null.
            var authored = jp.SignTextByLocale ?? new Dictionary<string, string>();
            // When projected, each locale's text becomes the arrow plus that locale's manifest
            // name, or, without one, the authored text with its status cut, so "A · B" becomes
            // "A".
            foreach (var (locale, text) in authored)
                wire.SignTextByLocale[locale] = projected
                    ? (names != null && names.TryGetValue(locale, out var name) ? SignArrow + name : WithoutStatus(text))
                    : text;

            // Слот ru на проводе несёт подпись на native-языке: имя сектора из манифеста
            // (слот ru манифеста — native) или authored-подпись на английском.
            var native = authored.TryGetValue("en", out var english) ? english
                : authored.TryGetValue(NativeNameMap.WireLocale, out var wireText) ? wireText : null;
            // The wire-locale slot is written last and replaces the loop's value: a manifest
            // native name gives the arrow plus that name, followed by the native text's status
            // tail when not projected (native text "A · B" adds " · B"). Otherwise the native text
            // itself is used, with its status cut when projected.
            if (names != null && names.TryGetValue(NativeNameMap.WireLocale, out var nativeName))
                wire.SignTextByLocale[NativeNameMap.WireLocale] = SignArrow + nativeName + (projected ? string.Empty : StatusOf(native));
            else if (native != null)
                wire.SignTextByLocale[NativeNameMap.WireLocale] = projected ? WithoutStatus(native) : native;
            return wire;
        }

        /// <summary>
        /// Null when no name map is set or the map has no entry for the sector.
        /// </summary>
        private IReadOnlyDictionary<string, string>? Names(int sectorId)
            => DestinationSectorNamesByLocale != null && DestinationSectorNamesByLocale.TryGetValue(sectorId, out var names)
                ? names
                : null;

        /// <summary>
        /// Keeps everything before the first separator, matched ordinally; text without a separator
        /// is returned whole.
        /// </summary>
        private static string WithoutStatus(string text)
        {
            var index = text.IndexOf(StatusSeparator, StringComparison.Ordinal);
            return index < 0 ? text : text[..index];
        }

        /// <summary>
        /// Returns the tail from the first separator on, separator included, so it can be appended
        /// after a new name; null or separator-free text gives an empty tail.
        /// </summary>
        private static string StatusOf(string? text)
        {
            if (text == null) return string.Empty;
            var index = text.IndexOf(StatusSeparator, StringComparison.Ordinal);
            return index < 0 ? string.Empty : text[index..];
        }

        /// <summary>
        /// Entities without a ship config, or whose config lacks metadata or an id, send an empty
        /// reference.
        /// </summary>
        private static string ShipConfigRef(GameEntity entity)
            => entity.hasShipConfig ? entity.shipConfig.Config?.Meta?.Id ?? string.Empty : string.Empty;

        private static Vector2Proto Vector(ALRALOR.Shared.Math.Vector2 value) => new() { X = value.X, Y = value.Y };
    }
}
