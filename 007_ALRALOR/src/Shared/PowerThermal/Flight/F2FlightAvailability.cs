using System;
using System.Collections.Generic;

namespace ALRALOR.Shared.PowerThermal.Flight;

using Math = System.Math;

/// <summary>Пробный dispatch доступности каналов F2: доля номинальной выдачи тика, которую ядро готово выдать
/// каждому каналу тяги.</summary>
public static class F2FlightAvailability
{
    /// <summary>Счётчики диагностики разовой нагрузки; контракт от силы записи не зависит.</summary>
    public static long ProbeCount;

    public static long JointFastPathCount;

    public static long KernelAllocatedBytes;

    /// <summary>Полная выдача пробного тика совпадает со знаменателем, если провал не выше этой абсолютной ёмкости
    /// (рационалы смоделированной ёмкости точно представимы в double; 1e-12 Дж — порог намного выше округления
    /// и намного ниже любой значимой доли реактора).</summary>
    private const double FullGrantTolerance = 1e-12;

    /// <summary>Запас в тактах номинальной тяги, ниже которого доступность считается отдельными пробами по каналам.</summary>
    private const double LowReserveTicks = 2.0;

    /// <summary>Массив семян привязан к потоку, но инициализируется лениво на нём же: потоку без измерений не нужен.</summary>
    [ThreadStatic]
    private static EnergyAmountV03[][] demandScratch;

    /// <summary>
    /// The cache is built once per profile instance and stored on it; two threads racing here may
    /// each build one, and whichever write lands last is kept, which is harmless since both derive
    /// from the same immutable profile.
    /// </summary>
    internal static ProfileProbeCache CacheOf(F2FlightProfile profile)
    {
        ProfileProbeCache value = profile.ProbeCache;
        if (value is null)
        {
            value = new ProfileProbeCache(profile);
            profile.ProbeCache = value;
        }

        return value;
    }

    /// <summary>Основная перегрузка без per-tick выделений: пользователь владеет буфером результата
    /// (ровно 4 доли в порядке J/Jr/Js/Ω). При дефиците или малом запасе каждый канал считается своей пробой;
    /// иначе сначала выполняется совместная проба с полным спросом, и каналы, получившие полную ёмкость,
    /// берут долю из неё без новой пробы.</summary>
    public static void Compute(F2FlightProfile profile, GovernorStateV03 governor, bool verified, F2AdapterStateV1 adapter, GovernorEnvironmentV03 environment, string requestedMode, IReadOnlyList<EnergyAmountV03> demandJ, bool deficitHint, double[] into)
    {
        // The four slots are fixed channel positions J, Jr, Js, Ω, so a shorter or longer buffer
        // would misalign results rather than merely truncate.
        if (into is null || into.Length != 4)
        {
            throw new ArgumentException("F2: буфер доступности — ровно 4 каналов", nameof(into));
        }

        var inputs = new ProbeInputs(profile, governor, verified, adapter, environment, requestedMode, demandJ);
        // A deficit or thin reserve means channels compete for the same energy, so a joint grant
        // cannot be reused per channel and every channel is probed with only its own demand at
        // full capacity.
        if (deficitHint || LowReserve(inputs))
        {
            ComputeByProbes(inputs, into, null, null);
            return;
        }

        // The joint probe asks every channel for its full capacity at once; if each still gets its
        // capacity, no channel was squeezed by the others.
        var joint = Probe(inputs, null, true, out var limits);
        var fullConfirmed = true;
        var cache = inputs.Cache;
        // Stops at the first channel short of capacity; the flag only feeds the fast-path counter,
        // the per-channel pass below makes its own decision for each channel.
        for (int index = 0; index < cache.Channels.Length && fullConfirmed; index += 1)
        {
            var channel = cache.Channels[index];
            if (channel is not null)
            {
                fullConfirmed = Granted(joint, channel.ModuleId) >= Capacity(limits, channel.ModuleId) - FullGrantTolerance;
            }
        }

        if (fullConfirmed)
        {
            JointFastPathCount += 1;
        }

        // The joint result is passed on even when not fully confirmed: channels that did reach
        // capacity reuse it and only the others are re-probed.
        ComputeByProbes(inputs, into, joint, limits);
    }

