using UnityEngine;

namespace ALRALOR.Network.Docking
{
    /// <summary>
    /// Dev-editable client tuning for the Station approach advice model (&#167;5.2).
    /// A ScriptableObject loaded from Resources by its resource name; the field
    /// initializers below are the default values.
    /// </summary>
    [CreateAssetMenu(fileName = "StationApproachAdviceConfig", menuName = "ALRALOR/Docking/Station Approach Advice Config")]
    public sealed class StationApproachAdviceConfig : ScriptableObject
    {
        public const string ResourceName = "StationApproachAdviceConfig";

        // Proximity to the FA speed limit: speed within this fraction of the limit. §5.2: 0.98.
        [Tooltip("Близость к ограничению FA: доля текущего предела скорости корабля. §5.2: 0,98.")]
        [SerializeField] private float faLimitFraction = 0.98f;

        // Straight-course tolerance, degrees: nose→station angle and velocity→station angle.
        // §5.2: 10°.
        [Tooltip("Допуск прямого курса, градусы: нос и вектор движения к станции. §5.2: 10°.")]
        [SerializeField] private float straightCourseToleranceDeg = 10f;

        // The push at the limit must have been sustained this long. §5.2: 1 s.
        [Tooltip("Устойчивое продолжение разгона у предела, секунды. §5.2: 1 с.")]
        [SerializeField] private float sustainedAtLimitSeconds = 1f;

        // FA OFF advice: d − R must be at least s_need × this ratio. §5.2: 2.
        [Tooltip("Запас дистанции для совета FA OFF: отношение (d − R) к s_need не меньше этого. §5.2: 2.")]
        [SerializeField] private float faOffDistanceRatio = 2f;

        public StationApproachAdviceTuning Tuning
        {
            get
            {
                return new StationApproachAdviceTuning(
                    faLimitFraction,
                    straightCourseToleranceDeg,
                    sustainedAtLimitSeconds,
                    faOffDistanceRatio);
            }
        }

        public static StationApproachAdviceConfig LoadFromResources()
        {
            // Returns null when no asset with this name exists in Resources, and the caller must
            // handle that.
            return Resources.Load<StationApproachAdviceConfig>(ResourceName);
        }

        private void OnValidate()
        {
            // Editor-only clamps: 1 is the upper bound, and a ratio below 1 would advise FA OFF
            // with less room than the needed path.
            faLimitFraction = Mathf.Clamp(faLimitFraction, 0.01f, 1f);
            if (straightCourseToleranceDeg < 0f) { straightCourseToleranceDeg = 0f; }
            if (sustainedAtLimitSeconds < 0f) { sustainedAtLimitSeconds = 0f; }
            if (faOffDistanceRatio < 1f) { faOffDistanceRatio = 1f; }
        }
    }
}
