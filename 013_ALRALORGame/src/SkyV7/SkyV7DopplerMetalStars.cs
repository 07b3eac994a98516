/*
 * Times a star pass per camera with up to 12 reusable GPU timer slots and logs each result as a
 * tab-separated row to a new file beside the given path. Begin claims a slot and starts its timer
 * on a command buffer; Poll, on later frames, reads finished timers, writes a row and frees the
 * slot. The newest instance is exposed through Active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7
{
    internal sealed class SkyV7DopplerMetalStars : IDisposable
    {
        internal static SkyV7DopplerMetalStars Active { get; private set; }
        internal sealed class Slot
        {
            internal readonly SkyV7OptionalGpuTimer Timer = new(() => new SkyV7MetalGpuTimer());
            /// <summary>
            /// Frame -1 marks a free slot, -2 marks one whose timer is unavailable, and any other
            /// value is the frame the timer was issued on.
            /// </summary>
            internal int Frame = -1, Camera;
        }
        readonly List<Slot> slots = new();
        readonly StreamWriter output;

        internal SkyV7DopplerMetalStars(string path)
        {
            // CreateNew throws if the file already exists, so an earlier log is not overwritten.
            output = new StreamWriter(new FileStream(path + ".metal-stars.tsv", FileMode.CreateNew,
                FileAccess.Write, FileShare.Read));
            output.WriteLine("issueFrame\tpollFrame\tcameraId\tgpuMs\tstatus");
            Active = this;
        }

        internal Slot Begin(CommandBuffer commands, Camera camera)
        {
            Slot slot = null;
            foreach (var candidate in slots)
                if (candidate.Frame < 0) { slot = candidate; break; }
            if (slot == null)
            {
                if (slots.Count >= 12) return null;
                slot = new Slot();
                slots.Add(slot);
            }
            if (!slot.Timer.Available)
            {
                // The unavailable note is logged once per slot, when the slot first moves from -1
                // to -2.
                if (slot.Frame == -1) output.WriteLine(
                    $"{Time.frameCount}\t{Time.frameCount}\t0\tNaN\t{slot.Timer.Note}");
                slot.Frame = -2; return null;
            }
            slot.Frame = Time.frameCount; slot.Camera = camera.GetInstanceID();
            slot.Timer.Begin(commands); return slot;
        }

        internal void Poll()
        {
            foreach (var slot in slots)
            {
                if (slot.Frame < 0 || Time.frameCount <= slot.Frame) continue;
                var read = slot.Timer.TryRead(out var gpuMs, out _);
                // Waits up to 120 frames for a result; after that, or once the timer is
                // unavailable, it logs NaN with the timer's note.
                if (!read && slot.Timer.Available && Time.frameCount - slot.Frame < 120) continue;
                output.WriteLine(System.FormattableString.Invariant(
                    $"{slot.Frame}\t{Time.frameCount}\t{slot.Camera}\t{(read ? gpuMs : double.NaN):R}\t{(read ? "metal-command-buffer" : slot.Timer.Note)}"));
                slot.Frame = -1;
            }
            // Flushes every 64 frames, when the low six bits of the frame count are zero.
            if ((Time.frameCount & 63) == 0) output.Flush();
        }

        public void Dispose()
        {
            Active = null;
            foreach (var slot in slots) slot.Timer.Dispose();
            output.Dispose();
        }
    }
}
