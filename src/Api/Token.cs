/*
 * A named value tied to holders, with one nullable slot per value kind and optional split terms.
 */
namespace Cyriren.SearchEngine.Api;

using System;

public class Token
{
    public string TokenName { get; set; } = string.Empty;
    /// <summary>
    /// Pair this with TokenName when matching tokens, since both appear on TokenInfo and TokenPatch
    /// as well.
    /// </summary>
    public long ValueId { get; set; }
    public Guid[] Holders { get; set; } = [];
    public Guid? GuidValue { get; set; } = default;
    public long? NumberValue { get; set; } = default;
    public DateTime? DateTimeValue { get; set; } = default;
    public decimal? DecimalValue { get; set; } = default;
    public string? StringValue { get; set; } = default;
    public string? TextValue { get; set; } = default;
    public Term[]? Terms { get; set; } = default;
    /// <summary>
    /// Internal, so code outside this assembly can neither set nor read it.
    /// </summary>
    internal int? SourceTokenId { get; set; }
}
