/*
 * Index state that adds a list of existing version states to the counters of a single version.
 */
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
    public interface ISearchIndexState : ISearchIndexVersionState
    {
        IReadOnlyList<ISearchIndexVersionState> ExistingVersions { get; }
    }
}
