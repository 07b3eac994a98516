/*
 * Advances per-module wear, thermal latch and restart state for propulsion modules at a fixed tick
 * rate. Each entry point works on state.Copy() and returns the new state. Per tick, PreTick runs
 * before the projection and handles thermal latching and queued restart attempts. AfterThermalStep
 * re-runs the latch logic at the final temperature. PostTick, after the projection, applies wear
 * from actual work, stochastic failures and then queued damage. SubmitRestart and QueueDamage only
 * enqueue; the next PreTick and PostTick consume those queues. Project and ProjectionMatches map
 * wear state onto the governor's module snapshot and compare against it.
 */
using ALRALOR.Shared.Simulation;

namespace ALRALOR.Shared.PowerThermal.Flight;

using Math = System.Math;

/// <summary>
/// Здоровье двигательных систем — тик износа: такт до прогноза, после тепла и после прогноза.
/// Вход-снимок, выход-состояние, без эффектов.
/// </summary>
public static class F2ModuleDurability
{
    /// <summary>Допуск часов отказа: накопитель сравнивается с τ·(1 − 1e-12).</summary>
    public const double FailureClockTolerance = 1e-12;

    /// <summary>
    /// Depth of r below zero as a share of depth e, clamped to [0, 1]: r = −0.05, e = 0.2 gives
    /// 0.25; any r ≥ 0 gives 0; r ≤ −e gives 1.
    /// </summary>
    public static double EmergencyFraction(double r, double e) => Math.Max(0.0, Math.Min(1.0, -r / e));

    /// <summary>
    /// Usable only when Running and not thermally latched; PostTick refuses positive work on a
    /// module failing this unless stops are deferred.
    /// </summary>
    public static bool Available(F2ModuleWearStateV1 m) => m.Durability == F2DurabilityStatus.Running && m.ThermalLatch == F2ThermalLatch.None;

    /// <summary>
    /// Both band edges are inclusive.
    /// </summary>
    private static bool InRestartBand(F2ModuleDurabilityProfile p, double t) => t >= p.RestartColdK && t <= p.RestartHotK;

    /// <summary>
    /// Only 30 and 120 are accepted; any other rate is refused before any state is copied.
    /// </summary>
    private static void CheckHz(int tickHz)
    {
        if (tickHz != 30 && tickHz != 120)
        {
            throw new F2FlightRefusalException("INVALID_DURABILITY_STATE", "частота такта износа — 30 Гц (120 Гц только в чистых тестах)");
        }
    }

    /// <summary>
    /// Такт ДО прогноза: остывшая термозащита, повторная попытка с накопленным кулдауном.
    /// Не затрагивает износ и отказы по работе и не меняет переданный снимок.
    /// </summary>
    public static F2ModuleDurabilityStateV1 PreTick(F2ModuleDurabilityStateV1 state, F2DurabilityProfile profile, double t0, long tick, int tickHz = 30)
    {
        CheckHz(tickHz);
        // Refuses before copying, so the caller gets an exception rather than a partial result.
        if (double.IsNaN(t0) || double.IsInfinity(t0) || tick < 0)
        {
            throw new F2FlightRefusalException("INVALID_DURABILITY_STATE", "T₀ и номер такта обязаны быть конечными");
        }

        var n = state.Copy();
        // Cooldown length in ticks at this rate; it is used both for the thermal ready tick and
        // for the retry delay after a failed attempt.
        long cd = profile.CooldownTicks(tickHz);
        // The queued intents are read into a set and the queue is emptied at once, so every intent
        // is consumed this tick even when its module does not qualify to arm.
        var pending = new HashSet<string>(n.PendingRestart, StringComparer.Ordinal);
        n.PendingRestart = Array.Empty<string>();
        foreach (var m in n.Modules)
        {
            var p = profile.Module(m.ModuleId);
            // Arming is limited to non-vital, emergency-stopped modules; intents for any other
            // module are dropped silently.
            if (pending.Contains(m.ModuleId) && !p.IsVital && m.Durability == F2DurabilityStatus.EmergencyStopped)
            {
                m.RestartArmed = true;
            }

            // The thermal update runs before the arming check and the attempt, so a latch set at
            // this tick's T₀ blocks a restart in the same tick.
            UpdateThermal(m, p, t0, tick, cd);
            // An armed module that is latched or outside the restart band is disarmed and needs a
            // fresh intent.
            if (m.RestartArmed && (m.ThermalLatch != F2ThermalLatch.None || !InRestartBand(p, t0)))
            {
                m.RestartArmed = false;
            }

            // An attempt needs all of these: EmergencyStopped, armed, unlatched, T₀ inside the
            // band, and the cooldown reached.
            if (m.Durability != F2DurabilityStatus.EmergencyStopped || !m.RestartArmed || m.ThermalLatch != F2ThermalLatch.None || !InRestartBand(p, t0) || tick < m.NextAttemptTick)
            {
                continue;
            }

            // One draw from the module's own RNG state; the advanced state and the draw count are
            // written back, so the random sequence travels with the module.
            uint s = m.RngState;
            double u = F2DurabilityRng.Draw(ref s);
            m.RngState = s;
            m.RngDraws++;
            m.LastAttemptTick = tick;
            // Success chance falls with depth: R = −0.05 with depth 0.2 gives fraction 0.25, so a
            // draw below 0.75 restarts the module. At R ≤ −depth the threshold is 0.
            if (u < 1.0 - EmergencyFraction(m.R, p.EmergencyDepthFraction))
            {
                m.Durability = F2DurabilityStatus.Running;
                m.Cause = F2DurabilityCause.None;
                m.RestartArmed = false;
                m.LastAttemptResult = F2AttemptResult.Started;
            }
            else
            {
                m.LastAttemptResult = F2AttemptResult.Failed;
                // RestartArmed stays true after a failure, so the module retries on its own once
                // tick reaches tick + cooldown.
                m.NextAttemptTick = tick + cd;
            }
        }

        return n;
    }

