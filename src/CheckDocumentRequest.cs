/*
 * Pairs a document object with the query to test it against.
 */
namespace Cyriren.SearchEngine
{
    public class CheckDocumentRequest
    {
        public object Document { get; set; }
        public Query Query { get; set; }
    }
}
