/*
 * Keeps the sound volume in a key-value store under one fixed key, written as an invariant-culture
 * text. Reading falls back to 1 when the key is missing or its text does not parse, and each write
 * is saved at once. PlayerPrefsStore passes every call straight to Unity's PlayerPrefs.
 */
using System.Globalization;
using UnityEngine;

namespace U2.Settings
{
    /// <summary>The player's local settings (PlayerPrefs), read and written by name.</summary>
    public sealed class LocalSettingsManager
    {
        public const string SoundsVolumeKey = "U2.Settings.SoundsVolume";
        public const float DefaultSoundsVolume = 1f;

        private readonly IKeyValueStore store;

        public LocalSettingsManager(IKeyValueStore store)
        {
            this.store = store ?? throw new System.ArgumentNullException(nameof(store));
        }

        /// <summary>Master sound volume 0..1; a missing or unreadable value reads as 1.</summary>
        public float SoundsVolume
        {
            get
            {
                // A null default lets a missing key be told apart from any stored text.
                string text = store.GetString(SoundsVolumeKey, null);
                // Invariant culture means "0.5" written under one locale parses the same under a
                // comma-decimal locale.
                return text != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                    ? value : DefaultSoundsVolume;
            }
            set
            {
                // The "R" format round-trips, so a stored 0.3f reads back as the same float.
                store.SetString(SoundsVolumeKey, value.ToString("R", CultureInfo.InvariantCulture));
                // PlayerPrefs.Save writes to disk now, so the volume survives a crash.
                store.Save();
            }
        }
    }

    /// <summary>IKeyValueStore over Unity's PlayerPrefs.</summary>
    public sealed class PlayerPrefsStore : IKeyValueStore
    {
        public int GetInt(string key, int defaultValue) => PlayerPrefs.GetInt(key, defaultValue);
        public string GetString(string key, string defaultValue) => PlayerPrefs.GetString(key, defaultValue);
        public void SetInt(string key, int value) => PlayerPrefs.SetInt(key, value);
        public void SetString(string key, string value) => PlayerPrefs.SetString(key, value);
        public void Save() => PlayerPrefs.Save();
    }
}
