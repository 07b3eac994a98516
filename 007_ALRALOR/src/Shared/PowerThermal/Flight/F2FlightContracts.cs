/*
 * Builds the F2 flight layer's inputs and the immutable flight profile that binds thrust channels
 * to governor modules. Kinematics fills in missing momentum from velocity, Pilot routes one yaw
 * value into either a heading or a torque fraction, and Ttx assembles nominal and assist thrust
 * limits. Create is the only public way to build a profile. It re-reads the governor profile
 * through an encode/read round trip, then checks channel, resource, service-load and generator
 * bindings, and refuses bad input with a coded F2FlightRefusalException. The probe cache slot is
 * filled later, on first use, by F2FlightAvailability.CacheOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALRALOR.Shared.PowerThermal.Flight;

/// <summary>F2 — сборка входов полётного слоя: кинематическое состояние корабля, команда пилота и тяговые пределы.</summary>
public static class F2FlightInputs
{
    /// <summary>Кинематическое состояние корабля. Если импульс не задан, а скорость задана, линейный импульс
    /// выводится из скорости с релятивистским γ, угловой — из угловой скорости и момента инерции.</summary>
    public static ALRALOR.Shared.Physics.ShipKinematicState Kinematics(
        ALRALOR.Shared.Math.Vector2 position,
        float rotation,
        ALRALOR.Shared.Math.Vector2 linearMomentum,
        float angularMomentum,
        int turnDir,
        ALRALOR.Shared.Math.Vector2 linearVelocity,
        float angularVelocity,
        float massKg,
        float inertiaKgm2,
        float cPrime)
    {
        var momentum = linearMomentum;
        var angular = angularMomentum;
        // Momentum is derived only when the given momentum is effectively zero (squared magnitude
        // below 1e-6) and the velocity is not. A nonzero supplied momentum always wins, even if it
        // disagrees with the velocity.
        if (momentum.SqrMagnitude < 1e-6f && linearVelocity.SqrMagnitude > 1e-6f)
        {
            float beta = ALRALOR.Shared.Physics.RelativisticMath.CalculateBeta(linearVelocity.Magnitude, cPrime);
            // The result is p = v·γ·m, with γ taken from β = |v| relative to cPrime. For v = (3,
            // 4) the magnitude 5 goes into CalculateBeta, and the vector is then scaled by
            // γ·massKg.
            momentum = linearVelocity * (ALRALOR.Shared.Physics.RelativisticMath.Gamma(beta) * massKg);
        }

        if (MathF.Abs(angular) < 1e-6f && MathF.Abs(angularVelocity) > 1e-6f)
        {
            // Angular momentum follows the same rule without a relativistic factor, L = ω·I. For
            // example, ω = 0.5 and I = 200 give 100.
            angular = angularVelocity * inertiaKgm2;
        }

        return new ALRALOR.Shared.Physics.ShipKinematicState
        {
            Position = position,
            Rotation = rotation,
            LinearMomentum = momentum,
            AngularMomentum = angular,
            TurnDir = turnDir,
            LinearVelocity = linearVelocity,
            AngularVelocity = angularVelocity,
        };
    }

    /// <summary>Команда пилота. kind ⊂ {HeadingTarget,TorqueFraction}: значение рыскания идёт либо в целевой курс,
    /// либо в долю момента.</summary>
    public static F2PilotInput Pilot(float thrust, float strafeX, float strafeY, ALRALOR.Shared.Physics.YawCommandKind yawKind, float yawValue, bool flightAssistEnabled, bool controlLost)
    {
        // Any yawKind other than HeadingTarget is treated as TorqueFraction. yawValue lands in
        // exactly one of YawInput or YawHeadingRad, and the other field is zeroed.
        bool heading = yawKind == ALRALOR.Shared.Physics.YawCommandKind.HeadingTarget;
        return new F2PilotInput
        {
            Raw = new ALRALOR.Shared.Physics.ShipControl
            {
                Thrust = thrust,
                StrafeX = strafeX,
                StrafeY = strafeY,
                YawKind = heading ? ALRALOR.Shared.Physics.YawCommandKind.HeadingTarget : ALRALOR.Shared.Physics.YawCommandKind.TorqueFraction,
                YawInput = heading ? 0f : yawValue,
                YawHeadingRad = heading ? yawValue : 0f,
            },
            FlightAssistEnabled = flightAssistEnabled,
            ControlLost = controlLost,
        };
    }

    /// <summary>Тяговые пределы: nominal — голая сборка по массе и инерции, assist — сборка ассиста; габариты
    /// берутся из геометрии конфигурации корабля.</summary>
    public static F2FlightTtx Ttx(ALRALOR.Shared.Ships.ShipConfig config, float massKg, float inertiaKgm2, float baseMassKg)
    {
        return new F2FlightTtx
        {
            Nominal = ALRALOR.Shared.Physics.ShipParamsBuilder.Build(config, massKg, inertiaKgm2),
            Assist = ALRALOR.Shared.Physics.ShipParamsBuilder.BuildFlightAssist(config),
            BaseMassKg = baseMassKg,
            LengthM = config.Geometry.Length_m,
            WidthM = config.Geometry.Width_m,
        };
    }
}

/// <summary>
/// Derives from ArgumentException so callers can catch it as bad input. Code is kept separately,
/// and the message also carries it as a prefix, e.g. "INVALID_PROFILE: …".
/// </summary>
public sealed class F2FlightRefusalException : ArgumentException
{
    public string Code { get; }

    public F2FlightRefusalException(string code, string message) : base($"{code}: {message}") => Code = code;
}

/// <summary>Канал тяги: модуль и его rated полезная мощность W. Номинальная выдача тика F2 — rated×(1/30).</summary>
public sealed class F2PropulsionChannel
{
    public string ModuleId { get; }

    /// <summary>
    /// The F2 nominal per-tick grant is this value × 1/30, so 3000 W gives 100 J. Create refuses
    /// values outside (0, requestCapW] of the bound module.
    /// </summary>
    public double RatedUsefulW { get; }

    public F2PropulsionChannel(string moduleId, double ratedUsefulW)
    {
        ModuleId = moduleId;
        RatedUsefulW = ratedUsefulW;
    }
}

/// <summary>Неизменный полётный профиль: привязка каналов к модулям v0.3 и данным износа, генератора и ангара.
/// Никаких локальных дефолтов: все параметры приходят извне.</summary>
public sealed class F2FlightProfile
{
    /// <summary>
    /// Holds the value read back by GovernorSchemaV03.ReadProfile in Create, not the caller's
    /// instance. GovernorUnsafe hands this exact object to the availability cache.
    /// </summary>
    private readonly GovernorProfileV03 governor;

    private readonly ModuleRequestV03[] serviceRequests;

    private readonly string[] massBearingResourceIds;

    /// <summary>Кэш привязок профиля для горячего пути; заполняется лениво первой пробой.</summary>
    internal F2FlightAvailability.ProfileProbeCache ProbeCache;

    public string ProfileId => governor.id;

    public string Revision => governor.revision;

    public string Provenance { get; }

    public F2PropulsionChannel Forward { get; }

    public F2PropulsionChannel Reverse { get; }

    public F2PropulsionChannel Lateral { get; }

    public F2PropulsionChannel Yaw { get; }

    public F2GeneratorDispatch GeneratorDispatch { get; }

    public F2DurabilityProfile Durability { get; }

    public F2HangarContact HangarContact { get; }

    public F2AssemblyTtx AssemblyTtx { get; }

    /// <summary>Задержка отклика τ в тактах; 0 — без задержки.</summary>
    public int ResponseDelayTicks { get; }

    /// <summary>
    /// Private, so every profile passes either through Create's validation or through
    /// WithResponseDelay, which reuses an already validated profile's fields.
    /// </summary>
    private F2FlightProfile(GovernorProfileV03 governor, string provenance, F2PropulsionChannel forward, F2PropulsionChannel reverse, F2PropulsionChannel lateral, F2PropulsionChannel yaw, string[] massBearing, ModuleRequestV03[] service, F2DurabilityProfile durability, F2GeneratorDispatch generatorDispatch, F2HangarContact hangarContact, F2AssemblyTtx assemblyTtx, int responseDelayTicks = 0)
    {
        ResponseDelayTicks = responseDelayTicks;
        AssemblyTtx = assemblyTtx;
        HangarContact = hangarContact;
        GeneratorDispatch = generatorDispatch;
        Durability = durability;
        this.governor = governor;
        Provenance = provenance;
        Forward = forward;
        Reverse = reverse;
        Lateral = lateral;
        Yaw = yaw;
        massBearingResourceIds = massBearing;
        serviceRequests = service;
    }

    /// <summary>
    /// The public accessor goes through GovernorSchemaV03.Copy, while internal code uses
    /// GovernorUnsafe to skip that call on the hot path.
    /// </summary>
    public GovernorProfileV03 Governor => GovernorSchemaV03.Copy(governor);

    internal GovernorProfileV03 GovernorUnsafe => governor;

    /// <summary>
    /// Array.Clone is shallow, but the elements are immutable strings, so callers cannot alter the
    /// stored list.
    /// </summary>
    public string[] MassBearingResourceIds => (string[])massBearingResourceIds.Clone();

    public ModuleRequestV03[] ServiceRequests => GovernorSchemaV03.Copy(serviceRequests);

    /// <summary>
    /// The order Forward, Reverse, Lateral, Yaw with nulls skipped matches the order in which
    /// ProfileProbeCache builds its Ids.
    /// </summary>
    public IEnumerable<F2PropulsionChannel> Channels
    {
        get
        {
            foreach (var channel in new[] { Forward, Reverse, Lateral, Yaw })
            {
                if (channel is not null)
                {
                    yield return channel;
                }
            }
        }
    }

    /// <summary>Масса ресурсного запаса: сумма масс ресурсов, помеченных профилем как несущие массу.</summary>
    public double ResourceMassKg(GovernorStateV03 state)
    {
        double sum = 0;
        foreach (var id in massBearingResourceIds)
        {
            // Single throws if the state lacks an entry for a mass-bearing id or holds two of
            // them. Create checks these ids only against the profile's resources, not against any
            // state.
            sum += state.resourceMassKg.Single(entry => entry.id == id).massKg;
        }

        return sum;
    }

    /// <summary>Профиль с заданной задержкой отклика: остальные привязки общие. Диапазон 0…45 тактов.</summary>
    public F2FlightProfile WithResponseDelay(int responseDelayTicks)
    {
        // The returned profile starts with a null ProbeCache, so the availability code builds a
        // fresh cache for it on the first probe.
        if (responseDelayTicks < 0 || responseDelayTicks > 45)
        {
            throw new F2FlightRefusalException("INVALID_PROFILE", "задержка отклика τ вне 0…45 тактов");
        }

        return new F2FlightProfile(governor, Provenance, Forward, Reverse, Lateral, Yaw, massBearingResourceIds, serviceRequests, Durability, GeneratorDispatch, HangarContact, AssemblyTtx, responseDelayTicks);
    }

    /// <summary>Фабрика профиля с полным контрактом приёмки: каналы привязаны к модулям v0.3, rated W
    /// валидировано в (0, requestCap]; ресурсы массы — членство в профиле; пороги генератора и контакт ангара
    /// проверяются явно, без локальных дефолтов.</summary>
    public static F2FlightProfile Create(GovernorProfileV03 governor, string provenance, F2PropulsionChannel forward, F2PropulsionChannel reverse, F2PropulsionChannel lateral, F2PropulsionChannel yaw, IEnumerable<string> massBearingResourceIds, IEnumerable<ModuleRequestV03> serviceRequests, F2DurabilityProfile durability, F2GeneratorDispatch generatorDispatch = null, F2HangarContact hangarContact = null, F2AssemblyTtx assemblyTtx = null, int responseDelayTicks = 0)
    {
        if (responseDelayTicks < 0 || responseDelayTicks > 45)
        {
            throw new F2FlightRefusalException("INVALID_PROFILE", "задержка отклика τ вне 0…45 тактов");
        }

        if (durability is null)
        {
            throw new F2FlightRefusalException("DURABILITY_DATA_MISSING", "данные износа (раздел durability) обязательны");
        }

        if (governor is null)
        {
            throw new F2FlightRefusalException("INVALID_PROFILE", "governor-профиль обязателен");
        }

        // The round trip runs the schema reader's validation on the caller's object. Every later
        // check, and the stored profile, then use the re-read value.
        var check = GovernorSchemaV03.ReadProfile(GovernorSchemaV03.Encode(governor));
        if (!check.ok)
        {
            throw new F2FlightRefusalException("INVALID_PROFILE", string.Join(";", check.errors.Select(error => $"{error.path}:{error.code}")));
        }

        governor = check.value;
        if (string.IsNullOrWhiteSpace(provenance))
        {
            throw new F2FlightRefusalException("INVALID_PROFILE", "provenance обязателен");
        }

        // Null channels are dropped here, and ValidateBindings then requires at least one to
        // remain.
        var channels = new[] { forward, reverse, lateral, yaw }.Where(channel => channel is not null).ToArray();
        var mass = (massBearingResourceIds ?? Array.Empty<string>()).ToArray();
        var service = (serviceRequests ?? Array.Empty<ModuleRequestV03>()).ToArray();
        // Binding validation must come first: it guarantees each channel and service id names a
        // module, so the First calls below cannot throw.
        ValidateBindings(governor, channels, mass, service, generatorDispatch);
        foreach (var channel in channels)
        {
            var module = governor.modules.First(candidate => candidate.id == channel.ModuleId);
            // NaN and infinity are refused explicitly. For example, with requestCapW 5000, a rated
            // 6000 W channel is refused, while 5000 W is accepted.
            if (double.IsNaN(channel.RatedUsefulW) || double.IsInfinity(channel.RatedUsefulW) || channel.RatedUsefulW <= 0.0 || channel.RatedUsefulW > module.requestCapW.value)
            {
                throw new F2FlightRefusalException("INVALID_PROFILE", $"rated W канала {channel.ModuleId} вне (0, requestCap]");
            }
        }

        foreach (var request in service)
        {
            var module = governor.modules.First(candidate => candidate.id == request.id);
            // Unlike channel rating, a service load may request exactly 0 W.
            if (double.IsNaN(request.requestedW) || double.IsInfinity(request.requestedW) || request.requestedW < 0.0 || request.requestedW > module.requestCapW.value)
            {
                throw new F2FlightRefusalException("INVALID_PROFILE", $"служебная нагрузка {request.id} недопустима");
            }
        }

        if (generatorDispatch is not null)
        {
            ValidateGeneratorThresholds(generatorDispatch);
        }

        // The negated comparisons also catch NaN: temperature must be finite and above 0 K, and
        // conductance finite and at least 0.
        if (hangarContact is not null
            && (!(hangarContact.TemperatureK > 0.0) || double.IsInfinity(hangarContact.TemperatureK)
                || !(hangarContact.ConductanceWPerK >= 0.0) || double.IsInfinity(hangarContact.ConductanceWPerK)))
        {
            throw new F2FlightRefusalException("INVALID_PROFILE", "hangarContact вне допустимых значений");
        }

        return new F2FlightProfile(
            governor,
            provenance,
            forward,
            reverse,
            lateral,
            yaw,
            mass,
            service.Select(request => GovernorSchemaV03.Copy(request)).ToArray(),
            durability.Rebind(governor),
            generatorDispatch,
            hangarContact,
            assemblyTtx,
            responseDelayTicks);
    }

    /// <summary>
    /// Runs in this order: channels, mass resources, service loads, then generator binding. A null
    /// dispatch skips only the generator part.
    /// </summary>
    internal static void ValidateBindings(GovernorProfileV03 profile, IReadOnlyList<F2PropulsionChannel> channels, IReadOnlyList<string> mass, IReadOnlyList<ModuleRequestV03> service, F2GeneratorDispatch dispatch)
    {
        // Uniqueness uses ordinal comparison, so ids differing only by case count as distinct
        // channels.
        if (channels.Count == 0 || channels.Select(channel => channel.ModuleId).Distinct(StringComparer.Ordinal).Count() != channels.Count)
        {
            throw new F2FlightRefusalException("UNKNOWN_CHANNEL", "каналы обязаны быть непустыми и уникальными");
        }

        foreach (var channel in channels)
        {
            var module = profile.modules.FirstOrDefault(candidate => candidate.id == channel.ModuleId);
            // A channel must be an "ordinary" module with no compatible banks. Missing modules are
            // refused with the same UNKNOWN_CHANNEL code.
            if (module is null || module.kind != "ordinary" || module.compatibleBankIds.Length != 0)
            {
                throw new F2FlightRefusalException("UNKNOWN_CHANNEL", $"канал {channel.ModuleId} не ordinary-модуль без банков");
            }
        }

        // Mass-bearing ids must be unique and must each name a resource of the profile. An empty
        // list passes.
        if (mass.Distinct(StringComparer.Ordinal).Count() != mass.Count || mass.Any(id => profile.resources.All(resource => resource.id != id)))
        {
            throw new F2FlightRefusalException("INVALID_PROFILE", "массовые запасы обязаны ссылаться на ресурсы профиля");
        }

        foreach (var request in service)
        {
            // A service load may not reuse a thrust channel's module. request?.id keeps the
            // message buildable when the entry itself is null.
            if (request is null || profile.modules.All(module => module.id != request.id) || channels.Any(channel => channel.ModuleId == request.id))
            {
                throw new F2FlightRefusalException("INVALID_PROFILE", $"служебная нагрузка {request?.id} недопустима");
            }
        }

        // This duplicate check runs after the loop above, which has already refused null entries,
        // so request.id cannot fail here.
        if (service.Select(request => request.id).Distinct(StringComparer.Ordinal).Count() != service.Count)
        {
            throw new F2FlightRefusalException("INVALID_PROFILE", "служебные нагрузки повторяются");
        }

        if (dispatch is null)
        {
            return;
        }

        // Fuel sources are those with both a resourceId and fuelJPerKg. More than one is refused
        // with its own code before the binding check below.
        var fuels = profile.electrical.sources.Where(source => source.resourceId is not null && source.fuelJPerKg is not null).ToArray();
        if (fuels.Length > 1)
        {
            throw new F2FlightRefusalException("UNSUPPORTED_MULTI_SOURCE", "допускается ровно один топливный источник");
        }

        // The dispatch must name the single fuel source's module, and that module may not double
        // as a thrust channel.
        if (fuels.Length == 0 || fuels[0].moduleId != dispatch.SourceModuleId || channels.Any(channel => channel.ModuleId == dispatch.SourceModuleId))
        {
            throw new F2FlightRefusalException("INVALID_PROFILE", "generatorDispatch ссылается не на топливный источник профиля");
        }
    }

    private static void ValidateGeneratorThresholds(F2GeneratorDispatch d)
    {
        // The local check accepts only values in [0, 1] and rejects NaN. For example, floor 0.2,
        // on 0.3, off 0.8 passes, while on = off = 0.5 is refused because on must be strictly
        // below off.
        bool Fraction(double x) => !double.IsNaN(x) && x >= 0.0 && x <= 1.0;
        if (!Fraction(d.FloorSoc) || !Fraction(d.OnSoc) || !Fraction(d.OffSoc) || !(d.FloorSoc <= d.OnSoc) || !(d.OnSoc < d.OffSoc))
        {
            throw new F2FlightRefusalException("INVALID_GENERATOR_DISPATCH", "пороги генератора обязаны удовлетворять 0 ≤ floor ≤ on < off ≤ 1");
        }
    }
}
