/*
 * Holds the version number and an optional timeout passed to ISearchIndex.Drop.
 */
namespace Cyriren.SearchEngine;

public class DropRequest
{
    public int VersionNumber { get; set; }
    public TimeSpan? Timeout { get; set; }
}
