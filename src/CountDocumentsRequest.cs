/*
 * Holds the filter query that selects which documents are counted.
 */
namespace Cyriren.SearchEngine
{
    public class CountDocumentsRequest
    {
        public Query FilterQuery { get; set; }
    }
}
