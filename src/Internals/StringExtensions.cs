/*
 * Cuts a string to at most maxLength characters, or returns it unchanged.
 */
namespace Cyriren.SearchEngine.Internals;

internal static class StringExtensions
{
    public static string Truncate(this string str, int maxLength)
    {
        if (str.Length > maxLength)
        {
            return str.Substring(0, maxLength);
        }
        return str;
    }
}
