/*
 * Persists mouse X sensitivity and Y inversion as a small JSON record. Save copies the immutable
 * ControlsOverride into the serializable Record and writes it to disk. Load reads that record back
 * and rebuilds an override, returning null when the file is missing or its data cannot be used.
 * Neither method throws: failures are logged as warnings.
 */
using System;
using System.IO;
using UnityEngine;

namespace ALRALOR.UI.Menu
{
    /// <summary>Сохранённая поправка управления: чувствительность мыши по X и инверсия Y.</summary>
    public sealed class ControlsOverride
    {
        public ControlsOverride(float sensitivityX, bool invertY)
        {
            SensitivityX = sensitivityX;
            InvertY = invertY;
        }

        public float SensitivityX { get; }
        public bool InvertY { get; }
    }

    /// <summary>
    /// Хранит <see cref="ControlsOverride"/> в JSON-файле UserSettings/Controls.json в каталоге root
    /// (null — Application.persistentDataPath; туда же LegacyDataPathMigration переносит старый файл).
    /// Нет файла или он испорчен — поправки нет.
    /// </summary>
    public sealed class ControlsJsonStore : IControlsSettingsStore
    {
        public const string DirectoryName = "UserSettings";
        public const string FileName = "Controls.json";

        /// <summary>
        /// Record exists because JsonUtility serializes the public fields of a [Serializable]
        /// class, not the get-only properties of ControlsOverride.
        /// </summary>
        [Serializable]
        sealed class Record
        {
            public float sensitivityX;
            public bool invertY;
        }

        readonly string root;

        public ControlsJsonStore(string root) { this.root = root; }

        /// <summary>
        /// A null or empty root falls back to persistentDataPath; for root "/tmp/x" the path is
        /// /tmp/x/UserSettings/Controls.json.
        /// </summary>
        string FilePath => Path.Combine(string.IsNullOrEmpty(root) ? Application.persistentDataPath : root, DirectoryName, FileName);

        public ControlsOverride Load()
        {
            try
            {
                var path = FilePath;
                if (!File.Exists(path)) return null;
                var record = JsonUtility.FromJson<Record>(File.ReadAllText(path));
                // A NaN or infinite sensitivity rejects the whole record, invertY included, so
                // callers get no override at all.
                if (record == null || float.IsNaN(record.sensitivityX) || float.IsInfinity(record.sensitivityX)) return null;
                return new ControlsOverride(record.sensitivityX, record.invertY);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Controls] stored controls not read: " + exception.Message);
                return null;
            }
        }

        public void Save(ControlsOverride value)
        {
            // A null value writes nothing, and any earlier file stays as it is.
            if (value == null) return;
            try
            {
                var path = FilePath;
                // CreateDirectory makes the UserSettings folder when it is missing and does
                // nothing when it exists, so the first save can succeed.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonUtility.ToJson(new Record { sensitivityX = value.SensitivityX, invertY = value.InvertY }));
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Controls] controls not saved: " + exception.Message);
            }
        }
    }
}
