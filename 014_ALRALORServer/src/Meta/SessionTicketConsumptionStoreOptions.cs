namespace ALRALOR.Server.Meta;

/// <summary>
/// Опции <c>SessionTicketConsumptionStore</c>: потолок таблицы
/// погашенных JTI и cadence выметания годных записей под потолком — обе
/// серверный политический выбор, в общий контракт периметра не входят.
/// </summary>
internal sealed class SessionTicketConsumptionStoreOptions
{
    /// <summary>
    /// Жёсткий потолок числа записей. Настраиваемый параметр, по
    /// умолчанию <c>100_000</c>.
    /// </summary>
    public int MaxTrackedTickets { get; init; } = 100_000;

    /// <summary>
    /// Число новых записей между проходами выметания под потолком (амортизация:
    /// успешный consume проверяет потолок за O(1) почти всегда). Настраиваемый
    /// параметр, по умолчанию <c>1024</c>.
    /// </summary>
    public int PruneThreshold { get; init; } = 1024;

    /// <summary>
    /// Минимальный интервал между полными проходами выметания при стабильном
    /// отказе <c>StoreAtCapacity</c> — ограничение частоты O(n) для потока
    /// отказов. Настраиваемый параметр, по умолчанию 1 секунда.
    /// </summary>
    public TimeSpan MinCeilingPruneInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Проверяет самосогласованность опций. <c>PruneThreshold &gt;
    /// MaxTrackedTickets</c> отвергается: выметание запускается по числу
    /// записей, и при перевёрнутой паре оно не успело бы запуститься ни разу
    /// до упора в потолок.
    /// </summary>
    public void Validate()
    {
        // All four checks throw ArgumentException naming the offending property, and they run in
        // this order, so only the first failure is reported.
        if (PruneThreshold <= 0)
        {
            throw new ArgumentException(
                "PruneThreshold обязан быть положительным.", nameof(PruneThreshold));
        }

        if (MaxTrackedTickets <= 0)
        {
            throw new ArgumentException(
                "MaxTrackedTickets обязан быть положительным.", nameof(MaxTrackedTickets));
        }

        // Worked example with the defaults: pruning runs about every 1024 new entries, roughly 97
        // times before the ceiling of 100 000 is reached.
        if (PruneThreshold > MaxTrackedTickets)
        {
            throw new ArgumentException(
                $"PruneThreshold ({PruneThreshold}) не может превышать " +
                $"MaxTrackedTickets ({MaxTrackedTickets}): выметание не успело бы " +
                "запуститься ни разу до упора в потолок.",
                nameof(PruneThreshold));
        }

        if (MinCeilingPruneInterval <= TimeSpan.Zero)
        {
            throw new ArgumentException(
                "MinCeilingPruneInterval обязан быть положительным: при нуле " +
                "поток отказов гоняет полный проход O(n) на каждом отказе.",
                nameof(MinCeilingPruneInterval));
        }
    }
}
