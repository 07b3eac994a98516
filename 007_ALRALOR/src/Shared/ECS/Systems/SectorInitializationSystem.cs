/*
 * Builds the server-side entities of one sector from a LocationConfig. It creates a single
 * SectorConfig entity holding the boundary settings, then one entity per station, per resolved
 * natural zone, for the optional platform, per jump point gate (plus two pillar entities) and per
 * decoration. Stations, the platform, decorations and pillars get mass 1e15, zero velocity and
 * momentum and the Stationary component; zone and gate entities carry only their data component.
 * Initialize and MaterializeStation share CreateStationEntity and ValidateDockingConfig, so a
 * station with inconsistent docking settings throws instead of being created. MaterializeStation
 * later switches a pending restoration station to its operational settings in a live context.
 */
using System;
using Entitas;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Initialization system для server-side sector entities. Идемпотентна: повторный
    /// Initialize в одном context — invariant violation, throws.
    /// </summary>
    public static class SectorInitializationSystem
    {
        /// <param name="completedRestorationObjects">
        /// Объекты восстановления, для которых реставрация завершена в персистируемом
        /// прогрессе; <c>null</c> — restoration-объектов с <c>OperationalMode=false</c> нет.
        /// </param>
        public static void Initialize(
            GameContext context,
            LocationConfig config,
            System.Collections.Generic.IReadOnlyCollection<WorldObjectKey>? completedRestorationObjects = null)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (config == null) throw new ArgumentNullException(nameof(config));

            // A config without a sector creates nothing, not even the SectorConfig entity, so a
            // later call that has a sector still passes the duplicate check below.
            if (config.Sector == null) return;

            // Any existing SectorConfig entity marks the sector as initialized. That entity is
            // created before the stations, so a call that throws part-way (for example on a bad
            // station) has already left it behind, and a retry throws too.
            var existing = context.GetEntities(GameMatcher.SectorConfig);
            if (existing.Length > 0)
                throw new InvalidOperationException(
                    "SectorInitializationSystem.Initialize called twice — sector already initialized (invariant violation, sector-tech §7.1).");

            var s = config.Sector;
            var rsw = config.RadialSoftWall;

            // SectorConfig entity
            var sectorEntity = context.CreateEntity();
            // Without a RadialSoftWall block every radial parameter becomes 0, while BoundaryMode
            // is still taken from the config.
            sectorEntity.AddSectorConfig(
                s.SectorId,
                s.Name,
                rsw?.Radius_m ?? 0f,
                config.BoundaryMode,
                rsw?.ActivationDistance_m ?? 0f,
                rsw?.MaxReturnAccel_mps2 ?? 0f,
                rsw?.CurveExponent ?? 0f);

            // Stations. Объект реставрации, не завершённый в прогрессе, создаётся
            // с признаком ожидания реставрации и не докируется.
            foreach (var st in s.Stations)
            {
                var key = WorldObjectKey.Station(s.SectorId, st.Id);
                var restorationObject = FindRestorationObject(s, key);
                // The restoration object is passed, marking the station pending, only when three
                // things hold: a completed set is given, the station has a matching Station-kind
                // restoration object, and its key is not in the set. Example: with completed = {A}
                // and stations A and B both having restoration objects, A is created normally and
                // B pending. With completed = null, both are created normally.
                bool operational = completedRestorationObjects != null
                                   && restorationObject != null
                                   && !Contains(completedRestorationObjects, key);
                CreateStationEntity(context, st, operational ? restorationObject : null);
            }

            // NaturalZones (each entity = concrete zone instance).
            var zones = AsteroidAreaConfig.ResolveZones(s);
            // Each zone returned by ResolveZones becomes its own entity, so the count follows the
            // resolved list.
            foreach (var zone in zones)
            {
                CreateZoneEntity(context, zone);
            }

            // Platform (legacy single)
            if (s.Platform != null)
            {
                // At most one platform entity is created, and only when the sector defines one.
                CreatePlatformEntity(context, s.Platform);
            }

            // JumpPoints (ворота + два столба)
            foreach (var jp in s.JumpPoints)
            {
                CreateJumpPointEntity(context, jp);
            }

            // Decorations (пассивные неподвижные объекты)
            foreach (var deco in s.Decorations)
            {
                CreateDecorationEntity(context, deco);
            }
        }

        /// <summary>
        /// Scans the sector's restoration objects in order, skipping non-Station kinds and keys
        /// that WorldObjectKey.TryParse rejects. The first parsed key equal to the station's key
        /// wins; null means the station has no restoration object.
        /// </summary>
        private static RestorationObjectData? FindRestorationObject(
            SectorConfigData sector, WorldObjectKey stationKey)
        {
            foreach (var ro in sector.RestorationObjects)
            {
                if (ro.ObjectKind != RestorationObjectKind.Station) continue;
                if (!WorldObjectKey.TryParse(ro.WorldObjectKey, out var key)) continue;
                if (key == stationKey) return ro;
            }
            return null;
        }

        private static bool Contains(
            System.Collections.Generic.IReadOnlyCollection<WorldObjectKey> completedRestorationObjects,
            WorldObjectKey key)
        {
            if (completedRestorationObjects == null) return false;
            // Linear scan using WorldObjectKey's == operator.
            foreach (var k in completedRestorationObjects)
                if (k == key) return true;
            return false;
        }

        /// <summary>
        /// Runtime-materialization станции в живом контексте (save-free restore после
        /// завершения реставрации). Entity уже есть и ожидает реставрации → применяются
        /// operational-поля из каталога; entity уже есть без <c>IsRestorationPending</c> →
        /// ничего не делает и возвращает <c>false</c>; entity нет → создаётся.
        /// </summary>
        public static bool MaterializeStation(GameContext context, StationConfigData data)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (data == null) throw new ArgumentNullException(nameof(data));

            // Stations are matched by StationConfig Id only, and the first entity with that Id
            // decides the result.
            var existing = context.GetEntities(GameMatcher.StationConfig);
            foreach (var e in existing)
            {
                if (e.stationConfig.Id != data.Id) continue;
                if (!e.stationConfig.IsRestorationPending) return false;

                // Fields are reassigned on the existing component instance, so the entity and its
                // other components, including Transform2D, are not touched.
                ApplyOperationalConfig(e.stationConfig, data);
                return true;
            }

            // With no matching entity a normal, non-pending station is created and validated as in
            // Initialize, so bad docking data throws here too.
            CreateStationEntity(context, data, null);
            return true;
        }

        /// <summary>Создание station-entity. Каталог передаётся только для восстанавливаемой
        /// operational-станции; обычная станция сохраняет прежний путь.</summary>
        private static void CreateStationEntity(
            GameContext context, StationConfigData data,
            RestorationObjectData? restorationObject)
        {
            // Validation runs before CreateEntity, so an invalid config throws without leaving a
            // half-built station entity in the context.
            ValidateDockingConfig(data);

            var stationEntity = context.CreateEntity();
            // Config rotation is in degrees and the transform takes radians: 90° becomes 90·π/180
            // ≈ 1.5708.
            stationEntity.AddTransform2D(
                data.Position,
                data.Rotation_deg * MathF.PI / 180f);
            stationEntity.AddVelocity(Shared.Math.Vector2.Zero, 0f);
            stationEntity.AddMomentum(Shared.Math.Vector2.Zero, 0f);
            // Mass 1e15 keeps the station effectively immovable in collisions, the same value used
            // for the platform, decorations and pillars.
            stationEntity.AddMass(1e15f, 1e15f);
            stationEntity.AddShipConfig(Ships.ShipConfig.StationLargePreset(
                lengthM: 100f,
                widthM: 100f));
            stationEntity.AddHealth(1_000_000f, 1_000_000f);
            stationEntity.AddStationary();
            // For a pending station the name map is copied from the restoration object, and the
            // visual profile is the pending one for its LogicalObjectId. All docking fields still
            // come from the station data. The last three arguments set IsRestorationPending, the
            // project id and the logical id; for a normal station they are false, 0 and empty.
            stationEntity.AddStationConfig(
                data.Id,
                restorationObject == null
                    ? NativeNameMap.CopyWithNative(data.NameByLocale, data.NativeLocale)
                    : new System.Collections.Generic.Dictionary<string, string>(
                        restorationObject.NameByLocale),
                data.Position, data.Rotation_deg,
                data.Specialization, data.ProducedCargoIds,
                data.DockRadius_m,
                restorationObject == null ? data.VisualProfile
                    : Restoration.RestorationStationPresentation.PendingVisualProfile(restorationObject.LogicalObjectId),
                data.WelcomeZoneRadius_m,
                data.CommunicationZoneRadius_m,
                data.DockSpeedThreshold_mps,
                data.LeaveHysteresisFactor,
                data.SuppressWelcomeDuringFtue,
                data.DockingDuration_s,
                data.UndockingDuration_s,
                data.UndockExitDistance_m,
                data.UndockExitSpeed_mps,
                restorationObject != null,
                restorationObject?.ProjectId ?? 0,
                restorationObject?.LogicalObjectId ?? string.Empty);
        }

        /// <summary>
        /// Применяет operational-поля snapshot'а каталога к живому component'у:
        /// Id сохраняется, geometry/docking/production берутся из каталога,
        /// restoration-поля (IsRestorationPending, ProjectId, LogicalObjectId) сбрасываются.
        /// </summary>
        private static void ApplyOperationalConfig(
            Components.StationConfigComponent component, StationConfigData data)
        {
            // Validation runs before any field is written, so a failing config leaves the
            // component exactly as it was.
            ValidateDockingConfig(data);
            component.NameByLocale = NativeNameMap.CopyWithNative(
                data.NameByLocale, data.NativeLocale);
            component.Position = data.Position;
            component.Rotation_deg = data.Rotation_deg;
            component.Specialization = data.Specialization;
            component.ProducedCargoIds = data.ProducedCargoIds;
            component.DockRadius_m = data.DockRadius_m;
            // The operational VisualProfile from the data replaces the pending profile chosen at
            // creation.
            component.VisualProfile = data.VisualProfile;
            component.WelcomeZoneRadius_m = data.WelcomeZoneRadius_m;
            component.CommunicationZoneRadius_m = data.CommunicationZoneRadius_m;
            component.DockSpeedThreshold_mps = data.DockSpeedThreshold_mps;
            component.LeaveHysteresisFactor = data.LeaveHysteresisFactor;
            component.SuppressWelcomeDuringFtue = data.SuppressWelcomeDuringFtue;
            component.DockingDuration_s = data.DockingDuration_s;
            component.UndockingDuration_s = data.UndockingDuration_s;
            component.UndockExitDistance_m = data.UndockExitDistance_m;
            component.UndockExitSpeed_mps = data.UndockExitSpeed_mps;
            // TYPED FLAG — единственный operational switch: любая успешная
            // restoration-доставка (initial/transition) завершает pending.
            component.IsRestorationPending = false;
            // Project id 0 and an empty logical id are the same values CreateStationEntity writes
            // for a normal station.
            component.RestorationProjectId = 0;
            component.RestorationLogicalObjectId = string.Empty;
        }

        /// <summary>
        /// Station-docking contract (spec_docking_server §6) — настройки стыковки
        /// обязаны быть согласованы между собой.
        /// Точка undock-выхода обязана лежать СТРОГО вне dock-зоны:
        /// иначе пилот, вышедший из докинга, мгновенно попадает в докинг через T4
        /// и UndockingDuration_s становится недостижим. Длительности станции конечны и >0 —
        /// spec_docking_server §6 (Infinity и неположительные значения отвергаются).
        /// Станция без докинга (<c>DockRadius_m == 0</c>) не связана этим контрактом.
        /// </summary>
        private static void ValidateDockingConfig(StationConfigData data)
        {
            // Станция без докинга (DockRadius_m == 0) — вне докинг-контракта:
            // её duration-поля (дефолтные нули) не проверяются.
            if (data.DockRadius_m <= 0f) return;
            // This check is reached only for DockRadius_m > 0, so a negative radius is skipped
            // just like 0. The negated comparison also rejects NaN, since NaN > 0 is false, and
            // IsFinite then rejects positive infinity.
            if (!(data.DockingDuration_s > 0f) || !float.IsFinite(data.DockingDuration_s))
                throw new ArgumentException(
                    $"Station {data.Id}: DockingDuration_s = {data.DockingDuration_s} — " +
                    "докируемая станция (DockRadius_m > 0) требует конечную длительность > 0 (spec_docking_server §6).");
            if (!(data.UndockingDuration_s > 0f) || !float.IsFinite(data.UndockingDuration_s))
                throw new ArgumentException(
                    $"Station {data.Id}: UndockingDuration_s = {data.UndockingDuration_s} — " +
                    "докируемая станция требует конечную длительность > 0 (spec_docking_server §6).");
            // The exit distance must be strictly greater than the radius: with DockRadius_m = 50,
            // an exit distance of 50 throws and 50.1 passes.
            if (!(data.UndockExitDistance_m > data.DockRadius_m) || !float.IsFinite(data.UndockExitDistance_m))
                throw new ArgumentException(
                    $"Station {data.Id}: UndockExitDistance_m = {data.UndockExitDistance_m} — " +
                    $"точка undock-выхода обязана лежать вне dock-зоны (> DockRadius_m = {data.DockRadius_m}), " +
                    "иначе T4 мгновенно перезапустит докинг (spec_docking_server §6).");
            // Zero exit speed is allowed, while negative, NaN and infinite values throw.
            if (!(data.UndockExitSpeed_mps >= 0f) || !float.IsFinite(data.UndockExitSpeed_mps))
                throw new ArgumentException(
                    $"Station {data.Id}: UndockExitSpeed_mps = {data.UndockExitSpeed_mps} — " +
                    "скорость выхода обязана быть конечной и неотрицательной (spec_docking_server §6).");
        }

        /// <summary>
        /// A zone entity gets only the NaturalZone component, with no transform, mass or Stationary
        /// component.
        /// </summary>
        private static void CreateZoneEntity(GameContext context, NaturalZoneData data)
        {
            var e = context.CreateEntity();
            e.AddNaturalZone(
                data.ZoneId, data.ZoneType,
                data.Center, data.Radius_m, data.VisibilityRange_m,
                data.Seed, data.DensityHint);
        }

        private static void CreatePlatformEntity(GameContext context, AbandonedPlatformData data)
        {
            // Масса 1e15 → платформа остаётся стационарной при столкновениях с игроком.
            var e = context.CreateEntity();
            e.AddTransform2D(data.Position, data.Rotation_deg * MathF.PI / 180f);
            e.AddVelocity(Shared.Math.Vector2.Zero, 0f);
            e.AddMomentum(Shared.Math.Vector2.Zero, 0f);
            e.AddMass(1e15f, 1e15f);
            // The hull preset is always 1000 × 1000 m with 500 000 health; the configured Size_m
            // goes only into the AbandonedPlatform component.
            e.AddShipConfig(Ships.ShipConfig.AbandonedPlatformPreset(
                lengthM: 1000f,
                widthM: 1000f));
            e.AddHealth(500_000f, 500_000f);
            e.AddStationary();
            e.AddAbandonedPlatform(data.Position, data.Rotation_deg, data.Size_m);
        }

        private static void CreateDecorationEntity(GameContext context, DecorationData data)
        {
            // Декорация — пассивный объект: бесконечная масса, жёсткий
            // корпус, стационар (как platform).
            var e = context.CreateEntity();
            e.AddTransform2D(data.Position, data.Rotation_deg * MathF.PI / 180f);
            e.AddVelocity(Shared.Math.Vector2.Zero, 0f);
            e.AddMomentum(Shared.Math.Vector2.Zero, 0f);
            e.AddMass(1e15f, 1e15f);
            // The hull is fixed at 300 × 80 m; the decoration's own Size_m and VisualProfile go
            // only into the Decoration component.
            e.AddShipConfig(Ships.ShipConfig.CargoDecorationPreset(
                lengthM: 300f,
                widthM: 80f));
            e.AddHealth(500_000f, 500_000f);
            e.AddStationary();
            e.AddDecoration(data.Id, data.Position, data.Rotation_deg, data.VisualProfile, data.Size_m);
        }

        private static void CreateJumpPointEntity(GameContext context, JumpPointData data)
        {
            // The gate entity holds only jump-point data, including the nullable destination ids;
            // physics components are added only to the pillar entities below.
            context.CreateEntity().AddJumpPoint(
                data.JumpPointId,
                data.DestinationSectorIdOrNull,
                data.DestinationJumpPointIdOrNull,
                data.Position,
                data.Rotation_deg,
                data.Caliber,
                data.Condition,
                data.BeaconVisibilityRange_m,
                data.ActivationRange_m,
                data.IsActive,
                data.SignTextByLocale);

            // Столбы ворот: жёсткие стационарные корпуса по обе стороны.
            // Масса 1e15: корабли отскакивают, столбы неподвижны.
            float colSide = Shared.Physics.GateGeometry.ColumnSide_m(data.Caliber);
            // A caliber whose column side is not positive yields a gate without pillars.
            if (colSide <= 0f) return;
            // root is the gate rotation in radians for the pillar transforms, while ColumnCenter
            // receives the rotation in degrees.
            float root = data.Rotation_deg * MathF.PI / 180f;
            // s takes -1 and then +1, creating exactly two pillars, one on each side of the gate.
            for (int s = -1; s <= 1; s += 2)
            {
                var pillar = context.CreateEntity();
                var center = Shared.Physics.GateGeometry.ColumnCenter(
                    data.Position, data.Rotation_deg, data.Caliber, s);
                pillar.AddTransform2D(center, root);
                pillar.AddVelocity(Shared.Math.Vector2.Zero, 0f);
                pillar.AddMomentum(Shared.Math.Vector2.Zero, 0f);
                pillar.AddMass(1e15f, 1e15f);
                // Pillars are square: both hull dimensions equal the column side.
                pillar.AddShipConfig(Ships.ShipConfig.GateColumnPreset(colSide, colSide));
                pillar.AddHealth(500_000f, 500_000f);
                pillar.AddStationary();
            }
        }
    }
}
