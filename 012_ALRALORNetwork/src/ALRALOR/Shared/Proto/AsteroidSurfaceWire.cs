/*
 * Packs an asteroid surface's material and state into one number, and reads that number back from
 * asteroid records so that whole world snapshots and delta snapshots can be admitted or refused.
 * Encode and TryRead are inverses: material m and state s map to (m-1)*4+s, and TryRead splits a
 * value back into code/4+1 and code%4+1.
 */
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Proto
{
    /// <summary>Typed c96 asteroid Material/State admission; no mutable payload byte.</summary>
    public static class AsteroidSurfaceWire
    {
        public static uint Encode(ALRALOR.Shared.ECS.AsteroidSurface surface)
        {
            ALRALOR.Shared.ECS.AsteroidSurface.Validate(surface);
            // Example: material 2 and state 3 give 1*4+3 = 7.
            return (uint)((int)surface.Material - 1) * 4u + (uint)((int)surface.State);
        }

        public static bool TryRead(ALRALOR.Shared.Proto.AsteroidProto record,
            out ALRALOR.Shared.ECS.AsteroidSurface? surface)
        {
            surface = null;
            if (System.Math.ReferenceEquals(null, record))
                return false;
            // A record without a surface kind is accepted with a null surface; only a present
            // value outside 1..16 fails.
            if (!record.HasSurfaceKind)
                return true;
            if (record.SurfaceKind < 1 || record.SurfaceKind > 16)
                return false;
            // Tracing 7: code 6, 6/4+1 = material 2, 6%4+1 = state 3.
            uint code = record.SurfaceKind - 1;
            surface = new ALRALOR.Shared.ECS.AsteroidSurface(
                (ALRALOR.Shared.ECS.AsteroidMaterial)((int)(code / 4) + 1),
                (ALRALOR.Shared.ECS.AsteroidSurfaceState)((int)(code % 4) + 1));
            return true;
        }

        public static bool IsValid(ALRALOR.Shared.Proto.WorldSnapshotProto snapshot)
        {
            if (System.Math.ReferenceEquals(null, snapshot))
                return false;
            // One bad or null record refuses the whole snapshot; an empty asteroid list passes.
            foreach (ALRALOR.Shared.Proto.AsteroidProto record in snapshot.Asteroids)
            {
                ALRALOR.Shared.ECS.AsteroidSurface? surface;
                if (!TryRead(record, out surface))
                    return false;
            }
            return true;
        }

        public static bool IsValid(ALRALOR.Shared.Proto.WorldDeltaSnapshotProto snapshot)
        {
            if (System.Math.ReferenceEquals(null, snapshot))
                return false;
            foreach (ALRALOR.Shared.Proto.AsteroidProto record in snapshot.NewAsteroids)
            {
                ALRALOR.Shared.ECS.AsteroidSurface? surface;
                if (!TryRead(record, out surface))
                    return false;
            }
            return true;
        }
    }
}