    /// <summary>Однократная совместимая сборка: спрос из словаря переводится в список, результат — новый массив из 4 долей.</summary>
    public static double[] Compute(F2FlightProfile profile, GovernorStateV03 governor, bool verified, F2AdapterStateV1 adapter, GovernorEnvironmentV03 environment, string requestedMode, IReadOnlyDictionary<string, double> demandJ, bool deficitHint = false)
    {
        var result = new double[4];
        Compute(profile, governor, verified, adapter, environment, requestedMode, ToList(demandJ), deficitHint, result);
        return result;
    }

    /// <summary>Эталонный прогон без короткого пути: отдельная проба на каждый канал.</summary>
    internal static double[] ComputeByProbes(F2FlightProfile profile, GovernorStateV03 governor, bool verified, F2AdapterStateV1 adapter, GovernorEnvironmentV03 environment, string requestedMode, IReadOnlyDictionary<string, double> demandJ)
    {
        var result = new double[4];
        ComputeByProbes(new ProbeInputs(profile, governor, verified, adapter, environment, requestedMode, ToList(demandJ)), result, null, null);
        return result;
    }

    /// <summary>
    /// A null dictionary yields a null list, which DemandOf treats as zero demand for every module.
    /// </summary>
    private static EnergyAmountV03[] ToList(IReadOnlyDictionary<string, double> demandJ)
    {
        if (demandJ is null)
        {
            return null;
        }

        var list = new EnergyAmountV03[demandJ.Count];
        int index = 0;
        foreach (var pair in demandJ)
        {
            list[index++] = new EnergyAmountV03 { id = pair.Key, energyJ = pair.Value };
        }

        return list;
    }

    /// <summary>Записывает доли каналов в переданный массив. Канал, получивший в совместной пробе полную ёмкость
    /// (или с нулевой ёмкостью), берёт долю из неё; остальные считаются отдельной пробой с полным спросом канала.</summary>
    private static void ComputeByProbes(in ProbeInputs inputs, double[] result, GovernorPropulsionGrantV03[] joint, GovernorPropulsionLimitV03[] limits)
    {
        var channels = inputs.Cache.Channels;
        for (int index = 0; index < channels.Length; index += 1)
        {
            var channel = channels[index];
            if (channel is null)
            {
                result[index] = 0.0;
                continue;
            }

            if (joint is not null)
            {
                double capacity = Capacity(limits, channel.ModuleId);
                // A channel with zero capacity cannot gain from a separate probe, so the joint
                // grant stands for it as well.
                if (capacity <= 0.0 || Granted(joint, channel.ModuleId) >= capacity - FullGrantTolerance)
                {
                    result[index] = Fraction(inputs.Cache, index, joint);
                    continue;
                }
            }

            // Separate probe: this channel demands its full capacity while the others keep their
            // requested demand capped at their own capacity.
            result[index] = Fraction(inputs.Cache, index, Probe(inputs, channel.ModuleId, false, out _));
        }
    }

    /// <summary>Фиксированный тест запаса: ресурса должно хватать на два такта номинального расхода каждого
    /// ресурсного канала, а электрического заряда — на два такта суммарного электрического расхода.</summary>
    private static bool LowReserve(in ProbeInputs inputs)
    {
        double electricalBurn = 0.0;
        var cache = inputs.Cache;
        for (int index = 0; index < cache.Channels.Length; index += 1)
        {
            var channel = cache.Channels[index];
            if (channel is null)
            {
                continue;
            }

            var module = cache.ModuleById[channel.ModuleId];
            double nominal = cache.NominalJ[index];
            electricalBurn += nominal * module.electricJPerJ.value;
            // The negated comparison also skips a NaN mass rate, not only zero or negative ones.
            if (module.resourceId is not null && !(module.massKgPerJ.value <= 0.0))
            {
                double resource = 0.0;
                // No break: if the resource id repeats, the last entry wins; a missing resource
                // leaves zero, which counts as low reserve.
                foreach (var entry in inputs.Governor.resourceMassKg)
                {
                    if (entry.id == module.resourceId)
                    {
                        resource = entry.massKg;
                    }
                }

                // Example: nominal 100 J per tick at 0.01 kg/J needs at least 2 × 100 × 0.01 = 2
                // kg of resource.
                if (resource < LowReserveTicks * nominal * module.massKgPerJ.value)
                {
                    return true;
                }
            }
        }

        // Channels with no electrical draw never trigger this test, because a zero total burn
        // short-circuits it.
        return electricalBurn > 0 && inputs.Governor.electricalChargeJ < LowReserveTicks * electricalBurn;
    }

