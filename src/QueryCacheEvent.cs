/*
 * Immutable query-cache event record; ordinal, holder count and duration stay null unless
 * supplied.
 */
namespace Cyriren.SearchEngine;

public sealed record QueryCacheEvent(
    DateTimeOffset Time,
    string IndexName,
    QueryCacheEventKind Kind,
    int? QueryOrdinal = null,
    int? HolderCount = null,
    double? DurationMilliseconds = null);
