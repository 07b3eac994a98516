/*
 * Prewarms sky engine programs for sector entries while the client is still before its world.
 * Accept takes each incoming wire input and keeps the newest binding per sector for the current
 * storage scope. When the scope changes it starts one read of saved recipes, and it merges each
 * wire record back into storage. Tick is called repeatedly: it drains the finished read, picks the
 * highest-priority candidate whose program cannot yet open in flight, and walks one engine through
 * open, compile check, warm, cell touches and prewarm steps. Ready reports when nothing is left to
 * warm, and End closes the engine and drops the candidates.
 */
using UnityEngine;
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using System.Threading.Tasks;
 using Sky = ALRALOR.Shared.Sky.V7;
 using ALRALOR.Network;
 using ALRALOR.Shared.Sky.V7.Delivery;
 using ALRALOR.Shared.Sky.V7.Runtime;
 
 namespace ALRALOR.Game.SkyV7
 {
     /// <summary>
     /// Aborting here closes only this probe's engine rather than the shared entry backend.
     /// </summary>
     sealed class SkyV7EntryWarmup
     {
         /// <summary>
         /// One engine input waiting to be warmed. FirstPending derives Parameters and Key on first
         /// use and caches them, and Failed keeps the candidate out of every later pass.
         /// </summary>
         sealed class Candidate
         {
             public readonly Sky.Contracts.SkyV7Input Input;
             public readonly SkyV7Binding Binding;
             public Sky.Derivation.SkyV7EngineParams Parameters;
             public string Key;
             public bool Failed;
             public Candidate(SkyV7Binding binding, Sky.Contracts.SkyV7Input input) { Binding=binding; Input=input; }
         }
         readonly ISkyV7WarmRecipeStorage storage;
         readonly Action<string> diagnostic;
         Task<string[]> read;
         string galaxy="", scope;
         /// <summary>
         /// received holds inputs accepted in the current scope and saved holds records decoded
         /// from storage. Both are keyed by sector id and cleared when the scope changes.
         /// </summary>
         readonly Dictionary<int,Candidate> received=new Dictionary<int,Candidate>();
         readonly Dictionary<int,Candidate> saved=new Dictionary<int,Candidate>();
         /// <summary>
         /// Last storage merge per binding. A new merge is sent only if the earlier one faulted,
         /// was cancelled or returned false.
         /// </summary>
         readonly Dictionary<SkyV7Binding,Task<bool>> writes=new Dictionary<SkyV7Binding,Task<bool>>();
         readonly HashSet<string> failedInputs=new HashSet<string>(StringComparer.Ordinal);
         /// <summary>
         /// own is the sector whose candidate goes first. stage tracks the open engine: 0 opened, 1
         /// warmed, 2 cells touched. cellsTouched stays set after the first finished prewarm until
         /// Begin, so later engines skip the cell touches.
         /// </summary>
         int own; string activeProgram, engine; int stage; bool cellsTouched, active;
         public SkyV7EntryWarmup(ISkyV7WarmRecipeStorage storage,Action<string> diagnostic){this.storage=storage;this.diagnostic=diagnostic;}
         public void Begin(string localGalaxy,bool beforeWorld){galaxy=localGalaxy;active=beforeWorld;scope=null;read=null;received.Clear();saved.Clear();writes.Clear();failedInputs.Clear();own=0;cellsTouched=false;}
         public void Accept(int sector,SkyV7WireInput wire,Sky.Contracts.SkyV7Input input)
         {
             SkyV7Binding b=wire.Binding; string s=SkyV7WarmRecipeStore.Scope(galaxy,b);
             // A binding for the caller's sector, or the first binding seen, sets own. If the
             // scope changes, earlier candidates are discarded and a read of the new scope starts,
             // with no read when the scope is empty.
             if(active && (b.SectorId==sector||own==0)){ own=sector; if(scope!=s){ scope=s; received.Clear(); saved.Clear(); read=s.Length==0?null:storage.Read(s);} }
             // A repeat of an equal binding keeps the existing candidate along with its cached
             // derivation and failure state.
             if(active&&scope==s) { Candidate prior; if(!received.TryGetValue(b.SectorId,out prior)||!prior.Binding.Equals(b)) received[b.SectorId]=new Candidate(b,input);}
             // Persisting needs a scope and a recipe key of 1 to 256 characters, and it runs even
             // when not active.
             if(s.Length==0||b.RecipeKey.Length==0||b.RecipeKey.Length>256) return;
             // Skips while a merge for this binding is still running or has already completed with
             // true.
             Task<bool> old; if(writes.TryGetValue(b,out old)&&(!old.IsCompleted||(old.Status==TaskStatus.RanToCompletion&&old.Result))) return;
             writes[b]=storage.Merge(s,SkyV7WarmRecipeStore.Identity(b),SkyV7WarmRecipeStore.Encode(galaxy,wire));
         }
         public void End(ISkyBuildBackend backend){Close(backend);active=false;read=null;received.Clear();saved.Clear();}
         void Close(ISkyBuildBackend backend){if(engine!=null&&backend!=null)backend.CloseEngine(engine);engine=activeProgram=null;stage=0;}
         void PollRead()
         {
             // Nothing changes until the read finishes, and while read is non-null Ready stays
             // false.
             if(read==null||!read.IsCompleted)return;
             if(read.Status==TaskStatus.RanToCompletion)
             {
                 // At most 32 records are decoded. A later record for the same sector replaces an
                 // earlier one.
                 foreach(string record in read.Result.Take(32))
                 {
                     SkyV7WireInput wire; Sky.Contracts.SkyV7Input input;
                     if(SkyV7WarmRecipeStore.TryDecode(scope,galaxy,record,out wire,out input)) saved[wire.SectorId]=new Candidate(wire.Binding,input);
                     else diagnostic("invalid-record");
                 }
             } else diagnostic("read-failed");
             read=null;
         }
         IEnumerable<Candidate> InPriorityOrder(bool ownOnly)
         {
             // Order is the own received input, then other received inputs, then saved records for
             // sectors not received in this scope.
             Candidate c; if(received.TryGetValue(own,out c)) yield return c;
             if(ownOnly) yield break;
             foreach(KeyValuePair<int,Candidate> e in received) if(e.Key!=own) yield return e.Value;
             foreach(KeyValuePair<int,Candidate> e in saved) if(!received.ContainsKey(e.Key)) yield return e.Value;
         }
         Candidate FirstPending(ISkyEntryProgramBackend programs,bool ownOnly)
         {
             foreach(Candidate c in InPriorityOrder(ownOnly))
             if(!c.Failed){
                 if(c.Parameters==null)c.Parameters=Sky.Derivation.SkyV7EngineParams.Derive(c.Input);
                 if(c.Key==null)c.Key=programs.ProgramKey(c.Parameters);
                 // A candidate is pending when it has no program key or its program cannot yet
                 // open in flight. An empty key is still returned so that Tick can fail it.
                 if(c.Key.Length==0 || !programs.CanOpenEngineInFlight(c.Parameters))return c;
             }
             return null;
         }
         public bool FailedServerInput(string inputHash) { return failedInputs.Contains(inputHash); }
         public bool Ready(ISkyEntryProgramBackend programs)
         {
             // Ready needs the own sector to have been received and no candidate to have failed,
             // so a single failure keeps it false until Begin.
             return active&&read==null&&received.ContainsKey(own)&&
                 !InPriorityOrder(false).Any(c=>c.Failed)&&FirstPending(programs,false)==null;
         }
         public bool Tick(ISkyBuildBackend backend,ISkyEntryProgramBackend programs,int size,int tile,bool ownOnly)
         {
             // Returns false only when inactive or when nothing is pending. True means work was
             // done, or that it is waiting and should be called again.
             if(!active)return false; PollRead();
             Candidate c=FirstPending(programs,ownOnly); if(c==null)return false;
             if(string.IsNullOrEmpty(c.Key)){Fail(backend,c);return true;}
             ISkyEntryWorkRetirement retirement=programs as ISkyEntryWorkRetirement;
             // Waits while a backend that exposes retirement still has an unfinished entry fence.
             if(retirement!=null && retirement.EntryFence!=SkyEntryFenceState.Completed) return true;
             // Switching programs closes the previous engine first, so at most one warm engine is
             // open. Engine names are "warm:" plus the input hash.
             if(c.Key!=activeProgram){Close(backend);activeProgram=c.Key;engine="warm:"+c.Parameters.InputHash;backend.OpenEngine(engine,c.Parameters.LookKey,c.Parameters);return true;}
             // Stage 0 polls compilation on each tick. Once the engine is neither compiling nor
             // failed, it is warmed at the given size and tile.
             if(stage==0){SkyEngineStatus status=backend.EngineStatus(engine);if(status==SkyEngineStatus.Compiling)return true;if(status==SkyEngineStatus.Failed){Fail(backend,c);return true;}backend.WarmEngine(engine,size,tile);stage=1;return true;}
             if(!cellsTouched&&stage==1){backend.TouchCell(engine,0);backend.TouchCell(engine,1);stage=2;return true;}
             // A negative step fails the candidate. A step of zero with the program now openable
             // in flight closes the engine, so FirstPending moves on. A step of zero without that
             // repeats the step on the next tick.
             int step=backend.PrewarmStep(engine,-1); if(step<0)Fail(backend,c);else if(step==0&&programs.CanOpenEngineInFlight(c.Parameters)){cellsTouched=true;Close(backend);}
             return true;
         }
         void Fail(ISkyBuildBackend backend,Candidate candidate)
         {
             candidate.Failed=true;
             Candidate current;
             // Only the candidate still held in received for its sector adds its input hash to the
             // failed server inputs. Saved or replaced candidates are only flagged.
             if(received.TryGetValue(candidate.Binding.SectorId,out current)&&ReferenceEquals(current,candidate))
             failedInputs.Add(candidate.Binding.InputHash.Value);
             diagnostic("program-warm-failed "+candidate.Key);
             Close(backend);
         }
     }
 }
