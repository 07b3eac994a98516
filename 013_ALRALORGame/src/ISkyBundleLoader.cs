/*
 * Defines sky bundle loading. The caller polls an operation through Update until Status leaves
 * Pending, then takes its material, objects text and brararo content. Materials are released by
 * file name or all at once.
 */
using UnityEngine;

namespace ALRALOR.Game
{
    public enum SkyLoadStatus
    {
        Pending,
        Succeeded,
        Failed,
    }

    public enum SkyLoadState
    {
        NotLoaded,
        Loading,
        Ready,
        Failed,
    }

    public interface ISkyLoadOperation
    {
        SkyLoadStatus Status { get; }
        string Error { get; }
        void Update();
        Material TakeMaterial();
        string TakeObjectsText();
        BraraRoBundleContent TakeBraraRoContent();
        void Abort();
    }

    public interface ISkyBundleLoader
    {
        ISkyLoadOperation Load(string fileName);
        ISkyLoadOperation Prefetch(string fileName);
        void Release(string fileName, Material material);
        void ReleaseAll();
    }
}
