/*
 * Serializable data shape for parity vectors. It holds run settings, an F2ParityTtx parameter
 * block, an initial row and per-tick rows. Numeric quantities are kept as strings, while flags,
 * ticks, counters and states use bool, int or long. Nothing here parses or checks any value.
 */
using System;

namespace ALRALOR.Shared.Tests.PowerThermal.F2Fixture
{
    [Serializable]
    public sealed class F2ParityVectors
    {
        public string source;
        public string instanceId;
        public bool withGenerator;
        public bool production;
        /// <summary>
        /// Decimal values are kept as strings, and the code here never converts them to numbers.
        /// </summary>
        public string fuelKg;
        public string chargeJ;
        /// <summary>
        /// Set together with the wear fields below; no check here ties them to each other.
        /// </summary>
        public bool wear;
        public string wearModule;
        public string wearPerEquivalentS;
        public string tauFailS;
        public string tauRestartS;
        public string startR;
        public string cPrime;
        public string deltaTime;
        /// <summary>
        /// Parameter block whose fields are all strings, including the base mass and the length and
        /// width.
        /// </summary>
        public F2ParityTtx ttx;
        /// <summary>
        /// Holds the same columns as each entry of rows.
        /// </summary>
        public F2ParityRow initial;
        public F2ParityRow[] rows;
    }

    [Serializable]
    public sealed class F2ParityTtx
    {
        public string thrustForwardN;
        public string thrustReverseN;
        public string thrustLateralN;
        public string yawAccel;
        public string yawTorqueInertia;
        public string omegaMax;
        public string stopTime;
        public string courseEps;
        public string antipodeEps;
        public string speedForward;
        public string speedReverse;
        public string speedLateral;
        public string crewG;
        public string comfortBraking;
        public string emergencyBraking;
        public string lateralDamping;
        public string coastDeadzone;
        public string baseMassKg;
        public string lengthM;
        public string widthM;
    }

    [Serializable]
    public sealed class F2ParityRow
    {
        /// <summary>
        /// Tick number of the row as an int; the other numeric columns are strings.
        /// </summary>
        public int tick;
        public string thrust;
        public string strafeX;
        public string strafeY;
        public string yawInput;
        public string yawHeadingRad;
        public bool heading;
        public bool fa;
        public bool lost;
        public string forceX;
        public string forceY;
        public string bodyThrust;
        public string bodyStrafe;
        public string torque;
        public int turnDir;
        public string posX;
        public string posY;
        public string rotation;
        public string velX;
        public string velY;
        public string omega;
        public string momX;
        public string momY;
        public string angMom;
        public string massKg;
        public string inertiaKgm2;
        public string governorTick;
        public string fuelKg;
        public string chargeJ;
        public string shipEnergyJ;
        public string rngState;
        public string actualForward;
        public string actualReverse;
        public string actualLateral;
        public string actualYaw;
        public bool latched;
        /// <summary>
        /// Wear columns: the rates are strings, while status, results, draws, RNG state and attempt
        /// ticks are integers.
        /// </summary>
        public string wearR;
        public string wearEquivalentS;
        public string wearAccumulatorS;
        public int wearStatus;
        public int wearLastResult;
        public long wearDraws;
        public long wearRngState;
        public long wearNextAttempt;
        public long wearLastAttemptTick;
        public bool wearArmed;
        /// <summary>
        /// The restart module is a string and its sequence a long.
        /// </summary>
        public string restartModule;
        public long restartSequence;
        public bool lateralTerminal;
        public bool yawTerminal;
    }
}
