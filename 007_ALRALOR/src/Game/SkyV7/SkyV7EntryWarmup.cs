/*
 * Warms sky engine programs before world entry, both for scene inputs the server sends now and for
 * inputs saved by earlier entries. Begin resets the per-entry state; Accept turns each incoming
 * input into a candidate and queues it for storage. Tick, called repeatedly, polls the storage
 * read and drives one engine at a time through open, build wait, warm, cell touch and prewarm
 * steps. Ready reports when the own sector's input is present, the read has settled and no
 * candidate is pending or failed; End closes the engine.
 */
namespace ALRALOR.Game.SkyV7;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Runtime;

/// <summary>Serial lifecycle warmup for current or persisted server-authored scenes.</summary>
internal sealed class SkyV7EntryWarmup(ISkyV7WarmRecipeStorage storage, Action<string> diagnostic)
{
   private string galaxy = "";
   private bool active;
   /// <summary>
   /// Scope whose records are being loaded into saved; a change of scope discards both candidate
   /// maps and starts a new read.
   /// </summary>
   private string scope;
   private Task<string[]> read;
   private readonly Dictionary<int, Candidate> received = [];
   private readonly Dictionary<int, Candidate> saved = [];
   /// <summary>
   /// Last storage merge per binding; Accept starts another merge for a binding only after the
   /// previous one faulted, was canceled or returned false.
   /// </summary>
   private readonly Dictionary<SkyV7Binding, Task<bool>> writes = [];
   /// <summary>
   /// Sector of the player's own input; 0 means unset, which lets the next active Accept claim it.
   /// </summary>
   private int own;
   private string activeProgram;
   private string engine;
   /// <summary>
   /// Step of the open engine: 0 waits for the build and then warms, 1 touches cells, 2 runs
   /// prewarm steps. Close resets it to 0.
   /// </summary>
   private int stage;
   /// <summary>
   /// Set when the first engine finishes prewarming, so later engines skip the cell touch until the
   /// next Begin.
   /// </summary>
   private bool cellsTouched;
   private readonly HashSet<string> failedInputs = new(StringComparer.Ordinal);

   public void Begin(string localGalaxy, bool beforeWorld)
   {
      galaxy = localGalaxy;
      active = beforeWorld;
      scope = null;
      read = null;
      received.Clear();
      saved.Clear();
      writes.Clear();
      failedInputs.Clear();
      own = 0;
      cellsTouched = false;
   }

   public void Accept(int sector, SkyV7WireInput wire, SkyV7Input input)
   {
      SkyV7Binding binding = wire.Binding;
      string nextScope = SkyV7WarmRecipeStore.Scope(galaxy, binding);
      // Only the caller's own sector, or any input while own is unset, may move the scope. For
      // example, own=0 and sector=5 sets own to 5 and starts a read for that input's scope.
      if (active && (binding.SectorId == sector || own == 0))
      {
         own = sector;
         if (scope != nextScope)
         {
            scope = nextScope;
            received.Clear();
            saved.Clear();
            read = nextScope.Length > 0 ? storage.Read(nextScope) : null;
         }
      }
      // Inputs from another scope are never candidates; a repeat of an identical binding keeps the
      // old candidate, so its cached parameters, key and Failed flag survive.
      if (active && scope == nextScope
         && (!received.TryGetValue(binding.SectorId, out Candidate prior) || !prior.Binding.Equals(binding)))
         received[binding.SectorId] = new Candidate(binding, input);
      // Inputs with no scope or a recipe key that is empty or longer than 256 characters can still
      // be candidates, but they are not persisted.
      if (nextScope.Length == 0 || binding.RecipeKey.Length == 0 || binding.RecipeKey.Length > 256)
         return;
      if (writes.TryGetValue(binding, out Task<bool> prior2)
         && (!prior2.IsCompleted || (prior2.Status == TaskStatus.RanToCompletion && prior2.Result)))
         return;
      writes[binding] = storage.Merge(nextScope, SkyV7WarmRecipeStore.Identity(binding),
         SkyV7WarmRecipeStore.Encode(galaxy, wire));
   }

   public void End(ISkyBuildBackend backend)
   {
      Close(backend);
      active = false;
      read = null;
      received.Clear();
      saved.Clear();
   }

   private void Close(ISkyBuildBackend backend)
   {
      if (engine != null && backend != null)
         backend.CloseEngine(engine);
      engine = activeProgram = null;
      stage = 0;
   }

   private void PollRead()
   {
      if (read == null || !read.IsCompleted)
         return;
      if (read.Status == TaskStatus.RanToCompletion)
      {
         // A later record for the same sector overwrites an earlier one; bad records and failed
         // reads only emit a diagnostic. Clearing read afterwards lets Ready pass even after a
         // failed read.
         foreach (string encoded in read.Result.Take(SkyV7WarmRecipeStore.MaxRecords))
            if (SkyV7WarmRecipeStore.TryDecode(scope, galaxy, encoded, out SkyV7WireInput wire,
                  out SkyV7Input input))
               saved[wire.SectorId] = new Candidate(wire.Binding, input);
            else
               diagnostic("invalid-record");
      }
      else
         diagnostic("read-failed");
      read = null;
   }

