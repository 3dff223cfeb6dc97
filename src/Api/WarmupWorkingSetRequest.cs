/*
 * Settings for warming an index's working set, which by default is 100,000 items in batches of
 * 128.
 */
namespace Cyriren.SearchEngine.Api;

public sealed class WarmupWorkingSetRequest
{
    public string IndexName { get; set; } = "";
    public int Count { get; set; } = 100_000;
    public int BatchSize { get; set; } = 128;
    /// <summary>
    /// The budget and demand values are percentages, with defaults of 70, 20 and 75.
    /// </summary>
    public int CacheBudgetPercent { get; set; } = 70;
    public int AccessBudgetPercent { get; set; } = 20;
    public int DemandPercent { get; set; } = 75;
}
