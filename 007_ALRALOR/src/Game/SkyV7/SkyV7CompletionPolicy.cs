/*
 * Folds four flags into one state: pending GPU outranks a fault, a fault outranks pending timing,
 * and an over-budget finish counts as failed.
 */
namespace ALRALOR.Game.SkyV7
{
    public static class SkyV7CompletionPolicy
    {
        public static SkyV7GpuCompletion Resolve(bool gpuPending, bool completionFault, bool timingPending, bool overBudget)
        {
            if (gpuPending) return SkyV7GpuCompletion.Pending;
            if (completionFault) return SkyV7GpuCompletion.Failed;
            if (timingPending) return SkyV7GpuCompletion.Pending;
            return overBudget ? SkyV7GpuCompletion.Failed : SkyV7GpuCompletion.Complete;
        }
    }
}
