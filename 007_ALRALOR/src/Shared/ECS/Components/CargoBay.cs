using System;
using System.Collections.Generic;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Cargo bay of a ship (v0.7.5 §2.7.5): capacity and contents in SCU by cargo id.</summary>
    public sealed class CargoBay
    {
        /// <summary>Mass of one SCU of cargo, as CargoMassSystem counts it.</summary>
        public const float KilogramsPerScu = 600f;

        public float CapacityScu;
        public Dictionary<string, float> Contents = new Dictionary<string, float>();
        /// <summary>Cargo of ended contracts still marked for confiscation.</summary>
        public List<ContractCargoForConfiscation> ForConfiscation = new List<ContractCargoForConfiscation>();
    }

    public static class CargoBayInvariants
    {
        /// <summary>Volume may exceed capacity by this much (float rounding).</summary>
        private const float CapacityToleranceScu = 1e-4f;

        /// <summary>The cargo ids of cargo_catalog v0.7 §4.</summary>
        public static readonly IReadOnlySet<string> AllowedCargoTypeIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "iron_ore",
            "steel_plate",
            "hydrogen_fuel",
            "potable_water",
            "trade_manifest",
            "floppy_disks",
            "black_box",
        };

        /// <summary>Throws InvalidOperationException unless capacity is positive, every entry is an allowed id with a positive amount, and the total fits.</summary>
        public static void AssertValid(CargoBay bay)
        {
            if (bay == null) throw new InvalidOperationException("CargoBay is null.");
            if (!(bay.CapacityScu > 0f) || float.IsInfinity(bay.CapacityScu))
                throw new InvalidOperationException($"CargoBay capacity must be positive, got {bay.CapacityScu}.");
            if (bay.Contents == null) throw new InvalidOperationException("CargoBay contents are null.");
            float total = 0f;
            foreach (var entry in bay.Contents)
            {
                if (!AllowedCargoTypeIds.Contains(entry.Key))
                    throw new InvalidOperationException($"Unknown cargo type id '{entry.Key}'.");
                if (!(entry.Value > 0f) || float.IsInfinity(entry.Value))
                    throw new InvalidOperationException($"Cargo '{entry.Key}' amount must be positive, got {entry.Value}.");
                total += entry.Value;
            }
            if (total > bay.CapacityScu + CapacityToleranceScu)
                throw new InvalidOperationException($"Cargo volume {total} SCU exceeds capacity {bay.CapacityScu} SCU.");
        }
    }

    public static class WalletInvariants
    {
        /// <summary>Throws InvalidOperationException on a negative field or a reserve above the balance.</summary>
        public static void AssertValid(WalletComponent wallet)
        {
            if (wallet == null) throw new InvalidOperationException("Wallet is null.");
            if (wallet.CreditsBalance < 0)
                throw new InvalidOperationException($"Wallet balance is negative: {wallet.CreditsBalance}.");
            if (wallet.CreditsReservedDeposit < 0)
                throw new InvalidOperationException($"Wallet reserved deposit is negative: {wallet.CreditsReservedDeposit}.");
            if (wallet.CreditsReservedDeposit > wallet.CreditsBalance)
                throw new InvalidOperationException(
                    $"Wallet reserved deposit {wallet.CreditsReservedDeposit} exceeds balance {wallet.CreditsBalance}.");
            if (wallet.ContractsCompletedTotal < 0)
                throw new InvalidOperationException($"Wallet completed-contract count is negative: {wallet.ContractsCompletedTotal}.");
        }
    }
}
