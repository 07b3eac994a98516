using System;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// Writes the launch-guard decision line at most once per latch instance.
    /// A zero storage status does not count as an observation.
    /// </summary>
    public sealed class SkyV7LaunchGuardDecisionLatch
    {
        // Public read-only contract for tests and callers.
        public bool Reported { get; private set; }

        /// <param name="status">storage status: &lt;0 failure/throw, 0 none, &gt;0 decision to report.</param>
        /// <param name="cause">why the decision was refused</param>
        /// <param name="diagnostic">Receiver of the decision line.</param>
        public void Observe(int status, Func<SkyV7LaunchGuardCause> cause, Func<double> blockedUntilUtc, Func<bool> capable, Func<bool> choiceRequired, Action<string> diagnostic)
        {
            // Zero never sets Reported, so a later non-zero status on the same latch still
            // produces the one decision line; only the first non-zero status is reported.
            if (Reported || status == 0) return;
            Reported = true;
            // The delegates are passed inside a lambda, so cause and the other values are only
            // evaluated when EmitDecision invokes it.
            SkyV7LaunchGuard.EmitDecision(diagnostic, () => SkyV7LaunchGuard.DecisionLine(status < 0, cause(), blockedUntilUtc(), capable(), choiceRequired()));
        }
    }
}