    private static double Fraction(ProfileProbeCache cache, int channelIndex, GovernorPropulsionGrantV03[] grants)
    {
        double nominal = cache.NominalJ[channelIndex];
        // The negated test maps zero, negative and NaN nominal to a zero share; the result is
        // clamped to [0, 1] even if the grant exceeds nominal.
        return !(nominal > 0) ? 0.0 : Math.Max(0.0, Math.Min(1.0, Granted(grants, cache.Channels[channelIndex].ModuleId) / nominal));
    }

    private static double Granted(GovernorPropulsionGrantV03[] grants, string moduleId)
    {
        foreach (var entry in grants)
        {
            if (entry.moduleId == moduleId)
            {
                return entry.grantedJ;
            }
        }

        // Канал входит в вызов пробного тика, поэтому отсутствие выдачи — отказ контракта, а не норма.
        throw new InvalidOperationException($"F2: нет выдачи ядра для канала {moduleId}");
    }

    private static double Capacity(GovernorPropulsionLimitV03[] limits, string moduleId)
    {
        foreach (var limit in limits)
        {
            if (limit.moduleId == moduleId)
            {
                return limit.capacityJ;
            }
        }

        throw new InvalidOperationException($"F2: нет предела ядра для канала {moduleId}");
    }

    private static EnergyAmountV03[] Scratch(int length)
    {
        // Slots are indexed by array length, so the outer array must hold index length; it grows
        // to at least 16 to avoid frequent resizes for small channel counts.
        if (demandScratch is null || demandScratch.Length <= length)
        {
            Array.Resize(ref demandScratch, Math.Max(length + 1, 16));
        }

        // One reused buffer per length per thread; its contents are overwritten on every probe, so
        // callers must not keep the array past the dispatch call.
        var slot = demandScratch[length];
        if (slot is null)
        {
            slot = new EnergyAmountV03[length];
            for (int index = 0; index < length; index += 1)
            {
                slot[index] = new EnergyAmountV03();
            }

            demandScratch[length] = slot;
        }

        return slot;
    }

    /// <summary>Одна попытка пробного тика через закэшированные привязки.</summary>
    private static GovernorPropulsionGrantV03[] Probe(in ProbeInputs inputs, string fullChannelId, bool allFull, out GovernorPropulsionLimitV03[] limits)
    {
        ProbeCount += 1;
        var profile = inputs.Profile.GovernorUnsafe;
        // Measured per thread, so allocations by other threads are not attributed to the kernel.
        long before = GC.GetAllocatedBytesForCurrentThread();
        var tick = inputs.Verified
            ? GovernorKernelV03.BeginPropulsionTickTrusted(profile, inputs.Governor, inputs.RequestedMode, inputs.Requests, inputs.Environment, inputs.Cache.Ids, ProductionDispatchPolicyV03.Production, inputs.Adapter.ResourceCarryKg, GovernorProtectionPolicyV03.ExternalAvailability, null)
            : GovernorKernelV03.BeginPropulsionTick(new GovernorTickInputV03 { profile = profile, state = inputs.Governor, requestedMode = inputs.RequestedMode, requests = inputs.Requests, environment = inputs.Environment }, inputs.Cache.Ids, ProductionDispatchPolicyV03.Production, inputs.Adapter.ResourceCarryKg, GovernorProtectionPolicyV03.ExternalAvailability, null);
        limits = tick.Limits;
        var demand = Scratch(limits.Length);
        for (int index = 0; index < limits.Length; index += 1)
        {
            var limit = limits[index];
            // Demand above capacity is cut to capacity and negative demand is raised to zero
            // before dispatch.
            double capped = allFull || limit.moduleId == fullChannelId
                ? limit.capacityJ
                : Math.Min(inputs.DemandOf(limit.moduleId), limit.capacityJ);
            demand[index].id = limit.moduleId;
            demand[index].energyJ = Math.Max(0.0, capped);
        }

        var grants = tick.Dispatch(demand);
        KernelAllocatedBytes += GC.GetAllocatedBytesForCurrentThread() - before;
        return grants;
    }

