using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Cyriren.SearchEngine
{
    /// <summary>
    /// Expression overloads take the token name from the member expression.
    /// </summary>
    public interface ITokenDefinitionsBuilder<DOCUMENT>
    {
        ITokenDefinitionBuilder<T, DOCUMENT> Token<T>(Expression< Func<DOCUMENT, T>> expression);
        /// <summary>
        /// Named form for values not given by a simple member.
        /// </summary>
        ITokenTypeDefinitionBuilder<DOCUMENT> Token(string name);

        /// <summary>
        /// Indexes a textual token whose raw text is
        /// stored as-is and tokenized by the engine.
        /// </summary>
        ITextTokenDefinitionBuilder<DOCUMENT> TextToken(Expression<Func<DOCUMENT, string>> expression);
        ITextTokenTypeDefinitionBuilder<DOCUMENT> TextToken(string name);

        /// <summary>
        /// Indexes every element of the returned sequence under one token name.
        /// </summary>
        ITokenDefinitionBuilder<T, DOCUMENT> MultiValueToken<T>(Expression<Func<DOCUMENT, IEnumerable<T>>> expression);
    }
}
