using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Input
{
    /// <summary>
    /// ScriptableObject-реестр пресетов раскладки: хранит список пресетов и таблицу
    /// хост→раскладка по умолчанию и отдаёт его в runtime и редактор.
    /// </summary>
    [CreateAssetMenu(fileName = "TouchLayoutRegistry", menuName = "U2/Input/Touch Layout Registry", order = 21)]
    public sealed class TouchLayoutRegistry : ScriptableObject
    {
        /// <summary>Имя реестра в Resources.</summary>
        public const string ResourceName = "TouchLayoutRegistry";

        [SerializeField] private TouchLayoutConfig[] layouts = Array.Empty<TouchLayoutConfig>();
        [Tooltip("Хост страницы → раскладка по умолчанию (game.example и test.game.example → Auto; для прочих действуют отдельные Web/native fallback).")]
        [SerializeField] private TouchHostLayout[] hosts = Array.Empty<TouchHostLayout>();
        [Tooltip("Раскладка для сборок без валидного HTTP(S) адреса страницы.")]
        [SerializeField] private string fallbackLayoutId = string.Empty;
        [Tooltip("Хосты испытаний (пробная страница, локальная оснастка): только на них служебная строка паспорта и подробный журнал.")]
        [SerializeField] private string[] diagnosticHosts = Array.Empty<string>();
        [Tooltip("Запасная Auto-раскладка только для HTTP(S) страницы вне host table; native fallback не меняется.")]
        [SerializeField] private string webFallbackLayoutId = "TC-A-R";

        /// <summary>Все пресеты в порядке объявления.</summary>
        public IReadOnlyList<TouchLayoutConfig> Layouts => layouts;

        /// <summary>Раскладка по умолчанию для сборок без адреса страницы.</summary>
        public string FallbackLayoutId => fallbackLayoutId;

        /// <summary>Реестр из Resources или null.</summary>
        public static TouchLayoutRegistry LoadFromResources()
        {
            return Resources.Load<TouchLayoutRegistry>(ResourceName);
        }

        /// <summary>Идентификаторы всех пресетов в порядке объявления.</summary>
        public List<string> LayoutIds()
        {
            List<string> ids = new List<string>();
            // Null entries are skipped, but duplicate ids are kept in order. In Choose, the first
            // exact match wins.
            foreach (TouchLayoutConfig layout in layouts)
            {
                if (layout != null)
                {
                    ids.Add(layout.LayoutId);
                }
            }

            return ids;
        }

        /// <summary>Таблица хост→раскладка по умолчанию как пары.</summary>
        public List<KeyValuePair<string, string>> HostTable()
        {
            List<KeyValuePair<string, string>> table = new List<KeyValuePair<string, string>>();
            foreach (TouchHostLayout host in hosts)
            {
                // Entries are copied as they are, with no trimming or null filtering. Choose trims
                // keys and skips empty ones.
                table.Add(new KeyValuePair<string, string>(host.host, host.layoutId));
            }

            return table;
        }

        /// <summary>
        /// Выбор раскладки для адреса страницы; для HTTP(S) страницы запасная —
        /// веб-раскладка, иначе обычная запасная.
        /// </summary>
        public TouchLayoutChoice Choose(string absoluteUrl)
        {
            // An address counts as a web page only if it is an absolute http or https URI with a
            // non-empty host. Anything else, including null, uses the plain fallback.
            bool webPage = Uri.TryCreate(absoluteUrl, UriKind.Absolute, out Uri uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
                !string.IsNullOrEmpty(uri.Host);
            return TouchLayoutSelection.Choose(absoluteUrl, LayoutIds(), HostTable(), webPage ? webFallbackLayoutId : fallbackLayoutId);
        }

        /// <summary>Хост испытаний: только на нём служебная строка паспорта и подробный журнал.</summary>
        public bool IsDiagnosticHost(string absoluteUrl)
        {
            string host = TouchLayoutSelection.ParseHost(absoluteUrl);
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }

            foreach (string h in diagnosticHosts)
            {
                // Blank entries are skipped. The configured names are trimmed and compared without
                // regard to case against the host, which is already lowercase.
                if (!string.IsNullOrWhiteSpace(h) && string.Equals(h.Trim(), host, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Пресет для runtime на конкретном хосте: служебная строка паспорта и подробный
        /// журнал разрешены только на хостах испытаний, на прочих они выключены
        /// независимо от преднастройки ассета.
        /// </summary>
        public TouchLayoutData LayoutForPage(TouchLayoutConfig config, string absoluteUrl)
        {
            TouchLayoutData data = config.ToData();
            // Outside the diagnostic hosts, the passport and journal are forced off whatever the
            // asset says. An unparsable or empty address also counts as non-diagnostic.
            if (!IsDiagnosticHost(absoluteUrl))
            {
                data.ShowPassport = false;
                data.JournalEnabled = false;
            }

            return data;
        }

        /// <summary>Пресет по имени или null.</summary>
        public TouchLayoutConfig Find(string layoutId)
        {
            foreach (TouchLayoutConfig layout in layouts)
            {
                // The id match is ordinal, so case matters. A null id matches only a preset whose
                // id is null.
                if (layout != null && string.Equals(layout.LayoutId, layoutId, StringComparison.Ordinal))
                {
                    return layout;
                }
            }

            return null;
        }
    }
}
