/*
 * Extension methods for token definition builders, each returning the builder it was given so
 * calls can be chained. Each helper has one overload for the concrete builder and one for the
 * interface. The enum helpers pass every declared value of T to KnownValues. The bool helpers call
 * String with a two-way lambda.
 */
namespace Cyriren.SearchEngine;

public static class BuidersExtentionMethods
{
	public static TokenDefinitionBuilder<T, DOCUMENT, PARENT> IndexAllValuesAsKnown<T, DOCUMENT, PARENT>(
		this TokenDefinitionBuilder<T, DOCUMENT, PARENT> self
	)
		where T : struct, Enum
	{
		// Enum.GetValues yields one entry per named constant, so names sharing a value produce
		// repeated values in the array passed to KnownValues.
		var allValues = Enum.GetValues(typeof(T)).OfType<T>().ToArray();
		self.KnownValues(allValues);
		return self;
	}

	public static ITokenDefinitionBuilder<T, DOCUMENT> IndexAllValuesAsKnown<T, DOCUMENT>(
		this ITokenDefinitionBuilder<T, DOCUMENT> self
	)
		where T : struct, Enum
	{
		var allValues = Enum.GetValues(typeof(T)).OfType<T>().ToArray();
		self.KnownValues(allValues);
		return self;
	}
	
	public static TokenDefinitionBuilder<bool, DOCUMENT, PARENT> StringIfTrue<DOCUMENT, PARENT>(
		this TokenDefinitionBuilder<bool, DOCUMENT, PARENT> self,
		string trueString
	)
	{
		// The other branch's text is captured from the current string delegate at this moment, so
		// any earlier String setup must come first; with no delegate it is null, and a builder not
		// implementing ITokenDefinitionBuilderSupport<bool> makes the cast throw
		// InvalidCastException.
		string falseString = ((ITokenDefinitionBuilderSupport<bool>)self).GetStringValueDelagate?.Invoke(false);
		self.String( x => x ? trueString : falseString, false);
		return self;
	}

	public static TokenDefinitionBuilder<bool, DOCUMENT, PARENT> StringIfFalse<DOCUMENT, PARENT>(
		this TokenDefinitionBuilder<bool, DOCUMENT, PARENT> self,
		string falseString
	)
	{
		// Mirror of StringIfTrue: the true text is taken from the current delegate, or is null
		// when there is none.
		string trueString = ((ITokenDefinitionBuilderSupport<bool>)self).GetStringValueDelagate?.Invoke(true);
		self.String( x => x ? trueString : falseString, false);
		return self;
	}
	
	public static ITokenDefinitionBuilder<bool, DOCUMENT>  StringIfTrue<DOCUMENT>(
		this ITokenDefinitionBuilder<bool, DOCUMENT> self,
		string trueString
	)
	{
		string falseString = ((ITokenDefinitionBuilderSupport<bool>)self).GetStringValueDelagate?.Invoke(false);
		self.String( x => x ? trueString : falseString, false);
		return self;
	}

	public static ITokenDefinitionBuilder<bool, DOCUMENT>  StringIfFalse<DOCUMENT>(
		this ITokenDefinitionBuilder<bool, DOCUMENT> self,
		string falseString
	)
	{
		string trueString = ((ITokenDefinitionBuilderSupport<bool>)self).GetStringValueDelagate?.Invoke(true);
		self.String( x => x ? trueString : falseString, false);
		return self;
	}
}
