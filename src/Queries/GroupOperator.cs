/*
 * Chooses whether the children of a group query combine with And or Or.
 */
namespace Cyriren.SearchEngine.Queries
{
    public enum GroupOperator
    {
        And,
        Or
    }
}
