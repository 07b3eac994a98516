using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>The pilot's credits (ADR-006 volume_3 §4.2); WalletInvariants checks it.</summary>
    public sealed class WalletComponent : IComponent
    {
        public long CreditsBalance;
        public long CreditsReservedDeposit;
        public int ContractsCompletedTotal;
    }
}
