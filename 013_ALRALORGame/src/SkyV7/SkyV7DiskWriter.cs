/*
 * Streams a cache payload into a temporary file behind a fixed header, hashing it with SHA-256 as
 * it goes. On commit it writes the hash into the header and renames the file into its final place.
 * The constructor creates the file and writes the header, AppendAsync adds bytes up to exactly the
 * expected count, CommitAsync seals the file and CloseAsync abandons it or tidies up. AppendAsync,
 * CommitAsync and CloseAsync each run on the thread pool under the session's Gate lock, and the
 * shared Files lock guards the rename and the LiveWrites set.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ALRALOR.Game.SkyV7
{
    public sealed class SkyV7DiskWriter : IDisposable
    {
        readonly string temporary;
        readonly string final;
        readonly SHA256 hash = SHA256.Create();
        readonly long expected;
        readonly System.IO.FileStream stream;
        long written;
        bool closed;

        public SkyV7CacheSession Session { get; }
        /// <summary>
        /// Used as the label when errors are reported to the session.
        /// </summary>
        public string Key => Path.GetFileNameWithoutExtension(final);

        internal SkyV7DiskWriter(string temporary, string final, string key, int size,
            long expected, SkyV7CacheSession session)
        {
            this.temporary = temporary;
            this.final = final;
            this.expected = expected;
            Session = session;
            stream = new System.IO.FileStream(temporary, FileMode.CreateNew,
                FileAccess.ReadWrite, FileShare.None);
            try
            {
                // Reserves header plus payload up front. The header is 8 magic bytes, the raw key
                // bytes with no length prefix, a 4-byte size, an 8-byte expected length and a
                // 32-byte hash slot, so the slot sits at offset 84 and the header ends at 116 only
                // when the key is 64 ASCII bytes.
                stream.SetLength(expected + 116L);
                // leaveOpen keeps the stream usable after the writer is disposed, so appends
                // continue right after the header.
                using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
                writer.Write(Encoding.ASCII.GetBytes("U2SKY001"));
                writer.Write(Encoding.ASCII.GetBytes(key));
                writer.Write(size);
                writer.Write(expected);
                writer.Write(new byte[32]);
            }
            catch
            {
                // If building the header fails, the handle and the hash are released and the
                // partial file is deleted before the exception is rethrown.
                try { stream.Dispose(); } catch { }
                hash.Dispose();
                SkyV7DiskCache.Cleanup(temporary, Session);
                throw;
            }
        }

        public Task AppendAsync(byte[] bytes) => Task.Run(() =>
        {
            lock (Session.Gate)
            {
                Session.RequireEnabled();
                try
                {
                    Session.Before("append");
                    // Rejects any chunk that would push the total past expected; e.g. with
                    // expected 100 and written 96, a 5-byte chunk throws and nothing is written.
                    if (closed || written + bytes.Length > expected)
                        throw new InvalidDataException("Cache payload overflow/closed");
                    stream.Write(bytes, 0, bytes.Length);
                    // The hash covers payload bytes only, not the header.
                    hash.TransformBlock(bytes, 0, bytes.Length, null, 0);
                    written += bytes.Length;
                }
                catch (Exception error)
                {
                    Session.Fail(error, "append", Key);
                    throw;
                }
            }
        });
        public Task CommitAsync() => Task.Run(() =>
        {
            lock (Session.Gate)
            {
                Session.RequireEnabled();
                try
                {
                    Session.Before("commit");
                    // Commit needs the exact byte count; a short payload is an error rather than
                    // being padded.
                    if (closed || written != expected) throw new InvalidDataException("Incomplete sky cache");
                    hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    // Seeks back to the hash slot; Flush(true) pushes the data to disk before the
                    // handle closes and the file is renamed.
                    stream.Position = 84L;
                    stream.Write(hash.Hash!, 0, 32);
                    stream.Flush(true);
                    stream.Dispose();
                    hash.Dispose();
                    closed = true;
                    lock (SkyV7DiskCache.Files)
                    {
                        // Replace swaps in over an existing final file; Move is used when there is
                        // none, since Replace needs the destination to exist.
                        if (File.Exists(final)) File.Replace(temporary, final, null);
                        else File.Move(temporary, final);
                        SkyV7DiskCache.LiveWrites.Remove(temporary);
                    }
                    Session.Writing.Remove(temporary);
                    Session.Known.TryAdd(final, 0);
                    // Clears any earlier validation record for this path, since the file under it
                    // has just changed.
                    Session.Validated.Remove(final);
                }
                catch (Exception error)
                {
                    Session.Fail(error, "commit", Key);
                    throw;
                }
            }
        });
        public Task CloseAsync() => Task.Run(() =>
        {
            lock (Session.Gate)
            {
                // The closed flag makes disposal run once, whether or not commit already closed
                // the writer; later calls only repeat the cleanup.
                if (!closed)
                {
                    closed = true;
                    try
                    {
                        stream.Dispose();
                    }
                    catch (Exception error)
                    {
                        // Errors while disposing the stream are reported but not rethrown, so the
                        // cleanup below still runs.
                        Session.Fail(error, "close-writer", Key);
                    }
                    hash.Dispose();
                }
                SkyV7DiskCache.Cleanup(temporary, Session);
                Session.Writing.Remove(temporary);
                lock (SkyV7DiskCache.Files) SkyV7DiskCache.LiveWrites.Remove(temporary);
            }
        });
        /// <summary>
        /// Starts CloseAsync and returns without waiting for it.
        /// </summary>
        public void Dispose() { CloseAsync(); }
    }
}
