/*
 * Names the index to maintain and carries options, defaulting to a fresh MaintainOptions.
 */
namespace Cyriren.SearchEngine.Api;

public sealed record MaintainRequest
{
    public string IndexName { get; init; } = "";
    public MaintainOptions Options { get; init; } = new();
}
