using System;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Network;

/// <summary>Примитивный мост к чистому ядру: конверт составляет владелец, байты дескриптора считает сервер.</summary>
public static class F2RestartWire
{
	// Неизменный стабильный код отказа до ввода ядра; отсутствие runtime означает, что F2 ещё не запущен.
	public const string F2Disabled = "F2Disabled";

	/// <summary>Сервер обязан передать и байты дескриптора, и чистый пакет, проверенный тем же хэшем.</summary>
	public static F2RestartResultProto Submit(GameEntity entity, ControlContextProto envelope, ControlContextProto current, F2RestartIntentProto body, F2ShipDescriptorPackage descriptor)
	{
		// The ship, module and sequence are echoed from the request so the owner can match the
		// reply even on refusal.
		var result = new F2RestartResultProto { ShipInstanceId = envelope.ShipInstanceId, ModuleIndex = body.ModuleIndex, Sequence = body.Sequence };
		// Both a missing runtime and a missing descriptor return the fixed disabled code before
		// any store access.
		if (entity == null || !entity.hasPowerThermalRuntime || descriptor == null) { result.Code = F2Disabled; return result; }
		var store = entity.powerThermalRuntime.Store;
		// Логический ключ строится из текущего контекста, а не из самого объекта: пересозданный
		// объект того же корабля обязан увидеть одно и то же high-water.
		var key = new F2RuntimeKey(current.SessionGeneration, current.ShipInstanceId);
		// Ядро принимает Int64, поэтому значения вне этого диапазона явно отклоняются.
		if (body.Sequence > long.MaxValue || envelope.Version > long.MaxValue || current.Version > long.MaxValue) { result.Code = "StaleContext"; return result; }
		// The descriptor hash is checked before the module index, so an index is only read against
		// the descriptor the owner actually holds.
		if (!descriptor.ShaEquals(body.DescriptorSha256.Span))
			return Refuse(result, store, key, F2NotRestartableReason.StaleDescriptor);
		if (body.ModuleIndex >= descriptor.ModuleIds.Length)
			return Refuse(result, store, key, F2NotRestartableReason.UnknownModule);
		var intent = new F2ModuleRestartIntent {
			SessionGeneration = envelope.SessionGeneration,
			ControlVersion = unchecked((long)envelope.Version),
			ShipInstanceId = envelope.ShipInstanceId,
			ModuleId = descriptor.ModuleIds[body.ModuleIndex],
			Sequence = unchecked((long)body.Sequence)
		};
		// Version and sequence were bounded above, so these unchecked casts cannot turn negative.
		var code = store.SubmitRestart(intent, key, unchecked((long)current.Version), out var reason);
		result.Code = code.ToString();
		if (code == F2RestartIntentResult.NotRestartable) result.Reason = reason.ToString();
		// The reply always carries the current high-water, letting the owner resync its sequence
		// after any outcome.
		result.IntentHighWater = HighWater(store, key);
		return result;
	}

	private static F2RestartResultProto Refuse(F2RestartResultProto result, F2ShipRuntimeStore store, F2RuntimeKey key, F2NotRestartableReason reason)
	{
		result.Code = "NotRestartable";
		result.Reason = reason.ToString();
		result.IntentHighWater = HighWater(store, key);
		return result;
	}

	private static ulong HighWater(F2ShipRuntimeStore store, F2RuntimeKey key)
        => store.Contains(key) ? checked((ulong)store.IntentHighWater(key)) : 0;
}
