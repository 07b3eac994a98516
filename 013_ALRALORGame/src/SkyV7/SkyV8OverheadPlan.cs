/*
 * Turns a march plan into harness commands. Steps are first filtered by scope, then each KGAS and
 * KGAL step is rewritten according to the control mode: zeroed, replaced by a KCOPY, or flagged
 * for binding only. Direct supplies the whole-region plan.
 */
namespace ALRALOR.Game.SkyV7 {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>Validated harness-only controls for overhead attribution.</summary>
    public static class SkyV8OverheadPlan {
        public static SkyV8MarchStep[] Direct(int galaxies) =>
            SkyV8MarchPlan.WholeRegions(galaxies);

        public static Command[] Select(
            SkyV8MarchStep[] plan, string scope, string mode
        ) {
            var knownScopes = new[] { "all", "gas", "gal", "ancillary" };
            var knownModes = new[] { "real", "zero", "copy", "copy-fixed", "bindings" };
            if (!knownScopes.Contains(scope)) throw new ArgumentException("Unknown scope");
            if (!knownModes.Contains(mode)) throw new ArgumentException("Unknown control");
            var result = new List<Command>();
            foreach (var source in plan) {
                // The prefix tests count pack steps as gas or galaxy passes. The ancillary scope
                // keeps every other pass, such as BG, COMPOSE and ATT.
                var gasPass = source.Pass == "GAS" ||
                              source.Pass.StartsWith("KGAS");
                var galaxyPass = source.Pass == "GAL" ||
                                 source.Pass.StartsWith("KGAL");
                if ((scope == "gas" && !gasPass) ||
                    (scope == "gal" && !galaxyPass) ||
                    (scope == "ancillary" && (gasPass || galaxyPass)))
                    continue;
                var step = source;
                // Only KGAS and KGAL count as primitives, so pack and whole-region steps pass
                // through unchanged in every mode.
                var primitive = step.Pass == "KGAS" || step.Pass == "KGAL";
                var targets = primitive && (mode == "copy" || mode == "copy-fixed");
                // The zero control keeps the step but sets its chunk length to 0.
                if (primitive && mode == "zero") step.Count = 0;
                if (targets) {
                    // The reset flag is cleared so that copied steps do not reset targets.
                    step.Pass = "KCOPY";
                    step.Reset = false;
                }
                result.Add(new Command {
                    Step = step,
                    BindingOnly = primitive && mode == "bindings",
                    FixedTargets = primitive && mode == "copy-fixed"
                });
            }
            return result.ToArray();
        }
        public struct Command {
            public SkyV8MarchStep Step;
            public bool BindingOnly;
            public bool FixedTargets;
        }
    }
}
