using System;
using System.Collections.Generic;
using System.Linq;
using Entitas;
using ALRALOR.Shared.Agents;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.ECS
{
    /// <summary>
    /// Обертка для мира игры, упрощающая управление Entitas.
    /// </summary>
    public class GameWorld : ILivingPaintContactSink
    {
        /// <summary>
        /// Largest tick the clock may reach, 2^48 - 1; ValidateStep refuses a step whose F2
        /// response delay would pass it.
        /// </summary>
        private const ulong MaximumClockTick = 281474976710655UL;

        private readonly GameContext _context;
        private ILivingPaintContactSink? _livingPaintContactSink;
        private readonly Entitas.Systems _systems;
        private readonly float _speedOfLight;
        private readonly LocationConfig _locationConfig;
        private readonly FieldTickQueryAdapter _environmentQuery;
        private readonly FieldContribution[] _environmentBuffer;

        /// <summary>
        /// Only fills an empty slot: a sink given to the constructor, or set earlier, is never
        /// replaced.
        /// </summary>
        public void SetDefaultLivingPaintContactSink(ILivingPaintContactSink sink)
        {
            if (_livingPaintContactSink == null)
                _livingPaintContactSink = sink;
        }

        public void OnLivingPaintContact(in LivingPaintCollisionEvent contact)
        {
            // With no sink the contact is dropped silently.
            _livingPaintContactSink?.OnLivingPaintContact(contact);
        }

        /// <summary>
        /// Публичный доступ к контексту мира (только чтение).
        /// </summary>
        public GameContext Context => _context;

        /// <summary>
        /// Скорость света C' в м/с (Const)
        /// </summary>
        public float SpeedOfLight => _speedOfLight;

        // --- Locations ---
        public LocationConfig LocationConfig => _locationConfig;
        public SectorEnvironmentRuntime Environment { get; }

        public SimulationClock Clock { get; }
        public SimulationTimeBinding TimeBinding => Clock.Binding;

        public SimulationStepContext? CurrentStep { get; private set; }

        public EnvironmentSample QueryEnvironment(Vector2 position, SimulationStepContext step)
        {
            ValidateContext(step);
            return _environmentQuery.Query(position, step.Tick, _environmentBuffer);
        }

        private void ValidateContext(SimulationStepContext step)
        {
            // A step is accepted only if it was built on this world's time binding and is exactly
            // one past the committed clock tick; checked() throws on ulong overflow instead of
            // wrapping to zero.
            if (step == null || !ReferenceEquals(step.Binding, TimeBinding)
                || step.Tick != checked(Clock.Tick + 1UL))
                throw new InvalidOperationException("Мир получил чужой или повторный simulation step");
        }

        public void ValidateStep(SimulationStepContext step)
        {
            ValidateContext(step);
            // Guards against running the same step twice when Execute(step) is called directly
            // without a Clock.Commit in between.
            if (CurrentStep != null && CurrentStep.Tick >= step.Tick)
                throw new InvalidOperationException("Мир уже исполнил этот simulation step");
            if (F2Adapter == null) return;
            foreach (var entity in _context.GetEntities(GameMatcher.PowerThermalRuntime))
            {
                var power = entity.powerThermalRuntime;
                // Only runtimes sharing the adapter's store are checked. A delay below 1 counts as
                // 1, so a step at MaximumClockTick itself is always refused for such entities.
                if (ReferenceEquals(power.Store, F2Adapter.Store)
                    && (ulong)System.Math.Max(1, power.Store.Profile(power.Key).ResponseDelayTicks) > MaximumClockTick - step.Tick)
                    throw new ClockRangeExhaustedException();
            }
        }

        // --- Mechanics (F2) ---
        public F2GameAdapterOptions? F2Adapter { get; }

        /// <param name="speedOfLight_mps">Скорость света C' в м/с для Entitas-симуляции</param>
        public GameWorld(float speedOfLight_mps = 5000f, float deltaTime = 1f / 60f, bool enableCollisions = true)
            : this(new LocationConfig{ CPrime_mps = speedOfLight_mps }, deltaTime, enableCollisions)
        {
        }
        public GameWorld(LocationConfig locationConfig, float deltaTime = 1f / 30f, bool enableCollisions = true,
            IReadOnlyCollection<WorldObjectKey>? completedRestorationObjects = null,
            ILivingPaintContactSink? livingPaintContactSink = null, F2GameAdapterOptions? f2Adapter = null,
            SimulationClock? clock = null)
        {
            // The F2 adapter is tied to a fixed 1/30 s step; any other delta is rejected before
            // any state is built.
            if (f2Adapter != null && !F2FlightStep.IsThirtyHz(deltaTime))
                throw new ArgumentException("F2 adapter исполняется только с шагом 1/30 с.", nameof(deltaTime));
            try
            {
                // Cluster resolution and environment creation run inside one try so a field
                // validation error from either gets the sector id (or location name) prefixed to
                // its path.
                AsteroidAreaConfig.ResolveClusters(locationConfig);
                Environment = SectorEnvironmentRuntime.Create(
                    locationConfig.Sector?.Environment, f2Adapter?.Environment
                        ?? SectorEnvironmentRuntime.LegacyBaseEnvironment(),
                    f2Adapter?.EnvironmentProfiles, null);
            }
            catch (FieldValidationException exception)
            {
                throw new FieldValidationException(
                    $"sector[{locationConfig.Sector?.SectorId.ToString() ?? locationConfig.Name}]." + exception.Path,
                    exception.Reason);
            }
            // Without an injected clock the world starts at tick 0, so the first accepted step is
            // tick 1.
            Clock = clock ?? new SimulationClock(0UL);
            _environmentQuery = new FieldTickQueryAdapter(Environment.CreateSource(), TimeBinding);
            // One contribution slot per dataset entry; the buffer is reused by every
            // QueryEnvironment call and is not thread-safe across concurrent queries.
            _environmentBuffer = new FieldContribution[Environment.Dataset.Count];

            _context = new GameContext();
            _livingPaintContactSink = livingPaintContactSink;
            _locationConfig = locationConfig;
            _speedOfLight = locationConfig.CPrime_mps;
            // F2Adapter must be assigned before CreateSystems, which reads it to decide on
            // CargoMassSystem mode and F2FlightSystem.
            F2Adapter = f2Adapter;
            

            // The world itself is passed as the contact sink, so collisions go through
            // OnLivingPaintContact and reach whatever sink is current at that time, including one
            // set later.
            _systems = CreateSystems(_context, locationConfig, deltaTime, enableCollisions, this);

            // Initial Asteroid Generation
            if (locationConfig.AsteroidField != null)
            {
                var asteroids = AsteroidFactory.GenerateField(_context, locationConfig);
                Console.WriteLine($"[GameWorld] Generated {asteroids.Length} asteroids for {locationConfig.Name}");
            }

            // Runs after asteroid generation so sector objects are created into a context that
            // already holds the field.
            SectorInitializationSystem.Initialize(_context, locationConfig, completedRestorationObjects);
        }

        public bool MaterializeStation(int stationId)
        {
            var sector = _locationConfig.Sector ?? throw new InvalidOperationException(
                "Нельзя материализовать станцию вне секторного мира.");
            // Missing sector or unknown id throws; the bool result comes from
            // SectorInitializationSystem.
            var definition = Array.Find(sector.Stations, station => station.Id == stationId)
                ?? throw new ArgumentException($"Сектор {sector.SectorId} не содержит station definition id={stationId}.",
                    nameof(stationId));
            return SectorInitializationSystem.MaterializeStation(_context, definition);
        }

        public void ActivateGate(int jumpPointId)
        {
            var sector = _locationConfig.Sector ?? throw new InvalidOperationException(
                "Нельзя активировать Ворота вне секторного мира.");
            var gate = Array.Find(sector.JumpPoints, item => item.JumpPointId == jumpPointId)
                ?? throw new ArgumentException($"Сектор {sector.SectorId} не содержит jump point id={jumpPointId}.",
                    nameof(jumpPointId));
            // The sector definition is changed before the live entity is looked up, so if no
            // entity matches, the exception is thrown with the definition already marked
            // operational and active.
            gate.Condition = GateCondition.operational;
            gate.IsActive = true;
            foreach (var entity in _context.GetEntities(GameMatcher.JumpPoint))
                if (entity.jumpPoint.JumpPointId == jumpPointId)
                {
                    entity.jumpPoint.Condition = GateCondition.operational;
                    entity.jumpPoint.IsActive = true;
                    // Only the first matching live gate is updated.
                    return;
                }
            throw new InvalidOperationException(
                $"Сектор {sector.SectorId}: live jump point id={jumpPointId} не найден.");
        }

        /// <summary>
        /// Создает системы. Вынесено в метод для DRY.
        /// </summary>
        private Entitas.Systems CreateSystems(GameContext context, LocationConfig config, float deltaTime, bool enableCollisions, ILivingPaintContactSink? livingPaintContactSink)
        {
            // Order matters: cargo mass feeds flight assist, which feeds physics; F2 flight runs
            // after physics and before collisions.
            var systems = new Entitas.Systems()
                .Add(new CargoMassSystem(context, F2Adapter != null))
                .Add(new FlightAssistSystem(context, config.CPrime_mps, deltaTime))
                .Add(new PhysicsSystem(context, config.CPrime_mps, deltaTime));
            if (F2Adapter != null)
                systems.Add(new F2FlightSystem(context, F2Adapter, config.CPrime_mps, deltaTime));

            if (enableCollisions)
            {
                // Баланс: P3 — смаглить и добавить небольшую остаточную относительную скорость при каждом ударе.
                // Коэффициенты 0.80 / 0.80: Δv_rel ≈ 0.2 · Δv_approach (закрепляем разворот).
                float restitutionFactor = config.AsteroidField?.CollisionRestitution ?? 0.80f;
                // Coarse-grid radius must cover max possible sum of two asteroid radii (maxRadius * 2).
                float maxAsteroidRadius_m = config.AsteroidField?.MaxRadius_m ?? 50f;
                // Cell size is twice the max radius; with the 50 m default a cell is 100 m, enough
                // for two touching largest asteroids to fall into neighbouring cells.
                float gridCellSize_m = maxAsteroidRadius_m * 2;

                systems.Add(new CollisionSystem(
                    context,
                    restitutionFactor,
                    restitutionFactor, // Track 2 (Life Relativity): Upping ship restitution dramatically distorts asteroids (bouncing globally).
                    config.WorldWidth_m,
                    config.WorldHeight_m,
                    config.IsToroidal,
                    gridCellSize_m,
                    deltaTime,
                    config.GodMode,
                    config.ErrMinEnergy_J,
                    config.ErrCapEnergy_J,
                    config.ErrMinTime_s,
                    config.ErrMaxTime_s,
                    config.CPrime_mps,
                    livingPaintContactSink,
                    context));
            }

            // Track 3c: приложить деградацию znoski астероидов после коллизий (CollisionResponse).
            if (config.AsteroidField != null)
                systems.Add(new AsteroidDampingSystem(context, deltaTime, config.AsteroidField));

            // These run after collisions and damping, in every boundary mode.
            systems
                .Add(new CollisionStunSystem(context, deltaTime))
                .Add(new DeathSystem(context, config))
                .Add(new SpawnProtectionSystem(context, deltaTime, config.WorldWidth_m, config.WorldHeight_m, config.IsToroidal));

            // Обработка границ (позиция корабля может уйти за border между коллизиями и settling).
            switch (config.BoundaryMode)
            {
                // Every branch adds HeatSystem and StationProximitySystem after its boundary
                // system so heat and proximity see the corrected position.
                case BoundaryMode.Toroidal:
                    systems.Add(new ToroidalWrapSystem(context, config.WorldWidth_m, config.WorldHeight_m));
                    systems.Add(new HeatSystem(context))
                        .Add(new StationProximitySystem(context));
                    break;

                case BoundaryMode.SoftWall:
                    if (config.SoftWall is null)
                    {
                        throw new InvalidOperationException(
                            $"LocationConfig '{config.Name}' has BoundaryMode=SoftWall but SoftWall is null. " +
                            "Конфиг soft-wall обязателен для этого режима.");
                    }
                    systems.Add(new SoftWallReturnSystem(
                        context, config.WorldWidth_m, config.WorldHeight_m,
                        config.SoftWall, deltaTime, config.CPrime_mps));
                    systems.Add(new HeatSystem(context))
                        .Add(new StationProximitySystem(context));
                    break;

                case BoundaryMode.RadialSoft:
                    // Track 3e: Radial Soft Wall — аддитивный режим.
                    // RadialSoftWall обязателен; иначе система бы не сработала.
                    if (config.RadialSoftWall is null)
                    {
                        throw new InvalidOperationException(
                            $"LocationConfig '{config.Name}' has BoundaryMode=RadialSoft but RadialSoftWall is null. " +
                            "Для этого режима обязательна секция radialSoftWall в конфиге сектора.");
                    }
                    systems.Add(new RadialSoftWallReturnSystem(
                        context, config.RadialSoftWall, config.CPrime_mps, deltaTime));
                    systems.Add(new HeatSystem(context))
                        .Add(new StationProximitySystem(context));
                    break;

                // Hard mode adds no boundary system here.
                case BoundaryMode.Hard:
                    systems.Add(new HeatSystem(context))
                        .Add(new StationProximitySystem(context));
                    break;

                default:
                    // An unknown mode fails at construction, not at the first tick.
                    throw new ArgumentOutOfRangeException($"Неизвестный BoundaryMode: {config.BoundaryMode}");
            }

            return systems;
        }

        /// <summary>
        /// Инициализация системы
        /// </summary>
        public void Initialize()
        {
            _systems.Initialize();
        }

        /// <summary>
        /// Выполнить один тик.
        /// </summary>
        public void Execute()
        {
            // The clock is committed only if Execute returns; on an exception the tick does not
            // advance and the same step can be prepared again.
            var step = Clock.PrepareNextStep();
            Execute(step);
            Clock.Commit(step);
        }

        public void Execute(SimulationStepContext step)
        {
            ValidateStep(step);
            var previous = CurrentStep;
            var store = F2Adapter?.Store;
            // Saved so a refused F2 step can restore both CurrentStep and the store's transition
            // tick.
            ulong previousTransitionTick = store?.TransitionWorldTick ?? 0UL;
            CurrentStep = step;
            // Set before systems run so F2 systems see the tick being executed.
            if (store != null) store.TransitionWorldTick = step.Tick;
            // Only F2FlightRefusalException rolls back; other exceptions leave CurrentStep and
            // TransitionWorldTick at the new step.
            try { _systems.Execute(); }
            catch (F2FlightRefusalException)
            {
                CurrentStep = previous;
                if (store != null) store.TransitionWorldTick = previousTransitionTick;
                throw;
            }
        }

        /// <summary>
        /// Очистка (если нужно)
        /// </summary>
        public void Cleanup()
        {
            _systems.Cleanup();
        }

        /// <summary>
        /// Полное удаление
        /// </summary>
        public void TearDown()
        {
            _systems.TearDown();
        }

        /// <summary>
        /// Создает Entity игрока (для реального игрока)
        /// </summary>
        public GameEntity CreatePlayerEntity(uint clientId, ShipConfig? shipConfig = null)
        {
            var config = shipConfig ?? ShipCatalog.ResolveDefault();

            Vector2 spawnPosition;
            float spawnRotation;

            // MVP-0 Sandbox mode для Track 3 (soft wall): спавн в топологическом центре (0, 0),
            // корабль сам себя аккуратно возвращает.
            if (_locationConfig.BoundaryMode == BoundaryMode.SoftWall &&
                _locationConfig.Name == "MVP-0 Sandbox")
            {
                spawnPosition = Vector2.Zero;
                spawnRotation = 0f;   // Смотрим вдоль +X
            }
            else
            {
                // FTUE fresh-account: спавн рядом с NPC-станцией (SuppressWelcomeDuringFtue=true),
                // чтобы игрок сразу оказался рядом со станцией.
                var sector = _locationConfig.Sector;
                // The first station flagged SuppressWelcomeDuringFtue is used; when one exists
                // every new player spawns near it, not at the centre.
                var ftueStation = sector?.Stations?.FirstOrDefault(s => s.SuppressWelcomeDuringFtue);
                if (ftueStation != null)
                {
                    var (pos, rot) = FindFtueSpawnPosition(ftueStation.Position, clientId);
                    spawnPosition = pos;
                    spawnRotation = rot;
                }
                else
                {
                    // Пытаемся не спавнить слишком близко к другим кораблям (которых может не быть)
                    spawnPosition = FindSpawnPosition(config, clientId);
                    spawnRotation = 0f;
                }
            }

            // clientId is narrowed to int; values above int.MaxValue turn negative.
            var entity = EntityFactory.CreateShip(_context, config, spawnPosition, spawnRotation, (int)clientId);

            // Spawn invincibility: новый/респавнимый корабль неуязвим первые N секунд,
            // чтобы не появляться буквально в теле астероида. Конфигурируется per-location
            // через LocationConfig.SpawnInvincibility_s (0 = выключено).
            if (_locationConfig.SpawnInvincibility_s > 0f)
            {
                entity.AddSpawnProtection(_locationConfig.SpawnInvincibility_s);
            }

            return entity;
        }

        /// <summary>
        /// Ищем точку спавна: сначала пытаемся разместить корабль вокруг центра (0,0),
        /// но не слишком близко к другим кораблям (если такие есть).
        /// Если свободное место не найдено — возвращаем кандидата с наибольшим отступом
        /// от остальных кораблей. Корабли могут слегка перекрываться,
        /// что не критично для MVP-спавна — просто отталкиваются при первом тике.
        /// </summary>
        private Vector2 FindSpawnPosition(ShipConfig config, uint clientId, Vector2 center = default)
        {
            // Ограничиваем радиус спавна, чтобы игроки появлялись недалеко от основной активности (0,0 центр).
            // Если в конфиге radius = 0, используем 500 м по умолчанию, чтобы избежать появления внутри глобальных астероидов.
            float maxSpawnRadius = _locationConfig.SpawnZoneRadius_m > 0f ? _locationConfig.SpawnZoneRadius_m : 500f;

            var ships = _context.GetEntities(GameMatcher.AllOf(GameMatcher.Transform2D, GameMatcher.ShipConfig));
            // With no ships the centre is returned without any check against asteroids.
            if (ships.Length == 0)
            {
                // Центр, если все пусто.
                return center;
            }

            float spawnRadius = config.Geometry.CollisionRadius_m;
            // Spiral spacing: a 20 m collision radius gives 50 m, so ring k sits at 50·√k m.
            float radiusStep_m = spawnRadius * 2f + 10f;

            float halfW = _locationConfig.WorldWidth_m / 2;
            float halfH = _locationConfig.WorldHeight_m / 2;
            bool isToroidal = _locationConfig.IsToroidal;

            // clientId picks a start angle in whole degrees, e.g. id 365 gives 5°, so different
            // clients begin at different spiral points.
            float baseAngle = (clientId % 360) * (float)(System.Math.PI / 180); // рандомизация угла в зависимости от clientId

            // Пробуем до 256 кандидатов по спирали, первый свободный — наша точка.
            var bestFallback = center;
            float bestSeparationScore = -1f;

            // Stops at 256 candidates or when the radius passes maxSpawnRadius; with a 50 m step
            // and 500 m limit only attempts 0..100 are tried.
            for (int attempt = 0; attempt < 256; attempt++)
            {
                // √attempt keeps point density near constant: attempt 4 is at 2 steps, attempt 16
                // at 4.
                float currentRingRadius = radiusStep_m * MathF.Sqrt(attempt);
                if (currentRingRadius > maxSpawnRadius) break;

                // Угол: начиная с baseAngle, точки идут
                // равномерно по кругу (golden-ratio раскладка).
                float currentAngle = baseAngle + attempt * 2.39996323f; // golden angle (radians)
                var candidate = center + new Vector2(
                    MathF.Cos(currentAngle) * currentRingRadius,
                    MathF.Sin(currentAngle) * currentRingRadius);

                bool freeSpot = true;
                float minDistanceScore = float.PositiveInfinity;
                foreach (var existing in ships)
                {
                    var existingPos = existing.transform2D.Position;
                    float existingRadius = existing.shipConfig.Config.Geometry.CollisionRadius_m;
                    // Extra 5 m margin on top of the two radii.
                    float minDist = spawnRadius + existingRadius + 5f;

                    // Сравнение квадратов: fast path без sqrt.
                    float candidateDistSq = isToroidal
                        ? ToroidalWrapSystem.GetToroidalDistanceSq(candidate, existingPos, halfW, halfH)
                        : (existingPos - candidate).SqrMagnitude;
                    var minDistSq = minDist * minDist;
                    if (candidateDistSq < minDistSq)
                    {
                        freeSpot = false;
                    }

                    // Score is squared distance over squared required distance: below 1 overlaps,
                    // above 1 clears; e.g. 30 m apart with 60 m required gives 0.25.
                    float score = minDistSq > 0 ? candidateDistSq / minDistSq : float.PositiveInfinity;
                    if (score < minDistanceScore)
                        minDistanceScore = score;

                    // Once this candidate is blocked and already no better than the best fallback,
                    // the rest of the ships cannot improve it.
                    if (minDistanceScore <= bestSeparationScore && !freeSpot)
                    {
                        // Текущий кандидат не лучше лучшего fallback — выйдем чуть раньше.
                        break;
                    }
                }

                if (freeSpot) return candidate;
                // Keeps the blocked candidate whose closest ship is farthest in relative terms.
                if (minDistanceScore > bestSeparationScore)
                {
                    bestSeparationScore = minDistanceScore;
                    bestFallback = candidate;
                }
            }

            // Отказались: вернём лучший найденный fallback.
            return bestFallback;
        }

        /// <summary>
        /// Публичный helper: для sandbox-инжекции объектов (например, пассивный пузырь в МВП-0)
        /// найти ближайшую свободную точку спавна около <paramref name="desired"/> с учётом всех
        /// уже существующих Ship- и Asteroid-сущностей. Корабль-плееры тут не участвуют — они
        /// спавнятся через FindSpawnPosition() в CreatePlayerEntity.
        /// </summary>
        /// <param name="desired">Желаемая позиция (обычно координаты NPC-пола из конфига).</param>
        /// <param name="shipRadius">
        /// Коллизионный радиус «плавающего» препятствия в мире (для DROPPED_VALUABLE bubble = 25 м,
        /// для asteroid используется AsteroidFactory со своими параметрами).
        /// </param>
        /// <param name="exclude">Необязательная сущность, которую нужно проигнорировать при детекции коллизий —
        /// например, сам только что спавнящийся объект, чтобы не сравнивать себя с самим собой.</param>
        public Vector2 FindNearestFreePosition(Vector2 desired, float shipRadius, GameEntity? exclude = null)
        {
            // Собираем коллайдеры объектов: ships (только с Transform2D + ShipConfig) и asteroids.
            // Exclude-сущность (наш пассивный объект) — пропускаем.
            var collidersPos = new List<(Vector2 Pos, float Radius)>();
            foreach (var s in _context.GetEntities(GameMatcher.AllOf(GameMatcher.Transform2D, GameMatcher.ShipConfig)))
            {
                if (s == exclude) continue;
                collidersPos.Add((s.transform2D.Position, s.shipConfig.Config.Geometry.CollisionRadius_m));
            }
            // Asteroids are never skipped, even if exclude is one.
            foreach (var a in _context.GetEntities(GameMatcher.AllOf(GameMatcher.Transform2D, GameMatcher.Asteroid)))
            {
                collidersPos.Add((a.transform2D.Position, a.asteroid.Radius_m));
            }

            float candidateRadius = shipRadius;
            float ringStep = candidateRadius * 2f + 10f;
            // Unlike FindSpawnPosition, there is no radius limit and distance is plain Euclidean,
            // without toroidal wrap.
            for (int attempt = 0; attempt < 1024; attempt++)
            {
                float ringR = ringStep * MathF.Sqrt(attempt);
                float angle = attempt * 2.39996323f; // golden angle (радианы)
                var candidate = desired + new Vector2(
                    MathF.Cos(angle) * ringR,
                    MathF.Sin(angle) * ringR);

                bool free = true;
                foreach (var (pos, radius) in collidersPos)
                {
                    float minDist = candidateRadius + radius + 5f;
                    // With a 25 m obstacle near a 50 m asteroid the required gap is 80 m.
                    if ((pos - candidate).SqrMagnitude < minDist * minDist)
                    {
                        free = false;
                        break;
                    }
                }
                if (free) return candidate;
            }
            // Невозможный fallback — вернём исходную точку.
            return desired;
        }

        /// <summary>
        /// Найти точку под спавн нового игрока рядом со станцией в секторе.
        /// Возвращает позицию под новым игроком и угол, направленный ИЗ спавн-точки В сторону станции
        /// (корабль ориентирован лицом к станции — игрок сразу понимает цель и может пройти quest-1).
        /// </summary>
        private (Vector2 Position, float Rotation) FindFtueSpawnPosition(Vector2 stationPosition, uint clientId)
        {
            // Default radius here is 1500 m. Players are placed exactly on this ring, not inside
            // it, and other ships are not checked.
            float maxSpawnRadius = _locationConfig.SpawnZoneRadius_m > 0f ? _locationConfig.SpawnZoneRadius_m : 1500f;

            // Распределение по кольцу вокруг станции (детерминированно).
            float baseAngle = (clientId % 360) * (float)(System.Math.PI / 180);
            // The angle grows with clientId both through baseAngle and the golden-angle step, so
            // consecutive ids land at different ring points.
            float angle = baseAngle + (float)clientId * 2.39996323f;  // golden-ratio раскладка
            var offset = new Vector2(
                MathF.Cos(angle) * maxSpawnRadius,
                MathF.Sin(angle) * maxSpawnRadius);

            var position = stationPosition + offset;
            // Поворачиваем корабль лицом к станции.
            var toStation = stationPosition - position;
            // Atan2 of the station direction, so rotation 0 means facing +X, as in the sandbox
            // spawn.
            float rotation = MathF.Atan2(toStation.Y, toStation.X);
            return (position, rotation);
        }

        /// <summary>
        /// Получить сущность по ID (creationIndex)
        /// </summary>
        public GameEntity? GetEntityById(int id)
        {
            // Linear scan over all entities on every call.
            return _context.GetEntities().FirstOrDefault(e => e.creationIndex == id);
        }

        /// <summary>
        /// Получить все сущности
        /// </summary>
        public GameEntity[] GetAllEntities()
        {
            return _context.GetEntities();
        }

        /// <summary>
        /// Регенерирует мир: удаляет все астероиды и создает новые.
        /// Нестационарные корабли возвращаются в точку (0, 0) с обнулённой скоростью и полным здоровьем.
        /// </summary>
        public void RegenerateWorld()
        {
            Console.WriteLine("[GameWorld] Regenerating world...");

            // 1. Удаляем все астероиды
            var asteroids = _context.GetEntities();
            // The loop also covers ships: asteroids are destroyed, non-stationary ships are reset
            // to the origin at full health.
            foreach (var asteroid in asteroids)
            {
                if (asteroid.hasAsteroid)
                {
                    asteroid.Destroy();
                }
                else if (asteroid.hasShipConfig && !asteroid.hasStationary)
                {
                    if (asteroid.hasTransform2D) asteroid.ReplaceTransform2D(new Vector2(0, 0), 0f);
                    if (asteroid.hasVelocity) asteroid.ReplaceVelocity(new Vector2(0, 0), 0f);
                    if (asteroid.hasControlState) asteroid.ReplaceControlState(0f, 0f, 0f, 0f);
                    // Clears stored pilot input too, so flight assist does not keep steering with
                    // the old input.
                    if (asteroid.hasFlightAssist) asteroid.SetLastPilotInput(0f, 0f, 0f, 0f);
                    if (asteroid.hasHealth) asteroid.ReplaceHealth(asteroid.health.Max_HP, asteroid.health.Max_HP);
                    if (asteroid.hasMomentum) asteroid.ReplaceMomentum(Vector2.Zero, 0f);
                    // Spawn protection is not given back, and reset ships all land at (0,0) on top
                    // of each other.
                    if (asteroid.hasCollisionStun) asteroid.RemoveCollisionStun();
                }
            }

            // 2. Генерируем новые
            if (_locationConfig.AsteroidField != null)
            {
                // Only generated when the location has an asteroid field; otherwise the world is
                // left with none.
                var newAsteroids = AsteroidFactory.GenerateField(_context, _locationConfig);
                Console.WriteLine($"[GameWorld] Regenerated {newAsteroids.Length} asteroids");
            }
        }

        /// <summary>
        /// The explicit interface implementation forwards to the public method so both paths use
        /// the same current sink.
        /// </summary>
        void ILivingPaintContactSink.OnLivingPaintContact(in LivingPaintCollisionEvent contactEvent)
        {
            OnLivingPaintContact(contactEvent);
        }
    }
}
