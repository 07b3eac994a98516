/*
 * Stores fixed-size sky payloads as files named by a 64-character hex key, each holding a 116-byte
 * header followed by the payload. SkyV7DiskCache opens an entry for reading only after checking
 * its header and payload hash. It prepares a partial file for writing after evicting the entries
 * with the oldest access time until the new one fits a byte quota. SkyV7DiskReader then reads the
 * payload in chunks through a stream shared by reference-counted forks. A SkyV7CacheSession holds
 * the per-session lock, counters, validation memo and first failure, and a fatal error disables it
 * so later opens return null.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// One session can be passed to several SkyV7DiskCache objects, and its Gate then serializes
    /// their opens, write preparations, forks, chunk reads and closes.
    /// </summary>
    public sealed class SkyV7CacheSession
    {
        /// <summary>
        /// Invoked with the operation name just before each read, write or chunk read, after the
        /// matching counter is bumped.
        /// </summary>
        readonly Action<string> beforeIo;
        /// <summary>
        /// disabled, firstFailure and failureLogged are 0/1 flags switched with Interlocked, so
        /// each switch takes effect once.
        /// </summary>
        int disabled, failures, reads, writes, hashes, firstFailure, failureLogged;
        /// <summary>
        /// Stopwatch tick totals. The properties below convert them as ticks * 1000 /
        /// Stopwatch.Frequency; for example, 5,000,000 ticks at a 10,000,000 Hz frequency is 500
        /// ms.
        /// </summary>
        long hashTicks, readTicks, readBytes, readGateWaitTicks;
        int readGateAttempts, readGateAcquires;
        public Action<string> Diagnostic { get; set; }
        public string FirstFailure { get; private set; }

        public int HashChecks { get { return Volatile.Read(ref hashes); } }
        public double HashWallMs { get { return Interlocked.Read(ref hashTicks) * 1000.0 / Stopwatch.Frequency; } }
        public double ReadWallMs { get { return Interlocked.Read(ref readTicks) * 1000.0 / Stopwatch.Frequency; } }
        public long ReadBytes { get { return Interlocked.Read(ref readBytes); } }
        public int ReadGateAttempts { get { return Volatile.Read(ref readGateAttempts); } }
        public int ReadGateAcquires { get { return Volatile.Read(ref readGateAcquires); } }
        public double ReadGateWaitWallMs { get { return Interlocked.Read(ref readGateWaitTicks) * 1000.0 / Stopwatch.Frequency; } }
        /// <summary>
        /// Counts an attempt before the caller blocks on Gate, and returns the start timestamp that
        /// EndReadGateWait needs once the lock is held.
        /// </summary>
        internal long BeginReadGateWait()
        {
            long started = Stopwatch.GetTimestamp();
            Interlocked.Increment(ref readGateAttempts);
            return started;
        }
        internal void EndReadGateWait(long started)
        {
            Interlocked.Add(ref readGateWaitTicks, Stopwatch.GetTimestamp() - started);
            Interlocked.Increment(ref readGateAcquires);
        }
        /// <summary>
        /// Called from a finally block, so hashes that end in a mismatch are still counted and
        /// timed.
        /// </summary>
        internal void HashTime(long ticks) { Interlocked.Increment(ref hashes); Interlocked.Add(ref hashTicks, ticks); }
        /// <summary>
        /// count is the number of bytes actually transferred, which is short of the request when a
        /// read fails midway.
        /// </summary>
        internal void ReadTime(long ticks, int count) { Interlocked.Add(ref readTicks, ticks); Interlocked.Add(ref readBytes, count); }
        /// <summary>
        /// Taken around open, write preparation, fork, chunk read and close, and guards the plain
        /// HashSet and Dictionary below in that code.
        /// </summary>
        internal readonly object Gate = new object();
        /// <summary>
        /// Full .sky paths this session has opened successfully. HasCommitted reports from this
        /// set, and CheckMiss treats a missing file listed here as an eviction rather than a plain
        /// miss.
        /// </summary>
        internal readonly ConcurrentDictionary<string, byte> Known = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Partial-file paths of writes started by this session; these are excluded from orphan
        /// cleanup and from the incomplete-entry check.
        /// </summary>
        internal readonly HashSet<string> Writing = new HashSet<string>();
        /// <summary>
        /// Maps a path to the length:write-time:hash stamp of a payload whose hash already matched,
        /// so a reopen skips rehashing until the file changes.
        /// </summary>
        internal readonly Dictionary<string, string> Validated = new Dictionary<string, string>();

        public SkyV7CacheSession(Action<string> beforeIo = null) { this.beforeIo = beforeIo; }
        public bool Disabled { get { return Volatile.Read(ref disabled) != 0; } }
        public int Failures { get { return Volatile.Read(ref failures); } }
        public int ReadAttempts { get { return Volatile.Read(ref reads); } }
        public int WriteAttempts { get { return Volatile.Read(ref writes); } }
        /// <summary>
        /// Only sets the flag; operations already past their Disabled check under Gate run to
        /// completion.
        /// </summary>
        public void Disable() { Interlocked.Exchange(ref disabled, 1); }
        internal void Fail(Exception error, string operation, string key)
        {
            // The low 16 bits of HResult are checked against a fixed set of IOException codes.
            // Unauthorized and security errors and those codes disable the session; any other
            // failure is only counted.
            int code = error.HResult & 65535;
            var fatal = error is UnauthorizedAccessException || error is System.Security.SecurityException ||
                        (error is IOException && (code == 5 || code == 39 || code == 112 || code == 28));
            if (fatal) Interlocked.Exchange(ref disabled, 1);
            Interlocked.Increment(ref failures);
            // Only the first failure in the session is described; later ones just raise Failures.
            if (Interlocked.CompareExchange(ref firstFailure, 1, 0) == 0)
                FirstFailure = "native-disk-cache failure operation=" + operation + " key=" + key
                    + " reason=" + error.GetType().Name + " code=" + code + " fatal=" + fatal;
        }
        /// <summary>
        /// Delivers the first failure to Diagnostic at most once per session. A call made before
        /// any failure does nothing and leaves the latch open for later calls.
        /// </summary>
        public void FlushDiagnostic()
        {
            var failure = FirstFailure;
            if (failure != null && Interlocked.CompareExchange(ref failureLogged, 1, 0) == 0) Diagnostic?.Invoke(failure);
        }
        /// <summary>
        /// Other operation names, such as chunk-read, still reach the hook but bump neither
        /// counter.
        /// </summary>
        internal void Before(string operation)
        {
            if (operation == "read") reads++;
            if (operation == "write") writes++;
            beforeIo?.Invoke(operation);
        }
        internal void RequireEnabled()
        {
            if (Disabled) throw new IOException("Sky cache disabled for this session");
        }
    }

    /// <summary>
    /// Each instance owns one root directory. Files, Readers and LiveWrites are static, so caches
    /// in one process see each other's open readers and in-progress writes.
    /// </summary>
    public sealed class SkyV7DiskCache
    {
        /// <summary>
        /// The header is 8 tag bytes, 64 key bytes, a 4-byte size, an 8-byte payload length and a
        /// 32-byte hash, exactly what ReadAsync consumes before hashing.
        /// </summary>
        public const int HeaderBytes = 116;
        public const long DefaultLimit = 1073742224L;
        readonly string root;
        readonly long? fixedLimit;
        long workingLimit = DefaultLimit;
        /// <summary>
        /// A limit passed to the constructor overrides both the default and anything
        /// ConfigureWorkingSet sets.
        /// </summary>
        internal long Limit { get { return fixedLimit ?? Interlocked.Read(ref workingLimit); } }
        internal static readonly object Files = new object();
        /// <summary>
        /// Open-reader count per full path, with all forks of one stream counted once. Eviction
        /// skips any path present here, and ReadAsync touches access time only when the path is
        /// absent.
        /// </summary>
        internal static readonly Dictionary<string, int> Readers = new Dictionary<string, int>();
        internal static readonly HashSet<string> LiveWrites = new HashSet<string>();
        public SkyV7CacheSession Session { get; }
        public SkyV7DiskCache(string root, long? limit = null, SkyV7CacheSession session = null)
        {
            // Root is made absolute once, so every path built from it, including the keys of
            // Readers and LiveWrites, is a full path comparable across caches.
            this.root = Path.GetFullPath(root); fixedLimit = limit; Session = session ?? new SkyV7CacheSession();
        }
        /// <summary>
        /// Sets the working limit to fit files entries of this size, but never below DefaultLimit.
        /// For example, files = 2 and size = 4 give 2 * (116 + 1008) = 2248 bytes, so DefaultLimit
        /// stays in force.
        /// </summary>
        internal void ConfigureWorkingSet(int files, int size)
        {
            Interlocked.Exchange(ref workingLimit, Math.Max(DefaultLimit, files * ((long)HeaderBytes + PayloadBytes(size))));
        }
        /// <summary>
        /// BinaryWriter writes each part with a length prefix, so ("ab", "c") and ("a", "bc") hash
        /// differently, and null counts as empty. The SHA-256 digest becomes 64 lowercase hex
        /// characters, the only form ValidateKey accepts.
        /// </summary>
        public static string Key(params string[] parts)
        {
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
                    foreach (var part in parts) bw.Write(part ?? "");
                using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(ms.ToArray())).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Accepts only powers of two from 1 to 2048, and sums s * s * 6 * 8 over size, size / 2,
        /// down to 1. Size 4 gives 768 + 192 + 48 = 1008 bytes.
        /// </summary>
        public static long PayloadBytes(int size)
        { if (size < 1 || size > 2048 || (size & (size - 1)) != 0) throw new ArgumentOutOfRangeException("size"); long n = 0; for (int s = size; s > 0; s >>= 1) n += (long)s * s * 6 * 8; return n; }
        public bool HasCommitted(string key)
        {
            // Reflects only what this session has seen, not the disk, and returns false once the
            // session is disabled.
            return !Session.Disabled && Session.Known.ContainsKey(Path.Combine(root, key + ".sky"));
        }
        /// <summary>
        /// Allowing only 64 lowercase hex characters keeps path separators out of the Path.Combine
        /// calls that use the key.
        /// </summary>
        static void ValidateKey(string key)
        {
            if (key.Length != 64 || key.Any(c => !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))) throw new ArgumentException("Invalid cache key");
        }
        public Task<SkyV7DiskReader> ReadAsync(string key, int size)
        {
            // Misses, failures and a disabled session all yield a null reader rather than a
            // faulted task.
            if (Session.Disabled) return Task.FromResult<SkyV7DiskReader>(null);
            return Task.Run<SkyV7DiskReader>(delegate
            {
                long waitStarted = Session.BeginReadGateWait();
                lock (Session.Gate)
                {
                    Session.EndReadGateWait(waitStarted);
                    // Rechecked under the lock, because Disable can happen while this task is
                    // queued or waiting.
                    if (Session.Disabled) return null;
                try
                {
                    ValidateKey(key);
                    long payload = PayloadBytes(size), expected = HeaderBytes + payload;
                    var path = Path.Combine(root, key + ".sky"); Session.Before("read");
                    lock (Files)
                    {
                        FileStream stream;
                        // Access time orders eviction, and is refreshed only when no reader
                        // already holds the file open.
                        try { if (!Readers.ContainsKey(path)) File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
                            stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                FileShare.Read | FileShare.Delete); }
                        catch (FileNotFoundException) { CheckMiss(path, key); return null; }
                        catch (DirectoryNotFoundException) { CheckMiss(path, key); return null; }
                    try
                    {
                        using (var br = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
                        {
                            // The length must match exactly; then the tag, key, size and payload
                            // length are compared in header order, and any mismatch counts as a
                            // corruption failure.
                            if (stream.Length != expected || System.Text.Encoding.ASCII.GetString(br.ReadBytes(8)) != "U2SKY001" ||
                                System.Text.Encoding.ASCII.GetString(br.ReadBytes(64)) != key || br.ReadInt32() != size ||
                                br.ReadInt64() != payload) throw new InvalidDataException("Wrong sky cache header");
                            var expectedHash = br.ReadBytes(32);
                            // The stamp ties a verification to the file's length, write time and
                            // stored hash, so a change to any of these forces a rehash.
                            var stamp = stream.Length + ":" + File.GetLastWriteTimeUtc(path).Ticks + ":" + Convert.ToBase64String(expectedHash);
                            string verified; if (!(Session.Validated.TryGetValue(path, out verified) && verified == stamp))
                            {
                                long hashStarted = Stopwatch.GetTimestamp(); try { using (SHA256 sha = SHA256.Create()) {
                                // ComputeHash reads from the current position, just past the 116
                                // header bytes, to the end, so only the payload is hashed.
                                if (!expectedHash.SequenceEqual(sha.ComputeHash(stream)))
                                    throw new InvalidDataException("Sky cache hash mismatch"); } } finally { Session.HashTime(Stopwatch.GetTimestamp() - hashStarted); }
                                Session.Validated[path] = stamp; }
                        }
                        // Rewinds the stream to the payload start for the reader. The process-wide
                        // count then keeps this path from eviction until the last fork closes.
                        stream.Position = HeaderBytes; int readers; Readers.TryGetValue(path, out readers); Readers[path] = readers + 1;
                        Session.Known.TryAdd(path, 0);
                        return new SkyV7DiskReader(stream, path, Session);
                    }
                    catch { stream.Dispose(); throw; }
                }
                }
                catch (Exception e)
                {
                    // Any failure removes the path from Known and Validated, so the next open
                    // treats it as new and rehashes it; the failure is then recorded and reported
                    // as a miss.
                    var path = Path.Combine(root, key + ".sky");
                    byte ignored; Session.Known.TryRemove(path, out ignored); Session.Validated.Remove(path); Session.Fail(e, "open-read", key); return null;
                } }
            });
        }
        /// <summary>
        /// Throws when a missing file looks suspicious and returns normally for a plain miss. A
        /// throw reaches the outer catch of ReadAsync and is recorded as a failure.
        /// </summary>
        void CheckMiss(string path, string key)
        { if (Session.Known.ContainsKey(path)) throw new IOException("Previously available cache entry was evicted");
            // Walks up from root to the nearest existing ancestor. A missing root under an
            // existing directory is a plain miss, but a file in its place fails.
            for (string p = root; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
            {
                FileAttributes attributes;
                try { attributes = File.GetAttributes(p); }
                catch (FileNotFoundException) { continue; } catch (DirectoryNotFoundException) { continue; }
                if ((attributes & FileAttributes.Directory) == 0) throw new IOException("Cache parent is not a directory");
                // A partial file for this key that this session is not writing marks an incomplete
                // entry rather than a miss.
                if (p == root && Directory.GetFiles(root, key + ".*.partial").Any(p => !Session.Writing.Contains(p))) throw new InvalidDataException("Incomplete cache entry");
                break;
            }
        }
        public Task<SkyV7DiskWriter> BeginWriteAsync(string key, int size)
        {
            // As with reads, a disabled session or any failure yields null, and Session.Gate is
            // held through the whole preparation.
            if (Session.Disabled) return Task.FromResult<SkyV7DiskWriter>(null);
            return Task.Run<SkyV7DiskWriter>(delegate {
                lock (Session.Gate) { if (Session.Disabled) return null;
                try { ValidateKey(key); long p = PayloadBytes(size), c = p + HeaderBytes;
                    Session.Before("write");
                    lock (Files)
                    { var quota = Limit; if (c > quota) throw new IOException("Cache quota exhausted");
                        Directory.CreateDirectory(root);
                        var orphans = new DirectoryInfo(root).GetFiles("*.partial");
                        // Partials that no write in progress in this process owns are left from
                        // interrupted writes and are deleted, each counted as a failure.
                        foreach (var f in orphans.Where(f => !Session.Writing.Contains(f.FullName) && !LiveWrites.Contains(f.FullName)))
                        {
                            Session.Fail(new InvalidDataException("Orphaned cache write"), "orphan-cleanup", f.Name.Split('.')[0]);
                            File.Delete(f.FullName);
                        }
                        // Listed again after cleanup, so only the surviving partials, including
                        // other writers' in-progress files, count toward the total.
                        orphans = new DirectoryInfo(root).GetFiles("*.partial");
                        // Ordered by oldest last access first, with ties broken by name, so the
                        // eviction order is deterministic.
                        var committed = new DirectoryInfo(root).GetFiles("*.sky").OrderBy(f => f.LastAccessTimeUtc).ThenBy(f => f.Name).ToArray();
                        long total = committed.Sum(f => f.Length) + orphans.Sum(f => f.Length);
                        // Evicts from the front until the new entry fits, skipping files with open
                        // readers. For example, quota 1000, a new entry of 300 and files of 400,
                        // 300 and 200 bytes total 900, so only the 400-byte file goes and 500 +
                        // 300 fits.
                        foreach (var f in committed)
                        { if (total + c <= quota) break; if (!Readers.ContainsKey(f.FullName)) { File.Delete(f.FullName);
                            byte ignored; Session.Known.TryRemove(Path.Combine(root, f.Name), out ignored); total -= f.Length; } }
                        // Reached when the remaining bytes belong to open readers or to partial
                        // files, neither of which eviction removes.
                        if (total + c > quota) throw new IOException("Cache quota pinned by active readers");
                        // A fresh GUID per write lets several writers of one key coexist, and the
                        // key prefix lets CheckMiss and orphan cleanup match partials to their
                        // key.
                        var path = Path.Combine(root, key + "." + Guid.NewGuid().ToString("N") + ".partial");
                        var writer = new SkyV7DiskWriter(path, Path.Combine(root, key + ".sky"), key, size, p, Session);
                        // Registered in both sets before returning, so orphan cleanup in this or
                        // another session leaves the file alone.
                        Session.Writing.Add(path);
                        LiveWrites.Add(path);
                        return writer; } }
                catch (Exception e) { Session.Fail(e, "begin-write", key); return null; } }
            });
        }
        /// <summary>
        /// Deletion errors are recorded against the key taken from the file-name prefix instead of
        /// being thrown.
        /// </summary>
        internal static void Cleanup(string path, SkyV7CacheSession session)
        { try { File.Delete(path); } catch (Exception e) { session.Fail(e, "cleanup", Path.GetFileName(path).Split('.')[0]); } }
    }

    /// <summary>
    /// Several readers can share one Owner. Each reader keeps its own position, while the stream,
    /// the closed and failed flags and the reference count live on the Owner.
    /// </summary>
    public sealed class SkyV7DiskReader : IDisposable
    {
        readonly Owner owner;
        /// <summary>
        /// Absolute file offset of this reader's next byte, starting just past the header.
        /// </summary>
        long position = SkyV7DiskCache.HeaderBytes;
        bool closed;
        public SkyV7CacheSession Session { get { return owner.Session; } }
        public string Key { get { return Path.GetFileNameWithoutExtension(owner.Path); } }
        /// <summary>
        /// A chunk-read failure on any fork sets Owner.Failed, so IsUsable turns false for every
        /// reader sharing that owner.
        /// </summary>
        public bool IsUsable { get { return !closed && !owner.Closed && !owner.Failed; } }
        sealed class Owner
        {
            internal readonly FileStream Stream;
            internal readonly string Path;
            internal readonly SkyV7CacheSession Session;
            internal bool Closed, Failed;
            /// <summary>
            /// Starts at one for the reader that opened the stream; each Fork adds one and each
            /// first CloseAsync on a reader removes one.
            /// </summary>
            internal int References = 1;
            internal Owner(FileStream stream, string path, SkyV7CacheSession session)
            { Stream = stream; Path = path; Session = session; }
        }
        internal SkyV7DiskReader(FileStream stream, string path, SkyV7CacheSession session)
        { owner = new Owner(stream, path, session); }
        SkyV7DiskReader(Owner owner) { this.owner = owner; }
        /// <summary>
        /// A fork shares the owner but not the position, so it starts again at the payload start.
        /// </summary>
        public SkyV7DiskReader Fork()
        {
            long waitStarted = Session.BeginReadGateWait();
            lock (Session.Gate)
            {
                Session.EndReadGateWait(waitStarted);
                if (!IsUsable) throw new OperationCanceledException("Sky cache reader retired");
                owner.References++;
                return new SkyV7DiskReader(owner);
            }
        }
        public Task<byte[]> ReadAsync(int count) { return Task.Run(delegate { return ReadExact(new byte[count]); }); }
        /// <summary>Reads into caller-owned memory.</summary>
        public Task<byte[]> ReadIntoAsync(byte[] data) { return Task.Run(delegate { return ReadExact(data); }); }
        /// <summary>Reads the chunks one after another in a single background task.</summary>
        public Task ReadBatchAsync(byte[][] chunks)
        { return Task.Run(delegate { foreach (var chunk in chunks) ReadExact(chunk); }); }
        /// <summary>
        /// The stream is shared, so its position is set from this reader's own offset under Gate
        /// before each read.
        /// </summary>
        byte[] ReadExact(byte[] data)
        {
            long waitStarted = Session.BeginReadGateWait();
            lock (Session.Gate)
            {
                Session.EndReadGateWait(waitStarted);
                if (closed || owner.Closed) throw new OperationCanceledException("Sky cache lease cancelled");
                // RequireEnabled sits before the try, so a disabled session throws without marking
                // the owner failed or adding a failure.
                Session.RequireEnabled(); long started = Stopwatch.GetTimestamp();
                int total = 0; try { Session.Before("chunk-read"); owner.Stream.Position = position;
                while (total < data.Length)
                { int read = owner.Stream.Read(data, total, data.Length - total); if (read == 0) throw new EndOfStreamException(); total += read; }
                // The position advances only after a full read. On failure the entry is dropped
                // from Known and Validated, so the next open rehashes it.
                position += total; return data; }
                catch (Exception e) { owner.Failed = true; byte ignored; Session.Known.TryRemove(owner.Path, out ignored); Session.Validated.Remove(owner.Path); Session.Fail(e, "chunk-read", Key); throw; }
                finally { Session.ReadTime(Stopwatch.GetTimestamp() - started, total); }
            }
        }
        /// <summary>
        /// Each reader closes once. Only the last close for an owner disposes the stream and lowers
        /// the process-wide reader count, and the entry is removed at zero so the file can be
        /// evicted again.
        /// </summary>
        public Task CloseAsync() { return Task.Run(delegate {
            lock (Session.Gate) { if (closed) return;
            closed = true; if (--owner.References != 0) return; owner.Closed = true; try { owner.Stream.Dispose(); }
            catch (Exception e) { Session.Fail(e, "close-reader", Key); }
            lock (SkyV7DiskCache.Files) { int readers = SkyV7DiskCache.Readers[owner.Path] - 1;
                if (readers == 0) SkyV7DiskCache.Readers.Remove(owner.Path); else SkyV7DiskCache.Readers[owner.Path] = readers; } } }); }
        /// <summary>
        /// Starts the close and returns without waiting for it.
        /// </summary>
        public void Dispose() { CloseAsync(); }
    }
}
