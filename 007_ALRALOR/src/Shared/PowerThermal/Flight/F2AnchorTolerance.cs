/*
 * Checks a predicted flight state against an owner anchor field by field and reports the first
 * field that fails, the kind of match and the largest tolerance ratio seen. Compare checks its
 * three inputs, then sends one shared Cmp accumulator through the kinematics, mass, inertia and
 * ship id, and then the governor, adapter and durability sections of the anchor node. Once Cmp
 * records a discrete mismatch or an out-of-tolerance value, every later check does nothing, so the
 * order of calls decides which field is reported. Discrete values must match exactly. Floating
 * values are judged against a scale built from the anchor and previous magnitudes, and predicted
 * values stand in when previous data is missing.
 */
using System;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.PowerThermal.Flight
{
    using Math = System.Math;
    /// <summary>The closed F2 anchor-check comparison rule (LAYER-MATH M-19):
    /// discrete values compare exactly; floating values must agree within the
    /// given number of float32 ulps, scaled by the anchor and previous magnitudes,
    /// once their difference exceeds the leaf's absolute floor. Non-finite numbers
    /// never pass.</summary>
    public static class F2AnchorTolerance
    {
        /// <summary>LAYER-MATH Row 23 named occurrence-scoped constant.</summary>
        public const double ParityUlps = 4.0;

        /// <summary>float32 legal-state comparison epsilon:
        /// FLOAT32_EPSILON_F32_UNIT = Math.Pow(2, -23).</summary>
        public const double Float32Epsilon = 1.1920928955078125e-07;

        /// <summary>Governor leaf floors (F2-REPAIR-L1-03 D3).</summary>
        public static readonly double MassFloorKg =
            GovernorTolerancesV03.Conservation(0.0, true);
        /// <summary>
        /// Computed once when the type initializes, by the same call as the mass floor but with the
        /// flag cleared. It is the absolute floor for every energy, enthalpy and charge comparison
        /// below.
        /// </summary>
        public static readonly double EnergyFloorJ =
            GovernorTolerancesV03.Conservation(0.0, false);

        /// <summary>
        /// Uses the default parity tolerance of 4 float32 ulps.
        /// </summary>
        public static F2AnchorMatch Compare(
            F2OwnerAnchor anchor,
            F2FlightState predicted,
            F2FlightState previous)
        {
            return Compare(anchor, predicted, previous, ParityUlps);
        }

        /// <param name="ulps">LAYER-MATH Row 23 named occurrence-scoped constant
        /// supplied at the check occurrence (EAS 4.3.3.5.3).</param>
        public static F2AnchorMatch Compare(
            F2OwnerAnchor anchor,
            F2FlightState predicted,
            F2FlightState previous,
            double ulps)
        {
            if (anchor == null) throw new ArgumentNullException(nameof(anchor));
            if (predicted == null) throw new ArgumentNullException(nameof(predicted));
            if (previous == null) throw new ArgumentNullException(nameof(previous));

            // A single accumulator gathers every section's result, so the first failure anywhere
            // blocks all the checks after it.
            var total = new Cmp(ulps);

            // Kinematics runs first, so a kinematic failure is reported ahead of any mass,
            // governor, adapter or durability failure.
            Kinematics(total, anchor.Kinematics, predicted.Kinematics, previous.Kinematics);

            // A zero floor means any difference that is not bit-identical is judged only by the
            // ulp ratio. Example: anchor 1000 kg and previous 1000 kg give a scale of 2000, so one
            // ulp is about 2.384e-4 kg. A difference of 5e-4 gives a ratio of about 2.10 and
            // passes as within tolerance. A difference of 1e-3 gives about 4.19 and fails.
            total.F("massKg", anchor.MassKg, predicted.MassKg, previous.MassKg, 0.0);
            total.F("inertiaKgm2", anchor.InertiaKgm2, predicted.InertiaKgm2,
                previous.InertiaKgm2, 0.0);
            total.X("shipInstanceId",
                anchor.ShipInstanceId == predicted.ShipInstanceId);

            // The anchor's governor, adapter and durability states sit under its node, while the
            // predicted and previous states supply them directly.
            var node = anchor.Node;
            Governor(total, node.Governor, predicted.PeekGovernor, previous.PeekGovernor);
            Adapter(total, node.Adapter, predicted.Adapter, previous.Adapter);
            Durability(total, node.Durability, predicted.Durability, previous.Durability);

            return total.Result();
        }

        /// <summary>
        /// Throughout this file a is the anchor, b is the predicted state and p is the previous
        /// state; p only feeds the tolerance scale.
        /// </summary>
        private static void Kinematics(
            Cmp c,
            in ShipKinematicState a,
            in ShipKinematicState b,
            in ShipKinematicState p)
        {
            c.F("position.x", a.Position.X, b.Position.X, p.Position.X, 0.0);
            c.F("position.y", a.Position.Y, b.Position.Y, p.Position.Y, 0.0);
            c.F("rotation", a.Rotation, b.Rotation, p.Rotation, 0.0);
            c.F("linearMomentum.x", a.LinearMomentum.X, b.LinearMomentum.X, p.LinearMomentum.X, 0.0);
            c.F("linearMomentum.y", a.LinearMomentum.Y, b.LinearMomentum.Y, p.LinearMomentum.Y, 0.0);
            c.F("angularMomentum", a.AngularMomentum, b.AngularMomentum, p.AngularMomentum, 0.0);
            c.F("linearVelocity.x", a.LinearVelocity.X, b.LinearVelocity.X, p.LinearVelocity.X, 0.0);
            c.F("linearVelocity.y", a.LinearVelocity.Y, b.LinearVelocity.Y, p.LinearVelocity.Y, 0.0);
            c.F("angularVelocity", a.AngularVelocity, b.AngularVelocity, p.AngularVelocity, 0.0);
            // Turn direction is compared after normalization, so two raw values that normalize to
            // the same direction count as equal.
            c.X("turnDir",
                YawControlLaw.NormalizeTurnDir(a.TurnDir) == YawControlLaw.NormalizeTurnDir(b.TurnDir));
        }

        private static void Governor(
            Cmp c,
            GovernorStateV03 a,
            GovernorStateV03 b,
            GovernorStateV03 p)
        {
            // A missing section matches only when both the anchor and the predicted state lack it.
            if (a == null || b == null)
            {
                c.X("governor", a == null && b == null);
                return;
            }
            // Without a previous governor, the predicted governor supplies the magnitudes for the
            // tolerance scale.
            if (p == null) p = b;

            c.X("governor.version",
                a.version == b.version && a.governorVersion == b.governorVersion);
            c.X("governor.profile",
                a.profileId == b.profileId && a.profileRevision == b.profileRevision);
            // N converts both values to double and requires identical bits, so no tolerance
            // applies to the tick index.
            c.N("governor.tickIndex", a.tickIndex, b.tickIndex);
            c.X("governor.mode",
                a.effectiveMode == b.effectiveMode &&
                    a.requestedMode == b.requestedMode &&
                    a.previousTransitionDirection == b.previousTransitionDirection);
            // Whether each quiet temperature is present must agree; the values themselves are
            // compared only when both sides have them.
            c.X("governor.quietTemperatures",
                a.quietEntryTemperatureK.HasValue == b.quietEntryTemperatureK.HasValue &&
                    a.quietHoldTemperatureK.HasValue == b.quietHoldTemperatureK.HasValue);
            if (a.quietEntryTemperatureK.HasValue && b.quietEntryTemperatureK.HasValue)
            {
                c.F("governor.quietEntryTemperatureK",
                    a.quietEntryTemperatureK.Value,
                    b.quietEntryTemperatureK.Value,
                    p.quietEntryTemperatureK ?? b.quietEntryTemperatureK.Value,
                    0.0);
            }

            if (a.quietHoldTemperatureK.HasValue && b.quietHoldTemperatureK.HasValue)
            {
                c.F("governor.quietHoldTemperatureK",
                    a.quietHoldTemperatureK.Value,
                    b.quietHoldTemperatureK.Value,
                    p.quietHoldTemperatureK ?? b.quietHoldTemperatureK.Value,
                    0.0);
            }
            // The latches match when both are null, or when both exist and both flags are equal.
            c.X("governor.modeLatches",
                a.modeLatches == null
                    ? b.modeLatches == null
                    : b.modeLatches != null &&
                        a.modeLatches.shipColdProtection == b.modeLatches.shipColdProtection &&
                        a.modeLatches.quietColdCooling == b.modeLatches.quietColdCooling);
            // Items compares arrays position by position and requires the same id at each index,
            // so entries in a different order count as a discrete mismatch.
            Items(
                c,
                "governor.stageLatches",
                a.stageLatches,
                b.stageLatches,
                p.stageLatches,
                x => x.id,
                (k, x, y, q) =>
                {
                    k.X("governor.stageLatches.active", x.active == y.active);
                });
            Items(
                c,
                "governor.bankLatches",
                a.bankLatches,
                b.bankLatches,
                p.bankLatches,
                x => x.id,
                (k, x, y, q) =>
                {
                    k.X("governor.bankLatches.direction", x.direction == y.direction);
                });
            // Same compares the id lists in order and with ordinal case-sensitive equality.
            c.X("governor.selectedStageIds", Same(a.selectedStageIds, b.selectedStageIds));
            Items(
                c,
                "governor.surfaceDeploymentById",
                a.surfaceDeploymentById,
                b.surfaceDeploymentById,
                p.surfaceDeploymentById,
                x => x.id,
                (k, x, y, q) =>
                {
                    k.X("governor.surfaceDeploymentById.deployed", x.deployed == y.deployed);
                });
            c.F("governor.shipEnergyJ",
                a.shipEnergyJ, b.shipEnergyJ, p.shipEnergyJ, EnergyFloorJ);
            // The remainder is scaled by the anchor and previous total ship energy rather than by
            // its own size. Example: 1e6 J each gives a scale of 2e6 and one ulp of about 0.238 J.
            // A remainder difference above the energy floor then fails once it exceeds about 0.954
            // J.
            c.FScaled("governor.shipEnergyRemainderJ",
                a.shipEnergyRemainderJ, b.shipEnergyRemainderJ,
                Math.Abs(a.shipEnergyJ) + Math.Abs(p.shipEnergyJ), EnergyFloorJ);
            Items(
                c,
                "governor.bufferEnergyJByBank",
                a.bufferEnergyJByBank,
                b.bufferEnergyJByBank,
                p.bufferEnergyJByBank,
                x => x.id,
                (k, x, y, q) =>
                {
                    k.F("governor.bufferEnergyJByBank.energyJ",
                        x.energyJ, y.energyJ, q.energyJ, EnergyFloorJ);
                });
            Items(
                c,
                "governor.waterEnthalpyJByTank",
                a.waterEnthalpyJByTank,
                b.waterEnthalpyJByTank,
                p.waterEnthalpyJByTank,
                x => x.id,
                (k, x, y, q) =>
                {
                    k.X("governor.waterEnthalpyJByTank.phase", x.phase == y.phase);
                    k.F("governor.waterEnthalpyJByTank.enthalpyJ",
                        x.enthalpyJ, y.enthalpyJ, q.enthalpyJ, EnergyFloorJ);
                });
            c.F("governor.electricalChargeJ",
                a.electricalChargeJ, b.electricalChargeJ, p.electricalChargeJ, EnergyFloorJ);
            Items(
                c,
                "governor.resourceMassKg",
                a.resourceMassKg,
                b.resourceMassKg,
                p.resourceMassKg,
                x => x.id,
                (k, x, y, q) =>
                {
                    k.F("governor.resourceMassKg.massKg", x.massKg, y.massKg, q.massKg, MassFloorKg);
                });
            Items(
                c,
                "governor.moduleStateById",
                a.moduleStateById,
                b.moduleStateById,
                p.moduleStateById,
                x => x.id,
                (k, x, y, q) =>
                {
                    k.F("governor.moduleStateById.durabilityR",
                        x.durabilityR, y.durabilityR, q.durabilityR, 0.0);
                    k.F("governor.moduleStateById.emergencyExposureSeconds",
                        x.emergencyExposureSeconds, y.emergencyExposureSeconds,
                        q.emergencyExposureSeconds, 0.0);
                    k.N("governor.moduleStateById.cooldownUntilTick",
                        x.cooldownUntilTick, y.cooldownUntilTick);
                    k.X("governor.moduleStateById.flags",
                        x.firstNegativeCrossing == y.firstNegativeCrossing &&
                            x.restartAuthorized == y.restartAuthorized &&
                            x.durabilityStopped == y.durabilityStopped &&
                            x.thermalStopped == y.thermalStopped &&
                            Same(x.stopReasons, y.stopReasons));
                });

            // Failure checks follow the same rule: both null matches, one null is a discrete
            // mismatch, and a missing previous falls back to predicted.
            if (a.failureChecks == null || b.failureChecks == null)
            {
                c.X("governor.failureChecks", a.failureChecks == null && b.failureChecks == null);
            }
            else
            {
                var prevFailureChecks = p.failureChecks ?? b.failureChecks;
                c.F("governor.failureChecks.emergencyExposureSeconds",
                    a.failureChecks.emergencyExposureSeconds,
                    b.failureChecks.emergencyExposureSeconds,
                    prevFailureChecks.emergencyExposureSeconds, 0.0);
                c.N("governor.failureChecks.nextCheckIndex",
                    a.failureChecks.nextCheckIndex, b.failureChecks.nextCheckIndex);
                c.N("governor.failureChecks.actualCheckCount",
                    a.failureChecks.actualCheckCount, b.failureChecks.actualCheckCount);
                c.X("governor.failureChecks.boundaryPolicy",
                    a.failureChecks.boundaryPolicy == b.failureChecks.boundaryPolicy);
            }

            // The RNG seed and state go through Bits, so even a difference in sign bit or NaN
            // payload counts as a mismatch.
            c.X("governor.rng",
                a.rng == null
                    ? b.rng == null
                    : b.rng != null &&
                        a.rng.algorithm == b.rng.algorithm &&
                        Bits(a.rng.seed, b.rng.seed) &&
                        Bits(a.rng.state, b.rng.state));
            // Cumulative service inputs are compared only when both sides exist; the previous
            // values fall back to the predicted ones for scaling.
            if (a.cumulativeServiceInputs == null || b.cumulativeServiceInputs == null)
            {
                c.X("governor.cumulativeServiceInputs",
                    a.cumulativeServiceInputs == null && b.cumulativeServiceInputs == null);
            }
            else
            {
                var serviceInputs = a.cumulativeServiceInputs;
                var otherServiceInputs = b.cumulativeServiceInputs;
                var prevServiceInputs = p.cumulativeServiceInputs ?? otherServiceInputs;
                c.F("governor.cumulativeServiceInputs.electricalJ",
                    serviceInputs.electricalJ,
                    otherServiceInputs.electricalJ,
                    prevServiceInputs.electricalJ, EnergyFloorJ);
                Items(
                    c,
                    "governor.cumulativeServiceInputs.fuelKgByResource",
                    serviceInputs.fuelKgByResource,
                    otherServiceInputs.fuelKgByResource,
                    prevServiceInputs.fuelKgByResource,
                    r => r.id,
                    (k, r, s, t) =>
                    {
                        k.F("governor.cumulativeServiceInputs.fuelKgByResource.massKg",
                            r.massKg, s.massKg, t.massKg, MassFloorKg);
                    });
                Items(
                    c,
                    "governor.cumulativeServiceInputs.repairByModule",
                    serviceInputs.repairByModule,
                    otherServiceInputs.repairByModule,
                    prevServiceInputs.repairByModule,
                    r => r.id,
                    (k, r, s, t) =>
                    {
                        k.F("governor.cumulativeServiceInputs.repairByModule.durabilityDeltaR",
                            r.durabilityDeltaR, s.durabilityDeltaR, t.durabilityDeltaR, 0.0);
                    });
            }
            // The receipt sequence is compared by its exact bits, with no tolerance.
            c.N("governor.serviceReceiptSequence", a.serviceReceiptSequence, b.serviceReceiptSequence);
            Items(
                c,
                "governor.lastLimitingReasons",
                a.lastLimitingReasons,
                b.lastLimitingReasons,
                p.lastLimitingReasons,
                x => x.id,
                (k, x, y, q) =>
                {
                    k.X("governor.lastLimitingReasons.reason", x.reason == y.reason);
                });
        }

        /// <summary>
        /// Unlike the governor and durability helpers, this one leaves p null and substitutes the
        /// predicted state inline, only where p is used.
        /// </summary>
        private static void Adapter(
            Cmp c,
            F2AdapterStateV1 a,
            F2AdapterStateV1 b,
            F2AdapterStateV1 p)
        {
            if (a == null || b == null)
            {
                c.X("adapter", a == null && b == null);
                return;
            }
            c.X("adapter.version", a.Version == b.Version && a.ProfileRevision == b.ProfileRevision);
            c.X("adapter.generatorLatched", a.GeneratorLatched == b.GeneratorLatched);
            Items(
                c,
                "adapter.resourceCarryKg",
                a.ResourceCarryKg,
                b.ResourceCarryKg,
                (p ?? b).ResourceCarryKg,
                x => x.id,
                (k, x, y, q) =>
                {
                    k.F("adapter.resourceCarryKg.massKg", x.massKg, y.massKg, q.massKg, MassFloorKg);
                });
        }

        /// <summary>
        /// Durability states follow the same null rules as the governor, including the fallback
        /// from previous to predicted.
        /// </summary>
        private static void Durability(
            Cmp c,
            F2ModuleDurabilityStateV1 a,
            F2ModuleDurabilityStateV1 b,
            F2ModuleDurabilityStateV1 p)
        {
            if (a == null || b == null)
            {
                c.X("durability", a == null && b == null);
                return;
            }
            if (p == null) p = b;

            c.X("durability.version",
                a.Version == b.Version &&
                    a.PolicyVersion == b.PolicyVersion &&
                    a.ProfileId == b.ProfileId &&
                    a.ProfileRevision == b.ProfileRevision);
            c.X("durability.intentHighWater", a.IntentHighWater == b.IntentHighWater);

            Items(
                c,
                "durability.modules",
                a.Modules,
                b.Modules,
                p.Modules,
                x => x.ModuleId,
                (k, x, y, q) =>
                {
                    // All discrete module fields are folded into one check, so a mismatch reports
                    // the shared name and not the field that differed.
                    k.X("durability.modules.discrete",
                        x.Durability == y.Durability && x.Cause == y.Cause &&
                            x.ThermalLatch == y.ThermalLatch &&
                            x.ThermalReadyTick == y.ThermalReadyTick &&
                            x.RestartArmed == y.RestartArmed &&
                            x.NextAttemptTick == y.NextAttemptTick &&
                            x.RngState == y.RngState && x.RngDraws == y.RngDraws &&
                            x.LastAttemptTick == y.LastAttemptTick &&
                            x.LastAttemptResult == y.LastAttemptResult);
                    k.F("durability.modules.r", x.R, y.R, q.R, 0.0);
                    k.F("durability.modules.operationEquivalentS",
                        x.OperationEquivalentS, y.OperationEquivalentS,
                        q.OperationEquivalentS, 0.0);
                    k.F("durability.modules.failureAccumulatorS",
                        x.FailureAccumulatorS, y.FailureAccumulatorS,
                        q.FailureAccumulatorS, 0.0);
                });
            c.X("durability.pendingRestart", Same(a.PendingRestart, b.PendingRestart));
            Items(
                c,
                "durability.pendingDamage",
                a.PendingDamage,
                b.PendingDamage,
                p.PendingDamage,
                x => x.ModuleId,
                (k, x, y, q) =>
                {
                    k.F("durability.pendingDamage.deltaR",
                        x.DeltaR, y.DeltaR, q.DeltaR, 0.0);
                });
        }

        /// <summary>
        /// Compares two keyed arrays element by element. Mismatched nullness, length or ids are
        /// recorded as discrete failures; otherwise the caller's field comparer runs for each
        /// matching pair.
        /// </summary>
        private static void Items<T>(
            Cmp c,
            string name,
            T[] a,
            T[] b,
            T[] p,
            Func<T, string> id,
            Action<Cmp, T, T, T> fields) where T : class
        {
            if (a == null || b == null)
            {
                c.X(name, a == null && b == null);
                return;
            }
            // A length mismatch stops the whole comparison, because X with false sets
            // DiscreteDiffers.
            if (a.Length != b.Length)
            {
                c.X(name + ".length", false);
                return;
            }

            // The loop ends early once the accumulator has stopped, since later elements could not
            // change the result.
            for (int i = 0; i < a.Length && !c.Stopped; i++)
            {
                // Two null entries at the same index count as equal and are skipped. One null
                // entry, or ids that differ at that index, records a discrete mismatch for that
                // index.
                if (a[i] == null || b[i] == null || id(a[i]) != id(b[i]))
                {
                    c.X(name + "[" + i.ToString() + "].id", a[i] == null && b[i] == null);
                    continue;
                }

                // The previous element is used only if the same index exists in the previous array
                // and holds the same id; otherwise the predicted element supplies the scale.
                var pi = p != null && i < p.Length && p[i] != null && id(p[i]) == id(a[i])
                    ? p[i]
                    : b[i];
                fields(c, a[i], b[i], pi);
            }
        }

        /// <summary>
        /// Returns true for two nulls, or for arrays of equal length whose strings match ordinally
        /// at every index.
        /// </summary>
        private static bool Same(string[] a, string[] b)
        {
            if (a == null || b == null) return a == null && b == null;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>Strict bit compare: <c>==</c> would make -0.0 == 0.0 and
        /// NaN != NaN.</summary>
        private static bool Bits(double a, double b)
        {
            return BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);
        }

        /// <summary>
        /// Accumulates the comparison outcome: the match kind, the name of the first failing field
        /// and the largest ulp ratio measured.
        /// </summary>
        private sealed class Cmp
        {
            private readonly double ulps;
            private F2AnchorMatchKind kind;
            private string field;
            private double worst;

            public Cmp(double ulps)
            {
                this.ulps = ulps;
            }

            /// <summary>
            /// True once a failing kind is recorded; every later X, N and FScaled call then returns
            /// at once, so the first failure's field name is kept.
            /// </summary>
            public bool Stopped
            {
                get
                {
                    return kind == F2AnchorMatchKind.OutsideTolerance ||
                        kind == F2AnchorMatchKind.DiscreteDiffers;
                }
            }

            /// <summary>
            /// An equal result leaves the kind unchanged, so a discrete match never downgrades an
            /// earlier within-tolerance result.
            /// </summary>
            public void X(string name, bool equal)
            {
                if (Stopped || equal) return;
                kind = F2AnchorMatchKind.DiscreteDiffers;
                field = name;
            }

            public void N(string name, double a, double b)
            {
                X(name, Bits(a, b));
            }

            /// <summary>
            /// The scale is the anchor magnitude plus the previous magnitude; the predicted value
            /// sets only the difference.
            /// </summary>
            public void F(string name, double a, double b, double prev, double floor)
            {
                FScaled(name, a, b, Math.Abs(a) + Math.Abs(prev), floor);
            }

            public void FScaled(string name, double a, double b, double scale, double floor)
            {
                // Bit-identical values leave the kind untouched, so a field that matches exactly
                // keeps the result exact.
                if (Stopped || Bits(a, b)) return;

                // This check runs only when the bit patterns differ; then a NaN or infinity on
                // either side fails at once.
                if (double.IsNaN(a) || double.IsNaN(b) ||
                    double.IsInfinity(a) || double.IsInfinity(b))
                {
                    kind = F2AnchorMatchKind.OutsideTolerance;
                    field = name;
                    return;
                }
                // Any bit difference that reaches here downgrades Exact to WithinTolerance, even
                // if the difference is later accepted under the floor.
                if (kind == F2AnchorMatchKind.Exact)
                    kind = F2AnchorMatchKind.WithinTolerance;

                // DOUBLE_ABSOLUTE_FLOOR, element-weighted EAS 4.3.3.5.3.
                double diff = Math.Abs(a - b);
                // Differences at or under the floor are accepted without touching the worst ratio.
                if (diff <= floor) return;

                // A zero scale, such as an anchor and previous value of 0, makes any difference
                // above the floor give an infinite ratio, which fails for any finite ulp count.
                double ratio = scale > 0.0
                    ? diff / (Float32Epsilon * scale)
                    : double.PositiveInfinity;

                // The worst ratio includes the failing field's own ratio, but fields skipped after
                // a stop are never measured.
                if (ratio > worst) worst = ratio;
                if (ratio > ulps)
                {
                    kind = F2AnchorMatchKind.OutsideTolerance;
                    field = name;
                }
            }

            /// <summary>
            /// Packages the kind, the first failing field name and the largest ratio seen.
            /// </summary>
            public F2AnchorMatch Result()
            {
                return new F2AnchorMatch(kind, field, worst);
            }
        }
    }
}
