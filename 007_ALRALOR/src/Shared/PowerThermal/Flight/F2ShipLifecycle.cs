using System;

namespace ALRALOR.Shared.PowerThermal.Flight;

using Math = System.Math;

// F2 — жизненный цикл боевого экземпляра. Чистое ядро.
public static class F2ShipLifecycle
{
    /// <summary>Решение жизненного цикла по кадру: открыть ангар — пришвартовался и якоря
    /// ещё нет; свести — отчалил с открытым ангаром; иначе ничего. Мёртвое судно — ничего.</summary>
    public static F2HangarAction Decide(bool docked, bool alive, long? anchorUnixMs)
    {
        // A dead ship never opens or settles a hangar, whatever its dock state.
        if (!alive)
            return F2HangarAction.None;
        if (docked && anchorUnixMs == null)
            return F2HangarAction.Open;
        if (!docked && anchorUnixMs != null)
            return F2HangarAction.Settle;
        return F2HangarAction.None;
    }

    /// <summary>Интервал свода в секундах; обратные часы — нулевой интервал.</summary>
    public static double IntervalSeconds(long anchorUnixMs, long nowUnixMs)
        => nowUnixMs > anchorUnixMs ? (nowUnixMs - anchorUnixMs) / 1000.0 : 0.0;

    /// <summary>Атомарный свод: экспоненциальное сближение энергии узла с контактной средой
    /// ангара за dt секунд; остаток энергии обнуляется. Отказ до мутации.</summary>
    public static GovernorStateV03 Settle(GovernorStateV03 state, F2FlightProfile profile, double dtSeconds)
    {
        (double heat, double contactK, double conductance) = Inputs(profile);
        // Profile inputs are read first, so a missing profile or hangar contact is refused before
        // the state checks.
        if (state == null || double.IsNaN(dtSeconds) || dtSeconds < 0.0 || double.IsInfinity(dtSeconds))
            throw new F2FlightRefusalException("INVALID_STATE",
                "контакт ангара: состояние и dt ≥ 0 обязательны");
        var next = GovernorSchemaV03.Copy(state);
        // A zero interval returns an unchanged copy, so callers never receive the input instance
        // itself.
        if (dtSeconds == 0.0)
            return next;
        double navigable = state.shipEnergyJ + state.shipEnergyRemainderJ;
        double boundaryEnergy = heat * contactK;
        // Newton cooling toward heat*contactK with time constant heat/conductance; for example,
        // when dt equals heat/conductance, about 37% of the starting gap remains.
        next.shipEnergyJ = boundaryEnergy +
            (navigable - boundaryEnergy) * Math.Exp(-conductance * dtSeconds / heat);
        // The remainder was folded into navigable above, so zeroing it keeps the total energy
        // consistent.
        next.shipEnergyRemainderJ = 0.0;
        return next;
    }

    /// <summary>Проекция температуры и тепловой мощности ядра на момент (чистая, без мутации).</summary>
    public static (double temperatureK, double heatingW) Project(
        GovernorStateV03 state, F2FlightProfile profile, long? anchorUnixMs, long nowUnixMs)
    {
        (double heat, _, _) = Inputs(profile);
        // Without an anchor the stored state is used as is; with one, the hangar settle is applied
        // up to now without changing the saved state.
        GovernorStateV03 projected = anchorUnixMs == null
            ? state
            : Settle(state, profile, IntervalSeconds(anchorUnixMs.Value, nowUnixMs));
        double temperature = (projected.shipEnergyJ + projected.shipEnergyRemainderJ) / heat;
        return (temperature, ContactPowerW(profile, temperature));
    }

    /// <summary>Тепловой поток контакта ангара, Вт (со знаком; положителен, если
    /// температура выше контактной). Собственного состояния нет — только проекция.</summary>
    public static double ContactPowerW(F2FlightProfile profile, double temperatureK)
    {
        (_, double contactK, double conductance) = Inputs(profile);
        // Positive when the ship is hotter than the contact; for example, with conductance 10 W/K
        // and a gap of 5 K this gives 50 W.
        return conductance * (temperatureK - contactK);
    }

    private static (double heat, double tempK, double conductance) Inputs(F2FlightProfile profile)
    {
        if (profile == null)
            throw new F2FlightRefusalException("INVALID_PROFILE", "контакт ангара требует профиль");
        if (profile.HangarContact == null)
            throw new F2FlightRefusalException("HANGAR_CONTACT_MISSING",
                "профиль без данных контакта ангара");
        return (profile.GovernorUnsafe.ship.heatCapacityJPerK.value,
            profile.HangarContact.TemperatureK, profile.HangarContact.ConductanceWPerK);
    }
}
