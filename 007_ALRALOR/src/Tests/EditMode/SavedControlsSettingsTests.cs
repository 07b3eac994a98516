/*
 * Checks that the sensitivity and sounds volume set on one pair of settings objects are read back
 * by a second pair built the same way, as a new session would build them. The persistent data path
 * points at a fresh temp directory for the run, and the finally block puts it back and deletes the
 * directory.
 */
using System.IO;
using ALRALOR.Game;
using ALRALOR.UI.Menu;
using U2.Settings;
using UnityEngine;

namespace ALRALOR.Tests.EditMode
{
    public sealed class SavedControlsSettingsTests
    {
        // The keybindings screen's two sliders as the game stores them: sensitivity in UserSettings/Controls.json,
        // the sounds volume in PlayerPrefs; the next session's settings read them back.
        [Test]
        public void SensitivityAndSoundsVolume_SavedAreLoadedByTheNextSession()
        {
            // The old path is kept so it can be restored; the random file name keeps each run in
            // its own directory.
            string before = Application.persistentDataPath, root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            EngineHost.SetPaths(persistentDataPath: root);
            try
            {
                // The first pair only writes; nothing checks its own values, so the asserts prove
                // that a reload happened.
                new ControlsSettings(1f, false, 0.1f, 5f, new ControlsJsonStore(null)).SetSensitivityX(2.5f);
                new SoundsSettings(new LocalSoundsSettingsStore(new LocalSettingsManager(new PlayerPrefsStore()))).SetVolume(0.4f);

                var controls = new ControlsSettings(1f, false, 0.1f, 5f, new ControlsJsonStore(null));
                var sounds = new SoundsSettings(new LocalSoundsSettingsStore(new LocalSettingsManager(new PlayerPrefsStore())));
                Assert.That(File.Exists(Path.Combine(root, "UserSettings", "Controls.json")), Is.True);
                Assert.That(controls.SensitivityLabel, Is.EqualTo("2.5"));
                // The stored 0.4 volume is shown as the label "40%".
                Assert.That(sounds.Label, Is.EqualTo("40%"));
            }
            finally
            {
                EngineHost.SetPaths(persistentDataPath: before);
                Directory.Delete(root, true);
            }
        }
    }
}
