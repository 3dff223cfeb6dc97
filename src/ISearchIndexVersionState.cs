/*
 * Counters for one index version: documents, tokens, token entries and queued documents, with
 * per-token counts under Tokens.
 */
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
    public interface ISearchIndexVersionState
    {
        int VersionNumber { get; }
        int TotalDocuments { get; }
        int TotalTokens { get; }
        int TotalTokenEntries { get; }
        int DocumentsInProcessingQueue { get; }
        IReadOnlyList<ITokenDefinitionState> Tokens { get; }
    }
}