    /// <summary>Внутренний входной порт для проверки эквивалентности горячего пути с произвольными выдачами.</summary>
    internal static GovernorPropulsionGrantV03[] ProbeGrants(F2FlightProfile profile, GovernorStateV03 governor, bool verified, F2AdapterStateV1 adapter, GovernorEnvironmentV03 environment, string requestedMode, IReadOnlyDictionary<string, double> demandJ, string fullChannelId, out GovernorPropulsionLimitV03[] limits)
    {
        var inputs = new ProbeInputs(profile, governor, verified, adapter, environment, requestedMode, ToList(demandJ));
        return Probe(inputs, fullChannelId, false, out limits);
    }

    /// <summary>Кэш привязок профиля для горячего пути: наборы запросов без латча генератора и с ним, каналы
    /// в порядке J → Jr → Js → Ω, номинальные выдачи тика (W×1/30) и словарь модулей.</summary>
    internal sealed class ProfileProbeCache
    {
        public readonly ModuleRequestV03[] RequestsUnlatched;

        public readonly ModuleRequestV03[] RequestsLatched;

        /// <summary>Идентификаторы для вызова пробного тика в порядке каналов JRSΩ с пропуском отсутствующих.</summary>
        public readonly string[] Ids;

        /// <summary>Каналы по фиксированным слотам JRSΩ; null означает, что движение по оси физически отсутствует.</summary>
        public readonly F2PropulsionChannel[] Channels;

        public readonly double[] NominalJ;

        /// <summary>Поиск модуля профиля по идентификатору.</summary>
        public readonly Dictionary<string, ModuleProfileV03> ModuleById;

        public ProfileProbeCache(F2FlightProfile profile)
        {
            RequestsUnlatched = F2FlightStep.Requests(profile, false);
            RequestsLatched = F2FlightStep.Requests(profile, true);
            Channels = new[] { profile.Forward, profile.Reverse, profile.Lateral, profile.Yaw };
            var ids = new List<string>(4);
            NominalJ = new double[4];
            for (int index = 0; index < Channels.Length; index += 1)
            {
                if (Channels[index] is not null)
                {
                    ids.Add(Channels[index].ModuleId);
                    // Nominal per-tick energy is rated power over one 1/30 s tick: 3000 W gives
                    // 100 J.
                    NominalJ[index] = Channels[index].RatedUsefulW * (1.0 / 30.0);
                }
            }

            Ids = ids.ToArray();
            // Ordinal lookup; a duplicate module id keeps the last module seen.
            ModuleById = new Dictionary<string, ModuleProfileV03>(StringComparer.Ordinal);
            foreach (var module in profile.GovernorUnsafe.modules)
            {
                ModuleById[module.id] = module;
            }
        }
    }

    private readonly struct ProbeInputs
    {
        public readonly F2FlightProfile Profile;

        public readonly ProfileProbeCache Cache;

        public readonly GovernorStateV03 Governor;

        public readonly bool Verified;

        public readonly F2AdapterStateV1 Adapter;

        public readonly GovernorEnvironmentV03 Environment;

        public readonly string RequestedMode;

        public readonly IReadOnlyList<EnergyAmountV03> DemandJ;

        public readonly ModuleRequestV03[] Requests;

        public ProbeInputs(F2FlightProfile profile, GovernorStateV03 governor, bool verified, F2AdapterStateV1 adapter, GovernorEnvironmentV03 environment, string requestedMode, IReadOnlyList<EnergyAmountV03> demandJ)
        {
            Profile = profile;
            Governor = governor;
            Verified = verified;
            Adapter = adapter;
            Environment = environment;
            RequestedMode = requestedMode;
            DemandJ = demandJ;
            Cache = CacheOf(profile);
            // The latch state decides which prebuilt request set this tick uses, so it must be
            // evaluated per call rather than cached.
            bool latched = F2FlightStep.NextGeneratorLatch(profile, adapter.GeneratorLatched, governor);
            Requests = latched ? Cache.RequestsLatched : Cache.RequestsUnlatched;
        }

        public double DemandOf(string moduleId)
        {
            if (DemandJ is null)
            {
                return 0.0;
            }

            for (int index = 0; index < DemandJ.Count; index += 1)
            {
                if (DemandJ[index].id == moduleId)
                {
                    return DemandJ[index].energyJ;
                }
            }

            return 0.0;
        }
    }
}