    /// <summary>
    /// Sets a latch only when none is held, with Hot checked before Cold. It releases a latch only
    /// when the temperature is back in the restart band and ThermalReadyTick has passed. A new
    /// latch stops a non-vital Running module only if R is already negative; with R ≥ 0 the module
    /// is just latched. Release leaves Durability unchanged.
    /// </summary>
    private static void UpdateThermal(F2ModuleWearStateV1 m, F2ModuleDurabilityProfile p, double t0, long tick, long c)
    {
        if (m.ThermalLatch == F2ThermalLatch.None)
        {
            var hit = t0 >= p.CriticalHighK ? F2ThermalLatch.Hot : (t0 <= p.CriticalLowK ? F2ThermalLatch.Cold : F2ThermalLatch.None);
            if (hit != F2ThermalLatch.None)
            {
                m.ThermalLatch = hit;
                // The latch cannot release before c ticks have passed, even if the temperature
                // returns to the band sooner.
                m.ThermalReadyTick = tick + c;
                if (!p.IsVital && m.Durability == F2DurabilityStatus.Running && m.R < 0.0)
                {
                    m.Durability = F2DurabilityStatus.EmergencyStopped;
                    m.Cause = hit == F2ThermalLatch.Hot ? F2DurabilityCause.Overheat : F2DurabilityCause.Frozen;
                    m.NextAttemptTick = tick + c;
                }
            }
        }
        else if (InRestartBand(p, t0) && tick >= m.ThermalReadyTick)
        {
            // Clearing the latch does not restart anything; an emergency-stopped module still
            // needs an armed attempt in PreTick.
            m.ThermalLatch = F2ThermalLatch.None;
        }
    }

    /// <summary>
    /// Такт ПОСЛЕ тепла: термо-реакция по окончательной температуре, вычисленной тепловым узлом.
    /// RNG не расходуется, а решение берётся по номеру такта — wall-clock участия не имеет.
    /// </summary>
    internal static F2ModuleDurabilityStateV1 AfterThermalStep(F2ModuleDurabilityStateV1 state, F2DurabilityProfile profile, double temperatureK, long tick)
    {
        // Takes no rate argument and does no validation; it draws no random numbers and makes no
        // restart attempts.
        var n = state.Copy();
        foreach (var m in n.Modules)
        {
            var p = profile.Module(m.ModuleId);
            // The cooldown is always computed for 30 Hz here, whatever rate the other ticks use.
            UpdateThermal(m, p, temperatureK, tick, profile.CooldownTicks(30));
            if (m.RestartArmed && (m.ThermalLatch != F2ThermalLatch.None || !InRestartBand(p, temperatureK)))
            {
                m.RestartArmed = false;
            }
        }

        return n;
    }

