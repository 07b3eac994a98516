/*
 * Holds a checked ship assembly's performance figures and projects them onto a game ship template,
 * alongside per-module durability data. F2AssemblyTtx replaces the assembly reference, dry mass
 * and linear thrusts. It carries over identity, classification, geometry, cargo limits, hull
 * points and angular acceleration from the template. F2ModuleDurabilityProfile joins durability
 * data with a module's rated power and thermal bands, and turns a temperature into a thermal
 * fraction and a wear multiplier.
 */
using System;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.PowerThermal.Flight
{
    using Math = System.Math;
    /// <summary>
    /// Read-only figures; instances can be created only inside this assembly through the internal
    /// constructor.
    /// </summary>
    public sealed class F2AssemblyTtx
    {
        public string HullId { get; }
        public string ProfileId { get; }
        public string Revision { get; }
        public float DryMassKg { get; }
        public double HeatCapacityJPerK { get; }
        public float ForwardN { get; }
        public float ReverseN { get; }
        public float LateralN { get; }

        internal F2AssemblyTtx(string hullId, string profileId, string revision, float dryMassKg,
            double heatCapacityJPerK, float forwardN, float reverseN, float lateralN)
        {
            HullId = hullId; ProfileId = profileId; Revision = revision;
            DryMassKg = dryMassKg; HeatCapacityJPerK = heatCapacityJPerK;
            ForwardN = forwardN; ReverseN = reverseN; LateralN = lateralN;
        }

        // Проекция проверенного состава в игровой шаблон только обновляет сборочную ссылку,
        // массу, грузовые лимиты и тяги. Идентификатор, классификация и геометрия остаются
        // принадлежностью выбранного реестром корпуса.
        public ShipConfig ApplyTo(ShipConfig template)
        {
            // A null template or missing Meta compares as null, so whenever HullId is set it is
            // refused just like a foreign hull.
            if (template?.Meta?.Id != HullId)
            {
                throw new F2FlightRefusalException("PROFILE_HULL_MISMATCH",
                    "ТТХ состава не принадлежат корпусу шаблона");
            }
            // Units change here: kilograms become tonnes and newtons become meganewtons, and
            // acceleration is thrust over dry mass in m/s². Example: 50 000 kg and 2 000 000 N
            // forward give 50 t, 2 MN and 40 m/s².
            return new ShipConfig
            {
                Meta = template.Meta, Classification = template.Classification,
                Geometry = template.Geometry, FlightAssist = template.FlightAssist, Media = template.Media,
                AssemblyProfile = new ShipAssemblyProfileReference
                {
                    ProfileId = ProfileId, ProfileRevision = Revision
                },
                Hull = new ShipHull
                {
                    DryMass_t = DryMassKg / 1000.0f,
                    MaxCargoMass_t = template.Hull.MaxCargoMass_t,
                    BayCapacityScu = template.Hull.BayCapacityScu,
                    Hull_HP = template.Hull.Hull_HP
                },
                Propulsion = new ShipPropulsion
                {
                    ThrustForce_MN = new ThrustForce
                    {
                        Forward = ForwardN / 1000000.0f, Reverse = ReverseN / 1000000.0f,
                        Lateral = LateralN / 1000000.0f
                    },
                    AccelerationAtDryMass_mps2 = new Acceleration
                    {
                        Forward = ForwardN / DryMassKg, Reverse = ReverseN / DryMassKg,
                        Lateral = LateralN / DryMassKg
                    },
                    AngularAcceleration_dps2 = template.Propulsion.AngularAcceleration_dps2
                }
            };
        }
    }

    /// <summary>
    /// Settable input record; the internal profile constructor reads it once, together with the
    /// rated power and thermal bands.
    /// </summary>
    public sealed class F2ModuleDurabilityData
    {
        public string ModuleId { get; set; }
        public F2DurabilityClass Class { get; set; }
        public double EmergencyDepthFraction { get; set; }
        public double WearPerEquivalentS { get; set; }
        public double OverrunWearMultiplierAtCritical { get; set; }
    }

    public sealed class F2ModuleDurabilityProfile
    {
        public string ModuleId { get; }
        public F2DurabilityClass Class { get; }
        /// <summary>
        /// Only the Vital class counts as vital.
        /// </summary>
        public bool IsVital => Class == F2DurabilityClass.Vital;
        public double EmergencyDepthFraction { get; }
        public double WearPerEquivalentS { get; }
        public double OverrunWearMultiplierAtCritical { get; }
        public double RatedW { get; }
        public double CriticalLowK { get; }
        public double WorkLowK { get; }
        public double WorkHighK { get; }
        public double CriticalHighK { get; }
        public double RestartColdK { get; }
        public double RestartHotK { get; }

        /// <summary>
        /// All values are read once, so later changes to the settable data record do not reach the
        /// profile.
        /// </summary>
        internal F2ModuleDurabilityProfile(F2ModuleDurabilityData d, double ratedW,
            ThermalBandsV03 t)
        {
            ModuleId = d.ModuleId; Class = d.Class;
            EmergencyDepthFraction = d.EmergencyDepthFraction;
            WearPerEquivalentS = d.WearPerEquivalentS;
            OverrunWearMultiplierAtCritical = d.OverrunWearMultiplierAtCritical;
            RatedW = ratedW; CriticalLowK = t.criticalLowK.value; WorkLowK = t.workLowK.value;
            WorkHighK = t.workHighK.value; CriticalHighK = t.criticalHighK.value;
            RestartColdK = t.restartColdK.value; RestartHotK = t.restartHotK.value;
        }

        /// <summary>
        /// The fraction is 1 inside the work band and falls linearly to 0 at the critical bound on
        /// the side exceeded, clamped to 0..1. Example: critical low 200 K, work low 250 K and 230
        /// K give 30 / 50 = 0.6.
        /// </summary>
        public double ThermalFraction(double temperatureK)
        {
            if (temperatureK < WorkLowK)
            {
                return Math.Max(0.0, Math.Min(1.0, (temperatureK - CriticalLowK)
                                                  / (WorkLowK - CriticalLowK)));
            }
            if (temperatureK > WorkHighK)
            {
                return Math.Max(0.0, Math.Min(1.0, (CriticalHighK - temperatureK)
                                                  / (CriticalHighK - WorkHighK)));
            }
            return 1.0;
        }

        /// <summary>
        /// The multiplier is 1 inside the band and rises linearly to
        /// OverrunWearMultiplierAtCritical at or past the critical bound. Example: a multiplier of
        /// 5 and a fraction of 0.6 give 1 + 4 × 0.4 = 2.6.
        /// </summary>
        public double WearMultiplier(double temperatureK)
            => 1.0 + (OverrunWearMultiplierAtCritical - 1.0) * (1.0 - ThermalFraction(temperatureK));
    }
}
