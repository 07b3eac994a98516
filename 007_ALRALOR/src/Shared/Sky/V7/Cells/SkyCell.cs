using System;

namespace ALRALOR.Shared.Sky.V7.Cells;

/// <summary>
/// Ячейка, в которой живёт сектор звёздного неба.
/// </summary>
public sealed class SkyCell
{
    public readonly int Index;

    /// <summary>
    /// -1 means no sector is assigned to the cell.
    /// </summary>
    public int Sector { get; internal set; } = -1;
    public SkyCellState State { get; internal set; }

    /// <summary>Номер выдачи сектора в ячейке.</summary>
    public int Generation { get; internal set; }

    internal SkyCell(int index)
    {
        Index = index;
    }
}

/// <summary>
/// Токен удержания ячейки с сектором, поколением и причиной.
/// </summary>
public readonly struct SkyCellHoldToken
{
    public readonly int Cell;
    public readonly int Sector;
    public readonly int Generation;
    public readonly SkyCellHold Reason;
    /// <summary>
    /// Id and Owner are internal, so only this assembly can tell two tokens with the same public
    /// fields apart.
    /// </summary>
    internal readonly long Id;
    internal readonly object Owner;

    internal SkyCellHoldToken(int cell, int sector, int generation, SkyCellHold reason,
        long id, object owner)
    {
        Cell = cell;
        Sector = sector;
        Generation = generation;
        Reason = reason;
        Id = id;
        Owner = owner;
    }
}

/// <summary>
/// Команда для ячейки: вид, ячейка, сектор и поколение.
/// </summary>
public readonly struct SkyCellCommand
{
    public readonly SkyCellCommandKind Kind;
    public readonly int Cell;
    public readonly int Sector;
    public readonly int Generation;

    public SkyCellCommand(SkyCellCommandKind kind, int cell, int sector, int generation)
    {
        Kind = kind;
        Cell = cell;
        Sector = sector;
        Generation = generation;
    }

    public override string ToString()
    {
        return $"{Kind} cell={Cell} sector={Sector} gen={Generation}";
    }
}
