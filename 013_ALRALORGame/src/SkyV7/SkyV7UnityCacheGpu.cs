/*
 * Moves cached sky cell cubemaps between disk and the GPU in tiles of at most 512 texels per face
 * and mip. A load reads tiles from a SkyV7DiskReader into reused byte buffers, writes them into
 * RGBAHalf staging textures, copies them into the cell's RenderTexture and confirms each copy with
 * a one-texel async readback. A save walks the same tiles the other way, reading each back and
 * appending it to a SkyV7DiskWriter before committing. The owning class counts in-flight uploads,
 * holds the staging textures and latches a fault after which jobs stay pending; the caller must
 * drive both jobs until their GPU work ends before disposing them. A separate calibration device
 * drives its own backend and frame timing to collect one GPU sample per issued stage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Runtime;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7
{
    public sealed class SkyV7UnityCacheGpu : ISkyV7CacheGpu, IDisposable, ISkyV7CacheUploadMetrics, ISkyV7CoveredCacheGpu
    {
        /// <summary>
        /// Tiles a covered load may read and stage per batch; each copy gets its own buffer set
        /// and, past copy 0, its own staging texture.
        /// </summary>
        const int CoveredCopies = 4;
        readonly Func<int, RenderTexture> cellResource;
        /// <summary>
        /// One staging dictionary per cell index, keyed by tile side; copy 0 of a load uses
        /// stages[cell][size], so Warm must have created that entry first.
        /// </summary>
        private Dictionary<int, Texture2D>[] stages = new[] { new Dictionary<int, Texture2D>(), new Dictionary<int, Texture2D>() };
        /// <summary>
        /// Staging textures for covered copies 1 to 3, shared by every cell and created on first
        /// use.
        /// </summary>
        readonly Dictionary<(int Copy, int Size), Texture2D> coveredStages = new Dictionary<(int,int), Texture2D>();
        readonly Func<int> cellCapacity;
        internal Action<Texture2D, byte[]> StageBytes { private get; set; } = (source, bytes) => source.LoadRawTextureData(bytes);
        /// <summary>
        /// Load submissions not yet retired; covered loads wait while it is nonzero and Dispose
        /// throws.
        /// </summary>
        int uploads;
        /// <summary>
        /// Stopwatch ticks summed from each load submission to its completed receipts.
        /// </summary>
        long uploadTicks;
        public double UploadWallMs => uploadTicks * 1000d / Stopwatch.Frequency;
        public SkyV7UnityCacheGpu(Func<int, RenderTexture> cellResource, Func<int> cellCapacity = null)
        {
            this.cellResource = cellResource ?? throw new ArgumentNullException(nameof(cellResource));
            this.cellCapacity = cellCapacity ?? (() => 2);
        }
        /// <summary>
        /// Loads copy a Texture2D into a RenderTexture cubemap face, so both copy flags must be
        /// supported.
        /// </summary>
        public static bool Supported => SystemInfo.supportsAsyncGPUReadback && (SystemInfo.copyTextureSupport & (CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT)) == (CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT);
        /// <summary>
        /// Latches once and logs only the first error; faulted jobs then report Pending so their
        /// GPU resources are never released while possibly in use.
        /// </summary>
        void Fault(Exception error)
        {
            if (Faulted) return;
            Faulted = true;
            UnityEngine.Debug.LogError("[SkyV7] cache completion unknown; retaining GPU owners until Player shutdown: " + error.Message);
        }

        public bool UploadPending => uploads != 0;
        public bool Faulted { get; private set; }
        public SkyV7UnityCacheGpu(SkyV7UnityBackend backend) : this(backend.NativeCell, () => backend.ResidentCellCapacity) { }
        struct Chunk
        {
            public int Face;
            public int Mip;
            public int X;
            public int Y;
            public int Size;
            /// <summary>
            /// Eight bytes per texel, matching RGBAHalf staging and the 16-bit four-channel
            /// readback format.
            /// </summary>
            public int Bytes => Size * Size * sizeof(float) * 2;
        }

        /// <summary>
        /// Example: size 1024 gives per face four 512 tiles at mip 0 and one tile at each of mips 1
        /// to 10, so 14 per face and 84 in all; loads and saves both walk this face, mip, row,
        /// column order.
        /// </summary>
        static List<Chunk> Layout(int size)
        {
            var result = new List<Chunk>();
            for (int face = 0; face < 6; face++)
                for (int mip = 0, extent = size; extent > 0; mip++, extent >>= 1)
                    for (int y = 0; y < extent; y += 512)
                        for (int x = 0; x < extent; x += 512)
                            result.Add(new Chunk { Face = face, Mip = mip, X = x, Y = y, Size = Math.Min(extent, 512) });
            return result;
        }
        /// <summary>
        /// One array per tile side from min(512, size) halving to 1, allocated on the thread pool;
        /// a job reuses it for every tile of that side.
        /// </summary>
        static Task<Dictionary<int, byte[]>> Buffers(int size) => Task.Run(() =>
        {
            var result = new Dictionary<int, byte[]>();
            for (int side = Math.Min(512, size); side > 0; side >>= 1) result.Add(side, new byte[side * side * sizeof(float) * 2]);
            return result;
        });
        public void Warm(int size)
        {
            // At least two cell slots; only missing sides are created, so repeated calls keep
            // existing textures.
            int count = Math.Max(2, cellCapacity());
            if (stages.Length < count) Array.Resize(ref stages, count);
            for (int index = 0; index < count; index++)
            {
                stages[index] ??= new Dictionary<int, Texture2D>();
                for (int side = Math.Min(512, size); side > 0; side >>= 1)
                    if (!stages[index].ContainsKey(side)) stages[index].Add(side, new Texture2D(side, side, TextureFormat.RGBAHalf, false, true) { name = "SkyV7 cache upload", hideFlags = HideFlags.DontSave });
            }
        }
        public ISkyV7JobCommands Load(int cell, int size, Task<SkyV7DiskReader> reader) => new LoadCommands(this, cell, size, reader);
        public ISkyV7JobCommands LoadCovered(int cell, int size, Task<SkyV7DiskReader> reader, SkyV7FrameBudget budget)
            => new LoadCommands(this, cell, size, reader, budget);
        Texture2D UploadStage(int cell, int size, int copy)
        {
            // Throws if Warm has not created this cell's entry for the size.
            if (copy == 0) return stages[cell][size];
            if (coveredStages.TryGetValue((copy, size), out var texture)) return texture;
            texture = new Texture2D(size, size, TextureFormat.RGBAHalf, false, true) { name = "SkyV7 covered cache upload", hideFlags = HideFlags.DontSave };
            coveredStages.Add((copy, size), texture);
            return texture;
        }
        public ISkyV7CacheSave Save(int cell, int size, Task<SkyV7DiskWriter> writer) => new SaveWork(this, cellResource(cell), size, writer);
        public SkyResourceTally Tally
        {
            get
            {
                int count = 0; long bytes = 0;
                foreach (var cell in stages)
                {
                    if (cell == null) continue;
                    // The key is the side, so side squared times 8 gives the bytes.
                    foreach (var pair in cell) { count++; bytes += (long)pair.Key * pair.Key * 8; }
                }
                foreach (var texture in coveredStages.Values) { count++; bytes += (long)texture.width * texture.height * 8; }
                return new SkyResourceTally(count, bytes);
            }
        }
        public void Dispose()
        {
            // Refuses to destroy textures a queued copy may still read; Destroy is used in play
            // mode and DestroyImmediate otherwise.
            if (UploadPending) throw new InvalidOperationException("Upload still uses staging");
            foreach (var texture in coveredStages.Values) if (Application.isPlaying) UnityEngine.Object.Destroy(texture); else UnityEngine.Object.DestroyImmediate(texture);
            coveredStages.Clear();
            foreach (var cell in stages)
            {
                if (cell == null) continue;
                foreach (var texture in cell.Values) if (Application.isPlaying) UnityEngine.Object.Destroy(texture); else UnityEngine.Object.DestroyImmediate(texture);
                cell.Clear();
            }
        }
        /// <summary>
        /// Uploads one cell: the caller repeats TrySubmit, Poll until Complete and Retire while
        /// HasNext holds, then disposes it. Built with a frame budget it is a covered load, which
        /// may stage up to four tiles per submission and counts receipts by callback; otherwise it
        /// stages one tile per submission and polls its last readback request.
        /// </summary>
        sealed class LoadCommands : ISkyV7CacheLoad, ISkyV7JobCommands, IDisposable, ISkyV7DeferredSubmission
        {
            readonly SkyV7UnityCacheGpu owner;
            readonly int cell;
            readonly Task<SkyV7DiskReader> opening;
            readonly List<Chunk> chunks;
            readonly Task<Dictionary<int, byte[]>[]> buffers;
            readonly SkyV7FrameBudget coveredBudget;
            SkyV7DiskReader reader;
            Task reading;
            int batchStart;
            AsyncGPUReadbackRequest completion;
            readonly Action<AsyncGPUReadbackRequest> receive;
            /// <summary>
            /// Updated with Interlocked from the readback callback and read with Volatile in Poll.
            /// </summary>
            int receiptsPending, receiptFailed;
            bool pending, retired, fault, receiptMeasured;
            long issuedAt;
            int at;
            byte[][] batch = Array.Empty<byte[]>();
            internal LoadCommands(SkyV7UnityCacheGpu owner, int cell, int size, Task<SkyV7DiskReader> opening, SkyV7FrameBudget coveredBudget = null)
            {
                this.owner = owner; this.cell = cell; this.opening = opening;
                this.coveredBudget = coveredBudget; receive = OnReceipt; chunks = Layout(size);
                // Separate buffer sets keep tiles of one batch from sharing a byte array.
                var pool = new Task<Dictionary<int, byte[]>>[coveredBudget is null ? 1 : CoveredCopies];
                for (int index = 0; index < pool.Length; index++) pool[index] = Buffers(size);
                buffers = Task.WhenAll(pool);
            }
            public bool StorageFailed { get; private set; }
            public bool DeferredWithoutGpuWork { get; private set; }
            public bool Pending => pending;
            /// <summary>
            /// Stays true after a storage failure so the caller keeps driving the job and sees
            /// StorageFailed.
            /// </summary>
            public bool HasNext => StorageFailed || at < chunks.Count;
            public double Progress => (double)at / chunks.Count;
            public double GpuCostMs => double.NaN;
            public double CpuCostMs => 0.1;
            void ReadNextBatch()
            {
                var pool = buffers.GetAwaiter().GetResult();
                batchStart = at;
                // A batch holds one tile per buffer set while covered entry is open, otherwise
                // one, and never more than remain.
                int copies = Math.Min(chunks.Count - at, coveredBudget?.CoveredEntry == true ? pool.Length : 1);
                if (batch.Length != copies) batch = new byte[copies][];
                for (int index = 0; index < copies; index++) batch[index] = pool[index][chunks[at + index].Size];
                reading = reader.ReadBatchAsync(batch);
            }
            public bool TrySubmit(out long ticket)
            {
                DeferredWithoutGpuWork = false;
                ticket = 0;
                // DeferredWithoutGpuWork tells the caller that nothing reached the GPU, so the
                // attempt can be retried.
                if (pending || retired) return false;
                // Covered loads never overlap another upload of this owner, since covered staging
                // textures are shared by all cells.
                if (coveredBudget is not null && owner.UploadPending) { DeferredWithoutGpuWork = true; return false; }
                if (!opening.IsCompleted || !buffers.IsCompleted) { DeferredWithoutGpuWork = true; return false; }
                RenderTexture target; int start; bool staged = false;
                try
                {
                    // A null reader from the opening task counts as a vanished cache.
                    reader ??= opening.GetAwaiter().GetResult() ?? throw new IOException("Cache disappeared before upload");
                    if (reading == null) ReadNextBatch();
                    if (!reading.IsCompleted) { DeferredWithoutGpuWork = true; return false; }
                    reading.GetAwaiter().GetResult();
                }
                catch (Exception error) { reader?.Session.Fail(error, "load-read", reader.Key); StorageFailed = true; return false; }
                target = owner.cellResource(cell);
                if (target == null || !target.IsCreated()) throw new IOException("Cache target lost");
                // From here the job holds an upload slot, which Retire must give back after Poll
                // completes.
                pending = true; receiptMeasured = false; issuedAt = Stopwatch.GetTimestamp(); owner.uploads++; start = at;
                try
                {
                    receiptFailed = 0;
                    do
                    {
                        int copyIndex = at - batchStart;
                        var chunk = chunks[at];
                        var stage = owner.UploadStage(cell, chunk.Size, copyIndex);
                        // Once bytes are staged, a later exception leaves GPU state unknown; one
                        // before it is a storage error.
                        owner.StageBytes(stage, batch[copyIndex]); staged = true;
                        stage.Apply(false, false);
                        Graphics.CopyTexture(stage, 0, 0, 0, 0, chunk.Size, chunk.Size, target, chunk.Face, chunk.Mip, chunk.X, chunk.Y);
                        // The one-texel readback is queued after the copy, so its completion
                        // serves as the copy's receipt.
                        if (coveredBudget is null) completion = AsyncGPUReadback.Request(target, chunk.Mip, chunk.X, 1, chunk.Y, 1, chunk.Face, 1, GraphicsFormat.R16G16B16A16_SFloat);
                        else { Interlocked.Increment(ref receiptsPending); AsyncGPUReadback.Request(target, chunk.Mip, chunk.X, 1, chunk.Y, 1, chunk.Face, 1, GraphicsFormat.R16G16B16A16_SFloat, receive); }
                        staged = false; at++;
                        // Stops at the end of the batch; covered entry also continues only while
                        // more than 0.25 CPU remains, so plain loads issue one tile per call.
                        if (at >= batchStart + batch.Length) break;
                    }
                    while (coveredBudget is not null && coveredBudget.CoveredEntry && coveredBudget.CpuRemaining > 0.25);
                    // The ticket is the index of the next tile to upload.
                    ticket = at;
                    if (at == batchStart + batch.Length)
                    {
                        reading = null;
                        // While covered, the next batch starts reading at once to overlap the GPU
                        // work just issued.
                        if (at < chunks.Count && coveredBudget?.CoveredEntry == true) ReadNextBatch();
                    }
                }
                catch (Exception error)
                {
                    // A fault after staging latches the owner fault and leaves the job pending; a
                    // storage error with no tile issued returns the slot and false, otherwise the
                    // tiles already issued are still reported.
                    if (staged) { fault = true; owner.Fault(error); }
                    else { StorageFailed = true; reader?.Session.Fail(error, "upload-staging", reader.Key); if (at == start) { Retire(0); DeferredWithoutGpuWork = true; return false; } ticket = at; }
                }
                return true;
            }
            void OnReceipt(AsyncGPUReadbackRequest request) { if (request.hasError) Interlocked.Exchange(ref receiptFailed, 1); Interlocked.Decrement(ref receiptsPending); }
            public SkyV7GpuCompletion Poll(long ticket)
            {
                try
                {
                    // Waits for every receipt of the batch; a faulted job never leaves Pending.
                    if (fault || (coveredBudget is null ? !completion.done : Volatile.Read(ref receiptsPending) != 0)) return SkyV7GpuCompletion.Pending;
                    // Timing is added once per submission, at its first completed poll.
                    if (!receiptMeasured) { receiptMeasured = true; owner.uploadTicks += Stopwatch.GetTimestamp() - issuedAt; }
                    // A failed receipt still returns Complete so the slot can be retired, but sets
                    // StorageFailed.
                    if (coveredBudget is null ? completion.hasError : Volatile.Read(ref receiptFailed) != 0) { reader?.Session.Fail(new IOException("GPU upload receipt failed"), "upload-receipt", reader.Key); StorageFailed = true; }
                    return SkyV7GpuCompletion.Complete;
                }
                catch (Exception error) { fault = true; owner.Fault(error); return SkyV7GpuCompletion.Pending; }
            }
            /// <summary>
            /// Only the first call after a submission releases the owner's upload slot.
            /// </summary>
            public void Retire(long ticket) { if (pending) { pending = false; owner.uploads--; } }
            public void Dispose()
            {
                if (pending) throw new InvalidOperationException("Upload retirement before completion");
                if (retired) return;
                retired = true;
                // The reader is disposed after any in-flight read ends, with its exception
                // observed; a reader never taken is disposed once the opening task succeeds.
                if (reader != null && reading != null) reading.ContinueWith(task => { var ignored = task.Exception; reader.Dispose(); }, TaskScheduler.Default);
                else if (reader != null) reader.Dispose();
                else opening.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) t.Result?.Dispose(); }, TaskScheduler.Default);
            }
        }
        /// <summary>
        /// Saves one cell by reading back each tile in layout order, appending it to the writer and
        /// finally committing. Pump advances at most one step per call; only one readback or write
        /// is in flight, so a side's single buffer is never overwritten while a write uses it.
        /// </summary>
        sealed class SaveWork : ISkyV7CacheSave, IDisposable
        {
            readonly SkyV7UnityCacheGpu owner;
            readonly RenderTexture target;
            readonly List<Chunk> chunks;
            readonly Task<Dictionary<int, byte[]>> buffers;
            readonly Task<SkyV7DiskWriter> opening;
            SkyV7DiskWriter writer;
            Task writing;
            AsyncGPUReadbackRequest request;
            bool pending, abort, committing, fault;
            int at;
            public bool Complete { get; private set; }
            public bool GpuPending => pending;
            internal SaveWork(SkyV7UnityCacheGpu owner, RenderTexture target,
                int size, Task<SkyV7DiskWriter> opening)
            {
                this.owner = owner; this.target = target;
                chunks = Layout(size); this.opening = opening; buffers = Buffers(size);
            }
            public void Abort() { abort = true; }
            public void Pump(SkyV7FrameBudget budget)
            {
                if (Complete || fault) return;
                try
                {
                    if (!opening.IsCompleted || !buffers.IsCompleted) return;
                    writer ??= opening.GetAwaiter().GetResult();
                    // A null writer means nothing to save, so the job ends at once.
                    if (writer == null) { Complete = true; return; }
                    if (pending)
                    {
                        if (!request.done) return;
                        pending = false;
                        // A failed readback aborts, and the writer is later disposed without a
                        // commit.
                        if (request.hasError)
                        { writer.Session.Fail(new IOException("GPU readback receipt failed"), "save-readback", writer.Key); abort = true; }
                        if (!abort) { var chunk = buffers.GetAwaiter().GetResult()[chunks[at].Size]; request.GetData<byte>().CopyTo(chunk); writing = writer.AppendAsync(chunk); at++; }
                    }
                    if (writing != null)
                    {
                        if (!writing.IsCompleted) return;
                        writing.GetAwaiter().GetResult(); writing = null;
                        if (committing) { Complete = true; return; }
                    }
                    if (abort) { writer.Dispose(); Complete = true; return; }
                    // All tiles written: the commit runs as a write, and Complete is set when it
                    // finishes.
                    if (at == chunks.Count) { committing = true; writing = writer.CommitAsync(); return; }
                    // Abort takes effect on the next Pump, which disposes the writer.
                    if (target == null || !target.IsCreated()) { Abort(); return; }
                    // A NaN GPU cost claims the whole limit, so a readback issues only in a frame
                    // with nothing yet reserved.
                    if (!budget.Reserve(double.NaN, .1)) return;
                    var work = chunks[at]; pending = true;
                    request = AsyncGPUReadback.Request(target, work.Mip, work.X, work.Size, work.Y, work.Size, work.Face, 1, GraphicsFormat.R16G16B16A16_SFloat);
                }
                catch (Exception error)
                {
                    abort = true; writer?.Session.Fail(error, "save", writer.Key);
                    // With a readback outstanding the job faults and stays incomplete; otherwise
                    // the writer is discarded and the job ends.
                    if (pending) { fault = true; owner.Fault(error); }
                    else { writer?.Dispose(); Complete = true; }
                }
            }
            public void Dispose()
            {
                if (pending) throw new InvalidOperationException("Readback retirement before completion");
                writer?.Dispose();
                // An unopened writer is disposed once its opening task succeeds.
                if (writer == null) opening.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) t.Result?.Dispose(); }, TaskScheduler.Default);
            }
        }
    }

    /// <summary>
    /// Runs calibration stages on a dedicated backend and collects one GPU time sample per issued
    /// stage.
    /// </summary>
    public sealed class SkyV7UnityCalibrationDevice : ISkyV7CalibrationDevice, IDisposable
    {
        const string Key = "native-calibration"; SkyV7UnityBackend backend; SkyV7N1FrameTiming timing;
        readonly SkyV7EngineParams parameters; bool initialized, disposed, failed, hasSample; double sample; int issuedStage = -1;
        public SkyV7UnityCalibrationDevice(SkyV7EngineParams parameters)
        {
            this.parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
            backend = new SkyV7UnityBackend(true, SkyV7KernelVariant.Current, 4);
            timing = new SkyV7N1FrameTiming(null, SkyV7N1FrameTiming.DelayFor(SystemInfo.graphicsDeviceType));
            timing.BeginJob(4d); timing.WorkSample += OnSample;
        }
        public bool Failed => disposed || failed || !backend.Supported || backend.ContextLost || timing.Unavailable || !string.IsNullOrEmpty(backend.FailureReason);
        public bool Pending => !disposed && (backend.HasPendingGpuWork || timing.AwaitingSample);
        /// <summary>
        /// Timing is polled only after a stage has been issued.
        /// </summary>
        public void Poll() { if (disposed) return; backend.Pump(); if (issuedStage >= 0) timing.Poll(); }
        public bool Prepare(SkyV7FrameBudget budget)
        {
            timing.BudgetMs = budget.Limit;
            // The first call allocates targets, opens and warms the engine at 128 by 128 and
            // returns false; later calls delegate preparation to the backend.
            if (!initialized)
            {
                if (!backend.AllocateCalibrationTargets()) throw new InvalidOperationException(backend.FailureReason);
                backend.OpenEngine(Key, parameters.LookKey, parameters);
                if (backend.EngineStatus(Key) != ALRALOR.Shared.Sky.V7.Runtime.SkyEngineStatus.Ready) throw new InvalidOperationException(backend.FailureReason);
                backend.WarmEngine(Key, 128, 128); initialized = true; return false;
            }
            return backend.PrepareCalibrationTargets(budget);
        }
        public bool BaselineReady(int stage) => timing.BaselineReady(stage);
        public void Background(int frame, int stage) { issuedStage = stage; timing.Record(frame, stage, 0, double.NaN, 0, double.NaN); }
        public void Submit(int frame, int stage, bool measured)
        {
            backend.SubmitCalibrationPortion(stage);
            if (measured) { issuedStage = stage; timing.Record(frame, stage, 1, double.NaN, 0, double.NaN); }
        }
        /// <summary>
        /// A sample for another stage, or one arriving before the previous was read, marks the
        /// device failed.
        /// </summary>
        void OnSample(int stage, double gpuMs) { if (stage != issuedStage || hasSample) failed = true; else { sample = gpuMs; hasSample = true; } }
        /// <summary>
        /// Each sample can be read once; later reads return false until a new one arrives.
        /// </summary>
        public bool ReadSample(out double gpuMs) { gpuMs = sample; var result = hasSample; hasSample = false; return result; }
        public void Dispose()
        {
            // Disposal cannot wait for GPU resources still owned by Unity.
            if (disposed) return;
            disposed = true; timing.WorkSample -= OnSample; timing.Dispose(); timing = null;
            // The backend goes to calibration retirement instead of being disposed here.
            var retired = backend; backend = null; SkyV7CalibrationRetirement.Track(retired);
        }
    }
}
