/*
 * Stores the brake-advisory tuning as a Unity asset that is loaded by name from Resources.
 * OnValidate clamps edited values to usable ranges. Each read of Tuning builds a new immutable
 * struct, so a caller holds a snapshot that later edits to the asset do not change.
 */
using UnityEngine;

namespace ALRALOR.Network.Docking
{
    [CreateAssetMenu(fileName = ResourceName, menuName = "U2/Docking/Brake Advisory Config")]
    public sealed class DockingBrakeAdvisoryConfig : ScriptableObject
    {
        public const string ResourceName = "DockingBrakeAdvisoryConfig";

        [Tooltip("Множитель тормозного пути: команда появляется с запасом к расчётному пути. План 0.27.6: 1,2.")]
        [SerializeField] private float safetyMargin = 1.2f;
        [Tooltip("Время реакции пилота, секунды: путь, пройденный до начала торможения. План 0.27.6: 1 с.")]
        [SerializeField] private float reactionSeconds = 1f;
        [Tooltip("Полоса против мигания: горящая команда гаснет, когда нужный путь меньше этой доли оставшегося до причала. План 0.27.6: 0,9.")]
        [SerializeField] private float releaseRatio = 0.9f;

        public DockingBrakeAdvisoryTuning Tuning => new(safetyMargin, reactionSeconds, releaseRatio);

        /// <summary>
        /// Resources.Load returns null when no asset of this type is stored under ResourceName in a
        /// Resources folder, so callers must handle a missing config.
        /// </summary>
        public static DockingBrakeAdvisoryConfig LoadFromResources() =>
            UnityEngine.Resources.Load<DockingBrakeAdvisoryConfig>(ResourceName);

        private void OnValidate()
        {
            if (safetyMargin < 0f) safetyMargin = 0f;
            if (reactionSeconds < 0f) reactionSeconds = 0f;
            // The ratio is kept between 0.01 and 1. At 1, the release threshold equals the full
            // remaining distance, which leaves no hysteresis band.
            releaseRatio = Mathf.Clamp(releaseRatio, 0.01f, 1f);
        }
    }

    /// <summary>
    /// Immutable copy of the three config values. A default-constructed instance has all three at
    /// zero.
    /// </summary>
    public readonly struct DockingBrakeAdvisoryTuning
    {
        public DockingBrakeAdvisoryTuning(float safetyMargin, float reactionSeconds, float releaseRatio)
        {
            SafetyMargin = safetyMargin;
            ReactionSeconds = reactionSeconds;
            ReleaseRatio = releaseRatio;
        }
        public float SafetyMargin { get; }
        public float ReactionSeconds { get; }
        public float ReleaseRatio { get; }
    }
}
