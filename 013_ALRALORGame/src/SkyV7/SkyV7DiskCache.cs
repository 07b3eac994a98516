/*
 * Stores sky payloads on disk as key.sky files under a root folder. Each file has a 116-byte
 * header followed by the payload. SkyV7CacheSession holds counters, the first failure, a disable
 * flag, and sets of known and already-hashed paths; its Gate lock serializes the disk work. The
 * static Files lock guards process-wide open-reader counts and in-flight write paths. ReadAsync
 * validates a file and returns a reader that can be forked onto one shared stream. BeginWriteAsync
 * evicts least-recently-accessed entries that no reader holds open until the new file fits the
 * limit, then hands out a writer on a unique .partial path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ALRALOR.Game.SkyV7
{
    public sealed class SkyV7CacheSession
    {
        readonly Action<string> beforeIo;
        int disabled, failures, reads, writes;
        public Action<string> Diagnostic { get; set; }
        public string FirstFailure { get; private set; }

        public int HashChecks => System.Threading.Volatile.Read(ref hashes);
        /// <summary>
        /// The tick totals are Stopwatch timestamps, so dividing by Stopwatch.Frequency and
        /// multiplying by 1000 gives milliseconds.
        /// </summary>
        public double HashWallMs => System.Threading.Interlocked.Read(ref hashTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        public double ReadWallMs => System.Threading.Interlocked.Read(ref readTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        public long ReadBytes => System.Threading.Interlocked.Read(ref readBytes);
        public int ReadGateAttempts => System.Threading.Volatile.Read(ref readGateAttempts);
        public int ReadGateAcquires => System.Threading.Volatile.Read(ref readGateAcquires);
        public double ReadGateWaitWallMs => System.Threading.Interlocked.Read(ref readGateWaitTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        /// <summary>
        /// The returned timestamp must be passed to EndReadGateWait once Gate is held. Attempts
        /// minus acquires is the number of callers still waiting.
        /// </summary>
        internal long BeginReadGateWait() { var s = System.Diagnostics.Stopwatch.GetTimestamp(); System.Threading.Interlocked.Increment(ref readGateAttempts); return s; }
        internal void EndReadGateWait(long started) { System.Threading.Interlocked.Add(ref readGateWaitTicks, System.Diagnostics.Stopwatch.GetTimestamp() - started); System.Threading.Interlocked.Increment(ref readGateAcquires); }
        internal void HashTime(long ticks) { System.Threading.Interlocked.Increment(ref hashes); System.Threading.Interlocked.Add(ref hashTicks, ticks); }
        internal void ReadTime(long ticks, int count) { System.Threading.Interlocked.Add(ref readTicks, ticks); System.Threading.Interlocked.Add(ref readBytes, count); }

        /// <summary>
        /// Writing and Validated are plain collections; in this code they are touched only while
        /// Gate is held.
        /// </summary>
        internal readonly object Gate = new object();
        /// <summary>
        /// Full paths of .sky files this session has opened successfully. Only the keys matter; the
        /// byte value is unused.
        /// </summary>
        internal readonly ConcurrentDictionary<string, byte> Known = new ConcurrentDictionary<string, byte>();
        internal readonly HashSet<string> Writing = new HashSet<string>();
        /// <summary>
        /// Maps a path to a fingerprint of file length, last write time and stored hash. A match
        /// lets ReadAsync skip rehashing the payload.
        /// </summary>
        internal readonly Dictionary<string, string> Validated = new Dictionary<string, string>();
        long hashTicks, readTicks, readBytes, readGateWaitTicks;
        int hashes, readGateAttempts, readGateAcquires, firstFailure, failureLogged;
        public SkyV7CacheSession(Action<string> beforeIo = null) { this.beforeIo = beforeIo; }
        public bool Disabled => System.Threading.Volatile.Read(ref disabled) != 0;
        public int Failures => System.Threading.Volatile.Read(ref failures);
        public int ReadAttempts => System.Threading.Volatile.Read(ref reads);
        public int WriteAttempts => System.Threading.Volatile.Read(ref writes);
        public void Disable() { System.Threading.Interlocked.Exchange(ref disabled, 1); }
        /// <summary>
        /// Only the low 16 bits of HResult are compared. Access and security exceptions, and IO
        /// exceptions with the listed codes, disable the session for good. Every failure is
        /// counted, but only the first builds FirstFailure, thanks to the CompareExchange on
        /// firstFailure.
        /// </summary>
        internal void Fail(Exception error, string operation, string key)
        {
            var code = error.HResult & 0xFFFF;
            bool fatal = error is UnauthorizedAccessException || error is System.Security.SecurityException ||
                         (error is IOException && (code == 5 || code == 39 || code == 112 || code == 28));
            if (fatal) System.Threading.Interlocked.Exchange(ref disabled, 1);
            System.Threading.Interlocked.Increment(ref failures);
            if (System.Threading.Interlocked.CompareExchange(ref firstFailure, 1, 0) == 0)
                FirstFailure = "native-disk-cache failure operation=" + operation + " key=" + key +
                    " reason=" + error.GetType().Name + " code=" + code + " fatal=" + fatal;
        }
        /// <summary>
        /// Hands the first failure to Diagnostic at most once per session. If no failure has
        /// happened yet, later calls can still log it.
        /// </summary>
        public void FlushDiagnostic()
        {
            var text = FirstFailure;
            if (text != null && System.Threading.Interlocked.CompareExchange(ref failureLogged, 1, 0) == 0)
                Diagnostic?.Invoke(text);
        }
        /// <summary>
        /// Only "read" and "write" are counted. Other operation names such as "chunk-read" reach
        /// the hook without being counted.
        /// </summary>
        internal void Before(string operation)
        {
            if (operation == "read") reads++;
            if (operation == "write") writes++;
            beforeIo?.Invoke(operation);
        }
        internal void RequireEnabled() { if (Disabled) throw new IOException("Sky cache disabled for this session"); }
    }

    public sealed class SkyV7DiskCache
    {
        /// <summary>
        /// 116 bytes is 8 for the ASCII tag, 64 for the key, 4 for the size, 8 for the payload
        /// length and 32 for the SHA-256 hash.
        /// </summary>
        public const int HeaderBytes = 116;
        public const long DefaultLimit = 1073742224L;
        readonly string root;
        readonly long? fixedLimit;
        /// <summary>
        /// A limit fixed in the constructor always wins. Otherwise the working limit applies, which
        /// ConfigureWorkingSet may raise.
        /// </summary>
        internal long Limit => fixedLimit ?? Interlocked.Read(ref workingLimit);
        long workingLimit = DefaultLimit;
        public SkyV7CacheSession Session { get; }
        public SkyV7DiskCache(string root, long? limit = null, SkyV7CacheSession session = null)
        {
            this.root = Path.GetFullPath(root);
            fixedLimit = limit;
            Session = session ?? new SkyV7CacheSession();
        }
        internal void ConfigureWorkingSet(int files, int size)
        {
            // PayloadBytes returns long, so the product is computed as long. The working limit
            // never drops below DefaultLimit. For example, files=2 and size=4 give
            // 2*(116+1008)=2248, so DefaultLimit stays.
            Interlocked.Exchange(ref workingLimit, Math.Max(DefaultLimit, files * (HeaderBytes + PayloadBytes(size))));
        }
        /// <summary>
        /// BinaryWriter length-prefixes each string and null counts as empty, so ("ab","c") and
        /// ("a","bc") hash differently. The result is 64 lowercase hex characters, the exact form
        /// ValidateKey demands.
        /// </summary>
        public static string Key(params string[] parts)
        {
            using (var bytes = new MemoryStream())
            {
                using (var w = new BinaryWriter(bytes, Encoding.UTF8, true))
                    foreach (var part in parts) w.Write(part ?? "");
                using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes.ToArray())).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Size must be a power of two from 1 to 2048. The loop adds side*side*6*8 for each halving
        /// down to 1. For size=4 the sides are 4, 2 and 1, giving (16+4+1)*48=1008 bytes.
        /// </summary>
        public static long PayloadBytes(int size)
        {
            if (size < 1 || size > 2048 || (size & (size - 1)) != 0) throw new ArgumentOutOfRangeException("size");
            long total = 0; for (int side = size; side > 0; side >>= 1) total += (long)side * side * 6 * 8;
            return total;
        }
        /// <summary>
        /// This reflects only what this session has opened, not what is currently on disk.
        /// </summary>
        public bool HasCommitted(string key) => !Session.Disabled && Session.Known.ContainsKey(Path.Combine(root,key+".sky"));
        static void ValidateKey(string key)
        {
            if (key.Length!=64 || key.Any(c=>!((c>='0'&&c<='9')||(c>='a'&&c<='f')))) throw new ArgumentException("Invalid cache key");
        }
        /// <summary>
        /// A disabled session, a plain miss and any error all give null rather than a faulted task;
        /// errors are recorded through Session.Fail.
        /// </summary>
        public Task<SkyV7DiskReader> ReadAsync(string key, int size)
        {
            if (Session.Disabled) return Task.FromResult<SkyV7DiskReader>(null);
            return Task.Run(() =>
            {
                long gateWait = Session.BeginReadGateWait();
                lock (Session.Gate)
                {
                Session.EndReadGateWait(gateWait);
                // The flag is checked again after taking Gate, because another thread may have
                // disabled the session while this one waited.
                if (Session.Disabled) return (SkyV7DiskReader)null;
                try
                {
                    ValidateKey(key);
                    var expected = PayloadBytes(size); var path = Path.Combine(root, key + ".sky");
                    Session.Before("read");
                    lock (Files)
                    {
                        FileStream stream;
                        // The access time is bumped only when no reader holds the path open;
                        // eviction sorts by access time, so this marks the entry as recently used.
                        // FileShare.Delete lets the file be deleted while this stream stays open.
                        try { if (!Readers.ContainsKey(path)) File.SetLastAccessTimeUtc(path, DateTime.UtcNow); stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); }
                        catch (FileNotFoundException) { CheckMiss(path, key); return null; }
                        catch (DirectoryNotFoundException) { CheckMiss(path, key); return null; }
                        try
                        {
                            using (var r = new BinaryReader(stream, Encoding.UTF8, true))
                            {
                                // Any mismatch in length, tag, key, size or payload length throws
                                // into the outer catch, which forgets the path and records the
                                // failure.
                                if (stream.Length != HeaderBytes + expected || Encoding.ASCII.GetString(r.ReadBytes(8)) != "U2SKY001" || Encoding.ASCII.GetString(r.ReadBytes(64)) != key || r.ReadInt32() != size || r.ReadInt64() != expected)
                                    throw new InvalidDataException("Wrong sky cache header");
                                var expectedHash = r.ReadBytes(32);
                                // If the length, write time and stored hash are unchanged since
                                // the last good check, the full hash is skipped.
                                var fingerprint = stream.Length + ":" + File.GetLastWriteTimeUtc(path).Ticks + ":" + Convert.ToBase64String(expectedHash);
                                if (!(Session.Validated.TryGetValue(path, out var previous) && previous == fingerprint))
                                {
                                    var timing = Stopwatch.GetTimestamp();
                                    // The stream is positioned just after the header, so
                                    // ComputeHash covers the payload only.
                                    try { using (var sha = SHA256.Create()) { if (!expectedHash.SequenceEqual(sha.ComputeHash(stream))) throw new InvalidDataException("Sky cache hash mismatch"); } }
                                    finally { Session.HashTime(Stopwatch.GetTimestamp() - timing); }
                                    Session.Validated[path] = fingerprint;
                                }
                            }
                            // Hashing leaves the stream at the end, or it was skipped, so the
                            // stream is rewound to the payload start.
                            stream.Position = HeaderBytes;
                            // The per-path open count pins the file: eviction in BeginWriteAsync
                            // skips any path present here.
                            Readers.TryGetValue(path, out var count); Readers[path] = count + 1;
                            Session.Known.TryAdd(path, 0);
                            return new SkyV7DiskReader(stream, path, Session);
                        }
                        catch { stream.Dispose(); throw; }
                    }
                }
                catch (Exception error) { var p = Path.Combine(root, key + ".sky"); Session.Known.TryRemove(p, out _); Session.Validated.Remove(p); Session.Fail(error, "open-read", key); return null; }
            }
            });
        }
        /// <summary>
        /// Separates a plain miss, which returns normally, from failures. A path this session had
        /// opened but which has now vanished counts as an eviction. The loop walks from root up to
        /// the first ancestor that exists and requires it to be a folder. If root itself exists, a
        /// .partial for this key that this session is not writing marks the entry incomplete.
        /// </summary>
        void CheckMiss(string path, string key)
        {
            if (Session.Known.ContainsKey(path)) throw new IOException("Previously available cache entry was evicted");
            for (var parent=root; !string.IsNullOrEmpty(parent); parent=Path.GetDirectoryName(parent))
            {
                FileAttributes attributes;
                try { attributes = File.GetAttributes(parent); } catch(FileNotFoundException){continue;} catch(DirectoryNotFoundException){continue;}
                if((attributes&FileAttributes.Directory)==0) throw new IOException("Cache parent is not a directory");
                if(parent==root && Directory.GetFiles(root,key+".*.partial").Any(p=>!Session.Writing.Contains(p))) throw new InvalidDataException("Incomplete cache entry");
                break;
            }
        }
        public Task<SkyV7DiskWriter> BeginWriteAsync(string key, int size)
        {
            // As with reads, every failure returns null and is recorded, so callers cannot tell a
            // full cache from a disabled one except through the session.
            if (Session.Disabled) return Task.FromResult<SkyV7DiskWriter>(null);
            return Task.Run(() =>
            {
                lock (Session.Gate)
                {
                if (Session.Disabled) return (SkyV7DiskWriter)null;
                try
                {
                    ValidateKey(key);
                    var payload = PayloadBytes(size); var finalBytes = payload + HeaderBytes; Session.Before("write");
                    lock (Files)
                    {
                        var limit = Limit;
                        // An entry bigger than the whole limit can never fit, however much is
                        // evicted.
                        if (finalBytes > limit) throw new IOException("Cache quota exhausted");
                        Directory.CreateDirectory(root);
                        // A partial file not begun by any cache instance in this process is an
                        // orphan from an interrupted write. It is recorded as a failure and then
                        // deleted.
                        foreach (var partial in new DirectoryInfo(root).GetFiles("*.partial").Where(f=>!Session.Writing.Contains(f.FullName) && !LiveWrites.Contains(f.FullName)))
                        { Session.Fail(new InvalidDataException("Orphaned cache write"), "orphan-cleanup", partial.Name.Split('.')[0]); File.Delete(partial.FullName); }
                        // Partials are listed again after the orphan sweep, so writes in progress
                        // still count toward used space.
                        var partials = new DirectoryInfo(root).GetFiles("*.partial");
                        // The oldest access time is evicted first, with the file name breaking
                        // ties so the order is stable.
                        var entries = new DirectoryInfo(root).GetFiles("*.sky").OrderBy(f=>f.LastAccessTimeUtc).ThenBy(f=>f.Name).ToArray();
                        long used = entries.Sum(f=>f.Length)+partials.Sum(f=>f.Length);
                        foreach (var candidate in entries)
                        {
                            if (used + finalBytes <= limit) break;
                            // Entries with open readers are skipped. Removing an evicted path from
                            // Known makes a later read of that key a plain miss rather than an
                            // eviction error.
                            if (!Readers.ContainsKey(candidate.FullName)) { File.Delete(candidate.FullName); Session.Known.TryRemove(Path.Combine(root, candidate.Name), out _); used -= candidate.Length; }
                        }
                        // Used space is still over the limit after evicting every unpinned entry,
                        // so the remaining space is held by open readers.
                        if (used + finalBytes > limit) throw new IOException("Cache quota pinned by active readers");
                        // A fresh GUID keeps concurrent writes for the same key from sharing a
                        // file; the writer is given key.sky as its final path.
                        var pathInner = Path.Combine(root, key + "." + Guid.NewGuid().ToString("N") + ".partial");
                        var writer = new SkyV7DiskWriter(pathInner, Path.Combine(root, key + ".sky"), key, size, payload, Session);
                        // Registering the partial in both sets stops the orphan sweep and
                        // CheckMiss from treating it as abandoned.
                        Session.Writing.Add(pathInner);
                        LiveWrites.Add(pathInner);
                        return writer;
                    }
                }
                catch (Exception error) { Session.Fail(error, "begin-write", key); return null; }
            }
            });
        }
        /// <summary>
        /// A failed delete is recorded against the key, taken as the file name up to its first dot.
        /// </summary>
        internal static void Cleanup(string path, SkyV7CacheSession session)
        { try { File.Delete(path); } catch(Exception error){ session.Fail(error,"cleanup",Path.GetFileName(path).Split('.')[0]); } }
        /// <summary>
        /// These are static, so the reader counts and in-flight writes are shared by every cache
        /// instance in the process.
        /// </summary>
        internal static readonly object Files = new object();
        internal static readonly Dictionary<string, int> Readers = new Dictionary<string, int>();
        internal static readonly HashSet<string> LiveWrites = new HashSet<string>();
    }

    public sealed class SkyV7DiskReader : IDisposable
    {
        /// <summary>
        /// Shared by a reader and all of its forks. References starts at 1 for the reader that
        /// ReadAsync creates.
        /// </summary>
        sealed class Owner
        {
            internal readonly FileStream Stream;
            internal readonly string Path;
            internal readonly SkyV7CacheSession Session;
            internal bool Closed, Failed;
            internal int References = 1;
            internal Owner(FileStream stream, string path, SkyV7CacheSession session) { Stream = stream; Path = path; Session = session; }
        }
        readonly Owner owner;
        bool closed;
        /// <summary>
        /// Each reader keeps its own position, and a fork starts again at the payload start rather
        /// than at its parent's position. ReadExact sets Stream.Position under Gate before each
        /// read, so forks can share one stream.
        /// </summary>
        long position = ALRALOR.Game.SkyV7.SkyV7DiskCache.HeaderBytes;
        public ALRALOR.Game.SkyV7.SkyV7CacheSession Session => owner.Session;
        public string Key => Path.GetFileNameWithoutExtension(owner.Path);
        public bool IsUsable => !closed && !owner.Closed && !owner.Failed;
        internal SkyV7DiskReader(FileStream stream, string path, ALRALOR.Game.SkyV7.SkyV7CacheSession session) { owner = new Owner(stream, path, session); }
        private SkyV7DiskReader(Owner owner) { this.owner = owner; }
        public SkyV7DiskReader Fork()
        {
            long gateWait = Session.BeginReadGateWait();
            lock (Session.Gate)
            {
                Session.EndReadGateWait(gateWait);
                // A reader that has been closed, or that shares a failed or closed owner, cannot
                // be forked.
                if (!IsUsable) throw new OperationCanceledException("Sky cache reader retired");
                owner.References++;
                return new SkyV7DiskReader(owner);
            }
        }
        public Task<byte[]> ReadAsync(int count) => Task.Run(() => ReadExact(new byte[count]));
        public Task<byte[]> ReadIntoAsync(byte[] data) => Task.Run(() => ReadExact(data));
        public Task ReadBatchAsync(byte[][] chunks) => Task.Run(() => { foreach (var c in chunks) ReadExact(c); });
        /// <summary>
        /// Fills the whole buffer, looping over short reads, and throws if the file ends first. Any
        /// failure marks the shared owner as failed, so IsUsable turns false for every fork. The
        /// entry is also forgotten so that the next open rehashes it.
        /// </summary>
        byte[] ReadExact(byte[] data)
        {
            long gateWait = Session.BeginReadGateWait();
            lock (Session.Gate)
            {
            Session.EndReadGateWait(gateWait);
            if (closed || owner.Closed) throw new OperationCanceledException("Sky cache lease cancelled");
            Session.RequireEnabled();
            var timing = Stopwatch.GetTimestamp();
            int offset = 0;
            try
            {
                Session.Before("chunk-read");
                owner.Stream.Position = position;
                while (offset < data.Length)
                {
                    int read = owner.Stream.Read(data, offset, data.Length - offset);
                    if (read == 0) throw new EndOfStreamException();
                    offset += read;
                }
                position += offset;
                return data;
            }
            catch (Exception error) { owner.Failed = true; Session.Known.TryRemove(owner.Path, out _); Session.Validated.Remove(owner.Path); Session.Fail(error, "chunk-read", Key); throw; }
            finally { Session.ReadTime(Stopwatch.GetTimestamp() - timing, offset); }
            }
        }
        /// <summary>
        /// Closing is idempotent per reader. The stream is disposed only when the last fork closes.
        /// Only then is the process-wide count lowered, and the path is removed at zero so eviction
        /// can reclaim it.
        /// </summary>
        public Task CloseAsync() => Task.Run(() =>
        {
            lock (Session.Gate)
            {
            if (closed) return;
            closed = true;
            if (--owner.References!=0) return;
            owner.Closed=true;
            try { owner.Stream.Dispose(); }
            catch (Exception error) { Session.Fail(error, "close-reader", Key); }
            lock (ALRALOR.Game.SkyV7.SkyV7DiskCache.Files)
            {
                var remaining = ALRALOR.Game.SkyV7.SkyV7DiskCache.Readers[owner.Path] - 1;
                if (remaining == 0) ALRALOR.Game.SkyV7.SkyV7DiskCache.Readers.Remove(owner.Path); else ALRALOR.Game.SkyV7.SkyV7DiskCache.Readers[owner.Path] = remaining;
            }
            }
        });
        /// <summary>
        /// Close is started but not awaited, so Dispose returns before the stream is released.
        /// </summary>
        public void Dispose() { CloseAsync(); }
    }
}
