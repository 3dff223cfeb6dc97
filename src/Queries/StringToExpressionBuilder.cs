/*
 * Turns a Query tree back into the text that QueryParser reads, and supplies the escaping both
 * sides use. As a visitor it appends each node's text to one shared StringBuilder, so an instance
 * serves one tree and Result is read after the visit. Token names, string values, patterns and
 * variables are escaped, so operator and marker characters inside them cannot split or misdirect
 * parsing. Groups are always bracketed because the parser has no operator precedence.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Cyriren.SearchEngine.Queries;

internal class StringToExpressionBuilder : IQueryVisitor
{
    /// <summary>
    /// Each special character maps to its character code in decimal inside square brackets,
    /// computed from the char itself, so '(' becomes [40]. '[' is included so that a literal
    /// bracket is never read back as the start of a code.
    /// </summary>
    private static readonly Dictionary<char, string> _replaceMap = new()
    {
        { '(', $"[{(byte)'('}]" },
        { ')', $"[{(byte)')'}]" },
        { '[', $"[{(byte)'['}]" },
        { ']', $"[{(byte)']'}]" },

        { '&', $"[{(byte)'&'}]" },
        { '|', $"[{(byte)'|'}]" },

        { '<', $"[{(byte)'<'}]" },
        { '>', $"[{(byte)'>'}]" },
        { '=', $"[{(byte)'='}]" },

        { '!', $"[{(byte)'!'}]" },
        { '?', $"[{(byte)'?'}]" },

        { '#', $"[{(byte)'#'}]" },
        { '~', $"[{(byte)'~'}]" },
        { '%', $"[{(byte)'%'}]" },
        { '\'', $"[{(byte)'\''}]" },
    };

    /// <summary>
    /// Reads the text one character at a time and swaps mapped characters for their codes. Other
    /// characters, spaces included, pass through unchanged, so a(b becomes a[40]b.
    /// </summary>
    public static string Encode(string text)
    {
        StringReader reader = new(text);
        StringBuilder result = new();

        while (reader.Peek() != -1)
        {
            char c = (char)reader.Read();

            if (_replaceMap.ContainsKey(c))
                result.Append(_replaceMap[c]);
            else
                result.Append(c);
        }

        return result.ToString();
    }

    /// <summary>
    /// Reverses Encode by turning each bracketed decimal code back into the char with that value.
    /// Only codes from 0 to 255 are accepted, because byte.Parse throws on anything else, including
    /// empty brackets.
    /// </summary>
    public static string Decode(string text)
    {
        StringReader reader = new(text);
        StringBuilder result = new();

        while (reader.Peek() != -1)
        {
            char c = (char)reader.Read();
            if (c == '[')
            {
                string byteText = string.Empty;

                // Without a closing ']' the code runs to the end of the text.
                while (reader.Peek() != ']' && reader.Peek() != -1)
                    byteText += (char)reader.Read();

                // Consumes the closing ']', or reads past the end when there is none.
                reader.Read();

                result.Append((char)byte.Parse(byteText));
            }
            else
                result.Append(c);
        }

        return result.ToString();
    }

    /// <summary>
    /// Collects output across all Visit calls, and nothing clears it.
    /// </summary>
    private readonly StringBuilder _builder = new();

    public string Result
    {
        get { return _builder.ToString(); }
    }

    /// <summary>
    /// Writes (a&amp;b) or (a|b). The brackets keep a nested group intact, since the parser would
    /// otherwise group a chain from the right. Only GroupOperator.And writes &amp;; any other
    /// operator writes |.
    /// </summary>
    public void Visit(GroupQuery query)
    {
        _builder.Append('(');

        bool first = true;
        foreach (Query sub in query.Queries)
        {
            if (first)
                first = false;
            else
                _builder.Append(query.Operator == GroupOperator.And ? '&' : '|');

            sub.Visit(this);
        }

        _builder.Append(')');
    }

    public void Visit(NotQuery query)
    {
        _builder.Append('!');

        // A group brings its own brackets, so only other queries get extra ones, giving !(x==1)
        // but !(a|b).
        bool braces = query.Query is not GroupQuery;

        if (braces)
            _builder.Append('(');

        query.Query.Visit(this);

        if (braces)
            _builder.Append(')');
    }

    public void Visit(HasTokenQuery query)
    {
        _builder.Append(Encode(query.TokenName));
        _builder.Append('#');
        _builder.Append(query.TokenId);
    }

    public void Visit(HasTokensQuery query)
    {
        _builder.Append(Encode(query.TokenName));
        _builder.Append('?');
    }

    public void Visit(ContainsTextQuery query)
    {
        _builder.Append(Encode(query.TokenName));
        // The pattern goes between single quotes after %, and ParseContainsQuery strips them by
        // position.
        _builder.Append('%');
        _builder.Append('\'');
        _builder.Append(Encode(query.Pattern));
        _builder.Append('\'');
    }
    public void Visit(DateTimeRangeQuery query)
    {
        // The F specifiers drop trailing zeros in the fraction, and the invariant culture keeps
        // the separators fixed whatever the current culture is.
        _builder.Append(query.From.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture));

        // An excluded bound writes < and an included one <=, so Included gives from<=name<=to and
        // LeftExcludedRightIncluded gives from<name<=to. This matches how ParseRangeQuery looks
        // for '=' after each '<'.
        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Excluded
            || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded)
        {
            _builder.Append('<');
        }

        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Included
            || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded)
        {
            _builder.Append("<=");
        }

        _builder.Append(Encode(query.TokenName));

        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Excluded
            || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded)
        {
            _builder.Append('<');
        }

        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Included
            || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded)
        {
            _builder.Append("<=");
        }

        _builder.Append(query.To.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Same layout as the DateTime range, with the bounds written as plain integers.
    /// </summary>
    public void Visit(NumberRangeQuery query)
    {
        _builder.Append(query.From);

        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Excluded
            || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded)
        {
            _builder.Append('<');
        }

        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Included
            || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded)
        {
            _builder.Append("<=");
        }

        _builder.Append(Encode(query.TokenName));

        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Excluded
            || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded)
        {
            _builder.Append('<');
        }

        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Included
            || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded)
        {
            _builder.Append("<=");
        }

        _builder.Append(query.To);
    }
    public void Visit(GuidEqualsQuery query)
    {
        _builder.Append(Encode(query.TokenName));
        _builder.Append("==");
        // A Guid's default text form holds only hex digits and dashes, and the parser tries Guid
        // before long.
        _builder.Append(query.Value);
    }

    public void Visit(NumberEqualsQuery query)
    {
        _builder.Append(Encode(query.TokenName));
        _builder.Append("==");
        _builder.Append(query.Value);
    }

    public void Visit(StringEqualsQuery query)
    {
        _builder.Append(Encode(query.TokenName));
        _builder.Append("==");
        _builder.Append('\'');
        // The quotes make the parser read the value as a string even when it looks like null, a
        // number or a date.
        _builder.Append(Encode(query.Value));
        _builder.Append('\'');
    }

    public void Visit(DateTimeEqualsQuery query)
    {
        _builder.Append(Encode(query.TokenName));
        _builder.Append("==");
        _builder.Append(query.Value.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture));
    }

    public void Visit(DecimalEqualsQuery query)
    {
        _builder.Append(Encode(query.TokenName));
        _builder.Append("==");
        _builder.Append(query.Value.ToString(CultureInfo.InvariantCulture));
        // The m suffix keeps a whole decimal such as 10 from coming back as a long: 10m fails the
        // long parse and reaches the decimal branch.
        _builder.Append('m');
    }

    public void Visit(DecimalRangeQuery query)
    {
        // Both bounds carry the m suffix, which ParseRangeQuery strips from each.
        _builder.Append(query.From.ToString(CultureInfo.InvariantCulture));
        _builder.Append('m');

        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Excluded
                || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded)
        {
            _builder.Append('<');
        }

        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Included
            || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded)
        {
            _builder.Append("<=");
        }

        _builder.Append(Encode(query.TokenName));

        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Excluded
                || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded)
        {
            _builder.Append('<');
        }

        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Included
            || query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded)
        {
            _builder.Append("<=");
        }

        _builder.Append(query.To.ToString(CultureInfo.InvariantCulture));
        _builder.Append('m');
    }

    public void Visit(IsNullQuery query)
    {
        _builder.Append(Encode(query.TokenName));
        _builder.Append("==");
        // Left unquoted, unlike a string value, which is always quoted.
        _builder.Append("null");
    }
    public void Visit(AllwaysQuery query)
    {
        _builder.Append("true");
    }

    public void Visit(VariableQuery query)
    {
        _builder.Append(Encode(query.TokenName));
        _builder.Append('~');
        _builder.Append(Encode(query.Variable));
    }
}
