/*
 * Describes one token change inside a document patch, with the same value kinds as Token but
 * shorter property names.
 */
namespace Cyriren.SearchEngine.Api;

using System;

public class TokenPatch
{
    public string Name { get; set; } = string.Empty;
    public long ValueId { get; set; }
    /// <summary>
    /// Required, so every initializer must supply it; it has no empty default.
    /// </summary>
    public required Guid[] Holders { get; set; }
    public Guid? Guid { get; set; }
    public long? Number { get; set; }
    public DateTime? DateTime { get; set; }
    public decimal? Decimal { get; set; }
    public string? String { get; set; }
    public string? Text { get; set; }
    public Term[]? Terms { get; set; }
}
