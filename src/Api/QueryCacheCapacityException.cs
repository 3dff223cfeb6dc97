/*
 * Thrown when a query cache snapshot exceeds its memory budget; the message is fixed.
 */
namespace Cyriren.SearchEngine.Api;

using System;

public sealed class QueryCacheCapacityException : Exception
{
    public QueryCacheCapacityException()
        : base("Query cache snapshot exceeds its memory budget.")
    {
    }
}
