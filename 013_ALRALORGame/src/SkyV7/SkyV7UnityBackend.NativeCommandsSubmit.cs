/*
 * Builds and submits GPU work packets for one native sky job and routes their timing receipts back
 * into the cost learners. TrySubmit starts the job on its first call, pumps work, and then picks a
 * path. The path is a startup face-row recording, a restart of the stock march plan, or an
 * ordinary recorded submission. The mapped and plain march paths pack march portions into one
 * packet until a credit, budget, CPU or portion limit stops them, then reserve a window packet and
 * keep per-frame predictions or charges. Receipt later matches a completed frame to those records,
 * so predictions must be stored under the same packet frame that the receipt reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using ALRALOR.Shared.Sky.V7.Runtime;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Debug = UnityEngine.Debug;

namespace ALRALOR.Game.SkyV7
{
    public sealed partial class SkyV7UnityBackend : ISkyV7NativeDevice, ISkyV7ResidentNativeDevice, ISkyV7NativeProgramDevice, ISkyV7NativeGpuCoverage, ISkyV7NativeCellResources<RenderTexture>, ISkyV7NativeStarAttenuation<RenderTexture>, ISkyV7NativeFailureDiagnostics, ISkyV7CalibrationRetiree, ALRALOR.Shared.Sky.V7.Runtime.ISkyBuildBackend
    {
        sealed partial class NativeCommands:ISkyV7JobCommands, ISkyV7JobDiagnostics, ISkyV7JobProgressDiagnostics, ISkyV7UnsubmittedWork
        {
            /// <summary>
            /// Only acts while the startup recorder is in use; otherwise nothing is pending to
            /// cancel.
            /// </summary>
            public void CancelUnsubmitted(){
                if(UsingStartupRecorder) RevokeStartupRecording();
            }
            /// <summary>
            /// Sets the revoked flag even when no recording is paused. The flag feeds the phase
            /// choice in TrySubmit and the acceptance check given to Submit for startup packets.
            /// </summary>
            void RevokeStartupRecording(){
                startupRevoked=true;
                if(!startupRecording.HasValue) return;
                engine.nativePackets.CancelRecording();
                startupRecording=null;
            }
            /// <summary>
            /// The cost model and work regulator drive mapped-march admission; Receipt updates the
            /// learners when GPU timings arrive.
            /// </summary>
            internal readonly SkyV8CostModel costModel=new SkyV8CostModel();
            internal readonly SkyV8WorkRegulator workRegulator=new SkyV8WorkRegulator();
            internal int mapReadyFrame=-1,calibrationReadyFrame=-1;
            readonly List<SkyV8MarchStep> mapRanges=new List<SkyV8MarchStep>();
            string mapFailure="";
            double mapProbeMs=double.NaN;
            readonly Dictionary<int,int> mapProbeReceipts=new Dictionary<int,int>();
            /// <summary>
            /// Keyed by packet frame for mapped, non-calibration packets; Pass is null when one
            /// packet mixes passes. Add throws if a frame is reused.
            /// </summary>
            readonly Dictionary<int,Prediction> mappedPredictions=new Dictionary<int,Prediction>();
            /// <summary>
            /// Keyed by packet frame for single-portion calibration packets issued when the cost
            /// model does not know a kind and feature.
            /// </summary>
            readonly Dictionary<int,Calibration> calibrations=new Dictionary<int,Calibration>();
            readonly List<Calibration> calibrationPlan=new List<Calibration>();
            readonly List<string> admissionRows=new List<string>();
            readonly List<string> calibrationRows=new List<string>();
            readonly SkyV8MarchCosts marchCosts = new SkyV8MarchCosts();
            /// <summary>
            /// Charges issued by TryMarchSubmit, keyed by packet frame until MarchReceipt consumes
            /// and removes them.
            /// </summary>
            readonly Dictionary<int,List<SkyV8MarchCharge>> marchReceipts=new Dictionary<int,List<SkyV8MarchCharge>>();
            readonly SkyV7NativePacketWindow window=new SkyV7NativePacketWindow();
            /// <summary>
            /// One work budget per stage, indexed directly by stage in Receipt and Diagnostic, so
            /// stages must lie in 0..5.
            /// </summary>
            readonly SkyV7NativeWorkBudget[] costs=new SkyV7NativeWorkBudget[6];
            readonly SkyV7NativeTilePartition tiles=new SkyV7NativeTilePartition();
            internal readonly SkyV7PacketPrice prices=new SkyV7PacketPrice();
            /// <summary>
            /// Per-stage portion counts reported by Detach; stage 2 packets count one portion on
            /// stage 2 and the rest on stage 3.
            /// </summary>
            readonly int[] startupStages=new int[6];
            /// <summary>
            /// Last reason a submit call returned without issuing, or a note on what it issued,
            /// exposed through Diagnostic.
            /// </summary>
            string waitReason="";
            /// <summary>
            /// Each selected price is sent both to frame timing and to Receipt. That makes
            /// prices.Ready the single entry point through which GPU timings reach the cost
            /// learners.
            /// </summary>
            public NativeCommands(SkyV7UnityBackend engine,string key,int cell,int generation,SkyV7FrameBudget budget){this.engine=engine;this.key=key;this.cell=cell;this.generation=generation;this.budget=budget;for(int i=0;i<costs.Length;i++)costs[i]=new SkyV7NativeWorkBudget();prices.Ready+=(frame,stage,units,quota,ms,source)=>{engine.frameTiming.RecordSelectedPrice(frame,stage,units,quota,ms,source);Receipt(frame,stage,units,ms,source,quota);};}
            bool TryMappedSubmit(out long token){
                token=0; engine.frameTiming.BudgetMs=budget.Limit; workRegulator.SetQuota(budget.Limit);
                // Without a stage-1 baseline no timing can be judged, so an empty sample is
                // recorded and the call waits.
                if(!engine.frameTiming.BaselineReady(1)){ waitReason="map-baseline"; engine.frameTiming.Record(Time.frameCount,1,0,double.NaN,0,double.NaN); return false; }
                // Cost preparation runs first; when it handles the call or reports mapping
                // unprepared, the result depends only on whether it produced a ticket.
                bool prep; if(CostPreparation(out token,out prep)||!prep) return token!=0;
                bool probe=workRegulator.RequiresProbeAfterMinimum,headroom=workRegulator.HasFrameHeadroom;
                int frame=Time.frameCount;
                // now gates a portion that fits the allowance; next is the looser check that a
                // forced minimum portion needs. Both failing means no credit at all.
                bool now=window.CanIssue(1,budget.Limit,!probe);
                bool next=window.CanIssue(1,budget.Limit,false,frame,headroom);
                if(!now&&!next){waitReason="map-gpu-credit";return false;}
                int count=0; double units=0,spent=0; string first=null; bool calibration=false,minimum=false;
                Calibration calibrationStep=null;
                // Debug builds pass a sampling interval so some packets use a different portion
                // limit, keyed by the upcoming packet ordinal.
                int limit=SkyV8MarchCosts.PacketPortionLimit(budget.Limit,marchPacketOrdinal+1,Debug.isDebugBuild?engine.DiagnosticPortionSampleEvery:0);
                double portionWindow=budget.MappedPortionLimit(workRegulator);
                double allowance=workRegulator.Allowance;
                double msPerUnit=workRegulator.MsPerUnit;
                SkyV8MarchStep firstStep=default(SkyV8MarchStep);
                // The tile is captured before the loop so the single-march diagnostic names the
                // tile of the first portion. The loop stops once 0.25 ms or less of CPU time
                // remains.
                int tile=engine.tileIndex; while(engine.NextStage==1&&count<limit&&budget.CpuRemaining>0.25){
                    SkyV8MarchStep step=engine.NextMarch(-1,budget.CoveredEntry);
                    string kind=SkyV8CostMap.Kind(step);
                    if(engine.galRegions.Active&&!engine.galRegions.Selected) step.RegionEdge=MapRegionEdge(step,step.RegionEdge);
                    SkyV8CostFeature feature=costMap.Feature(step,engine.tileIndex);
                    // An unknown cost is only measured as the first portion of an empty window.
                    // March passes cannot be calibrated here and throw. Spatial passes shrink
                    // their edge to the calibration edge so the probe stays bounded.
                    if(!costModel.Knows(kind,feature)){
                        if(count>0||window.Count>0) break;
                        if(SkyV8CostMap.MarchPass(step.Pass)) throw new InvalidOperationException("Mapped march missing calibration: "+kind);
                        if(SkyV8MarchCosts.Spatial(step.Pass)) step.RegionEdge=Math.Min(step.RegionEdge,SkyV8CostModel.CalibrationEdge(step.Pass,budget.Limit));
                        feature=costMap.Feature(step,engine.tileIndex);
                        calibration=true;
                    }
                    // A calibration portion adds no units and is priced at the whole frame budget,
                    // so it travels alone.
                    double u=0,ms=budget.Limit;
                    if(!calibration){
                        // The step is cut to fit both the per-portion window and the allowance
                        // still unspent in this packet.
                        step=engine.UseWholeRegions?engine.SelectWorkRegion(step,costMap,costModel,portionWindow,allowance-spent):SkyV8WorkAdmission.Fit(costMap,costModel,step,engine.tileIndex,Math.Min(portionWindow,allowance-spent));
                        kind=SkyV8CostMap.Kind(step);
                        // A march step fitted to zero items is forced to one item, but only as the
                        // first portion and with next credit.
                        if(SkyV8CostMap.MarchPass(step.Pass)&&step.Count==0) {
                            if(count>0||!next) break;
                            step.Count=1;
                        }
                        feature=costMap.Feature(step,engine.tileIndex);
                        u=costModel.Units(step,feature);
                        ms=u*msPerUnit;
                        // A portion that exceeds the remaining allowance or the portion window
                        // goes out only as a lone minimum. A portion that fits still needs now
                        // credit.
                        if(!SkyV8WorkAdmission.Fits(spent,u,allowance)||!SkyV8WorkAdmission.Fits(0,u,portionWindow)){
                            if(count>0||!next) break;
                            minimum=true;
                        } else if(!now) break;
                    }
                    if(count==0)firstStep=step;
                    // GAS and GAL portions count as whole when their edge equals CalibrationSize.
                    // Other passes count as whole when they cover the current plan entry from its
                    // first item.
                    if(step.Pass=="GAS"||step.Pass=="GAL"){
                        if(step.RegionEdge==CalibrationSize) engine.NativeWholeMarchPortions++;
                        else engine.NativeSplitMarchPortions++;
                    } else if(step.Count>0){
                        if(step.First==0&&step.Count==engine.marchPlan[engine.marchAt].Count) engine.NativeWholeMarchPortions++;
                        else engine.NativeSplitMarchPortions++;
                    }
                    if(calibration) calibrationStep=new Calibration{Step=step,Tile=engine.tileIndex,Feature=feature,Kind=kind};
                    // first keeps the pass name only while every portion shares it, so the stored
                    // prediction names a single pass or none.
                    if(count==0) first=step.Pass; else if(first!=step.Pass) first=null;
                    if(!calibration) spent+=u;
                    engine.RecordMarch(step);
                    // units accumulates predicted milliseconds, whereas spent accumulates
                    // cost-model units.
                    count++; units+=ms;
                    // Calibration, minimum and probe packets always hold exactly one portion.
                    if(calibration||minimum||probe) break;
                }
                if(count==0){waitReason="map-budget-or-cpu";return false;}
                if(budget.CpuRemaining<=0.25)engine.NativeMarchCpuCutoffs++;
                // Calibration packets reserve with their millisecond total, which equals the
                // budget limit; other packets reserve with their spent units.
                SkyV7NativePacketWindow.Packet packet=ReserveMappedPacket(window,frame,budget.Limit,calibration?units:spent,count,calibration,minimum,probe&&!minimum,headroom);
                // Credit was checked before recording, so a failed reservation is treated as an
                // invariant violation.
                if(packet==null) throw new InvalidOperationException("Mapped packet credit missing");
                if(calibration)calibrations.Add(packet.Frame,calibrationStep);
                else {
                    mappedPredictions.Add(packet.Frame,new Prediction{Ms=units,Allowance=allowance,Units=spent,Pass=first});
                    // The regulator registers the packet's units with its reprobe flag, then seals
                    // that frame.
                    workRegulator.Register(packet.Frame,spent,packet.Reprobe);workRegulator.Seal(packet.Frame);
                }
                if(count==1)engine.DiagnosticSingleMarchIssued?.Invoke(packet.Frame,tile,firstStep);
                // Counts packets that reached the unsampled portion limit, taken with ordinal 0
                // and no sampling.
                if(count==SkyV8MarchCosts.PacketPortionLimit(budget.Limit,0,0))engine.NativePacketsAtPortionLimit++;
                marchPacketOrdinal++;
                // When several flags apply, the label is chosen in the order calibration, minimum,
                // probe, issued.
                string reason=calibration?"map-pass-calibration":minimum?"map-indivisible-minimum":probe?"map-recovery-probe":"map-issued";
                SubmitCostPacket(packet,units,reason,calibration?double.NaN:spent);
                if(minimum)mappedMinimums++;
                token=packet.Ticket; return true;
            }
            /// <summary>
            /// Only frames issued by TryMarchSubmit have charges. The entry is removed after
            /// observing, so a second receipt for the same frame returns false and falls through in
            /// Receipt.
            /// </summary>
            bool MarchReceipt(int frame,double ms){
                List<SkyV8MarchCharge> charges;
                if(!marchReceipts.TryGetValue(frame,out charges)) return false;
                marchCosts.Observe(charges,ms);
                marchReceipts.Remove(frame);
                window.CompleteTiming(frame,ms);
                return true;
            }
            bool TryMarchSubmit(out long token){
                token=0;
                // Unlike the mapped path, credit is checked before the baseline.
                if(!window.CanIssue(1,budget.Limit,true)){waitReason="march-credits-or-drain";return false;}
                engine.frameTiming.BudgetMs=budget.Limit;
                if(!engine.frameTiming.BaselineReady(1)){waitReason="baseline";engine.frameTiming.Record(Time.frameCount,1,0,double.NaN,0,double.NaN);return false;}
                var charges=new List<SkyV8MarchCharge>();double spent=0;bool probe=false,minimum=false;
                int limit=SkyV8MarchCosts.PacketPortionLimit(budget.Limit,marchPacketOrdinal+1,Debug.isDebugBuild?engine.DiagnosticPortionSampleEvery:0);
                SkyV8MarchStep firstStep=default(SkyV8MarchStep);
                int firstTile=engine.tileIndex;
                string reason="march-budget-hold";
                while(engine.NextStage==1&&charges.Count<limit){
                    var step=engine.NextMarch(engine.MarchQuantum,false);
                    // Outside galaxy regions, the edge is shrunk to what learned costs say fits
                    // the budget.
                    if(step.RegionEdge>0&&!engine.galRegions.Active) step.RegionEdge=marchCosts.FitEdge(step.Pass,step.RegionEdge,budget.Limit);
                    string kind=SkyV8MarchCosts.Key(step.Pass,step.RegionEdge);
                    // Under galaxy regions, each KGAL_PACK edge gets its own cost key.
                    if(engine.galRegions.Active&&step.Pass=="KGAL_PACK") kind+="@"+step.RegionEdge;
                    bool adaptive=engine.AdaptiveMarch&&step.Count>0;
                    if(adaptive){
                        // Adaptive keys are per region, built from the tile index, tiles per side
                        // and galaxy. For example, size 1024 with tile size 256 gives 4 tiles per
                        // side.
                        kind=SkyV8MarchCosts.RegionKey(step.Pass,engine.tileIndex,engine.size/engine.tileSize,step.Galaxy);
                        if(step.Pass=="KGAL"){if(!engine.galRegions.Selected)step.RegionEdge=marchCosts.FitGalEdge(kind,step.RegionEdge,step.Count,budget.Limit);kind=SkyV8MarchCosts.SizedRegionKey(kind,step.RegionEdge);}
                        step.Count=marchCosts.AdaptiveCount(kind,step.Count,budget.Limit);
                        // If a single item of this key has no positive prediction and a charge
                        // with the same key is already in this packet or awaiting a receipt, the
                        // call waits for that receipt instead of probing the key twice.
                        if(!SkyV7FrameBudget.Positive(marchCosts.Predict(kind,1))){
                            bool pending=false;foreach(var c in charges)pending|=c.Kind==kind;foreach(var list in marchReceipts.Values)foreach(var c in list)pending|=c.Kind==kind;
                            if(pending){reason="march-region-receipt";break;}
                        }
                    }
                    double predicted=adaptive?marchCosts.PredictAdaptive(kind,step.Count,budget.Limit):marchCosts.Predict(kind,Math.Max(1,step.Count));
                    // An unknown price is only probed alone on an empty window. It is charged the
                    // full budget so nothing else joins the packet.
                    if(!SkyV7FrameBudget.Positive(predicted)){
                        if(charges.Count>0||window.Count>0){reason="march-unknown-drain";break;}
                        if(!adaptive&&step.Count>1)step.Count=1;
                        probe=true;predicted=budget.Limit;
                    } else while(!adaptive&&step.Count>1&&spent+predicted>budget.Limit){step.Count--;predicted=marchCosts.Predict(kind,step.Count);}
                    if(spent+predicted>budget.Limit){
                        // A portion still over budget is issued only as a minimum when
                        // RetryMinimum allows it; such a packet is also a probe.
                        if(!SkyV8MarchCosts.RetryMinimum(predicted,budget.Limit,charges.Count,window.Count)) break;
                        probe=minimum=true;
                    }
                    // The CPU check comes before recording so a cut-off portion is never half
                    // recorded.
                    if(budget.CpuRemaining<0.2){engine.NativeMarchCpuCutoffs++;reason="march-cpu-deadline";break;}
                    long cpuStart=Stopwatch.GetTimestamp();
                    if(charges.Count==0)firstStep=step;
                    if(adaptive){
                        if(step.First==0&&step.Count==engine.marchPlan[engine.marchAt].Count) engine.NativeWholeMarchPortions++;
                        else engine.NativeSplitMarchPortions++;
                    }
                    engine.RecordMarch(step);charges.Add(new SkyV8MarchCharge(kind,Math.Max(1,step.Count),predicted,minimum));spent+=predicted;
                    double portionCpu=(Stopwatch.GetTimestamp()-cpuStart)*1000.0/Stopwatch.Frequency;
                    if(probe)break;
                    // The next portion is assumed to cost about as much CPU as this one, plus a
                    // 0.1 ms reserve.
                    if(budget.CpuRemaining<portionCpu+0.1){engine.NativeMarchCpuCutoffs++;reason="march-cpu-reserve";break;}
                }
                // The default reason applies when the loop ends without a specific cause, for
                // example when RetryMinimum refuses.
                if(charges.Count==0){waitReason=reason;return false;}
                var packet=window.Reserve(Time.frameCount,1,budget.Limit,!probe,spent,charges.Count,engine.tileSize);
                if(packet==null) throw new InvalidOperationException("March packet missing credit");
                engine.NativeLastPacketFrame=Time.frameCount;
                if(charges.Count==SkyV8MarchCosts.PacketPortionLimit(budget.Limit,0,0))engine.NativePacketsAtPortionLimit++;
                marchPacketOrdinal++;
                // Add throws if a packet frame already holds charges.
                marchReceipts.Add(packet.Frame,charges);
                if(charges.Count==1)engine.DiagnosticSingleMarchIssued?.Invoke(packet.Frame,firstTile,firstStep);
                engine.LastBatchSize=charges.Count;
                engine.MaximumBatchSize=Math.Max(engine.MaximumBatchSize,charges.Count);
                // On success waitReason records the first pass, its item count and the tile, for
                // Diagnostic.
                waitReason=(minimum?"march-indivisible-minimum":probe?"march-probe":"march-issued")+";first="+firstStep.Pass+"/K"+firstStep.Count+";tile="+firstTile;
                engine.FailureReason="";
                engine.nativePackets.Submit(packet);
                // A pure probe records NaN as its prediction, because its charge was only the
                // budget placeholder.
                engine.frameTiming.Record(Time.frameCount,1,charges.Count,spent,engine.tileSize,probe&&!minimum?double.NaN:spent);
                token=packet.Ticket;return true;
            }
            public string Diagnostic{get{
                // With no job, a ready result or mips already submitted, only the pending count
                // and the last wait reason are reported.
                if(id<=0||engine.ready||engine.mipsSubmitted)return "nativePending="+window.Count+";stage=idle-or-draining;wait="+waitReason;
                // localUnits is NaN when the next stage is outside the six budgets, for example
                // -1.
                int s=engine.NextStage;double unit=s>=0&&s<costs.Length?costs[s].Allowance(budget.Limit):double.NaN;
                return "nativePending="+window.Count+";stage="+s+";slice="+engine.slice+";tile="+engine.tileIndex+";phase="+engine.phase+";marchAt="+engine.marchAt+";marchOffset="+engine.marchOffset+";marchRegions="+engine.marchRegions.Taken+";galRegions="+engine.galRegions.Taken+";hybridMarchActive="+engine.hybridMarch.Active+";hybridMarchAt="+engine.hybridMarch.At+";hybridMarchOffset="+engine.hybridMarch.Offset+";mappedMinimums="+mappedMinimums+";localUnits="+unit+";mappedAllowance="+workRegulator.Allowance+";headroomGain="+workRegulator.HeadroomGain.ToString("R",CultureInfo.InvariantCulture)+";minimumInterval="+SkyV7NativePacketWindow.MinimumInterval(workRegulator.HasFrameHeadroom)+";mappedMsPerUnit="+workRegulator.MsPerUnit+";growthHoldUntil="+workRegulator.GrowthHoldUntil+";wait="+waitReason+";hold="+engine.FailureReason;
            }}
            /// <summary>
            /// The engine's own reason takes priority, then the frame-timing reason, then an empty
            /// string.
            /// </summary>
            public string FailureReason=>string.IsNullOrWhiteSpace(engine.FailureReason)?engine.frameTiming?.FailureReason ?? "":engine.FailureReason;
            public void ReportFailure(string reason)=>engine.FailureReason=reason;
            internal bool CoveredEntry=>budget.CoveredEntry;
            /// <summary>
            /// True before the job starts, then until mips are submitted.
            /// </summary>
            public bool HasNext=>id==0||!engine.mipsSubmitted;
            /// <summary>
            /// Progress is slices plus tiles plus the fraction of the current tile, which is 1 in
            /// phase 1 and otherwise partial pixels over tile area. It is divided by 160 + 6×tiles
            /// + 1 and capped at 0.99 until ready. For example, size 1024 with tile 256 gives a
            /// denominator of 257.
            /// </summary>
            public double Progress=>id>0?(engine.ready?1:Math.Min(.99,(engine.slice+engine.tileIndex+(engine.phase==1?1d:partialPixels/(double)(engine.tileSize*engine.tileSize)))/(160d+6d*engine.size*engine.size/(engine.tileSize*engine.tileSize)+1d))):0;
            public double GpuCostMs=>double.NaN;
            public double CpuCostMs=>.1;
            /// <summary>
            /// Frame-timing receipts only update packet prices; stage and units are not used here.
            /// </summary>
            void PortableReceipt(int frame,int stage,double units,double ms){prices.Portable(frame,ms);}
            /// <summary>
            /// Routing order matters: cost packets first, then march charges, then the per-stage
            /// budget. CompleteTiming runs only on this last path, or inside MarchReceipt.
            /// </summary>
            void Receipt(int frame,int stage,double units,double ms,string source,double quota){
                if(CostReceipt(frame,ms,source=="owned-gpu",quota))return;
                if(MarchReceipt(frame,ms))return;
                // The reprobe flag is read from the packet in the first four window slots that
                // matches the frame.
                bool probe=false;for(int i=0;i<4;i++){var p=window.At(i);if(p!=null&&p.Frame==frame)probe=p.Reprobe;}
                costs[stage].Observe(units,ms,probe);
                if(stage==1||stage==5) {
                    // Tile edges are learned only from positive timings of single-portion packets
                    // in stages 1 and 5.
                    if(SkyV7FrameBudget.Positive(ms))for(int i=0;i<4;i++) {
                        var packet=window.At(i); if(packet!=null&&packet.Frame==frame&&packet.Portions==1) costs[stage].ObserveTileEdge(packet.TileEdge);
                    }
                }
                window.CompleteTiming(frame,ms);
            }
            /// <summary>
            /// With no frame timing, nothing was attached, so there is nothing to undo. After a
            /// startup recording or restart, the recording is cancelled, a summary is logged and
            /// the saved plan is restored; then prices and frame-timing hooks are released.
            /// </summary>
            public void Detach(){if(engine.frameTiming==null)return;if(UsingStartupRecorder||startupRestarted){engine.nativePackets.CancelRecording();startupRecording=null;Debug.Log("[SkyV7] native-face-rows input="+key+" cell="+cell+" generation="+generation+" restartedStock="+startupRestarted+" startupPackets="+startupPackets+" gpuCompleted="+startupCompleted+" portions="+startupPortions+" stagePortions="+string.Join(",",startupStages)+" maxRecordedBytes="+startupMaxBytes+" firstIssueFrame="+startupFirstFrame+" lastIssueFrame="+startupLastFrame+" cpuRecordMs="+startupCpuMs.ToString("F3",CultureInfo.InvariantCulture)+" maxCpuSliceMs="+startupMaxSliceMs.ToString("F3",CultureInfo.InvariantCulture)+" cpuSlices="+startupRecordingFrames+" maxReceiptFrames="+startupMaxReceiptFrames+" rejectedBeforeIssue="+startupRejected);RestorePreStartupMarchPlan();}prices.Clear();engine.frameTiming.WorkReceipt-=PortableReceipt;engine.frameTiming.NativeBound=null;}
            public bool TrySubmit(out long token)
            {
                token=0;
                if(id<=0){
                    // A new job starts only when the engine has no active job and is not waiting
                    // on the GPU.
                    if(engine.activeJob!=0||engine.awaitingGpu) return false;
                    if(engine.frameTiming==null)engine.EnableFrameTiming(null);
                    id=engine.StartJob(key,cell,generation,budget.Limit,0);
                    if(id<=0)throw new InvalidOperationException(engine.FailureReason);
                    engine.nativeWork=this;
                    engine.FailureReason="";
                    engine.frameTiming.NativeAdaptive=true;
                    engine.frameTiming.OwnedGpuTiming=false;
                    engine.frameTiming.PacketPrices=true;
                    engine.frameTiming.WorkReceipt+=PortableReceipt;
                    // Mapped stage-1 work has no fixed bound (NaN). Planned stage-1 work uses its
                    // units directly. Other stages use the stage budget's prediction.
                    engine.frameTiming.NativeBound=(stageIndex,units)=>stageIndex==1&&engine.MappedMarch?double.NaN:stageIndex==1&&engine.marchPlan!=null?units:costs[stageIndex].Predict(units);
                    // The startup recorder swaps in a whole-region march plan only for this exact
                    // configuration; the previous plan is kept so it can be restored.
                    if(engine.size==1024&&engine.tileSize==CalibrationSize&&engine.nativeScreenStars&&engine.MappedMarch&&engine.UseWholeRegions&&budget.AllowsStartupRecording(cell,generation)){
                        preStartupMarchPlan=engine.marchPlan;
                        engine.marchPlan=SkyV8MarchPlan.WholeRegions(engine.recipe.galaxies.Length);
                    }
                }
                PumpWork();
                if(engine.ContextLost)throw new InvalidOperationException("GPU resource lost");
                // Permission is rechecked on every call, and a withdrawn permission revokes the
                // recorder.
                if(UsingStartupRecorder&&!budget.AllowsStartupRecording(cell,generation))RevokeStartupRecording();
                var phase=SkyV7StartupPacket.Phase(UsingStartupRecorder,!startupRevoked,window.Count!=0||engine.nativePackets.Count!=0||engine.awaitingGpu);
                if(phase==SkyV7StartupPhase.Drain){waitReason="face-rows-drain";return false;}
                // Restarting cancels the job and starts it again on the restored plan;
                // startupRestarted lets Detach still log the startup figures.
                if(phase==SkyV7StartupPhase.RestartStock){
                    RestorePreStartupMarchPlan();
                    engine.CancelJob(id);
                    id=engine.StartJob(key,cell,generation,budget.Limit,0);
                    if(id<=0)throw new InvalidOperationException("Fixed startup stock restart was refused");
                    startupRestarted=true;waitReason="face-rows-restart-stock";return false;
                }
                if(phase==SkyV7StartupPhase.Record)return TrySubmitStartup(out token);
                if(!engine.nativePackets.BeginRecording()){waitReason="gpu-slots";return false;}
                // Ordinary submissions need a recording slot, and the recording is cancelled
                // whether TrySubmitRecorded returns or throws.
                try{return TrySubmitRecorded(out token);}finally{engine.nativePackets.CancelRecording();}
            }
            void RestorePreStartupMarchPlan(){
                if(!UsingStartupRecorder)return;
                // Clearing the saved plan turns UsingStartupRecorder off, so a second restore does
                // nothing.
                engine.marchPlan=preStartupMarchPlan;preStartupMarchPlan=null;
            }
            internal bool UsingStartupRecorder=>preStartupMarchPlan!=null;
            bool TrySubmitStartup(out long token){
                token=0;
                // A paused recording resumes at its own stage rather than at the engine's next
                // stage.
                int stage=startupRecording?.Stage??engine.NextStage;
                if(!window.CanIssue(stage,budget.Limit,false)||!engine.nativePackets.BeginRecording()){waitReason="face-rows-gpu";return false;}
                var s=startupRecording??new SkyV7StartupPacket(stage,engine.tileIndex,engine.size/engine.tileSize);
                long cpuStart=Stopwatch.GetTimestamp();
                try {
                    // Portions are recorded while the packet accepts the stage and tile and more
                    // than 0.25 ms of CPU time remains.
                    while(!engine.mipsSubmitted&&s.CanRecord(engine.NextStage,engine.tileIndex)&&budget.CpuRemaining>.25){
                        if(engine.NextStage==1)engine.RecordMarch(engine.NextMarch(-1,true));
                        else engine.RecordPortion();
                        s.Recorded();
                        // A command buffer larger than 130048 bytes ends face-row recording for
                        // this job.
                        if(engine.commands.sizeInBytes>130048){RevokeStartupRecording();waitReason="face-rows-command-limit";return false;}
                    }
                    // If the CPU ran out while more portions still fit, the packet is paused and
                    // kept. The finally block then leaves the recording open for the next call.
                    if(!engine.mipsSubmitted&&s.CanRecord(engine.NextStage,engine.tileIndex)){
                        startupRecording=s;engine.nativePackets.PauseRecording();waitReason="face-rows-recording";return false;
                    }
                    var packet=window.Reserve(Time.frameCount,stage,budget.Limit,false,s.Portions,s.Portions,0,false,false);
                    if(packet==null)throw new InvalidOperationException("Covered sky GPU credit missing");
                    startupRecording=null;
                    packet.StartupRecord=true;packet.RequiresTiming=false;
                    if(startupPackets++==0)startupFirstFrame=Time.frameCount;startupLastFrame=Time.frameCount;
                    // For example, a stage 2 packet of 5 portions adds 1 to stage 2 and 4 to stage
                    // 3.
                    startupPortions+=s.Portions;if(stage==2){startupStages[2]++;startupStages[3]+=s.Portions-1;}else startupStages[stage]+=s.Portions;
                    startupMaxBytes=Math.Max(startupMaxBytes,engine.commands.sizeInBytes);
                    waitReason="face-rows-queued";
                    engine.NativeLastPacketFrame=Time.frameCount;
                    engine.LastBatchSize=s.Portions;engine.MaximumBatchSize=Math.Max(engine.MaximumBatchSize,s.Portions);
                    // The packet is accepted only while the recorder is unrevoked and still
                    // allowed. A rejection counts, revokes and clears mipsSubmitted so the job
                    // continues on ordinary packets.
                    engine.nativePackets.Submit(packet,()=>!startupRevoked&&budget.AllowsStartupRecording(cell,generation),()=>{startupRejected++;startupRevoked=true;engine.mipsSubmitted=false;});
                    token=packet.Ticket;return true;
                } catch { RevokeStartupRecording();engine.nativePackets.CancelRecording();throw; } finally {
                    if(startupRecording==null)engine.nativePackets.CancelRecording();
                    // CPU time is measured for every call, including paused and failed ones.
                    double ms=(Stopwatch.GetTimestamp()-cpuStart)*1000.0/Stopwatch.Frequency;startupCpuMs+=ms;startupMaxSliceMs=Math.Max(startupMaxSliceMs,ms);startupRecordingFrames++;
                }
            }
        }

    }
}
