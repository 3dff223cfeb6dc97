/*
 * A named query variable with a display name; Resolve produces its Query.
 */
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine
{
    public interface IVariableDefinition
    {
        string Name { get; }
        string DisplayName { get; }

        Query Resolve();
    }
}
