/*
 * Describes a change to a token: its typed value slots, its holder changes and a checksum supplied
 * from outside.
 */
using System.Text.Json.Serialization;

namespace Cyriren.SearchEngine.Internals;

internal class TokenPatch
{
    public static readonly TokenPatch Empty = new();

    public string Name { get; set; } = string.Empty;

    public long ValueId { get; set; }

    /// <summary>
    /// Unlike TokenEntity, each holder array here may be null.
    /// </summary>
    public Guid[]? Holders { get; set; }

    public Guid[]? AddedHolders { get; set; }
    public Guid[]? RemovedHolders { get; set; }

    public Guid? Guid { get; set; }

    public long? Int { get; set; }

    public DateTime? DateTime { get; set; }

    public decimal? Money { get; set; }

    public string? String { get; set; }

    public string? Text { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? NumberSearchLexemes => Text is not null ? DocumentNumberSearch.Extract(Text, 33554432L) : null;
    public string[]? Terms { get; set; }

    /// <summary>
    /// A stored value here, not derived from the fields.
    /// </summary>
    public int Checksum { get; set; }
}
