/*
 * Packs an asteroid surface's material and state into one wire number and unpacks it, with four
 * states per material, so valid codes run from 1 to 16. TryRead is the only decoder. Both IsValid
 * overloads run it over every asteroid record in a full or delta snapshot and reject the whole
 * snapshot at the first bad record.
 */
using Google.Protobuf;
using ALRALOR.Shared.ECS;

namespace ALRALOR.Shared.Proto;

public static class AsteroidSurfaceWire
{
    public static uint Encode(AsteroidSurface surface)
    {
        AsteroidSurface.Validate(surface);
        // Example: material 2 and state 3 give (2-1)*4+3 = 7, and TryRead turns 7 back into
        // material 2 and state 3.
        return ((uint)surface.Material - 1U) * 4U + (uint)surface.State;
    }

    public static bool TryRead(AsteroidProto record, out AsteroidSurface? surface)
    {
        surface = default;
        if (record == null)
        {
            return false;
        }

        if (!record.HasSurfaceKind)
        {
            // A record with no surface kind counts as valid and leaves surface null.
            return true;
        }

        if (record.SurfaceKind is < 1U or > 16U)
        {
            return false;
        }

        uint code = record.SurfaceKind - 1U;
        surface = new AsteroidSurface((AsteroidMaterial)(code / 4U + 1U),
            (AsteroidSurfaceState)(code % 4U + 1U));
        return true;
    }

    public static bool IsValid(WorldSnapshotProto snapshot)
    {
        if (snapshot == null)
        {
            return false;
        }

        foreach (AsteroidProto record in snapshot.Asteroids)
        {
            if (!TryRead(record, out _))
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsValid(WorldDeltaSnapshotProto snapshot)
    {
        if (snapshot == null)
        {
            return false;
        }

        foreach (AsteroidProto record in snapshot.NewAsteroids)
        {
            if (!TryRead(record, out _))
            {
                return false;
            }
        }

        return true;
    }
}
