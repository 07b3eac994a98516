/*
 * Turns a sector's configuration into a flat list of static preview objects, one spec per station,
 * decoration and platform, in that order. Entries that SectorConfigMapper rejects are only
 * counted, through a shared callback, and the count is returned as skippedInvalid.
 */
using System.Collections.Generic;
using ALRALOR.Network.Session;
using ALRALOR.Shared.Proto;
using UnityEngine;

namespace ALRALOR.Network.World
{
    public readonly struct PreviewStaticSpec
    {
        public RemoteEntityKind Kind { get; }
        public Vector2 PlanePosition { get; }
        public float RotationDeg { get; }
        public string VisualProfile { get; }
        public float SizeM { get; }

        public PreviewStaticSpec(RemoteEntityKind kind, Vector2 planePosition, float rotationDeg, string visualProfile, float sizeM)
        {
            Kind = kind;
            PlanePosition = planePosition;
            RotationDeg = rotationDeg;
            // A null visual profile is stored as an empty string, so readers of the property need
            // not check for null.
            VisualProfile = visualProfile ?? string.Empty;
            SizeM = sizeM;
        }
    }

    public static class PreviewWorldComposer
    {
        public static List<PreviewStaticSpec> Compose(SectorConfigProto config, int destJumpPointId, out int skippedInvalid)
        {
            List<PreviewStaticSpec> list = new List<PreviewStaticSpec>();
            if (config == null)
            {
                skippedInvalid = 0;
                return list;
            }
            int skipped = 0;
            // All three mapper calls capture this one counter, so skippedInvalid is their combined
            // total. The message passed to the callback is ignored.
            System.Action<string> onSkip = delegate { skipped++; };
            foreach (StationSnapshot s in SectorConfigMapper.MapStations(config.Stations, onSkip))
            {
                // Stations carry no visual profile and a size of zero.
                list.Add(new PreviewStaticSpec(RemoteEntityKind.Station, s.Position, s.RotationDeg, string.Empty, 0f));
            }
            foreach (DecorationSnapshot d in SectorConfigMapper.MapDecorations(config.Decorations, onSkip))
            {
                list.Add(new PreviewStaticSpec(RemoteEntityKind.CargoDecoration, d.Position, d.RotationDeg, d.VisualProfile, d.SizeM));
            }
            // At most one platform is added, and only when its mapping succeeds.
            if (SectorConfigMapper.TryMapPlatform(config.Platform, out PlatformSnapshot p, onSkip))
            {
                list.Add(new PreviewStaticSpec(RemoteEntityKind.AbandonedPlatform, p.Position, p.RotationDeg, string.Empty, p.SizeM));
            }
            skippedInvalid = skipped;
            return list;
        }
    }
}
