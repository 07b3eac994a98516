using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V7.Contracts;

namespace ALRALOR.Shared.Sky.V7.Delivery
{
    /// <summary>
    /// The per-context classification store (III.2): one description per context, plus — for
    /// the focal context only — the received record for every member that showed up. Description
    /// (the context's own, from its fleet generator) and reception (what the stream brought) are
    /// two things that are compared, never each other.
    ///
    /// The store carries packets verbatim; it only verifies its own content hash and hands
    /// the well-formed records to the decoder.
    ///
    /// The store holds raw records whatever their status.
    /// </summary>
    public sealed class SkyV7RecipeStore : ALRALOR.Shared.Sky.V7.Runtime.ISkyInputSource
    {
        public const string InputMissing = "SKY_V7_INPUT_MISSING";
        public const string HashMismatch = "SKY_V7_HASH_MISMATCH";
        public const string BindingMismatch = "SKY_V7_BINDING_MISMATCH";

        bool _inputsArrived;

        public string SessionGeneration { get; private set; }
        public int SectorId { get; private set; }   // the focal sector
        public int ContextGeneration { get; private set; }
        public int Revision { get; private set; }

        public event Action Changed;
        public event Action<int, SkyV7WireInput, SkyV7Input> VerifiedInputAccepted;

        /// <summary>Verifies a single packet on its own; true when it decodes to an input.</summary>
        public static bool TryVerify(SkyV7WireInput wire, out SkyV7Input input)
        {
            input = Verify(wire).Input;
            return input != null;
        }

        void NotifyChanged()
        {
            // a demo member that no longer agrees with its ordinary record drops the whole set
            foreach (var entry in _demo)
            {
                // This check runs before every Revision bump, so a description or reception that
                // contradicts any demo member clears the whole demo set before listeners hear of
                // the change.
                if (!MatchesOrdinary(entry.Key, entry.Value))
                {
                    ClearDemo();
                    break;
                }
            }
            Revision++;
            Changed?.Invoke();
        }

        public void Reset()
        {
            Clear();
            SessionGeneration = null;
            SectorId = 0;
            NotifyChanged();
        }

        /// <summary>
        /// The context's own binding, from its fleet generator, and whether it could be
        /// described at all. A context with no SkyFieldDefinition describes no sky — a valid
        /// visual regime, not an error — so binding is absent and reception is never awaited
        /// (III.2; SKY_P5.6).
        /// </summary>
        public void AcceptOwnDescription(string sessionGeneration, int sectorId,
            SkyV7Binding binding, string bindingError = "")
        {
            EnterContext(sessionGeneration, sectorId);
            // A null error is stored as empty, because Resolve and MatchesOrdinary read
            // Error.Length.
            _described[sectorId] = new Described { Binding = binding, Error = bindingError ?? string.Empty };
            NotifyChanged();
        }

        /// <summary>
        /// A further sector's description within the current session, without moving the
        /// context. Refused when no session is entered or the session differs.
        /// </summary>
        public bool AcceptPreviewDescription(string sessionGeneration, int sectorId,
            SkyV7Binding binding, string bindingError = "")
        {
            // A null incoming session is compared as empty. Preview descriptions never move the
            // context or clear reception.
            if (SessionGeneration == null ||
                !string.Equals(SessionGeneration, sessionGeneration ?? string.Empty, StringComparison.Ordinal))
                return false;
            _described[sectorId] = new Described { Binding = binding, Error = bindingError ?? string.Empty };
            NotifyChanged();
            return true;
        }

        readonly Dictionary<int, Described> _described = new Dictionary<int, Described>();
        readonly Dictionary<int, Received> _received = new Dictionary<int, Received>();
        Dictionary<int, Received> _demo = new Dictionary<int, Received>();
        /// <summary>The four committed demo sectors (context first), for pos rendering; empty in real play.</summary>
        public IReadOnlyList<int> DemoSectors { get; private set; } = Array.Empty<int>();

