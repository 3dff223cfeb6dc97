/*
 * Configures a token over values of type T taken from a DOCUMENT, then produces the definition
 * that turns documents into tokens. The constructor fills default extractors for string, number,
 * decimal, date and Guid according to T, and the fluent methods replace them and add terms,
 * sorting, known values and variables. BuildTokenDefinition settles the main value type and
 * returns a definition whose delegates read this builder's fields when they run, so later builder
 * calls still change how tokens are built. With one value per document it yields one token; with
 * several, equal values are merged so each distinct value yields one token carrying the union of
 * its holders.
 */
using Cyriren.SearchEngine.Internals;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;

namespace Cyriren.SearchEngine;

public class TokenDefinitionBuilder<T, DOCUMENT, PARENT> : TokenDefinitionBuilder<DOCUMENT, PARENT>, ITokenDefinitionBuilder<T, DOCUMENT>, ITokenDefinitionBuilderSupport<T>
{
	/// <summary>
	/// Handed to the built definition as this same list instance, so variables added after building
	/// also reach it.
	/// </summary>
	private readonly List<IVariableDefinition> _variables = new List<IVariableDefinition>();
	/// <summary>
	/// Only one of these two is set, depending on which constructor ran; token building checks the
	/// single-value one first.
	/// </summary>
	private readonly Func<DOCUMENT, IEnumerable<ValueWithHolders<T>>> _getValuesDelegate;
	private readonly Func<DOCUMENT, ValueWithHolders<T>> _getValueDelegate;

	private Func<T, string> _getStringValueDelegate;
	/// <summary>
	/// Exposes the current string extractor, including any null substitute set through String.
	/// </summary>
	Func<T, string> ITokenDefinitionBuilderSupport<T>.GetStringValueDelagate => _getStringValueDelegate;

	private Func<T, long?> _getNumberValueDelegate;
	private Func<T, decimal?> _getDecimalValueDelegate;
	private Func<T, DateTime?> _getDateTimeValueDelegate;
	private Func<T, Guid?> _getGuidValueDelegate;

	private Func<T, TermsList> _getTermsDelegate;
	private readonly Func<T, TermsList> _getDefaultTermsDelegate;
	private string _displayName;
	private TokenSortField _sortingField;
	private SortDirection _sortDirection;
	private bool _indexDefaultTerms;
	private bool _indexNullValue;

	/// <summary>
	/// Null means no known values were given, and the built definition then reports null known
	/// tokens.
	/// </summary>
	private ValueWithHolders<T>[] _knownValues;

	/// <summary>
	/// Main value type implied by T alone, or null when T is none of the recognised types.
	/// </summary>
	private readonly ValueType? _defaultValueType;

	/// <summary>
	/// Set only by an extractor call with mainValue true; it wins over the type implied by T.
	/// </summary>
	private ValueType? _mainValueType;


	/// <summary>
	/// Variable whose query is built anew on each Resolve call; a null delegate resolves to null.
	/// </summary>
	private class VariableDefinition : IVariableDefinition
	{
		public string DisplayName { get; set; }
		public string Name { get; set; } = string.Empty;
		public Func<Query> ResolveDelegate { get; set; } = () => null;

		public Query Resolve()
		{
			return ResolveDelegate?.Invoke();
		}
	}

	/// <summary>
	/// Plugs this builder's closures into the abstract base. Its MainValueType and Variables hide
	/// the base members, and the base reaches them through GetMainValueType and GetVariables.
	/// </summary>
	private class TokenDefinition : TokenDefinition<DOCUMENT>
	{
		public Func<DOCUMENT, IList<IToken>> BuildTokensDelegate { get; set; }
		public Func<IList<IToken>> GetKnownTokensDelegate { get; set; }
		public List<IVariableDefinition> Variables { get; set; }

		public ValueType MainValueType { get; set; }

		public TokenDefinition(string name)
			: base(name)
		{
		}

		internal override ValueType GetMainValueType()
		{
			return MainValueType;
		}

		internal override IList<IToken> BuildTokens(DOCUMENT model)
		{
			// A missing delegate or a null result gives an empty list.
			return BuildTokensDelegate?.Invoke(model) ?? new List<IToken>();
		}

		internal override IList<IToken> GetKnownTokens()
		{
			// Unlike BuildTokens, null stays null here, meaning no known values.
			return GetKnownTokensDelegate?.Invoke();
		}

		internal override IList<IVariableDefinition> GetVariables()
		{
			return Variables;
		}
	}

