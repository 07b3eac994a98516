/*
 * Validates experiment settings and computes step batches and volume sizes for a kernel probe run.
 * Options are checked against fixed sets of experiments, step totals and grid sizes, and the plan
 * helpers throw on out-of-range input.
 */
using System;
using System.Collections.Generic;
 
 namespace ALRALOR.Game.SkyV7
 {
     [Serializable]
     public sealed class SkyV7KernelProbeOptions
     {
         public string experiment = "kernel";
         public int totalSteps = 112;
         public int repeats = 3;
         public int[] grids = new[] { 128, 256 };
         public bool fullCube = true;
         public bool exportImages = true;
 
         public void Validate()
         {
             // Accepted experiments are kernel, macrofield, sector-gallery and stars-gallery.
             if (experiment != "kernel" && experiment != "macrofield" && experiment != "sector-gallery" &&
                 experiment != "stars-gallery") throw new ArgumentException("Неизвестный опыт");
             if ((totalSteps != 56 && totalSteps != 84 && totalSteps != 112) || repeats < 1 || repeats > 5)
                 throw new ArgumentException("Неверные шаги/повторы опыта");
             if (grids == null || grids.Length == 0) throw new ArgumentException("Нет сеток опыта");
             var seen = new HashSet<int>();
             foreach (int g in grids)
             {
                 // Each grid must be 64, 128, 256 or 512 and may appear only once, so {128, 128}
                 // fails on the second Add.
                 if (g != 64 && g != 128 && g != 256 && g != 512 || !seen.Add(g)) throw new ArgumentException("Неверная/повторная сетка опыта");
             }
         }
     }
 
     public static class SkyV7KernelProbePlan
     {
         public static int StepCount(int start, int quantum, int total)
         {
             if (start < 0 || start >= total || quantum <= 0) throw new ArgumentOutOfRangeException();
             // Gives the steps in the batch beginning at start, capped at what remains. For
             // example, start 100, quantum 32 and total 112 give 12.
             return System.Math.Min(quantum, total - start);
         }
 
         public static float VolumeRadius(int grid)
         {
             if (grid < 4) throw new ArgumentOutOfRangeException(nameof(grid));
             // For grid 128 this is 1.35 * 128 / 126 ≈ 1.371, and the value shrinks toward 1.35 as
             // the grid grows.
             return 1.35f * grid / (grid - 2);
         }
 
         public static long VolumeBytes(int grid)
         {
             // Uses eight bytes per cell, so grid 256 gives 134,217,728 bytes. An overflow throws
             // instead of wrapping.
             return checked((long)grid * grid * grid * 8L);
         }
 
     }
 }