    /// <summary>
    /// Такт ПОСЛЕ прогноза: износ по фактической работе, порог, первый
    /// отказ, затем отложенные повреждения. Работа недоступного модуля > 0 без отложенных
    /// остановок — отказ без эффектов.
    /// </summary>
    public static F2ModuleDurabilityStateV1 PostTick(F2ModuleDurabilityStateV1 state, F2DurabilityProfile profile, double t0, long tick, IReadOnlyDictionary<string, double> workJ, int tickHz = 30, bool deferredStops = false)
    {
        CheckHz(tickHz);
        // A null work map is refused as well, before any copy is made.
        if (double.IsNaN(t0) || double.IsInfinity(t0) || tick < 0 || workJ is null)
        {
            throw new F2FlightRefusalException("INVALID_DURABILITY_STATE", "T₀, номер такта и работа обязательны");
        }

        var n = state.Copy();
        // One tick's length in seconds, e.g. 1/30 ≈ 0.0333 s; it caps the equivalent-load time of
        // a single tick.
        double dt = 1.0 / tickHz;
        long c = profile.CooldownTicks(tickHz);
        // All entries are checked before any module changes. An id unknown to the profile, or a
        // negative or non-finite work value, refuses the whole tick. Modules missing from the map
        // count as zero work.
        foreach (var (id, w) in workJ)
        {
            if (!profile.Contains(id) || double.IsNaN(w) || double.IsInfinity(w) || w < 0.0)
            {
                throw new F2FlightRefusalException("INVALID_DURABILITY_STATE", $"работа модуля {id} обязана быть конечной и ≥ 0");
            }
        }

        foreach (var m in n.Modules)
        {
            var p = profile.Module(m.ModuleId);
            double w = workJ.TryGetValue(m.ModuleId, out var x) ? x : 0.0;
            // With deferredStops, work on a stopped or latched module is accepted and still wears
            // it.
            if (w > 0.0 && !Available(m) && !deferredStops)
            {
                throw new F2FlightRefusalException("DURABILITY_PROJECTION_MISMATCH", $"работа недоступного модуля {m.ModuleId}");
            }

            if (w <= 0.0)
            {
                continue;
            }

            // h := min(W/W_rated, Δt); износ и допуск — на решётке тика.
            double h = Math.Min(w / p.RatedW, dt);
            // Example: w = 20, RatedW = 1000, dt = 1/30 gives h = 0.02. With multiplier 1 and
            // WearPerEquivalentS = 0.01, R drops by 0.0002.
            double floor = p.EmergencyDepthFraction;
            double r0 = m.R, r1 = r0 - h * p.WearMultiplier(t0) * p.WearPerEquivalentS;
            m.OperationEquivalentS += h;
            // A vital module only loses R, clamped at −floor; its status never changes here.
            if (p.IsVital)
            {
                m.R = Math.Max(-floor, r1);
            }
            else if (r1 <= -floor)
            {
                // A non-vital module reaching −floor becomes Inoperable, with R pinned at −floor.
                Terminal(m, -floor, F2DurabilityCause.Wear);
            }
            else if (r0 >= 0.0 && r1 < 0.0)
            {
                // Crossing from R ≥ 0 to below zero stops the module once, resets the accumulator,
                // and schedules the first attempt one cooldown after the next tick.
                FirstFailure(m, r1, F2DurabilityCause.Wear, tick + 1 + c);
            }
            else
            {
                m.R = r1;
                if (r0 < 0.0)
                {
                    // Exposure counts equivalent full-load time h or the whole tick dt, depending
                    // on the profile's basis.
                    double e = profile.ExposureBasis == F2ExposureBasis.EquivalentFullLoad ? h : dt;
                    m.FailureAccumulatorS += e;
                    // The small relative tolerance lets accumulated sums like 30 × (1/30) fire at
                    // TauFailS = 1 despite rounding.
                    if (m.FailureAccumulatorS >= profile.TauFailS * (1.0 - 1e-12))
                    {
                        // Only one τ is subtracted and the remainder carries over, so at most one
                        // draw happens per tick.
                        m.FailureAccumulatorS = Math.Max(0.0, m.FailureAccumulatorS - profile.TauFailS);
                        uint s = m.RngState;
                        double u = F2DurabilityRng.Draw(ref s);
                        m.RngState = s;
                        m.RngDraws++;
                        // Stop chance equals the depth fraction, e.g. 0.25 at R = −0.05 with floor
                        // 0.2.
                        if (u < EmergencyFraction(r1, floor))
                        {
                            m.Durability = F2DurabilityStatus.EmergencyStopped;
                            m.Cause = F2DurabilityCause.Wear;
                            m.NextAttemptTick = tick + 1 + c;
                        }
                    }
                }
            }
        }

        // Damage is applied after wear, so it sees this tick's R and shares the same next-attempt
        // tick.
        ApplyDamage(n, profile, tick + 1 + c);

        return n;
    }