	private TokenDefinitionBuilder(string name, PARENT parent)
		: base(name, parent)
	{
		// Defaults depend only on T. For a T with no matching default the extractor stays null, so
		// it does not count when BuildValueType infers the type.
		_getDateTimeValueDelegate = BuildDefaultGetDateTimeDelegate();
		_getNumberValueDelegate = BuildDefaultGetNumberDelegate();
		_getGuidValueDelegate = BuildDefaultGetGuidDelegate();
		_getDecimalValueDelegate = BuildDefaultGetDecimalDelegate();
		_getStringValueDelegate = BuildDefaultGetStringDelegate();

		_getDefaultTermsDelegate = BuildGetDefaultTermsDelegate();

		_defaultValueType = BuildDefaultValueType();
	}

	/// <summary>
	/// Keeps the per-document sequence; the holders of equal items are merged when tokens are
	/// built.
	/// </summary>
	internal TokenDefinitionBuilder(string name, Func<DOCUMENT, IEnumerable<ValueWithHolders<T>>> getValuesDelegate, PARENT parent)
		: this(name, parent)
	{
		_getValuesDelegate = getValuesDelegate;
	}

	internal TokenDefinitionBuilder(string name, Func<DOCUMENT, ValueWithHolders<T>> getValueDelegate, PARENT parent)
		: this(name, parent)
	{
		_getValueDelegate = getValueDelegate;
	}

	/// <summary>
	/// Plain values are converted to ValueWithHolders&lt;T&gt; and handed to the matching
	/// holder-aware constructor.
	/// </summary>
	internal TokenDefinitionBuilder(string name, Func<DOCUMENT, IEnumerable<T>> getValuesDelegate, PARENT parent)
		: this(name, doc => getValuesDelegate(doc).Select(x => (ValueWithHolders<T>)x), parent)
	{
	}

	internal TokenDefinitionBuilder(string name, Func<DOCUMENT, T> getValueDelegate, PARENT parent)
		: this(name, doc => (ValueWithHolders<T>)getValueDelegate(doc), parent)
	{
	}



