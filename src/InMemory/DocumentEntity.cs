namespace Cyriren.SearchEngine.InMemory;

internal class DocumentEntity
{
    /// <summary>Internal holder id that stands for the public holder.</summary>
    public static readonly int PublicHolderId = 1;

    public int Id { get; init; }

    public Guid DocumentId { get; init; }

    /// <summary>
    /// Collections are created on first access so documents that never use them allocate nothing.
    /// </summary>
    private HashSet<int>? _holders;
    /// <summary>
    /// The set of distinct holders.
    /// </summary>
    public HashSet<int> Holders => _holders ??= new();

    private HoldersToEntityMap? _holderTokenMap;
    /// <summary>
    /// Token ids per holder; the public holder id holds the public tokens.
    /// </summary>
    public HoldersToEntityMap HolderTokenMap => _holderTokenMap ??= new();

    private Dictionary<int, int[]>? _tokenHolders;
    public Dictionary<int, int[]> TokenHolders => _tokenHolders ??= new();

    public ulong[]? PublicExplicitTokens;
    public int PublicTokenSlotsUsed;

    public int[] PublicTokenIds = [];
    public int PublicTokenFreeHead = -1;

    public DateTime CreationDate { get; internal init; }
}
