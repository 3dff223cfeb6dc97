namespace Cyriren.SearchEngine.Api
{
    /// <summary>
    /// Optional contract implemented by endpoints that can expose a durable
    /// or locally ordered mutation revision around profile snapshots.
    /// </summary>
    public interface IQueryCacheSource
    {
        /// <summary>
        /// When false, the revision should not be used to check cache freshness.
        /// </summary>
        bool SupportsQueryCacheSnapshots { get; }

        /// <summary>
        /// Revision of mutations, compared around profile snapshots to detect changes.
        /// </summary>
        long QueryCacheRevision { get; }
    }
}
