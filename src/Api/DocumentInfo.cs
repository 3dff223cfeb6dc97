/*
 * A document as the engine returns it, with its tokens and last update time.
 */
namespace Cyriren.SearchEngine.Api;

public class DocumentInfo
{
    public Guid Id { get; set; }
    public int? SourceOrder { get; set; }
    public DateTime LastUpdateTime { get; set; }
    public TokenInfo[] Tokens { get; set; } = [];
}