   /// <summary>
   /// Order: own sector, then other received sectors, then saved sectors that no received input
   /// shadows. ownOnly stops after the own candidate.
   /// </summary>
   private IEnumerable<Candidate> InPriorityOrder(bool ownOnly)
   {
      if (received.TryGetValue(own, out Candidate first))
         yield return first;
      if (ownOnly)
         yield break;
      foreach ((int sector, Candidate candidate) in received)
         if (sector != own)
            yield return candidate;
      foreach ((int sector, Candidate candidate) in saved)
         if (!received.ContainsKey(sector))
            yield return candidate;
   }

   private Candidate FirstPending(ISkyEntryProgramBackend programs, bool ownOnly)
   {
      foreach (Candidate candidate in InPriorityOrder(ownOnly))
      {
         if (candidate.Failed)
            continue;
         // Parameters and key are derived once and cached on the candidate. A candidate counts as
         // pending while its key is empty or the backend cannot yet open its engine in flight.
         candidate.Parameters ??= SkyV7EngineParams.Derive(candidate.Input);
         candidate.Key ??= programs.ProgramKey(candidate.Parameters);
         if (candidate.Key.Length == 0 || !programs.CanOpenEngineInFlight(candidate.Parameters))
            return candidate;
      }
      return null;
   }

   public bool FailedServerInput(string inputHash) => failedInputs.Contains(inputHash);
   public bool Ready(ISkyEntryProgramBackend programs)
      => active && read == null && received.ContainsKey(own)
         && InPriorityOrder(false).All(static candidate => !candidate.Failed)
         && FirstPending(programs, false) == null;

   /// <summary>
   /// Makes at most one step per call; true means work was issued or is being waited on, false
   /// means inactive or nothing pending.
   /// </summary>
   public bool Tick(ISkyBuildBackend backend, ISkyEntryProgramBackend programs, int size, int tile,
      bool ownOnly)
   {
      if (!active)
         return false;
      PollRead();
      Candidate candidate = FirstPending(programs, ownOnly);
      if (candidate == null)
         return false;
      if (string.IsNullOrEmpty(candidate.Key))
      {
         Fail(backend, candidate);
         return true;
      }

      // While the entry fence is incomplete, nothing starts, but the caller is told to keep
      // ticking.
      if (programs is ISkyEntryWorkRetirement fence
         && fence.EntryFence != SkyEntryFenceState.Completed)
         return true;
      // A program switch only closes the old engine and opens the new one in this call; its build
      // is polled on the next tick.
      if (candidate.Key != activeProgram)
      {
         Close(backend);
         activeProgram = candidate.Key;
         engine = "warm:" + candidate.Parameters.InputHash;
         backend.OpenEngine(engine, candidate.Parameters.LookKey, candidate.Parameters);
         return true;
      }
      if (stage == 0)
      {
         SkyEngineStatus status = backend.EngineStatus(engine);
         if (status == SkyEngineStatus.Building)
            return true;
         if (status == SkyEngineStatus.Failed)
         {
            Fail(backend, candidate);
            return true;
         }
         backend.WarmEngine(engine, size, tile);
         stage++;
         return true;
      }
      if (!cellsTouched && stage == 1)
      {
         backend.TouchCell(engine, 0);
         backend.TouchCell(engine, 1);
         stage++;
         return true;
      }
      // A negative count fails the candidate. Zero finishes the engine only once the program can
      // open in flight; otherwise the engine stays open and the step repeats.
      int remaining = backend.PrewarmStep(engine, -1);
      if (remaining < 0)
         Fail(backend, candidate);
      else if (remaining == 0 && programs.CanOpenEngineInFlight(candidate.Parameters))
      {
         cellsTouched = true;
         // Close clears activeProgram and stage, so the next pending candidate opens its own
         // engine.
         Close(backend);
      }
      return true;
   }

   /// <summary>
   /// The hash goes into failedInputs only when the candidate is the live received entry for its
   /// sector, so saved or replaced inputs never show up in FailedServerInput.
   /// </summary>
   private void Fail(ISkyBuildBackend backend, Candidate candidate)
   {
      candidate.Failed = true;
      if (received.TryGetValue(candidate.Binding.SectorId, out Candidate current)
         && ReferenceEquals(current, candidate))
         failedInputs.Add(candidate.Binding.InputHash.Value);
      diagnostic("program-warm-failed " + candidate.Key);
      Close(backend);
   }

   /// <summary>
   /// Mutable so that lazily derived parameters, the key and the Failed flag persist across ticks.
   /// </summary>
   private sealed class Candidate(SkyV7Binding binding, SkyV7Input input)
   {
      public readonly SkyV7Input Input = input;
      public readonly SkyV7Binding Binding = binding;
      public SkyV7EngineParams Parameters;
      public string Key;
      public bool Failed;
   }
}
