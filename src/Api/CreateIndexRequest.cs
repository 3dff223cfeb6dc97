/*
 * Requests and empty responses for creating an index with its token names and for dropping an
 * index by name.
 */
namespace Cyriren.SearchEngine.Api;

public class CreateIndexRequest
{
    public string IndexName { get; set; } = string.Empty;
    public string[] TokenNames { get; set; } = [];
}

public class CreateIndexResponse
{
}

public class DropIndexRequest
{
    public string IndexName { get; set; } = string.Empty;
}

public class DropIndexResponse
{
}
