/*
 * Adds lookup and removal helpers to any IDictionary, so callers can fetch a value, create it on
 * first use, fall back to a default, or remove a key and learn whether it was there. Each method
 * works only through TryGetValue, ContainsKey, Add and Remove on the given dictionary and keeps no
 * state between calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
    internal static class ExtentionMethods
    {
        public static VALUE GetOrAdd<KEY, VALUE>(this IDictionary<KEY, VALUE> dictionary, KEY key, Func<KEY, VALUE> factory)
        {
            if (!dictionary.TryGetValue(key, out VALUE r))
            {
                // The factory runs only when the key is missing, and its result is stored before
                // it is returned, so later calls for the same key get the stored value.
                r = factory(key);
                dictionary.Add(key, r);
            }

            return r;
        }

        public static VALUE GetOrDefault<KEY, VALUE>(this IDictionary<KEY, VALUE> dictionary, KEY key)
        {
            if (key == null) return default(VALUE);
            if (dictionary.TryGetValue(key, out VALUE r)) return r;
            return default(VALUE);
        }

        public static VALUE GetOrDefault<KEY, VALUE>(this IDictionary<KEY, VALUE> dictionary, KEY key, VALUE defaultValue)
        {
            if (key == null) return defaultValue;
            if (dictionary.TryGetValue(key, out VALUE r)) return r;

            return defaultValue;

        }
        public static VALUE GetOrDefault<KEY, VALUE>(this IDictionary<KEY, VALUE> dictionary, KEY key, Func<KEY, VALUE> getDefaultValue)
        {
            // A null key skips the lookup but still calls getDefaultValue, passing it null.
            if (key == null) return getDefaultValue(key);
            if (dictionary.TryGetValue(key, out VALUE r)) return r;
            return getDefaultValue(key);

        }

        public static bool TryRemove<KEY, VALUE>(this IDictionary<KEY, VALUE> dictionary, KEY key)
        {
            if (dictionary.ContainsKey(key))
            {
                dictionary.Remove(key);
                return true;
            }

            return false;
        }
    }
}
