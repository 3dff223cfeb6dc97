/*
 * Asks for an index's state, with FullState defaulting to false.
 */
namespace Cyriren.SearchEngine.Api;

public class GetIndexStateRequest
{
    public string IndexName { get; set; } = string.Empty;
    public bool FullState { get; set; } = false;
}
