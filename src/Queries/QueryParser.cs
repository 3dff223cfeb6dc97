/*
 * Turns a query string into a Query tree. The string is cut into single-character operators and
 * trimmed literal runs, reordered into prefix form, then read back recursively; each literal
 * becomes a leaf query chosen by the marker it contains. & and | have no precedence: an
 * unbracketed chain groups from the right, so a&b|c is read as a&(b|c) and a|b&c as a|(b&c). Names
 * and values inside literals are expected in the escaped form written by
 * StringToExpressionBuilder.Encode, so operator characters inside them do not split the text.
 */
using System.Globalization;
using System.IO;

using static Cyriren.SearchEngine.Queries.StringToExpressionBuilder;

namespace Cyriren.SearchEngine.Queries;

internal static class QueryParser
{
    public static Query? Parse(string queryExpression)
    {
        // Blank or whitespace-only input gives null rather than a query.
        if (string.IsNullOrWhiteSpace(queryExpression))
            return null;

        List<QueryPart> parts = [];

        StringReader reader = new(queryExpression);
        QueryPart queryPart;
        do
        {
            queryPart = new(reader);

            // Whitespace between two operators becomes a literal that trims to empty and is
            // dropped. The ExpressionEnd part is kept, but the reordering ignores it.
            if (queryPart.Type != QueryPartType.Literal || !string.IsNullOrEmpty(queryPart.Text))
                parts.Add(queryPart);
        }
        while (queryPart.Type != QueryPartType.ExpressionEnd);

        // Трансформация выражения в польскую нотацию
        List<QueryPart> plParts = TransformToPolishNotation(parts);

        // Построим запрос
        List<QueryPart>.Enumerator enumerator = plParts.GetEnumerator();
        enumerator.MoveNext();

        return BuildQuery(ref enumerator);
    }

    /// <summary>
    /// Operators wait on the stack and leave only at ')' or at the end, so nothing is reordered by
    /// precedence, and a '!' is emitted right after the literal or bracket it precedes. The postfix
    /// queue is reversed at the end, putting operators before operands but with the operands
    /// swapped: for a&amp;b the queue a, b, &amp; becomes &amp;, b, a.
    /// </summary>
    private static List<QueryPart> TransformToPolishNotation(List<QueryPart> parts)
    {
        Queue<QueryPart> target = [];
        Stack<QueryPart> stack = [];

        for (int i = 0; i < parts.Count; i++)
        {
            QueryPart part = parts[i];

            switch (part.Type)
            {
                case QueryPartType.Literal:
                    target.Enqueue(part);

                    // A '!' directly before a literal applies to that literal alone.
                    while (stack.Count > 0 && stack.Peek().Type == QueryPartType.Not)
                        target.Enqueue(stack.Pop());

                    break;

                case QueryPartType.OpenQuery:
                case QueryPartType.Not:
                case QueryPartType.And:
                case QueryPartType.Or:
                    stack.Push(part);
                    break;

                case QueryPartType.CloseQuery:

                    // Every operator pushed since the matching '(' goes out before the bracket
                    // itself is dropped.
                    while (stack.Peek().Type != QueryPartType.OpenQuery)
                        target.Enqueue(stack.Pop());

                    stack.Pop();

                    // A '!' before the '(' applies to the whole bracketed group.
                    while (stack.Count > 0 && stack.Peek().Type == QueryPartType.Not)
                        target.Enqueue(stack.Pop());

                    break;
            }
        }

        // Leftover operators pop last-pushed first, which is what makes an unbracketed chain group
        // from the right.
        while (stack.Count > 0)
            target.Enqueue(stack.Pop());

        return [.. target.Reverse()];
    }