    /// <summary>
    /// Clears the restart arm; NextAttemptTick and the thermal latch are left as they were.
    /// </summary>
    private static void Terminal(F2ModuleWearStateV1 m, double floor, F2DurabilityCause cause)
    {
        m.R = floor;
        m.Durability = F2DurabilityStatus.Inoperable;
        m.Cause = cause;
        m.RestartArmed = false;
    }

    /// <summary>
    /// The accumulator is reset so exposure below zero starts counting from this crossing.
    /// </summary>
    private static void FirstFailure(F2ModuleWearStateV1 m, double r1, F2DurabilityCause cause, long nextAttempt)
    {
        m.R = r1;
        m.Durability = F2DurabilityStatus.EmergencyStopped;
        m.Cause = cause;
        m.FailureAccumulatorS = 0.0;
        m.NextAttemptTick = nextAttempt;
    }

    /// <summary>
    /// Entries apply in queue order and add up, so two queued 0.1 hits lower R by 0.2.
    /// </summary>
    private static void ApplyDamage(F2ModuleDurabilityStateV1 s, F2DurabilityProfile profile, long nextAttempt)
    {
        foreach (var d in s.PendingDamage)
        {
            // Assumes every queued id has a module in the state.
            var m = s.Module(d.ModuleId)!;
            var p = profile.Module(d.ModuleId);
            // floor is a positive depth; the limit compared against is −floor.
            double floor = p.EmergencyDepthFraction, r = m.R, r1 = r - d.DeltaR;
            if (p.IsVital)
            {
                m.R = Math.Max(-floor, r1);
            }
            else if (m.Durability != F2DurabilityStatus.Inoperable)
            {
                if (r1 <= -floor)
                {
                    Terminal(m, -floor, F2DurabilityCause.Damage);
                }
                else if (m.Durability == F2DurabilityStatus.Running && r >= 0.0 && r1 < 0.0)
                {
                    // A first failure needs a Running module that was at R ≥ 0; an
                    // emergency-stopped module just loses R.
                    FirstFailure(m, r1, F2DurabilityCause.Damage, nextAttempt);
                }
                else
                {
                    m.R = r1;
                }
            }
        }

        // The queue is emptied even for entries whose module was already Inoperable, where nothing
        // changed.
        s.PendingDamage = Array.Empty<F2PendingDamageV1>();
    }

    /// <summary>
    /// Проекция в состояние штурвала: каждый модуль ядра обязан быть в узле износа,
    /// снимок состоит из его состояния.
    /// </summary>
    public static GovernorStateV03 Project(F2ModuleDurabilityStateV1 state, GovernorStateV03 governor)
    {
        // Output covers only the governor's modules, ordered by id. Wear modules unknown to the
        // governor are ignored; a governor id missing from the wear state refuses the projection.
        var copy = GovernorSchemaV03.Copy(governor);
        copy.moduleStateById = governor.moduleStateById
            .OrderBy(x => x.id, StringComparer.Ordinal)
            .Select(g => Projected(state.Module(g.id) ?? throw new F2FlightRefusalException("DURABILITY_PROJECTION_MISMATCH", $"модуль ядра {g.id} отсутствует в узле износа")))
            .ToArray();

        return copy;
    }

