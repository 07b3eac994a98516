/*
 * Drives a record/execute/drain loop in batches. It records up to portionLimit portions per batch,
 * checks the buffer size after each one, and then executes and drains the batch. Along the way it
 * counts submissions and completions and tracks the largest batch seen by portions and by bytes.
 */
using System;

namespace ALRALOR.Game.SkyV7
{
    public static class SkyV7DiagnosticBatch
    {
        public const int PortionLimit = 8;
        public const int ByteLimit = 262144;
        public static void ValidateBytes(int bytes)
        {
            if (bytes < 0 || bytes > ByteLimit)
                throw new InvalidOperationException("Diagnostic command buffer exceeds byte limit: " + bytes);
        }
        public static Result Run(Func<bool> hasMore, Action record, Func<int> bytes,
                                 Action execute, Action drain, int portionLimit = PortionLimit)
        {
            // The cap is between 1 and 256, so each batch records at least one portion.
            if (portionLimit < 1 || portionLimit > 256)
                throw new ArgumentOutOfRangeException(nameof(portionLimit));
            var result = new Result();
            while (hasMore()) {
                int portions = 0;
                // A do-while is used because hasMore was just true, so the first record in a batch
                // runs without asking again. A buffer past ByteLimit throws mid-batch, before
                // execute.
                do {
                    record();
                    portions++;
                    ValidateBytes(bytes());
                } while (portions < portionLimit && hasMore());
                // bytes() is read after the batch is full, so MaximumBytes reflects the size
                // actually submitted.
                result.MaximumBytes = Math.Max(result.MaximumBytes, bytes());
                result.MaximumPortions = Math.Max(result.MaximumPortions, portions);
                execute();
                result.Submissions++;
                drain();
                result.Completions++;
            }
            return result;
        }
        public sealed class Result
        {
            public int Submissions, Completions, MaximumPortions, MaximumBytes;
        }
    }
}
