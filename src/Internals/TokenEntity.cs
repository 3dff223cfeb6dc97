/*
 * Holds one named token value in several typed slots, with holders and optional terms. It also
 * computes number lexemes and a content checksum.
 */
using System.Text.Json.Serialization;

namespace Cyriren.SearchEngine.Internals;

internal class TokenEntity
{
    public string Name { get; set; } = string.Empty;

    public long ValueId { get; set; }

    public Guid[] Holders { get; set; } = [];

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
    /// Terms are hashed element by element, in order. Name, ValueId and Holders are not part of the
    /// checksum. HashCode is seeded per process, so the value is only comparable within one run.
    /// </summary>
    public int Checksum
    {
        get
        {
            var hc = new HashCode();
            if (Terms is { Length: > 0 })
            {
                for (var i = 0; i < Terms.Length; i++)
                    hc.Add(Terms[i]);
            }
            return HashCode.Combine(Guid, Int, DateTime, Money, String, Text, hc.ToHashCode());
        }
    }

    public override string ToString()
    {
        return $"Token '{Name}', ValueId: '{ValueId}'";
    }

}
