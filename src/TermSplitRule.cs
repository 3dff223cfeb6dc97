/*
 * Rules for splitting text into terms, from Auto to Solid.
 */
namespace Cyriren.SearchEngine
{
    public enum TermSplitRule
    {
        Auto,
        SpacesAndPunctuation,
        Spaces,
        Solid,
    }
}
