/*
 * Specializes the in-memory engine by passing fixed flags true and false to its base.
 */
using Cyriren.SearchEngine.InMemory;

namespace Cyriren.SearchEngine.PublicInMemory
{
    internal sealed class PublicInMemorySearchEngine : InMemorySearchEngine
    {
        public PublicInMemorySearchEngine() : base(true, false)
        {
        }
    }
}
