/*
 * A document as returned to callers: its id, creation date and requested token names, plus lookups
 * of one or several tokens by name.
 */
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
    public interface IDocumentEntry
    {
        Guid DocumentId { get; }
        DateTime CreationDate { get; }
        IReadOnlyList<string> RequestedTokenNames { get; }
        ITokenEntry GetSingleToken(string tokenName);
        IReadOnlyList<ITokenEntry> GetTokensList(string tokenName);
    }
}
