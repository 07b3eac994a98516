using System;
using UnityEngine;

namespace ALRALOR.Tuner
{
    /// <summary>Две картинки эфира: обложка песни по полю album трека и портрет ведущего по его имени.</summary>
    [CreateAssetMenu(fileName = "RadioPictureCatalog", menuName = "U2/Radio Picture Catalog", order = 0)]
    public sealed class RadioPictureCatalog : ScriptableObject
    {
        [Serializable]
        public sealed class Entry
        {
            public string key = "";
            public Sprite picture;
        }

        /// <summary>Имя ресурса для загрузки каталога в runtime.</summary>
        public const string ResourceName = "RadioPictureCatalog";

        [SerializeField] Entry[] covers = Array.Empty<Entry>();
        [SerializeField] Entry[] portraits = Array.Empty<Entry>();

        /// <summary>Обложка песни по полю album трека; нет — null.</summary>
        public Sprite Cover(string album) => Find(covers, album);

        /// <summary>Портрет ведущего по имени; нет — null.</summary>
        public Sprite Portrait(string speaker) => Find(portraits, speaker);

        static Sprite Find(Entry[] entries, string key)
        {
            // An empty album or speaker name never matches, even if an entry has an empty key.
            if (string.IsNullOrEmpty(key)) return null;
            foreach (var entry in entries)
            {
                // Keys are compared exactly with ordinal equality; the first match wins if a key
                // repeats.
                if (entry != null && entry.key == key) return entry.picture;
            }
            return null;
        }
    }
}
