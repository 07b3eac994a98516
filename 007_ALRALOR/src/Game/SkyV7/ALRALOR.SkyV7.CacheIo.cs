/*
 * Writes one sky cache entry to a temporary file and, on commit, moves it into place as the final
 * file. The constructor reserves the whole file and writes a header with a zeroed 32-byte digest
 * slot. AppendAsync then streams payload bytes while feeding them to SHA-256, and CommitAsync
 * checks the byte count, stamps the digest into the header and renames the file. Each step runs on
 * the thread pool under the session's Gate lock, so calls must come in order: appends, then one
 * commit, then close.
 */
namespace ALRALOR.Game.SkyV7;

public sealed class SkyV7DiskWriter : IDisposable
{
    private readonly string temporary;
    private readonly string final;
    private readonly long expected;
    private readonly FileStream stream;
    private readonly System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create();
    public SkyV7CacheSession Session { get; }
    public string Key => Path.GetFileNameWithoutExtension(final);
    private long written;
    private bool closed;
    internal SkyV7DiskWriter(string temporary, string final, string key, int size, long expected, SkyV7CacheSession session)
    {
        this.temporary = temporary;
        this.final = final;
        this.expected = expected;
        Session = session;
        stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        try
        {
            // The file is sized up front to the payload plus 116 header bytes. The BinaryWriter is
            // told to leave the stream open, and its writes leave the position just after the
            // header, where appends continue.
            stream.SetLength(expected + 116);
            using var header = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
            header.Write(System.Text.Encoding.ASCII.GetBytes("U2SKY001"));
            header.Write(System.Text.Encoding.ASCII.GetBytes(key));
            header.Write(size);
            header.Write(expected);
            header.Write(new byte[32]);
        }
        catch
        {
            try { stream.Dispose(); } catch { }
            hash.Dispose();
            SkyV7DiskCache.Cleanup(temporary, Session);
            throw;
        }
    }

    public Task AppendAsync(byte[] bytes) => Task.Run(() => { lock (Session.Gate) { Session.RequireEnabled(); try { Session.Before("append"); if (closed || written + bytes.Length > expected) throw new InvalidDataException("Cache payload overflow/closed"); stream.Write(bytes, 0, bytes.Length); hash.TransformBlock(bytes, 0, bytes.Length, null, 0); written += bytes.Length; } catch (Exception exception) { Session.Fail(exception, "append", Path.GetFileNameWithoutExtension(final)); throw; } } });

    /// <summary>
    /// Only an exact byte count commits: with expected 1000 and 999 written, it throws. The digest
    /// covers only the appended payload, not the header, and goes at offset 84; 84 + 32 equals the
    /// 116 reserved header bytes, so the digest ends the header.
    /// </summary>
    public Task CommitAsync() => Task.Run(() => { lock (Session.Gate) { Session.RequireEnabled(); try { Session.Before("commit"); if (closed || written != expected) throw new InvalidDataException("Incomplete sky cache"); hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            // Replace is used when a final file already exists and Move otherwise. The path is
            // then recorded in Known and dropped from Validated, and the temporary path leaves
            // both the Writing and LiveWrites sets.
            stream.Position = 84; stream.Write(hash.Hash!, 0, 32); stream.Flush(true); stream.Dispose(); hash.Dispose(); closed = true; lock (SkyV7DiskCache.Files) { if (File.Exists(final)) File.Replace(temporary, final, null); else File.Move(temporary, final); SkyV7DiskCache.LiveWrites.Remove(temporary); } Session.Writing.Remove(temporary); Session.Known.TryAdd(final, 0); Session.Validated.Remove(final); } catch (Exception exception) { Session.Fail(exception, "commit", Path.GetFileNameWithoutExtension(final)); throw; } } });

    /// <summary>
    /// The stream and hash are disposed at most once because of the closed flag. On every call,
    /// including after a commit, the temporary path is passed to Cleanup and removed from Writing
    /// and LiveWrites.
    /// </summary>
    public Task CloseAsync() => Task.Run(() => { lock (Session.Gate) { if (!closed) { closed = true; try { stream.Dispose(); } catch (Exception exception) { Session.Fail(exception, "close-writer", Path.GetFileNameWithoutExtension(final)); } hash.Dispose(); } SkyV7DiskCache.Cleanup(temporary, Session); Session.Writing.Remove(temporary); lock (SkyV7DiskCache.Files) SkyV7DiskCache.LiveWrites.Remove(temporary); } });

    /// <summary>
    /// Starts CloseAsync without waiting for it, so cleanup may still be running when Dispose
    /// returns.
    /// </summary>
    public void Dispose() => CloseAsync();
}