        /// <summary>
        /// Delivery normally serves only the context's own input (one-to-many). A scripted
        /// visual demo that committed a whole section primes all four here; the store stays
        /// generic — the demo owns committing/clearing, this just makes them resolvable.
        /// </summary>
        public bool AcceptDemoInputs(string sessionGeneration, int contextSectorId,
            IReadOnlyList<SkyV7WireInput> inputs)
        {
            // Demo inputs are accepted only for the context already entered. A call for another
            // session or another sector is refused, and nothing is primed.
            if (SessionGeneration == null || contextSectorId != SectorId ||
                SessionGeneration != sessionGeneration) return false;
            // The set must hold exactly four packets, all verified, all agreeing with the ordinary
            // records, with no sector given twice. If any packet fails, map becomes null and the
            // whole set is rejected. A partial demo is never kept.
            var map = new Dictionary<int, Received>();
            if (inputs.Count == 4)
            {
                foreach (var w in inputs)
                {
                    var r = Verify(w);
                    if (r.Input == null || !MatchesOrdinary(w.SectorId, r)
                        || map.ContainsKey(w.SectorId)) { map = null; break; }
                    map.Add(w.SectorId, r);
                }
            }
            // A rejected commit also drops any demo set already primed, so a stale set does not
            // keep being served. NotifyChanged fires only when there was something to drop.
            if (map == null || map.Count != 4 || !map.ContainsKey(contextSectorId))
            {
                if (_demo.Count > 0) { ClearDemo(); NotifyChanged(); }
                return false;
            }
            // This compares the new set with the primed one by sector and binding. An identical
            // recommit returns true without raising VerifiedInputAccepted or changing Revision.
            var same = _demo.Count == map.Count;
            foreach (var k in map) same &= _demo.TryGetValue(k.Key, out var prev) && k.Value.Binding.Equals(prev.Binding);
            if (same) return true;   // identical commit — keep serving, no spurious rebind
            // DemoSectors lists the context sector first, then the other three in ascending order.
            // For example, context 7 with members 9, 3 and 7 gives 7, 3, 9.
            var ds = new List<int>(map.Keys); ds.Remove(contextSectorId); ds.Sort();
            ds.Insert(0, contextSectorId);
            _demo = map;
            DemoSectors = ds.AsReadOnly();
            // Inputs are announced in DemoSectors order, and each one is tagged with the context
            // sector rather than its own.
            foreach (var sector in ds)
            {
                var input = map[sector];
                VerifiedInputAccepted?.Invoke(contextSectorId, input.Wire, input.Input);
            }
            NotifyChanged();
            return true;
        }
        /// <summary>The demo status of a sector: confirmed when it is part of the primed demo set.</summary>
        public SkyV7RecipeStatus ResolveDemo(int sectorId)
        {
            if (!_demo.TryGetValue(sectorId, out var r)) return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.Unknown, string.Empty, null, null);
            return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.Confirmed, string.Empty, r.Binding, r.Input);
        }

        // A demo section is a whole; one member that no longer agrees with its ordinary record is malformed as a set (B5.6).
        bool MatchesOrdinary(int sector, Received record)
        {
            // A member fails when a received record for that sector exists but did not verify, or
            // carries a different binding. It also fails when the sector's description has an
            // error or a different binding. If there is no record, that does not count against it.
            if (_received.TryGetValue(sector, out var r)
                && (r.Input == null || !record.Binding.Equals(r.Binding))) return false;
            return !(_described.TryGetValue(sector, out var d)
                && (d.Error.Length != 0 || !record.Binding.Equals(d.Binding)));
        }
        void ClearDemo() { _demo.Clear(); DemoSectors = Array.Empty<int>(); }

        // ---------------------------------------------------------------------
        // reception

        /// <summary>
        /// What reception brought for this context. Every packet is verified before it is
        /// believed anything: its own content hash, its binding, its schema version, the
        /// size bound (C1.33) — a malformed one contributes the falsity for its sector
        /// (III.3). The whole set lands at once: there is no per-star incremental state
        /// (III.3).
        /// </summary>
        public void AcceptInputs(string sessionGeneration, int contextSectorId,
            IEnumerable<SkyV7WireInput> inputs)
        {
            EnterContext(sessionGeneration, contextSectorId);
            // Each snapshot replaces the previous one completely. A sector missing from this set
            // is treated as missing, even if an earlier snapshot had it.
            _received.Clear();
            _inputsArrived = true;
            // If two packets share a SectorId, the later one wins.
            foreach (var wire in inputs)
                _received[wire.SectorId] = Verify(wire);
            // Only packets that decoded are announced. Events are raised after the whole set is
            // stored, so handlers see the complete reception.
            foreach (var received in _received.Values)
                if (received.Input != null && received.Wire != null)
                    VerifiedInputAccepted?.Invoke(contextSectorId, received.Wire, received.Input);
            NotifyChanged();
        }

        static Received Verify(SkyV7WireInput wire)
        {
            var binding = wire.Binding;
            // A packet without a binding cannot be filed under a verified tuple. It keeps only the
            // wire's own error, and Binding stays null.
            if (binding == null)
                return new Received { Error = wire.BindingError };

            // Associated data MUST bind every shared-input-affecting field (ARCHITECTURE.md
            // §7.6.1). Here the plain fields must agree with the signed tuple. Never let a
            // packet update the store under another sector's key.
            if (wire.SectorId <= 0 || binding.SectorId != wire.SectorId)
                return new Received { Binding = binding, Error = "SKY_V7_INVALID_BINDING" };
            if (binding.SchemaVersion != 1)
                return new Received { Binding = binding, Error = "SKY_V7_UNKNOWN_SCHEMA_VERSION" };
            // The size bound is checked before hashing or decoding, so an oversized payload is
            // never hashed. Exactly 65536 bytes still passes.
            if (wire.CanonicalBytes.Length > 65536)
                return new Received { Binding = binding, Error = "SKY_V7_RECORD_TOO_LARGE" };

            // D1.2 — a delivered record is only what it hashes to. The hash is this input's
            // name in the description comparison, so an unverified record cannot satisfy the
            // description of any context.
            if (ALRALOR.Shared.Sky.V7.Identity.SkyV7InputHash.FromCanonicalBytes(wire.CanonicalBytes)
                != binding.InputHash)
                return new Received { Binding = binding, Error = HashMismatch };

            try
            {
                return new Received
                {
                    Binding = binding,
                    Input = Serialization.SkyV7InputCodec.Deserialize(wire.CanonicalBytes),
                    Wire = wire
                };
            }
            catch (V5.Serialization.SkySerializationException ex)
            {
                // Decode failures are turned into the codec's error code and never propagate.
                // Input stays null, which is what every reader tests for.
                return new Received { Binding = binding, Error = ex.Code };
            }
        }

        public bool TryGetInput(int sectorId, out SkyV7Input input)
        {
            input = _received.TryGetValue(sectorId, out var r) && r.Input != null ? r.Input : null;
            return input != null;
        }

        public bool TryGetInput(int sectorId, out SkyV7Input input,
            out ALRALOR.Shared.Sky.V7.Identity.SkyV7InputHash hash)
        {
            input = null;
            hash = default;
            if (!_received.TryGetValue(sectorId, out var r) || r.Input == null) return false;
            input = r.Input;
            hash = r.Binding.InputHash;   // D3.5 — that this record is the input behind this field
            return true;
        }

        // ---------------------------------------------------------------------
        // the comparison (str-17.2)

        public SkyV7RecipeStatus Resolve(int sectorId)
        {
            // Checks run in a fixed order: no description means Unknown. A description error or a
            // described absence of sky (NoSky) is reported before reception is considered, so a
            // context without sky never waits.
            if (!_described.TryGetValue(sectorId, out var described))
                return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.Unknown, string.Empty);
            if (described.Error.Length > 0)
                return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.NotConfirmed, described.Error);
            if (described.Binding == null)
                return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.NoSky, string.Empty);

            // Until the snapshot has landed there is no falsity to place: not missing,
            // waiting (SKY_P5.4).
            if (!_inputsArrived)
                return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.AwaitingInputs,
                    string.Empty, described.Binding);

            if (!_received.TryGetValue(sectorId, out var received))
                return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.NotConfirmed, InputMissing,
                    described.Binding);

            // received did not verify: the falsity for this star (B5.4)
            if (received.Error.Length > 0)
                return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.NotConfirmed, received.Error,
                    described.Binding);

            // the hash is part of the name of the star (I-V1.5)
            if (received.Binding.InputHash != described.Binding.InputHash)
                return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.NotConfirmed, HashMismatch,
                    described.Binding);

            // and the packet's own binding must be the very tuple it is filed under
            if (described.Binding.SectorId != sectorId || !received.Binding.Equals(described.Binding))
                return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.NotConfirmed, BindingMismatch,
                    described.Binding);

            return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.Confirmed, string.Empty,
                described.Binding, received.Input);
        }

        /// <summary>D2.1 — a field resolves the STAR's input, offered or absent.</summary>
        internal SkyV7RecipeStatus ResolveNeighbour(int sectorId)
        {
            // Described sectors go through the full comparison. Sectors without a description are
            // judged on reception alone.
            if (_described.ContainsKey(sectorId)) return Resolve(sectorId);   // a facade's own sector
            if (!_inputsArrived)   // not absent — waiting for the snapshot (SKY_P5.4)
                return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.AwaitingInputs, string.Empty);
            if (!_received.TryGetValue(sectorId, out var r))
                return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.NotConfirmed, InputMissing);
            if (r.Input == null)   // a facade bind handles Confirmed only; nothing to build a facade from
                return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.NotConfirmed, r.Error, r.Binding);
            return new SkyV7RecipeStatus(sectorId, SkyV7RecipeState.Confirmed, string.Empty, r.Binding, r.Input);
        }

        // ---------------------------------------------------------------------

        void EnterContext(string sessionGeneration, int sectorId)
        {
            var session = sessionGeneration ?? string.Empty;
            // Re-entering the same session and sector keeps what has been stored so far. Any
            // change of session or sector clears everything and bumps ContextGeneration. A null
            // session counts as empty.
            if (string.Equals(SessionGeneration, session, StringComparison.Ordinal) && SectorId == sectorId)
                return;
            Clear();
            SessionGeneration = session;
            SectorId = sectorId;
        }

        void Clear()
        {
            // The demo set is cleared with the context it was committed for, and DemoSectors goes
            // back to empty.
            ClearDemo();
            _described.Clear();
            _received.Clear();
            _inputsArrived = false;   // a context's reception is complete only after THIS snapshot
            ContextGeneration++;
        }

        sealed class Described
        {
            public SkyV7Binding Binding;
            public string Error = string.Empty;
        }

        sealed class Received
        {
            public SkyV7Binding Binding;
            public SkyV7Input Input;   // null when the packet failed to verify
            public SkyV7WireInput Wire;
            public string Error = string.Empty;
        }
    }
}
