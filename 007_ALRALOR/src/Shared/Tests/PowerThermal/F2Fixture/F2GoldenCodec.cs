/*
 * Converts golden-scenario step data between text cells and runtime structures, keeping every
 * floating-point value as its raw bit pattern so NaN payloads and negative zero survive a round
 * trip. A pilot row is comma-separated: the control cells that F1TerminalLaw.Encode emits under
 * the prefix "raw", then the flight-assist and control-lost flags as "1" or "0". Step context and
 * ship state travel as lists of named fields, and decoding looks each field up by name. Node
 * writes a forked state's governor, adapter and durability, together with the lifecycle, as
 * canonical checkpoint JSON.
 */
using System;
using System.Globalization;
using System.Linq;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.PowerThermal.F2Fixture
{
    /// <summary>Кодек сырых ячеек потока (<see cref="F2GoldenScenario"/>): бит-в-бит, чтобы NaN
    /// и -0 проходили без скрытой нормализации. Поля P — ячейки управления, затем флаги
    /// flight assist и потери управления.</summary>
    public static class F2GoldenCodec
    {
        /// <summary>
        /// Writes a double as the decimal text of its 64-bit pattern, so 1.0 becomes
        /// "4607182418800017408" and -0.0 becomes "-9223372036854775808".
        /// </summary>
        public static string D(double v)
            => BitConverter.DoubleToInt64Bits(v).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Inverse of D; long.Parse throws on text that is not an integer or does not fit in 64
        /// bits.
        /// </summary>
        public static double FromD(string bits)
            => BitConverter.Int64BitsToDouble(long.Parse(bits, CultureInfo.InvariantCulture));

        /// <summary>
        /// Field names and their order, taken from encoding a default ShipControl; the parser
        /// expects Encode to emit the same names for every control value.
        /// </summary>
        private static readonly string[] PilotNames =
            F1TerminalLaw.Encode("raw", default(ShipControl)).Select(f => f.name).ToArray();

        /// <summary>
        /// With N control cells the row has N+2 values, and the last two are the flags.
        /// </summary>
        public static string Pilot(F2PilotInput p)
            => string.Join(",", F1TerminalLaw.Encode("raw", p.Raw).Select(f => f.bits)) + "," +
               (p.FlightAssistEnabled ? "1" : "0") + "," + (p.ControlLost ? "1" : "0");

        public static F2PilotInput Pilot(string text)
        {
            string[] parts = text.Split(',');
            // Any other field count throws a FormatException that names the count it found.
            if (parts.Length != PilotNames.Length + 2) throw new FormatException("P: " + parts.Length + " полей");
            // Pairs each control name with the cell at the same index; the two flag cells lie past
            // PilotNames and are not included.
            F1TerminalField[] fields = PilotNames
                .Select((n, i) => new F1TerminalField { name = n, bits = parts[i] }).ToArray();
            // A flag cell reads as true only when it is exactly "1"; any other text means false.
            return new F2PilotInput
            {
                Raw = F1TerminalLaw.Decode<ShipControl>(fields, "raw"),
                FlightAssistEnabled = parts[PilotNames.Length] == "1",
                ControlLost = parts[PilotNames.Length + 1] == "1",
            };
        }

        /// <summary>
        /// Order of the output: fields under "nominal", fields under "assist", float scalars via
        /// F1TerminalLaw.Bits, environment doubles via D, then the mode and the expected instance
        /// id as plain strings.
        /// </summary>
        public static F1TerminalField[] Context(F2FlightStepInput i)
        {
            F2FlightTtx t = i.Ttx;
            return F1TerminalLaw.Encode("nominal", t.Nominal)
                .Concat(F1TerminalLaw.Encode("assist", t.Assist))
                .Concat(new[]
                {
                    new F1TerminalField { name = "baseMassKg", bits = F1TerminalLaw.Bits(t.BaseMassKg) },
                    new F1TerminalField { name = "lengthM", bits = F1TerminalLaw.Bits(t.LengthM) },
                    new F1TerminalField { name = "widthM", bits = F1TerminalLaw.Bits(t.WidthM) },
                    new F1TerminalField { name = "cPrime", bits = F1TerminalLaw.Bits(i.CPrime) },
                    new F1TerminalField { name = "deltaTime", bits = F1TerminalLaw.Bits(i.DeltaTime) },
                    new F1TerminalField { name = "env.temperatureK", bits = D(i.Environment.temperatureK) },
                    new F1TerminalField { name = "env.externalHeatingW", bits = D(i.Environment.externalHeatingW) },
                    new F1TerminalField { name = "env.externalCoolingW", bits = D(i.Environment.externalCoolingW) },
                    new F1TerminalField { name = "requestedMode", bits = i.RequestedMode },
                    new F1TerminalField { name = "expectedShipInstanceId", bits = i.ExpectedShipInstanceId },
                })
                .ToArray();
        }

        /// <summary>
        /// Profile comes from the caller and is not stored in the cells. Duplicate field names make
        /// ToDictionary throw, and a missing name throws KeyNotFoundException.
        /// </summary>
        public static F2FlightStepInput Context(F1TerminalField[] c, F2FlightProfile profile)
        {
            var m = c.ToDictionary(f => f.name, f => f.bits, StringComparer.Ordinal);
            // Parses the cell as a 32-bit integer and reinterprets those bits as a float.
            float F(string name) => BitConverter.Int32BitsToSingle(int.Parse(m[name], CultureInfo.InvariantCulture));
            return new F2FlightStepInput
            {
                Profile = profile,
                Ttx = new F2FlightTtx
                {
                    Nominal = F1TerminalLaw.Decode<ShipParams>(c, "nominal"),
                    Assist = F1TerminalLaw.Decode<FlightAssistParams>(c, "assist"),
                    BaseMassKg = F("baseMassKg"), LengthM = F("lengthM"), WidthM = F("widthM"),
                },
                CPrime = F("cPrime"),
                DeltaTime = F("deltaTime"),
                Environment = new GovernorEnvironmentV03
                {
                    temperatureK = FromD(m["env.temperatureK"]),
                    externalHeatingW = FromD(m["env.externalHeatingW"]),
                    externalCoolingW = FromD(m["env.externalCoolingW"]),
                },
                RequestedMode = m["requestedMode"],
                ExpectedShipInstanceId = m["expectedShipInstanceId"],
            };
        }

        /// <summary>
        /// Writes kinematics under "kin", then mass, inertia and instance id; governor, adapter and
        /// durability are left out here and travel in the checkpoint JSON from Node.
        /// </summary>
        public static F1TerminalField[] State(F2FlightState s)
            => F1TerminalLaw.Encode("kin", s.Kinematics)
                .Concat(new[]
                {
                    new F1TerminalField { name = "massKg", bits = F1TerminalLaw.Bits(s.MassKg) },
                    new F1TerminalField { name = "inertiaKgm2", bits = F1TerminalLaw.Bits(s.InertiaKgm2) },
                    new F1TerminalField { name = "shipInstanceId", bits = s.ShipInstanceId },
                })
                .ToArray();

        /// <summary>
        /// A null lifecycle is replaced by F2LifecycleStateV1.Initial(), so the checkpoint always
        /// has a lifecycle.
        /// </summary>
        public static string Node(F2FlightState s, F2FlightProfile profile, F2LifecycleStateV1 lifecycle)
        {
            // The governor is read from a fork of the state, not from the state itself.
            F2FlightState fork = s.Fork();
            var cp = new F2ShipCheckpointV1
            {
                ProfileId = profile.ProfileId, ProfileRevision = profile.Revision,
                Governor = fork.Governor, Adapter = fork.Adapter, Durability = fork.Durability,
                Lifecycle = lifecycle ?? F2LifecycleStateV1.Initial(),
            };
            // Profile id and revision are stored alongside the state parts.
            return F2ShipCheckpointV1.CanonicalJson(cp.ToTree());
        }
    }
}
