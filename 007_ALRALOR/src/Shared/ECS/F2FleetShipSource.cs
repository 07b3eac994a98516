using System;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.ECS;

/// <summary>Источник профиля корабля флота: полётный профиль и фабрика начального состояния governor.</summary>
public sealed class F2FleetShipSource
{
    public F2FlightProfile Flight { get; }
    public Func<uint, GovernorStateV03> InitialState { get; }
    /// <summary>Пакет профиля, из которого собран источник; null, если источник собран напрямую.</summary>
    public F2ShipProfilePackage? Package { get; private set; }
    public F2FleetShipSource(F2FlightProfile flight, Func<uint, GovernorStateV03> initialState)
    {
        if (flight == null) throw new ArgumentNullException(nameof(flight));
        // Both the flight profile and the initial-state factory are required.
        InitialState = initialState ?? throw new ArgumentNullException(nameof(initialState));
        Flight = flight;
    }
    /// <summary>Собирает источник из пакета профиля; пакет для Persistence отклоняется.</summary>
    public static F2FleetShipSource From(F2ShipProfilePackage package)
    {
        if (package == null) throw new ArgumentNullException(nameof(package));
        // Persistence packages are only for checkpoint checks and are refused as a seeding source.
        if (package.Use == F2ProfileUse.Persistence)
            throw new F2FlightRefusalException("PROFILE_USE_FORBIDDEN", "пакет Use.Persistence только проверяет checkpoint — засев им запрещён");
        // Package is set only through From. Direct construction leaves it null.
        return new F2FleetShipSource(package.Flight, package.InitialState) { Package = package };
    }
}
