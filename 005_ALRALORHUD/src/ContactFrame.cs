using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Настройки рамки контакта (Resources/ContactFrameConfig): пределы стороны рамки, отступ
    /// вокруг проекции объекта, длина уголка и радиус лепестка при полной рамке.
    /// </summary>
    [CreateAssetMenu(fileName = ResourceName, menuName = "U2/HUD/Contact Frame Config")]
    public sealed class ContactFrameConfig : ScriptableObject
    {
        public const string ResourceName = "ContactFrameConfig";

        [SerializeField] private float minSide = 48f;
        [SerializeField] private float maxSide = 576f;
        [SerializeField] private float padding = 16f;
        [SerializeField] private float cornerArm = 64f;
        [SerializeField] private float petalRadius = 70.8f;

        public float MinSide => minSide;
        public float MaxSide => maxSide;
        public float Padding => padding;
        public float CornerArm => cornerArm;
        public float PetalRadius => petalRadius;

        /// <summary>Null when the asset is absent: callers then use their built-in defaults.</summary>
        public static ContactFrameConfig LoadFromResources() => Resources.Load<ContactFrameConfig>(ResourceName);
    }

    /// <summary>
    /// Геометрия рамки контакта: рамка центрирована на контакте и охватывает проекцию его границ
    /// с отступом; опознанный контакт — квадрат с уголками, неопознанный — более плоская фигура из
    /// лепестков (при полной стороне 576 — 287.8 × 202.9).
    /// </summary>
    public static class ContactFrameModel
    {
        private const float FullHalf = 288f;
        private const float UnknownHalfWidth = 287.8f, UnknownHalfHeight = 202.9f;

        /// <summary>
        /// Side of the frame in view units: twice the farthest edge of the projected bounds from the
        /// contact point, plus padding on both sides, within [min, max]; without a projection the
        /// full side (max).
        /// </summary>
        public static float Side(bool identified, bool projected, Rect rect, Vector2 point, float padding, float min, float max)
        {
            if (max < min) max = min;
            if (!projected || !float.IsFinite(rect.width) || !float.IsFinite(rect.height)) return max;
            float reach = Mathf.Max(Mathf.Max(Mathf.Abs(rect.xMin - point.x), Mathf.Abs(rect.xMax - point.x)),
                Mathf.Max(Mathf.Abs(rect.yMin - point.y), Mathf.Abs(rect.yMax - point.y)));
            float side = 2f * (reach + Mathf.Max(0f, padding));
            return float.IsFinite(side) ? Mathf.Clamp(side, min, max) : max;
        }

        public static Vector2 HalfExtent(bool identified, float side)
        {
            float half = Mathf.Max(0f, side) * 0.5f;
            return identified
                ? new Vector2(half, half)
                : new Vector2(half * UnknownHalfWidth / FullHalf, half * UnknownHalfHeight / FullHalf);
        }

        /// <summary>The configured arm, never longer than half the frame's shorter half-edge.</summary>
        public static float CornerArm(float configured, Vector2 half)
            => Mathf.Min(configured, Mathf.Min(half.x, half.y) * 0.5f);

        /// <summary>The configured petal radius, never more than half the frame's shorter half-edge.</summary>
        public static float PetalRadius(float configured, Vector2 half)
            => Mathf.Min(configured, Mathf.Min(half.x, half.y) * 0.5f);
    }
}
