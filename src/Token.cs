/*
 * Holds one token of a document: a name, its holders, optional terms and one nullable value slot
 * per value type. The main value type picks the slot that Value reports and that the value id is
 * computed from. The id is generated on first read and then cached, so changing a value property
 * afterwards leaves ValueId as it was.
 */
using System;

namespace Cyriren.SearchEngine;
internal class Token : IToken
{
	private readonly Lazy<long> _valueId;
	private readonly ValueType _mainValueType;
	private static readonly TermsList _emptyTerms = new TermsList();

	public Token(string name, ValueType mainValueType)
	{
		Name = name;
		_mainValueType = mainValueType;
		_valueId = new Lazy<long>(GenerateValueId);
	}

	/// <summary>
	/// Unwraps the slot for the main type, so reading Value while that slot is null throws
	/// InvalidOperationException; ToString goes through here too.
	/// </summary>
	public object Value => _mainValueType switch
	{
		ValueType.Guid => GuidValue.Value,
		ValueType.Number => NumberValue.Value,
		ValueType.DateTime => DateTimeValue.Value,
		ValueType.Decimal => DecimalValue.Value,
		ValueType.String => StringValue,
		ValueType.Text => TextValue,
		_ => throw new NotSupportedException()
	};

	public string Name { get; }
	public override string ToString()
	{
		return $"{Name}:{Value}";
	}
	public HoldersList Holders { get; set; }

	public Guid? GuidValue { get; set; }
	public long? NumberValue { get; set; }
	public DateTime? DateTimeValue { get; set; }
	public decimal? DecimalValue { get; set; }
	public string StringValue { get; set; }
	public string TextValue { get; set; }
	public TermsList Terms { get; set; }

	/// <summary>
	/// Callers through IToken see an empty list instead of null.
	/// </summary>
	TermsList IToken.Terms => Terms ?? _emptyTerms;

	public long ValueId => _valueId.Value;

	private long GenerateValueId()
	{
		// Any other value type gets the null id.
		return _mainValueType switch
		{
			ValueType.DateTime => SearchEngine.GenerateValueId(DateTimeValue),
			ValueType.Decimal => SearchEngine.GenerateValueId(DecimalValue),
			ValueType.Guid => SearchEngine.GenerateValueId(GuidValue),
			ValueType.Text => SearchEngine.GenerateValueId(TextValue),
			ValueType.String => SearchEngine.GenerateValueId(StringValue),
			ValueType.Number => SearchEngine.GenerateValueId(NumberValue),
			_ => SearchEngine.GenerateValueId((string)null),
		};
	}
}
