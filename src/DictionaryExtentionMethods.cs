/*
 * Dictionary helpers for get-or-create, lookups with a fallback that tolerate a null key, and
 * removal that reports whether the key was present.
 */
namespace Cyriren.SearchEngine;

internal static class DictionaryExtentionMethods
{
	public static VALUE GetOrAdd<KEY, VALUE>(this IDictionary<KEY, VALUE> dictionary, KEY key, Func<KEY, VALUE> factory)
	{
		// The factory runs only on a miss, and its result is stored, so later calls with the same
		// key return the stored value without calling the factory again.
		if ( dictionary.TryGetValue(key, out VALUE value) == false )
		{
			value = factory(key);
			dictionary.Add(key, value);
		}
		
		return value;
	}
	
	public static VALUE GetOrDefault<KEY, VALUE>(this IDictionary<KEY, VALUE> dictionary, KEY key, VALUE defaultValue = default)
	{
		// A null key returns the fallback before any lookup, so TryGetValue is never reached with
		// null.
		if ( key == null )
		{
			return defaultValue;
		}
		
		if ( dictionary.TryGetValue(key, out VALUE value) )
		{
			return value;
		}
		
		return defaultValue;
	}
	
	public static VALUE GetOrDefault<KEY, VALUE>(this IDictionary<KEY, VALUE> dictionary, KEY key, Func<KEY,VALUE> getDefaultValue)
	{
		if ( key == null )
		{
			// The fallback factory is still called here and receives the null key.
			return getDefaultValue(key);
		}
		
		if ( dictionary.TryGetValue(key, out VALUE value) )
		{
			return value;
		}
		
		return getDefaultValue(key);
	}

	/// <summary>
	/// Returns false and changes nothing when the key is absent.
	/// </summary>
	public static bool TryRemove<KEY, VALUE>(this IDictionary<KEY, VALUE> dictionary, KEY key)
	{
		if ( dictionary.ContainsKey(key) )
		{
			dictionary.Remove(key);
			return true;
		}
		
		return false;
	}
	
}
