/*
 * A token built from a document. It has a value id, a name and holders, one nullable value per
 * supported type, raw text and terms.
 */
using System;

namespace Cyriren.SearchEngine
{
    public interface IToken
    {
        long ValueId { get; }
        string Name { get; }
        public HoldersList Holders { get; }
        Guid? GuidValue { get; }
        long? NumberValue { get; }
        DateTime? DateTimeValue { get; }
        decimal? DecimalValue { get; }
        string StringValue { get; }
        string TextValue { get; }
        TermsList Terms { get; }
    }
}
