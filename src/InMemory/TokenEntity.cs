namespace Cyriren.SearchEngine.InMemory;

internal class TokenEntity
{
    /// <summary>
    /// Shared by all instances, like the definition ids; a token copied from another engine keeps
    /// the id it had there.
    /// </summary>
    private static int _idCounter;

    public TokenEntity(int? id)
    {
        Id = id ?? Interlocked.Increment(ref _idCounter);
    }

    public int Id { get; }
    public long ValueId { get; init; }
    public required TokenDefinitionEntity Definition { get; init; }
    public Guid? GuidValue { get; init; }
    public long? NumberValue { get; init; }
    public DateTime? DateTimeValue { get; init; }
    public decimal? DecimalValue { get; init; }
    public string? StringValue { get; init; }

    /// <summary>
    /// Documents per holder that hold this token.
    /// </summary>
    public TokenDocumentMap HolderDocumentMap { get; } = new();

    /// <summary>
    /// Public-only mode: the documents holding this token, null when none does.
    /// </summary>
    public IReadOnlyCollection<int>? PublicDocuments { get; set; }

    /// <summary>
    /// Null values sort first; a field with no value of its own orders by value id.
    /// </summary>
    public int CompareTo(TokenEntity other, TokenSortField field) => field switch
    {
        TokenSortField.Id => Id.CompareTo(other.Id),
        TokenSortField.StringValue => string.Compare(StringValue, other.StringValue, StringComparison.OrdinalIgnoreCase),
        TokenSortField.NumberValue => Nullable.Compare(NumberValue, other.NumberValue),
        TokenSortField.DecimalValue => Nullable.Compare(DecimalValue, other.DecimalValue),
        TokenSortField.DateTimeValue => Nullable.Compare(DateTimeValue, other.DateTimeValue),
        _ => ValueId.CompareTo(other.ValueId)
    };
}
