/*
 * Outcomes and reasons that the query cache reports, from hits and builds to rejections, limits
 * and invalidations.
 */
namespace Cyriren.SearchEngine
{
    public enum QueryCacheEventKind
    {
        /// <summary>
        /// Only WarmHit is pinned to zero; the rest number on in declaration order, so inserting a
        /// member shifts the values of all later ones.
        /// </summary>
        WarmHit = 0,
        BuildThenHit,
        Incompatible,
        OperationOptionsNotCacheable,
        UnsafeQuery,
        UnsafeOptions,
        DifferentIndex,
        Disabled,
        NoCoveringQuery,
        LoadNotCovered,
        RetryDeferred,
        BuildStarted,
        BuildSucceeded,
        Busy,
        DocumentLimit,
        MemoryLimit,
        IncompleteSnapshot,
        SourceChanged,
        BuildTimeout,
        BuildError,
        Expired,
        Capacity,
        Reset,
        Invalidated,
        EmptyRequest
    }
}
