using ALRALOR.Shared.Config;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// 0.31.12: решение и тайминг двойного оранжевого пульса неисправных ворот.
    /// Чистая логика без Unity: вспышка → пауза → вспышка → пауза в каждом цикле
    /// (штатно 200 мс → 150 → 200 → 1950).
    /// </summary>
    public static class GateFaultPulseModel
    {
        /// <summary>
        /// Пульс нужен неисправным неактивным воротам с известным сектором назначения.
        /// </summary>
        public static bool ShouldFaultPulse(GateCondition condition, bool isActive, int destinationSectorId)
        {
            // A failed gate without a known destination sector, or one that is active, does not
            // pulse.
            return condition == GateCondition.wrecked
                && !isActive
                && destinationSectorId > 0;
        }

        /// <summary>
        /// Вспышка активна в момент elapsedSeconds от старта пульса:
        /// 0..flash1 и flash1+gap..flash1+gap+flash2 в каждом цикле.
        /// NaN/бесконечность/некорректные тайминги → false.
        /// </summary>
        public static bool IsFlashOn(double elapsedSeconds, double flash1S, double gapS, double flash2S, double cycleS)
        {
            if (!IsFinite(elapsedSeconds) || elapsedSeconds < 0d) return false;
            if (!IsFinite(flash1S) || !IsFinite(gapS) || !IsFinite(flash2S) || !IsFinite(cycleS)) return false;
            // Zero-length flashes or gaps are allowed; only a non-positive cycle is rejected.
            if (cycleS <= 0d || flash1S < 0d || gapS < 0d || flash2S < 0d) return false;
            // Phases longer than the cycle are rejected instead of overlapping into the next
            // cycle.
            if (flash1S + gapS + flash2S > cycleS) return false;

            // With 0.2/0.15/0.2/2.5 s, at 2.85 s the phase is 0.35 s: this is the start of the
            // second flash, which runs from 0.35 to 0.55 s.
            var phase = elapsedSeconds % cycleS;
            if (phase < flash1S) return true;
            var second = flash1S + gapS;
            return phase >= second && phase < second + flash2S;
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
