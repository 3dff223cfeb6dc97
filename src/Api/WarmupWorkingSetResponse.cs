using System.Text.Json.Serialization;

namespace Cyriren.SearchEngine.Api
{
    /// <summary>
    /// Public result of a bounded C3 working-set warmup request.
    /// Public C3 working-set warmup availability and residency summary.
    /// </summary>
    public sealed record WarmupWorkingSetResponse(
        bool Supported = false,
        int SelectedDocuments = 0,
        int DocumentsWarmed = 0,
        long PostingBlocksVisited = 0,
        long AccessBlocksVisited = 0,
        long AdmittedBytes = 0,
        long CacheBytes = 0,
        long CacheCeilingBytes = 0,
        bool AccessBudgetReached = false,
        bool DataBudgetReached = false,
        int SkippedDocuments = 0,
        int DemandDocumentsSelected = 0,
        int RecentDocumentsSelected = 0);
}
