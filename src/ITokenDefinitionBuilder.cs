/*
 * Builder contracts for a single token. The base interface only produces the finished
 * TokenDefinition. The two-parameter interface adds typed configuration: T is the value read from
 * DOCUMENT, and each method converts T into one stored form, such as a number, decimal, Guid,
 * date, string or terms. Other methods add known values, default sorting and query variables.
 * Every configuring method returns the same interface, so calls chain before BuildTokenDefinition.
 */
using Cyriren.SearchEngine.Queries;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Cyriren.SearchEngine
{
    /// <summary>
    /// Internal side interface that exposes the delegate reading a string from T.
    /// </summary>
    internal interface ITokenDefinitionBuilderSupport<T>
    {
        public Func<T, string> GetStringValueDelagate { get; }
    }

    public interface ITokenDefinitionBuilder<DOCUMENT>
    {
        TokenDefinition<DOCUMENT> BuildTokenDefinition();
    }

    public interface ITokenDefinitionBuilder<T, DOCUMENT>
        : ITokenDefinitionBuilder<DOCUMENT>
    {
        /// <summary>
        /// Sets a custom display name for the token type
        /// </summary>
        ITokenDefinitionBuilder<T, DOCUMENT> DisplayName(string tokenTypeDisplayName);

        ITokenDefinitionBuilder<T, DOCUMENT> IndexNullValue();
        ITokenDefinitionBuilder<T, DOCUMENT> IndexDefaultTerms();

        /// <summary>
        /// Each value converter takes an optional mainValue flag and a nullValue whose nullable
        /// type matches the converter's result.
        /// </summary>
        ITokenDefinitionBuilder<T, DOCUMENT> Number(Func<T, long?> toNumberDelegate, bool mainValue = false, long? nullValue = null);
        ITokenDefinitionBuilder<T, DOCUMENT> Decimal(Func<T, decimal?> toDecimalDelegate, bool mainValue = false, decimal? nullValue = null);
        ITokenDefinitionBuilder<T, DOCUMENT> Guid(Func<T, Guid?> toGuidDelegate, bool mainValue = false, Guid? nullValue = null);

        /// <summary>
        /// DateTime is the only converter that takes a DateTimePrecision, and it defaults to None.
        /// DateOnly has no precision argument.
        /// </summary>
        ITokenDefinitionBuilder<T, DOCUMENT> DateTime(
            Func<T, DateTime?> toDateTimeDelegate,
            bool mainValue = false,
            DateTimePrecision precision = DateTimePrecision.None,
            DateTime? nullValue = null);

        ITokenDefinitionBuilder<T, DOCUMENT> DateOnly(
            Func<T, DateOnly?> getDateOnlyValueDelegate,
            bool mainValue = false,
            DateOnly? nullValue = null);

        ITokenDefinitionBuilder<T, DOCUMENT> String(Func<T, string> toStringDelegate, bool mainValue = false, string nullValue = null);
        
        /// <summary>
        /// The three Terms overloads read a sequence of nullable terms, a single nullable term or a
        /// TermsList. All of them take an optional nullValueTerms sequence.
        /// </summary>
        ITokenDefinitionBuilder<T, DOCUMENT> Terms(Func<T, IEnumerable<Term?>> getTermsDelegate, IEnumerable<Term?> nullValueTerms = null);
        ITokenDefinitionBuilder<T, DOCUMENT> Terms(Func<T, Term?> getTermDelegate, IEnumerable<Term?> nullValueTerms = null);
        ITokenDefinitionBuilder<T, DOCUMENT> Terms(Func<T, TermsList> getTermDelegate, IEnumerable<Term?> nullValueTerms = null);

        /// <summary>
        /// Known values arrive as params arrays, either as plain T values or as ValueWithHolders of
        /// T.
        /// </summary>
        ITokenDefinitionBuilder<T, DOCUMENT> KnownValues(params T[] values);
        ITokenDefinitionBuilder<T, DOCUMENT> KnownValues(params ValueWithHolders<T>[] values);

        // Controls how this token is sorted by default.
        ITokenDefinitionBuilder<T, DOCUMENT> SortByNumberValue(SortDirection direction);
        /// <summary>
        /// Every SortBy method takes a direction except SortByStatistic. By name, the choices
        /// correspond to the TokenSortField members other than NotSpecified.
        /// </summary>
        ITokenDefinitionBuilder<T, DOCUMENT> SortByDecimalValue(SortDirection direction);
        ITokenDefinitionBuilder<T, DOCUMENT> SortByStringValue(SortDirection direction);
        ITokenDefinitionBuilder<T, DOCUMENT> SortByDateTimeValue(SortDirection direction);
        ITokenDefinitionBuilder<T, DOCUMENT> SortByTokenId(SortDirection direction);
        ITokenDefinitionBuilder<T, DOCUMENT> SortByStatistic();

        /// <summary>
        /// Creates a variable usable in queries to dynamically resolve matched values.
        /// </summary>
        ITokenDefinitionBuilder<T, DOCUMENT> Variable(string variableName, string variableDisplayName, Func<Query.QueryableToken, Query> buildQueryDelegate);
    }
}
