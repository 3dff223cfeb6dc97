namespace Cyriren.SearchEngine.Api;

public class Document
{
    public Guid Id { get; set; }
    public Guid[] Holders { get; set; } = [];
    public Token[] Tokens { get; set; } = [];
    /// <summary>
    /// Set only when a document is copied from another engine, so it keeps its order and time there.
    /// </summary>
    public int? SourceOrder { get; set; }
    public DateTime? SourceCreationTime { get; set; }
}
