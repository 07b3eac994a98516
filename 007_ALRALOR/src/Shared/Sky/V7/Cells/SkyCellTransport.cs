/*
 * Cell command, state, hold and device-class enums; SkyCellHold is a flag set, so holds combine,
 * for example Window|Fleet = 9.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace ALRALOR.Shared.Sky.V7.Cells;

public enum SkyCellCommandKind
{
    Build = 0,
    Cancel = 1
}

public enum SkyCellState
{
    Empty = 0,
    Building = 1,
    Ready = 2,
    Failed = 3
}

[Flags]
public enum SkyCellHold
{
    None = 0,
    Window = 1 << 0,
    Confirmation = 1 << 1,
    AwaitingPass = 1 << 2,
    Fleet = 1 << 3
}

public enum DeviceClass
{
    Mobile = 0,
    Mac = 1,
    Desktop = 2,
    Laptop = 3
}
