/*
 * Adds two helpers to any IDictionary: one looks a key up and creates and stores a value on a
 * miss, the other removes a key if it is present.
 */
namespace Cyriren.SearchEngine;

internal static class DictionaryExtensionMethods
{
    public static VALUE GetOrAdd<KEY, VALUE>(this IDictionary<KEY, VALUE> dictionary, KEY key, Func<KEY, VALUE> factory)
    {
        if (!dictionary.TryGetValue(key, out VALUE result))
        {
            // The factory runs only on a miss and receives the key; if it throws, nothing is added
            // to the dictionary.
            result = factory(key);
            dictionary.Add(key, result);
        }

        return result;
    }
    public static bool TryRemove<KEY, VALUE>(this IDictionary<KEY, VALUE> dictionary, KEY key)
    {
        // Returns true only when the key existed before removal, and false without touching the
        // dictionary otherwise.
        if (dictionary.ContainsKey(key))
        {
            dictionary.Remove(key);
            return true;
        }
        else
        {
            return false;
        }
    }
}
