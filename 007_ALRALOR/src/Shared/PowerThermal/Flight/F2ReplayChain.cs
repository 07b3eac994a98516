/*
 * Replays flight steps from a start state that must already be verified for the profile's governor
 * part. Step accepts only input whose State and Profile are the chain's current objects, runs
 * F2FlightStep.Step with the chain itself and moves current to the result's Next. Finish closes
 * the chain. It either returns the still-verified state, or it revalidates the governor state,
 * checks the durability node and its projection, and builds a new verified state.
 */
using System.Linq;

namespace ALRALOR.Shared.PowerThermal.Flight;

// F2 — перепрогон истории с нуля: каждый шаг — только от проверенного состояния,
// цепочка однонаправленная (завершённый прогон не открыть снова).
public sealed class F2ReplayChain
{
    private readonly F2FlightProfile profile;
    private F2FlightState current;
    /// <summary>
    /// Set by the first Finish call; afterwards both Step and Finish refuse.
    /// </summary>
    private bool finished;

    private F2ReplayChain(F2FlightProfile profile, F2FlightState start)
    {
        this.profile = profile;
        current = start;
    }

    public F2FlightState Current => current;
    public int Steps { get; private set; }

    public static F2ReplayChain Begin(F2FlightProfile profile, F2FlightState start)
    {
        if (profile == null || start == null || start.VerifiedFor(profile.GovernorUnsafe) == null)
            throw new F2FlightRefusalException("UNVERIFIED_REPLAY_START",
                "перепрогон начинается только от доказанного состояния");
        return new F2ReplayChain(profile, start);
    }

    public F2FlightStepResult Step(F2FlightStepInput input)
    {
        if (finished)
            throw new F2FlightRefusalException("REPLAY_FINISHED", "перепрогон уже завершён");
        // These are reference checks: an equal copy of the state or profile is refused, so each
        // step must use Current from the previous one.
        if (input == null || !ReferenceEquals(input.State, current) ||
            !ReferenceEquals(input.Profile, profile))
            throw new F2FlightRefusalException("REPLAY_STATE_MISMATCH",
                "шаг перепрогона — только от его текущего состояния и профиля");
        F2FlightStepResult result = F2FlightStep.Step(input, this);
        current = result.Next;
        // Reached only when the step returns, so a throwing step leaves current and Steps
        // unchanged.
        Steps++;
        return result;
    }

    /// <summary>Финальная свёрка: доказанное состояние возвращается как есть; иначе —
    /// свежая проверка ядра с равенством проекции узлу износа.</summary>
    public F2FlightState Finish()
    {
        if (finished)
            throw new F2FlightRefusalException("REPLAY_FINISHED", "перепрогон уже завершён");
        // Set before any check, so a Finish that throws still closes the chain.
        finished = true;
        GovernorProfileV03 finishProfile = profile.GovernorUnsafe;
        if (current.VerifiedFor(finishProfile) != null)
            return current;
        // Prefers a provisional governor the state holds for this chain, falling back to its
        // Governor.
        GovernorValidationResult<GovernorStateV03> revalidated =
            GovernorSchemaV03.ValidateStateTyped(
                current.ProvisionalFor(this) ?? current.Governor, finishProfile);
        if (!revalidated.ok)
            throw new F2FlightRefusalException("INVALID_STATE",
                "итог перепрогона: " + string.Join(";", revalidated.errors
                    .Select(x => x.path + ":" + x.code)));
        current.Durability.Validate(profile);
        if (!F2ModuleDurability.ProjectionMatches(current.Durability, revalidated.value))
            throw new F2FlightRefusalException("DURABILITY_PROJECTION_MISMATCH",
                "итог перепрогона: поля модулей ядра не совпадают с узлом износа");
        return new F2FlightState
        {
            ShipInstanceId = current.ShipInstanceId,
            Kinematics = current.Kinematics,
            MassKg = current.MassKg,
            InertiaKgm2 = current.InertiaKgm2,
            Adapter = current.Adapter,
            Durability = current.Durability,
        }.WithVerified(revalidated.value, finishProfile);
    }
}
