/*
 * Stores the sounds volume through LocalSettingsManager's SoundsVolume. Before the first scene
 * loads, an instance backed by PlayerPrefs is installed as the shared store for SoundsSettings.
 */
using System;
using U2.Settings;
using ALRALOR.UI.Menu;
using UnityEngine;

namespace ALRALOR.Game
{
    public sealed class LocalSoundsSettingsStore : ISoundsSettingsStore
    {
        private readonly LocalSettingsManager settings;

        public LocalSoundsSettingsStore(LocalSettingsManager settings)
        {
            // A null manager is rejected at construction, so Load and Save never dereference null.
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public float Load()
        {
            return settings.SoundsVolume;
        }

        public void Save(float volume)
        {
            settings.SoundsVolume = volume;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InstallForPlayer()
        {
            SoundsSettings.InstallSharedStore(
                new LocalSoundsSettingsStore(new LocalSettingsManager(new PlayerPrefsStore())));
        }
    }
}
