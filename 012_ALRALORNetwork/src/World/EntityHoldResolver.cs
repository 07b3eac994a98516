
namespace ALRALOR.Network.World
{
    /// <summary>
    /// 0.17.3 / bd U2-cfk: чистое решение hold для удержания сущности: свежее состояние,
    /// кешированное состояние или отложить. См. <see cref="EntityHoldAction"/>.
    /// </summary>
    public static class EntityHoldResolver
    {
        /// <summary>
        /// Fresh state always wins over cached state; with neither, presentation is deferred.
        /// </summary>
        public static EntityHoldAction Resolve(bool hasFreshState, bool hasCachedState)
        {
            if (hasFreshState)
                return EntityHoldAction.PresentWithFresh;
            return hasCachedState ? EntityHoldAction.PresentWithCached : EntityHoldAction.Defer;
        }
    }
}
