using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Конфиг формации указателей. Часть 2/3 ADR-0054: design-константы живут
    /// здесь, а не в коде; расширение через <see cref="ScriptableObject"/>, по образцу
    /// <see cref="HudPalette"/>. Ассет лежит в Resources/ под именем
    /// <see cref="ResourceName"/>.
    /// </summary>
    [CreateAssetMenu(menuName = "ALRALOR/HUD/Pointer Layout Config", fileName = "HudPointerLayoutConfig")]
    public sealed class HudPointerLayoutConfig : ScriptableObject
    {
        /// <summary>
        /// Must match the asset file name under Resources, or LoadFromResources returns null.
        /// </summary>
        public const string ResourceName = "HudPointerLayoutConfig";

        [Header("Галка курса (шеврон)")]
        [Tooltip("На сколько ниже линии горизонта стоит центр галки курса, ед. полотна: " +
            "цель на горизонте не закрыта.")]
        [SerializeField, Min(0f)] private float chevronBelowHorizon = 30f;

        [Header("Птичка (указатель движения)")]
        [Tooltip("Зазор от нижнего края места галки курса до верха места птички, ед. полотна.")]
        [SerializeField, Min(0f)] private float birdGapBelowChevron = 8f;
        [Tooltip("Запас у обеих границ полосы приборов или безопасной области экрана, ед. полотна.")]
        [SerializeField, Min(0f)] private float birdSafeBottom = 16f;

        public float ChevronBelowHorizon => chevronBelowHorizon;
        public float BirdGapBelowChevron => birdGapBelowChevron;
        public float BirdSafeBottom => birdSafeBottom;

        /// <summary>
        /// Загружает ассет из Resources; при отсутствии файла возвращает null.
        /// </summary>
        public static HudPointerLayoutConfig LoadFromResources()
        {
            // Callers must handle null when the asset is absent.
            return Resources.Load<HudPointerLayoutConfig>(ResourceName);
        }
    }
}
