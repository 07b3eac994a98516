namespace ALRALOR.Server.Personal;

using System.IO;
using System.Text.Json;

/// <summary>
/// Запись файла состояния приватного мира: документ пишется во временный файл рядом и
/// переименованием заменяет прежний, так что на диске всегда целое состояние.
/// </summary>
public sealed class PersonalStateWriter
{
    public PersonalStateWriter(string statePath)
    {
        StatePath = Path.GetFullPath(statePath);
    }

    public string StatePath { get; }

    public void Write(PersonalWorldStateDocument document)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, PersonalStateJson.Options);
        var directory = Path.GetDirectoryName(StatePath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var temporary = StatePath + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, StatePath, overwrite: true);
    }
}
