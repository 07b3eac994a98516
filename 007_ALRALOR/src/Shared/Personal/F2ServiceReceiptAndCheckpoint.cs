/*
 * Holds the applied service receipt and its lines, which the service ledger stores, plus an
 * immutable snapshot of a ship checkpoint tree. Receipts validate themselves without a profile.
 * The line credits must add up exactly to TotalCredits, and the digest must be 64 lowercase hex
 * characters. F2ShipCheckpointData deep-copies the tree on the way in and on every read. Equality
 * and hashing come from the canonical JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Personal
{
    // Корабельный receipt услуги: применённые строки и итог в кредитах;
    // digest обязателен.
    public sealed class F2ServiceLineV1
    {
        public string Item { get; set; } = string.Empty;

        public string Unit { get; set; } = string.Empty;

        public ulong Units { get; set; }

        public long Credits { get; set; }

        public F2ServiceLineV1 Clone()
        {
            // All fields are strings or value types, so a memberwise copy is independent of the
            // original.
            return (F2ServiceLineV1)MemberwiseClone();
        }

        public void ValidateWithoutProfile()
        {
            if (string.IsNullOrWhiteSpace(Item)
                || string.IsNullOrWhiteSpace(Unit)
                || Credits < 0)
            {
                throw new InvalidOperationException("Некорректная строка receipt услуги.");
            }
        }
    }

    public sealed class F2ServiceReceiptV1
    {
        public string Digest { get; set; } = string.Empty;

        public ulong OperationNumber { get; set; }

        public F2ServiceKind Kind { get; set; }

        public int SectorId { get; set; }

        public int StationId { get; set; }

        public string ShipInstanceId { get; set; } = string.Empty;

        public List<F2ServiceLineV1> Lines { get; set; } = new List<F2ServiceLineV1>();

        public long TotalCredits { get; set; }

        public long AppliedAtUnixMs { get; set; }

        public F2ServiceReceiptV1 Clone()
        {
            F2ServiceReceiptV1 clone = (F2ServiceReceiptV1)MemberwiseClone();
            clone.Lines = Lines.Select(l => l.Clone()).ToList();
            return clone;
        }

        public void ValidateWithoutProfile()
        {
            // OperationNumber 0 is invalid, which matches the ledger numbering that starts at 1.
            if (OperationNumber == 0
                || !IsHex64(Digest)
                || !Enum.IsDefined(typeof(F2ServiceKind), Kind)
                || string.IsNullOrWhiteSpace(ShipInstanceId)
                || Lines == null
                || TotalCredits < 0
                || AppliedAtUnixMs < 0)
            {
                throw new InvalidOperationException("Некорректный receipt услуги.");
            }

            foreach (F2ServiceLineV1 line in Lines)
            {
                (line ?? throw new InvalidOperationException("Пустая строка receipt услуги."))
                    .ValidateWithoutProfile();
            }

            long sum = 0;
            foreach (F2ServiceLineV1 line in Lines)
            {
                // A sum that overflows throws OverflowException rather than the
                // InvalidOperationException used for other failures.
                sum = checked(sum + line.Credits);
            }

            if (sum != TotalCredits)
            {
                throw new InvalidOperationException("Сумма receipt услуги не равна сумме строк.");
            }
        }

        public static bool IsHex64(string text)
        {
            // Only lowercase hex digits pass; uppercase letters are rejected.
            return text != null
                && text.Length == 64
                && text.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }
    }

    // Неизменяемая копия F2-дерева checkpoint'а корабля; сравнение и хеш —
    // по каноническому JSON.
    public sealed class F2ShipCheckpointData
    {
        private readonly object _tree;

        public F2ShipCheckpointData(object tree)
        {
            // Copies the tree before checking it, so later changes to the caller's object do not
            // affect this snapshot. The root must be a string-keyed dictionary.
            _tree = DeepCopy(tree ?? throw new ArgumentNullException(nameof(tree)));
            if (!(_tree is System.Collections.Generic.IDictionary<string, object> obj))
            {
                throw new F2FlightRefusalException("INVALID_CHECKPOINT", "узел f2 обязан быть объектом");
            }

            // A missing or non-string value becomes an empty string rather than an error.
            ProfileId = obj.TryGetValue("profileId", out object id) ? id as string ?? string.Empty : string.Empty;
            ProfileRevision = obj.TryGetValue("profileRevision", out object rev) ? rev as string ?? string.Empty : string.Empty;
        }

        public string ProfileId { get; }

        public string ProfileRevision { get; }

        // Координата источника снимка (поколение сессии и версия состояния);
        // задаётся только через FromStore.
        public string SourceGeneration { get; private set; }

        public long SourceVersion { get; private set; }

        public static F2ShipCheckpointData From(F2ShipCheckpointV1 checkpoint)
        {
            return new F2ShipCheckpointData(checkpoint.ToTree());
        }

        // Снимок из хранилища вместе с поколением сессии и версией состояния.
        public static F2ShipCheckpointData FromStore(
            F2ShipCheckpointV1 checkpoint,
            string sessionGeneration,
            long stateVersion)
        {
            return new F2ShipCheckpointData(checkpoint.ToTree())
            {
                SourceGeneration = sessionGeneration,
                SourceVersion = stateVersion,
            };
        }

        // Чтение checkpoint'а под профиль.
        public F2ShipCheckpointV1 Read(F2FlightProfile profile)
        {
            // The reader gets its own copy, so it cannot change the stored tree.
            return F2ShipCheckpointV1.Read(DeepCopy(_tree), profile);
        }

        // Глубокая копия дерева.
        public object Tree()
        {
            return DeepCopy(_tree);
        }

        public string CanonicalJson()
        {
            return F2ShipCheckpointV1.CanonicalJson(_tree);
        }

        public F2ShipCheckpointData Clone()
        {
            // Returns the same instance. The stored tree is only ever handed out as deep copies,
            // through Read and Tree.
            return this;
        }

        public override bool Equals(object obj)
        {
            // SourceGeneration and SourceVersion are not compared; two snapshots of the same tree
            // from different sources are equal.
            return obj is F2ShipCheckpointData other && other.CanonicalJson() == CanonicalJson();
        }

        public override int GetHashCode()
        {
            return CanonicalJson().GetHashCode();
        }

        private static object DeepCopy(object value)
        {
            // Numbers must already be double. An int, long or float in the tree reaches the final
            // throw.
            if (value == null || value is string || value is double || value is bool)
            {
                return value;
            }

            if (value is System.Collections.Generic.IDictionary<string, object> obj)
            {
                // Dictionaries are rebuilt with ordinal keys, and lists of any kind become object
                // arrays.
                return obj.ToDictionary(
                    x => x.Key,
                    x => DeepCopy(x.Value),
                    StringComparer.Ordinal);
            }

            if (value is System.Collections.IList list)
            {
                return list.Cast<object>().Select(DeepCopy).ToArray();
            }

            throw new F2FlightRefusalException("INVALID_CHECKPOINT", "неканонический тип дерева " + value.GetType().Name);
        }
    }
}
