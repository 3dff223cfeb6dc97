/*
 * Chooses which ends of a range are inclusive: both, neither, or only one.
 */
namespace Cyriren.SearchEngine
{
    public enum RangeLimitsInclusion
    {
        Included,
        Excluded,
        LeftIncludedRightExcluded,
        LeftExcludedRightIncluded
    }
}