	/// <summary>
	/// Type, display name, sorting and the variables list are fixed now, while the token delegates
	/// below keep reading the builder's fields on every call.
	/// </summary>
	internal override TokenDefinition<DOCUMENT> BuildTokenDefinition()
	{
		// An explicit mainValue wins, then the type implied by T, and only then inference from
		// which extractors are set. For T of char the second step gives null, so inference picks
		// String from the default char extractor, provided no other extractor was added.
		ValueType valueType = (_mainValueType ?? _defaultValueType) ?? BuildValueType();

		var tokenDefinition = new TokenDefinition(Name)
		{
			BuildTokensDelegate = document =>
			{
				// One value per document gives at most one token.
				if (_getValueDelegate != null)
				{
					var valueWithHolders = _getValueDelegate(document);
					// A null value yields no token unless IndexNullValue was called.
					if (valueWithHolders.Value == null && !_indexNullValue)
					{
						return new List<IToken>();
					}
					// Custom terms come first and default terms are appended after them; either
					// list is used alone when the other is null.
					TermsList terms = _getTermsDelegate?.Invoke(valueWithHolders.Value);
					if (_indexDefaultTerms)
					{
						TermsList defaultTerms = _getDefaultTermsDelegate?.Invoke(valueWithHolders.Value);
						if (terms == null)
						{
							terms = defaultTerms;
						}
						else if (defaultTerms != null)
						{
							var allTerms = new List<Term>(terms);
							allTerms.AddRange(defaultTerms);
							terms = allTerms;
						}
					}
					return new List<IToken>
					{
						new Token(Name, valueType)
						{
							// The string value is cut to SearchEngine.MaxStringValueLength.
							Holders = valueWithHolders.Holders,
							StringValue = _getStringValueDelegate?.Invoke(valueWithHolders.Value)?.Truncate(SearchEngine.MaxStringValueLength),
							NumberValue = _getNumberValueDelegate?.Invoke(valueWithHolders.Value),
							DateTimeValue = _getDateTimeValueDelegate?.Invoke(valueWithHolders.Value),
							DecimalValue = _getDecimalValueDelegate?.Invoke(valueWithHolders.Value),
							GuidValue = _getGuidValueDelegate?.Invoke(valueWithHolders.Value),
							Terms = terms
						}
					};
				}

				// Several values per document: equal values are merged into one token whose
				// holders are the union of the holders of all matching items.
				var tokens = new List<IToken>();
				HashSet<Guid> nullValueHolders = null;
				bool hasNullValue = false;
				var valueHolders = new Dictionary<T, HashSet<Guid>>();
				foreach (var item in _getValuesDelegate(document))
				{
					if (item.Value == null)
					{
						if (_indexNullValue)
						{
							hasNullValue = true;
							// As for other values, holders of all null items are merged.
							if (nullValueHolders == null)
							{
								// While no holders have been seen the set stays null, so the first
								// null item that has holders creates it and later ones add to it.
								nullValueHolders = item.Holders == null ? null : new HashSet<Guid>(item.Holders);
							}
							else if (item.Holders != null)
							{
								nullValueHolders.UnionWith(item.Holders);
							}
						}
					}
					else
					{
						// The lookup gives null for a value not seen yet or seen only without
						// holders; in both cases the item's holders start a new set, and otherwise
						// they are added to the existing one.
						var holders = valueHolders.GetOrAdd(item.Value, x => null);
						if (holders == null)
						{
							valueHolders[item.Value] = item.Holders == null ? null : new HashSet<Guid>(item.Holders);
						}
						else if (item.Holders != null)
						{
							foreach (var holder in item.Holders)
							{
								holders.Add(holder);
							}
						}
					}
				}
				// Each distinct non-null value becomes one token, with default terms appended as
				// in the single-value path.
				foreach (var pair in valueHolders)
				{
					T value = pair.Key;
					TermsList terms = _getTermsDelegate?.Invoke(value);
					if (_indexDefaultTerms)
					{
						TermsList defaultTerms = _getDefaultTermsDelegate?.Invoke(value);
						if (terms == null)
						{
							terms = defaultTerms;
						}
						else if (defaultTerms != null)
						{
							var allTerms = new List<Term>(terms);
							allTerms.AddRange(defaultTerms);
							terms = allTerms;
						}
					}
					tokens.Add(new Token(Name, valueType)
					{
						Holders = (HoldersList)pair.Value,
						StringValue = _getStringValueDelegate?.Invoke(value),
						NumberValue = _getNumberValueDelegate?.Invoke(value),
						DateTimeValue = _getDateTimeValueDelegate?.Invoke(value),
						DecimalValue = _getDecimalValueDelegate?.Invoke(value),
						GuidValue = _getGuidValueDelegate?.Invoke(value),
						Terms = terms
					});
				}
				// All null items share one token, added after the others. Its terms come only from
				// the custom terms delegate, with no default terms.
				if (hasNullValue)
				{
					tokens.Add(new Token(Name, valueType)
					{
						Holders = (HoldersList)nullValueHolders,
						StringValue = _getStringValueDelegate?.Invoke(default),
						NumberValue = _getNumberValueDelegate?.Invoke(default),
						DateTimeValue = _getDateTimeValueDelegate?.Invoke(default),
						DecimalValue = _getDecimalValueDelegate?.Invoke(default),
						GuidValue = _getGuidValueDelegate?.Invoke(default),
						Terms = _getTermsDelegate?.Invoke(default)
					});
				}
				return tokens;
			},
			GetKnownTokensDelegate = () =>
			{
				// Known values go through the same extractors but are not merged by value and keep
				// their own holders; null values are skipped unless IndexNullValue was called.
				if (_knownValues == null)
				{
					return null;
				}
				return _knownValues
					.Where(x => _indexNullValue || x.Value != null)
					.Select(x =>
					{
						T value = x.Value;
						TermsList terms = _getTermsDelegate?.Invoke(value);
						if (_indexDefaultTerms)
						{
							TermsList defaultTerms = _getDefaultTermsDelegate?.Invoke(value);
							if (terms == null)
							{
								terms = defaultTerms;
							}
							else if (defaultTerms != null)
							{
								var allTerms = new List<Term>(terms);
								allTerms.AddRange(defaultTerms);
								terms = allTerms;
							}
						}
						return new Token(Name, valueType)
						{
							Holders = x.Holders,
							StringValue = _getStringValueDelegate?.Invoke(value),
							NumberValue = _getNumberValueDelegate?.Invoke(value),
							DateTimeValue = _getDateTimeValueDelegate?.Invoke(value),
							DecimalValue = _getDecimalValueDelegate?.Invoke(value),
							GuidValue = _getGuidValueDelegate?.Invoke(value),
							Terms = terms
						};
					})
					.Cast<IToken>()
					.ToList();
			},
			MainValueType = valueType,
			DisplayName = _displayName,

			DefaultSortingField = _sortingField,
			DefaultSortDirection = _sortDirection,

			Variables = _variables
		};

		return tokenDefinition;
	}