    /// <summary>
    /// Crossing, exposure, cooldown and restart fields are always written as neutral values.
    /// Reasons are sorted ordinally, and since one latch is held at a time there are at most two.
    /// </summary>
    private static GovernorModuleStateV03 Projected(F2ModuleWearStateV1 m)
    {
        var reasons = new List<string>();
        if (m.ThermalLatch == F2ThermalLatch.Cold)
        {
            reasons.Add("critical-cold-stop");
        }

        if (m.ThermalLatch == F2ThermalLatch.Hot)
        {
            reasons.Add("critical-hot-stop");
        }

        if (m.Durability != F2DurabilityStatus.Running)
        {
            reasons.Add("durability-failure");
        }

        return new GovernorModuleStateV03
        {
            id = m.ModuleId,
            durabilityR = m.R,
            firstNegativeCrossing = false,
            emergencyExposureSeconds = 0.0,
            cooldownUntilTick = 0.0,
            restartAuthorized = false,
            durabilityStopped = m.Durability != F2DurabilityStatus.Running,
            thermalStopped = m.ThermalLatch != F2ThermalLatch.None,
            stopReasons = reasons.OrderBy(x => x, StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// Recomputes each module's projection and compares it exactly, including exact double equality
    /// on R. It returns false instead of refusing on a count or id mismatch.
    /// </summary>
    public static bool ProjectionMatches(F2ModuleDurabilityStateV1 state, GovernorStateV03 governor)
    {
        var list = governor.moduleStateById.OrderBy(x => x.id, StringComparer.Ordinal).ToArray();
        if (list.Length != state.Modules.Length)
        {
            return false;
        }

        foreach (var g in list)
        {
            var m = state.Module(g.id);
            if (m is null)
            {
                return false;
            }

            var p = Projected(m);
            if (g.durabilityR != p.durabilityR || g.firstNegativeCrossing || g.emergencyExposureSeconds != 0.0 || g.cooldownUntilTick != 0.0 || g.restartAuthorized || g.durabilityStopped != p.durabilityStopped || g.thermalStopped != p.thermalStopped || !g.stopReasons.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(p.stopReasons))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Ремонт до rTarget: при rTarget ≥ 0 не жизненно важный модуль становится Running, а
    /// накопитель отказа обнуляется; при rTarget выше порога неработоспособный модуль переходит
    /// в аварийный стоп. У жизненно важных модулей меняется только r.
    /// </summary>
    public static F2ModuleDurabilityStateV1 ApplyRepair(F2ModuleDurabilityStateV1 state, F2DurabilityProfile profile, string moduleId, double rTarget)
    {
        var n = state.Copy();
        var m = n.Module(moduleId) ?? throw new F2FlightRefusalException("INVALID_DURABILITY_STATE", $"неизвестный модуль {moduleId}");
        var p = profile.Module(moduleId);
        // The target may not lower R or exceed 1; NaN is refused explicitly.
        if (double.IsNaN(rTarget) || rTarget > 1.0 || rTarget < m.R)
        {
            throw new F2FlightRefusalException("INVALID_DURABILITY_STATE", "ремонт: r ≤ rTarget ≤ 1");
        }

        m.R = rTarget;
        if (p.IsVital)
        {
            return n;
        }

        // Reaching R ≥ 0 returns the module to Running, but the thermal latch is left in place, so
        // the module may still be unavailable.
        if (rTarget >= 0.0)
        {
            m.Durability = F2DurabilityStatus.Running;
            m.Cause = F2DurabilityCause.None;
            m.FailureAccumulatorS = 0.0;
            m.RestartArmed = false;
        }
        else if (rTarget > -p.EmergencyDepthFraction && m.Durability == F2DurabilityStatus.Inoperable)
        {
            // A negative target above −depth lifts an Inoperable module to EmergencyStopped; its
            // Cause and NextAttemptTick stay as they were.
            m.Durability = F2DurabilityStatus.EmergencyStopped;
        }

        return n;
    }

    /// <summary>Повреждение: ΔR &gt; 0 ставится в очередь и применяется в конце такта после прогноза.</summary>
    public static F2ModuleDurabilityStateV1 QueueDamage(F2ModuleDurabilityStateV1 state, F2DurabilityProfile profile, string moduleId, double deltaR)
    {
        // The id is checked against the profile, not the state's modules.
        if (!profile.Contains(moduleId) || double.IsNaN(deltaR) || double.IsInfinity(deltaR) || deltaR <= 0.0)
        {
            throw new F2FlightRefusalException("INVALID_DURABILITY_STATE", "повреждение: известный модуль и конечное ΔR > 0");
        }

        var n = state.Copy();
        // Repeated hits on one module are kept as separate entries, and each is applied.
        n.PendingDamage = n.PendingDamage.Concat([new F2PendingDamageV1 { ModuleId = moduleId, DeltaR = deltaR }]).ToArray();

        return n;
    }

    /// <summary>Намерение перезапуска: повтор номера отбрасывается, модуль ставится в очередь до следующего такта.</summary>
    public static F2RestartIntentResult SubmitRestart(F2ModuleDurabilityStateV1 state, F2DurabilityProfile profile, string moduleId, long sequence, out F2ModuleDurabilityStateV1 next, out F2NotRestartableReason reason)
    {
        // For a duplicate, the caller's state is returned unchanged with no copy.
        reason = F2NotRestartableReason.None;
        next = state;
        if (sequence <= state.IntentHighWater)
        {
            return F2RestartIntentResult.Duplicate;
        }

        var n = state.Copy();
        // The high-water mark advances even when the intent is refused below, so reusing that
        // sequence number later counts as a duplicate.
        n.IntentHighWater = sequence;
        next = n;
        // Refusal checks run in a fixed order: unknown, vital, inoperable, running; the first
        // match wins.
        var m = n.Module(moduleId);
        if (m is null)
        {
            reason = F2NotRestartableReason.UnknownModule;
        }
        else if (profile.Module(moduleId).IsVital)
        {
            reason = F2NotRestartableReason.Vital;
        }
        else if (m.Durability == F2DurabilityStatus.Inoperable)
        {
            reason = F2NotRestartableReason.Inoperable;
        }
        else if (m.Durability == F2DurabilityStatus.Running)
        {
            reason = F2NotRestartableReason.Running;
        }

        if (reason != F2NotRestartableReason.None)
        {
            return F2RestartIntentResult.NotRestartable;
        }

        // An intent for a module that is already armed or already queued is not queued twice.
        if (m!.RestartArmed || n.PendingRestart.Contains(moduleId))
        {
            return F2RestartIntentResult.AlreadyArmed;
        }

        // The queue is kept in ordinal order.
        n.PendingRestart = n.PendingRestart.Concat([moduleId]).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        return F2RestartIntentResult.Queued;
    }
}

/// <summary>
/// Mutable per-module wear record; the static class only ever changes copies of it.
/// </summary>
public sealed class F2ModuleWearStateV1
{
    public string ModuleId { get; set; } = null!;

    /// <summary>
    /// Remaining durability. Wear and damage lower it; below zero the module is in the failure
    /// band, and a non-vital module becomes Inoperable at −EmergencyDepthFraction.
    /// </summary>
    public double R { get; set; }

    public double OperationEquivalentS { get; set; }

    /// <summary>
    /// Exposure seconds collected while R is negative; each full TauFailS spent triggers one stop
    /// draw.
    /// </summary>
    public double FailureAccumulatorS { get; set; }

    public F2DurabilityStatus Durability { get; set; }

    public F2DurabilityCause Cause { get; set; }

    public F2ThermalLatch ThermalLatch { get; set; }

    /// <summary>
    /// Earliest tick at which a thermal latch may release.
    /// </summary>
    public long ThermalReadyTick { get; set; }

    /// <summary>
    /// Set by a consumed restart intent; cleared on success, terminal failure, repair, or leaving
    /// the band.
    /// </summary>
    public bool RestartArmed { get; set; }

    /// <summary>
    /// Earliest tick for the next restart attempt.
    /// </summary>
    public long NextAttemptTick { get; set; }

    public uint RngState { get; set; }

    /// <summary>
    /// Counts every draw from RngState, whether for a restart or for a failure.
    /// </summary>
    public long RngDraws { get; set; }

    public long LastAttemptTick { get; set; }

    public F2AttemptResult LastAttemptResult { get; set; }

    /// <summary>
    /// Shallow clone; every member is a value type, enum or string.
    /// </summary>
    public F2ModuleWearStateV1 Copy() => (F2ModuleWearStateV1)MemberwiseClone();
}

/// <summary>Отложенное повреждение модуля: применяется в конце такта после прогноза.</summary>
public sealed class F2PendingDamageV1
{
    public string ModuleId { get; set; } = null!;

    public double DeltaR { get; set; }

    public F2PendingDamageV1 Copy() => new() { ModuleId = ModuleId, DeltaR = DeltaR };
}
