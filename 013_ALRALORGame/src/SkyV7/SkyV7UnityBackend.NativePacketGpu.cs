/*
 * Tracks native sky packets from submission to release on the GPU and selects kernel sources.
 * Submit closes the pending recording slot's timer and hands the engine's filled command buffer to
 * the render submission queue. That buffer carries a completion marker, which is either a graphics
 * fence or a clear-and-readback of the completion target. Pump polls every slot, marks packets
 * GPU-done and then reads timer telemetry once per packet. Retire and telemetry reading together
 * decide when ReleaseSlot frees a slot, and Dispose requires every slot to be released.
 */
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Game.SkyV7
{
    public sealed partial class SkyV7UnityBackend : ISkyV7CalibrationRetiree, ALRALOR.Shared.Sky.V7.Runtime.ISkyBuildBackend, ISkyV7NativeDevice, ISkyV7NativeFailureDiagnostics, ISkyV7ResidentNativeDevice, ISkyV7NativeProgramDevice, ISkyV7NativeGpuCoverage, ISkyV7NativeCellResources<RenderTexture>, ISkyV7NativeStarAttenuation<RenderTexture>
    {
        private sealed partial class NativePacketGpu : IDisposable
        {
            /// <summary>
            /// Per-packet state. In readback mode Pump treats Done, not the fence, as the
            /// completion signal, and the slot is freed only once both Retired and TelemetryRead
            /// are set.
            /// </summary>
            private sealed class Slot
            {
                public SkyV7NativePacketWindow.Packet Packet; public NativeArray<float> Data; public GraphicsFence Fence;
                public SkyV7OptionalGpuTimer Timer; public bool TelemetryRead, Executed, Retired; public SkyV7PacketPrice Prices;
                public CommandBuffer Commands; public bool Done, Failed; public Action<AsyncGPUReadbackRequest> Callback;
            }

            public void Submit(SkyV7NativePacketWindow.Packet packet, Func<bool> cover = null, Action revoked = null)
            {
                // Throws if no recording slot is pending. The timer ends on the current buffer
                // before that buffer is swapped out, so the timed range covers the recorded work,
                // and clearing recording makes a second Submit throw.
                Slot slot = recording; if (slot == null) throw new InvalidOperationException("Native packet has no owned GPU marker"); slot.Timer.End(engine.commands); recording = null;
                // The filled buffer is taken for submission and scratch becomes the engine's
                // recording buffer, so each buffer has one owner.
                CommandBuffer b = engine.commands; engine.commands = scratch; scratch = null;
                slot.TelemetryRead = slot.Retired = false; engine.RecordNativePricePacket(); slot.Packet = packet;
                // Count rises once per submit and falls only in ReleaseSlot. Startup packets get
                // no price book, so the later price calls skip them through the null checks.
                slot.Done = slot.Failed = slot.Executed = false; Count++; slot.Prices = packet.StartupRecord ? null : engine.nativeWork.prices; slot.Prices?.Register(packet.Frame, packet.Stage, packet.Units, packet.Budget, slot.Timer.Available);
                bool enqueued = false;
                try
                {
                    // Without a fence, a 1x1 clear of the completion target is read back into
                    // slot.Data through slot.Callback, and that readback serves as the completion
                    // marker.
                    if (engine.useFence) { slot.Fence = b.CreateGraphicsFence(GraphicsFenceType.AsyncQueueSynchronisation, SynchronisationStageFlags.AllGPUOperations); }
                    else { b.SetRenderTarget(engine.completionTarget); b.SetViewport(new Rect(0f, 0f, 1f, 1f)); b.ClearRenderTarget(false, true, new Color(17f, 23f, 31f, 1f)); b.RequestAsyncReadbackIntoNativeArray(ref slot.Data, engine.completionTarget, 0, slot.Callback); }
                    engine.LastSubmission = "SkyV7.N3"; engine.lastSubmitFrame = packet.Frame; engine.submittedStage = "Native stage=" + packet.Stage;
                    SkyV7RenderSubmission.Enqueue(b, packet.Frame,
                        delegate { slot.Executed = true; engine.submissionCount++; },
                        delegate (Exception error)
                        {
                            // A revoked or missed frame with a cover is treated as a discard, not
                            // a fault. GpuDone and TelemetryRead are set so Pump skips it, and the
                            // price resolves as unsuccessful.
                            if (cover != null && (error is SkyV7CoveredRenderRevokedException || error is SkyV7RenderFrameMissedException))
                            { packet.DiscardedBeforeIssue = packet.GpuDone = slot.TelemetryRead = true; engine.ResolveNativePricePacket(false); revoked?.Invoke(); return; }
                            packet.Fault = slot.Failed = true;
                            // A missed frame without a cover forces completion with no pending
                            // readbacks. Other errors only mark the slot executed, so completion
                            // still waits for the marker.
                            if (error is SkyV7RenderFrameMissedException) { packet.GpuDone = true; packet.PendingReadbacks = 0; slot.Done = true; } else slot.Executed = true;
                            engine.FailureReason = "Render submission: " + error.GetType().Name + ": " + error.Message;
                        }, cover);
                    // Set only after Enqueue returns, so the catch forces completion only when the
                    // packet never reached the queue.
                    enqueued = true;
                }
                catch (Exception error) { packet.Fault = true; engine.FailureReason = "Native submit: " + error.GetType().Name + ": " + error.Message; if (!enqueued) { packet.PendingReadbacks = 0; packet.GpuDone = slot.Done = slot.Failed = true; } b.Clear(); }
            }

            public void Pump()
            {
                foreach (Slot slot in slots)
                {
                    SkyV7NativePacketWindow.Packet packet = slot?.Packet; if (packet == null) continue;
                    // Completion needs both the execution callback and the marker, and a failed
                    // submission carries its fault into the packet.
                    if (!packet.GpuDone && slot.Executed && (engine.useFence ? slot.Fence.passed : slot.Done)) { packet.GpuDone = true; packet.Fault |= slot.Failed; engine.completionCount++; }
                    // If the timer has no receipt yet, the pending read is abandoned and the slot
                    // skipped. TelemetryRead stays false, so a later Pump retries it.
                    if (packet.GpuDone && !slot.TelemetryRead)
                    {
                        double busy; int terminals;
                        if (slot.Timer.TryRead(out busy, out terminals) && terminals >= 1 && SkyV7FrameBudget.Positive(busy)) { engine.frameTiming.OptionalTelemetry(packet.Frame, Time.frameCount, busy, slot.Timer.Note); slot.Prices?.Owned(packet.Frame, busy); }
                        else { if (slot.Timer.Available && slot.Executed && !slot.Timer.HasReceipt) { slot.Timer.AbandonPending(); continue; } engine.frameTiming.OptionalTelemetry(packet.Frame, Time.frameCount, double.NaN, slot.Timer.Note); slot.Prices?.Owned(packet.Frame, double.NaN); }
                        engine.ResolveNativePricePacket(SkyV7FrameBudget.Positive(busy) && terminals > 0); slot.TelemetryRead = true; if (slot.Retired) ReleaseSlot(slot);
                    }
                }
            }

            public void Retire(long ticket)
            {
                foreach (Slot slot in slots)
                    if (slot?.Packet != null && slot.Packet.Ticket == ticket)
                    {
                        // Throws before GPU completion. Whichever of Retire and Pump runs second
                        // releases the slot. An unknown ticket does nothing.
                        if (!slot.Packet.GpuDone) throw new InvalidOperationException("Retire до GPU completion"); slot.Retired = true; if (slot.TelemetryRead) ReleaseSlot(slot); return;
                    }
            }

            /// <summary>
            /// Clearing Packet makes Pump and Retire skip the slot until it is reused.
            /// </summary>
            private void ReleaseSlot(Slot slot) { slot.Commands.Clear(); slot.Packet = null; slot.Prices = null; Count--; }
            /// <summary>
            /// Throws while any packet is unreleased, then disposes each slot's timer, commands and
            /// readback array, and releases the render hook.
            /// </summary>
            public void Dispose() { if (Count != 0) throw new InvalidOperationException("Dispose до завершения native packets"); foreach (Slot slot in slots) if (slot != null) { slot.Timer?.Dispose(); slot.Commands?.Dispose(); if (slot.Data.IsCreated) slot.Data.Dispose(); } if (renderHook) { SkyV7RenderSubmission.Release(); renderHook = false; } }
        }
        [Serializable]
        public sealed class OverheadCommands { public int draws, bindings, stateDraws, stateReads, bytes; public long logicalStateBytes; public string[] passes; public int[] counts; }
        /// <summary>
        /// Counts always holds six entries.
        /// </summary>
        public sealed class WholeJobMeasurement { public readonly int[] Counts = new int[6]; public double SubmitMs, WaitMs, WallMs; public int Submissions, Completions, MaximumPortions, MaximumCommandBytes; public float[] TerminalMip; }
    }

    public static class SkyV7KernelSelection
    {
        /// <summary>
        /// Maps each known variant to a fixed source identifier. Any other value throws.
        /// </summary>
        public static string Source(SkyV7KernelVariant variant)
        {
            switch (variant)
            {
                case SkyV7KernelVariant.Current: return "561477e9cc477aaf6750673409832995d5acdfdc";
                case SkyV7KernelVariant.ReferenceV8: return "a163307136e7986b37c7abda0698aa89c8c6b46f";
                case SkyV7KernelVariant.BaselineV7: return "bc446630d75c1c8356852cf8726e865e9bb0462a";
                default: throw new ArgumentOutOfRangeException(nameof(variant));
            }
        }

        /// <summary>
        /// The pass name must be one of three names and must also appear in
        /// SkyV7KernelSource.PreparationPasses. Otherwise it throws NotSupportedException.
        /// </summary>
        public static void RequirePreparation(string pass)
        {
            if (pass != "FIELD" && pass != "GALMAP" && pass != "BG_LOW")
                throw new ArgumentException("Unknown kernel preparation pass", nameof(pass));
            foreach (string known in SkyV7KernelSource.PreparationPasses)
                if (known == pass) return;
            throw new NotSupportedException(pass + " is not published by canonical kernel 561477e9cc477aaf6750673409832995d5acdfdc");
        }
    }
}