	/// <summary>
	/// Infers the main type when neither mainValue nor T settles it: exactly one extractor must be
	/// set, checked in the order Guid, Decimal, DateTime, Number, String. With String and Number
	/// both configured, the Number check sets the type and the String check finds a clash, so it
	/// throws.
	/// </summary>
	private ValueType BuildValueType()
	{
		ValueType? type = default;
		bool exception = false;
		if (_getGuidValueDelegate != null)
		{
			type = ValueType.Guid;
		}
		if (_getDecimalValueDelegate != null)
		{
			if (type == null)
			{
				type = ValueType.Decimal;
			}
			else
			{
				exception = true;
			}
		}
		if (!exception && _getDateTimeValueDelegate != null)
		{
			if (type == null)
			{
				type = ValueType.DateTime;
			}
			else
			{
				exception = true;
			}
		}
		if (!exception && _getNumberValueDelegate != null)
		{
			if (type == null)
			{
				type = ValueType.Number;
			}
			else
			{
				exception = true;
			}
		}
		if (!exception && _getStringValueDelegate != null)
		{
			if (type == null)
			{
				type = ValueType.String;
			}
			else
			{
				exception = true;
			}
		}
		// Reached both on a clash and when no extractor is set at all.
		if (exception || type == null)
		{
			throw new Exception($"Невозможно определить основной тип значения токена [{Name}]. Используйте флаг mainValue при декларации одного из значений токена.");
		}
		return (ValueType)type;
	}

	/// <summary>
	/// Integers, bool and enums map to Number, floating types to Decimal and all three date types
	/// to DateTime; any other T gives null, so the type is settled later.
	/// </summary>
	private static ValueType? BuildDefaultValueType()
	{
		if (typeof(T) == typeof(string))
		{
			return ValueType.String;
		}
		if (typeof(T) == typeof(int) || typeof(T) == typeof(int?)
			|| typeof(T) == typeof(byte) || typeof(T) == typeof(byte?)
			|| typeof(T) == typeof(short) || typeof(T) == typeof(short?)
			|| typeof(T) == typeof(long) || typeof(T) == typeof(long?)
			|| typeof(T) == typeof(uint) || typeof(T) == typeof(uint?))
		{
			return ValueType.Number;
		}
		if (typeof(T) == typeof(bool) || typeof(T) == typeof(bool?))
		{
			return ValueType.Number;
		}
		if (typeof(T).IsEnum)
		{
			return ValueType.Number;
		}
		if (typeof(T) == typeof(decimal) || typeof(T) == typeof(decimal?)
			|| typeof(T) == typeof(double) || typeof(T) == typeof(double?)
			|| typeof(T) == typeof(float) || typeof(T) == typeof(float?))
		{
			return ValueType.Decimal;
		}
		if (typeof(T) == typeof(Guid) || typeof(T) == typeof(Guid?))
		{
			return ValueType.Guid;
		}
		if (typeof(T) == typeof(DateTime) || typeof(T) == typeof(DateTime?))
		{
			return ValueType.DateTime;
		}
		if (typeof(T) == typeof(DateTimeOffset) || typeof(T) == typeof(DateTimeOffset?))
		{
			return ValueType.DateTime;
		}
		if (typeof(T) == typeof(DateOnly) || typeof(T) == typeof(DateOnly?))
		{
			return ValueType.DateTime;
		}
		return default;
	}

	private static Func<T, long?> BuildDefaultGetNumberDelegate()
	{
		if (typeof(T) == typeof(int) || typeof(T) == typeof(int?)
			|| typeof(T) == typeof(byte) || typeof(T) == typeof(byte?)
			|| typeof(T) == typeof(short) || typeof(T) == typeof(short?)
			|| typeof(T) == typeof(long) || typeof(T) == typeof(long?)
			|| typeof(T) == typeof(uint) || typeof(T) == typeof(uint?))
		{
			// Convert.ToInt64 widens every listed integer type without loss, uint included.
			return x => x == null ? null : Convert.ToInt64(x);
		}
		if (typeof(T) == typeof(bool) || typeof(T) == typeof(bool?))
		{
			// Booleans become 1 for true and 0 for false.
			return x => x == null ? null : (bool)(object)x ? 1 : 0;
		}
		// Enum values of any underlying type become their number.
		if (typeof(T).IsEnum)
		{
			return x => x == null ? null : Convert.ToInt64(x);
		}
		// Other types get no number extractor, so it does not count in BuildValueType.
		return null;
	}

	private static Func<T, decimal?> BuildDefaultGetDecimalDelegate()
	{
		if (typeof(T) == typeof(decimal) || typeof(T) == typeof(decimal?)
			|| typeof(T) == typeof(double) || typeof(T) == typeof(double?)
			|| typeof(T) == typeof(float) || typeof(T) == typeof(float?))
		{
			// double and float pass through Convert.ToDecimal, which throws OverflowException for
			// values outside the decimal range, for NaN and for infinities.
			return x => x == null ? null : Convert.ToDecimal(x);
		}
		return null;
	}

	private static Func<T, Guid?> BuildDefaultGetGuidDelegate()
	{
		if (typeof(T) == typeof(Guid) || typeof(T) == typeof(Guid?))
		{
			return x => x == null ? null : (Guid)(object)x;
		}
		return null;
	}

	private static Func<T, string> BuildDefaultGetStringDelegate()
	{
		if (typeof(T) == typeof(string))
		{
			return x => x == null ? null : (string)(object)x;
		}
		if (typeof(T) == typeof(char) || typeof(T) == typeof(char?))
		{
			// char values become one-character strings.
			return x => x?.ToString();
		}
		return null;
	}

