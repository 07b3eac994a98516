/*
 * Declares the component and its inspector references: tuner channel, palette, and the three text
 * fields that the other partial files reuse if assigned. At most one instance is allowed per
 * object. U = 24/11 ≈ 2.1818 converts panel units into font sizes and border widths. Pal loads the
 * palette from Resources on first use when none is assigned.
 */
using ALRALOR.Tuner;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ALRALOR.HUD
{
    [DisallowMultipleComponent]
    public sealed partial class U2TunerPanelController : MonoBehaviour
    {
        private const float U = 24f / 11f;
        [Header("Источник состояния")]
        [Tooltip("Канал тюнера. Если null — Awake найдёт в сцене.")]
        [SerializeField] private TunerChannel channel;
        [Tooltip("Палитра HUD. Если не задана — берётся из Resources.")]
        [SerializeField] private HudPalette palette;
        [Header("Тексты")]
        [Tooltip("Название канала: радиостанция, станция, корабль.")]
        [SerializeField] private TMP_Text primaryText;
        [Tooltip("Название альбома либо имя говорящего.")]
        [SerializeField] private TMP_Text albumText;
        [Tooltip("Название песни либо текст реплики.")]
        [SerializeField] private TMP_Text secondaryText;
        /// <summary>
        /// True only while OnDisplayChanged is attached to the current channel's DisplayChanged.
        /// </summary>
        private bool subscribed;

        private HudPalette Pal
        {
            get
            {
                if (palette == null) palette = Resources.Load<HudPalette>("HudPalette");
                return palette;
            }
        }
    }
}
