namespace ALRALOR.Network.World
{
    /// <summary>
    /// Дистанционный LOD дымки ворот (K1/U2-mtip): пороги 2000/8000 м и полоса гистерезиса
    /// 200 м у границы Reduced/Off, чтобы дымка не прыгала на границе. Чистая логика без Unity.
    /// </summary>
    public static class GateHazeLodModel
    {
        /// <summary>Верхняя граница полной непрозрачности, метры.</summary>
        public const float FullMaxM = 2000f;

        /// <summary>Верхняя граница сниженной интенсивности, метры.</summary>
        public const float ReducedMaxM = 8000f;

        /// <summary>Множитель интенсивности полного LOD.</summary>
        public const float FullEmissionScale = 1f;

        /// <summary>Множитель интенсивности сниженного LOD.</summary>
        public const float ReducedEmissionScale = 0.4f;

        /// <summary>Множитель интенсивности выключенного LOD.</summary>
        public const float OffEmissionScale = 0f;

        /// <summary>
        /// Полоса гистерезиса у границы ReducedMaxM: выключенный LOD удерживается, пока дистанция
        /// не станет меньше ReducedMaxM − OffReleaseHysteresisM.
        /// </summary>
        public const float OffReleaseHysteresisM = 200f;

        /// <summary>
        /// Режим по дистанции (метры): &lt; FullMaxM → Full,
        /// &lt; ReducedMaxM → Reduced, иначе Off. NaN/отрицательная → Full.
        /// </summary>
        public static GateHazeLod Evaluate(float distanceMeters)
        {
            // Invalid distances show full haze instead of hiding it.
            if (float.IsNaN(distanceMeters) || distanceMeters < 0f) return GateHazeLod.Full;
            if (distanceMeters < FullMaxM) return GateHazeLod.Full;
            if (distanceMeters < ReducedMaxM) return GateHazeLod.Reduced;
            return GateHazeLod.Off;
        }

        /// <summary>
        /// Evaluate с гистерезисом выключенного LOD: из Off в Reduced — только при дистанции
        /// меньше ReducedMaxM − OffReleaseHysteresisM; все прочие переходы — без сдвига.
        /// Состояние — в потребителе.
        /// </summary>
        public static GateHazeLod EvaluateWithHysteresis(float distanceMeters, GateHazeLod currentLod)
        {
            var evaluated = Evaluate(distanceMeters);
            // Only the Off→Reduced step is delayed; for example 7900 m keeps Off, and 7799 m gives
            // Reduced.
            if (currentLod == GateHazeLod.Off && evaluated == GateHazeLod.Reduced
                && distanceMeters >= ReducedMaxM - OffReleaseHysteresisM)
            {
                return GateHazeLod.Off;
            }
            return evaluated;
        }

        /// <summary>
        /// 0.28.1: эмиссия дымки разрешена только для ворот в состоянии Lit или Warming.
        /// </summary>
        public static bool EmissionAllowed(GateSemaphoreState state)
        {
            // Every other semaphore state blocks emission whatever the LOD.
            return state == GateSemaphoreState.Lit || state == GateSemaphoreState.Warming;
        }

        /// <summary>Множитель интенсивности по режиму LOD.</summary>
        public static float EmissionScale(GateHazeLod lod)
        {
            switch (lod)
            {
                case GateHazeLod.Full:
                    return FullEmissionScale;
                case GateHazeLod.Reduced:
                    return ReducedEmissionScale;
                // Off and any unlisted LOD both give zero emission.
                default:
                    return OffEmissionScale;
            }
        }
    }
}
