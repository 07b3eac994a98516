/*
 * Wraps an inner native sky device so that finished sky cells are written to a disk cache and
 * later uploaded back to the GPU instead of being generated again. For each input key, PrimeRead
 * creates an Engine record and starts async disk reads. OpenCached decides hit or miss once those
 * reads finish. CreateJob then hands out either the inner generation job or a cache load, and
 * wraps both in GatedCommands. When a missed cell reports Ready, save work is queued, and Pump
 * advances it one item at a time under the frame budget. With an attenuation GPU present, each
 * entry is a background record plus a star-attenuation record under a derived key, and both must
 * exist for a hit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Game.SkyV7 {
    /// <summary>Native sky device wrapper that stores finished cells in a disk cache.</summary>
    public sealed class SkyV7CachedNativeDevice<T> : ISkyV7NativeDevice,ISkyV7NativePersistence,
        ISkyV7NativeCellResources<T>,ISkyV7NativeGpuCoverage,ISkyV7ResidentNativeDevice,
        ISkyV7NativeStarAttenuation<T>,ISkyV7NativeProgramDevice where T:class {
        /// <summary>
        /// Per-input-key cache state. AttenuationRead starts as a completed null task, so the
        /// IsCompleted checks pass when no attenuation record is read. Resolved makes the hit/miss
        /// decision and its counters run once. Opened records whether the inner device accepted the
        /// key.
        /// </summary>
        private sealed class Engine {
            public Task<SkyV7DiskReader> Read;
            public Task<SkyV7DiskReader> AttenuationRead=Task.FromResult<SkyV7DiskReader>(null);
            public bool Resolved;
            public bool Hit;
            public bool Opened;
            public string DiskKey="";
        }
        /// <summary>
        /// A queued write of one cell's GPU data; Cell lets SavingCell keep that cell from being
        /// submitted to or replaced until the write finishes.
        /// </summary>
        private sealed class Save { internal int Cell; internal ISkyV7CacheSave Work; }
        /// <summary>
        /// Runs the background load to the end, then the attenuation load, and presents them as one
        /// job; at indexes the part currently submitting. Storage failure or a pending read in
        /// either part counts for the whole pair, and Progress averages the two, so 1.0 and 0.0
        /// give 0.5.
        /// </summary>
        private sealed class PairedLoad:ISkyV7CacheLoad,ISkyV7JobCommands,IDisposable,ISkyV7DeferredSubmission {
            private readonly ISkyV7CacheLoad[] parts;private int at;
            internal PairedLoad(ISkyV7CacheLoad background,ISkyV7CacheLoad attenuation){
                parts=new ISkyV7CacheLoad[]{background,attenuation};
            }
            public bool StorageFailed{get{foreach(ISkyV7CacheLoad l in parts){if(l.StorageFailed){return true;}}return false;}}
            public bool Pending{get{foreach(ISkyV7CacheLoad l in parts){if(l.Pending){return true;}}return false;}}
            public bool HasNext{get{return at<parts.Length&&parts[at].HasNext;}}
            public double Progress{get{return(parts[0].Progress+parts[1].Progress)*0.5;}}
            public double GpuCostMs{get{return at<2?parts[at].GpuCostMs:0;}}
            public double CpuCostMs{get{return at<2?parts[at].CpuCostMs:0;}}
            public bool DeferredWithoutGpuWork{get{return at<2&&parts[at] is ISkyV7DeferredSubmission deferred&&deferred.DeferredWithoutGpuWork;}}
            public bool TrySubmit(out long ticket){ticket=0;return at<2&&parts[at].TrySubmit(out ticket);}
            public SkyV7GpuCompletion Poll(long ticket){return parts[at].Poll(ticket);}
            /// <summary>
            /// The index moves on only after a retire leaves the current part with no further
            /// steps, so each ticket is polled and retired on the part that issued it.
            /// </summary>
            public void Retire(long ticket){parts[at].Retire(ticket);if(!parts[at].HasNext){at++;}}
            public void Dispose(){foreach(ISkyV7CacheLoad part in parts){part.Dispose();}}
        }
        /// <summary>
        /// Wraps every job returned by CreateJob. Submission waits while a save still owns the
        /// cell, and a failed cache load can be replaced once by the inner generation job that
        /// fallback builds.
        /// </summary>
        private sealed class GatedCommands:ISkyV7JobCommands,ISkyV7JobProgressDiagnostics,
            ISkyV7DeferredSubmission,ISkyV7UnsubmittedWork {
            private readonly SkyV7CachedNativeDevice<T> owner;internal ISkyV7JobCommands Source;
            private Func<ISkyV7JobCommands> fallback;private readonly string entryKey;private readonly int cell;
            internal GatedCommands(SkyV7CachedNativeDevice<T> owner,ISkyV7JobCommands source,int cell,
                Func<ISkyV7JobCommands> fallback=null,string entryKey="-"){
                this.owner=owner;Source=source;this.cell=cell;
                this.fallback=fallback;this.entryKey=entryKey;
            }
            /// <summary>
            /// A failed storage read keeps HasNext true even when the load has no steps left, so
            /// the caller calls TrySubmit again and the fallback swap there can run.
            /// </summary>
            public bool HasNext{get{return Source is ISkyV7CacheLoad read&&read.StorageFailed||Source.HasNext;}}
            public double Progress{get{return Source.Progress;}}
            public double GpuCostMs{get{return Source.GpuCostMs;}}public double CpuCostMs{get{return Source.CpuCostMs;}}
            public bool DeferredWithoutGpuWork{get;private set;}
            public string Diagnostic{get{return"cacheSaves="+owner.saves.Count+";cacheLoad="+(Source is ISkyV7CacheLoad)+
                ";readGateAcquires="+owner.disk.Session.ReadGateAcquires+";readGateWaitWallMs="+
                owner.disk.Session.ReadGateWaitWallMs.ToString("R",CultureInfo.InvariantCulture)+";"+
                ((Source as ISkyV7JobProgressDiagnostics)?.Diagnostic??"nativeDiagnostic=unavailable");}}
            /// <summary>
            /// Returns false with no ticket while the cell is being saved. If a cache load failed
            /// and a fallback exists, it waits until the load is no longer pending. It then records
            /// the IO failure on the session, drops the load from loads, disposes it and swaps in
            /// the inner job. Clearing fallback limits this to one swap.
            /// </summary>
            public bool TrySubmit(out long ticket){DeferredWithoutGpuWork=false;ticket=0;
                if(owner.SavingCell(cell)){return false;}
                if(Source is ISkyV7CacheLoad read&&read.StorageFailed&&fallback!=null){
                    if(read.Pending){return false;}
                    owner.disk.Session.Fail(new System.IO.IOException("Cache transfer failed"),"upload",entryKey);
                    owner.loads.Remove(Source);read.Dispose();Source=fallback();fallback=null;
                }
                bool started=Source.TrySubmit(out ticket);
                // Set only when a cache load declined to start and reports that it deferred
                // without GPU work; a refused inner job leaves it false.
                DeferredWithoutGpuWork=!started&&Source is ISkyV7CacheLoad&&Source is ISkyV7DeferredSubmission deferred&&deferred.DeferredWithoutGpuWork;
                return started;
            }
            public void CancelUnsubmitted(){
                if(Source is ISkyV7UnsubmittedWork cancellable){cancellable.CancelUnsubmitted();}
            }
            public SkyV7GpuCompletion Poll(long ticket){return Source.Poll(ticket);}
            public void Retire(long ticket){Source.Retire(ticket);}
        }
        private readonly ISkyV7NativeDevice inner;private readonly SkyV7DiskCache disk;private readonly ISkyV7CacheGpu gpu;
        private readonly ISkyV7CacheGpu attenuationGpu;
        private readonly string identity;private readonly Action<string> diagnostic;private SkyV7FrameBudget budget;
        private int size;private SkyCellFormat format;
        /// <summary>
        /// Defaults to 2 when the inner device does not track residency; it also sets the cap on
        /// queued saves in Ready.
        /// </summary>
        public int ResidentCellCapacity{get{return (inner as ISkyV7ResidentNativeDevice)?.ResidentCellCapacity??2;}}
        private readonly Dictionary<string,Engine> engines=new Dictionary<string,Engine>();
        /// <summary>
        /// Cache loads currently handed out; EndJob uses membership to choose between disposing a
        /// job itself and returning it to the inner device.
        /// </summary>
        private readonly HashSet<ISkyV7JobCommands> loads=new HashSet<ISkyV7JobCommands>();
        /// <summary>
        /// FIFO of pending writes; only the head is pumped, and a paired entry adds two consecutive
        /// items for the same cell.
        /// </summary>
        private readonly List<Save> saves=new List<Save>(2);
        private bool SavingCell(int cell){foreach(Save save in saves){if(save.Cell==cell){return true;}}return false;}
        /// <summary>
        /// A cell can be replaced only when no save still reads it and the inner device, if it
        /// tracks residency, also allows it.
        /// </summary>
        public bool CanReplaceCell(int cell){return!SavingCell(cell)&&
            (!(inner is ISkyV7ResidentNativeDevice retained)||retained.CanReplaceCell(cell));}
        /// <summary>
        /// Record size on disk: the allocated size when attenuation is stored separately, otherwise
        /// the size SkyV8StarLayout.OutputSize derives from it.
        /// </summary>
        private int StoredSize{get{return attenuationGpu==null?SkyV8StarLayout.OutputSize(size):size;}}
        public SkyV7GpuPriceCoverage GpuPriceCoverage{get{
            return (inner as ISkyV7NativeGpuCoverage)?.GpuPriceCoverage??default(SkyV7GpuPriceCoverage);}}
        public int Hits{get;private set;}public int Misses{get;private set;}
        public SkyV7CachedNativeDevice(ISkyV7NativeDevice inner,SkyV7DiskCache disk,ISkyV7CacheGpu gpu,
            string identity,Action<string> diagnostic=null,ISkyV7CacheGpu attenuationGpu=null){
            this.inner=inner;this.disk=disk;this.gpu=gpu;this.identity=identity;this.diagnostic=diagnostic;
            this.attenuationGpu=attenuationGpu;
            disk.Session.Diagnostic=diagnostic;
        }
        /// <summary>
        /// Combines storage-format tags with the input key, recipe and options JSON, look key,
        /// allocated size, format and device identity, so a change in any of them yields a
        /// different key. The first tag differs between single and paired storage. Size and format
        /// come from Allocate, so Allocate must run before keys are built.
        /// </summary>
        public string CacheKey(string input,SkyV7EngineParams p){
            return SkyV7DiskCache.Key(attenuationGpu==null?"rgba-half-mips-v1":"native-r34-background-att-v1",
                "single-gas1024-stars2048-field96-v1","stars-angular-2048-v1","sky-kernel-v8:561477e9cc477aaf6750673409832995d5acdfdc",
                input,p.RecipeJson,p.OptionsJson,p.LookKey,size.ToString(CultureInfo.InvariantCulture),format.ToString(),identity);
        }
        public bool DiskCacheAvailable{get{return!disk.Session.Disabled;}}
        /// <summary>
        /// When records are paired, upload time is the sum of both GPUs; if either reports no time,
        /// the total is null rather than a partial figure.
        /// </summary>
        public SkyV7CacheIoMetrics CacheIo{get{
            double? upload=(gpu as ISkyV7CacheUploadMetrics)?.UploadWallMs;
            if(attenuationGpu!=null){
                double? attenuationUpload=(attenuationGpu as ISkyV7CacheUploadMetrics)?.UploadWallMs;
                upload=upload.HasValue&&attenuationUpload.HasValue?upload.Value+attenuationUpload.Value
                    :(double?)null;
            }
            return new SkyV7CacheIoMetrics(disk.Session,upload);
        }}
        /// <summary>
        /// Attenuation records are keyed from the background key, so one CacheKey names both
        /// halves.
        /// </summary>
        private static string AttenuationKey(string key){return SkyV7DiskCache.Key("native-r34-att-v1",key);}
        /// <summary>
        /// True only when the background entry, and the attenuation entry when paired, are both
        /// committed on disk.
        /// </summary>
        private bool HasPair(Engine engine){
            return disk.HasCommitted(engine.DiskKey)&&(attenuationGpu==null||
                disk.HasCommitted(AttenuationKey(engine.DiskKey)));
        }
        public bool HasStored(string key){
            Engine engine;return engines.TryGetValue(key,out engine)&&HasPair(engine);
        }
        /// <summary>
        /// A faulted cache GPU makes the whole device unsupported and counts as lost resources; the
        /// attenuation GPU is checked only when present.
        /// </summary>
        public bool Supported{get{return inner.Supported&&!gpu.Faulted&&attenuationGpu?.Faulted!=true;}}
        public bool ResourcesLost{get{return inner.ResourcesLost||gpu.Faulted||attenuationGpu?.Faulted==true;}}
        public bool HasPendingWork{get{return inner.HasPendingWork||saves.Count>0||gpu.UploadPending||
            attenuationGpu?.UploadPending==true;}}
        /// <summary>
        /// Unlike HasPendingWork, a queued save counts here only while its work still has GPU
        /// commands outstanding.
        /// </summary>
        public bool PendingGpuCommands{get{
            foreach(Save save in saves){if(save.Work.GpuPending){return true;}}
            return inner.HasPendingWork||gpu.UploadPending||attenuationGpu?.UploadPending==true;}}
        public void BeginFrame(SkyV7FrameBudget value){budget=value;}
        /// <summary>
        /// Flushes session diagnostics and pumps the inner device on every call. Save work needs a
        /// budget from BeginFrame. If resources are lost or the session is disabled, every save is
        /// aborted first. The head save is then pumped and, once Complete, disposed and dequeued.
        /// </summary>
        public void Pump(){
            disk.Session.FlushDiagnostic();
            inner.Pump();if(saves.Count==0||budget==null){return;}
            if(ResourcesLost||disk.Session.Disabled){AbortCacheWork();}
            Save current=saves[0];
            current.Work.Pump(budget);if(current.Work.Complete){current.Work.Dispose();saves.RemoveAt(0);}
        }
        /// <summary>
        /// Size and format are kept for cache keys, StoredSize and the Rgba16F checks before the
        /// call is delegated.
        /// </summary>
        public bool Allocate(int size,SkyCellFormat format){
            this.size=size;this.format=format;
            return inner.Allocate(size,format);
        }
        public void ConfigureDemoWorkingSet(int sectors){
            // The working set is counted in records, two per sector when paired, so 4 sectors
            // reserve 8 entries of StoredSize.
            disk.ConfigureWorkingSet(sectors*(attenuationGpu==null?1:2),StoredSize);
        }
        /// <summary>
        /// The first time a key is seen, this creates its Engine and starts the disk reads. Only
        /// Rgba16F cells are cached; other formats get completed null reads, which resolve as
        /// misses. The result reports whether both reads are done, so callers can poll each frame
        /// without blocking.
        /// </summary>
        public bool PrimeRead(string key,SkyV7EngineParams parameters){
            Engine engine;
            if(!engines.TryGetValue(key,out engine)){
                string diskKey=CacheKey(key,parameters);
                engines.Add(key,engine=new Engine{DiskKey=diskKey,
                    Read=format==SkyCellFormat.Rgba16F?disk.ReadAsync(diskKey,StoredSize)
                        :Task.FromResult<SkyV7DiskReader>(null)});
                if(attenuationGpu!=null&&format==SkyCellFormat.Rgba16F){
                    engine.AttenuationRead=disk.ReadAsync(AttenuationKey(diskKey),StoredSize);
                }
            }
            return engine.Read.IsCompleted&&engine.AttenuationRead.IsCompleted;
        }
        /// <summary>
        /// Returns Compiling until the reads finish, then resolves hit or miss once per Engine. A
        /// hit needs a successful non-null read, an enabled session and, when paired, a successful
        /// non-null attenuation read. After that the key is opened on the inner device once, giving
        /// Ready or Failed.
        /// </summary>
        public SkyEngineStatus OpenCached(string key,string look,SkyV7EngineParams parameters){
            if(!PrimeRead(key,parameters)){return SkyEngineStatus.Compiling;}
            Engine engine=engines[key];
            if(!engine.Resolved){engine.Resolved=true;
                engine.Hit=engine.Read.Status==TaskStatus.RanToCompletion&&engine.Read.Result!=null&&
                    !disk.Session.Disabled&&(attenuationGpu==null||
                    (engine.AttenuationRead.Status==TaskStatus.RanToCompletion&&
                    engine.AttenuationRead.Result!=null));
                // On a paired miss, whichever half did open is disposed here rather than held.
                if(!engine.Hit&&attenuationGpu!=null){
                    if(engine.Read.Status==TaskStatus.RanToCompletion){engine.Read.Result?.Dispose();}
                    if(engine.AttenuationRead.Status==TaskStatus.RanToCompletion){
                        engine.AttenuationRead.Result?.Dispose();
                    }
                }
                if(engine.Hit){Hits++;}else{Misses++;}
                if(diagnostic!=null){diagnostic("native-disk-cache "+(engine.Hit?"hit ":"miss ")+
                    engine.DiskKey+" input="+key);}
            }
            if(engine.Opened){return SkyEngineStatus.Ready;}
            engine.Opened=inner.Open(key,look,parameters);
            return engine.Opened?SkyEngineStatus.Ready:SkyEngineStatus.Failed;
        }
        /// <summary>
        /// Callers must use OpenCached so the disk reads are primed and resolved before the inner
        /// device opens the key.
        /// </summary>
        public bool Open(string key,string look,SkyV7EngineParams parameters){
            throw new InvalidOperationException("Use async OpenCached");
        }
        public string NativeProgramKey(SkyV7EngineParams parameters){
            // Falls back to the look key when the inner device exposes no program key.
            return inner as ISkyV7NativeProgramDevice is ISkyV7NativeProgramDevice native
                ?native.NativeProgramKey(parameters):parameters.LookKey;
        }
        public bool NativeEntryFenceFailed{
            get{return inner as ISkyV7NativeProgramDevice is ISkyV7NativeProgramDevice native
                &&native.NativeEntryFenceFailed;}
        }
        /// <summary>
        /// Opens directly on the inner device, with no Engine record and no cache lookup.
        /// </summary>
        public bool OpenWarmRecipe(string key,string look,SkyV7EngineParams parameters){
            return inner.Open(key,look,parameters);
        }
        public int PreparePrograms(){return inner.PreparePrograms();}
        public double TouchGpuCostMs(string key){return inner.TouchGpuCostMs(key);}
        public double PrewarmGpuCostMs(string key){return inner.PrewarmGpuCostMs(key);}
        public void Warm(string key,int size,int tile){
            inner.Warm(key,size,tile);
            // Keys prefixed "warm:" warm only the inner device; other keys also warm each cache
            // GPU at StoredSize while the session is enabled.
            if(!key.StartsWith("warm:",StringComparison.Ordinal)&&!disk.Session.Disabled){
                gpu.Warm(StoredSize);if(attenuationGpu!=null){attenuationGpu.Warm(StoredSize);}}
        }
        public void Touch(string key,int cell){inner.Touch(key,cell);}
        public int Prewarm(string key,int cell){return inner.Prewarm(key,cell);}
        /// <summary>
        /// Generates through the inner device when the session is disabled, or when the key missed
        /// and no committed pair exists yet. A miss whose pair has since been committed, for
        /// example by a save from Ready, is promoted to a hit and counted. Reads that failed, are
        /// null or are no longer usable are reopened. The load is registered in loads and gated
        /// with a fallback that marks the engine a miss and builds an inner job.
        /// </summary>
        public ISkyV7JobCommands CreateJob(string key,int cell,int generation,SkyV7FrameBudget budget){
            Engine engine=engines[key];
            if(disk.Session.Disabled||(!engine.Hit&&!HasPair(engine))){
                return new GatedCommands(this,inner.CreateJob(key,cell,generation,budget),cell);
            }
            if(!engine.Hit){engine.Hit=true;Hits++;if(diagnostic!=null){diagnostic("native-disk-cache hit "+engine.DiskKey+" input="+key);}}
            if(engine.Read.Status!=TaskStatus.RanToCompletion||
                engine.Read.Result==null||!engine.Read.Result.IsUsable){
                if(engine.Read.Status==TaskStatus.RanToCompletion){
                    engine.Read.Result?.Dispose();
                }
                engine.Read=disk.ReadAsync(engine.DiskKey,StoredSize);
            }
            // Covered entries use LoadCovered with the frame budget when the GPU supports it;
            // otherwise the plain load is used, in both cases with a leased reader.
            ISkyV7JobCommands Load(ISkyV7CacheGpu part,Task<SkyV7DiskReader> source){
                Task<SkyV7DiskReader> item=ReaderLease(source);
                return budget.CoveredEntry&&part is ISkyV7CoveredCacheGpu covered?
                    covered.LoadCovered(cell,StoredSize,item,budget):part.Load(cell,StoredSize,item);
            }
            ISkyV7JobCommands loaded=Load(gpu,engine.Read);
            if(attenuationGpu!=null){
                if(engine.AttenuationRead.Status!=TaskStatus.RanToCompletion||
                    engine.AttenuationRead.Result==null||!engine.AttenuationRead.Result.IsUsable){
                    if(engine.AttenuationRead.Status==TaskStatus.RanToCompletion){
                        engine.AttenuationRead.Result?.Dispose();
                    }
                    engine.AttenuationRead=disk.ReadAsync(AttenuationKey(engine.DiskKey),StoredSize);
                }
                // Both loads must implement ISkyV7CacheLoad here; any other job type makes these
                // casts throw InvalidCastException.
                loaded=new PairedLoad((ISkyV7CacheLoad)loaded,(ISkyV7CacheLoad)Load(attenuationGpu,engine.AttenuationRead));
            }
            loads.Add(loaded);
            return new GatedCommands(this,loaded,cell,()=>{
                engine.Hit=false;
                if(diagnostic!=null){diagnostic("native-disk-cache cold-fallback "+engine.DiskKey+" input="+key);}
                return inner.CreateJob(key,cell,generation,budget);
            },engine.DiskKey);
        }
        /// <summary>
        /// Gives each load its own Fork of the shared reader once the open completes, while the
        /// Engine keeps the original task for later jobs; a null reader stays null.
        /// </summary>
        private static Task<SkyV7DiskReader> ReaderLease(Task<SkyV7DiskReader> opening){
            return Task.Run(async()=>(await opening.ConfigureAwait(false))?.Fork());
        }
        /// <summary>
        /// Accepts only jobs from CreateJob, which are always GatedCommands. A registered cache
        /// load is disposed here. A generation job, including a fallback that replaced a load, goes
        /// back to the inner device.
        /// </summary>
        public void EndJob(ISkyV7JobCommands commands){
            ISkyV7JobCommands source=((GatedCommands)commands).Source;
            if(loads.Remove(source)){(source as IDisposable)?.Dispose();return;}
            inner.EndJob(source);
        }
        /// <summary>
        /// Hits write nothing. A miss queues one save per record only when the session is enabled,
        /// the key is known, the format is Rgba16F and the queue is below capacity. For example,
        /// capacity 2 with pairing allows 4 saves, which is two cells. Otherwise the cell is simply
        /// not cached.
        /// </summary>
        public void Ready(string key,int cell){
            Engine hitRead;
            if(engines.TryGetValue(key,out hitRead)&&hitRead.Hit){
                if(diagnostic!=null){diagnostic("native-disk-cache disk-complete "+hitRead.DiskKey+" input="+key);}
                return;
            }
            Engine engine; if(disk.Session.Disabled||
                saves.Count>=ResidentCellCapacity*(attenuationGpu==null?1:2)||!engines.TryGetValue(key,out engine)||
                engine.Hit||format!=SkyCellFormat.Rgba16F){return;}
            saves.Add(new Save{Cell=cell,Work=gpu.Save(cell,StoredSize,
                disk.BeginWriteAsync(engine.DiskKey,StoredSize))});
            if(attenuationGpu!=null){
                saves.Add(new Save{Cell=cell,Work=attenuationGpu.Save(cell,StoredSize,
                    disk.BeginWriteAsync(AttenuationKey(engine.DiskKey),StoredSize))});
            }
        }
        /// <summary>
        /// Aborted saves stay queued until Pump sees them complete and disposes them.
        /// </summary>
        public void AbortCacheWork(){foreach(Save save in saves){save.Work.Abort();}}
        /// <summary>
        /// Unknown keys are passed to the inner device only when prefixed "warm:". For known keys,
        /// the inner device is closed only if it opened the key, and readers are disposed by
        /// continuations once their reads finish, so Close does not wait on pending IO.
        /// </summary>
        public void Close(string key){
            Engine engine;
            if(!engines.TryGetValue(key,out engine)){
                if(key.StartsWith("warm:",StringComparison.Ordinal)){inner.Close(key);}
                return;
            }
            if(engine.Opened){inner.Close(key);}
            engine.Read.ContinueWith(t=>{if(t.Status==TaskStatus.RanToCompletion){t.Result?.Dispose();}},
                TaskScheduler.Default);
            engine.AttenuationRead.ContinueWith(t=>{if(t.Status==TaskStatus.RanToCompletion){t.Result?.Dispose();}},
                TaskScheduler.Default);
            engines.Remove(key);
        }
        /// <summary>
        /// Throws while saves or uploads still use cells. Otherwise it closes every engine through
        /// a copy of the key list, because Close removes entries, then disposes both cache GPUs and
        /// releases the inner device.
        /// </summary>
        public void Release(bool keepPrograms=false){
            disk.Session.FlushDiagnostic();
            if(HasPendingWork){throw new InvalidOperationException("Cache GPU work still owns cells");}
            foreach(string key in new List<string>(engines.Keys)){Close(key);}
            gpu.Dispose();
            attenuationGpu?.Dispose();
            inner.Release(keepPrograms);
        }
        /// <summary>
        /// Cell textures always come from the inner device; the result is null when it exposes no
        /// cell resources.
        /// </summary>
        public T ReadCell(int cell){
            ISkyV7NativeCellResources<T> resources=inner as ISkyV7NativeCellResources<T>;
            return resources==null?null:resources.ReadCell(cell);
        }
        public T ReadStarAttenuation(int cell){
            ISkyV7NativeStarAttenuation<T> resources=inner as ISkyV7NativeStarAttenuation<T>;
            return resources==null?null:resources.ReadStarAttenuation(cell);
        }
        public bool IsAlive(T resource){
            ISkyV7NativeCellResources<T> resources=inner as ISkyV7NativeCellResources<T>;
            return resources!=null&&resources.IsAlive(resource);
        }
        /// <summary>
        /// Only the render-texture tally includes the cache GPUs, added on top of the inner
        /// device's count.
        /// </summary>
        public SkyResourceTally Tally(SkyResourceKind kind){
            if(kind!=SkyResourceKind.RenderTexture){return inner.Tally(kind);}
            SkyResourceTally tally=inner.Tally(kind);tally=tally.Add(gpu.Tally);
            return tally.Add(attenuationGpu?.Tally??default(SkyResourceTally));
        }
    }
}