    /// <summary>
    /// Consumes one subtree from the reversed list and leaves the enumerator on the next part.
    /// Because of the reversal, the first subtree read for &amp; or | is the right operand, so q2
    /// and q1 are swapped back: &amp;, b, a yields AndQuery(a, b). Parts that are neither literals
    /// nor operators give null.
    /// </summary>
    private static Query? BuildQuery(ref List<QueryPart>.Enumerator parts)
    {
        if (parts.Current.Type == QueryPartType.Literal)
        {
            Query? query = ParseLiteralPart(parts.Current.Text);
            parts.MoveNext();

            return query;
        }

        if (parts.Current.Type == QueryPartType.Not)
        {
            parts.MoveNext();
            return new NotQuery(BuildQuery(ref parts)!);
        }

        if (parts.Current.Type == QueryPartType.And)
        {
            parts.MoveNext();
            Query q1 = BuildQuery(ref parts)!;
            Query q2 = BuildQuery(ref parts)!;

            return new AndQuery(q2, q1);
        }

        if (parts.Current.Type == QueryPartType.Or)
        {
            parts.MoveNext();
            Query q1 = BuildQuery(ref parts)!;
            Query q2 = BuildQuery(ref parts)!;

            return new OrQuery(q2, q1);
        }

        return null;
    }

    private static Query ParseLiteralPart(string partText)
    {
        // The checks run in this order and the first marker found decides the kind. For example,
        // 1<=x<=5 passes the == check because it never has two '=' in a row, and it reaches the
        // range branch.
        if (partText == "true")
            return AllwaysQuery.Instance;

        if (partText.Contains('~'))
            return ParseVariableQuery(partText);

        if (partText.Contains('#'))
            return ParseHasTokenQuery(partText);

        if (partText.Contains('?'))
            return ParseHasTokensQuery(partText);

        if (partText.Contains("=="))
            return ParseEqualsQuery(partText);

        if (partText.Contains('%'))
            return ParseContainsQuery(partText);

        if (partText.Contains('<'))
            return ParseRangeQuery(partText);

        throw new ArgumentException("Неизвестный запрос " + partText);
    }

    private static Query ParseHasTokenQuery(string expression)
    {
        int index = expression.IndexOf('#');

        string name = Decode(expression[..index]);
        long tokenId = long.Parse(Decode(expression.Substring(index + 1, expression.Length - index - 1)));

        return new HasTokenQuery(name, tokenId);
    }

    private static Query ParseVariableQuery(string expression)
    {
        int index = expression.IndexOf('~');

        string name = Decode(expression[..index]);
        string value = Decode(expression.Substring(index + 1, expression.Length - index - 1));


        return new VariableQuery(name, value);
    }

    private static Query ParseHasTokensQuery(string expression)
    {
        int index = expression.IndexOf('?');

        string name = Decode(expression[..index]);

        return new HasTokensQuery(name);
    }

    private static Query ParseContainsQuery(string expression)
    {
        int index = expression.IndexOf('%');

        string name = Decode(expression[..index]);
        // Skips the '%' and the opening quote, and drops the closing quote: for n%'ab' the index
        // is 1 and Substring(3, 2) gives ab.
        string pattern = Decode(expression.Substring(index + 2, expression.Length - index - 3));

        return new ContainsTextQuery(name, pattern);
    }

