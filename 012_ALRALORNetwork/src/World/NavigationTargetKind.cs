/*
 * Kind of navigation target, with None as zero.
 */
using UnityEngine;

namespace ALRALOR.Network.World
{
    public enum NavigationTargetKind
    {
        None = 0,
        Contract = 1,
        Project = 2,
    }
}
