using System;
using System.Collections.Generic;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Sky.V7;
using ALRALOR.Shared.Sky.V7.Delivery;
using UnityEngine;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// Pure SectorConfigProto → view-store adapter. Шлюза / unit-тестов Unity-сцена не
    /// нужна: on-wire proto → юнит-free view-типы store. RU locale name
    /// предпочитается — Unity-фронт нативно ru.
    /// </summary>
    public static class SectorConfigMapper
    {
        /// <summary>
        /// Канонический клиентский render-locale.
        /// </summary>
        public const string NativeLocale = "ru";

        /// Sector's display name: prefer RU, fallback to any non-empty value, then legacy
        /// name. Returns <c>""</c> only when the proto carries no name at all.
        public static string ResolveSectorName(SectorConfigProto config)
        {
            // Null config yields "" rather than throwing; the same holds for the region name.
            if (config == null) return string.Empty;
            if (config.NameByLocale.TryGetValue(NativeLocale, out var ru) && !string.IsNullOrWhiteSpace(ru))
                return ru;
            // Fallback order follows the map's enumeration order, so with no usable RU entry the
            // chosen locale is whichever non-blank value comes first.
            foreach (var kv in config.NameByLocale)
            {
                if (!string.IsNullOrWhiteSpace(kv.Value)) return kv.Value;
            }
            // A whitespace-only legacy name is returned as is; only the locale maps are filtered
            // for blanks.
            return config.Name ?? string.Empty;
        }

        /// <summary>
        /// Same RU-first, any-non-blank-next order as the sector name, but with no legacy field, so
        /// the last resort is "".
        /// </summary>
        public static string ResolveRegionName(SectorConfigProto config)
        {
            if (config == null) return string.Empty;
            if (config.RegionNameByLocale.TryGetValue(NativeLocale, out var ru) && !string.IsNullOrWhiteSpace(ru))
                return ru;
            foreach (var kv in config.RegionNameByLocale)
            {
                if (!string.IsNullOrWhiteSpace(kv.Value)) return kv.Value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Never returns null: a null sequence gives an empty list, and null or non-finite stations
        /// are dropped one by one so the rest still reach the store.
        /// </summary>
        public static List<StationSnapshot> MapStations(IEnumerable<StationConfigProto> stations, Action<string>? onInvalid = null)
        {
            var output = new List<StationSnapshot>();
            if (stations == null) return output;
            foreach (var s in stations)
            {
                if (s == null) continue;
                // A missing position message maps to the origin (0,0) rather than rejecting the
                // station.
                var position = new Vector2(s.Position?.X ?? 0f, s.Position?.Y ?? 0f);
                if (!SnapshotFiniteness.IsFiniteStationPayload(position, s.RotationDeg))
                {
                    // per-station skip, не whole-snapshot drop: станции persist-after-ack, drop одной = пустой мир.
                    onInvalid?.Invoke(
                        $"station {s.Id}: non-finite payload (pos={position}, " +
                        $"rotDeg={s.RotationDeg}). Пропускаем станцию (per-station " +
                        "skip, не whole-snapshot drop — станции persist-after-ack). Дальнейшие случаи в этой сессии подавлены.");
                    continue;
                }
                // Only the RU station name is taken, with no fallback to other locales. The three
                // radius and threshold fields fall back to 0 when NaN or infinite instead of
                // rejecting the station.
                output.Add(new StationSnapshot
                {
                    Id = (uint)s.Id,
                    Position = position,
                    RotationDeg = s.RotationDeg,
                    VisualProfile = s.VisualProfile,
                    Name = s.NameByLocale.TryGetValue(NativeLocale, out var sn) ? sn : string.Empty,
                    DockRadiusM = !float.IsNaN(s.DockRadiusM) && !float.IsInfinity(s.DockRadiusM) ? s.DockRadiusM : 0f,
                    CommunicationZoneRadiusM = !float.IsNaN(s.CommunicationZoneRadiusM) && !float.IsInfinity(s.CommunicationZoneRadiusM) ? s.CommunicationZoneRadiusM : 0f,
                    DockSpeedThresholdMps = !float.IsNaN(s.DockSpeedThresholdMps) && !float.IsInfinity(s.DockSpeedThresholdMps) ? s.DockSpeedThresholdMps : 0f
                });
            }
            return output;
        }

        /// <summary>
        /// Returns false with a default snapshot for a null or non-finite platform, so the caller
        /// keeps its previous layout.
        /// </summary>
        public static bool TryMapPlatform(AbandonedPlatformProto? platform, out PlatformSnapshot snapshot, Action<string>? onInvalid = null)
        {
            snapshot = default;
            if (platform == null) return false;
            var position = new Vector2(platform.Position?.X ?? 0f, platform.Position?.Y ?? 0f);
            if (!SnapshotFiniteness.IsFinitePlatformPayload(position, platform.RotationDeg, platform.SizeM))
            {
                // Платформа persist-after-ack: cached layout сохраняется, ingest пропускается.
                onInvalid?.Invoke(
                    $"platform: non-finite payload (pos={position}, " +
                    $"rotDeg={platform.RotationDeg}, sizeM={platform.SizeM}). " +
                    "Пропускаем ingest (cached layout сохранён — платформа persist-after-ack). Дальнейшие случаи в этой сессии подавлены.");
                return false;
            }
            snapshot = new PlatformSnapshot
            {
                Position = position,
                RotationDeg = platform.RotationDeg,
                SizeM = platform.SizeM,
                ShipConfigRef = platform.ShipConfigRef
            };
            return true;
        }

        /// <summary>
        /// Never returns null; null or invalid decorations are skipped individually and the
        /// remaining ones are still mapped.
        /// </summary>
        public static List<DecorationSnapshot> MapDecorations(IEnumerable<DecorationProto> decorations, Action<string>? onInvalid = null)
        {
            var output = new List<DecorationSnapshot>();
            if (decorations == null) return output;
            foreach (var deco in decorations)
            {
                if (deco == null) continue;
                var position = new Vector2(deco.Position?.X ?? 0f, deco.Position?.Y ?? 0f);
                if (!SnapshotFiniteness.IsFiniteDecorationPayload(position, deco.RotationDeg, deco.SizeM))
                {
                    // per-decoration skip, НЕ whole-snapshot drop: декорации persist-after-ack,
                    // скипнутая визуалка иначе «исчезнет».
                    onInvalid?.Invoke(
                        $"decoration {deco.DecorationId}: non-finite/invalid payload " +
                        $"(pos={position}, rotDeg={deco.RotationDeg}, sizeM={deco.SizeM}). " +
                        "Пропускаем декорацию (per-item skip, не whole-snapshot drop — декорации persist-after-ack). Дальнейшие случаи в этой сессии подавлены.");
                    continue;
                }
                output.Add(new DecorationSnapshot
                {
                    Id = (uint)deco.DecorationId,
                    Position = position,
                    RotationDeg = deco.RotationDeg,
                    SizeM = deco.SizeM,
                    VisualProfile = deco.VisualProfile,
                    ShipConfigRef = deco.ShipConfigRef,
                });
            }
            return output;
        }

        /// <summary>
        /// Only a non-finite position drops a gate. A non-finite rotation is coerced to 0 and the
        /// gate is kept.
        /// </summary>
        public static List<JumpGateSnapshot> MapJumpGates(IEnumerable<JumpPointProto> jumpPoints, Action<string>? onInvalid = null)
        {
            var output = new List<JumpGateSnapshot>();
            if (jumpPoints == null) return output;
            // Use server id (uint) and raw position.
            foreach (var jp in jumpPoints)
            {
                if (jp == null) continue;
                var position = new Vector2(jp.Position?.X ?? 0f, jp.Position?.Y ?? 0f);
                if (!SnapshotFiniteness.IsFiniteJumpGatePayload(position))
                {
                    onInvalid?.Invoke(
                        $"jump gate {jp.JumpPointId}: non-finite position ({position}). " +
                        "Пропускаем гейт (per-item skip, не whole-snapshot drop — гейты persist-after-ack). Дальнейшие случаи в этой сессии подавлены.");
                    continue;
                }
                output.Add(new JumpGateSnapshot
                {
                    Id = (uint)jp.JumpPointId,
                    Position = position,
                    RotationDeg = float.IsFinite(jp.RotationDeg) ? jp.RotationDeg : 0f,
                    DestinationSectorId = jp.DestinationSectorId,
                    DestinationJumpPointId = jp.DestinationJumpPointId,
                    Caliber = (global::ALRALOR.Shared.Config.GateCaliber)jp.Caliber,
                    Condition = (global::ALRALOR.Shared.Config.GateCondition)jp.Condition,
                    IsActive = jp.IsActive,
                    ActivationRangeM = jp.ActivationRangeM,
                    // Transit sign is latin-only; destination name resolves a native reader locale first.
                    SignText = GateSignResolver.Resolve(jp.SignTextByLocale, "en", "en"),
                    DestinationName = GateSignResolver.Resolve(jp.DestinationNameByLocale, NativeLocale, NativeLocale),
                });
            }
            return output;
        }

        /// <summary>
        /// Every return path carries a description; a failed binding is reported through the Error
        /// code, not an exception.
        /// </summary>
        public static SectorSkyDescription MapSky(SectorConfigProto? config)
        {
            if (config == null) return new SectorSkyDescription(0, null, string.Empty, 0f);
            // Absent/zero wire value means this server has no measured c' — SDI off.
            float cPrimeMps = float.IsFinite(config.CPrimeMps) && config.CPrimeMps > 0f ? config.CPrimeMps : 0f;
            if (config.Sky == null) return new SectorSkyDescription(config.SectorId, null, string.Empty, cPrimeMps);
            return TryMapBinding(config.Sky, out var binding)
                ? new SectorSkyDescription(config.SectorId, binding, string.Empty, cPrimeMps)
                : new SectorSkyDescription(config.SectorId, null, "SKY_V7_INVALID_BINDING", cPrimeMps);
        }

        public static List<SkyV7WireInput> MapSkyInputs(SkyInputsProto inputs)
        {
            var output = new List<SkyV7WireInput>();
            if (inputs == null) return output;
            foreach (var input in inputs.Inputs)
            {
                if (input != null) output.Add(MapSkySectorInput(input));
            }
            return output;
        }

        /// <summary>
        /// The input bytes are kept even when the binding is missing or invalid; only the binding
        /// is nulled and the error code set. A missing binding reports sector id 0.
        /// </summary>
        public static SkyV7WireInput MapSkySectorInput(SkySectorInputProto input)
        {
            int sectorId = input.Binding?.SectorId ?? 0;
            byte[] bytes = input.Input?.ToByteArray() ?? Array.Empty<byte>();
            return input.Binding != null && TryMapBinding(input.Binding, out var binding)
                ? new SkyV7WireInput(sectorId, binding, bytes, "")
                : new SkyV7WireInput(sectorId, (SkyV7Binding)null, bytes, "SKY_V7_INVALID_BINDING");
        }

        private static bool TryMapBinding(SkyBindingProto sky, out SkyV7Binding binding)
            => SkyV7Binding.TryFromWire(sky.SectorId, sky.RecipeKey, sky.CatalogRevision,
                sky.SchemaVersion, sky.InputHash?.ToByteArray(), out binding);
    }

    /// <summary>Immutable wire binding projection; downstream profile/binding identity is entirely <see cref="Binding"/>.</summary>
    public readonly struct SectorSkyDescription
    {
        public SectorSkyDescription(int sectorId, SkyV7Binding binding, string error, float cPrimeMps)
        {
            SectorId = sectorId;
            Binding = binding;
            Error = error ?? string.Empty;
            CPrimeMps = cPrimeMps;
        }
        public int SectorId { get; }
        public SkyV7Binding Binding { get; }
        public string Error { get; }
        /// <summary>Per-sector effective c' (m/s); absent/0 ⇒ SDI off.</summary>
        public float CPrimeMps { get; }
    }

    /// <summary>
    /// Pre-fetched destination-sector views cache. On a cross-sector jump the server ships a
    /// lightweight read-only bundle for the *destination* sector, so the session rebuild can
    /// re-ingest from a warm cache instead of waiting for the bootstrap round-trip.
    ///
    /// Pure store logic — no Unity scene needed to gate.
    /// </summary>
    public sealed class SectorPreviewStore
    {
        private readonly Dictionary<int, SectorPreviewEntry> previews = new Dictionary<int, SectorPreviewEntry>();

        /// <summary>Count of currently-cached previews (all destination sectors).</summary>
        public int Count => previews.Count;

        /// <summary>
        /// Ingest a preview config for a destination sector, keyed by its sector id.
        /// </summary>
        /// <param name="viaJumpPointId">The jump-point id the destination is reached through; 0 for a sector not reached
        /// via a jump.</param>
        /// <param name="config">The destination sector's view config.
        /// null or a non-positive sector id ⇒ rejected — returns false and caches nothing.</param>
        public bool Ingest(int sectorId, int viaJumpPointId, SectorConfigProto config)
        {
            if (sectorId <= 0 || config == null) return false;
            previews[sectorId] = new SectorPreviewEntry(sectorId, viaJumpPointId, config);
            return true;
        }

        /// <summary>
        /// Both the token and the staged environment must pass readiness, or nothing is cached. An
        /// ArgumentException from staging counts as a rejection, and any other exception
        /// propagates.
        /// </summary>
        public bool Ingest(SectorPreviewProto preview, uint generation, ControlContextProto source)
        {
            if (preview == null || source == null) return false;
            try
            {
                var token = EnvironmentContextToken.Preview(generation, source, (uint)preview.ViaJumpPointId,
                    preview.SectorId, 0, 0);
                var environment = ContextEnvironmentWire.StagePreview(preview, token);
                if (!EnvironmentReadiness.IsReady(token, environment, true)) return false;
                // The config is cloned, so later changes to the wire message do not reach the
                // cached entry. A newer preview for the same sector replaces the older one.
                previews[preview.SectorId] = new SectorPreviewEntry(preview.SectorId, preview.ViaJumpPointId,
                    preview.Config.Clone(), environment);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Entries added through the config-only Ingest have no environment, so they always miss
        /// here.
        /// </summary>
        public bool TryPrepareEnvironment(EnvironmentContextToken token, out PreparedEnvironment prepared)
        {
            prepared = null;
            if (!previews.TryGetValue(token.DestinationSectorId, out var entry) || entry.Environment == null)
                return false;
            prepared = entry.Environment.ForPreview(token);
            return EnvironmentReadiness.IsReady(token, prepared, true);
        }

        /// <summary>
        /// Returns true and the cached entry iff a preview for <paramref name="destinationSectorId"/>
        /// is held.
        /// </summary>
        /// <param name="destinationSectorId">0/negative ⇒ no destination, a clean miss.</param>
        public bool TryGetForGate(int destinationSectorId, out SectorPreviewEntry entry)
        {
            // Ids of 0 or below never reach the dictionary, matching Ingest's refusal to store
            // them.
            if (destinationSectorId <= 0)
            {
                entry = default;
                return false;
            }
            return previews.TryGetValue(destinationSectorId, out entry);
        }

        /// <summary>Drops ALL cached previews (full-session lifecycle reset).</summary>
        public void Reset() => previews.Clear();

        public readonly struct SectorPreviewEntry
        {
            public SectorPreviewEntry(int sectorId, int viaJumpPointId, SectorConfigProto config,
                PreparedEnvironment environment = null)
            {
                SectorId = sectorId;
                ViaJumpPointId = viaJumpPointId;
                Config = config;
                Environment = environment;
            }
            public int SectorId { get; }
            public int ViaJumpPointId { get; }
            public SectorConfigProto Config { get; }
            public PreparedEnvironment Environment { get; }
        }
    }

    /// <summary>
    /// Seamless GATE window target: the gate the ship is inside (<c>GateId</c>, the server's
    /// canonical jump point id) and the destination sector that gate resolves to
    /// (<c>DestSectorId</c>). Both must be present + self-consistent for the gate to
    /// be seamless-eligible (<see cref="SectorTransitionPolicy.IsSeamlessEligible"/>).
    /// </summary>
    public struct SeamlessWindowState
    {
        /// <summary>The gate the ship is currently inside (the canonical jump id), 0 = none.</summary>
        public uint GateId;
        /// <summary>The destination sector the gate leads to, 0 = none.</summary>
        public int DestSectorId;

        /// <summary>True iff both halves of the gate identity are present.</summary>
        public bool HasTarget => GateId != 0 && DestSectorId > 0;

        public static SeamlessWindowState None => default;
    }

    /// <summary>
    /// Pure decision logic for the Seamless GATE rebuild. Deliberately free of
    /// Unity-scene/session/store types so the decision is automatable.
    /// (1) <see cref="TrackWindowFrame"/> — routing of a window frame into a held
    /// <see cref="SeamlessWindowState"/>; (2) <see cref="IsSeamlessEligible"/> — the eligibility gate
    /// evaluated when committed source evidence for a new sector arrives.
    /// </summary>
    public static class SectorTransitionPolicy
    {
        /// <summary>Returns HardCut when there is no provider or the provider rejects the jump,
        /// Seamless otherwise.</summary>
        public static SectorTransitionMode Decide(SeamlessEligibilityProvider provider, int toSectorId, int jumpPointId)
        {
            if (provider == null) return SectorTransitionMode.HardCut;
            bool eligible = provider(toSectorId, jumpPointId);
            return eligible ? SectorTransitionMode.Seamless : SectorTransitionMode.HardCut;
        }

        /// <summary>
        /// Pure routing of one drained window frame into the held window target. With the window
        /// ACTIVE: a FullPreview frame SETS the target, any other mode clears it. With the window
        /// NOT active: an invisible window clears the target, a visible one keeps the current target.
        /// </summary>
        public static SeamlessWindowState TrackWindowFrame(
            SeamlessWindowState current, bool windowActive, GateWindowMode mode,
            uint gateId, int destSectorId, bool windowVisible)
        {
            // While the window is active, any frame that is not FullPreview drops the target, even
            // if it is the same gate.
            if (windowActive)
            {
                // FullPreview target-set: pre-burst preview window.
                if (mode == GateWindowMode.FullPreview)
                {
                    return new SeamlessWindowState
                    {
                        GateId = gateId,
                        DestSectorId = destSectorId,
                    };
                }
                return SeamlessWindowState.None;
            }
            if (!windowVisible)
            {
                return SeamlessWindowState.None;
            }
            // An inactive but still visible window keeps the last target, so a gap between frames
            // does not cancel eligibility.
            return current;
        }

        /// <summary>
        /// The eligibility gate: a held window target, a built preview world, a valid migration,
        /// and the recorded jump target matching this same gate AND this same destination
        /// (dual-id match), with the built world belonging to exactly that gate and destination.
        /// </summary>
        public static bool IsSeamlessEligible(SeamlessWindowState window,
            bool previewWorldBuilt, uint builtGateId, int builtDestSectorId,
            int migrationToSectorId, int migrationJumpPointId)
        {
            if (!window.HasTarget || !previewWorldBuilt) return false;
            // Checked before the casts below, so a gate id above int.MaxValue cast to a negative
            // int can never match a positive migration id.
            if (migrationJumpPointId <= 0 || migrationToSectorId <= 0) return false;
            if ((int)window.GateId != migrationJumpPointId) return false;
            if (window.DestSectorId != migrationToSectorId) return false;
            // The built preview world must belong to the same gate and destination as the window,
            // or the world would show the wrong sector.
            return builtGateId == window.GateId && builtDestSectorId == window.DestSectorId;
        }
    }

    /// <summary>The travel distance a player SEES, computed from clean (unshifted)
    /// canonical-plane points.</summary>
    public static class ShownDistance
    {
        // Seam for unit tests only — the override result is still returned through this one
        // player-facing method.
        internal static System.Func<UnityEngine.Vector2, UnityEngine.Vector2, float> OverrideForTests = null;

        /// <summary>Straight-line distance between two clean (unshifted) canonical-plane
        /// points.</summary>
        public static float Between(UnityEngine.Vector2 ship, UnityEngine.Vector2 point)
        {
            if (OverrideForTests != null) return OverrideForTests(ship, point);
            return UnityEngine.Vector2.Distance(ship, point);
        }

        /// <summary>The presentation path for a SHOWN travel distance:
        /// whole metres under 1 km, CULTURE-INVARIANT one-decimal km at/above 1 km (NEVER a
        /// locale-sensitive ToString that could print "1,0" on a comma locale).</summary>
        public static string Format(float metres)
        {
            // Written as !(>=) so NaN takes the metres branch. Example: 999.6 prints "1000 m",
            // while 1000 prints "1.0 km".
            if (!(metres >= 1000f))
            {
                return metres.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m";
            }
            return (metres / 1000f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " km";
        }
    }
}