	private static Func<T, DateTime?> BuildDefaultGetDateTimeDelegate()
	{
		if (typeof(T) == typeof(DateTime) || typeof(T) == typeof(DateTime?))
		{
			// Dates keep only whole seconds by default.
			return x => x == null ? null : ((DateTime)(object)x).TruncateToSecond();
		}
		if (typeof(T) == typeof(DateTimeOffset) || typeof(T) == typeof(DateTimeOffset?))
		{
			// The offset is dropped: the clock time stored in the DateTimeOffset is kept, not
			// converted to UTC.
			return x => x == null ? null : ((DateTimeOffset)(object)x).DateTime.TruncateToSecond();
		}
		if (typeof(T) == typeof(DateOnly) || typeof(T) == typeof(DateOnly?))
		{
			// A DateOnly becomes midnight of that day with Unspecified kind.
			return x => x == null ? null : ((DateOnly)(object)x).ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
		}
		return null;
	}

	/// <summary>
	/// Default terms, used only after IndexDefaultTerms, exist for the date, floating and integer
	/// types; bool, enums, strings and any other T get null, so nothing is appended.
	/// </summary>
	private static Func<T, TermsList> BuildGetDefaultTermsDelegate()
	{
		if (typeof(T) == typeof(DateTime) || typeof(T) == typeof(DateTime?)
		  || typeof(T) == typeof(DateTimeOffset) || typeof(T) == typeof(DateTimeOffset?)
		  || typeof(T) == typeof(DateOnly) || typeof(T) == typeof(DateOnly?))
		{
			return GetDefultDateTimeValueTerms;
		}
		if (typeof(T) == typeof(decimal) || typeof(T) == typeof(decimal?)
		  || typeof(T) == typeof(double) || typeof(T) == typeof(double?)
		  || typeof(T) == typeof(float) || typeof(T) == typeof(float?))
		{
			return GetDefultDecimalValueTerms;
		}
		if (typeof(T) == typeof(int) || typeof(T) == typeof(int?)
		  || typeof(T) == typeof(byte) || typeof(T) == typeof(byte?)
		  || typeof(T) == typeof(short) || typeof(T) == typeof(short?)
		  || typeof(T) == typeof(long) || typeof(T) == typeof(long?)
		  || typeof(T) == typeof(uint) || typeof(T) == typeof(uint?))
		{
			return GetDefultNumberValueTerms;
		}

		return null;
	}

	private static TermsList GetDefultDateTimeValueTerms(T v)
	{
		if (v == null)
		{
			return TermsList.Empty;
		}
		// Handles DateTime, DateTimeOffset and DateOnly; anything else ends with an empty list.
		DateTime? value = (v as DateTime?) ?? ((v as DateTimeOffset?)?.DateTime) ?? (v as DateOnly?)?.ToDateTime(TimeOnly.MinValue);
		if (value == null)
		{
			return TermsList.Empty;
		}
		// The month name in the first pattern follows the current culture, and '/' in these
		// patterns stands for the current culture's date separator, so these terms vary with
		// culture. The first term is split on spaces and punctuation and the others stay whole.
		// The day is added without a leading zero, so day 5 gives '5' beside the '05' of the dd
		// forms.
		return new List<Term>
		{
			value.Value.ToString("dd MMMM yyyy").ToTerm(TermSplitRule.SpacesAndPunctuation),
			value.Value.ToString("dd.MM.yy").ToTerm(TermSplitRule.Solid),
			value.Value.ToString("dd.MM.yyyy").ToTerm(TermSplitRule.Solid),
			value.Value.ToString("dd/MM/yy").ToTerm(TermSplitRule.Solid),
			value.Value.ToString("dd/MM/yyyy").ToTerm(TermSplitRule.Solid),
			value.Value.ToString("yyyy.MM.dd").ToTerm(TermSplitRule.Solid),
			value.Value.Day.ToString()
		};
	}

	private static TermsList GetDefultNumberValueTerms(T v)
	{
		if (v == null)
		{
			return TermsList.Empty;
		}
		// Only integer types reach here, so Convert.ToInt64 loses no digits.
		long value = Convert.ToInt64(v);
		return new List<Term>
		{
			value.ToString().ToTerm(TermSplitRule.Solid)
		};
	}

	/// <summary>
	/// Gives both separators under any culture: 3.5 gives "3.5" and "3,5".
	/// </summary>
	private static TermsList GetDefultDecimalValueTerms(T v)
	{
		if (v == null)
		{
			return TermsList.Empty;
		}
		decimal value = Convert.ToDecimal(v);
		return new List<Term>
		{
			value.ToString(CultureInfo.InvariantCulture).ToTerm(TermSplitRule.Solid),
			value.ToString(CultureInfo.InvariantCulture).Replace('.', ',').ToTerm(TermSplitRule.Solid)
		};
	}

