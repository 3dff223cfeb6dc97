/*
 * Carries documents and options for ISearchIndex.PutDocuments; collections default to empty
 * arrays, and the progress callback defaults to null.
 */
namespace Cyriren.SearchEngine;

public class PutDocumentsRequest
{
    public IReadOnlyList<object> Documents { get; set; } = Array.Empty<object>();
    public bool Immediately { get; set; } = false;
    public IReadOnlyList<string> Tokens { get; set; } = Array.Empty<string>();
    public int BlockSize { get; set; }

    public Action<double> ProgressCallback { get; set; } = null;
}
