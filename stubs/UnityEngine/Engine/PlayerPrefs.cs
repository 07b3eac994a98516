// Stand-in for the Unity engine (PlayerPrefs): kept in one JSON file, <persistentDataPath>/PlayerPrefs.json,
// of the form {"ints":{...},"floats":{...},"strings":{...}}; written by Save() and at shutdown.
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Nothing in this stub throws this exception; Unity throws it on the web platform when a Set
    /// call would take the prefs past their storage limit.
    /// </summary>
    public class PlayerPrefsException : Exception { public PlayerPrefsException(string error) : base(error) { } }

    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new();
            public Dictionary<string, float> floats { get; set; } = new();
            public Dictionary<string, string> strings { get; set; } = new();
        }
        static Store s_Store;
        static string s_LoadedFrom;
        static readonly object s_Lock = new object();

        public static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Store Data
        {
            get
            {
                if (s_Store != null && s_LoadedFrom == FilePath) return s_Store;
                s_LoadedFrom = FilePath;
                try { s_Store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) ?? new Store() : new Store(); }
                catch (Exception e) { Debug.LogWarning("[PlayerPrefs] unreadable " + FilePath + ": " + e.Message); s_Store = new Store(); }
                return s_Store;
            }
        }
        static void Remove(string key) { Data.ints.Remove(key); Data.floats.Remove(key); Data.strings.Remove(key); }

        public static void SetInt(string key, int value) { lock (s_Lock) { Remove(key); Data.ints[key] = value; } }
        public static void SetFloat(string key, float value) { lock (s_Lock) { Remove(key); Data.floats[key] = value; } }
        public static void SetString(string key, string value) { lock (s_Lock) { Remove(key); Data.strings[key] = value ?? ""; } }
        public static int GetInt(string key, int defaultValue = 0) { lock (s_Lock) return Data.ints.TryGetValue(key, out var v) ? v : defaultValue; }
        public static float GetFloat(string key, float defaultValue = 0f) { lock (s_Lock) return Data.floats.TryGetValue(key, out var v) ? v : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { lock (s_Lock) return Data.strings.TryGetValue(key, out var v) ? v : defaultValue; }
        public static bool HasKey(string key) { lock (s_Lock) return Data.ints.ContainsKey(key) || Data.floats.ContainsKey(key) || Data.strings.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_Lock) Remove(key); }
        public static void DeleteAll() { lock (s_Lock) { Data.ints.Clear(); Data.floats.Clear(); Data.strings.Clear(); } }
        public static void Save()
        {
            lock (s_Lock)
            {
                if (s_Store == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(s_Store, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }
}
