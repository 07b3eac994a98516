/*
 * Puts a fixed placeholder string into a TMP text once on Awake; nothing in this component changes
 * the text afterwards.
 */
using TMPro;
using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Panel 4 (full width): Target Focus — placeholder until target system implemented.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TargetFocusPanel : MonoBehaviour
    {
        [Tooltip("TMP overlay. Если null — Awake() возьмёт TMP_Text с того же GameObject.")]
        [SerializeField] private TMP_Text? targetText;

        [Tooltip("Текст-заглушка. spec §2: показывает отсутствие цели, не обещает недоступную MVP-0 фичу. " +
                 "Согласовано с лейблом TargetText в Mvp0HudCanvasBuilder — без префикса «Цель:», т.к. над текстом уже стоит Title «ЦЕЛЬ В ФОКУСЕ».")]
        [SerializeField] private string placeholderText = "цель не выбрана";

        private void Awake()
        {
            if (targetText == null) targetText = GetComponent<TMP_Text>();
            // If neither the serialized field nor the same GameObject supplies a TMP_Text, the
            // panel does nothing and no error is raised.
            if (targetText != null) targetText.text = placeholderText;
        }
    }
}
