/*
 * Supplies the keybindings screen with its suppressed-action list, the factory mouse defaults read
 * from the flight controls asset, and the sensitivity slider bounds. A second class gives the same
 * suppression check from a list built in code. Both classes answer IsSuppressed by an exact
 * ordinal name match.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Physics;
using UnityEngine;

namespace ALRALOR.UI.Menu
{
    /// <summary>
    /// Конфиг-SO экрана раскладки управления: список зарезервированных действий, значения
    /// по умолчанию из SO управления полётом и границы ползунка чувствительности мыши.
    /// </summary>
    [CreateAssetMenu(fileName = ResourceName, menuName = "U2/Menu/Keybindings Screen Config")]
    public sealed class KeybindingsScreenConfig : ScriptableObject, IKeybindingSuppressionSource
    {
        public const string ResourceName = "MenuKeybindingsScreenConfig";

        [Header("Строки с носителем, но без функции (§7.3 п. 4)")]
        [SerializeField] SuppressionEntry[] suppressed = Array.Empty<SuppressionEntry>();

        [Header("Дефолты — из первоисточника, а не отсюда")]
        [Tooltip("SO управления полётом: ЗАВОДСКИЕ значения mouseSensitivityX и mouseInvertY " +
                 "(spec_flight_controls §4.1). Меню их только читает и никогда не мутирует.")]
        [SerializeField] FlightControlsConfig controlsDefaults;

        [Header("Ползунок чувствительности мыши — границы, spec_system_menus §6.4")]
        [Tooltip("Нижняя граница ползунка. Первоисточник: spec_system_menus §6.4.")]
        [SerializeField] float sensitivityMin = 0.1f;
        [Tooltip("Верхняя граница ползунка. Первоисточник: spec_system_menus §6.4.")]
        [SerializeField] float sensitivityMax = 5.0f;

        public IReadOnlyList<SuppressionEntry> Suppressed => suppressed;
        public float SensitivityMin => sensitivityMin;
        public float SensitivityMax => sensitivityMax;
        /// <summary>
        /// Without a linked controls asset, the defaults fall back to sensitivity 1 and no Y
        /// inversion.
        /// </summary>
        public float DefaultSensitivityX => controlsDefaults != null
            ? controlsDefaults.MouseSensitivityX : 1f;
        public bool DefaultInvertY => controlsDefaults != null && controlsDefaults.MouseInvertY;

        /// <summary>
        /// This is a linear scan of the serialized array. Null or empty ids and a null array give
        /// false, null entries are skipped, and matching is ordinal, so case must match exactly;
        /// the first match returns true, so duplicates change nothing.
        /// </summary>
        public bool IsSuppressed(string actionId)
        {
            if (string.IsNullOrEmpty(actionId) || suppressed == null) return false;
            foreach (SuppressionEntry entry in suppressed)
            {
                if (entry != null && string.Equals(
                    entry.action, actionId, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>Запись суппрессии: вид, имя действия либо ключ строки каталога и
        /// основание.</summary>
        [Serializable]
        public sealed class SuppressionEntry
        {
            [Tooltip("Зарезервировано (механики ещё нет) либо отключено (вырезано из сборки).")]
            public KeybindingSuppressionKind kind;
            [Tooltip("Имя действия в PlayerInputActions либо ключ строки каталога.")]
            public string action = string.Empty;
            [TextArea]
            [Tooltip("Основание: норма первоисточника либо строка плана.")]
            public string reason = string.Empty;
        }
    }

    /// <summary>Явный список зарезервированных действий, заданный в коде.</summary>
    public sealed class KeybindingSuppressionList : IKeybindingSuppressionSource
    {
        readonly HashSet<string> actions;

        public KeybindingSuppressionList(params string[] actions)
        {
            // A null array becomes an empty set; duplicate names collapse, and the ordinal
            // comparer keeps lookups case-sensitive, matching the asset-based check.
            this.actions = new HashSet<string>(actions ?? Array.Empty<string>(),
                StringComparer.Ordinal);
        }

        public bool IsSuppressed(string actionId)
        {
            // Null or empty ids are rejected before the lookup, so they are never reported as
            // suppressed.
            return !string.IsNullOrEmpty(actionId) && actions.Contains(actionId);
        }
    }
}
