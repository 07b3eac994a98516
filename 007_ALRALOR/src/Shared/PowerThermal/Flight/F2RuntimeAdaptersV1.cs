/*
 * Holds, checks and serializes a flight adapter's persistent state: a version tag, the profile
 * revision it belongs to, a generator latch flag and per-resource carried masses. States are
 * created with Initial and round-tripped through ToTree and FromTree as string-keyed dictionaries
 * and object arrays. ValidateWithoutProfile and Validate check them and throw
 * F2FlightRefusalException with code ADAPTER_STATE_MISMATCH. F2GeneratorDispatch turns a state of
 * charge plus the previous latch into the next generator decision.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace ALRALOR.Shared.PowerThermal.Flight
{
    public sealed class F2AdapterStateV1
    {
        public const string CurrentVersion = "f2-adapter-state/1";
        public string Version { get; set; } = null!;
        public string ProfileRevision { get; set; } = null!;
        public bool GeneratorLatched { get; set; }
        public ResourceAmountV03[] ResourceCarryKg { get; set; } = Array.Empty<ResourceAmountV03>();

        public static F2AdapterStateV1 Initial(string profileRevision) => new F2AdapterStateV1
        {
            Version = CurrentVersion,
            ProfileRevision = profileRevision,
            GeneratorLatched = false,
            ResourceCarryKg = Array.Empty<ResourceAmountV03>()
        };

        public F2AdapterStateV1 Copy() => new F2AdapterStateV1 { Version = Version, ProfileRevision = ProfileRevision, GeneratorLatched = GeneratorLatched, ResourceCarryKg = GovernorSchemaV03.Copy(ResourceCarryKg) };

        /// <summary>
        /// Requires the exact version string, a non-empty revision and a non-null carry array. Each
        /// entry must be non-null, with a non-empty id not seen before under ordinal comparison (so
        /// duplicates throw), and a finite mass of zero or more.
        /// </summary>
        public void ValidateWithoutProfile()
        {
            if (Version != CurrentVersion || string.IsNullOrEmpty(ProfileRevision) || ResourceCarryKg == null)
                throw new F2FlightRefusalException("ADAPTER_STATE_MISMATCH", "состояние adapter другой версии или без revision");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in ResourceCarryKg)
            {
                if (entry == null || string.IsNullOrEmpty(entry.id) || !ids.Add(entry.id) || double.IsNaN(entry.massKg) || double.IsInfinity(entry.massKg) || entry.massKg < 0)
                    throw new F2FlightRefusalException("ADAPTER_STATE_MISMATCH", "перенос расхода adapter недопустим");
            }
        }

        /// <summary>
        /// The profile-free checks run first, so every entry is known to be non-null before
        /// entry.id is read below. Each carried id must also appear in MassBearingResourceIds; an
        /// empty carry array passes.
        /// </summary>
        public void Validate(F2FlightProfile profile)
        {
            ValidateWithoutProfile();
            if (profile == null || ProfileRevision != profile.Revision) throw new F2FlightRefusalException("ADAPTER_STATE_MISMATCH", "состояние adapter другой revision профиля");
            foreach (var entry in ResourceCarryKg)
            {
                if (profile.MassBearingResourceIds.All(x => x != entry.id))
                    throw new F2FlightRefusalException("ADAPTER_STATE_MISMATCH", "перенос расхода adapter недопустим");
            }
        }

        /// <summary>
        /// Emits exactly the key set FromTree accepts, with the carry as an object array of
        /// id/massKg dictionaries, so the result reads back through FromTree.
        /// </summary>
        public object ToTree() => new Dictionary<string, object>
        {
            ["version"] = Version,
            ["profileRevision"] = ProfileRevision,
            ["generatorLatched"] = GeneratorLatched,
            ["resourceCarryKg"] = ResourceCarryKg.Select(x => (object)(new Dictionary<string, object> { ["id"] = x.id, ["massKg"] = x.massKg })).ToArray()
        };

        /// <summary>
        /// Checks only shape and runtime types; version value, duplicate ids and mass ranges are
        /// left to the Validate methods.
        /// </summary>
        public static F2AdapterStateV1 FromTree(object raw)
        {
            var o = Closed(raw, new[] { "version", "profileRevision", "generatorLatched", "resourceCarryKg" }, "adapter");
            string? version = o["version"] as string, revision = o["profileRevision"] as string;
            bool latched; var rawItems = o["resourceCarryKg"] as object[];
            if (!(o["generatorLatched"] is bool l) || version == null || revision == null || rawItems == null) throw Invalid("adapter: типы полей");
            latched = l;
            var items = new ResourceAmountV03[rawItems.Length];
            for (var i = 0; i < rawItems.Length; i++)
            {
                var item = Closed(rawItems[i], new[] { "id", "massKg" }, "adapter.resourceCarryKg[]");
                // A boxed int such as 5 fails the double test and throws.
                if (!(item["id"] is string id) || !(item["massKg"] is double mass)) throw Invalid("adapter.resourceCarryKg[]: типы полей");
                items[i] = new ResourceAmountV03 { id = id, massKg = mass };
            }
            return new F2AdapterStateV1 { Version = version, ProfileRevision = revision, GeneratorLatched = latched, ResourceCarryKg = items };
        }

        private static IDictionary<string, object?> Closed(object raw, string[] fields, string path)
        {
            // Equal counts plus every listed field present means the keys are exactly that set, so
            // a missing key or an extra key both throw.
            if (!(raw is IDictionary<string, object?> dict) || dict.Count != fields.Length || !fields.All(dict.ContainsKey))
                throw Invalid(path + ": закрытый набор полей " + string.Join(",", fields));
            return dict;
        }
        private static F2FlightRefusalException Invalid(string message) => new F2FlightRefusalException("ADAPTER_STATE_MISMATCH", message);
    }

    public sealed class F2GeneratorDispatch
    {
        public string SourceModuleId { get; }
        public double OnSoc { get; }
        public double OffSoc { get; }
        public double FloorSoc { get; }

        public F2GeneratorDispatch(string sourceModuleId, double onSoc, double offSoc, double floorSoc)
        {
            SourceModuleId = sourceModuleId;
            OnSoc = onSoc;
            OffSoc = offSoc;
            FloorSoc = floorSoc;
        }

        /// <summary>
        /// Hysteresis: at or below OnSoc the generator runs, at or above OffSoc it stops, and in
        /// between the previous latch is kept. With OnSoc 0.2 and OffSoc 0.8, soc 0.5 returns
        /// latched unchanged.
        /// </summary>
        public bool Next(bool latched, double soc)
        {
            if (soc <= OnSoc) return true;
            if (soc >= OffSoc) return false;
            return latched;
        }
    }

    public readonly struct F2AnchorMatch
    {
        public F2AnchorMatch(F2AnchorMatchKind kind, string field, double worstUlps) { Kind = kind; Field = field; WorstUlps = worstUlps; }
        public F2AnchorMatchKind Kind { get; }
        public string Field { get; }
        public double WorstUlps { get; }
        public bool Matches => Kind == F2AnchorMatchKind.Exact || Kind == F2AnchorMatchKind.WithinTolerance;
    }
}
