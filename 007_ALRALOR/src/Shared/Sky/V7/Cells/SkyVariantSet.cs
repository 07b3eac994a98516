using System;
using System.Collections.Generic;

namespace ALRALOR.Shared.Sky.V7.Cells
{
    /// <summary>
    /// Один план смены набора вариантов неба: что компилировать ДО коммута и что
    /// выпустить ПОСЛЕ него. Исполнение — адаптер.
    /// </summary>
    public sealed class SkyVariantPlan
    {
        public readonly IReadOnlyList<string> Compile;
        public readonly IReadOnlyList<string> Release;

        public SkyVariantPlan(IReadOnlyList<string> compile, IReadOnlyList<string> release)
        {
            this.Compile = compile;
            this.Release = release;
        }
    }

    /// <summary>
    /// Политика живых вариантов неба: набор под текущим сектором и всеми
    /// секторами его Ворот.
    /// </summary>
    public sealed class SkyVariantSet
    {
        /// <summary>Документированная верхняя граница живых ключей.</summary>
        public const int MaxVariants = 4;

        private readonly Func<int, string> _lookKeyOf;
        private readonly HashSet<string> _held = new HashSet<string>(StringComparer.Ordinal);

        /// <param name="lookKeyOf">Ключ варианта сектора.</param>
        public SkyVariantSet(Func<int, string> lookKeyOf)
        {
            this._lookKeyOf = lookKeyOf ?? throw new ArgumentNullException("lookKeyOf");
        }

        public IReadOnlyCollection<string> Held
        {
            get { return this._held; }
        }

        /// <summary>
        /// Коммут: выживают ключи нового набора; ушедшие — в Release (после
        /// коммута); новые — в Compile (ДО). Дубликаты набора схлопываются.
        /// </summary>
        public SkyVariantPlan Enter(SectorTopology topology)
        {
            if (topology == null)
            {
                throw new ArgumentNullException("topology");
            }
            // A list rather than a set keeps the order: the current sector first, then gates by
            // distance; Compile follows that order.
            List<string> wanted = new List<string>();
            Add(wanted, this._lookKeyOf(topology.Sector));
            foreach (SkyGate gate in topology.GatesByDistance)
            {
                Add(wanted, this._lookKeyOf(gate.DestinationSector));
            }
            List<string> compile = new List<string>();
            foreach (string key in wanted)
            {
                if (!this._held.Contains(key))
                {
                    compile.Add(key);
                }
            }
            List<string> release = new List<string>();
            foreach (string key in this._held)
            {
                if (!wanted.Contains(key))
                {
                    release.Add(key);
                }
            }
            // Release order does not depend on HashSet iteration, so the same state always gives
            // the same plan.
            release.Sort(StringComparer.Ordinal);
            foreach (string key in release)
            {
                this._held.Remove(key);
            }
            foreach (string key in compile)
            {
                this._held.Add(key);
            }
            return new SkyVariantPlan(compile, release);
        }

        private static void Add(List<string> list, string lookKey)
        {
            // Empty or null keys throw before _held changes, so a failed Enter leaves the set as
            // it was.
            if (string.IsNullOrEmpty(lookKey))
            {
                throw new ArgumentException("пустой ключ варианта неба сектора");
            }
            if (!list.Contains(lookKey))
            {
                list.Add(lookKey);
            }
        }
    }
}