	/// <summary>
	/// Null leaves the built definition showing Name.
	/// </summary>
	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> DisplayName(string displayName)
	{
		_displayName = displayName;
		return this;
	}

	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> String(Func<T, string> getStringValueDelegate, bool mainValue = false, string nullValue = null)
	{
		// mainValue may be given at most once across all extractor methods, and a second one
		// throws ArgumentException. Calling String again without mainValue just replaces the
		// extractor.
		if (mainValue && _mainValueType != null)
		{
			throw new ArgumentException("mainValue не может быть указан дважды для одного токена");
		}
		if (mainValue)
		{
			_mainValueType = ValueType.String;
		}
		if (nullValue == null)
		{
			// The wrapper keeps null inputs away from the caller's delegate: a null item yields
			// nullValue, or null when none was given.
			_getStringValueDelegate = x => x == null ? null : getStringValueDelegate(x);
		}
		else
		{
			_getStringValueDelegate = x => x == null ? nullValue : getStringValueDelegate(x);
		}

		return this;
	}

	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> Number(Func<T, long?> getNumberValueDelegate, bool mainValue = false, long? nullValue = default)
	{
		if (mainValue && _mainValueType != null)
		{
			throw new ArgumentException("mainValue не может быть указан дважды для одного токена");
		}
		if (mainValue)
		{
			_mainValueType = ValueType.Number;
		}
		if (nullValue == null)
		{
			_getNumberValueDelegate = x => x == null ? null : getNumberValueDelegate(x);
		}
		else
		{
			// With nullValue 0, for example, null items index as number 0 instead of having no
			// number.
			_getNumberValueDelegate = x => x == null ? nullValue : getNumberValueDelegate(x);
		}
		return this;
	}

	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> Guid(Func<T, Guid?> getGuidValueDelegate, bool mainValue = false, Guid? nullValue = default)
	{
		if (mainValue && _mainValueType != null)
		{
			throw new ArgumentException("mainValue не может быть указан дважды для одного токена");
		}
		if (mainValue)
		{
			_mainValueType = ValueType.Guid;
		}
		if (nullValue == null)
		{
			_getGuidValueDelegate = x => x == null ? null : getGuidValueDelegate(x);
		}
		else
		{
			_getGuidValueDelegate = x => x == null ? nullValue : getGuidValueDelegate(x);
		}
		return this;
	}

	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> Decimal(Func<T, decimal?> getDecimalValueDelegate, bool mainValue = false, decimal? nullValue = default)
	{
		if (mainValue && _mainValueType != null)
		{
			throw new ArgumentException("mainValue не может быть указан дважды для одного токена");
		}
		if (mainValue)
		{
			_mainValueType = ValueType.Decimal;
		}
		if (nullValue == null)
		{
			_getDecimalValueDelegate = x => x == null ? null : getDecimalValueDelegate(x);
		}
		else
		{
			_getDecimalValueDelegate = x => x == null ? nullValue : getDecimalValueDelegate(x);
		}
		return this;
	}

	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> DateTime(Func<T, DateTime?> getDateTimeValueDelegate, bool mainValue = false, DateTimePrecision precision = DateTimePrecision.Second, DateTime? nullValue = default)
	{
		if (mainValue && _mainValueType != null)
		{
			throw new ArgumentException("mainValue не может быть указан дважды для одного токена");
		}
		if (mainValue)
		{
			_mainValueType = ValueType.DateTime;
		}
		// The matching truncation is applied to the extracted value; an unknown precision keeps
		// the value as it is.
		Func<T, DateTime?> truncateDelegate;
		switch (precision)
		{
			case DateTimePrecision.Second:
				truncateDelegate = x => x == null ? null : getDateTimeValueDelegate(x).TruncateToSecond();
				break;
			case DateTimePrecision.Minute:
				truncateDelegate = x => x == null ? null : getDateTimeValueDelegate(x).TruncateToMinute();
				break;
			case DateTimePrecision.Hour:
				truncateDelegate = x => x == null ? null : getDateTimeValueDelegate(x).TruncateToHour();
				break;
			case DateTimePrecision.Day:
				truncateDelegate = x => x == null ? null : getDateTimeValueDelegate(x).TruncateToDay();
				break;
			default:
				truncateDelegate = x => x == null ? null : getDateTimeValueDelegate(x);
				break;
		}
		if (nullValue == null)
		{
			_getDateTimeValueDelegate = truncateDelegate;
		}
		else
		{
			// nullValue itself is stored without truncation.
			_getDateTimeValueDelegate = x => x == null ? nullValue : truncateDelegate(x);
		}

		return this;
	}

