using System;
using Entitas;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.ECS;

/// <summary>
/// Отказ засева флота F2.
/// </summary>
public sealed class F2AdmissionRefusedException : Exception
{
    public F2AdmissionRefusedException(string message, Exception? inner = null) : base(message, inner) { }
}

public static class F2FleetAdmission
{
    /// <summary>Засевает ли мир флот F2: адаптер задан и имеет разрешитель профилей флота.</summary>
    public static bool Seeds(GameWorld world) => world.F2Adapter?.FleetProfiles != null;

    /// <summary>Засевает store поколения чекпоинтами всех кораблей флота и привязывает активный
    /// корабль к сущности. При ошибке записи в store поколение освобождается.
    /// </summary>
    public static void Admit(
        GameWorld world,
        GameEntity entity,
        OwnedFleetData fleet,
        string sessionGeneration,
        bool saved,
        long nowUnixMs)
    {
        var adapter = world.F2Adapter;
        // Returns without touching the store or the entity.
        if (adapter?.FleetProfiles == null) return; // стенд без каталога F2 — флот не засевается

        var store = adapter.Store;
        // Повторный засев того же поколения запрещён.
        if (store.Keys(sessionGeneration).Count > 0)
            throw new System.InvalidOperationException(
                "Поколение сеанса уже засеяно: повторный засев запрещён.");

        // Все чекпоинты готовятся до первой записи в store, чтобы отказ не оставлял store частично засеянным.
        var seeds = new System.Collections.Generic.List<(F2RuntimeKey Key, F2FlightProfile Flight,
            F2ShipCheckpointV1 Seed)>();
        foreach (var ship in fleet.Ships)
        {
            try
            {
                var source = adapter.FleetProfiles(ship);
                // A saved ship without an f2 node is refused. A new ship starts docked if it is
                // active and the entity holds a docking lock; otherwise it uses its saved pose.
                var seed = ship.F2 != null
                    ? ship.F2.Read(source.Flight)
                    : saved
                    ? throw new F2FlightRefusalException("F2_STATE_MISSING",
                        "у борта сохранения нет узла f2")
                    : F2ShipCheckpointInitializer.Create(source.Flight, source.InitialState,
                        ship.ShipInstanceId,
                        ship.ShipInstanceId == fleet.ActiveShipInstanceId
                            ? entity.hasDockingLock
                            : ship.Pose?.Docked == true,
                        nowUnixMs);
                seeds.Add((new F2RuntimeKey(sessionGeneration, ship.ShipInstanceId), source.Flight, seed));
            }
            catch (F2FlightRefusalException ex)
            {
                // Refusals are wrapped with the ship ID and code, and other exceptions pass
                // through. No store write has happened yet, so nothing needs releasing.
                throw new F2AdmissionRefusedException(
                    $"борт {ship.ShipInstanceId}: {ex.Code} {ex.Message}", ex);
            }
        }
        try
        {
            foreach (var item in seeds)
                store.SeedFromCheckpoint(item.Key, item.Flight, item.Seed);
            // The active ship is bound only after every ship is seeded, so its key already exists
            // in the store.
            store.Bind(world, entity, new F2RuntimeKey(sessionGeneration, fleet.ActiveShipInstanceId),
                nowUnixMs, true);
        }
        catch
        {
            // Release drops the entire generation, including seeds written before the failure. The
            // bare throw keeps the original exception.
            Release(store, entity, sessionGeneration);
            throw;
        }
    }

    /// <summary>Согласует каждую привязанную сущность с её store. Возвращает число согласований,
    /// потребовавших действия.</summary>
    public static int TickLifecycle(GameWorld world, long nowUnixMs)
    {
        if (world.F2Adapter == null) return 0;
        int captured = 0;
        foreach (var entity in world.Context.GetEntities(Bound))
        {
            var component = entity.powerThermalRuntime;
            // Only reconciliations that took an action are counted.
            if (component.Store.Reconcile(component.Key, entity, nowUnixMs)
                != F2HangarAction.None) captured++;
        }
        return captured;
    }

    /// <summary>Отвод поколения: отвязка сущности от store (если она привязана к нему) и удаление
    /// всех ключей поколения. Возвращает число удалённых ключей.</summary>
    public static int Release(F2ShipRuntimeStore store, GameEntity? entity, string sessionGeneration)
    {
        // Unbinding happens only when the entity is bound to this same store, so a binding to
        // another store is left alone.
        if (entity != null && entity.hasPowerThermalRuntime
            && ReferenceEquals(entity.powerThermalRuntime.Store, store))
            store.Unbind(entity);
        return store.RemoveGeneration(sessionGeneration);
    }

    /// <summary>
    /// The matcher selects every entity carrying a power/thermal runtime binding.
    /// </summary>
    private static readonly IMatcher<GameEntity> Bound =
        Matcher<GameEntity>.AllOf(GameComponentsLookup.PowerThermalRuntime);
}
