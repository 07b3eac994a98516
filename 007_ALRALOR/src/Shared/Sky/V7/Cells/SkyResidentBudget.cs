using System;

namespace ALRALOR.Shared.Sky.V7.Cells
{
    using Math = System.Math;
    /// <summary>v7: бюджет резидентных ячеек — сколько ячеек неба держать
    /// в памяти.</summary>
    public static class SkyResidentBudget
    {
        /// <summary>Выделить запрошенное число ячеек; при неудаче — очистка и
        /// попытка с двумя; 0 — не удалось ничего.</summary>
        public static int AllocateCapacity(int requested, Func<int, bool> allocate, Action cleanup)
        {
            if (requested < 2)
            {
                throw new ArgumentOutOfRangeException("requested");
            }
            if (allocate == null || cleanup == null)
            {
                throw new ArgumentNullException();
            }
            if (allocate(requested))
            {
                return requested;
            }
            // cleanup runs after each failed allocation, before the fallback, so the two-cell try
            // starts from a clean state.
            cleanup();
            // A failed request for 2 is not repeated.
            if (requested == 2)
            {
                return 0;
            }
            if (allocate(2))
            {
                return 2;
            }
            cleanup();
            return 0;
        }

        /// <summary>Число резидентных ячеек по бюджету: min(степень+1,
        /// лимит / размер ячейки), не меньше 2; лимит = min(видеопамять/4,
        /// ОЗУ − 1 ГиБ). Без сведений или не на нативной платформе — 2.</summary>
        public static int CellCapacity(int graphicsMiB, int systemMiB, int degree, long cellBytes, bool native)
        {
            // Mib is a long, so the products below are computed in 64 bits and do not overflow
            // int.
            const long Mib = 1 << 20, Gib = 1024 * Mib;
            if (!native || graphicsMiB <= 0 || systemMiB <= 0 || cellBytes <= 0)
            {
                return 2;
            }
            // /8*2 is one quarter of video memory. Example: 8192 MiB video, 16384 MiB RAM gives
            // min(2 GiB, 15 GiB) = 2 GiB; at 256 MiB per cell that is 8, capped to degree+1.
            long limit = Math.Min(graphicsMiB * Mib / 8 * 2,
                Math.Max(0L, systemMiB * Mib - Gib));
            // The result is at least 2 even when the limit fits less, and a negative degree counts
            // as 0.
            return (int)Math.Max(2L, Math.Min(Math.Max(0, degree) + 1L, limit / cellBytes));
        }
    }
}
