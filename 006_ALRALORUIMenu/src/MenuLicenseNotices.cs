using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.UI.Menu
{
    /// <summary>
    /// Ссылка на файл уведомления об использовании сторонних материалов: текст берётся
    /// целиком из TextAsset, заголовок показывается над ним.
    /// </summary>
    [Serializable]
    public sealed class LicenseNoticeReference
    {
        [Tooltip("Авторитетный файл проекта. Текст берётся отсюда целиком.")]
        public TextAsset file;

        [Tooltip("Что это за уведомление — заголовок над текстом на экране.")]
        public string title = string.Empty;
    }

    /// <summary>
    /// Перечень уведомлений о сторонних материалах.
    /// </summary>
    [CreateAssetMenu(fileName = ResourceName, menuName = "U2/Menu/License Notices", order = 1)]
    public sealed class MenuLicenseNotices : ScriptableObject
    {
        public const string ResourceName = "MenuLicenseNotices";

        [SerializeField] LicenseNoticeReference[] notices = Array.Empty<LicenseNoticeReference>();

        public IReadOnlyList<LicenseNoticeReference> Notices => notices;

        /// <summary>Пары «заголовок — полный текст». Пустые слоты и ссылки без файла молча
        /// пропускаются.</summary>
        public IReadOnlyList<KeyValuePair<string, string>> Texts()
        {
            var texts = new List<KeyValuePair<string, string>>();
            // A null array gives an empty list, never null.
            if (notices == null) return texts;
            foreach (LicenseNoticeReference notice in notices)
            {
                // Empty slots and notices without a file are dropped, so the result can be shorter
                // than Notices; an empty title is still kept.
                if (notice == null || notice.file == null) continue;
                // The whole file text is read every time Texts is called; nothing is cached.
                texts.Add(new KeyValuePair<string, string>(notice.title, notice.file.text));
            }
            return texts;
        }
    }
}
