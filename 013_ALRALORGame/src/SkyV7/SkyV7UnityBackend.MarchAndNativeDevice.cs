/*
 * Records the sky march draws for this backend and runs a set of child native engines. Each engine
 * is keyed by string and is itself a SkyV7UnityBackend. RecordMarch maps the linear tileIndex to a
 * cube face and a tile origin, then draws the current marchPlan entry through RecordMarchDraw. It
 * advances marchAt, marchOffset and tileIndex, and sets phase to 1 after the last tile of a face.
 * The region selectors can route a step into a sub-square and start a hybrid march, which then
 * drives progress in place of the plan offset. The ISkyV7NativeDevice members open, warm, pump,
 * tally and dispose the child engines held in nativeEngines; each has its own command buffer and
 * shallow copies of this backend's cell arrays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Google.Protobuf;
using Newtonsoft.Json.Linq;
using ALRALOR.Shared;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Runtime;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace ALRALOR.Game.SkyV7 {
public sealed partial class SkyV7UnityBackend : ISkyV7CalibrationRetiree, ISkyV7NativeDevice, ISkyV7NativeFailureDiagnostics, ISkyV7ResidentNativeDevice, ISkyV7NativeProgramDevice, ISkyV7NativeGpuCoverage, ISkyV7NativeCellResources<RenderTexture>, ISkyV7NativeStarAttenuation<RenderTexture>, ISkyBuildBackend {
  /// <summary>
  /// Worked example of the tile mapping: with size 512 and tileSize 128, perEdge is 4 and perFace
  /// is 16. tileIndex 21 then gives face 1 and index 5, so tileX = 5 % 4 * 128 = 128 and tileY = 5
  /// / 4 * 128 = 128.
  /// </summary>
  void RecordMarch(SkyV8MarchStep step) {
    int perEdge = size / tileSize;
    int perFace = perEdge * perEdge, face = tileIndex / perFace,
      index = tileIndex % perFace, tileX = index % perEdge * tileSize, tileY = index / perEdge * tileSize;
    // While a hybrid march is active, the step is drawn with the region it already carries, and
    // hybridMarch.Advance tracks progress. Once the hybrid march reports inactive,
    // FinishWholeRegion moves the plan on by a whole entry, not by step.Count.
    if (hybridMarch.Active) {
      RecordMarchDraw(step, face, tileX, tileY, tileSize, cells[cell]);
      DiagnosticMarchIssued?.Invoke(Time.frameCount, tileIndex, step);
      hybridMarch.Advance(step);
      if (!hybridMarch.Active) FinishWholeRegion(index, perFace);
      return;
    }
    // A positive RegionEdge asks for a sub-square origin. It comes from galRegions while a galaxy
    // region set is active, otherwise from marchRegions. Only X and Y are copied; the requested
    // edge is kept.
    if (step.RegionEdge > 0) {
      SkyV7NativeTilePartition.Region buffer = galRegions.Active ?
        galRegions.Select(step.RegionEdge) : marchRegions.Take(step.RegionEdge);
      step.RegionX = buffer.X; step.RegionY = buffer.Y;
    }
    RecordMarchDraw(step, face, tileX, tileY, tileSize, cells[cell]);
    DiagnosticMarchIssued?.Invoke(Time.frameCount, tileIndex, step);
    // With galRegions active, a pack pass that completes the pack rewinds marchAt to
    // galRegions.Start with offset 0, so the plan replays from there. Without it, a region step
    // returns early while marchRegions still holds regions, so the same plan entry is drawn again
    // for the next region.
    if (galRegions.Active) {
      if ((step.Pass == "KGAL_PACK" || step.Pass == "KGAS_PACK") &&
        galRegions.FinishPack()) { marchAt = galRegions.Start; marchOffset = 0; return; }
    } else if (step.RegionEdge > 0 && !marchRegions.Empty) return;
    // marchOffset sums the counts drawn so far. An entry ends when the sum reaches its Count, or
    // at once when its Count is 0. Example: an entry with Count 12 drawn in steps of 4 takes three
    // calls (offset 4, 8, 12) before marchAt advances.
    marchOffset += step.Count;
    if (marchPlan[marchAt].Count == 0 || marchOffset == marchPlan[marchAt].Count) {
      marchAt++; marchOffset = 0;
    }
    // Past the last entry the plan restarts for the next tile, and diagnosticTile keeps the tile
    // just finished. On the face's last tile, phase becomes 1 and tileIndex is left unchanged.
    if (marchAt == marchPlan.Length) {
      marchAt = 0; diagnosticTile = tileIndex;
      if (index == perFace - 1) phase = 1; else tileIndex++;
    }
  }
  /// <summary>
  /// Called when a hybrid march ends. While marchRegions is not empty, the current entry stays in
  /// place; otherwise it advances one entry with the same wrap rules as RecordMarch.
  /// </summary>
  void FinishWholeRegion(int index, int perFace) {
    if (!marchRegions.Empty) return;
    marchAt++; marchOffset = 0;
    if (marchAt == marchPlan.Length) {
      marchAt = 0; diagnosticTile = tileIndex;
      if (index == perFace - 1) phase = 1;
      else tileIndex++;
    }
  }
  /// <summary>
  /// During an active hybrid march, this only fits the next slice to quota. Otherwise SelectRegion
  /// decides, and an unrouted result is returned as is. When routed, a region of the selected edge
  /// is taken from marchRegions and its origin and edge are written into the incoming step. The
  /// hybrid march starts from that step, and the first slice is fitted from hybridMarch.Peek.
  /// </summary>
  SkyV8MarchStep SelectHybridRegion(SkyV8MarchStep step, SkyV8CostMap map, SkyV8CostModel model, double quota, double used = 0) {
    if (hybridMarch.Active) return model.FitHybridSlice(
      map, step, tileIndex, quota, used);
    SkyV8MarchStep selected = SkyV8HybridMarch.SelectRegion(
      costProbePlan, map, model, step, tileIndex, quota, out bool routed);
    if (!routed) return selected;
    SkyV7NativeTilePartition.Region buffer = marchRegions.Take(selected.RegionEdge);
    step.RegionX = buffer.X; step.RegionY = buffer.Y; step.RegionEdge = buffer.Edge;
    hybridMarch.Begin(costProbePlan, step);
    NativeHybridRegions++;
    return model.FitHybridSlice(map, hybridMarch.Peek, tileIndex, quota, used);
  }
  /// <summary>
  /// Same flow as SelectHybridRegion, but fitting uses the smaller of the two budgets while region
  /// selection sees portionUnits alone. Example: portionUnits 10 and remainingUnits 4 give
  /// SelectRegion 10 and Fit 4.
  /// </summary>
  SkyV8MarchStep SelectWorkRegion(SkyV8MarchStep step, SkyV8CostMap map, SkyV8CostModel model,
    double portionUnits, double remainingUnits) {
    double available = Math.Min(portionUnits, remainingUnits);
    if (hybridMarch.Active)
      return SkyV8WorkAdmission.Fit(map, model, step, tileIndex, available);
    SkyV8MarchStep selected = SkyV8WorkAdmission.SelectRegion(
      costProbePlan, map, model, step, tileIndex, portionUnits, out bool routed);
    if (!routed) return selected;
    SkyV7NativeTilePartition.Region buffer = marchRegions.Take(selected.RegionEdge);
    step.RegionX = buffer.X; step.RegionY = buffer.Y; step.RegionEdge = buffer.Edge;
    hybridMarch.Begin(costProbePlan, step);
    NativeHybridRegions++;
    return SkyV8WorkAdmission.Fit(map, model, hybridMarch.Peek, tileIndex, available);
  }
  /// <summary>
  /// A negative result means the material has no such pass; RecordMarchDraw throws on it.
  /// </summary>
  int FindMarchPass(string pass) { return material.FindPass(pass); }
  /// <summary>
  /// Encodes one step into commands. Persistent kernel passes ping-pong between marchTargets; other
  /// passes go to a tile texture, the attenuation target or output.
  /// </summary>
  void RecordMarchDraw(SkyV8MarchStep step, int face, int x, int y, int edge, RenderTexture output) {
    // With the background cache on, BG, COMPOSE and ATT first prepare the face background. BG then
    // records nothing else, not even a profiler sample.
    if (BackgroundCacheEnabled) {
      if (step.Pass == "BG" || step.Pass == "COMPOSE" || step.Pass == "ATT") {
        PrepareBackgroundFace(face);
        if (step.Pass == "BG") return;
      }
    }
    bool persistent = step.Pass == "KGAS" || step.Pass == "KGAL" || step.Pass == "KCOPY";
    bool publicGalaxy = step.Pass == "GAL" || step.Pass == "KGAL" || step.Pass == "KGAL_PACK";
    // Any output that is one of the cells, compared by reference, is redirected to gasFace when it
    // exists. BindMarchStep therefore gets gasFace's width.
    if (gasFace != null) for (int i = 0; i < cells.Length; i++)
        if (output == cells[i]) { output = gasFace; break; }
    BindMarchStep(step, face, x, y, output.width);
    int pass = FindMarchPass(step.Pass);
    if (pass < 0) throw new InvalidOperationException("Generated kernel lacks " + step.Pass);
    SkyV8MarchViewport viewport =
      SkyV8MarchViewport.For(step, x, y, edge);
    commands.BeginSample("SkyV8." + step.Pass);
    // Persistent passes write all targets of marchTargets[1 - marchSide] with no depth.
    // BindMarchStep reads state from marchState at 4 * marchSide, and marchSide is flipped after
    // the draw, so the next step binds the other set.
    if (persistent) {
      commands.SetRenderTarget(marchTargets[1 - marchSide], new RenderTargetIdentifier(BuiltinRenderTextureType.None));
      commands.SetViewport(new Rect(viewport.X, viewport.Y, viewport.Edge, viewport.Edge));
      // A scissor is needed only for a strict sub-square. A region equal to the full edge at
      // origin 0,0 draws unclipped. Example: edge 128 with a 64 region at (64, 0) clips to
      // Rect(64, 0, 64, 64).
      bool widened = step.RegionEdge > 0 && (step.RegionEdge != edge
        || step.RegionX != 0 || step.RegionY != 0);
      if (widened) commands.EnableScissorRect(new Rect(
        step.RegionX, step.RegionY, step.RegionEdge, step.RegionEdge));
      commands.DrawProcedural(Matrix4x4.identity, material,
        pass, MeshTopology.Triangles, 3, 1, properties);
      if (widened) commands.DisableScissorRect();
      marchSide = 1 - marchSide;
    } else {
      // BG writes tiles[0]. GAS and KGAS_PACK write tiles[1]. GAL, KGAL and KGAL_PACK write
      // tiles[2 + Galaxy]. ATT writes the full-size attenuation target. Every other pass writes
      // output.
      RenderTexture destination = step.Pass == "BG" ? tiles[0] :
        step.Pass == "GAS" || step.Pass == "KGAS_PACK" ? tiles[1] :
        publicGalaxy ? tiles[2 + step.Galaxy] :
        step.Pass == "ATT" ? attenuation : output;
      // ATT and COMPOSE keep the tile origin x, y; every other pass draws at 0,0 into its
      // tile-sized destination. The region scissor below adds the same origin.
      bool screenInput = step.Pass == "ATT" || step.Pass == "COMPOSE";
      if (step.RegionEdge == 0 || step.RegionEdge == edge && step.RegionX == 0
        && step.RegionY == 0) Draw(pass, destination, face,
          screenInput ? x : 0, screenInput ? y : 0, edge, 0, false);
      else {
        // A cubemap destination selects the face as the render slice; a 2D destination uses
        // CubemapFace.Unknown.
        commands.SetRenderTarget(destination, 0,
          destination.dimension == TextureDimension.Cube ? (CubemapFace)face :
            CubemapFace.Unknown, 0);
        commands.SetViewport(new Rect(viewport.X, viewport.Y, viewport.Edge, viewport.Edge));
        commands.EnableScissorRect(new Rect(
          (screenInput ? x : 0) + step.RegionX,
          (screenInput ? y : 0) + step.RegionY,
          step.RegionEdge, step.RegionEdge));
        commands.DrawProcedural(Matrix4x4.identity, material,
          pass, MeshTopology.Triangles, 3, 1, properties);
        commands.DisableScissorRect();
      }
    }
    commands.EndSample("SkyV8." + step.Pass);
  }
  /// <summary>
  /// Galaxy passes bind their galaxy first. State textures come from the half of marchState at 4 *
  /// marchSide; a null slot sets nothing, so that slot keeps whatever the property block held
  /// before. Reset is passed as 0 or 1.
  /// </summary>
  void BindMarchStep(SkyV8MarchStep step, int face, int x, int y, int outputSize) {
    if (step.Pass == "GAL" || step.Pass == "KGAL" || step.Pass == "KGAL_PACK") BindGalaxy(step.Galaxy);
    properties.SetInteger(faceId, face);
    properties.SetFloat(sizeId, outputSize);
    properties.SetVector(orgId, new Vector4(x, y, 0, 0));
    for (int i = 0; i < 4; i++)
      if (marchState[(4 * marchSide) + i] != null)
        properties.SetTexture("uKm" + i, marchState[(4 * marchSide) + i]);
    properties.SetInteger("uKmFirst", step.First);
    properties.SetInteger("uKmCount", step.Count);
    properties.SetInteger("uKmPart", step.Part);
    properties.SetInteger("uKmHalf", step.Half);
    properties.SetInteger("uKmReset", step.Reset ? 1 : 0);
  }
  /// <summary>
  /// Stages 0 to 3 draw KGAS, KGAS_PACK, KGAL and KGAL_PACK with Count 1 on an 8-pixel tile at face
  /// 0. Stage 4 probes KGAS cost and stage 6 draws KCOPY with reset. Stage 5, and any stage above
  /// 6, probes KGAL.
  /// </summary>
  void PrewarmMarch(int stage, RenderTexture target) {
    if (stage == 6) {
      RecordMarchDraw(new SkyV8MarchStep { Pass = "KCOPY", Reset = true },
        0, 0, 0, 8, target);
      return;
    }
    if (stage >= 4) {
      string pass = stage == 4 ? "KGAS" : "KGAL";
      // Galaxy stages do nothing without galaxies, and KGAS does nothing for ShockVeil without
      // sheets; the caller's stage sequence still moves on.
      if (pass == "KGAL" && recipe.galaxies.Length == 0) return;
      RecordCostProbe(new SkyV8MarchStep { Pass = pass, Count = 1 }, 0, 0);
      return;
    }
    string[] stages = { "KGAS", "KGAS_PACK", "KGAL", "KGAL_PACK" };
    string key = stages[stage];
    if (key.StartsWith("KGAL") && recipe.galaxies.Length == 0) return;
    if (key == "KGAS" && recipe.dna == "ShockVeil" &&
      (recipe.sheets?.Length ?? 0) == 0) return;
    RecordMarchDraw(new SkyV8MarchStep { Pass = key, Count = 1,
      Reset = key == "KGAS" || key == "KGAL" }, 0, 0, 0,
      8, target);
  }
  public int NativeWholeMarchPortions { get; private set; }
  public int NativeSplitMarchPortions { get; private set; }
  public int NativePacketsAtPortionLimit { get; private set; }
  public int NativeMarchCpuCutoffs { get; private set; }
  public int DiagnosticPortionSampleEvery { get; set; }
  public event Action<int, int, SkyV8MarchStep> DiagnosticSingleMarchIssued;
  /// <summary>
  /// Runs only in a development Player outside the editor, with no frame timing and a Ready job
  /// with a positive id. The GPU must not be pending and the command buffer must be empty.
  /// Coordinates are split into a tile origin and a pixel within the tile: with tileSize 128, x =
  /// 300 gives ox = 256 and px = 44.
  /// </summary>
  public void CaptureDiagnosticMarchRay(int face, int x, int y, string path) {
    if (Application.isEditor || !Debug.isDebugBuild || frameTiming != null || activeJob <= 0 ||
      state != SkyJobState.Ready || awaitingGpu || commands.sizeInBytes != 0)
      throw new InvalidOperationException("March trace requires completed diagnostic Player job");
    if (face < 0 || face >= 6 || x < 0 || y < 0 || x >= size || y >= size)
      throw new ArgumentOutOfRangeException("face");
    var trace = new RenderTexture[4];
    var targets = new RenderTargetIdentifier[4];
    RenderTexture readable = null;
    const int unorm = (int)GraphicsFormat.R8G8B8A8_UNorm;
    int ox = x / tileSize * tileSize, oy = y / tileSize * tileSize,
      px = x % tileSize, py = y % tileSize;
    // The finally block flushes the buffer with the scissor off, waits for every readback and
    // frees the tap and readback targets, even when a trace throws partway.
    try {
      readable = Target("SkyV8 trace readback", tileSize,
        GraphicsFormat.R32G32B32A32_SFloat, TextureDimension.Tex2D, false);
      for (int i = 0; i < 4; i++) {
        trace[i] = Target("SkyV8 trace tap " + i, tileSize,
          GraphicsFormat.R32G32B32A32_UInt, TextureDimension.Tex2D, false);
        targets[i] = trace[i];
      }
      using
      StreamWriter file = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write));
      // Copies tap 0 into the float readable target and executes and clears commands, then blocks
      // on the readback. Native.v8_sample gets every texel plus px, py. Each line has the label,
      // two zero columns, four round-trip floats and the first texel as clamped bytes.
      void Copy(string pass) {
        commands.CopyTexture(trace[0], 0, 0, 0, 0, tileSize, tileSize,
          readable, 0, 0, 0, 0);
        Graphics.ExecuteCommandBuffer(commands);
        commands.Clear();
        AsyncGPUReadbackRequest readback = AsyncGPUReadback.Request(readable);
        readback.WaitForCompletion();
        Vector4[] v = readback.GetData<Vector4>().ToArray();
        Color32 u = (Color)v[0];
        Native.v8_sample(v, v.Length, unorm, px, py, tileSize, tileSize, 0, 0, 0,
          tint, (uint)kernelVariant, SkyV7EngineCompiler.Schema,
          out float mr, out float mg, out float mb, out float md);
        file.WriteLine(pass + "\t0\t0\t" + mr.ToString("R", SkyV7Result.Fmt) +
          "\t" + mg.ToString("R", SkyV7Result.Fmt) + "\t" +
          mb.ToString("R", SkyV7Result.Fmt) + "\t" + md.ToString("R", SkyV7Result.Fmt) +
          "\t" + u.r + "\t" + u.g + "\t" + u.b + "\t" + u.a);
      }
      // Draws the TRACE pass into all four tap targets. sources[offset..offset+3] are bound
      // globally under both the uRt and uKm names, then Copy records the result under pass, part
      // and tap.
      void Rt(string pass, SkyV8MarchStep part, int tap, RenderTexture[] sources, int offset) {
        commands.SetRenderTarget(targets, new RenderTargetIdentifier(BuiltinRenderTextureType.None),
          0, CubemapFace.Unknown, -1);
        commands.SetViewport(new Rect(0, 0, tileSize, tileSize));
        for (int i = 0; i < 4; i++) {
          RenderTexture source = sources[offset + i];
          commands.SetGlobalTexture("uRt" + i, source);
          commands.SetGlobalTexture("uKm" + i, source);
        }
        commands.SetGlobalVector("uRtWrap", new Vector4(0, 0, 0, 0));
        commands.DrawProcedural(Matrix4x4.identity, material,
          FindMarchPass("TRACE"), MeshTopology.Triangles, 3, 1, properties);
        Copy(pass + "\t" + part.Part + "\t" + tap);
      }
      // Without a marchPlan, a stand-alone plan is built instead: BG, GAS and one GAL per recipe
      // galaxy.
      SkyV8MarchStep[] steps = marchPlan;
      if (steps == null) {
        var list = new List<SkyV8MarchStep> {
          new SkyV8MarchStep { Pass = "BG" },
          new SkyV8MarchStep { Pass = "GAS" }
        };
        for (int g = 0; g < recipe.galaxies.Length; g++)
          list.Add(new SkyV8MarchStep { Pass = "GAL", Galaxy = g });
        steps = list.ToArray();
      }
      foreach (SkyV8MarchStep s in steps) {
        if (s.Pass == "COMPOSE" || s.Pass == "ATT") continue;
        // For ShockVeil KGAS with MarchQuantum unlimited or 4, taps are traced against persistent
        // state before the draw. Tap -2 is traced only on reset steps, then -1, then each index
        // First to First+Count-1; First 8 with Count 4 gives taps 8 to 11.
        if (recipe.dna == "ShockVeil" && s.Pass == "KGAS" &&
          (MarchQuantum == int.MaxValue || MarchQuantum == 4)) {
          if (s.Reset) Trace(s, -2, true, false);
          Trace(s, -1, true, false);
          for (int i = s.First; i < s.First + s.Count; i++) Trace(s, i, true, false);
        }
        // Same pre-draw tracing for galaxy 1 of KGAL, with the radial wrap bit set and no -2 tap.
        if (s.Pass == "KGAL" && s.Galaxy == 1 &&
          (MarchQuantum == 4 || MarchQuantum == int.MaxValue)) {
          Trace(s, -1, true, true);
          for (int i = s.First; i < s.First + s.Count; i++) Trace(s, i, true, true);
        }
        // The one-pixel scissor limits the real march draw to the chosen pixel at tile origin ox,
        // oy.
        commands.EnableScissorRect(new Rect(px, py, 1, 1));
        RecordMarchDraw(s, face, ox, oy, tileSize, cells[cell]);
        // Persistent passes read marchState at 4 * marchSide, evaluated after RecordMarchDraw has
        // flipped marchSide. Other passes read their own tile texture in all four slots.
        if (s.Pass == "KGAS" || s.Pass == "KGAL") Rt(s.Pass, s, -1, marchState, 4 * marchSide);
        else if (s.Pass == "BG")
          Rt(s.Pass, s, -1, new[] { tiles[0], tiles[0], tiles[0], tiles[0] }, 0);
        else {
          RenderTexture output = s.Pass == "GAS" || s.Pass == "KGAS_PACK" ? tiles[1] : tiles[2 + s.Galaxy];
          Rt(s.Pass, s, -1, new[] { output, output, output, output }, 0);
        }
        // Galaxy 1 of GAL gets tap -1, then every step index for each of 4 parts times 2 halves.
        // With 10 galaxy steps that is 1 + 80 traces.
        if (s.Pass == "GAL" && s.Galaxy == 1) {
          Trace(s, -1, false, true);
          for (int q = 0; q < 4; q++)
            for (int h = 0; h < 2; h++) {
              SkyV8MarchStep quarter = s;
              quarter.Part = q;
              quarter.Half = h;
              for (int i = 0; i < recipe.galaxies[1].steps; i++)
                Trace(quarter, i, false, true);
            }
        }
        // ShockVeil GAS traces taps -1 and -2, then 89 taps for each sheet, with Part set to the
        // sheet index.
        if (recipe.dna == "ShockVeil" && s.Pass == "GAS") {
          Trace(s, -1); Trace(s, -2);
          for (int f = 0; f < recipe.sheets.Length; f++) {
            SkyV8MarchStep sheet = s;
            sheet.Part = f;
            for (int i = 0; i < 89; i++) Trace(sheet, i);
          }
        }
        // Each trace first executes its bindings through Copy, then draws TRACE_PARITY into
        // readable from targets[0]. It reads one texel back and logs its alpha byte on a PARITY
        // line. The three scratch targets are 8 times the part shape in each axis and are released
        // every call.
        void Trace(SkyV8MarchStep part, int tap, bool persistent = false, bool radial = false) {
          // The parity draw executed at the end of the previous trace is still in the buffer; this
          // Clear drops it.
          commands.Clear();
          commands.SetGlobalTexture("uRt0", readable);
          commands.SetGlobalTexture("uRt1", readable);
          commands.SetGlobalTexture("uRt2", readable);
          commands.SetGlobalTexture("uRt3", readable);
          commands.SetGlobalTexture("uKm0", readable);
          commands.SetGlobalTexture("uKm1", readable);
          commands.SetGlobalTexture("uKm2", readable);
          commands.SetGlobalTexture("uKm3", readable);
          commands.SetGlobalInteger("uTap", tap);
          commands.SetGlobalInteger("uTraceWrap",
            SkyV8WrapTrace.Bit(part.Pass == "GAL", part.Shape, radial));
          commands.SetGlobalVector("uRtWrap", new Vector4(0.1f, 0.2f, 0.3f, 1));
          commands.SetGlobalTexture("uTraceDepth", tiles[3]);
          RenderTexture gHigh = new RenderTexture(
            8 * part.Shape.Width,
            8 * part.Shape.Height,
            0, tiles[3].graphicsFormat);
          RenderTexture csfSum = new RenderTexture(
            8 * part.Shape.Width,
            8 * part.Shape.Height,
            0, tiles[3].graphicsFormat);
          RenderTexture csfMax = new RenderTexture(
            8 * part.Shape.Width,
            8 * part.Shape.Height,
            0, tiles[3].graphicsFormat);
          commands.SetGlobalTexture("uTraceGHigh", gHigh);
          commands.SetGlobalTexture("uTraceCsfSum", csfSum);
          commands.SetGlobalTexture("uTraceCsfMax", csfMax);
          // The else pairs with if (persistent): non-persistent traces bind readable to all four
          // state slots.
          for (int i = 0; i < 4; i++)
            if (persistent)
              commands.SetGlobalTexture("uTraceState" + i,
                marchState[(4 * marchSide) + i]);
          else commands.SetGlobalTexture("uTraceState" + i, readable);
          Copy(part.Pass + "\t" + part.Part + "\t" + part.First);
          commands.SetRenderTarget(readable, 0, CubemapFace.Unknown, -1);
          commands.SetViewport(new Rect(0, 0, tileSize, tileSize));
          commands.SetGlobalTexture("uTraceTex", targets[0]);
          commands.DrawProcedural(Matrix4x4.identity, material, FindMarchPass("TRACE_PARITY"),
            MeshTopology.Triangles, 3, 1);
          Graphics.ExecuteCommandBuffer(commands);
          AsyncGPUReadbackRequest readback = AsyncGPUReadback.Request(readable);
          readback.WaitForCompletion();
          Color32 c = (Color)readback.GetData<Vector4>()[0];
          file.WriteLine("PARITY\t" + part.Pass + "\t" + part.Part + "\t" +
            part.First + "\t" + tap + "\t" + c.a);
          gHigh.Release(); UnityEngine.Object.Destroy(gHigh);
          csfSum.Release(); UnityEngine.Object.Destroy(csfSum);
          csfMax.Release(); UnityEngine.Object.Destroy(csfMax);
        }
      }
    } finally {
      commands.Clear();
      commands.DisableScissorRect();
      Graphics.ExecuteCommandBuffer(commands);
      commands.Clear();
      AsyncGPUReadback.WaitAllRequests();
      for (int i = 0; i < 4; i++) Free(ref trace[i]);
      Free(ref readable);
    }
  }
  public string KernelSourceSha => SkyV7KernelSelection.Source(kernelVariant);
  public SkyV7KernelVariant KernelVariant => kernelVariant;
  /// <summary>
  /// Only the Current kernel variant has preparation passes, and the pass name must pass
  /// RequirePreparation. Targets are bound with no depth over the full width and height, and a null
  /// inputs block falls back to the shared properties.
  /// </summary>
  internal void RecordKernelPreparation(string pass, RenderTargetIdentifier[] targets,
    int width, int height, int depthSlice, CubemapFace face, MaterialPropertyBlock inputs) {
    if (kernelVariant != SkyV7KernelVariant.Current)
      throw new NotSupportedException("v7 has no preparation passes");
    SkyV7KernelSelection.RequirePreparation(pass);
    if (material == null || targets == null || targets.Length == 0 || width < 1 ||
      height < 1 || depthSlice < 0)
      throw new ArgumentException("Invalid kernel preparation target");
    int selected = material.FindPass(pass);
    if (selected < 0) throw new InvalidOperationException("Generated shader lacks " + pass);
    commands.SetRenderTarget(targets, new RenderTargetIdentifier(BuiltinRenderTextureType.None),
      0, face, depthSlice);
    commands.SetViewport(new Rect(0, 0, width, height));
    commands.DrawProcedural(Matrix4x4.identity, material, selected, MeshTopology.Triangles, 3, 1,
      inputs ?? properties);
  }
  /// <summary>
  /// Requires a non-editor development Player on Metal with no active job and no pending GPU work.
  /// A key, allocated tiles and recipe.front must all be present. Only 56, 84 or 112 total steps
  /// are accepted.
  /// </summary>
  public KernelProbeSession CreateKernelProbe(int totalSteps) {
    if (Application.isEditor || !Debug.isDebugBuild ||
      SystemInfo.graphicsDeviceType != GraphicsDeviceType.Metal ||
      activeJob != 0 || HasPendingGpuWork || key == null ||
      tiles[0] == null || recipe.front == null)
      throw new InvalidOperationException(
        "Опыт требует отдельный Metal Development Player и прогретый front без job");
    switch (totalSteps) {
      case 56: case 84: case 112: return new KernelProbeSession(this, totalSteps);
      default: throw new ArgumentOutOfRangeException(nameof(totalSteps));
    }
  }
  internal bool NeighbourPreparation { get; set; }
  public string NativeProgramKey(SkyV7EngineParams parameters) {
    // Memoised through nativeProgramKeys per parameters object, with DeriveNativeProgramKey
    // filling a missing entry.
    return nativeProgramKeys.GetValue(parameters, DeriveNativeProgramKey);
  }
  /// <summary>
  /// Besides the parsed keyword and galaxy kinds, the key takes this backend's own settings and
  /// MarchQuantum. The same parameters therefore give different keys on backends set up
  /// differently; null sheets count as none.
  /// </summary>
  string DeriveNativeProgramKey(SkyV7EngineParams parameters) {
    var parsed = SkyV7UnityParams.Parse(parameters);
    return parsed.ShaderKeyword + "|" + kernelVariant + "|" + backgroundLow + "|" +
      nativeScreenStars + "|" + VolumeMode + "|" + UseCostMap + "|" + UseWholeRegions + "|" +
      MarchQuantum + "|" + ((parsed.Recipe.sheets?.Length ?? 0) != 0) + "|" +
      string.Join(",", Array.ConvertAll(parsed.Recipe.galaxies, galaxy => galaxy.kind));
  }
  /// <summary>
  /// True when this backend or any child engine has recorded a completion fault.
  /// </summary>
  public bool NativeEntryFenceFailed {
    get {
      if (completionFault) return true;
      foreach (SkyV7UnityBackend engine in nativeEngines.Values)
        if (engine.completionFault) return true;
      return false;
    }
  }
  bool ISkyV7NativeDevice.ResourcesLost {
    get {
      if (ContextLost) return true;
      foreach (SkyV7UnityBackend engine in nativeEngines.Values) if (engine.ContextLost) return true;
      return false;
    }
  }
  /// <summary>
  /// Children count as busy when awaiting the GPU or holding queued packets; this backend counts
  /// only through its own awaitingGpu.
  /// </summary>
  bool ISkyV7NativeDevice.HasPendingWork {
    get {
      foreach (SkyV7UnityBackend engine in nativeEngines.Values)
        if (engine.awaitingGpu || (engine.nativePackets?.Count ?? 0) > 0) return true;
      return awaitingGpu;
    }
  }
  /// <summary>
  /// This backend pumps first, then each child and its packet queue.
  /// </summary>
  void ISkyV7NativeDevice.Pump() {
    Pump();
    foreach (SkyV7UnityBackend engine in nativeEngines.Values) {
      engine.Pump();
      engine.nativePackets?.Pump();
    }
  }
  bool ISkyV7NativeDevice.Allocate(int requestedSize, SkyCellFormat format) {
    return AllocateCells(requestedSize, format);
  }
  /// <summary>
  /// The collection is loaded once and then cached; success needs at least two shaders in it.
  /// </summary>
  int ISkyV7NativeDevice.PreparePrograms() {
    if (!Supported) return -1;
    if (nativePrograms == null)
      nativePrograms = Resources.Load<ShaderVariantCollection>("SkyV7NativePrograms");
    return nativePrograms != null && nativePrograms.shaderCount >= 2 ? 1 : -1;
  }
  public bool OpenWarmRecipe(string key, string look, SkyV7EngineParams parameters) {
    ISkyV7NativeDevice device = this;
    return device.PreparePrograms() > 0 && device.Open(key, look, parameters);
  }
  /// <summary>
  /// An existing key returns true at once. A child copies this backend's modes, size and small
  /// texture. Its cell arrays are shallow clones that hold the same textures, and it gets its own
  /// command buffer. Without fences it also gets a 1x1 completion target and a four-float
  /// persistent array.
  /// </summary>
  bool ISkyV7NativeDevice.Open(string engineKey, string lookKey, SkyV7EngineParams parameters) {
    if (nativeEngines.ContainsKey(engineKey)) return true;
    if (!Supported || cells[0] == null || parameters == null) return false;
    var engine = new SkyV7UnityBackend(true, kernelVariant, MarchQuantum, backgroundLow,
      nativeScreenStars) {
      VolumeMode = VolumeMode,
      UseCostMap = UseCostMap,
      UseWholeRegions = UseWholeRegions,
      EnableGpuTelemetry = EnableGpuTelemetry,
      NeighbourPreparation = NeighbourPreparation
    };
    engine.nativePriceOwner = this;
    engine.size = size;
    engine.small = small;
    engine.cells = (RenderTexture[])cells.Clone();
    engine.starAttenuationCells = (RenderTexture[])starAttenuationCells.Clone();
    engine.commands = new CommandBuffer { name = "SkyV7 native " + engineKey };
    engine.useFence = useFence;
    try {
      if (!engine.useFence) {
        engine.completionTarget = Target("SkyV7 completion", 1,
          GraphicsFormat.R32G32B32A32_SFloat, TextureDimension.Tex2D, false);
        engine.completionData = new NativeArray<float>(4, Allocator.Persistent);
      }
      engine.OpenEngine(engineKey, lookKey, parameters);
      // A child that is not Ready is failed on this backend and disposed, and false is returned;
      // an exception disposes it too and is rethrown.
      if (engine.EngineStatus(engineKey) != SkyEngineStatus.Ready) {
        Fail("Open native engine: " + engine.FailureReason);
        DisposeNativeEngine(engine);
        return false;
      }
      nativeEngines.Add(engineKey, engine);
      return true;
    } catch (Exception e) {
      Fail("Open native engine: " + e);
      DisposeNativeEngine(engine);
      throw;
    }
  }
  /// <summary>
  /// The cell arrays and small hold the parent's textures by reference; they are cleared before
  /// FreeAll runs.
  /// </summary>
  static void DisposeNativeEngine(SkyV7UnityBackend engine) {
    engine.nativePackets?.Dispose();
    engine.nativePackets = null;
    Array.Clear(engine.cells, 0, engine.cells.Length);
    engine.small = null;
    Array.Clear(engine.starAttenuationCells, 0, engine.starAttenuationCells.Length);
    engine.FreeAll();
  }
  void ISkyV7NativeDevice.Close(string engineKey) {
    if (!nativeEngines.TryGetValue(engineKey, out SkyV7UnityBackend engine)) return;
    // Closing a child that is still awaiting the GPU, holding packets or running a job throws, and
    // the child stays registered.
    if (engine.awaitingGpu || (engine.nativePackets?.Count ?? 0) > 0 || engine.activeJob != 0)
      throw new InvalidOperationException("Engine ещё занят GPU");
    DisposeNativeEngine(engine);
    nativeEngines.Remove(engineKey);
  }
  void ISkyV7NativeDevice.Warm(string engineKey, int requestedSize, int tile) {
    SkyV7UnityBackend engine = nativeEngines[engineKey];
    // The tile must equal CalibrationSize and the size must match this backend. An unknown key
    // throws from the dictionary indexer.
    if (requestedSize != size || tile != CalibrationSize)
      throw new ArgumentException("Native staging: tile=128");
    engine.tileSize = tile;
    try {
      engine.nativePackets ??= new NativePacketGpu(engine);
    } catch (Exception e) {
      engine.Fail("Warm packet timer: " + e);
      throw;
    }
    // Tiles and attenuation are allocated only on the first warm: four tile-sized UInt tiles and
    // one full-size half-float target. Later warms only rebind them.
    if (engine.tiles[0] == null) {
      for (int i = 0; i < 4; i++)
        engine.tiles[i] = Target("SkyV7 tile " + i, tile,
          GraphicsFormat.R32G32B32A32_UInt, TextureDimension.Tex2D, false);
      engine.attenuation = Target("SkyV7 attenuation", size,
        GraphicsFormat.R16G16B16A16_SFloat, TextureDimension.Tex2D, false);
    }
    engine.properties.SetTexture("uBg", engine.tiles[0]);
    engine.properties.SetTexture("uGas", engine.tiles[1]);
    engine.properties.SetTexture("uGal", engine.tiles[2]);
    engine.properties.SetTexture("uGal2", engine.tiles[3]);
    engine.AllocateBackgroundCache();
    engine.WarmStarResolve();
    engine.WarmMarch();
  }
  double ISkyV7NativeDevice.TouchGpuCostMs(string engineKey) {
    // Reports 50 until the first Touch on any engine, then NaN.
    if (!nativeTouchWarmed) return 50;
    return double.NaN;
  }
  double ISkyV7NativeDevice.PrewarmGpuCostMs(string engineKey) {
    // Reports 50 only for a known engine at warm stage 4, before any compose warm and outside
    // neighbour preparation.
    if (NeighbourPreparation || nativeComposeWarmed) return double.NaN;
    if (!nativeEngines.TryGetValue(engineKey, out SkyV7UnityBackend engine) ||
      engine.warmStage != 4) return double.NaN;
    return 50;
  }
  void ISkyV7NativeDevice.Touch(string engineKey, int targetCell) {
    nativeEngines[engineKey].TouchCell(engineKey, targetCell);
    nativeTouchWarmed = true;
  }
  int ISkyV7NativeDevice.Prewarm(string engineKey, int targetCell) {
    SkyV7UnityBackend engine = nativeEngines[engineKey];
    int stage = engine.warmStage;
    int result = engine.PrewarmStep(engineKey, targetCell);
    // Leaving stage 4 marks compose as warmed for every engine, which makes PrewarmGpuCostMs
    // report NaN from then on.
    if (stage == 4 && engine.warmStage > stage) nativeComposeWarmed = true;
    return result;
  }
  ISkyV7JobCommands ISkyV7NativeDevice.CreateJob(string engineKey, int targetCell,
    int targetGeneration, SkyV7FrameBudget budget) {
    return new NativeCommands(nativeEngines[engineKey], engineKey, targetCell, targetGeneration, budget);
  }
  void ISkyV7NativeDevice.EndJob(ISkyV7JobCommands source) {
    var command = (NativeCommands)source;
    // An id of 0 or less marks an ended job, so a second EndJob does nothing; the id is zeroed
    // after FinishJob.
    if (command.id <= 0) return;
    if (command.engine.awaitingGpu || (command.engine.nativePackets?.Count ?? 0) > 0)
      throw new InvalidOperationException("Job ещё занят GPU");
    command.Detach();
    command.engine.commands.Clear();
    command.engine.state = SkyJobState.Cancelled;
    command.engine.FinishJob(command.id);
    command.id = 0;
  }
  void ISkyV7NativeDevice.Release(bool keepPrograms) {
    // Release throws while any child is busy. keepPrograms keeps the variant collection and the
    // warm flags.
    if (((ISkyV7NativeDevice)this).HasPendingWork)
      throw new InvalidOperationException("Release до GPU completion");
    foreach (SkyV7UnityBackend engine in nativeEngines.Values) DisposeNativeEngine(engine);
    nativeEngines.Clear();
    if (!keepPrograms) {
      if (nativePrograms != null) Resources.UnloadAsset(nativePrograms);
      nativePrograms = null;
      nativeComposeWarmed = nativeTouchWarmed = false;
    }
    ReleaseCells();
  }
  SkyResourceTally ISkyV7NativeDevice.Tally(SkyResourceKind kind) {
    SkyResourceTally total = Tally(kind);
    // A loaded collection adds one prepared program. Cold and temporary targets count only this
    // backend, while other kinds add every child. Unfenced children with packets add
    // SkyResourceTally(4, 64) to engine allocations.
    if (kind == SkyResourceKind.PreparedProgram && nativePrograms != null)
      total = total.Add(new SkyResourceTally(1, -1));
    if (kind != SkyResourceKind.ColdTarget &&
        kind != SkyResourceKind.TemporaryTarget) {
      foreach (SkyV7UnityBackend engine in nativeEngines.Values) {
        total = total.Add(engine.Tally(kind));
        if (kind == SkyResourceKind.EngineAllocation && engine.nativePackets != null
          && !engine.useFence) total = total.Add(new SkyResourceTally(4, 64));
      }
    }
    return total;
  }
}
}
