namespace Cyriren.SearchEngine.Api;

/// <summary>
/// Knobs for a background maintenance pass.
/// </summary>
public sealed record MaintainOptions
{
    public bool CompactUnusedTokens { get; init; } = true;

    public bool RepackDocumentIds { get; init; } = false;

    /// <summary>
    /// Upper bound on flush passes in one maintenance run; defaults to 128.
    /// </summary>
    public int MaxFlushPasses { get; init; } = 128;

    /// <summary>
    /// Optional sink for progress messages; null means no reporting.
    /// </summary>
    public Action<string>? Progress { get; init; }
}
