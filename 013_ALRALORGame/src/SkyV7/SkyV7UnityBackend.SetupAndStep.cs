/*
 * Allocates the GPU resources for the sky bake and drives one bake job at a time through the GPU.
 * AllocateCells creates the resident cube cells and completion objects, OpenEngine builds the
 * material and binds recipe data under an engine key, WarmEngine allocates the shared tile
 * targets, StartJob resets the per-job cursors, and StepJob records batches of portions and
 * submits them. Each submission sets awaitingGpu, and work goes on only after Pump observes
 * completion through a fence or a marker readback. MeasureDiagnosticWholeJob runs a freshly
 * started job to the end with blocking waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Runtime;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
namespace ALRALOR.Game.SkyV7 {
    public sealed partial class SkyV7UnityBackend : ISkyV7CalibrationRetiree, ISkyV7NativeDevice, ISkyV7NativeFailureDiagnostics, ISkyV7ResidentNativeDevice, ISkyV7NativeProgramDevice, ISkyV7NativeGpuCoverage, ISkyV7NativeCellResources<RenderTexture>, ISkyV7NativeStarAttenuation<RenderTexture>, ISkyBuildBackend {
        public bool AllocateCells(int requestedSize, SkyCellFormat format) {
            // Cells can be allocated only once (cells[0] must still be null), only at 1024 or
            // 2048, and only as Rgba16F; any other request marks the backend Failed and returns
            // false.
            if (!Supported || cells[0] != null || (requestedSize != 1024 && requestedSize != 2048) || format != SkyCellFormat.Rgba16F) return Fail("N1: недоступны Metal/формат/fence либо неверный размер");
            try {
                size = requestedSize;
                // Reuses an earlier chosen capacity as is; otherwise it asks the budget for a
                // count. The per-cell cost passed is 6 faces times 8 bytes per RGBA16F texel times
                // MipTexels(OutputSize), doubled when screen stars add an attenuation cube.
                int residentCount = residentCapacityChosen > 0 ? residentCapacityChosen : SkyResidentBudget.CellCapacity(SystemInfo.graphicsMemorySize, SystemInfo.systemMemorySize, Math.Max(2, RequestedResidentCells) - 1, (nativeScreenStars ? 2L : 1L) * 6L * 8L * MipTexels(OutputSize), true);
                // Replaces both arrays on each try; an exception part way through leaves the
                // earlier entries filled, so the caller must run releaseTrial after a false
                // result.
                Func<int, bool> allocate = count => {
                    cells = new RenderTexture[count];
                    starAttenuationCells = nativeScreenStars ? new RenderTexture[count] : Array.Empty<RenderTexture>();
                    try {
                        for (int index = 0; index < count; index++) {
                            cells[index] = Target("SkyV7 cell " + index,OutputSize,GraphicsFormat.R16G16B16A16_SFloat,TextureDimension.Cube,true);
                            if (nativeScreenStars) {
                                // Attenuation cubes use size rather than OutputSize and are
                                // switched back to point filtering after Target sets cubes to
                                // bilinear.
                                starAttenuationCells[index] = Target("SkyV7 star attenuation " + index,size,GraphicsFormat.R16G16B16A16_SFloat,TextureDimension.Cube,true);
                                starAttenuationCells[index].filterMode=FilterMode.Point;
                            }
                        }
                        return true;
                    } catch (Exception) { return false; }
                };
                Action releaseTrial = () => {
                    // Free skips null entries, so this also clears arrays that were only partly
                    // filled.
                    for (int index = 0; index < cells.Length; index++) Free(ref cells[index]);
                    for (int index = 0; index < starAttenuationCells.Length; index++) Free(ref starAttenuationCells[index]);
                };
                int count2;
                // On the first allocation the budget helper probes counts with allocate and
                // releaseTrial; on a later allocation exactly the remembered count is tried, with
                // no smaller fallback.
                if (residentCapacityChosen == 0) count2 = SkyResidentBudget.AllocateCapacity(residentCount, allocate, releaseTrial);
                else { count2 = allocate(residentCount) ? residentCount : 0; if (count2 == 0) releaseTrial(); }
                if (count2 == 0) return Fail("Native resident allocation failed, including two-cell fallback");
                if (residentCapacityChosen == 0 && count2 < residentCount) UnityEngine.Debug.Log("[SkyV7] resident initial allocation fallback=" + count2 + " requested=" + residentCount);
                // Remembered so that a later reallocation asks for the same number of cells.
                residentCapacityChosen = count2;
                small = Target("SkyV7 warm",16,GraphicsFormat.R16G16B16A16_SFloat,TextureDimension.Cube,true);
                commands = new CommandBuffer { name = "SkyV7 N1" };
                useFence = CanPollFence;
                // Without a pollable fence, Submit detects completion by clearing this 1×1 float
                // target and reading it back into completionData.
                if (!useFence) {
                    completionTarget = Target("SkyV7 completion",1,GraphicsFormat.R32G32B32A32_SFloat,TextureDimension.Tex2D,false);
                    completionData=new NativeArray<float>(4,Allocator.Persistent,NativeArrayOptions.ClearMemory);
                }
                // Clears leftover release and fault flags so the new cells start out usable.
                releaseRequested = completionFault = false; FailureReason = ""; return true;
            } catch (Exception exception) { ReleaseCells(); return Fail(exception.Message); }
        }
        static RenderTexture Target(string name, int width, GraphicsFormat format,TextureDimension dimension=TextureDimension.Tex2D,bool mip=false) {
            var descriptor = new RenderTextureDescriptor(width, width) {
                graphicsFormat = format, depthBufferBits = 0, msaaSamples = 1,
                dimension = dimension, volumeDepth = dimension == TextureDimension.Tex3D ? width : 1,
                useMipMap = mip, autoGenerateMips = false, sRGB = false
            };
            var texture = new RenderTexture(descriptor) { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            if(dimension==TextureDimension.Tex3D||dimension==TextureDimension.Cube)texture.filterMode=FilterMode.Bilinear;
            if (texture.Create()) return texture;
            Destroy(texture);
            throw new InvalidOperationException("Не удалось выделить " + name);
        }
        /// <summary>
        /// Returns false so that callers can write return Fail(...).
        /// </summary>
        bool Fail(string reason) { FailureReason = reason; state = SkyJobState.Failed; ready = false; return false; }
        /// <summary>
        /// Outside play mode the object is destroyed immediately, because Unity does not allow the
        /// deferred Destroy in edit mode.
        /// </summary>
        static void Destroy(UnityEngine.Object resource) { if (resource == null) return; if (Application.isPlaying) UnityEngine.Object.Destroy(resource); else UnityEngine.Object.DestroyImmediate(resource); }
        /// <summary>
        /// Nulls the reference so that freeing twice does nothing.
        /// </summary>
        static void Free(ref RenderTexture texture) { if (texture == null) return; texture.Release(); Destroy(texture); texture = null; }
        public void OpenEngine(string engineKey, string lookKey, Shared.Sky.V7.Derivation.SkyV7EngineParams parameters) {
            // Returns silently unless cells exist, no engine is open (key is null) and no job is
            // running.
            if (!Supported || cells[0] == null || key != null || activeJob != 0) return;
            try {
                if (string.IsNullOrEmpty(engineKey) || parameters == null || parameters.LookKey != lookKey) throw new ArgumentException("Неверный ключ движка/варианта");
                var data=SkyV7UnityParams.Parse(parameters);
                recipe=data.Recipe;
                // Caches a property ID and value for each float or int field of every galaxy
                // through reflection, so that BindGalaxy can set them without reflecting again.
                // The cache arrays need at least one entry per galaxy.
                for(int index=0;index<recipe.galaxies.Length;index++) {
                    galaxyFloats[index].Clear();
                    galaxyInts[index].Clear();
                    foreach(var field in typeof(SkyV7UnityParams.GalaxyData).GetFields()) {
                        if(field.FieldType==typeof(float)) galaxyFloats[index].Add((Shader.PropertyToID("uG"+field.Name),(float)field.GetValue(recipe.galaxies[index])));
                        else if(field.FieldType==typeof(int)) galaxyInts[index].Add((Shader.PropertyToID("uG"+field.Name),(int)field.GetValue(recipe.galaxies[index])));
                    }
                }
                // The kernel variant picks one of three bake shaders; any variant other than the
                // two named ones gets the default N1 shader.
                var shader = kernelVariant == SkyV7KernelVariant.BaselineV7 ? Shader.Find("Hidden/ALRALOR/SkyV7/BaselineN1Bake") : kernelVariant == SkyV7KernelVariant.ReferenceV8 ? Shader.Find("Hidden/ALRALOR/SkyV7/ReferenceV8N1Bake") : Shader.Find("Hidden/ALRALOR/SkyV7/N1Bake");
                if (shader == null || !shader.isSupported) throw new NotSupportedException("Шейдер N1 недоступен");
                material = new Material(shader);
                material.EnableKeyword(data.ShaderKeyword);
                SetupMarch(data.ShaderKeyword);
                properties = new MaterialPropertyBlock();
                BindRecipe();
                SkyV7UnityArchetypeBindings.Bind(properties,data);
                // The shadow volume is ShadowSize on every axis with one half-float channel.
                shadow = Target("SkyV7 shadow",ShadowSize,GraphicsFormat.R16_SFloat,TextureDimension.Tex3D,false);
                properties.SetTexture("uShadow",shadow);
                properties.SetFloat("uShadowR",1.35f);properties.SetFloat("uGrid",160);properties.SetFloat("uR",1.35f);
                OpenField(parameters.InputHash);
                stars=new SkyV7N1Stars(recipe,DiagnosticFrozenStarShader?"Hidden/ALRALOR/SkyV7/ReferenceV8N1Stars":"Hidden/ALRALOR/SkyV7/N1Stars", nativeScreenStars);
                // The key is set last, so a failure before this point leaves no engine open; the
                // catch also releases what was built.
                warmStage=0;key = engineKey;
            } catch (Exception exception) { CloseEngineResources(); Fail(exception.Message); }
        }
        /// <summary>
        /// Pads three-element arrays with w = 0; arrays shorter than three elements would throw.
        /// </summary>
        static Vector4 V(float[] value)=>new Vector4(value[0],value[1],value[2],value.Length>3?value[3]:0);
        void BindRecipe() {
            var r=recipe;var p=r.palette;var f=r.front;
            // The nine cubeToWorld values are read row by row into the upper-left 3×3 of an
            // identity matrix, so there is no translation.
            var world=Matrix4x4.identity;for(int row=0;row<3;row++)for(int col=0;col<3;col++) world[row,col]=r.cubeToWorld[row*3+col];
            properties.SetMatrix("uCubeToWorld",world);
            properties.SetVector("uCenter",V(r.center));properties.SetVector("uAxis",V(r.axis));properties.SetVector("uBandNormal",V(r.bandNormal));
            properties.SetVector("uHalpha",V(p.halpha));properties.SetVector("uOxygen",V(p.oxygen));properties.SetVector("uHaze",V(p.haze));properties.SetVector("uDust",V(p.dust));properties.SetVector("uBand",V(p.band));properties.SetVector("uAmbient",V(p.ambient));
            for(int red=0;red<3;red++)properties.SetVector("uAnchor"+red,V(p.anchors[red]));
            // The front is optional. When it is null, these uniforms are left unset, and StartJob
            // skips the shadow stage.
            if(f!=null){
                properties.SetVector("uFNormal",V(f.normal));properties.SetVector("uFAxisA",V(f.axisA));properties.SetVector("uFAxisB",V(f.axisB));properties.SetVector("uFPhase",V(f.phase));properties.SetVector("uCluster",V(f.cluster));properties.SetFloat("uFAmp",f.amplitude);
                // Each source's radius is packed into the w component of its position.
                var sources=new Vector4[3];var weights=new float[3];for(int source=0;source<3;source++){sources[source]=V(f.sources[source].pos);sources[source].w=f.sources[source].radius;weights[source]=f.sources[source].weight;}
                properties.SetVectorArray("uSrc",sources);properties.SetFloatArray("uSrcW",weights);
            }
            properties.SetFloat("uMicro",r.sector.micro);properties.SetFloat("uPorosity",r.sector.porosity);properties.SetFloat("uDensity",r.sector.density);properties.SetVector("uSPhase",V(r.sector.phase));
            properties.SetInteger("uGOn",r.galaxies.Length);
            // Unpacks 18 floats into six vectors of three, with w set to 0.
            var rest=new Vector4[6];for(int generator=0;generator<6;generator++)rest[generator]=new Vector4(r.generatorRest[generator*3],r.generatorRest[generator*3+1],r.generatorRest[generator*3+2],0);
            properties.SetVectorArray("uRest",rest);
            // Rows are the three permutation tables followed by one row per galaxy, so galaxy i
            // sits in row 3 + i, matching uGTab. With no galaxies, a zero row pads the count to
            // four.
            var tables=new List<byte[]>{r.perm.nz,r.perm.dust,r.perm.bg};foreach(var g in r.galaxies)tables.Add(g.noise);
            if(tables.Count<4)tables.Add(new byte[256]);
            // With four tables: linear holds 1024 bytes, pair 2048 and planes 4 × 256 × 256 × 4 =
            // 1,048,576.
            var linear=new byte[tables.Count*256];var pair=new byte[tables.Count*256*2];var planes=new byte[tables.Count*256*256*4];
            for(int index=0;index<tables.Count;index++){
                var t=tables[index];Array.Copy(t,0,linear,index*256,256);
                // Stores each entry beside its wrapped successor, so one fetch returns t[i] and
                // t[(i+1)&255].
                for(int i=0;i<256;i++){pair[2*(index*256+i)]=t[i];pair[2*(index*256+i)+1]=t[(i+1)&255];}
                for(int z=0;z<256;z++)for(int x=0;x<256;x++){
                    // Each texel precomputes the four second-level lookups for corners x and x+1
                    // at height z and z+1, all masked to 0–255. For example, row 1, z = 2, x = 3
                    // gives slot 4 × ((256 + 2) × 256 + 3) = 264204.
                    int a=t[x]+z,b=t[(x+1)&255]+z;int slot=4*((index*256+z)*256+x);
                    planes[slot]=t[a&255];planes[slot+1]=t[(a+1)&255];planes[slot+2]=t[b&255];planes[slot+3]=t[(b+1)&255];
                }
            }
            Upload("uPerm",linear,256,tables.Count,GraphicsFormat.R8_UNorm);
            Upload("uPermPair",pair,256,tables.Count,GraphicsFormat.R8G8_UNorm);
            // Each table gets 256 texture rows, one per z.
            Upload("uPermXY",planes,256,tables.Count*256,GraphicsFormat.R8G8B8A8_UNorm);
        }
        /// <summary>
        /// Tracks every uploaded texture and its byte count. Apply(false, true) builds no mips and
        /// marks the texture non-readable, which drops the CPU copy.
        /// </summary>
        void Upload(string name,byte[] bytes,int width,int height,GraphicsFormat format){var t=new Texture2D(width,height,format,TextureCreationFlags.None){name=name,filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};engineTextures.Add(t);engineTextureBytes+=bytes.Length;t.SetPixelData(bytes,0);t.Apply(false,true);properties.SetTexture(name,t);}
        void BindGalaxy(int index){
            var g=recipe.galaxies[index];
            // Selects the galaxy's row in the permutation textures built by BindRecipe.
            properties.SetInteger("uGTab",3+index);
            // Maps "Spiral" to 0 and "Irregular" to 1; every other kind maps to 2.
            properties.SetInteger("uGKind",g.kind=="Spiral"?0:g.kind=="Irregular"?1:2);
            properties.SetVector("uGc",V(g.c));properties.SetVector("uGa",V(g.a));properties.SetVector("uGb",V(g.b));properties.SetFloat("uGbright",g.brightness);
            foreach(var value in galaxyFloats[index])properties.SetFloat(value.Item1,value.Item2);
            foreach(var value in galaxyInts[index])properties.SetInteger(value.Item1,value.Item2);
        }
        /// <summary>
        /// Ready only while this exact key is open and its material exists.
        /// </summary>
        public SkyEngineStatus EngineStatus(string engineKey)=>key==engineKey&&material!=null?SkyEngineStatus.Ready:SkyEngineStatus.Failed;
        public void WarmEngine(string engineKey,int requestedSize,int tile) {
            // Ignored unless the key and size match the open engine and no job is running.
            if(key!=engineKey||requestedSize!=size||activeJob!=0) return;
            try {
                if(tile!=CalibrationSize) throw new ArgumentException("N1: размер порции 128");
                tileSize=tile;WarmStarResolve();
                // The four uint tiles and the attenuation target are created once and reused for
                // later warm calls.
                if(tiles[0]==null){
                    for(int t=0;t<4;t++)tiles[t]=Target("SkyV7 tile "+t,tile,GraphicsFormat.R32G32B32A32_UInt);
                    attenuation=Target("SkyV7 attenuation",size,GraphicsFormat.R16G16B16A16_SFloat);
                }
                properties.SetTexture("uBg",tiles[0]);properties.SetTexture("uGas",tiles[1]);properties.SetTexture("uGal",tiles[2]);properties.SetTexture("uGal2",tiles[3]);
                AllocateBackgroundCache();WarmMarch();

            } catch(Exception exception){ReleaseCells();Fail(exception.Message);}
        }
        public int StartJob(string engineKey,int targetCell,int targetGeneration,double budgetMs,double splitAt) {
            Pump();
            // Pump runs first so that a completed submission clears awaitingGpu before the checks.
            // A rejected start returns -1. !(budgetMs > 0) also rejects NaN.
            if(key!=engineKey||targetCell<0||targetCell>=cells.Length||tiles[0]==null||activeJob!=0||awaitingGpu||releaseRequested||ContextLost||!(budgetMs>0)||double.IsInfinity(budgetMs)) return -1;
            // Pre-increment makes job ids start at 1, and StepJob rejects 0.
            activeJob= ++nextJob;cell=targetCell;generation=targetGeneration;diagnosticTile=-1;backgroundFace=-1;
            starBase=phase=tileIndex=marchSide=marchOffset=marchAt=0;
            marchRegions.Reset(tileSize);galRegions.Reset();hybridMarch.Reset();NativeHybridRegions=0;
            ResetField();
            // Without a front, slice starts at ShadowSize, so NextStage never yields the shadow
            // stage.
            slice=recipe.front==null?ShadowSize:0;
            mipsSubmitted=ready=false;CompletedMipCount=0;state=SkyJobState.Running;
            // Whatever the caller allows, a job spends at most 4 ms of CPU recording per step.
            jobBudgetMs=Math.Min(4,budgetMs);
            LastBatchSize=MaximumBatchSize=1;
            frameTiming?.BeginJob(jobBudgetMs);
            return activeJob;
        }
        void Submit(string marker) {
            LastSubmission=marker;
            // The completion marker is reported as "Mips" or "Tile" depending on whether mips have
            // already been recorded.
            submittedStage=marker=="SkyV7.COMPLETION"?(mipsSubmitted?"Mips":"Tile"):marker;lastSubmitFrame=Time.frameCount;
            if(useFence) fence=commands.CreateGraphicsFence(GraphicsFenceType.AsyncQueueSynchronisation,SynchronisationStageFlags.AllGPUOperations);
            else {
#pragma warning disable CS0618
                readbackDone=readbackFailed=false;
                commands.SetRenderTarget(completionTarget);commands.SetViewport(new Rect(0,0,1,1));
                // OnReadbackCompleted compares the read pixel with these same values, so a stale
                // or failed readback is reported as failed.
                commands.ClearRenderTarget(false,true,new Color(17f,23f,31f,1));
                commands.RequestAsyncReadbackIntoNativeArray(ref completionData,completionTarget,0,completionCallback);
#pragma warning restore CS0618
            }
            // The buffer is cleared after execution so the next batch records into an empty
            // buffer; awaitingGpu blocks further steps until Pump sees completion.
            awaitingGpu=true;Graphics.ExecuteCommandBuffer(commands);commands.Clear();submissionCount++;
        }
        void OnReadbackCompleted(AsyncGPUReadbackRequest request){callbackCount++;readbackFailed=request.hasError||completionData[0]!=17f||completionData[1]!=23f||completionData[2]!=31f||completionData[3]!=1;readbackDone=true;}
        void Draw(int pass,RenderTexture target,int face,int x,int y,int width,int depthSlice=0,bool smallPrewarm=false){
            // When the background cache is on, passes 1, 4 and 5 first prepare the face's cache
            // (except during small prewarm), and pass 1 then draws nothing.
            if(BackgroundCacheEnabled&&(pass==1||pass==4||pass==5)){
                if(!smallPrewarm)PrepareBackgroundFace(face);
                if(pass==1)return;
            }
            // Cubes target the given face; 2D and 3D targets pass -1 for the face, and 3D targets
            // use depthSlice.
            commands.SetRenderTarget(target,0,target.dimension==TextureDimension.Cube?(CubemapFace)face:(CubemapFace)(-1),depthSlice);
            commands.SetViewport(new Rect(x,y,width,width));
            // Draws one procedural triangle of three vertices over the viewport.
            commands.DrawProcedural(Matrix4x4.identity,material,pass,MeshTopology.Triangles,3,1,properties);
        }
        public SkyJobState StepJob(int job) {
            Pump();
            if(job!=activeJob||job<=0)return SkyJobState.Failed;
            // While the GPU or a timing sample is pending, the current state is returned
            // unchanged.
            if(state!=SkyJobState.Running||awaitingGpu||frameTiming?.AwaitingSample==true)return state;
            if(frameTiming?.SinglePortionOverBudget==true){Fail("Одна GPU-порция превышает бюджет; требуется дробление, см. frame-timing.tsv");return SkyJobState.Failed;}
            if(ContextLost){Fail("Потеря GPU-ресурса N1");return SkyJobState.Failed;}
            try{
                // Reached only after the mip submission has completed on the GPU, so the cell is
                // complete at every mip.
                if(mipsSubmitted){ready=true;CompletedMipCount=cells[cell].mipmapCount;state=SkyJobState.Ready;return state;}
                // With frame timing, at most one submission is made per frame.
                if(frameTiming!=null&&lastSubmitFrame==Time.frameCount)return state;
                var nextStage=NextStage;
                // Until the stage has a baseline measurement, a zero-portion row is recorded and
                // nothing is drawn.
                if(frameTiming!=null&&!frameTiming.BaselineReady(nextStage)){frameTiming.Record(Time.frameCount,nextStage,0,double.NaN,0,double.NaN);return state;}
                int expectedBatch=frameTiming==null?1:frameTiming.Choose(nextStage,jobBudgetMs,RemainingPortions);
                if(expectedBatch==0){Fail("Измеренная GPU-граница одной порции выше квоты; выдача остановлена до проверки измерения/дробления, см. frame-timing.tsv");return SkyJobState.Failed;}
                long start=Stopwatch.GetTimestamp();int portions=0;
                // The clock is checked only after 1, 2, 4, 8… portions. With a 4 ms budget, a
                // batch stops after portion 4 if 2 ms or more have passed by then.
                do{RecordPortion();portions++;double elapsed=(Stopwatch.GetTimestamp()-start)*1000.0/Stopwatch.Frequency;
                    if((portions&(portions-1))==0&&(elapsed*2>=jobBudgetMs))break;
                }while(portions<expectedBatch&&nextStage==NextStage&&!mipsSubmitted);
                LastBatchSize=portions;MaximumBatchSize=Math.Max(MaximumBatchSize,portions);
                // Stage 0 is labelled shadow and stages 2 and 3 stars; every other stage goes
                // through the completion marker.
                Submit(nextStage==0?"SkyV7.SHADOW":nextStage==2||nextStage==3?"SkyV7.STARS":"SkyV7.COMPLETION");
                frameTiming?.Record(Time.frameCount,nextStage,portions,double.NaN,0,double.NaN);
            }catch(Exception exception){Fail(exception.Message);}
            return state;
        }
        public WholeJobMeasurement MeasureDiagnosticWholeJob(int job, int diagnosticPortionLimit = 8) {
            Pump();
            // Runs only in a non-editor debug player without frame timing, on a job that has not
            // recorded anything yet, and only where async readback is supported.
            if(Application.isEditor||!UnityEngine.Debug.isDebugBuild||frameTiming!=null||job!=activeJob||job<=0||state!=SkyJobState.Running||awaitingGpu||mipsSubmitted||tileIndex!=0||phase!=0||slice!=(recipe.front==null?ShadowSize:0)||!SystemInfo.supportsAsyncGPUReadback)throw new InvalidOperationException("Нужен новый job отдельного диагностического Player без FrameTiming");
#pragma warning disable CS0618
            var measurement=new WholeJobMeasurement();RenderTexture marker=null;NativeArray<float> markerData=default;var clock=new Stopwatch();AsyncGPUReadbackRequest batchReadback=default;
            try{
                marker=Target("SkyV7 diagnostic completion",1,GraphicsFormat.R32G32B32A32_SFloat);
                markerData=new NativeArray<float>(4,Allocator.Persistent,NativeArrayOptions.ClearMemory);
                clock.Start();
                // Each portion is counted under the stage it belongs to before it is recorded.
                // Each flush clears a private marker, executes the buffer and requests a readback
                // that the wait callback checks.
                var batch=SkyV7DiagnosticBatch.Run(() => !mipsSubmitted, () => {
                    measurement.Counts[NextStage]++;RecordPortion();
                },() => commands.sizeInBytes,() => {
                    commands.SetRenderTarget(marker);commands.SetViewport(new Rect(0,0,1,1));
                    commands.ClearRenderTarget(false,true,new Color(17f,23f,31f,1));
                    SkyV7DiagnosticBatch.ValidateBytes(commands.sizeInBytes);
                    measurement.MaximumCommandBytes=Math.Max(measurement.MaximumCommandBytes,commands.sizeInBytes);
                    Graphics.ExecuteCommandBuffer(commands);commands.Clear();
                    batchReadback=AsyncGPUReadback.RequestIntoNativeArray(ref markerData,marker,0,null);
                },() => {
                    var waitStart=clock.Elapsed.TotalMilliseconds;batchReadback.WaitForCompletion();measurement.WaitMs+=clock.Elapsed.TotalMilliseconds-waitStart;
                    if(!batchReadback.done||batchReadback.hasError||markerData[0]!=17f||markerData[1]!=23f||markerData[2]!=31f||markerData[3]!=1f)throw new InvalidOperationException("Ошибка GPU completion диагностического пакета");
                },diagnosticPortionLimit);
                measurement.Submissions=batch.Submissions;measurement.Completions=batch.Completions;measurement.MaximumPortions=batch.MaximumPortions;
                // Reads the cell's last mip, which is handled below as 1×1 on each of the six
                // faces, and waits on it so that WallMs covers the whole job.
                var finalReadback=AsyncGPUReadback.Request(cells[cell],cells[cell].mipmapCount-1,GraphicsFormat.R32G32B32A32_SFloat,null);
                // SubmitMs is wall time minus the time spent blocked in waits.
                var finalWaitStart=clock.Elapsed.TotalMilliseconds;finalReadback.WaitForCompletion();measurement.WaitMs+=clock.Elapsed.TotalMilliseconds-finalWaitStart;measurement.WallMs=clock.Elapsed.TotalMilliseconds;measurement.SubmitMs=measurement.WallMs-measurement.WaitMs;
                if(!finalReadback.done||finalReadback.hasError)throw new InvalidOperationException("Диагностическое ожидание последнего mip завершилось ошибкой");
                measurement.TerminalMip=SkyV7N1Capture.ReadVolumeLayers(1,1,6,finalReadback.layerCount,layer=>finalReadback.GetData<float>(layer).ToArray());
                // Adds to the same counters that StepJob submissions use, and leaves the job Ready
                // just as StepJob would.
                submissionCount+=batch.Submissions;completionCount+=batch.Completions;LastSubmission=submittedStage="DiagnosticWholeJob";lastSubmitFrame=Time.frameCount;
                ready=true;CompletedMipCount=cells[cell].mipmapCount;state=SkyJobState.Ready;
                return measurement;
            }catch(Exception exception){commands.Clear();Fail("DiagnosticWholeJob: "+exception.Message);throw;}
            finally{AsyncGPUReadback.WaitAllRequests();if(markerData.IsCreated)markerData.Dispose();Free(ref marker);}
#pragma warning restore CS0618
        }
        /// <summary>
        /// Stage 5 runs first until the field plan is done, then 0 for shadow slices, then the
        /// tiles: 6 × (size / tileSize)² regions, as 1 when phase is 0, 2 when starBase is 0, and 3
        /// otherwise. Stage 4 comes after all tiles. With 1024 and 128 that is 384 regions.
        /// </summary>
        int NextStage => !fieldPlan.Done?5:slice<ShadowSize?0:(tileIndex<6*(size/tileSize)*(size/tileSize)?(phase==0?1:(starBase==0?2:3)):4);
        /// <summary>
        /// Stage 1 counts only what is left on the current face: with 64 regions per face and
        /// tileIndex 70, that is 64 − 6 = 58. Stages 2 and 4 count as one portion.
        /// </summary>
        int RemainingPortions { get { int regions=size/tileSize*(size/tileSize); return NextStage==5?fieldPlan.Resolution-fieldPlan.Slice:(NextStage==0?ShadowSize-slice:(NextStage==1?regions-tileIndex%regions:(NextStage==3?stars.RemainingPortions(starBase):1))); } }
    }
}
