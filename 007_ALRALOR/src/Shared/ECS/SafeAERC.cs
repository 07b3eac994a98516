/*
 * Implements Entitas's reference-count interface as a bare counter: Retain adds one, Release
 * subtracts one, and the owner argument is ignored.
 */
using Entitas;

namespace ALRALOR.Shared.ECS
{
    public class SafeAERC : IAERC
    {
        private int _refCount;
        public int retainCount => _refCount;

        public static SafeAERC Create() => new();
        public void Retain(object owner) => _refCount++;
        public void Release(object owner)
        {
            _refCount--;
            _ = _refCount;
        }
    }
}
