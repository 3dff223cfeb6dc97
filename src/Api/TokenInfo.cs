/*
 * Token data returned by lookups: its id, name, value id, one nullable slot per value kind, and a
 * statistics count.
 */
namespace Cyriren.SearchEngine.Api;

using System;

public class TokenInfo
{
    public long Id { get; set; }
    public string TokenName { get; set; } = string.Empty;
    public long ValueId { get; set; }
    public Guid? GuidValue { get; set; } = default;
    public long? NumberValue { get; set; } = default;
    public DateTime? DateTimeValue { get; set; } = default;
    public decimal? DecimalValue { get; set; } = default;
    public string? StringValue { get; set; } = default;
    public string? TextValue { get; set; } = default;
    /// <summary>
    /// These are plain strings, unlike Token, whose terms are Term values that carry split rules.
    /// </summary>
    public string[]? Terms { get; set; } = default;
    /// <summary>
    /// Stays zero unless it is filled in.
    /// </summary>
    public int Statistics { get; set; } = default;
}
