/*
 * Immutable value holding a ship's display strings: full name, short name, size and class, all set
 * once by the constructor.
 */
namespace ALRALOR.Shared.Ships;

public readonly struct ShipPresentation
{
    public readonly string Name;
    public readonly string ShortName;
    public readonly string Size;
    public readonly string Class;

    public ShipPresentation(string name, string shortName, string size, string @class)
    {
        Name = name;
        ShortName = shortName;
        Size = size;
        Class = @class;
    }
}
