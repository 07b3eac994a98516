/*
 * Decides on each tick whether to emit a field checkpoint, building it with
 * FieldCheckpointWire.Build. Start must be called before TryBuild can succeed.
 */
using ALRALOR.Shared.Fields;

namespace ALRALOR.Shared.Proto;

/// <summary>
/// Строит контрольную точку подвижных полей не чаще раза в 30 тиков. Если в окружении нет подвижных полей,
/// контрольная точка не строится.
/// </summary>
public sealed class DynamicFieldCheckpointSchedule
{
    public const ulong PeriodTicks = 30UL;
    private readonly SectorEnvironmentRuntime runtime;
    private readonly SimulationTimeBinding binding;
    private readonly bool moving;
    private ulong last;
    private bool started;

    public DynamicFieldCheckpointSchedule(SectorEnvironmentRuntime runtime,
        SimulationTimeBinding binding)
    {
        this.runtime = runtime;
        this.binding = binding;
        var evaluator = new CanonicalFieldEvaluator(runtime.CanonicalBytes, runtime.Sha256);
        // moving becomes true if any field moves, and it is computed only once for the runtime.
        for (int i = 0; i < evaluator.Count; i++)
            moving |= evaluator.IsMoving(i);
    }

    public void Start(ulong initialTick)
    {
        SimulationTickRange.RequireWorld(initialTick);
        last = initialTick;
        started = true;
    }

    public bool TryBuild(ControlContextProto context, ulong tick, out ServerMessageProto message)
    {
        SimulationTickRange.RequireWorld(tick);
        message = null;
        // Example: after Start(100), tick 129 gives 29 < 30 and returns false, while tick 130
        // builds and sets last to 130. A tick below last returns false before the unsigned
        // subtraction could wrap.
        if (!started || !moving || tick < last || tick - last < PeriodTicks) return false;
        message = FieldCheckpointWire.Build(context, runtime, binding, tick);
        last = tick;
        return true;
    }
}
