/*
 * Serializable data shapes for the golden corpus and its expected hashes. A corpus holds profile
 * packages keyed by name and scenarios that name a package or carry parity vectors. Each step
 * holds a pilot row, an optional boundary mode, context cells, state cells, checkpoint JSON and an
 * ev flag that asks for full text.
 */
using System;

namespace ALRALOR.Shared.Tests.PowerThermal.F2Fixture
{
    [Serializable]
    public sealed class F2GoldenCorpus
    {
        public string version;
        public string sourceSha;
        public F2GoldenPackage[] packages;
        public F2GoldenScenario[] scenarios;
    }

    [Serializable]
    public sealed class F2GoldenPackage
    {
        public string key;
        public string text;
    }

    [Serializable]
    public sealed class F2GoldenScenario
    {
        public string name;
        public string package;
        public bool hasParity;
        public F2ParityVectors parity;
        public F2GoldenStep[] steps;
    }

    [Serializable]
    public sealed class F2GoldenStep
    {
        public string p;
        public string mode;
        public F1TerminalField[] c;
        public F1TerminalField[] s;
        public string node;
        public bool ev;
    }

    [Serializable]
    public sealed class F2GoldenHashes
    {
        public string runtime;
        public string sourceSha;
        public string fieldListVersion;
        public string corpusSha;
        public F2GoldenScenarioHashes[] scenarios;
    }

    [Serializable]
    public sealed class F2GoldenScenarioHashes
    {
        public string name;
        /// <summary>
        /// Concatenated 64-character lowercase hex digests, one per entry in run order.
        /// </summary>
        public string hashes;
        public F2GoldenFull[] full;
    }

    [Serializable]
    public sealed class F2GoldenFull
    {
        /// <summary>
        /// Position among the scenario's entries, not a step index; finish entries shift later
        /// positions.
        /// </summary>
        public int entry;
        public string text;
    }
}
