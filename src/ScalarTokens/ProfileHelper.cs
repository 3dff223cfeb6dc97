namespace Cyriren.SearchEngine.ScalarTokens;

internal static class ProfileHelper
{
    /// <summary>
    /// Adds the public holder, drops repeats and orders the holders, so one set of holders always
    /// gives one profile; a profile of the public holder alone is the shared public array.
    /// </summary>
    internal static Guid[] Normalize(Guid[]? holders)
    {
        Guid[] profile = [.. (holders ?? []).Append(SearchEngine.PublicHolder).Distinct().Order()];
        return profile.Length == 1 ? SearchEngine.PublicHolderArray : profile;
    }
}
