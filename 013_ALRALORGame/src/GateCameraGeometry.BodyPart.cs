using UnityEngine;

namespace ALRALOR.Game
{
    internal static partial class GateCameraGeometry
    {
        internal readonly partial struct BodyPart
        {
            /// <summary>
            /// Finite, non-empty bounds and a finite part-to-pivot matrix.
            /// </summary>
            public bool Valid
            {
                get
                {
                    if (!Finite(LocalBounds.center) || !Finite(LocalBounds.extents)) return false;
                    if (LocalBounds.extents.x < 0f || LocalBounds.extents.y < 0f || LocalBounds.extents.z < 0f) return false;
                    for (int i = 0; i < 16; i++) if (!Finite(PartToPivot[i])) return false;
                    return true;
                }
            }

            /// <summary>
            /// Corner i of the part's bounds in pivot space; the three bits of i pick min or max on
            /// x, y and z.
            /// </summary>
            public Vector3 Corner(int i)
            {
                Vector3 min = LocalBounds.min, max = LocalBounds.max;
                var local = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z);
                return PartToPivot.MultiplyPoint3x4(local);
            }
        }
    }
}
