/*
 * Advances per-episode state that decides whether the plain-sky exit is admitted while gate
 * preparation waits for the sky, and whether a one-time notification fires. When preparation is
 * inactive, the default state is returned. A new preparation episode resets the state. Full
 * readiness returns the state unchanged.
 */
using ALRALOR.Network.World;

namespace ALRALOR.Game
{
    /// <summary>
    /// Clock-only full-services exception. The timer does not consume simulation,
    /// transforms, prediction, interpolation, or the plain-sky budget.
    /// </summary>
    public static class GatePlainSkyExit
    {
        public const float CriticalSeconds = 60f;

        public static GatePlainSkyExitState Step(
            GatePlainSkyExitState state,
            GatePreparationState preparation,
            float now,
            float yellowSince,
            bool fullReady,
            bool plainAdmitted,
            bool failed,
            bool arrived,
            out bool admit,
            out bool notify)
        {
            admit = false;
            notify = false;
            if (!preparation.IsActive) return default;
            if (state.Episode != preparation.Episode)
            {
                state = new GatePlainSkyExitState { Episode = preparation.Episode };
            }
            if (fullReady) return state;

            if (preparation.Phase == GatePreparationPhase.AwaitingSky && !plainAdmitted)
            {
                // Admission comes either from failure, or from arrival once the yellow period has
                // lasted 60 seconds (yellowSince 10, now 70 admits). A non-finite time never
                // admits by waiting.
                admit = failed || (arrived && float.IsFinite(yellowSince) && float.IsFinite(now) &&
                    now - yellowSince >= CriticalSeconds);
            }
            // Notified limits notify to one signal per episode, even when admission holds on later
            // steps.
            if ((admit || plainAdmitted) && !state.Notified)
            {
                notify = true;
                state.Notified = true;
            }
            return state;
        }
    }
}
