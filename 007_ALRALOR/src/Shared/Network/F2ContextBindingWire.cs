using System.Security.Cryptography;
using Google.Protobuf;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Network;

/* Результат провода: блок привязки и дескриптор описания профиля. */
public sealed class F2ContextBindingWireResult
{
    public F2ContextBindingProto Binding { get; }
    public F2ShipDescriptorPackage Descriptor { get; }

    public F2ContextBindingWireResult(F2ContextBindingProto binding, F2ShipDescriptorPackage descriptor)
    {
        Binding = binding;
        Descriptor = descriptor;
    }
}

/* Провод привязки профильного контекста: чистые функции без состояния. */
public static class F2ContextBindingWire
{
    /* Привязка и дескриптор описания для сущности. currentTick проверяется SimulationTickRange.RequireWorld;
     * без среды питания/тепла у сущности или без источника описаний результат — null. */
    public static F2ContextBindingWireResult? Build(GameEntity entity, F2GameAdapterOptions options, ulong currentTick)
    {
        // The tick is validated first, so an invalid tick throws even for entities that would
        // return null.
        SimulationTickRange.RequireWorld(currentTick);
        if (!entity.hasPowerThermalRuntime || options?.PackageSource is null)
            return null;
        var runtime = entity.powerThermalRuntime;
        var profile = runtime.Store.Profile(runtime.Key);
        // Resolve throws F2AdmissionRefusedException instead of returning null when the descriptor
        // is missing, mismatched or has an unsupported use.
        var (descriptor, wireUse) = Resolve(options, profile);
        var binding = new F2ContextBindingProto
        {
            ProfileId = profile.ProfileId,
            ProfileRevision = profile.Revision,
            DescriptorSha256 = ByteString.CopyFrom(descriptor.Sha256.AsSpan()),
            Use = wireUse,
            InitialFlight = F2FlightWire.Schedule(runtime.Store.FlightSchedule(runtime.Key, currentTick)),
            InitialBaseTick = currentTick,
            IntentHighWater = checked((ulong)runtime.Store.IntentHighWater(runtime.Key)),
        };
        return new(binding, descriptor);
    }

    // Проверяет, что у профиля есть подходящее описание; иначе — отказ.
    public static void EnsureDescriptor(F2ShipRuntimeStore store, F2RuntimeKey key, F2GameAdapterOptions options)
    {
        // A missing source or unknown key passes silently; only Resolve can refuse.
        if (options?.PackageSource is null || !store.Contains(key))
            return;
        // The result is discarded. The call is made only for the exceptions Resolve throws.
        Resolve(options, store.Profile(key));
    }

    // Источник должен вернуть описание именно этого профиля и ревизии с допустимым для провода разрешением.
    static (F2ShipDescriptorPackage descriptor, F2ProfileUseProto wireUse) Resolve(
        F2GameAdapterOptions options, F2FlightProfile profile)
    {
        var descriptor = options.PackageSource(profile) ?? throw new F2AdmissionRefusedException(
            "F2: у профиля " + profile.ProfileId + "@" + profile.Revision + " нет описания — контекст не публикуется", default);
        // Both id and revision must match; a descriptor for another revision of the same profile
        // is refused.
        if (descriptor.ProfileId != profile.ProfileId || descriptor.Revision != profile.Revision)
            throw new F2AdmissionRefusedException("F2: описание " + descriptor.ProfileId + "@" + descriptor.Revision
                + " не того профиля " + profile.ProfileId + "@" + profile.Revision, default);
        // Only Qualification and Runtime have wire values. Any other use refuses publication.
        var wireUse = descriptor.Use switch
        {
            F2ProfileUse.Qualification => F2ProfileUseProto.F2ProfileUseQualification,
            F2ProfileUse.Runtime => F2ProfileUseProto.F2ProfileUseRuntime,
            _ => throw new F2AdmissionRefusedException("F2: разрешение описания " + descriptor.Use + " не для провода", default),
        };
        return (descriptor, wireUse);
    }
}

// Блоки только для владельца: расписание полёта и показания.
public sealed class F2OwnerBlocks
{
    public F2FlightScheduleProto? Flight { get; init; }
    public F2ShipReadoutProto? Readout { get; init; }
}
