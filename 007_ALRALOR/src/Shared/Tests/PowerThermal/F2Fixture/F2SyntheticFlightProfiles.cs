/*
 * Builds synthetic governor profiles, initial states, durability data and flight profiles for
 * power-thermal tests. Every numeric value goes through S, which tags it as experimental and
 * points it back to this fixture's source reference. Governor assembles the base ship; Flight and
 * Durability wrap that ship, and the Production methods rename modules and add a sensor load and a
 * hydrogen cooler. Callers should build a state from the same profile they pass on, since
 * InitialState copies that profile's module ids, id and revision. Durable must then run on that
 * state to attach per-module durability before a flight begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

public static class F2SyntheticFlightProfiles
{
    public const string SourceRef = "synthetic:f2-game-adapter/fixture";
    public const string ProfileId = "f2-synthetic-flight";
    public const string Revision = "synthetic-1";
    public const string Normal = "Normal";
    public const string Combat = "Combat";
    public const string Fuel = "fuel-main";
    public const string Forward = "prop-forward";
    public const string Reverse = "prop-reverse";
    public const string Lateral = "prop-lateral";
    public const string Yaw = "prop-yaw";
    public const string Service = "svc-avionics";
    public const string Generator = "generator";
    public const string GeneratorSource = "generator-source";
    /// <summary>
    /// Ship heat capacity; InitialState multiplies it by the start temperature, so the default 300
    /// K gives 300 * 200e6 = 6e10 J of ship energy.
    /// </summary>
    public const double HeatCapacityJPerK = 200e6;
    public const double FuelCapacityKg = 500;
    public const string DurabilitySourceRef = "test-fixture:f2-wear-restart";
    public const double HangarTemperatureK = 300;
    public const double HangarConductanceWPerK = 10e3;
    public const string Sensors = "svc-sensors";
    public const string Cooler = "h2-cooler";
    public const string CoolerProfile = "h2-cooler-profile";

    /// <summary>
    /// Every value produced here has kind "experimental" and SourceRef, so any figure from this
    /// fixture can be traced back to it.
    /// </summary>
    public static SiValueV03 S(double value, string unit) => new() { value = value, unit = unit, kind = "experimental", sourceRef = SourceRef };

    /// <summary>
    /// Defaults give a 300 K ship with 120 kg of fuel and 1.5e6 J in a 2e6 J store, plus a fixed
    /// RNG seed so that failure checks repeat from run to run.
    /// </summary>
    public sealed class Options
    {
        public bool WithGenerator = true;
        public double FuelKg = 120;
        public double ChargeJ = 1.5e6;
        public double ShipTemperatureK = 300;
        public string Revision = F2SyntheticFlightProfiles.Revision;
        public uint RngSeed = 20261024;
        public F2HangarContact Hangar = new(HangarTemperatureK, HangarConductanceWPerK);
    }

    /// <summary>
    /// WearPerEquivalentS defaults to zero, so modules do not wear unless a rate is set here or in
    /// WearById.
    /// </summary>
    public sealed class DurabilityOptions
    {
        public double WearPerEquivalentS;
        public double OverrunMultiplier = 2;
        public double EmergencyDepth = 1;
        public double TauFailS = 60;
        public double TauRestartS = 10;
        public F2ExposureBasis Basis = F2ExposureBasis.EquivalentFullLoad;
        /// <summary>
        /// Per-module wear rates keyed by module id; with ProductionOptions the keys must be the
        /// renamed ids.
        /// </summary>
        public Dictionary<string, double> WearById = [];
    }

    /// <summary>
    /// Limits are nested as critical 200..700 K, restart 230..690 K and work 240..680 K, so the
    /// restart limits sit between the work and critical limits.
    /// </summary>
    private static ThermalBandsV03 Bands() => new()
    {
        criticalLowK = S(200, "K"),
        workLowK = S(240, "K"),
        workHighK = S(680, "K"),
        criticalHighK = S(700, "K"),
        restartColdK = S(230, "K"),
        restartHotK = S(690, "K")
    };

    /// <summary>
    /// Chemical modules burn fuel at 2.5e-7 kg/J: Forward at 4e6 W uses 1 kg/s, which is within the
    /// resource's 5 kg/s flow cap.
    /// </summary>
    private static ModuleProfileV03 Chemical(string id, double ratedW) => Module(id, ratedW, 0, 2.5E-7, .3, Fuel);
    /// <summary>
    /// Electric modules draw electricJPerJ joules per joule delivered: Lateral at 2e6 W with 1.25
    /// draws 2.5e6 W.
    /// </summary>
    private static ModuleProfileV03 Electric(string id, double ratedW, double electricJPerJ) => Module(id, ratedW, electricJPerJ, 0, .1, null);
    private static ModuleProfileV03 Module(string id, double ratedW, double electricJPerJ, double massKgPerJ, double auxHeat, string? resource) => new()
    {
        id = id, kind = "ordinary", temperatures = Bands(), requestCapW = S(ratedW, "W"), capW = S(ratedW, "W"),
        minSourceTemperatureK = S(HangarTemperatureK, "K"), electricJPerJ = S(electricJPerJ, "1"), massKgPerJ = S(massKgPerJ, "kg/J"),
        auxHeatJPerJ = S(auxHeat, "1"), standbyHeatW = S(0, "W"), auxHeatDestination = "ship", resourceId = resource, compatibleBankIds = []
    };

    /// <summary>
    /// Only the five thrust and service modules have ratings here; the generator, sensors and
    /// cooler ids throw ArgumentOutOfRangeException.
    /// </summary>
    public static double RatedW(string moduleId) => moduleId switch { Forward => 4e6, Reverse => 3e6, Lateral => 2e6, Yaw => 1e6, Service => 20e3, _ => throw new ArgumentOutOfRangeException(nameof(moduleId)) };

    /// <summary>
    /// Builds a one-ship profile with no buffers, banks, coolers or vital modules, and a single
    /// fuel resource and hull surface.
    /// </summary>
    public static GovernorProfileV03 Governor(Options? o = null)
    {
        o ??= new();
        var modules = new List<ModuleProfileV03>
        {
            Chemical(Forward, RatedW(Forward)), Electric(Lateral, RatedW(Lateral), 1.25),
            Chemical(Reverse, RatedW(Reverse)), Electric(Yaw, RatedW(Yaw), 1.25), Electric(Service, RatedW(Service), 1)
        };
        var sources = Array.Empty<GovernorProfileElectricalSourcesV03>();
        // The generator module and its electrical source share Fuel; at 0.4 efficiency and 43e6
        // J/kg, a 3e6 W output burns about 0.17 kg/s.
        if (o.WithGenerator)
        {
            var gen = Module(Generator, 3e6, 0, 0, 0, Fuel);
            // The kind is overwritten after Module sets it to "ordinary", which separates the
            // generator from the thrust and service modules.
            gen.kind = Generator;
            modules.Add(gen);
            sources =
            [
                new GovernorProfileElectricalSourcesV03 { id = GeneratorSource, moduleId = Generator, maxOutputW = S(3e6, "W"),
                    efficiency = S(.4, "1"), hostHeatFraction = S(.6, "1"), resourceId = Fuel, fuelJPerKg = S(43e6, "J/kg") }
            ];
        }
        return new()
        {
            version = "governor-profile/0.3",
            governorVersion = "ship-thermal-governor/0.3",
            id = ProfileId,
            revision = o.Revision,
            ship = new() { id = "ship", @class = "Civilian", heatCapacityJPerK = S(HeatCapacityJPerK, "J/K"), temperatures = Bands() },
            buffers = [],
            banks = [],
            electrical = new() { storage = new() { capacityJ = S(2e6, "J"), maxChargeW = S(1e6, "W"), maxDischargeW = S(4e6, "W") }, sources = sources, loads = [] },
            resources = [new() { id = Fuel, species = "diesel", capacityKg = S(FuelCapacityKg, "kg"), maxFlowKgPerS = S(5, "kg/s") }],
            modules = modules.ToArray(),
            surfaces = [new() { id = "hull", moduleId = null, kind = "hull", areaM2 = S(40, "m2"), emissivity = S(.8, "1"), closable = false, thermoinverterId = null }],
            thermoinverters = [], hydrogenCoolers = [], waterTanks = [],
            modes = new()
            {
                allowed = ["Normal"], normalTargetK = S(400, "K"), coldOnK = S(255, "K"), coldOffK = S(260, "K"),
                quietOnK = S(FuelCapacityKg, "K"), quietOffK = S(490, "K"), quietUpperK = S(550, "K"), coldMarginK = S(1, "K"),
                hotMarginK = S(1, "K"), separationK = S(1, "K"), vitalModuleIds = [], vitalMinK = S(230, "K"), vitalMaxK = S(690, "K"),
                quietEmergencyChargeFraction = S(.01, "1")
            },
            failurePolicy = new() { rngAlgorithm = "xorshift32/1", firstNegativePolicy = "check-on-first-negative-crossing", checkIntervalSeconds = S(1, "s"), probabilityPerCheck = S(.1, "1"), restartPolicy = "explicit-authorization-and-hysteresis" },
            numerical = new() { maxTickDeltaK = S(.1, "K"), minEnvironmentK = S(100, "K"), maxEnvironmentK = S(800, "K"), maxExternalHeatingW = S(HangarConductanceWPerK, "W"), maxExternalCoolingW = S(HangarConductanceWPerK, "W") }
        };
    }

    public static GovernorStateV03 InitialState(GovernorProfileV03 profile, Options? o = null)
    {
        o ??= new();
        // Sorting by ordinal comparison gives module state and repair entries a fixed order,
        // whatever order the profile lists its modules in.
        string[] moduleIds = [.. profile.modules.Select(x => x.id).OrderBy(x => x, StringComparer.Ordinal)];
        return new()
        {
            version = "ship-state/2.1",
            governorVersion = "ship-thermal-governor/0.3",
            profileId = profile.id,
            profileRevision = profile.revision,
            tickIndex = 0,
            effectiveMode = "Normal",
            requestedMode = "Normal",
            quietEntryTemperatureK = null,
            quietHoldTemperatureK = null,
            modeLatches = new(),
            stageLatches = [],
            bankLatches = [],
            selectedStageIds = [],
            previousTransitionDirection = "none",
            surfaceDeploymentById = [new GovernorStateSurfaceDeploymentByIdV03 { id = "hull", deployed = true }],
            shipEnergyJ = o.ShipTemperatureK * HeatCapacityJPerK,
            shipEnergyRemainderJ = 0,
            bufferEnergyJByBank = [],
            waterEnthalpyJByTank = [],
            electricalChargeJ = o.ChargeJ,
            resourceMassKg = [new ResourceAmountV03 { id = Fuel, massKg = o.FuelKg }],
            moduleStateById = [.. moduleIds.Select(id => new GovernorModuleStateV03 { id = id, durabilityR = 1, restartAuthorized = true, stopReasons = [] })],
            failureChecks = new() { emergencyExposureSeconds = 0, nextCheckIndex = 1, actualCheckCount = 0, boundaryPolicy = "accumulated-exposure" },
            rng = new() { algorithm = "xorshift32/1", seed = o.RngSeed, state = o.RngSeed },
            cumulativeServiceInputs = new()
            {
                electricalJ = 0, fuelKgByResource = [new ResourceAmountV03 { id = Fuel, massKg = 0 }],
                repairByModule = [.. moduleIds.Select(id => new GovernorStateCumulativeServiceInputsRepairByModuleV03 { id = id, durabilityDeltaR = 0 })]
            },
            serviceReceiptSequence = 0,
            lastLimitingReasons = []
        };
    }

    /// <summary>
    /// Modules listed in the governor's vitalModuleIds become Vital and all others
    /// RepairableActive; the base Governor lists none, so only production profiles have a vital
    /// module.
    /// </summary>
    public static F2DurabilityProfile Durability(GovernorProfileV03 governor, DurabilityOptions? d = null)
    {
        d ??= new();
        var vital = new HashSet<string>(governor.modes.vitalModuleIds, StringComparer.Ordinal);
        return F2DurabilityProfile.Create(governor, "u2-durability/adr0066-production/1", d.TauFailS, d.TauRestartS, d.Basis, governor.modules.Select(m => new F2ModuleDurabilityData
        {
            ModuleId = m.id,
            Class = vital.Contains(m.id) ? F2DurabilityClass.Vital : F2DurabilityClass.RepairableActive,
            EmergencyDepthFraction = d.EmergencyDepth,
            WearPerEquivalentS = d.WearById.TryGetValue(m.id, out var wear) ? wear : d.WearPerEquivalentS,
            OverrunWearMultiplierAtCritical = d.OverrunMultiplier
        }));
    }

    /// <summary>
    /// Without yaw, the flight has no yaw thruster, though the yaw module stays in the governor
    /// profile.
    /// </summary>
    public static F2FlightProfile Flight(Options? o = null, bool withYaw = true, DurabilityOptions? durability = null)
    {
        var governor = Governor(o);
        return F2FlightProfile.Create(
            governor,
            $"{SourceRef} (synthetic, not an F1 passport)",
            new(Forward, RatedW(Forward)),
            new(Reverse, RatedW(Reverse)),
            new(Lateral, RatedW(Lateral)),
            withYaw ? new(Yaw, RatedW(Yaw)) : null,
            [Fuel],
            [new ModuleRequestV03 { id = Service, requestedW = RatedW(Service) }],
            Durability(governor, durability),
            null,
            (o ?? new Options()).Hangar);
    }

    /// <summary>
    /// Id maps base module ids to new names through Rename and returns any unmapped id as it is, so
    /// renamed modules can be tested against unchanged code.
    /// </summary>
    public sealed class ProductionOptions
    {
        public double FuelKg = 120;
        public double ChargeJ = 1.5e6;
        public double ShipTemperatureK = 300;
        public double MaxFlowKgPerS = 5;
        public double CapacityKg = 500;
        public bool WithCooler = true;
        public Dictionary<string, string> Rename = [];
        public F2HangarContact Hangar = new(HangarTemperatureK, HangarConductanceWPerK);
        public string Id(string id) => Rename.TryGetValue(id, out var renamed) ? renamed : id;
    }

    public static GovernorProfileV03 ProductionGovernor(ProductionOptions o)
    {
        // Production always includes the generator, because the next lines rename electrical
        // source zero, which exists only when WithGenerator is true.
        var governor = Governor(new Options { WithGenerator = true });
        // Module ids are renamed in place before the sensor and cooler modules are added, and
        // those two are named through o.Id too, so all module ids follow Rename.
        foreach (var module in governor.modules) module.id = o.Id(module.id);
        governor.electrical.sources![0].moduleId = o.Id(Generator);
        var modules = governor.modules.ToList();
        modules.Add(Electric(o.Id(Sensors), 300e3, 1));
        if (o.WithCooler)
        {
            var cooler = Module(o.Id(Cooler), 500e3, .05, 0, 0, Fuel);
            cooler.kind = Cooler;
            modules.Add(cooler);
            // The cooler's export table has two points, 1e6 J/kg at 200 K and 2e6 J/kg at 400 K,
            // and a 250 K floor.
            governor.hydrogenCoolers = [new GovernorProfileHydrogenCoolersV03
            {
                id = CoolerProfile, moduleId = o.Id(Cooler), resourceId = Fuel, mode = "cold", floorK = S(250, "K"),
                specificExportByTemperature = [
                    new GovernorProfileHydrogenCoolersSpecificExportByTemperatureV03 { temperatureK = S(200, "K"), specificEnergyJPerKg = S(1e6, "J/kg") },
                    new GovernorProfileHydrogenCoolersSpecificExportByTemperatureV03 { temperatureK = S(400, "K"), specificEnergyJPerKg = S(2e6, "J/kg") }
                ]
            }];
        }
        governor.modules = modules.ToArray();
        // Only the resource's species, flow cap and capacity change; its id stays Fuel, so flights
        // still pass [Fuel] without renaming it.
        governor.resources[0].species = "H2";
        governor.resources[0].maxFlowKgPerS = S(o.MaxFlowKgPerS, "kg/s");
        governor.resources[0].capacityKg = S(o.CapacityKg, "kg");
        // The renamed service module becomes the only vital module, so Durability gives it the
        // Vital class.
        governor.modes.vitalModuleIds = [o.Id(Service)];
        return governor;
    }

    public static F2FlightProfile ProductionFlight(ProductionOptions o, double onSoc = .9, double offSoc = 1, double coolerW = 0, DurabilityOptions? durability = null)
    {
        // Requests are built with o.Id and so match the renamed modules of the governor made
        // below.
        var requests = new List<ModuleRequestV03> { new() { id = o.Id(Service), requestedW = RatedW(Service) }, new() { id = o.Id(Sensors), requestedW = 300e3 } };
        // A cooler request is added only for a positive power, so a default flight leaves the
        // cooler idle.
        if (coolerW > 0) requests.Add(new() { id = o.Id(Cooler), requestedW = coolerW });
        var governor = ProductionGovernor(o);
        return F2FlightProfile.Create(
            governor,
            $"{SourceRef} (synthetic production, not an F1 passport)",
            new(o.Id(Forward), RatedW(Forward)), new(o.Id(Reverse), RatedW(Reverse)), new(o.Id(Lateral), RatedW(Lateral)),
            new(o.Id(Yaw), RatedW(Yaw)), [Fuel], requests, Durability(governor, durability), new(o.Id(Generator), onSoc, offSoc, .2), o.Hangar);
    }

    /// <summary>
    /// Only fuel, charge and temperature carry over; the revision and RNG seed keep the Options
    /// defaults.
    /// </summary>
    public static GovernorStateV03 ProductionState(GovernorProfileV03 profile, ProductionOptions o) => InitialState(profile, new Options { FuelKg = o.FuelKg, ChargeJ = o.ChargeJ, ShipTemperatureK = o.ShipTemperatureK });

    public static F2ModuleDurabilityStateV1 Durable(F2FlightProfile profile, ref GovernorStateV03 governor)
    {
        // The durability state is built from the state before projection; the checked cast throws
        // OverflowException for a seed outside the uint range instead of wrapping it.
        var durability = F2ModuleDurabilityStateV1.Initial(profile, governor, checked((uint)governor.rng.seed));
        // The caller's state is replaced by the projected one, so later ticks must use this
        // returned state together with the durability state.
        governor = F2ModuleDurability.Project(durability, governor);
        return durability;
    }

    /// <summary>
    /// Ambient is 50 K below the hangar, i.e. 250 K, with no external heating or cooling.
    /// </summary>
    public static GovernorEnvironmentV03 Environment() => new() { temperatureK = HangarTemperatureK - 50, externalHeatingW = 0, externalCoolingW = 0 };
}
