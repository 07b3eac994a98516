namespace U2.Settings
{
    /// <summary>
    /// PlayerPrefs-like key/value persistence (radio host rotation, dispatcher voice memory).
    /// PlayerPrefsStore is the runtime implementation.
    /// </summary>
    public interface IKeyValueStore
    {
        int GetInt(string key, int defaultValue);
        string GetString(string key, string defaultValue);
        void SetInt(string key, int value);
        void SetString(string key, string value);
        void Save();
    }
}