    private static Query ParseEqualsQuery(string expression)
    {
        int index = expression.IndexOf("==");
        string name = Decode(expression[..index]);

        string value = expression.Substring(index + 2, expression.Length - index - 2);
        // A quoted value is always a string comparison, so '42' or 'null' in quotes stays text.
        if (value.StartsWith('\''))
        {
            value = value[1..^1];
            value = Decode(value);

            return new StringEqualsQuery(name, value);
        }

        // A bare null is an is-null test. StringToExpressionBuilder writes IsNullQuery this way
        // and quotes every string value.
        if (value == "null")
            return new IsNullQuery(name);

        // The order Guid, long, DateTime, decimal decides the type, so an unquoted 42 becomes a
        // NumberEqualsQuery, never a decimal.
        if (Guid.TryParse(value, out Guid guid))
            return new GuidEqualsQuery(name, guid);

        if (long.TryParse(value, out long longValue))
            return new NumberEqualsQuery(name, longValue);

        if (DateTime.TryParse(value, out DateTime dateTimeValue))
            return new DateTimeEqualsQuery(name, dateTimeValue);

        // A trailing m marks a decimal, so a whole value such as 15m fails the long parse and is
        // read below as the decimal 15.
        if (value[^1] == 'm')
        {
            // Возможно, что это decimal
            value = value[..^1];
        }

        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal decimalValue))
            return new DecimalEqualsQuery(name, decimalValue);

        throw new ArgumentException("Неизвестное выражение " + expression);
    }

    private static Query ParseRangeQuery(string expression)
    {
        // Expects from<name<to, with '=' right after a '<' for an inclusive side. For example,
        // 1<=x<5 splits into 1, =x and 5 and gives LeftIncludedRightExcluded with the name x.
        string[] parts = expression.Split(["<"], StringSplitOptions.None);

        // Any other count of '<' is rejected, so a name may carry '<' only in escaped form.
        if (parts.Length != 3)
            throw new ArgumentException("Неизвестное выражение " + expression);

        RangeLimitsInclusion inclusion = RangeLimitsInclusion.Excluded;
        if (parts[1].StartsWith('=') && parts[2].StartsWith('='))
        {
            parts[1] = parts[1][1..];
            parts[2] = parts[2][1..];
            inclusion = RangeLimitsInclusion.Included;
        }
        else if (parts[1].StartsWith('='))
        {
            inclusion = RangeLimitsInclusion.LeftIncludedRightExcluded;
            parts[1] = parts[1][1..];
        }
        else if (parts[2].StartsWith('='))
        {
            inclusion = RangeLimitsInclusion.LeftExcludedRightIncluded;
            parts[2] = parts[2][1..];
        }

        // Only the name is decoded; both bounds are used as written.
        string from = parts[0];
        string name = Decode(parts[1]);
        string to = parts[2];

        // The lower bound alone picks the type: DateTime first, then long, then decimal. The upper
        // bound is then parsed as that same type, and the Parse call throws if it does not fit.
        if (DateTime.TryParse(from, out DateTime dateTimeFromValue))
            return new DateTimeRangeQuery(name, dateTimeFromValue, DateTime.Parse(to), inclusion);

        if (long.TryParse(from, out long longFromValue))
            return new NumberRangeQuery(name, longFromValue, long.Parse(to), inclusion);

        // Возможно, что это decimal
        if (from[^1] == 'm')
            from = from[..^1];

        if (to[^1] == 'm')
            to = to[..^1];

        if (decimal.TryParse(from, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal decimalValue))
            return new DecimalRangeQuery(name, decimalValue, decimal.Parse(to, CultureInfo.InvariantCulture), inclusion);

        throw new ArgumentException("Неизвестное выражение " + expression);
    }

    private enum QueryPartType
    {
        OpenQuery,
        CloseQuery,
        Not,
        And,
        Or,
        Literal,
        ExpressionEnd,
    }

    /// <summary>
    /// One token of the expression, read from the shared reader in its constructor.
    /// </summary>
    private class QueryPart
    {
        /// <summary>
        /// These five characters are the only operators; any other character starts or continues a
        /// literal.
        /// </summary>
        private static readonly Dictionary<char, QueryPartType> _map = new()
        {
            {'(', QueryPartType.OpenQuery },
            {')', QueryPartType.CloseQuery },

            { '!', QueryPartType.Not },
            { '&', QueryPartType.And },
            { '|', QueryPartType.Or}
        };

        public QueryPart(StringReader reader)
        {
            int symbol = reader.Read();
            if (symbol == -1)
            {
                Type = QueryPartType.ExpressionEnd;
                return;
            }

            char c = (char)symbol;

            if (_map.ContainsKey(c))
            {
                Type = _map[c];
            }
            else // literal
            {
                string text = string.Empty;
                text += c;

                // A literal runs up to the next operator character or the end, so spaces around
                // operators land in the literal and are trimmed away.
                while (reader.Peek() != -1 && !_map.ContainsKey((char)reader.Peek()))
                    text += (char)reader.Read();

                Type = QueryPartType.Literal;
                Text = text.Trim();
            }
        }

        public QueryPartType Type { get; }
        public string Text { get; } = string.Empty;

        public override string ToString()
        {
            return Type switch
            {
                QueryPartType.And => "&",
                QueryPartType.Or => "|",
                QueryPartType.Not => "!",
                QueryPartType.OpenQuery => "(",
                QueryPartType.CloseQuery => ")",
                QueryPartType.Literal => Text,
                QueryPartType.ExpressionEnd => ".",
                _ => base.ToString()!,
            };
        }
    }
}
