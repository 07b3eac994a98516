/*
 * Holds the flight runtime record of each ship, keyed by F2RuntimeKey, in one private dictionary.
 * Each record bundles the profile, governor state, adapter state, durability state, hangar
 * lifecycle, channel availability vector, optional announcement ring and transition log. Records
 * are added only by Seed and SeedFromCheckpoint, and every other member resolves the key through
 * Get, which throws for unknown keys. Most state-changing members bump the record's Version, and
 * Commit, CommitStep and ReplaceCheckpoint refuse a caller's base version that no longer matches.
 * Binding attaches a record to a GameEntity, and a bound record cannot be removed until Unbind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.ECS
{

    /// <summary>Житель мира §10.B <c>F2.1</c>: тик (§5.B.B77.17), availability (§9.B.B34.8-B34.11), v03-состояние.</summary>
    public sealed class F2ShipRuntimeStore
    {
        /// <summary>
        /// The setter validates through SimulationTickRange.RequireWorld before storing. CommitStep
        /// and SubmitRestart stamp this value onto the transitions they log, so it must be set to
        /// the current world tick before calling them.
        /// </summary>
        public ulong TransitionWorldTick { get => _transitionWorldTick; set { SimulationTickRange.RequireWorld(value); _transitionWorldTick = value; } }
        private ulong _transitionWorldTick;

        /// <summary>Окружения сущностей store — для приведения environment=* каждого такта: общего у таков со всеми сущностями нет.</summary>
        internal IEnumerable<GovernorProfileV03> EnvironmentProfiles
        {
            // Lazily yields the governor profile of each stored record. The enumerator reads the
            // live dictionary, so seeding or removing records during enumeration makes the
            // standard Dictionary enumerator throw.
            get { foreach (var e in _entries.Values) yield return e.Profile.GovernorUnsafe; }
        }

        /// <summary>Наблюдатель мутаций жизненного цикла для тестов: получает имя операции.</summary>
        internal Action<string> LifecycleMutationForTests { get; set; }

        /// <summary>
        /// These accessors all go through Get, so an unprepared key throws KeyNotFoundException
        /// instead of yielding a default value.
        /// </summary>
        public F2TransitionRecord[] DrainTransitions(F2RuntimeKey key) => Get(key).Transitions.Drain();
        public ulong TransitionSequence(F2RuntimeKey key) => Get(key).Transitions.Sequence;
        public bool Contains(F2RuntimeKey key) => _entries.ContainsKey(key);
        public int Count => _entries.Count;
        public bool IsBound(F2RuntimeKey key) => Get(key).Bound;

        /// <summary>Проверка слоя режимов (verification) была выполнена на этом состоянии: Seed-состояния ставят false, полные cross-block проверки — true.</summary>
        internal bool GovernorVerified(F2RuntimeKey key) => Get(key).GovernorVerified;
        public F2FlightProfile Profile(F2RuntimeKey key) => Get(key).Profile;
        /// <summary>
        /// tickIndex is stored as a double in the governor state and is returned unchanged.
        /// </summary>
        public double Tick(F2RuntimeKey key) => Get(key).Governor.tickIndex;
        /// <summary>
        /// Derived from the current governor state each time it is called; nothing is cached.
        /// </summary>
        public double ResourceMassKg(F2RuntimeKey key) { var e = Get(key); return e.Profile.ResourceMassKg(e.Governor); }
        /// <summary>
        /// Returns the result of GovernorSchemaV03.Copy rather than the stored object, so callers
        /// cannot edit the record through it.
        /// </summary>
        public GovernorStateV03 Snapshot(F2RuntimeKey key) => GovernorStateCopy(Get(key).Governor);
        /// <summary>
        /// Returns the stored reference itself; it stays null until the first CommitStep.
        /// </summary>
        internal F2FlightStepResult LastStepEvidence(F2RuntimeKey key) => Get(key).LastStep;
        public F2AdapterStateV1 AdapterState(F2RuntimeKey key) => Get(key).Adapter.Copy();
        /// <summary>
        /// Array.Clone of a double[] duplicates all values, so writes by the caller never reach the
        /// stored vector.
        /// </summary>
        public double[] Availability(F2RuntimeKey key) => (double[])Get(key).Availability.Clone();
        /// <summary>
        /// CommitStep compares an incoming durability snapshot against this mark and refuses ones
        /// that are older.
        /// </summary>
        public long IntentHighWater(F2RuntimeKey key) => Get(key).Durability.IntentHighWater;

        /// <summary>Адаптерный вид MiniPanel: ReadoutAdapterView только пересобирает проводку по одной готовой структуре — сборка полей вокруг него моя (контракт Readout, резолв расхождения 3.7.θ-экран).</summary>
        public F2ShipReadout Readout(F2RuntimeKey key, long nowUnixMs, ulong tick)
        {
            // Builds a fresh readout from stored state. CommitStep calls it with zero time and
            // tick to take before and after snapshots.
            var entry = Get(key); var profile = entry.Profile; var gov = profile.GovernorUnsafe; var state = entry.Governor;
            var readout = new F2ShipReadout { Tick = tick, ChargeJ = (float)state.electricalChargeJ };
            readout.FuelKg = new float[gov.resources.Length];
            // Fuel is listed in the profile's resource order and matched to pools by id. A
            // resource with no pool stays 0, and when several pools share an id the last one wins.
            for (int r = 0; r < gov.resources.Length; r++)
                foreach (var pool in state.resourceMassKg) if (pool.id == gov.resources[r].id) readout.FuelKg[r] = (float)pool.massKg;
            // Body temperature comes from stored ship energy and its remainder. It is used
            // directly unless a hangar interval is open.
            var bodyK = GovernorIntegratorV03.ShipTemperature(gov, state.shipEnergyJ, state.shipEnergyRemainderJ);
            // An anchor value means a hangar interval is open. The same condition sets HangarOpen
            // and withholds LastStep from the diagnostics below.
            var attached = entry.Lifecycle.HangarAnchorUnixMs.HasValue;
            // В ангаре температура проецируется на текущее время от якоря интервала.
            readout.TemperatureK = (float)(attached ? F2ShipLifecycle.Project(state, profile, entry.Lifecycle.HangarAnchorUnixMs, nowUnixMs).Item1 : bodyK);
            var flags = F2ReadoutFlags.None;
            if (entry.Adapter.GeneratorLatched) flags |= F2ReadoutFlags.GeneratorLatched;
            if (attached) flags |= F2ReadoutFlags.HangarOpen;
            // Mode and class tests are exact string comparisons, so a differently cased value sets
            // no flag.
            if (state.effectiveMode == "Quiet") flags |= F2ReadoutFlags.Quiet;
            if (state.modeLatches?.shipColdProtection == true) flags |= F2ReadoutFlags.ColdProtection;
            if (gov.ship.@class == "Military" && state.effectiveMode == "Combat") flags |= F2ReadoutFlags.MilitaryHotOverride;
            readout.Flags = flags;
            // Channel order is forward, reverse, lateral, yaw. It must match the index order of
            // Availability and LimitReasons.
            var channels = new[] { profile.Forward, profile.Reverse, profile.Lateral, profile.Yaw };
            for (int c = 0; c < channels.Length; c++)
            {
                // An absent channel, or an absent reasons list, skips the whole channel, including
                // the durability override below.
                if (channels[c] == null || state.lastLimitingReasons == null) continue;
                foreach (var reason in state.lastLimitingReasons)
                    if (reason.id == channels[c].ModuleId) readout.LimitReasons[c] = reason.reason;
                var wear = entry.Durability.Module(channels[c].ModuleId);
                // The durability override applies only when there is no response delay, the module
                // has no thermal latch and it is not Running. It replaces any limiting reason
                // found above.
                if (profile.ResponseDelayTicks == 0 && wear.ThermalLatch == F2ThermalLatch.None && wear.Durability != F2DurabilityStatus.Running) readout.LimitReasons[c] = "durability-failure";
            }
            // The cast to long truncates any fractional part of the tick index.
            var tickIndex = (long)state.tickIndex;
            var modules = entry.Durability.Modules;
            readout.Modules = new F2ModuleMiniPanelState[modules.Length];
            for (int i = 0; i < modules.Length; i++)
            {
                var panel = F2ModuleMiniPanelModel.Build(modules[i], profile.Durability.Module(modules[i].ModuleId), readout.TemperatureK, tickIndex, 30);
                // FindIndex gives -1 for a module that drives no channel. A module driving several
                // channels maps to the first of them.
                int channel = Array.FindIndex(channels, c => c?.ModuleId == modules[i].ModuleId);
                // Channel modules are projected against the panel kept from before the previous
                // step (a default value when none has that id) and against that channel's
                // availability. Other modules use the raw panel.
                readout.Modules[i] = channel < 0 ? panel : F2AppliedPanelProjection.Apply(panel, entry.PreviousPanels.FirstOrDefault(m => m.ModuleId == panel.ModuleId), entry.Availability[channel]);
            }
            // ElectricSupply is filled through the out parameter. In the hangar no step result is
            // passed, so diagnostics do not reflect a flight step.
            readout.Diagnostics = F2HudObservation.Build(profile, entry.Durability, state, readout.TemperatureK,
                attached ? null : entry.LastStep, out readout.ElectricSupply);
            return readout;
        }

        /// <summary>Версия записанного состояния: растёт при сбросе экземпляра, Commit, обновлении и перезагрузке checkpoint.</summary>
        public long StateVersion(F2RuntimeKey key) => Get(key).Version;
        /// <summary>
        /// Returns a copy, so the stored durability state cannot be edited through the result.
        /// </summary>
        public F2ModuleDurabilityStateV1 DurabilityState(F2RuntimeKey key) => Get(key).Durability.Copy();

        /// <summary>Seed экземпляра в покое (§10.B.B77.17): state — или initial(profile.GovernorUnsafe) слоя мозга; повторный seed запрещён.</summary>
        public void Seed(F2RuntimeKey key, F2FlightProfile profile, GovernorStateV03 initial, F2AdapterStateV1 adapter = null, F2ModuleDurabilityStateV1 durability = null)
        {
            // The test observer fires before any validation, so it also sees seeds that are then
            // refused.
            LifecycleMutationForTests?.Invoke("Seed");
            if (!key.IsValid || profile == null || initial == null) throw new ArgumentException("F2 seed требует ключ, профиль и состояние.");
            if (_entries.ContainsKey(key)) throw new InvalidOperationException("Экземпляр F2 уже существует: повторный seed запрещён.");
            // The state is encoded and read back against the governor profile. The record keeps
            // validation.value, not the caller's object.
            var validation = GovernorSchemaV03.ReadState(GovernorSchemaV03.Encode(initial), profile.GovernorUnsafe);
            if (!validation.ok) throw new F2FlightRefusalException("INVALID_STATE", string.Join(";", validation.errors.Select(x => x.path + ":" + x.code)));
            // When no adapter is given, the initial one is built for the profile revision, and it
            // is still checked by CheckAdapter.
            if (adapter == null) adapter = F2AdapterStateV1.Initial(profile.Revision);
            CheckAdapter(profile, adapter);
            var verified = validation.value;
            // Without a supplied durability state, one is derived from the profile, the state and
            // its RNG seed. The checked cast throws OverflowException when the seed does not fit
            // in uint. The governor is then projected onto it so both agree.
            if (durability == null) { durability = F2ModuleDurabilityStateV1.Initial(profile, verified, checked((uint)verified.rng.seed)); verified = F2ModuleDurability.Project(durability, verified); }
            else
            {
                // A supplied durability state is copied first, so the caller's object is not
                // shared. It must already match the governor projection, because here the governor
                // is not re-projected.
                durability = durability.Copy();
                durability.Validate(profile);
                if (!F2ModuleDurability.ProjectionMatches(durability, verified)) throw new F2FlightRefusalException("DURABILITY_PROJECTION_MISMATCH", "состояние ядра не совпадает с проекцией узла износа");
            }
            // Assigning Governor in the initializer leaves GovernorVerified false. Version starts
            // at 0 and Availability at all ones.
            _entries[key] = new Entry { Profile = profile, Governor = verified, Adapter = adapter.Copy(), Durability = durability, Lifecycle = F2LifecycleStateV1.Initial(null), Ring = RingFor(profile) };
        }

        /// <summary>Кольцо объявлений нужно только профилю с задержкой отклика.</summary>
        private static F2AnnouncementRing RingFor(F2FlightProfile profile) => profile.ResponseDelayTicks > 0 ? new F2AnnouncementRing(profile) : null;
        internal F2AnnouncementRing RingForTests(F2RuntimeKey key) => Get(key).Ring;

        /// <summary>Объявленная доступность @@-фазы (А5): вектор каналов обновляется из кольца; null = задержки нет.</summary>
        public IReadOnlyDictionary<string, GovernorAnnouncedAvailabilityV03> AnnouncedFor(F2RuntimeKey key, string requestedMode, GovernorEnvironmentV03 environment)
        {
            // Without a ring it returns null and leaves Availability untouched. Otherwise it reads
            // the ring's announcement for the current tick and overwrites Availability in place
            // from the ring.
            var entry = Get(key);
            if (entry.Ring == null) return null;
            var tick = (long)entry.Governor.tickIndex;
            var announced = entry.Ring.Current(tick, entry.Governor, entry.Durability, requestedMode, environment);
            entry.Ring.ChannelVector(tick, entry.Availability);
            return announced;
        }

        /// <summary>Объявить доступность нового перехода (@@-фаза такта §8.B.B34.15) и обновить вектор каналов.</summary>
        public void Announce(F2RuntimeKey key, string requestedMode, GovernorEnvironmentV03 environment)
        {
            // A profile with no response delay has no ring, so announcing is a silent no-op for
            // it.
            var entry = Get(key);
            if (entry.Ring == null) return;
            entry.Ring.Announce(entry.Governor, entry.Durability, requestedMode, environment);
            entry.Ring.ChannelVector((long)entry.Governor.tickIndex, entry.Availability);
        }

        /// <summary>Ангарный такт (В105): кольцо объявлений проходит такт вхолостую.</summary>
        public void ElapseDockedAnnouncements(F2RuntimeKey key)
        {
            // Advances the ring over the tick without a new announcement and refreshes
            // Availability from it.
            var entry = Get(key);
            if (entry.Ring == null) return;
            var tick = (long)entry.Governor.tickIndex;
            entry.Ring.ElapseIdle(tick);
            entry.Ring.ChannelVector(tick, entry.Availability);
        }

        /// <summary>Окно расписания тика: без кольца или вне его — плоский вектор доступности.</summary>
        public F2FlightSchedule FlightSchedule(F2RuntimeKey key, ulong baseTick)
        {
            // For example, a ship without a ring, or one whose current tick lies outside the ring,
            // gets a flat schedule built from the stored availability vector.
            var entry = Get(key);
            var current = (long)entry.Governor.tickIndex;
            return entry.Ring == null || !entry.Ring.Contains(current) ? F2FlightSchedule.Flat(baseTick, entry.Availability) : entry.Ring.Window(baseTick, current);
        }

        /// <summary>Seed из checkpoint тем же чтением строго v03.</summary>
        public void SeedFromCheckpoint(F2RuntimeKey key, F2FlightProfile profile, F2ShipCheckpointV1 checkpoint)
        {
            // Uses the same refusal rules as Seed. F2ShipCheckpointV1.Read validates all parts
            // against the given profile before anything is stored.
            LifecycleMutationForTests?.Invoke("SeedFromCheckpoint");
            if (!key.IsValid || profile == null || checkpoint == null) throw new ArgumentException("F2 seed требует ключ, профиль и checkpoint.");
            if (_entries.ContainsKey(key)) throw new InvalidOperationException("Экземпляр F2 уже существует: повторный seed запрещён.");
            var verified = F2ShipCheckpointV1.Read(checkpoint.ToTree(), profile);
            // The lifecycle comes from the checkpoint, so a checkpoint taken with an open hangar
            // anchor is restored with that interval still open.
            _entries[key] = new Entry { Profile = profile, Governor = verified.Governor, Adapter = verified.Adapter, Durability = verified.Durability, Lifecycle = verified.Lifecycle, Ring = RingFor(profile) };
        }

        /// <summary>Checkpoint-deep copy: покой v=0, без рантайм-полей (sync-контракт Adapter); availability — рантайм.</summary>
        public F2ShipCheckpointV1 Checkpoint(F2RuntimeKey key)
        {
            // Only profile identity, governor, adapter, durability and lifecycle are saved.
            // Availability, ring, version, bound flag and last step are left out.
            var entry = Get(key);
            return new F2ShipCheckpointV1 { ProfileId = entry.Profile.ProfileId, ProfileRevision = entry.Profile.Revision, Governor = GovernorStateCopy(entry.Governor), Adapter = entry.Adapter.Copy(), Durability = entry.Durability.Copy(), Lifecycle = entry.Lifecycle.Copy() };
        }
        public F2LifecycleStateV1 LifecycleState(F2RuntimeKey key) => Get(key).Lifecycle.Copy();

        /// <summary>Замена состояния экземпляра из checkpoint: версия и чтение checkpoint проверяются до записи; с options availability пересчитывается тем же способом, что при binding.</summary>
        public void ReplaceCheckpoint(F2RuntimeKey key, long expectedVersion, F2ShipCheckpointV1 checkpoint, F2GameAdapterOptions options = null)
        {
            // The null check comes before Get, so a null checkpoint throws ArgumentNullException
            // even for an unknown key.
            if (checkpoint == null) throw new ArgumentNullException(nameof(checkpoint));
            var entry = Get(key);
            // Version and checkpoint content are both checked before any field is written, so a
            // refusal leaves the record unchanged.
            CheckVersion(key, expectedVersion);
            var verified = F2ShipCheckpointV1.Read(checkpoint.ToTree(), entry.Profile);
            // The Governor setter clears GovernorVerified, so the availability computed below uses
            // an unverified state.
            entry.Governor = verified.Governor;
            entry.Adapter = verified.Adapter;
            entry.Durability = verified.Durability;
            entry.Lifecycle = verified.Lifecycle;
            // Without options the previous availability vector is kept, and the ring is not
            // rebuilt in either case.
            if (options != null) entry.Availability = F2FlightAvailability.Compute(entry.Profile, entry.Governor, entry.GovernorVerified, entry.Adapter, options.Environment, options.RequestedMode, demandJ: null);
            entry.Version++;
        }
        /// <summary>
        /// Returns a sorted array snapshot, ordered by ordinal comparison of instance ids.
        /// RemoveGeneration can therefore remove keys while walking it.
        /// </summary>
        public IReadOnlyList<F2RuntimeKey> Keys(string sessionGeneration) =>
            _entries.Keys.Where(k => k.SessionGeneration == sessionGeneration).OrderBy(k => k.ShipInstanceId, StringComparer.Ordinal).ToArray();

        /// <summary>F2.3a вход в ангар (§10.B.B77.11): якорь ставится один раз, повторный вход — no-op.</summary>
        public bool EnterHangar(F2RuntimeKey key, long nowUnixMs)
        {
            var entry = Get(key);
            // An existing anchor returns false before the time check, so a repeated entry with a
            // negative time is not refused.
            if (entry.Lifecycle.HangarAnchorUnixMs.HasValue) return false;
            if (nowUnixMs < 0) throw new F2FlightRefusalException("INVALID_LIFECYCLE_STATE", "отметка ангара отрицательна");
            // The lifecycle is copied and validated before replacing the stored one, so a failed
            // validation leaves the record unchanged.
            var next = entry.Lifecycle.Copy(); next.HangarAnchorUnixMs = nowUnixMs; next.Validate();
            entry.Lifecycle = next;
            entry.Version++;
            return true;
        }

        /// <summary>Код <c>F2.3d</c>: закрытие интервала ангара — состояние досчитывается за интервал от якоря, якорь сброшен; корабль не в ангаре — no-op без бампа версии.</summary>
        public bool SettleHangar(F2RuntimeKey key, long nowUnixMs)
        {
            var entry = Get(key);
            // Extracts the anchor when one is set; without an anchor nothing changes and false is
            // returned.
            if (entry.Lifecycle.HangarAnchorUnixMs is not { } anchor) return false;
            // The governor is settled over the interval between the anchor and now. The setter
            // then clears GovernorVerified.
            var settled = F2ShipLifecycle.Settle(entry.Governor, entry.Profile, F2ShipLifecycle.IntervalSeconds(anchor, nowUnixMs));
            var next = entry.Lifecycle.Copy(); next.HangarAnchorUnixMs = null;
            entry.Governor = settled; entry.Lifecycle = next; entry.Version++;
            return true;
        }

        /// <summary>Решение по ангару из состояния сущности (стыковка, живость): вход или закрытие интервала.</summary>
        public F2HangarAction Reconcile(F2RuntimeKey key, GameEntity entity, long nowUnixMs)
        {
            // A ship counts as alive when it has no health component or its HP is above zero; a
            // NaN HP also passes, because !(NaN <= 0) is true. The Boolean results of EnterHangar
            // and SettleHangar are discarded.
            var action = F2ShipLifecycle.Decide(entity.hasDockingLock, !entity.hasHealth || !(entity.health.Current_HP <= 0f), Get(key).Lifecycle.HangarAnchorUnixMs);
            if (action == F2HangarAction.Open) EnterHangar(key, nowUnixMs);
            else if (action == F2HangarAction.Settle) SettleHangar(key, nowUnixMs);
            return action;
        }

        public void Remove(F2RuntimeKey key)
        {
            // An unknown key throws from Get and a bound record throws here, so only existing
            // unbound records are removed.
            LifecycleMutationForTests?.Invoke("Remove");
            if (Get(key).Bound) throw new InvalidOperationException("Экземпляр F2 связан с сущностью: удаление запрещено.");
            _entries.Remove(key);
        }
        public int RemoveGeneration(string sessionGeneration)
        {
            LifecycleMutationForTests?.Invoke("RemoveGeneration");
            var owned = Keys(sessionGeneration);
            // All keys are checked before any removal, so either the whole generation is removed
            // or none of it is. An unknown generation returns 0.
            if (owned.Any(k => _entries[k].Bound)) throw new InvalidOperationException("В поколении сеанса есть связанный экземпляр F2: удаление запрещено.");
            foreach (var key in owned) _entries.Remove(key);
            return owned.Count;
        }

        // Код F2.3c: соответствие adapter-состояния профилю — одна проверка для всех записей store.
        private static void CheckAdapter(F2FlightProfile profile, F2AdapterStateV1 adapter)
        {
            // Null is refused here. All other adapter checks are left to Validate against the
            // profile.
            if (adapter == null) throw new F2FlightRefusalException("ADAPTER_STATE_MISMATCH", "состояние adapter другой версии или revision профиля");
            adapter.Validate(profile);
        }
        public void Commit(F2RuntimeKey key, double baseTick, long baseVersion, GovernorStateV03 next)
        {
            // A null candidate skips the projection check but is then refused by CommitGovernor.
            // Version rises only after CommitGovernor succeeds.
            CheckVersion(key, baseVersion);
            if (next != null && !F2ModuleDurability.ProjectionMatches(Get(key).Durability, next)) throw new F2FlightRefusalException("DURABILITY_PROJECTION_MISMATCH", "кандидат не совпадает с проекцией узла износа");
            CommitGovernor(key, baseTick, next);
            Get(key).Version++;
        }

        private void CheckVersion(F2RuntimeKey key, long baseVersion)
        {
            // The version is compared for exact equality, so a base version that is either older
            // or newer is refused.
            if (Get(key).Version != baseVersion) throw new F2FlightRefusalException("OUT_OF_ORDER_COMMIT", "такт посчитан от устаревшей версии записи экземпляра");
        }
        private void CommitGovernor(F2RuntimeKey key, double baseTick, GovernorStateV03 next)
        {
            var entry = Get(key);
            // Example: with baseTick 41, the stored tickIndex must be 41 and the candidate's must
            // be 42. Otherwise the commit is refused as out of order.
            if (next == null || entry.Governor.tickIndex != baseTick || next.tickIndex != baseTick + 1) throw new F2FlightRefusalException("OUT_OF_ORDER_COMMIT", "кандидат не следует за текущим тактом экземпляра");
            if (next.profileId != entry.Profile.ProfileId || next.profileRevision != entry.Profile.Revision) throw new F2FlightRefusalException("PROFILE_MISMATCH", "кандидат посчитан для другого профиля");
            // A copy is stored, and the setter clears GovernorVerified. Callers that verified the
            // state must set the flag afterwards.
            entry.Governor = GovernorStateCopy(next);
        }

        /// <summary>Код <c>F2.3c</c> (O1/A6): коммит такта полёта — adapter, узел износа и состояние ядра проверяются до любой записи; затем фиксируются и записывается переход.</summary>
        public void CommitStep(F2RuntimeKey key, double baseTick, long baseVersion, F2FlightStepResult result)
        {
            // Проверка версии до любых обращений к записи.
            CheckVersion(key, baseVersion);
            // Every check below runs before CommitGovernor, so a refused step leaves the record
            // untouched.
            var profile = Get(key).Profile;
            // Код F2.3a (А6): такт при открытом интервале ангара — отказ.
            if (Get(key).Lifecycle.HangarAnchorUnixMs.HasValue) throw new F2FlightRefusalException("HANGAR_CONTACT_UNSETTLED", "такт полёта при открытом интервале контакта ангара");
            CheckAdapter(profile, result.Next.Adapter);
            if (result.Next.Durability == null) throw new F2FlightRefusalException("INVALID_DURABILITY_STATE", "результат такта без узла износа");
            result.Next.Durability.Validate(profile);
            // When the verification layer yields nothing, the raw governor is committed instead,
            // and GovernorVerified records which case applied.
            var verified = result.Next.VerifiedFor(profile.GovernorUnsafe);
            var candidate = verified ?? result.Next.Governor;
            if (!F2ModuleDurability.ProjectionMatches(result.Next.Durability, candidate)) throw new F2FlightRefusalException("DURABILITY_PROJECTION_MISMATCH", "состояние ядра такта не совпадает с проекцией узла износа");
            // Код F2.3c: устаревший снимок узла износа — отказ по high-water.
            if (result.Next.Durability.IntentHighWater < Get(key).Durability.IntentHighWater) throw new F2FlightRefusalException("OUT_OF_ORDER_COMMIT", "такт посчитан от устаревшего узла износа");
            // Код F2.3c (B1): снимок до записи для сравнения дельты.
            var before = Readout(key, 0, 0);
            // CommitGovernor can still refuse on tick or profile mismatch; it throws before the
            // record's other fields are written.
            CommitGovernor(key, baseTick, candidate);
            var entry = Get(key);
            // This must follow CommitGovernor, because the Governor setter resets the flag to
            // false.
            entry.GovernorVerified = verified != null;
            entry.Durability = result.Next.Durability.Copy();
            entry.Adapter = result.Next.Adapter.Copy();
            entry.LastStep = result;
            entry.LastEffort = result.Effort;
            entry.LastActualJ = GovernorSchemaV03.Copy(result.ActualJ);
            // Код F2.3e: доступность из результата такта; null — вектор не меняется.
            if (result.AvailabilityNext != null) entry.Availability = (double[])result.AvailabilityNext.Clone();
            entry.Version++;
            // Код F2.3c (B2/P11): панели до такта — для следующего чтения.
            entry.PreviousPanels = before.Modules;
            var after = Readout(key, 0, 0);
            // Each channel is mapped to its module's position in the after snapshot. A missing
            // channel maps to null, and a module not found maps to -1.
            var order = Array.ConvertAll(after.Modules, m => m.ModuleId);
            var channels = new[] { profile.Forward, profile.Reverse, profile.Lateral, profile.Yaw };
            var channelTo = Array.ConvertAll(channels, c => c == null ? (int?)null : Array.IndexOf(order, c.ModuleId));
            // Переход такта (F2.3a) записывается с world tick этой записи.
            entry.Transitions.Commit(TransitionWorldTick, before, after, entry.Availability, channelTo, result.HudRequestedJ.Any(x => x.energyJ > 0));
        }

        /// <summary>
        /// Returns the stored effort from the last CommitStep without copying it.
        /// </summary>
        public ResolvedShipEffort LastEffort(F2RuntimeKey key) => Get(key).LastEffort;
        public EnergyAmountV03[] LastActualJ(F2RuntimeKey key) => GovernorSchemaV03.Copy(Get(key).LastActualJ);

        /// <summary>Recovery intent (В56): принимается только для текущего контекста и версии управления.</summary>
        public F2RestartIntentResult SubmitRestart(F2ModuleRestartIntent intent, F2RuntimeKey currentContext, long currentControlVersion, out F2NotRestartableReason reason)
        {
            // Reason starts as None, so every StaleContext return reports no durability reason.
            reason = F2NotRestartableReason.None;
            if (intent == null) return F2RestartIntentResult.StaleContext;
            // Null ids become empty strings so a key can be built, and IsValid then decides
            // whether it is usable.
            var owner = new F2RuntimeKey(intent.SessionGeneration ?? string.Empty, intent.ShipInstanceId ?? string.Empty);
            // Any mismatch of key, context or control version, or an unknown record, returns
            // StaleContext without logging a transition.
            if (!owner.IsValid || owner != currentContext || intent.ControlVersion != currentControlVersion || !_entries.TryGetValue(owner, out var entry)) return F2RestartIntentResult.StaleContext;
            var result = F2ModuleDurability.SubmitRestart(entry.Durability, entry.Profile.Durability, intent.ModuleId, intent.Sequence, out var next, out reason);
            // FindIndex gives -1 when the module id is unknown, and that index is logged as is.
            var moduleIndex = Array.FindIndex(entry.Durability.Modules, x => x.ModuleId == intent.ModuleId);
            // A transition is logged for every submitted intent that reaches durability, including
            // refused ones. The label is empty when no reason was reported.
            entry.Transitions.Restart(TransitionWorldTick, moduleIndex, result, reason == 0 ? "" : "durability-failure");
            // The same reference back means durability did not change, so there is no validation
            // and no version bump.
            if (object.ReferenceEquals(next, entry.Durability)) return result;
            next.Validate(entry.Profile);
            entry.Durability = next;
            entry.Version++;
            return result;
        }
        public void QueueDamage(F2RuntimeKey key, string moduleId, double deltaR)
        {
            // Queued damage is stored without validation and without projecting onto the governor,
            // but the version still rises.
            var entry = Get(key);
            entry.Durability = F2ModuleDurability.QueueDamage(entry.Durability, entry.Profile.Durability, moduleId, deltaR);
            entry.Version++;
        }
        public void ApplyRepair(F2RuntimeKey key, string moduleId, double rTarget)
        {
            var entry = Get(key);
            // The repaired state is validated before anything is written, then projected onto the
            // governor, which clears GovernorVerified.
            var next = F2ModuleDurability.ApplyRepair(entry.Durability, entry.Profile.Durability, moduleId, rTarget);
            next.Validate(entry.Profile);
            entry.Governor = F2ModuleDurability.Project(next, entry.Governor);
            entry.Durability = next;
            entry.Version++;
        }

        /// <summary>Binding готового экземпляра к сущности (F2.4) и, по умолчанию, решение по ангару из её состояния.</summary>
        public F2HangarAction Bind(GameWorld world, GameEntity entity, F2RuntimeKey key, long nowUnixMs, bool reconcile = true)
        {
            LifecycleMutationForTests?.Invoke("Bind");
            Bind(world, entity, key);
            // With reconcile false the hangar lifecycle is left as it is and None is returned.
            return reconcile ? Reconcile(key, entity, nowUnixMs) : F2HangarAction.None;
        }
        public void Bind(GameWorld world, GameEntity entity, F2RuntimeKey key)
        {
            LifecycleMutationForTests?.Invoke("Bind");
            // Store, environment and bound checks run before the entity checks, and both run
            // before any write.
            EnsureBindable(world, key);
            if (entity.hasPowerThermalRuntime) throw new InvalidOperationException("Сущность уже связана с экземпляром F2.");
            if (!entity.hasCargoHold || !entity.hasShipConfig || !entity.hasMass || !entity.hasFlightAssist || !entity.hasMomentum) throw new InvalidOperationException("F2 binding требует корабль с трюмом, массой, импульсом и FA.");
            // Код SC89.2: ТТХ сборки профиля, если есть, применяются к конфигурации корабля.
            var active = Get(key); var ttx = active.Profile.AssemblyTtx;
            // Assembly stats replace the ship configuration only when ApplyTo returns a
            // configuration.
            var bound = ttx == null ? null : ttx.ApplyTo(entity.shipConfig.Config);
            if (bound != null) entity.shipConfig.Config = bound;
            // Bound is set before the component is added, so the record counts as bound when the
            // cargo refresh runs.
            active.Bound = true;
            entity.AddPowerThermalRuntime(this, key);
            CargoMassSystem.Refresh(entity);
            var options = world.F2Adapter;
            // Код F2.3e: первая доступность — с окружения мира.
            if (active.Ring != null) { AnnouncedFor(key, options.RequestedMode, options.Environment); return; }
            active.Availability = F2FlightAvailability.Compute(active.Profile, active.Governor, active.GovernorVerified, active.Adapter, options.Environment, options.RequestedMode, demandJ: null);
        }
        public void EnsureBindable(GameWorld world, F2RuntimeKey key)
        {
            // The world must run F2 through this exact store instance; a world without an adapter
            // fails this check.
            if (!ReferenceEquals(world.F2Adapter?.Store, this)) throw new InvalidOperationException("Мир не исполняет F2 с этим store: binding запрещён.");
            world.Environment.ValidateForProfile(Get(key).Profile.GovernorUnsafe);
            if (Get(key).Bound) throw new InvalidOperationException("Экземпляр F2 уже имеет активный binding.");
        }
        public void Unbind(GameEntity entity)
        {
            LifecycleMutationForTests?.Invoke("Unbind");
            // Only the owning store is checked. An unknown key throws from Get before the
            // component is removed.
            var runtime = entity.powerThermalRuntime;
            if (!ReferenceEquals(runtime.Store, this)) throw new InvalidOperationException("Binding принадлежит другому store.");
            Get(runtime.Key).Bound = false;
            entity.RemovePowerThermalRuntime();
        }

        public void Transfer(GameEntity source, GameEntity target, GameWorld targetWorld)
        {
            LifecycleMutationForTests?.Invoke("Transfer");
            // The key is read before the checks. The record is not touched and stays bound, now to
            // the target entity, with its version unchanged.
            var key = source.powerThermalRuntime.Key;
            if (!ReferenceEquals(source.powerThermalRuntime.Store, this) || !ReferenceEquals(targetWorld.F2Adapter?.Store, this)) throw new InvalidOperationException("Перенос F2 binding возможен только внутри одного store.");
            if (target.hasPowerThermalRuntime) throw new InvalidOperationException("Целевая сущность уже связана с экземпляром F2.");
            // The source component is removed before the target's is added, so the binding is
            // never held by both entities.
            source.RemovePowerThermalRuntime();
            target.AddPowerThermalRuntime(this, key);
            CargoMassSystem.Refresh(target);
        }

        private Entry Get(F2RuntimeKey key)
        {
            // Records are never created on demand; a missing one must first be seeded.
            if (!_entries.TryGetValue(key, out var entry)) throw new KeyNotFoundException("Экземпляр F2 не подготовлен: ленивого refill нет.");
            return entry;
        }
        private static GovernorStateV03 GovernorStateCopy(GovernorStateV03 state) => GovernorSchemaV03.Copy(state);

        private readonly Dictionary<F2RuntimeKey, Entry> _entries = new();
        /// <summary>
        /// A mutable per-ship record; its fields are written only by the store's own methods.
        /// </summary>
        private sealed class Entry
        {
            public F2FlightProfile Profile;
            private GovernorStateV03 governor;
            /// <summary>v03-состояние (рантайм-копия; сборка checkpoint — её глубокая копия, экземпляр к ней не сводится).</summary>
            public GovernorStateV03 Governor { get => governor; set { governor = value; GovernorVerified = false; } }
            /// <summary>Истинность полной записи: выставляет только коммит такта после verification-слоя; любая запись состояния снимает выставленное.</summary>
            public bool GovernorVerified;
            /// <summary>
            /// True while an entity holds this record. It blocks Remove, RemoveGeneration and a
            /// second Bind.
            /// </summary>
            public bool Bound;
            public ResolvedShipEffort LastEffort;
            /// <summary>
            /// Starts empty so LastActualJ has something to copy before the first step.
            /// </summary>
            public EnergyAmountV03[] LastActualJ = Array.Empty<EnergyAmountV03>();
            public F2AdapterStateV1 Adapter;
            public F2FlightStepResult LastStep;
            public F2ModuleDurabilityStateV1 Durability;
            /// <summary>Доступность каналов (forward, reverse, lateral, yaw).</summary>
            public double[] Availability = new double[] { 1, 1, 1, 1 };
            /// <summary>Переходы этой записи (F2.3a): чтение дренирует.</summary>
            public readonly F2TransitionLog Transitions = new();
            public F2AnnouncementRing Ring;
            /// <summary>
            /// Stays empty until the first CommitStep stores the panels from before that step.
            /// </summary>
            public F2ModuleMiniPanelState[] PreviousPanels = Array.Empty<F2ModuleMiniPanelState>();
            public F2LifecycleStateV1 Lifecycle;
            /// <summary>
            /// Starts at 0 and is only ever incremented. Callers read it through StateVersion and
            /// pass it back as their base version.
            /// </summary>
            public long Version;
        }
    }
}
