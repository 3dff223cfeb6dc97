/*
 * Read-only snapshot of one token's identifiers, name, typed values and statistic, copied from a
 * TokenInfo when constructed.
 */
using Cyriren.SearchEngine.Api;
using System;
using System.Text;

namespace Cyriren.SearchEngine
{
    class TokenEntry : ITokenEntry
    {
        public TokenEntry(TokenInfo token)
        {
            Id = token.Id;
            ValueId = token.ValueId;
            Name = token.TokenName;
            GuidValue = token.GuidValue;
            NumberValue = token.NumberValue;
            DateTimeValue = token.DateTimeValue;
            DecimalValue = token.DecimalValue;
            StringValue = token.StringValue;
            Statistic = token.Statistics;
        }

        public long Id { get; }

        public long ValueId { get; }

        public string Name { get; }

        public Guid? GuidValue { get; }

        public long? NumberValue { get; }

        public DateTime? DateTimeValue { get; }

        public decimal? DecimalValue { get; }

        public string StringValue { get; }

        public int Statistic { get; }

        /// <summary>
        /// Lists the name, then each non-null typed value in the order Guid, Number, Decimal,
        /// DateTime, String, then always the statistic, formatted with the current culture; for
        /// Name "Age", NumberValue 42 and Statistic 3 the text is "Age Number='42' Statistic='3'".
        /// </summary>
        public override string ToString()
        {
            var result = new StringBuilder();
            result.Append(Name);
            if (GuidValue != null) { result.Append($" Guid='{GuidValue.Value}'"); }
            if (NumberValue != null) { result.Append($" Number='{NumberValue.Value}'"); }
            if (DecimalValue != null) { result.Append($" Decimal='{DecimalValue.Value}'"); }
            if (DateTimeValue != null) { result.Append($" DateTime='{DateTimeValue.Value}'"); }
            if (StringValue != null) { result.Append($" String='{StringValue}'"); }
            result.Append($" Statistic='{Statistic}'");
            return result.ToString();
        }
    }
}
