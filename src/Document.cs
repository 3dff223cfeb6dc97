/*
 * Stored document with a read-only id, holders and tokens. The holders set is converted to
 * HoldersList by cast, and the token list is wrapped in a new TokensList.
 */
namespace Cyriren.SearchEngine
{
    using System;
    using System.Collections.Generic;

    class Document : IDocument
    {
        public Document(Guid id, HashSet<Guid> holders, List<IToken> tokens)
        {
            Id = id;
            Holders = (HoldersList)holders;
            Tokens = new TokensList(tokens);
        }

        public Guid Id { get; }
        public HoldersList Holders { get; }
        public TokensList Tokens { get; }
    }
}