	/// <summary>
	/// Shares the DateTime extractor slot, so calling DateOnly replaces any earlier DateTime
	/// configuration and the other way round. The result is midnight with Unspecified kind.
	/// </summary>
	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> DateOnly(Func<T, DateOnly?> getDateOnlyValueDelegate, bool mainValue = false, DateOnly? nullValue = default)
	{
		if (mainValue && _mainValueType != null)
		{
			throw new ArgumentException("mainValue не может быть указан дважды для одного токена");
		}
		if (mainValue)
		{
			_mainValueType = ValueType.DateTime;
		}
		if (nullValue == null)
		{
			_getDateTimeValueDelegate = x =>
			{
				DateOnly? dateOnly = x == null ? null : getDateOnlyValueDelegate(x);
				return dateOnly?.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
			};
		}
		else
		{
			_getDateTimeValueDelegate = x =>
			{
				DateOnly? dateOnly = x == null ? nullValue : getDateOnlyValueDelegate(x);
				return dateOnly?.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
			};
		}
		return this;
	}

	/// <summary>
	/// Replaces any earlier terms delegate. Null terms inside the returned sequence are dropped, a
	/// null sequence gives null terms, and a null item uses nullValueTerms when they are given.
	/// </summary>
	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> Terms(Func<T, IEnumerable<Term?>> getTermsDelegate, IEnumerable<Term?> nullValueTerms = default)
	{
		if (nullValueTerms == null)
		{
			_getTermsDelegate = x =>
			{
				var t = x == null ? null : getTermsDelegate(x);
				return t == null ? null : new TermsList(t.Where(x => x != null).Select(x => (Term)x));
			};
		}
		else
		{
			_getTermsDelegate = x =>
			{
				var t = x == null ? nullValueTerms : getTermsDelegate(x);
				return t == null ? null : new TermsList(t.Where(x => x != null).Select(x => (Term)x));
			};
		}
		return this;
	}

	/// <summary>
	/// The caller's TermsList is used as returned; only nullValueTerms are filtered for null
	/// entries.
	/// </summary>
	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> Terms(Func<T, TermsList> getTermsDelegate, IEnumerable<Term?> nullValueTerms = null)
	{
		if (nullValueTerms == null)
		{
			_getTermsDelegate = x =>
			{
				var t = x == null ? null : getTermsDelegate(x);
				return t == null ? null : t;
			};
		}
		else
		{
			_getTermsDelegate = x =>
			{
				if (x == null)
				{
					var t = nullValueTerms;
					return t == null ? null : new TermsList(t.Where(x => x != null).Select(x => (Term)x));
				}
				else
				{
					return getTermsDelegate(x);
				}
			};
		}
		return this;
	}

	/// <summary>
	/// A single term becomes a one-item list. A null term gives null terms when no nullValueTerms
	/// were given, but an empty list when they were.
	/// </summary>
	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> Terms(Func<T, Term?> getTermDelegate, IEnumerable<Term?> nullValueTerms = default)
	{
		if (nullValueTerms == null)
		{
			_getTermsDelegate = x =>
			{
				Term? t = x == null ? null : getTermDelegate(x);
				return t == null ? null : new TermsList(t.Value);
			};
		}
		else
		{
			_getTermsDelegate = x =>
			{
				IEnumerable<Term?> t = x == null ? nullValueTerms : new[] { getTermDelegate(x) };
				return t == null ? null : new TermsList(t.Where(x => x != null).Select(x => x.Value));
			};
		}
		return this;
	}

	/// <summary>
	/// Turns on appending the type's default terms after any custom terms.
	/// </summary>
	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> IndexDefaultTerms()
	{
		this._indexDefaultTerms = true;
		return this;
	}

	/// <summary>
	/// Makes null values produce a token instead of being skipped, in both build paths and in the
	/// known tokens.
	/// </summary>
	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> IndexNullValue()
	{
		this._indexNullValue = true;
		return this;
	}

	/// <summary>
	/// Each SortBy call overwrites the field and direction set by any earlier one.
	/// </summary>
	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> SortByStringValue(SortDirection direction)
	{
		_sortingField = TokenSortField.StringValue;
		_sortDirection = direction;
		return this;
	}

