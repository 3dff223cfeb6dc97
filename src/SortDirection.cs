/*
 * Ascending or descending order, used for token sorting and default sort direction.
 */
namespace Cyriren.SearchEngine
{
    public enum SortDirection
    {
        Ascending,
        Descending,
    }
}