	/// <summary>
	/// Sorting by statistic is always descending.
	/// </summary>
	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> SortByStatistic()
	{
		_sortingField = TokenSortField.Statistic;
		_sortDirection = SortDirection.Descending;
		return this;
	}
	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> SortByNumberValue(SortDirection direction)
	{
		_sortingField = TokenSortField.NumberValue;
		_sortDirection = direction;
		return this;
	}

	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> SortByDecimalValue(SortDirection direction)
	{
		_sortingField = TokenSortField.DecimalValue;
		_sortDirection = direction;
		return this;
	}
	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> SortByDateTimeValue(SortDirection direction)
	{
		_sortingField = TokenSortField.DateTimeValue;
		_sortDirection = direction;
		return this;
	}
	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> SortByTokenId(SortDirection direction)
	{
		_sortingField = TokenSortField.Id;
		_sortDirection = direction;
		return this;
	}

	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> KnownValues(params T[] values)
	{
		// A null array clears the known values.
		_knownValues = values?.Select(x => (ValueWithHolders<T>)x)?.ToArray();
		return this;
	}

	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> KnownValues(params ValueWithHolders<T>[] values)
	{
		// The array is kept as given, not copied.
		_knownValues = values;
		return this;
	}

	public TokenDefinitionBuilder<T, DOCUMENT, PARENT> Variable(string variableName, string variableDisplayName, Func<Query.QueryableToken, Query> buildQueryDelegate)
	{
		// A null name or query delegate is ignored without error.
		if (buildQueryDelegate == null || variableName == null)
		{
			return this;
		}
		// A variable with the same name, ignoring case, is replaced rather than added a second
		// time.
		var variable = _variables.FirstOrDefault(x => string.Equals(x.Name, variableName, StringComparison.InvariantCultureIgnoreCase));
		if (variable != null)
		{
			_variables.Remove(variable);
		}
		// The query is built on each Resolve by applying the caller's delegate to this token's
		// entry, looked up by Name; the display name defaults to the variable name.
		variable = new VariableDefinition
		{
			Name = variableName,
			DisplayName = variableDisplayName ?? variableName,
			ResolveDelegate = () => Query.Build(doc => buildQueryDelegate(doc[Name]))
		};
		_variables.Add(variable);
		return this;
	}

	// Внешние интерфейсы ---------------------------
	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.DisplayName(string displayName)
	{
		// Interface members forward to the public methods and return this same builder.
		return DisplayName(displayName);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.IndexNullValue()
	{
		return IndexNullValue();
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.String(Func<T, string> getStringDelegate, bool mainValue, string nullValue)
	{
		return String(getStringDelegate, mainValue, nullValue);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.Number(Func<T, long?> getNumberDelegate, bool mainValue, long? nullValue)
	{
		return Number(getNumberDelegate, mainValue, nullValue);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.Decimal(Func<T, decimal?> getDecimalDelegate, bool mainValue, decimal? nullValue)
	{
		return Decimal(getDecimalDelegate, mainValue, nullValue);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.Guid(Func<T, Guid?> getGuidDelegate, bool mainValue, Guid? nullValue)
	{
		return Guid(getGuidDelegate, mainValue, nullValue);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.DateTime(Func<T, DateTime?> getDateTimeDelegate, bool mainValue, DateTimePrecision precision, DateTime? nullValue)
	{
		return DateTime(getDateTimeDelegate, mainValue, precision, nullValue);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.DateOnly(Func<T, DateOnly?> getDateOnlyDelegate, bool mainValue, DateOnly? nullValue)
	{
		return DateOnly(getDateOnlyDelegate, mainValue, nullValue);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.Terms(Func<T, IEnumerable<Term?>> getTermsDelegate, IEnumerable<Term?> nullValueTerms)
	{
		return Terms(getTermsDelegate, nullValueTerms);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.Terms(Func<T, Term?> getTermDelegate, IEnumerable<Term?> nullValueTerms)
	{
		return Terms(getTermDelegate, nullValueTerms);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.Terms(Func<T, TermsList> getTermDelegate, IEnumerable<Term?> nullValueTerms)
	{
		return Terms(getTermDelegate, nullValueTerms);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.IndexDefaultTerms()
	{
		return IndexDefaultTerms();
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.KnownValues(params T[] values)
	{
		return KnownValues(values);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.KnownValues(params ValueWithHolders<T>[] values)
	{
		return KnownValues(values);
	}
	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.SortByNumberValue(SortDirection direction)
	{
		return SortByNumberValue(direction);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.SortByStringValue(SortDirection direction)
	{
		return SortByStringValue(direction);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.SortByDecimalValue(SortDirection direction)
	{
		return SortByDecimalValue(direction);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.SortByDateTimeValue(SortDirection direction)
	{
		return SortByDateTimeValue(direction);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.SortByStatistic()
	{
		return SortByStatistic();
	}
	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.SortByTokenId(SortDirection direction)
	{
		return SortByTokenId(direction);
	}

	ITokenDefinitionBuilder<T, DOCUMENT> ITokenDefinitionBuilder<T, DOCUMENT>.Variable(string variableName, string variableDisplayName, Func<Query.QueryableToken, Query> buildQueryDelegate)
	{
		return Variable(variableName, variableDisplayName, buildQueryDelegate);
	}
}
